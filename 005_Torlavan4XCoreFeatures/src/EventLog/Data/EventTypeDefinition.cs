/*
 * Holds one event type's settings as read from JSON under the snake_case keys on each property; a
 * key absent from the JSON keeps the default set here.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.EventLog.Data;

/// <summary>
/// Definition of a game event type loaded from JSON configuration.
/// </summary>
public sealed class EventTypeDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; } = "All";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("persistent")]
    public bool Persistent { get; set; }

    /// <summary>
    /// Zero or less turns off throttling in the event stream; a positive value caps how many events
    /// of this type are queued per one-second window.
    /// </summary>
    [JsonPropertyName("max_per_second")]
    public int MaxPerSecond { get; set; }

    [JsonPropertyName("default_bg_color")]
    public string DefaultBgColor { get; set; } = "#1a1a2e";

    [JsonPropertyName("default_fg_color")]
    public string DefaultFgColor { get; set; } = "#e0e0e0";

    [JsonPropertyName("notification_level")]
    public string NotificationLevel { get; set; } = "none";

    /// <summary>
    /// May hold {X}, {Y}, {PopulationId}, {CommanderId} and {FleetId} placeholders, which
    /// EventLogSystem fills in when the event is written.
    /// </summary>
    [JsonPropertyName("toast_action")]
    public string? ToastAction { get; set; }
}
