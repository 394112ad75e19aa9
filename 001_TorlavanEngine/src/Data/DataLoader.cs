/*
 * Loads game data in three stages: mapping templates, then content files, then cross-references.
 * Files are read from an Assets root and from each active module's Data, Features and UI folders.
 * Each content file is matched to a template by its path. A matched file is served from a binary
 * cache or parsed and handed to the registry loader. A .patch.json file is merged onto its base
 * file, and an unmatched file's "entities" array becomes raw blueprints. The helpers read shared
 * state that must be set before they run: the current namespace and file path, which are set per
 * file, and the collision and blueprint-namespace maps, which ReloadAll resets. LoadMappings must
 * run before LoadContent, because template lookup reads the list it fills.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Torlavan;
using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.Configuration;
using Torlavan.Api.Data;
using Torlavan.Engine.ECS;


namespace Torlavan.Engine.Data;

/// <summary>
/// Orchestrates DataLoader mapping: delegates mapping discovery to DataLoaderMappingScanner and
/// UI/file discovery to DataLoaderModulePlanner.
/// </summary>
public class DataLoader : IDataLoader
{
    private readonly IGameRegistry _registry;
    private readonly ICatalog _catalog;
    private readonly IGameLogger _logger;
    private readonly ComponentRegistry _compRegistry;
    private readonly IAssetManager _assetManager;
    private readonly string _assetsRoot;
    private readonly IConfiguration? _config;

    public DataLoader(
        IGameRegistry registry,
        ICatalog catalog,
        IGameLogger logger,
        ComponentRegistry compRegistry,
        IAssetManager assetManager)
        : this(registry, catalog, logger, compRegistry, assetManager, null)
    {
    }

    /// <summary>
    /// Filled by LoadMappings and searched in order by FindTemplateForPath, so the first template
    /// that matches a path wins.
    /// </summary>
    private readonly List<MappingTemplate> _templates = new();
    private readonly MappingStrategyFactory _strategies = new();
    /// <summary>
    /// Set by LoadFile for each file and left at the last file afterwards. During a patch it still
    /// holds the patch path.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// Module id of the file being loaded, or "Core" for files outside a Modules folder. It goes
    /// into each registry and blueprint context.
    /// </summary>
    private string _currentNamespace = "Core";
    /// <summary>
    /// Case-insensitive map passed to the blueprint loader and later read by the reference
    /// resolver. It is cleared only by ReloadAll.
    /// </summary>
    private readonly Dictionary<string, string> _blueprintNamespaces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by registry type and id, recording the namespace and file that first supplied each
    /// entry. Every registry context receives this same dictionary, and ReloadAll clears it.
    /// </summary>
    private readonly Dictionary<(Type, string), (string Namespace, string File)> _seenRegistryIds = new();
    /// <summary>
    /// Holds the modules whose content scan has finished. Patch base resolution searches these, so
    /// a module's patches see only the modules loaded before it, not the module itself.
    /// </summary>
    private readonly List<string> _processedModuleDirs = new(); // Track processed modules for patch resolution
    private DataLoaderModulePlanner _modulePlanner;
    private DataLoaderMappingScanner _mappingScanner;
    private DataLoaderContentDispatcher _contentDispatcher;
    private DataLoaderPatchResolver _patchResolver;
    private DataLoaderRegistryLoader _registryLoader;
    private DataLoaderBlueprintLoader _blueprintLoader;
    private DataLoaderReferenceResolver _referenceResolver;
    private DataLoaderBinaryCache _binaryCache;
    /// <summary>
    /// Is true only while ReloadAll runs, so a separate LoadContent call does not replace existing
    /// blueprints.
    /// </summary>
    private bool _replaceExistingBlueprints;

    public DataLoader(
        IGameRegistry registry,
        ICatalog catalog,
        IGameLogger logger,
        ComponentRegistry compRegistry,
        IAssetManager assetManager,
        IConfiguration? config)
    {
        _registry = registry;
        _catalog = catalog;
        _logger = logger;
        _compRegistry = compRegistry;
        _assetManager = assetManager;
        _config = config;

        _modulePlanner = new DataLoaderModulePlanner(config, logger);
        _mappingScanner = new DataLoaderMappingScanner(logger);
        _contentDispatcher = new DataLoaderContentDispatcher();
        _patchResolver = new DataLoaderPatchResolver(logger);
        _registryLoader = new DataLoaderRegistryLoader(registry, logger);
        _blueprintLoader = new DataLoaderBlueprintLoader(catalog, logger, compRegistry, _strategies);
        _referenceResolver = new DataLoaderReferenceResolver(registry, catalog, logger);

        // Resolve Assets Root (Mirroring FileSystemAssetReader logic for safety)
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        // Prefers Assets next to the application binaries. Otherwise it falls back to Assets under
        // the working directory, which is used even if that folder does not exist either; the
        // scans then find nothing there.
        _assetsRoot = Path.Combine(appDir, "Assets");
        if (!Directory.Exists(_assetsRoot))
        {
            var d = Directory.GetCurrentDirectory();
            _assetsRoot = Path.Combine(d, "Assets");
        }
        _binaryCache = new DataLoaderBinaryCache(logger, _assetsRoot);
    }

    public void ReloadAll(bool replaceExistingBlueprints = true)
    {
        // Keep this lightweight + deterministic: reset collision / authoritative trackers.
        _seenRegistryIds.Clear();
        _blueprintNamespaces.Clear();
        // ReloadAll runs the three stages in this order: templates must exist before content is
        // matched against them, and references can only be resolved once all blueprints are
        // loaded.
        _replaceExistingBlueprints = replaceExistingBlueprints;
        LoadMappings();
        LoadContent();
        ResolveReferences();

        // Resets the flag so that later partial loads add blueprints without replacing existing
        // ones.
        _replaceExistingBlueprints = false;
    }

    private HashSet<string>? GetActiveModules()
    {
        return _modulePlanner.GetActiveModules();
    }

    private string? FindModulesDir()
    {
        return _modulePlanner.FindModulesDir();
    }

    public void LoadMappings()
    {
        _logger.Debug("DataLoader", "Loading mappings...");
        // Clearing first means a repeated call rebuilds the template list instead of appending
        // duplicates that would shadow newer entries.
        _templates.Clear();

        // 1. Core Mappings
        ScanMappings(Path.Combine(_assetsRoot, "mappings"));

        // 2. Module Mappings
        var modulesDir = FindModulesDir();
        var activeModules = GetActiveModules();

        // When no modules folder is found, only the core mappings load.
        if (!string.IsNullOrWhiteSpace(modulesDir) && Directory.Exists(modulesDir))
        {
            foreach (var modDir in GetModuleDirectoriesInLoadOrder(modulesDir, activeModules))
            {
                var dirName = Path.GetFileName(modDir);
                // A null set means every module directory is loaded; otherwise directories not
                // named in the set are skipped.
                if (activeModules != null && !activeModules.Contains(dirName)) continue;

                // Module root scanning (Legacy/Explicit Data dir)
                ScanMappings(Path.Combine(modDir, "Data"));

                // Feature scanning comes after the module root.
                var featuresDir = Path.Combine(modDir, "Features");
                if (Directory.Exists(featuresDir))
                {
                    // Feature folders are visited alphabetically, ignoring case, so template
                    // order, and therefore which template wins, does not depend on the file
                    // system's listing order.
                    foreach (var featDir in Directory.GetDirectories(featuresDir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                    {
                        ScanMappings(Path.Combine(featDir, "Data"));
                    }
                }
            }
        }
    }

    private IEnumerable<string> GetModuleDirectoriesInLoadOrder(string modulesDir,
        HashSet<string>? activeModules)
    {
        return _modulePlanner.GetModuleDirectoriesInLoadOrder(modulesDir, activeModules);
    }

    private void ScanMappings(string dir)
    {
        _mappingScanner.ScanMappings(dir, _templates);
    }

    public void LoadContent()
    {
        _logger.Debug("DataLoader", "Loading content...");
        // The list is rebuilt on each call so that patch resolution sees only modules from this
        // pass.
        _processedModuleDirs.Clear(); // Reset for fresh load

        // 1. Core Data
        ScanContent(Path.Combine(_assetsRoot, "data"));
        ScanUi(Path.Combine(_assetsRoot, "config", "ui"));
        ScanUi(Path.Combine(_assetsRoot, "UI"));

        // 2. Module Data
        var modulesDir = FindModulesDir();
        var activeModules = GetActiveModules();

        if (!string.IsNullOrWhiteSpace(modulesDir) && Directory.Exists(modulesDir))
        {
            foreach (var modDir in GetModuleDirectoriesInLoadOrder(modulesDir, activeModules))
            {
                var dirName = Path.GetFileName(modDir);
                if (activeModules != null && !activeModules.Contains(dirName)) continue;

                // Feature scanning first
                var featuresDir = Path.Combine(modDir, "Features");
                if (Directory.Exists(featuresDir))
                {
                    // For content, features load before the module root, the reverse of the
                    // mapping scan order.
                    foreach (var featDir in Directory.GetDirectories(featuresDir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                    {
                        ScanContent(Path.Combine(featDir, "Data"));
                        ScanUi(Path.Combine(featDir, "UI"));
                    }
                }

                // Module Root scanning
                ScanContent(Path.Combine(modDir, "Data"));
                ScanUi(Path.Combine(modDir, "Assets", "UI"));

                // A module is recorded only after all of its own files are loaded, so its patches
                // cannot resolve a base file from the module itself.
                _processedModuleDirs.Add(modDir); // Track for patch resolution
            }
        }

        // Runs once after every directory is scanned.
        _binaryCache.Cleanup();
    }

    private void ScanContent(string dir)
    {
        _contentDispatcher.DispatchContentFiles(dir, LoadFile);
    }

    /// <summary>
    /// Tests whether the target names a whole folder in the path. For example, a target of
    /// "\items\" becomes "items" and the needle "/items/", which matches "a/items/sword.json" but
    /// not "a/itemsx/sword.json". A path that begins with "items/" has no leading slash, so it does
    /// not match.
    /// </summary>
    private static bool PathMatchesTargetDirectory(string normalizedPath, string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory)) return false;

        // Normalize target directory to POSIX-ish and strip leading/trailing slashes.
        var normalized = targetDirectory.Replace("\\", "/").Trim();
        normalized = normalized.Trim('/');
        // A target made only of slashes or spaces would give the needle "//", so it is rejected.
        if (normalized.Length == 0) return false;

        // Match as a full folder segment (case-insensitive).
        var needle = "/" + normalized + "/";
        return normalizedPath.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private MappingTemplate? FindTemplateForPath(string path)
    {
        var normalizedPath = path.Replace("\\", "/");

        // A TargetPath is a plain case-insensitive suffix test on the slash-normalized path; a
        // TargetDirectory needs a whole folder segment.
        return _templates.FirstOrDefault(t =>
            (!string.IsNullOrEmpty(t.TargetPath) &&
             normalizedPath.EndsWith(t.TargetPath.Replace("\\", "/"), StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrEmpty(t.TargetDirectory) &&
             PathMatchesTargetDirectory(normalizedPath, t.TargetDirectory)));
    }

    private void LoadFile(string path)
    {
        try
        {
            _currentNamespace = DetermineNamespaceForFile(path);
            _currentFilePath = path;
            var template = FindTemplateForPath(path);
            // The binary cache is tried only for templated files that are not patches; a hit
            // returns at once and skips JSON parsing.
            var isPatchFile = path.EndsWith(".patch.json", StringComparison.OrdinalIgnoreCase);

            if (template != null &&
                !isPatchFile &&
                _binaryCache.TryLoad(path, template, _currentNamespace, _registry))
            {
                _logger.Debug("DataLoader", $"Loaded {Path.GetFileName(path)} from binary cache");
                return;
            }

            var text = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(text);

            // Check if this is a patch file (e.g., bt-nodes.patch.json)
            if (path.EndsWith(".patch.json", StringComparison.OrdinalIgnoreCase))
            {
                ApplyPatchFile(path, doc);
                return;
            }

            // Check for Mapping
            if (template != null)
            {
                _logger.Debug("DataLoader", $"Loading {Path.GetFileName(path)} from source JSON using template {template.Id}");
                LoadWithTemplate(doc.RootElement, template);
                // After a successful source load, the result is written to the cache so that the
                // next load can take the fast path.
                _binaryCache.TryWrite(path, template, _registry);
            }
            else
            {
                // Fallback: load raw entity blueprints.
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("entities", out var entities))
                {
                    foreach (var ent in entities.EnumerateArray())
                    {
                        LoadRawEntityBlueprint(ent);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so one bad file does not stop the rest of the
            // directory scan.
            _logger.Error("DataLoader", $"Failed to load {Path.GetFileName(path)}: {ex}");
        }
    }

    /// <summary>
    /// Takes the folder right after "/Modules/", ignoring case. For example,
    /// "C:\Game\Modules\Forest\Data\a.json" gives "Forest". If no folder name follows, as in
    /// "/Modules/a.json" (no further slash) or "/Modules//" (slash at index 0), the result is
    /// "Core".
    /// </summary>
    private string DetermineNamespaceForFile(string path)
    {
        // Expected path shape (case-insensitive): .../Modules/<ModuleId>/Data/...
        var normalized = path.Replace("\\", "/");
        var modulesIndex = normalized.IndexOf("/Modules/", StringComparison.OrdinalIgnoreCase);
        if (modulesIndex < 0) return "Core";

        var afterModules = normalized[(modulesIndex + "/Modules/".Length)..];
        var nextSlash = afterModules.IndexOf('/');
        if (nextSlash <= 0) return "Core";

        var moduleId = afterModules[..nextSlash];
        return moduleId;
    }

    /// <summary>
    /// Merges foo.patch.json onto foo.json, using a base file in the same folder or one resolved
    /// from modules loaded earlier. A non-RFC6902 patch is loaded as an overlay through the
    /// template. An RFC6902 patch is applied to the base JSON, and the whole result is reloaded so
    /// that it overwrites registry entries.
    /// </summary>
    private void ApplyPatchFile(string patchPath, JsonDocument patchDoc)
    {
        // Patch files target the primary file of the same name:
        //  - foo.patch.json  -> foo.json
        var baseFile = patchPath[..^".patch.json".Length] + ".json";

        // Invalidate stale cache BEFORE attempting load — ensures a cleared base file
        // isn't incorrectly served from a previously-written binary cache entry.
        _binaryCache.Invalidate(baseFile);

        if (!File.Exists(baseFile))
        {
            // If the base file is not beside the patch, the resolver searches the modules already
            // processed. The base may therefore belong to another module, which is why the
            // namespace below is taken from the base file.
            if (TryResolveBaseFileFromDependencies(patchPath, out var fallbackBase))
            {
                baseFile = fallbackBase;
            }
            else
            {
                _logger.Warn("DataLoader",
                    $"Patch file '{Path.GetFileName(patchPath)}' has no base file '{Path.GetFileName(baseFile)}'. Skipping.");
                return;
            }
        }

        // The base file's path is tried first, so a patch kept outside the mapped folder still
        // uses the base file's template.
        var template = FindTemplateForPath(baseFile) ?? FindTemplateForPath(patchPath);
        if (template == null)
        {
            _logger.Warn("DataLoader",
                $"Patch file '{Path.GetFileName(patchPath)}' has no matching mapping template. Skipping.");
            return;
        }

        var previousNamespace = _currentNamespace;
        // Registry entries are attributed to the base file's module. The previous namespace is
        // restored in the finally block, so later files loaded in the same pass are not affected.
        _currentNamespace = DetermineNamespaceForFile(baseFile);

        try
        {
            if (!IsRfc6902PatchDocument(patchDoc.RootElement))
            {
                _logger.Info("DataLoader",
                    $"Loading legacy patch overlay '{Path.GetFileName(patchPath)}' (non-RFC6902).");
                // Legacy overlays keep the default of no replacement, unlike the RFC6902 path
                // below.
                LoadWithTemplate(patchDoc.RootElement, template);
                return;
            }

            if (string.IsNullOrEmpty(template.RegistryType))
            {
                _logger.Warn("DataLoader",
                    $"RFC6902 patching is currently supported only for registry (Track A) data. Skipping '{Path.GetFileName(patchPath)}'.");
                return;
            }

            JsonNode? baseNode;
            try
            {
                // The base is re-read from disk rather than taken from the already-loaded
                // registry, so the patch always applies to the file's text form.
                baseNode = JsonNode.Parse(File.ReadAllText(baseFile));
            }
            catch (Exception e)
            {
                _logger.Error("DataLoader", $"Failed to parse base file '{Path.GetFileName(baseFile)}' for patching: {e.Message}");
                return;
            }
            if (baseNode == null)
            {
                _logger.Error("DataLoader", $"Base file '{Path.GetFileName(baseFile)}' parsed to null JsonNode. Skipping patch '{Path.GetFileName(patchPath)}'.");
                return;
            }

            // Parse the raw patch array once.
            var patchNode = JsonNode.Parse(patchDoc.RootElement.GetRawText());
            if (patchNode == null)
            {
                _logger.Error("DataLoader", $"Patch file '{Path.GetFileName(patchPath)}' parsed to null JsonNode. Skipping.");
                return;
            }

            try
            {
                // Any failure to build or apply the patch is caught below, and the base data
                // already loaded stays as it was.
                var jsonPatch = Patching.JsonPatchDocument.FromJson(patchNode);
                var patchedNode = jsonPatch.Apply(baseNode);
                var patchedJsonText = patchedNode.ToJsonString();
                using var reloaded = JsonDocument.Parse(patchedJsonText);

                _logger.Info("DataLoader",
                    $"Applied RFC6902 patch '{Path.GetFileName(patchPath)}' to '{Path.GetFileName(baseFile)}'.");
                // Replacement is needed because every entry in the base file was registered
                // earlier; without it, the reload of unchanged entries would collide with them.
                LoadWithTemplate(reloaded.RootElement, template, replaceExistingRegistryItems: true);
            }
            catch (Exception e)
            {
                _logger.Error("DataLoader", $"Failed to apply RFC6902 patch '{Path.GetFileName(patchPath)}': {e}");
                return;
            }
        }
        finally
        {
            _currentNamespace = previousNamespace;
        }
    }

    /// <summary>
    /// Attempts to resolve the base file for a patch using known module directories.
    /// For nested Patcher/ structures, prefers the appropriate level (direct folder or parent Assets/Data).
    /// </summary>
    private bool TryResolveBaseFileFromDependencies(string patchPath, out string basePath)
    {
        return _patchResolver.TryResolveBaseFileFromDependencies(patchPath, _processedModuleDirs, out basePath);
    }

    /// <summary>
    /// RFC6902 patch files are JSON arrays of operation objects.
    /// </summary>
    private static bool IsRfc6902PatchDocument(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Array)
            return false;

        // An empty array counts as an RFC6902 patch that changes nothing.
        if (root.GetArrayLength() == 0)
            return true;

        // Only the first element is checked, so any array starting with an object that has "op"
        // and "path" is treated as a patch.
        var first = root[0];
        return first.ValueKind == JsonValueKind.Object &&
               first.TryGetProperty("op", out _) &&
               first.TryGetProperty("path", out _);
    }

    private void LoadWithTemplate(
        JsonElement root,
        MappingTemplate template,
        bool replaceExistingRegistryItems = false)
    {
        // A new context is built for each call, but it carries the shared collision map, so
        // duplicate detection spans all files.
        var loadContext = new DataLoaderRegistryContext(_currentNamespace, _currentFilePath, _seenRegistryIds);
        _registryLoader.LoadWithTemplate(root, template, loadContext, CreateEntityFromTemplate,
            replaceExistingRegistryItems);
    }

    private void LoadRegistryItem(string id, JsonElement json, MappingTemplate template, bool replaceExisting)
    {
        var loadContext = new DataLoaderRegistryContext(_currentNamespace, _currentFilePath, _seenRegistryIds);
        _registryLoader.LoadRegistryItem(id, json, template, loadContext, replaceExisting);
    }

    private void LoadRegistryItem(string id, JsonElement json, MappingTemplate template)
    {
        LoadRegistryItem(id, json, template, replaceExisting: false);
    }

    private Type? ResolveType(string typeName)
    {
        return _registryLoader.ResolveType(typeName);
    }

    private void CreateEntityFromTemplate(string id, JsonElement itemJson, MappingTemplate template)
    {
        // The replace flag is read at each call, so only blueprints created while ReloadAll runs
        // can replace existing ones.
        var blueprintLoadContext =
            new DataLoaderBlueprintContext(_currentNamespace, _replaceExistingBlueprints, _blueprintNamespaces);
        _blueprintLoader.CreateEntityFromTemplate(id, itemJson, template, blueprintLoadContext);
    }

    private void LoadRawEntityBlueprint(JsonElement json)
    {
        var blueprintLoadContext =
            new DataLoaderBlueprintContext(_currentNamespace, _replaceExistingBlueprints, _blueprintNamespaces);
        _blueprintLoader.LoadRawEntityBlueprint(json, blueprintLoadContext);
    }

    private void SetComponentRaw(IEntityRef entity, string componentName, JsonElement json)
    {
        _blueprintLoader.SetComponentRaw(entity, componentName, json);
    }

    public void ResolveReferences()
    {
        _referenceResolver.ResolveReferences(_blueprintNamespaces);
    }

    private void ScanUi(string dir)
    {
        // Every .json file under the folder and its subfolders is read as a widget definition,
        // with case-insensitive property names. A definition that parses to null is skipped.
        if (!Directory.Exists(dir)) return;

        var files = Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories);
        foreach (var f in files)
        {
            try
            {
                var txt = File.ReadAllText(f);
                // Deserialize the Schema
                var def = JsonSerializer.Deserialize<Torlavan.Api.UI.Serialization.WidgetDefinition>(txt,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (def != null)
                {
                    // Register it as a standard IAsset
                    _assetManager.Register(def);
                }
            }
            catch (Exception ex)
            {
                // Failures are handled per file: only the message is logged, and the scan goes on
                // with the next file.
                _logger.Error("DataLoader", $"Failed to load UI asset {Path.GetFileName(f)}: {ex.Message}");
            }
        }
    }
}
