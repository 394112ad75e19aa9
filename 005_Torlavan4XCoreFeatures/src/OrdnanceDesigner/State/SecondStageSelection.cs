namespace Torlavan4X.Core.Features.OrdnanceDesigner.State;

/// <summary>
/// Holds multi-stage missile second-stage selection state.
/// </summary>
internal struct SecondStageSelection
{
    /// <summary>
    /// A new selection carries one stage at 150 separation range; DesignEntityId 0 means none is
    /// chosen.
    /// </summary>
    public static SecondStageSelection Default => new()
    {
        Count = 1,
        SeparationRange = 150.0
    };

    public long DesignEntityId;
    public int Count;
    public double SeparationRange;
}
