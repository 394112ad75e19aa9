/*
 * Links an entity to a sector and a race, both held as raw long ids.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("torlavan4x.core.sector_assignment")]
public struct SectorAssignment : IComponent
{
    public long SectorEntityId;
    public long RaceEntityId;
}
