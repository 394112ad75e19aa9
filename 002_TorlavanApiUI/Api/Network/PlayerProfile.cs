namespace Torlavan.Api.Network;

/// <summary>
/// What is stored about a player between sessions: roles, SM mode and saved display presets.
/// </summary>
public class PlayerProfile
{
    public string PlayerId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>A new player holds the <see cref="PlayerRole.Player"/> role.</summary>
    public PlayerRole Roles { get; set; } = PlayerRole.Player;

    /// <summary>Whether a SpaceMaster has SM mode switched on.</summary>
    public bool IsSmModeActive { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public DisplayPresetCollection DisplayPresets { get; set; } = new();

    /// <summary>The player's event log preferences; null until first changed.</summary>
    public PlayerEventLogPreferences? EventLog { get; set; }
}

/// <summary>
/// Which event types a player hides in the event log, and the colours chosen per event type.
/// </summary>
public class PlayerEventLogPreferences
{
    public List<int>? HiddenEventTypeIds { get; set; }

    public Dictionary<int, PlayerEventLogColorPreference>? ColorPreferences { get; set; }
}

/// <summary>
/// The colours of one event type's rows in the event log.
/// </summary>
public class PlayerEventLogColorPreference
{
    public string? BackgroundColor { get; set; }

    public string? TextColor { get; set; }
}

/// <summary>
/// A player's saved map display presets, the active one and whether their panel is expanded.
/// </summary>
public class DisplayPresetCollection
{
    public string? ActivePresetId { get; set; }

    public List<DisplayPresetEntry> Items { get; set; } = new();

    public bool Expanded { get; set; }
}

/// <summary>
/// One saved preset: a name and the on/off state of each display setting.
/// </summary>
public class DisplayPresetEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public Dictionary<string, bool> Settings { get; set; } = new();

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
