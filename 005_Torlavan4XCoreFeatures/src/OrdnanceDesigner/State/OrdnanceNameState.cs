namespace Torlavan4X.Core.Features.OrdnanceDesigner.State;

/// <summary>
/// Holds the display names for an ordnance design — the corporation or force responsible for the design
/// and the player-assigned or auto-generated design name.
/// </summary>
internal struct OrdnanceNameState
{
    /// <summary>
    /// Names start as empty strings instead of null, so callers can trim and test them without null
    /// checks.
    /// </summary>
    public static OrdnanceNameState Default => new()
    {
        CompanyName = string.Empty,
        DesignName = string.Empty
    };

    public string CompanyName;
    public string DesignName;
}
