namespace Torlavan.Api.Data;

/// <summary>
/// Cargo load/unload orders, valued as the fleet waypoint action numbers that carry them.
/// </summary>
public enum OrderType
{
    LoadMineral = 92,
    UnloadMineral = 93,
    LoadInstallation = 94,
    UnloadInstallation = 95,
    LoadOrdnance = 110,
    UnloadOrdnance = 111,
    LoadComponent = 155,
    UnloadComponent = 156,
}
