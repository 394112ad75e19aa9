/*
 * Talks to a remote mod hub over the injected HttpClient to list mods and fetch mod details,
 * downloads hub-hosted zip archives and extracts them into a local modules folder, and uninstalls
 * modules by matching the id in each folder's manifest. The modules folder is fixed once in the
 * constructor, and install and uninstall both use it. The three hub methods first check
 * EnableModDownloads. Listing and details turn any failure into an empty list or null, while
 * install logs and rethrows. Uninstall works only on the local disk and ignores the download flag.
 */
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Torlavan.Api;
using Torlavan.Engine.Configuration;

namespace Torlavan.Engine.Services;

public class ModHubService : IModHubService
{
    private readonly HttpClient _httpClient;
    private readonly IGameLogger _logger;
    private readonly HubConfig _hubConfig;
    private readonly string _modulesPath;

    public ModHubService(
        HttpClient httpClient,
        IGameLogger logger,
        IOptions<HubConfig> hubConfig,
        string? modulesPath = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        _hubConfig = hubConfig.Value;
        // An explicit path wins, and otherwise the folder is searched for on disk once, here, and
        // is not re-resolved later.
        _modulesPath = modulesPath ?? ResolveModulesDirectory();
    }

    /// <summary>
    /// Prefer an existing <c>Modules</c> folder found by walking up from the base directory or the current directory.
    /// </summary>
    private static string ResolveModulesDirectory()
    {
        // The base directory's ancestors are searched to the root before the current directory's,
        // so an existing Modules folder above the base directory wins. For example, with a base of
        // /app/bin/Debug and an existing /app/Modules, /app/Modules is returned.
        foreach (var start in new[]
                 {
                     AppDomain.CurrentDomain.BaseDirectory,
                     Directory.GetCurrentDirectory()
                 })
        {
            for (var dir = string.IsNullOrWhiteSpace(start) ? null : new DirectoryInfo(start);
                 dir != null;
                 dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "Modules");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        // The fallback is returned even if that folder does not exist yet.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules");
    }

    public async Task<List<HubModInfo>> GetAvailableModsAsync()
    {
        if (!_hubConfig.EnableModDownloads) {
            _logger.Info("ModHub", "Mod hub connectivity is disabled (EnableModDownloads: false).");
            return new List<HubModInfo>();
        }
        try
        {
            // "mods" is relative, so it resolves against the client's BaseAddress. A null JSON
            // body also yields an empty list.
            return await _httpClient.GetFromJsonAsync<List<HubModInfo>>("mods") ?? new List<HubModInfo>();
        }
        catch (Exception ex)
        {
            _logger.Error("ModHub", "Failed to fetch mods: " + ex.Message);
            return new List<HubModInfo>();
        }
    }

    public async Task<HubModDetails?> GetModDetailsAsync(string modId)
    {
        if (!_hubConfig.EnableModDownloads) {
            _logger.Info("ModHub", "Mod hub connectivity is disabled (EnableModDownloads: false).");
            return null;
        }
        if (string.IsNullOrWhiteSpace(modId))
        {
            return null;
        }

        try
        {
            // The id is escaped so it stays one path segment. For example, "a b" becomes "a%20b"
            // and "x/y" becomes "x%2Fy".
            return await _httpClient.GetFromJsonAsync<HubModDetails>($"mods/{Uri.EscapeDataString(modId)}/details");
        }
        catch (Exception ex)
        {
            _logger.Error("ModHub", $"Failed to fetch mod details ({modId}): " + ex.Message);
            return null;
        }
    }

    public async Task InstallModAsync(string downloadUrl)
    {
        if (!_hubConfig.EnableModDownloads) {
            _logger.Warn("ModHub", "Installation blocked: Mod downloads are disabled in config.json.");
            // Unlike the listing and details methods, a disabled hub here is an error for the
            // caller and not a quiet empty result.
            throw new InvalidOperationException("Mod downloads are disabled in config.json.");
        }
        try
        {
            // Mods come from the hub only: the address must lie under the hub's API address.
            if (_httpClient.BaseAddress is not { } hub || !hub.IsBaseOf(new Uri(hub, downloadUrl)))
                throw new InvalidOperationException("The download address is not on the mod hub.");

            _logger.Info("ModHub", $"Downloading mod from {downloadUrl}...");
            // The temp file is named after the last segment of the download string. For example,
            // "mods/42/pack.zip" gives pack.zip in the system temp folder.
            var fileName = Path.GetFileName(downloadUrl);
            var tempPath = Path.Combine(Path.GetTempPath(), fileName);

            // The file stream is closed when this block ends, so the archive is fully written and
            // released before extraction opens it.
            using (var response = await _httpClient.GetAsync(downloadUrl))
            {
                response.EnsureSuccessStatusCode();
                await using var fs = new FileStream(tempPath, FileMode.Create);
                await response.Content.CopyToAsync(fs);
            }

            _logger.Info("ModHub", $"Extracting {fileName} to {_modulesPath}...");
            // Entries are merged into the modules folder. Files with the same relative path are
            // replaced, and other existing files are left alone.
            ZipFile.ExtractToDirectory(tempPath, _modulesPath, overwriteFiles: true);
            File.Delete(tempPath);

            _logger.Info("ModHub", "Installation complete.");
        }
        catch (Exception ex)
        {
            _logger.Error("ModHub", "Failed to install mod: " + ex.Message);
            // Rethrowing keeps the failure visible to the caller after it is logged.
            throw;
        }
    }

    /// <summary>
    /// Removes an installed module folder whose <c>module.json</c> <c>id</c> matches (case-insensitive). Protected ids are skipped.
    /// </summary>
    public Task<string?> UninstallModAsync(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId))
        {
            return Task.FromResult<string?>(null);
        }

        if (!Directory.Exists(_modulesPath))
        {
            _logger.Warn("ModHub", $"Uninstall skipped: Modules directory not found ({_modulesPath}).");
            return Task.FromResult<string?>(null);
        }

        // Only direct subfolders are checked, and the first folder whose id matches decides the
        // outcome. A protected or undeletable match returns null without looking at later folders.
        foreach (var dir in Directory.GetDirectories(_modulesPath))
        {
            var manifestPath = Path.Combine(dir, "module.json");
            if (!File.Exists(manifestPath))
            {
                continue;
            }

            string? moduleId = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("id", out var idEl) &&
                    idEl.ValueKind == JsonValueKind.String)
                {
                    moduleId = idEl.GetString();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("ModHub", $"Uninstall: skipping unreadable manifest '{manifestPath}': {ex.Message}");
                continue;
            }

            // A manifest without a string id leaves moduleId null, which never equals the
            // non-blank modId, so such folders are skipped.
            if (!string.Equals(moduleId, modId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (IsProtectedModule(moduleId, dir))
            {
                _logger.Warn("ModHub", $"Uninstall refused: module '{moduleId}' is protected (core/shell). Remove manually if intended.");
                return Task.FromResult<string?>(null);
            }

            try
            {
                Directory.Delete(dir, recursive: true);
                _logger.Info("ModHub", $"Uninstalled module '{moduleId}' (removed {dir}).");
                return Task.FromResult<string?>(dir);
            }
            catch (Exception ex)
            {
                _logger.Error("ModHub", $"Uninstall failed for '{moduleId}' ({dir}): {ex.Message}");
                return Task.FromResult<string?>(null);
            }
        }

        _logger.Warn("ModHub", $"Uninstall: no installed module with id '{modId}'.");
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// A module counts as protected when either its manifest id or its folder name matches the core
    /// module, so renaming only one of them does not lift the protection.
    /// </summary>
    private static bool IsProtectedModule(string moduleId, string directory)
    {
        if (string.Equals(moduleId, "torlavan4x.core", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Trailing separators are trimmed first, because a path ending in a separator would
        // otherwise give an empty folder name.
        var dirName = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.Equals(dirName, "Torlavan4X.Core", StringComparison.OrdinalIgnoreCase);
    }
}
