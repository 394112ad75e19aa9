/*
 * Game times of a ship's last overhaul, shore leave and launch, held together in one component.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.ship_timestamps")]
public struct ShipTimestamps : IComponent
{
    public double LastOverhaulGameTime;
    public double LastShoreLeaveGameTime;
    public double LastLaunchGameTime;
}
