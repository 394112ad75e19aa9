/*
 * Component holding a design's state, prototype flag, linked research project entity id and
 * creation timestamp in ticks.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.TurretDesigner.Components;

[ModComponent("torlavan4x.core.turret_design_status")]
public struct TurretDesignStatus : IComponent
{
    public DesignState State;
    public bool IsPrototype;
    public long LinkedResearchProjectEntityId;
    public long CreationTimestampTicks;
}
