/*
 * Thermal and EM signature strengths of a colony, kept as one registered mod component.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Sensors.Components;

[ModComponent("torlavan4x.core.colony_signature")]
public struct ColonySignature : IComponent
{
    public float Thermal;
    public float EM;
}
