namespace Torlavan4X.Core.Features.OrdnanceDesigner.State;

/// <summary>
/// Holds count-based ordnance configuration (decoys, multi-warhead, resolution, detonation ranges).
/// </summary>
internal struct OrdnanceCountState
{
    /// <summary>
    /// Resolution and max detonation start at 1; all other counts start at zero.
    /// </summary>
    public static OrdnanceCountState Default => new()
    {
        Resolution = 1,
        MaxDetonation = 1
    };

    public int NumDecoys;
    public int MultipleWarheads;
    public int Resolution;
    public int MinDetonation;
    public int MaxDetonation;
}
