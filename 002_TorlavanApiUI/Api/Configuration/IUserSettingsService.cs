namespace Torlavan.Api.Configuration;

/// <summary>
/// Per-player client settings: input binding overrides, audio, interface and network. Each member
/// without a player id works on the default player.
/// </summary>
public interface IUserSettingsService
{
    IReadOnlyDictionary<string, InputBindingOverride> GetInputBindingOverrides(string playerId);

    IReadOnlyDictionary<string, InputBindingOverride> GetInputBindingOverrides();

    /// <summary>A null override removes the one stored for <paramref name="actionId"/>.</summary>
    void SetInputBindingOverride(string playerId, string actionId, InputBindingOverride? bindingOverride);

    void SetInputBindingOverride(string actionId, InputBindingOverride? bindingOverride);

    AudioSettings GetAudioSettings(string playerId);

    AudioSettings GetAudioSettings();

    void SetAudioSettings(string playerId, AudioSettings settings);

    void SetAudioSettings(AudioSettings settings);

    InterfaceSettings GetInterfaceSettings(string playerId);

    InterfaceSettings GetInterfaceSettings();

    void SetInterfaceSettings(string playerId, InterfaceSettings settings);

    void SetInterfaceSettings(InterfaceSettings settings);

    NetworkSettings GetNetworkSettings(string playerId);

    NetworkSettings GetNetworkSettings();

    void SetNetworkSettings(string playerId, NetworkSettings settings);

    void SetNetworkSettings(NetworkSettings settings);

    void Save(string playerId);

    void Save();
}

/// <summary>
/// A player's change to one input action's binding. Each Has* flag says whether that part is
/// overridden; an overridden part may be null (unbound).
/// </summary>
public class InputBindingOverride
{
    public bool HasKey { get; set; }

    public string? Key { get; set; }

    public bool HasMouse { get; set; }

    public string? Mouse { get; set; }

    public bool HasModifiers { get; set; }

    public List<string> Modifiers { get; set; } = new();
}

/// <summary>
/// Volumes in percent.
/// </summary>
public class AudioSettings
{
    public double MasterVolume { get; set; } = 100;

    public double MusicVolume { get; set; } = 80;

    public double SoundEffectsVolume { get; set; } = 80;
}

/// <summary>
/// Interface preferences of a player.
/// </summary>
public class InterfaceSettings
{
    /// <summary>UI scale in percent.</summary>
    public double UiScale { get; set; } = 100;

    public bool HighContrastMode { get; set; }

    public bool ReduceMotion { get; set; }

    public bool ShowTooltips { get; set; } = true;

    public bool AutoPauseEnabled { get; set; } = true;

    public string Theme { get; set; } = "mission-control";

    /// <summary>How class specifications are shown ("card" or another layout).</summary>
    public string SpecDisplay { get; set; } = "card";

    public string MapLabelMode { get; set; } = "smart";

    public int NebulaCacheMax { get; set; } = 20;

    public string CombatOverlay { get; set; } = "bars";

    public bool PixiFleetEnabled { get; set; } = true;

    /// <summary>The time scale above which the client stops predicting movement.</summary>
    public string PredictionSpeedLimit { get; set; } = "3600";

    public bool AlphaAcknowledged { get; set; }
}

/// <summary>
/// Network preferences of a player.
/// </summary>
public class NetworkSettings
{
    /// <summary>Milliseconds between state updates (50 to 1000).</summary>
    public int UpdateIntervalMs { get; set; } = 100;
}
