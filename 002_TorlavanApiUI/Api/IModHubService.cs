namespace Torlavan.Api;

/// <summary>
/// Lists, installs and uninstalls the mods offered by the mod hub.
/// </summary>
public interface IModHubService
{
    Task<List<HubModInfo>> GetAvailableModsAsync();

    Task<HubModDetails?> GetModDetailsAsync(string modId);

    Task InstallModAsync(string downloadUrl);

    /// <summary>Removes the installed module with this id; returns the removed folder, or null when none was removed.</summary>
    Task<string?> UninstallModAsync(string modId);
}

/// <summary>
/// A mod as listed by the hub.
/// </summary>
public class HubModInfo
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string? DownloadUrl { get; set; }
}

/// <summary>
/// A hub mod with its description and showcase image.
/// </summary>
public class HubModDetails : HubModInfo
{
    public string Description { get; set; } = string.Empty;

    public string? ShowcaseImageUrl { get; set; }
}
