namespace Torlavan.Api.Network;

/// <summary>
/// A toast notification sent to clients ("Toast.Show"). Timestamp is in Unix milliseconds.
/// </summary>
public class ToastDto
{
    public string Id { get; set; } = string.Empty;

    /// <summary>"info", "success", "warning" or "error".</summary>
    public string Severity { get; set; } = "info";

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public long Timestamp { get; set; }

    /// <summary>A persistent toast stays until dismissed.</summary>
    public bool Persistent { get; set; }

    /// <summary>Command sent when the toast's action button is clicked.</summary>
    public string? ActionCommand { get; set; }

    public object? ActionPayload { get; set; }

    public string? ActionText { get; set; }
}

/// <summary>
/// One weapon or fire-control range of a ship class, as shown on the map.
/// </summary>
public class WeaponRangeEntryDto
{
    public double RangeKm { get; set; }

    public string Kind { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public double Resolution { get; set; }
}

/// <summary>
/// One active sensor of a ship class: its range at its resolution.
/// </summary>
public class ActiveSensorEntryDto
{
    public string Name { get; set; } = string.Empty;

    public double RangeKm { get; set; }

    public double Resolution { get; set; }
}

/// <summary>
/// The sensor state of one ship sent to its faction.
/// </summary>
public class SensorShipSnapshotDto
{
    public long ShipEntityId { get; set; }

    public long FleetEntityId { get; set; }

    public long RaceEntityId { get; set; }

    public double ActiveSensorRangeKm { get; set; }

    public float MaxThermalSensitivity { get; set; }

    public float MaxEMSensitivity { get; set; }

    public float MaxELINTSensitivity { get; set; }

    public bool ActiveSensorsOn { get; set; }

    public bool TransponderActive { get; set; }

    public bool ActiveJammerOn { get; set; }

    public IReadOnlyList<ActiveSensorEntryDto> ActiveSensorEntries { get; set; } = Array.Empty<ActiveSensorEntryDto>();
}

/// <summary>
/// A sensor contact as sent to the detecting faction.
/// </summary>
public class SensorContactDto
{
    public int ContactId { get; set; }

    public string ContactMethod { get; set; } = string.Empty;

    public string ContactType { get; set; } = string.Empty;

    public string ContactStatus { get; set; } = string.Empty;

    public float Signature { get; set; }

    public long SystemId { get; set; }

    public double PositionX { get; set; }

    public double PositionY { get; set; }

    public int Speed { get; set; }

    public string Description { get; set; } = string.Empty;

    /// <summary>Simulated seconds since the contact was last updated.</summary>
    public double LastUpdateAge { get; set; }
}
