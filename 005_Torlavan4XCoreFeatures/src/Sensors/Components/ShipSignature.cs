/*
 * A ship's thermal, EM and cross-section signatures together with its effective maximum speed, as
 * one mod component.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Sensors.Components;

[ModComponent("torlavan4x.core.ship_signature")]
public struct ShipSignature : IComponent
{
    public float Thermal;
    public float EM;
    public float CrossSection;
    public float EffectiveMaxSpeed;
}
