/*
 * Declares the core mod's settings as attributed properties, each with a display name, group and
 * category. It also holds a per-race naming policy table that has no setting attribute.
 */
using System.Collections.Generic;
using Torlavan.Api.Configuration;

namespace Torlavan4X.Core.Configuration;

[ModSettings("torlavan4x.core")]
public sealed class CoreModSettings
{
    [Setting("Hardcore Mode", Description = "Enables harsher penalties and disables some assist features.")]
    [SettingGroup("Gameplay")]
    [Category("Difficulty")]
    public bool EnableHardcoreMode { get; set; }

    [Setting("Difficulty")]
    [SettingGroup("Gameplay")]
    [Category("Difficulty")]
    public CoreDifficulty Difficulty { get; set; } = CoreDifficulty.Normal;

    /// <summary>
    /// The value is chosen in steps of 100 from 0 to 10000 and defaults to 1000.
    /// </summary>
    [Setting("Starting Credits", Description = "Credits at game start.")]
    [SettingGroup("Economy")]
    [Category("Starting")]
    [Range(0, 10000, Step = 100)]
    public int StartingCredits { get; set; } = 1000;

    /// <summary>
    /// Defaults to Easy, Normal and Hard, and each new instance builds its own list.
    /// </summary>
    [Setting("Allowed Difficulties", Description = "Select which difficulties can be used in-game.")]
    [SettingGroup("Gameplay")]
    [Category("Difficulty")]
    public List<CoreDifficulty> AllowedDifficulties { get; set; } = new()
    {
        CoreDifficulty.Easy,
        CoreDifficulty.Normal,
        CoreDifficulty.Hard
    };

    /// <summary>
    /// Keyed by race name using the default case-sensitive string comparison, and empty until
    /// entries are added.
    /// </summary>
    public Dictionary<string, CoreNamingPolicySettings> NamingPolicyByRaceName { get; set; } = new();
}

/// <summary>
/// Theme ids start as empty strings rather than null, and LeaderUseSequential defaults to false.
/// </summary>
public sealed class CoreNamingPolicySettings
{
    public bool LeaderUseSequential { get; set; }

    public string ShipClassThemeId { get; set; } = string.Empty;

    public string ShipNameThemeId { get; set; } = string.Empty;

    public string ColonyNameThemeId { get; set; } = string.Empty;

    public string RaceNameThemeId { get; set; } = string.Empty;

    public string LeaderFirstNameThemeId { get; set; } = string.Empty;

    public string LeaderLastNameThemeId { get; set; } = string.Empty;

    public string RankThemeId { get; set; } = string.Empty;
}
