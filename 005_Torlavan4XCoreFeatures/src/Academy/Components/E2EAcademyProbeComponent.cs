/*
 * Holds integer counts and double accumulators with the last time step and speed factor: a
 * snapshot of academy state, marked with a ModComponent key.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Academy.Components;

[ModComponent("core.e2e_academy_probe")]
public struct E2EAcademyProbeComponent : IComponent
{
    public int AcademyCount;
    public int AcademyQueueIndex;
    public int CrewTotal;
    public int LeaderCount;
    public int HasAcademyComponent;
    public double LastDtSeconds;
    public double LastSpeedFactor;
    public double CrewAccumulator;
    public double LeaderAccumulator;
}
