/*
 * Lists, reads, saves, creates and deletes UI JSON files under two kinds of root, both found once
 * at construction by walking up from the content root. The first is the core assets folder
 * 005_Torlavan4XCoreFeatures/Assets/UI. The second is each Modules/<name>/Assets/UI folder.
 * Callers pass relative paths. Each path is checked by IsValidPath, then mapped to an existing
 * file by ResolveFilePath (core first, then modules) or to a new core path by ResolveWritePath,
 * and IsPathSafe confirms the result lies inside its root. Saves and deletes first copy the old
 * file into backups/ui under the content root, keeping 10 per file name. Saves and creates also
 * mirror the content into the matching module file through SyncToModulesDir.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Server.DTOs;

namespace Torlavan.Server.Services;

public sealed class UiFileDiscoveryService
{
    private readonly IGameLogger _logger;
    private readonly string _contentRootPath;
    /// <summary>
    /// Null when no ancestor of the content root has a Modules folder. Folders created after
    /// construction are not picked up.
    /// </summary>
    private readonly string? _modulesDir;
    /// <summary>
    /// Null when no ancestor has the core assets folder. Reads then fall through to modules, and
    /// CreateFile always fails.
    /// </summary>
    private readonly string? _coreAssetsDir;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public UiFileDiscoveryService(IGameLogger logger, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
    {
        _logger = logger;
        _contentRootPath = env.ContentRootPath;
        _modulesDir = FindModulesDir(_contentRootPath);
        _coreAssetsDir = FindCoreAssetsDir(_contentRootPath);
    }

    /// <summary>
    /// Aggregates all .json files from Core assets and every module.
    /// </summary>
    public IReadOnlyList<UiFileInfo> GetAllUiFiles()
    {
        // Core entries come first, then modules in the order the file system returns them. The
        // same relative path can appear once per root.
        var results = new List<UiFileInfo>();

        if (_coreAssetsDir is not null)
        {
            AddFilesFromDirectory(_coreAssetsDir, "core", results);
        }

        if (_modulesDir is not null && Directory.Exists(_modulesDir))
        {
            foreach (var moduleDir in Directory.GetDirectories(_modulesDir))
            {
                // The module folder name becomes the entry's Source, and core files use "core".
                var moduleName = Path.GetFileName(moduleDir);
                var uiBase = Path.Combine(moduleDir, "Assets", "UI");
                if (Directory.Exists(uiBase))
                {
                    AddFilesFromDirectory(uiBase, moduleName, results);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Recursively adds every .json file under baseDir, with Path relative to baseDir and using
    /// forward slashes.
    /// </summary>
    private static void AddFilesFromDirectory(string baseDir, string source, List<UiFileInfo> results)
    {
        if (!Directory.Exists(baseDir))
        {
            return;
        }

        foreach (var filePath in Directory.EnumerateFiles(baseDir, "*.json", SearchOption.AllDirectories))
        {
            // Separators are normalized so the bin/obj check below matches Windows paths too.
            var normalized = filePath.Replace('\\', '/');

            // Skip bin/obj artifacts
            if (normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase)
             || normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // For baseDir "/r/UI" and file "/r/UI/Screens/Main.json", this gives
            // "Screens/Main.json".
            var relativePath = GetRelativePath(baseDir, filePath);
            var info = new FileInfo(filePath);

            results.Add(new UiFileInfo
            {
                Path = relativePath,
                Name = Path.GetFileName(filePath),
                Source = source,
                SizeBytes = info.Length,
                LastModified = info.LastWriteTimeUtc
            });
        }
    }

    /// <summary>
    /// Reads a UI JSON file by relative path.
    /// </summary>
    public UiFileContent? LoadFile(string relativePath)
    {
        // Null covers both an invalid path and a file that exists under no root. Path echoes the
        // caller's string, not a normalized form.
        var fullPath = ResolveFilePath(relativePath);
        if (fullPath is null || !File.Exists(fullPath))
        {
            return null;
        }

        var content = File.ReadAllText(fullPath);
        return new UiFileContent
        {
            Path = relativePath,
            Content = content
        };
    }

    /// <summary>
    /// Writes a UI JSON file. Only writes to files that already exist in the discovered set.
    /// </summary>
    public bool SaveFile(string relativePath, string content)
    {
        // Only a path that already exists under some root resolves, so SaveFile never creates
        // files. CreateFile handles that.
        var fullPath = ResolveFilePath(relativePath);
        if (fullPath is null)
        {
            return false;
        }

        try
        {
            // CreateBackup catches its own errors, so a failed backup does not stop the write.
            CreateBackup(fullPath);

            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(fullPath, content);
            _logger.Info("LvtStudio", "Saved UI file: " + relativePath);
            // The mirror runs after the primary write. Its errors are caught inside it, so the
            // return value reflects only the primary write.
            SyncToModulesDir(relativePath, content);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("LvtStudio", "Failed to save file " + relativePath + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Keeps modules/.../Assets/UI in sync with the Core LVT assets.
    /// </summary>
    private void SyncToModulesDir(string relativePath, string content)
    {
        if (_modulesDir is null)
        {
            return;
        }

        try
        {
            // Try to find a matching file in any module's Assets/UI folder
            var modulesPath = FindModulesFilePath(relativePath);
            if (modulesPath is null)
            {
                // If not found in modules, create under Torlavan4X.Core
                var moduleName = GuessModuleName(relativePath);
                // Paths outside a Screens folder that exist in no module are not mirrored.
                if (moduleName is not null)
                {
                    modulesPath = Path.Combine(_modulesDir, moduleName, "Assets", "UI", relativePath);
                }
            }

            if (modulesPath is null) return;

            var dir = Path.GetDirectoryName(modulesPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(modulesPath, content);
            _logger.Debug("LvtStudio", "Synced UI file to Modules: " + relativePath);
        }
        catch (Exception ex)
        {
            // Mirror failures are logged as warnings and never reach SaveFile or CreateFile.
            _logger.Warn("LvtStudio", "Failed to sync to Modules: " + ex.Message);
        }
    }

    private string? FindModulesFilePath(string relativePath)
    {
        // The same module search ResolveFilePath uses, without the core step and without its own
        // path validation.
        if (_modulesDir is null || !Directory.Exists(_modulesDir)) return null;
        var normalized = relativePath.Replace('\\', '/');
        foreach (var moduleDir in Directory.GetDirectories(_modulesDir))
        {
            var uiBase = Path.Combine(moduleDir, "Assets", "UI");
            if (Directory.Exists(uiBase))
            {
                // GetFullPath collapses "." segments before IsPathSafe checks containment.
                var full = Path.GetFullPath(Path.Combine(uiBase, normalized));
                if (File.Exists(full) && IsPathSafe(full, uiBase))
                {
                    return full;
                }
            }
        }
        return null;
    }

    private string? GuessModuleName(string relativePath)
    {
        // For example, "Screens/Main.json" and "Game/Screens/Main.json" both map to
        // Torlavan4X.Core, and "Widgets/Bar.json" maps to null.
        var normalized = relativePath.Replace('\\', '/');
        if (normalized.Contains("/Screens/", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Screens/", StringComparison.OrdinalIgnoreCase))
        {
            return "Torlavan4X.Core";
        }
        return null;
    }

    /// <summary>
    /// Creates a new UI file under Core assets. Returns the created file info on success.
    /// </summary>
    public UiFileInfo? CreateFile(string relativePath, string content)
    {
        // Only Screens paths pass this check, so new files land in a Screens folder under core
        // assets.
        if (!IsValidNewFilePath(relativePath))
        {
            _logger.Warn("LvtStudio", "Invalid file path for creation: " + relativePath);
            return null;
        }

        // ResolveWritePath checks containment only. It does not require the file to be absent.
        var fullPath = ResolveWritePath(relativePath);
        if (fullPath is null)
        {
            return null;
        }

        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(fullPath, content);
            _logger.Info("LvtStudio", "Created UI file: " + relativePath);
            SyncToModulesDir(relativePath, content);

            // Source is always "core" because ResolveWritePath only returns paths under the core
            // assets folder.
            var info = new FileInfo(fullPath);
            return new UiFileInfo
            {
                Path = relativePath,
                Name = Path.GetFileName(fullPath),
                Source = "core",
                SizeBytes = info.Length,
                LastModified = info.LastWriteTimeUtc
            };
        }
        catch (Exception ex)
        {
            _logger.Error("LvtStudio", "Failed to create file " + relativePath + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Deletes a UI file. Only deletes files that exist in the discovered set.
    /// </summary>
    public bool DeleteFile(string relativePath)
    {
        // Same lookup as LoadFile: core first, then the first module holding the path.
        var fullPath = ResolveFilePath(relativePath);
        if (fullPath is null || !File.Exists(fullPath))
        {
            return false;
        }

        try
        {
            CreateBackup(fullPath);
            File.Delete(fullPath);
            _logger.Info("LvtStudio", "Deleted UI file: " + relativePath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("LvtStudio", "Failed to delete file " + relativePath + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the path of the UI schema file.
    /// </summary>
    public string? GetSchemaPath()
    {
        // The search walks up from the content root on every call. The result is not cached.
        return FindSchemaPath(_contentRootPath);
    }

    /// <summary>
    /// Validates that a relative path is safe (no path traversal).
    /// </summary>
    public bool IsValidPath(string relativePath)
    {
        // Checks are textual and run before any root is chosen, so a rejected path never touches
        // the file system.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Normalize separators
        var normalized = relativePath.Replace('\\', '/');

        // No path traversal
        if (normalized.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // No absolute paths
        if (normalized.StartsWith("/", StringComparison.Ordinal))
        {
            return false;
        }

        // No rooted paths
        if (Path.IsPathRooted(normalized))
        {
            return false;
        }

        // No special characters that could be dangerous
        foreach (var c in Path.GetInvalidPathChars())
        {
            if (normalized.Contains(c))
            {
                return false;
            }
        }

        // Must not be empty after filename
        var fileName = Path.GetFileName(normalized);
        // A path ending in a separator, such as "Screens/", has no file name and fails here.
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        // Must be a JSON file
        if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Validates that a relative path is safe AND points to a Screens directory (new file creation).
    /// </summary>
    private bool IsValidNewFilePath(string relativePath)
    {
        // "Screens/A.json" and "Game/Screens/A.json" pass. "MyScreens/A.json" fails, because its
        // segment is not exactly Screens.
        if (!IsValidPath(relativePath))
        {
            return false;
        }

        var normalized = relativePath.Replace('\\', '/');

        // Must be in a Screens/ subdirectory for creation
        if (normalized.Contains("/Screens/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Also allow bare "Screens/" at the start
        if (normalized.StartsWith("Screens/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Core takes precedence: a relative path present in both core and a module resolves to the
    /// core file, and module copies are reachable only when core lacks it.
    /// </summary>
    private string? ResolveFilePath(string relativePath)
    {
        if (!IsValidPath(relativePath))
        {
            return null;
        }

        var normalized = relativePath.Replace('\\', '/');

        // Try core assets first
        if (_coreAssetsDir is not null)
        {
            var fullPath = Path.GetFullPath(Path.Combine(_coreAssetsDir, normalized));
            if (File.Exists(fullPath) && IsPathSafe(fullPath, _coreAssetsDir))
            {
                return fullPath;
            }
        }

        // Then modules
        if (_modulesDir is not null && Directory.Exists(_modulesDir))
        {
            foreach (var moduleDir in Directory.GetDirectories(_modulesDir))
            {
                var uiBase = Path.Combine(moduleDir, "Assets", "UI");
                if (!Directory.Exists(uiBase))
                {
                    continue;
                }

                var fullPath = Path.GetFullPath(Path.Combine(uiBase, normalized));
                if (File.Exists(fullPath) && IsPathSafe(fullPath, uiBase))
                {
                    return fullPath;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike ResolveFilePath, the file need not exist, and only the core root is considered.
    /// </summary>
    private string? ResolveWritePath(string relativePath)
    {
        if (!IsValidPath(relativePath))
        {
            return null;
        }

        // Only create under Core assets
        if (_coreAssetsDir is null)
        {
            return null;
        }

        var normalized = relativePath.Replace('\\', '/');
        var fullPath = Path.GetFullPath(Path.Combine(_coreAssetsDir, normalized));

        if (!IsPathSafe(fullPath, _coreAssetsDir))
        {
            return null;
        }

        return fullPath;
    }

    /// <summary>
    /// True only when fullPath lies strictly below baseDir. Appending the separator keeps a base
    /// "/r/UI" from matching "/r/UI2/x.json", and the base itself does not pass. The comparison
    /// ignores case.
    /// </summary>
    private static bool IsPathSafe(string fullPath, string baseDir)
    {
        try
        {
            var resolvedBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar);
            var resolvedFile = Path.GetFullPath(fullPath);
            return resolvedFile.StartsWith(resolvedBase + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Backups are named by file name only, so same-named files in different folders share one
    /// backup series and its cap of 10. A missing file is skipped without a backup.
    /// </summary>
    private void CreateBackup(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return;
        }

        try
        {
            var now = DateTime.UtcNow;
            // Second resolution: two backups of the same name within one second share a name, and
            // the copy below overwrites the earlier one.
            var timestamp = now.ToString("yyyyMMddHHmmss");
            var backupDir = Path.Combine(_contentRootPath, "backups", "ui");
            if (!Directory.Exists(backupDir))
            {
                Directory.CreateDirectory(backupDir);
            }

            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var backupName = fileName + "." + timestamp + ".json";
            var backupPath = Path.Combine(backupDir, backupName);
            File.Copy(filePath, backupPath, overwrite: true);
            _logger.Debug("LvtStudio", "Created backup: " + backupPath);

            // Clean old backups (keep last 10)
            CleanOldBackups(backupDir, fileName, 10);
        }
        catch (Exception ex)
        {
            _logger.Warn("LvtStudio", "Failed to create backup for " + filePath + ": " + ex.Message);
        }
    }

    private static void CleanOldBackups(string backupDir, string fileName, int keepCount)
    {
        var pattern = fileName + ".*.json";
        // Timestamps are fixed-width, so sorting names descending puts the newest first. Skip
        // leaves every file after the first keepCount to be deleted.
        var backups = Directory.GetFiles(backupDir, pattern)
            .OrderByDescending(f => f)
            .Skip(keepCount);

        foreach (var old in backups)
        {
            try
            {
                File.Delete(old);
            }
            catch
            {
                // Ignore cleanup failures
            }
        }
    }

    /// <summary>
    /// Text-based, case-insensitive prefix removal. A path not under basePath comes back whole with
    /// forward slashes.
    /// </summary>
    private static string GetRelativePath(string basePath, string fullPath)
    {
        var normalizedBase = basePath.Replace('\\', '/').TrimEnd('/');
        var normalizedFull = fullPath.Replace('\\', '/');

        if (normalizedFull.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
        {
            var relative = normalizedFull.Substring(normalizedBase.Length);
            return relative.StartsWith('/') ? relative.Substring(1) : relative;
        }

        return normalizedFull;
    }

    /// <summary>
    /// The nearest ancestor wins. The walk stops after the file-system root, whose Parent is null.
    /// </summary>
    private static string? FindModulesDir(string startDir)
    {
        var current = new DirectoryInfo(startDir);
        while (current is not null)
        {
            var candidate = Path.Combine(current.FullName, "Modules");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// Same upward walk as FindModulesDir, looking for the core features UI folder.
    /// </summary>
    private static string? FindCoreAssetsDir(string startDir)
    {
        var current = new DirectoryInfo(startDir);
        while (current is not null)
        {
            var candidate = Path.Combine(current.FullName, "005_Torlavan4XCoreFeatures", "Assets", "UI");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// Same upward walk, looking for schemas/ui.schema.json as a file.
    /// </summary>
    private static string? FindSchemaPath(string startDir)
    {
        var current = new DirectoryInfo(startDir);
        while (current is not null)
        {
            var candidate = Path.Combine(current.FullName, "schemas", "ui.schema.json");
            if (File.Exists(candidate))
            {
                return candidate;
            }
            current = current.Parent;
        }

        return null;
    }
}
