/*
 * Declares two NPC hooks: one ranks a race's operational groups for construction, and the other
 * picks a colony's next construction project from industry templates.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Race;

namespace Torlavan4X.Core.Features.Npc;

public interface INpcConstructionPlanner
{
    IReadOnlyList<string> PriorityOperationalGroups(IWorld world, EntityId raceEntity);
}

public interface INpcColonyBrain
{
    string SelectNextConstructionProject(EntityId colonyEntity, EntityId raceEntity, IWorld world, IndustryTemplateProvider templates);
}
