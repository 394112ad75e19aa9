namespace Torlavan4X.Core.Features.OrdnanceDesigner.State;

/// <summary>
/// Holds primary engine selection state for ordnance design.
/// </summary>
internal struct EngineSelection
{
    /// <summary>
    /// Starts at full power with a 0.1 MSP engine, instead of the all-zero struct default.
    /// </summary>
    public static EngineSelection Default => new()
    {
        PowerModifier = 1.0,
        EngineSizeMsp = 0.1
    };

    public double PowerModifier;
    public double EngineSizeMsp;
}
