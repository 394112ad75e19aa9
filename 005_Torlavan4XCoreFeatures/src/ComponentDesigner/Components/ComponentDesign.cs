/*
 * Stores one designed component in fixed-size fields: category, selected tech handles, names,
 * costs, prototype flag, type and a JSON stats string.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;


namespace Torlavan4X.Core.Features.ComponentDesigner.Components;

[ModComponent("torlavan4x.core.component_design")]
public struct ComponentDesign : IComponent
{
    public FixedString128 CategoryId;
    /// <summary>
    /// The fixed buffers hold exactly 8 handles and 11 costs and are indexed without bounds checks.
    /// </summary>
    public unsafe fixed int SelectedTechHandles[8];
    public int RadioSelection;												// 0=none, 1=cat1, 2=cat2, 3=cat3
    public FixedString128 ComponentName;						            // code-generated or user-provided
    public FixedString128 AutoDesignation;
    public double DevelopmentCost;
    public unsafe fixed double MaterialCosts[11];
    public bool IsPrototype;
    public FixedString128 ComponentType;
    public FixedString512 StatsJson;
}
