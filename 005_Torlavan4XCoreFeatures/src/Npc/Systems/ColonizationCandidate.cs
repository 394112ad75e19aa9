/*
 * Internal value struct for a body considered for colonization, holding its id, colony cost,
 * mineral score and worthiness.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Race;

namespace Torlavan4X.Core.Features.Npc.Systems;

internal struct ColonizationCandidate
{
    public EntityId BodyId;
    public double ColonyCost;
    public double MineralScore;
    public double Worthiness;
}
