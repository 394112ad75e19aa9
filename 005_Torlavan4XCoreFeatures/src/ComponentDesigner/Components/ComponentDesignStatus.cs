using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.ComponentDesigner.Components;

/// <summary>
/// This tracks a design's research lifecycle and the research project linked to it.
/// </summary>
[ModComponent("torlavan4x.core.component_design_status")]
public struct ComponentDesignStatus : IComponent
{
    public DesignState State;
    public long LinkedResearchProjectEntityId;
    public long CreationTimestampTicks;
}

public enum DesignState
{
    /// <summary>
    /// Researching comes first in the enum, so a default-initialised status reads as Researching.
    /// </summary>
    Researching,
    Available,
    Obsolete,

    // Other names callers use for the same states: a design waiting on its research project is
    // Researching, a usable design is Available.
    InDevelopment = Researching,
    Development = Researching,
    WaitingForResearch = Researching,
    BlockedResearch = Researching,
    Researched = Available,
    Active = Available
}
