/*
 * Design-state record for an ordnance design: its state, linked research project id, creation time
 * in ticks and a prototype flag.
 */
using Torlavan.Api.Modding;
using Torlavan.Api;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.Components;

[ModComponent("torlavan4x.core.ordnance_design_status")]
public struct OrdnanceDesignStatus : IComponent
{
    public DesignState State;
    public long LinkedResearchProjectEntityId;
    public long CreationTimestampTicks;
    public bool IsPrototype;
}
