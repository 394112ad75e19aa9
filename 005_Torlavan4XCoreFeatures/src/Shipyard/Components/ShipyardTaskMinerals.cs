/*
 * Component holding one double amount per mineral for a shipyard task, registered under a fixed
 * mod key. All eleven fields default to zero, so an unset entry reads as zero of every mineral.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Shipyard.Components;

[ModComponent("torlavan4x.core.shipyard_task_minerals")]
public struct ShipyardTaskMinerals : IComponent
{
    public double Duranium;
    public double Neutronium;
    public double Corbomite;
    public double Tritanium;
    public double Boronide;
    public double Mercassium;
    public double Vendarite;
    public double Sorium;
    public double Uridium;
    public double Corundium;
    public double Gallicite;
}
