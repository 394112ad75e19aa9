/*
 * Defines a sector: its name, owning race, HQ colony, command level, radius and required admin
 * rank.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("torlavan4x.core.sector_entity")]
public struct SectorEntity : IComponent
{
    public FixedString128 Name;
    public long RaceEntityId;
    public long HqColonyEntityId;
    public int SectorCommandLevel;
    public int CommandRadius;
    public int AdminRankRequired;
}
