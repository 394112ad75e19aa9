
/*
 * Automatic refuel choices: None, or by fleet, sub-fleet or fleet tankers; None is also the enum's
 * default value.
 */
namespace Torlavan4X.Core.Features.Ship.Components;

public enum AutoRefuelModeKind
{
    None,
    Fleet,
    SubFleet,
    FleetTankers,
}
