using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.ship_instance")]
public struct ShipInstance : IComponent
{
    public FixedString128 ShipName;
    public int HullNumber;
    public long RaceEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
    public long SpeciesEntityId; // Stable raw entity ID.
    public double ConstructedGameTime;
    /// <summary>
    /// The entity can exist while this flag is set, so check it before treating the ship as live.
    /// </summary>
    public bool Destroyed;
    public EntityId LastAttackerShipId;
    public double DistanceTravelled;
}
