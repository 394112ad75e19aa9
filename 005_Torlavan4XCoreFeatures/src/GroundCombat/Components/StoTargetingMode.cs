using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// How a surface-to-orbit element picks its targets. The point defence modes fire only at salvos
/// aimed at the named ships; the others order hostile ships in orbit. This is serialised by name,
/// so renaming a value breaks saved JSON. None and Random are other names of DoNotFire and
/// RandomShip.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StoTargetingMode
{
    DoNotFire = 0,
    None = DoNotFire,
    RandomShip = 1,
    Random = RandomShip,
    LargestShip = 2,
    SmallestShip = 3,
    Fastest = 4,
    SlowestShip = 5,
    HighestToHit = 6,
    Shipyards = 7,
    Warships = 8,
    ArmedShips = 9,
    MilShips = 10,
    MilShipsWithWeapons = 11,
}
