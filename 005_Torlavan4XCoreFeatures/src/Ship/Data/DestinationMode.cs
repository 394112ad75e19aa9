namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Destination mode enum based on Aurora C# DestinationFilter.Mode.
/// Controls whether the Manual Add Location dialog shows standard filtered destinations,
/// autoroute selection UI, or order template selection UI (S6.1).
/// </summary>
public enum DestinationMode
{
    /// <summary>Standard mode — shows filtered destinations with toggle switches.</summary>
    SystemLocations = 0,

    /// <summary>Autoroute mode — shows autoroute selection combo box instead of normal destinations.</summary>
    Autoroute = 1,

    /// <summary>Orders mode — shows order template selection combo box instead of normal destinations.</summary>
    OrderTemplates = 2,
}
