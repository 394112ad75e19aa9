/*
 * Holds the entity id of a sector's commander.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.sector_command")]
public struct SectorCommandComponent : IComponent
{
    public EntityId SectorCommander;
}
