using System.Reflection;
using System.Text.Json;
using Torlavan.Api;

namespace Torlavan.Engine;

/// <summary>
/// Resolves versions once per process and exposes cached values.
/// Engine falls back to assembly version; API and core mod fall back to empty.
/// </summary>
public sealed class VersionProvider : IVersionProvider
{
    /// <summary>
    /// Each value resolves on first read and is cached; Lazy's default mode is thread-safe, so
    /// concurrent readers share a single resolution.
    /// </summary>
    private readonly Lazy<string> _engineVersion = new(TryResolveEngineVersion);
    private readonly Lazy<string> _apiVersion = new(TryResolveApiVersion);
    private readonly Lazy<string> _coreModVersion = new(TryResolveCoreModVersion);

    public string EngineVersion => _engineVersion.Value;
    public string ApiVersion => _apiVersion.Value;
    public string CoreModVersion => _coreModVersion.Value;

    /// <summary>
    /// Tries to resolve the Engine version from <c>version.json</c> at the repository root.
    /// The version file locator searches upward from the working directory and base directory.
    /// </summary>
    /// <returns>
    /// The engine full version from <c>version.json</c> when available; otherwise the informational assembly version without build metadata.
    /// If no version information can be determined, returns <c>"0.0.0"</c>.
    /// </returns>
    private static string TryResolveEngineVersion()
    {
        // The version file wins over assembly metadata, so a present but stale file overrides the
        // built version.
        var fromFile = ReadVersionJsonString("engine", "full");
        if (!string.IsNullOrWhiteSpace(fromFile))
        {
            return fromFile;
        }

        try
        {
            // The entry assembly can be null when hosted from unmanaged code, hence the fallback
            // to this library's own assembly.
            var assembly = Assembly.GetEntryAssembly() ?? typeof(VersionProvider).Assembly;
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Strips build metadata: "1.4.2+abc123" becomes "1.4.2". A '+' at index 0 leaves
                // the string unchanged.
                var plusIdx = info.IndexOf('+');
                return plusIdx > 0 ? info[..plusIdx] : info;
            }

            // Reached only when the informational version is absent or blank; a missing assembly
            // version yields "0.0.0".
            return assembly.GetName().Version?.ToString() ?? "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// Attempts to read the API version from the repository's version.json file.
    /// </summary>
    /// <returns>
    /// The "api.version" string from version.json if present; otherwise, an empty string.
    /// </returns>
    private static string TryResolveApiVersion()
        => ReadVersionJsonString("api", "version");

    /// <summary>
    /// Resolve the coreMod version from the repository's version.json file.
    /// </summary>
    /// <returns>
    /// The coreMod version from version.json, or an empty string if it cannot be resolved.
    /// </returns>
    private static string TryResolveCoreModVersion()
        => ReadVersionJsonString(null, "core_mod");

    /// <summary>
    /// Reads a string value from the repository's <c>version.json</c> file.
    /// </summary>
    /// <param name="section">The top-level JSON property name whose child object contains the desired <paramref name="field"/>; pass <c>null</c> to read <paramref name="field"/> from the document root.</param>
    /// <param name="field">The property name to read; when <paramref name="section"/> is provided the field is read from that section.</param>
    /// <returns>The resolved string value, or an empty string if the file or the requested value cannot be found or parsed.</returns>
    private static string ReadVersionJsonString(string? section, string field)
    {
        // The file is searched for and reread on every call, but each version is requested only
        // once per provider instance.
        var path = TryFindVersionJsonPath();
        if (path is null)
        {
            return string.Empty;
        }

        try
        {
            // Malformed JSON, IO errors and a non-object root all land in the empty catch and
            // return empty.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            if (section is not null)
            {
                // Every level must have the expected kind; a numeric version such as 1.2 is
                // treated as absent, not converted.
                if (root.TryGetProperty(section, out var sectionElement) &&
                    sectionElement.ValueKind == JsonValueKind.Object &&
                    sectionElement.TryGetProperty(field, out var nested) &&
                    nested.ValueKind == JsonValueKind.String)
                {
                    return nested.GetString() ?? string.Empty;
                }

                return string.Empty;
            }

            // Root-level lookup, used when no section is given (core_mod is stored flat).
            if (root.TryGetProperty(field, out var flat) && flat.ValueKind == JsonValueKind.String)
            {
                return flat.GetString() ?? string.Empty;
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Locate the repository root containing <c>version.json</c>.
    /// </summary>
    /// <returns>The full path to the located <c>version.json</c>, or <c>null</c> if not found.</returns>
    private static string? TryFindVersionJsonPath()
    {
        // Working directory is tried before the base directory, so running from a checkout finds
        // that checkout's file first.
        var seeds = new List<string>();

        try
        {
            var current = Directory.GetCurrentDirectory();
            if (!string.IsNullOrWhiteSpace(current))
            {
                seeds.Add(current);
            }
        }
        catch
        {
        }

        // Added unconditionally; when it equals the working directory, the case-insensitive
        // Distinct collapses the two.
        seeds.Add(AppContext.BaseDirectory);

        foreach (var seed in seeds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(seed))
            {
                continue;
            }

            var dir = new DirectoryInfo(seed);
            // Checks the seed and at most 11 ancestors, stopping early at the filesystem root
            // where Parent is null.
            for (var depth = 0; depth < 12 && dir is not null; dir = dir.Parent, depth++)
            {
                var versionPath = Path.Combine(dir.FullName, "version.json");
                if (File.Exists(versionPath))
                {
                    return versionPath;
                }
            }
        }

        return null;
    }
}
