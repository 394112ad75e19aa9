using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Sensors.Enums;

/// <summary>
/// Threat classification derived from diplomatic relations between factions.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactStatus
{
    /// <summary>
    /// Hostile is 0, so an unset status reads as Hostile, not None.
    /// </summary>
    Hostile = 0,
    Neutral = 1,
    Friendly = 2,
    Allied = 3,
    Civilian = 4,
    None = 5,
    Combat = 6,
}
