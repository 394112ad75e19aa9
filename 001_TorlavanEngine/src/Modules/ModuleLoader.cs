/*
 * Finds feature types in loaded assemblies, indexes the module.json and feature.json manifests
 * stored beside them, and turns the features into an ordered startup plan. ScanModulesDirectory
 * reads each subfolder's manifest, orders the modules by their declared dependencies, and loads
 * every top-level DLL in that order through ScanForFeatures. ScanForFeatures records the feature
 * types and fills per-assembly manifest caches. CreateStartupPlan reads those caches through
 * ResolveManifest, builds dependency edges, sorts depth-first and keeps the features that the
 * configured active ids select. The caches last for the loader's lifetime unless
 * ForgetModuleManifests drops a folder's entries, so scanning has to happen before planning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Friflo.Engine.ECS;
using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.Configuration;
using Torlavan.Api.UI;
using Torlavan.Engine.DevConsole;
using Torlavan.Engine.ECS;
using Torlavan.Engine.UI;

namespace Torlavan.Engine.Modules;

/// <summary>
/// Holds discovered feature types and manifest caches across calls; none of the shown state is
/// locked except the duplicate-manifest warning set, so callers that share one instance should not
/// call it from several threads at once.
/// </summary>
public class ModuleLoader : IModuleLoader
{
    /// <summary>
    /// Matches a path segment shaped like a runtime identifier: an OS name, any further dash parts,
    /// then an architecture, bounded by slashes or the string ends. For example
    /// "bin/linux-musl-x64/feature.json" matches at "/linux-musl-x64/", but
    /// "bin/linuxtools/feature.json" does not match.
    /// </summary>
    private static readonly Regex s_ridPathSegment = new Regex(
        @"(?:^|/)(?:win|linux|osx|freebsd|ios|android|tvos|browser|netbsd|solaris)(?:-[a-z0-9]+)*-(?:x86|x64|arm|arm64|armel|wasm|mips64|s390x|ppc64le)(?:/|$)", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private const string ModuleManifestFileName = "module.json";
    private const string FeatureManifestFileName = "feature.json";
    /// <summary>
    /// Every DLL load in this class goes through this context, which is the default one unless the
    /// main constructor receives another.
    /// </summary>
    private readonly AssemblyLoadContext _loadContext;
    private readonly IGameLogger _logger;
    private readonly IConfiguration _config;
    /// <summary>
    /// Filled only by SetLoadedFeatures and emptied at the start of each CreateStartupPlan call.
    /// </summary>
    public IReadOnlyList<IFeature> LoadedFeatures => _allLoadedFeatures;
    /// <summary>
    /// Guards _duplicateManifestIdsWarned so that each duplicate manifest id is logged once even
    /// when GetAllAvailableManifests runs concurrently.
    /// </summary>
    private readonly object _duplicateManifestWarnLock = new();
    private readonly HashSet<string> _duplicateManifestIdsWarned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Manifest paths whose legacy warning was already logged; compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _legacyRootManifestWarned = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IFeature> _allLoadedFeatures = new();
    /// <summary>
    /// Feature types gathered by ScanForFeatures without duplicates; SetFeatures replaces the whole
    /// list, and later scans append to it.
    /// </summary>
    private List<Type> _featureTypes = new();
    /// <summary>
    /// Attribute id to type, filled by ResolveManifest and GetFeatureType; it uses the default
    /// case-sensitive comparer, so "Audio" and "audio" are separate keys.
    /// </summary>
    private readonly Dictionary<string, Type> _featureIdToType = new();
    
    // Performance Caches
    private readonly Dictionary<Assembly, Dictionary<string, IndexedFeatureManifest>> _assemblyManifestCache = new();
    /// <summary>
    /// Per assembly, the module.json read beside it, or a module manifest converted from a legacy
    /// root feature.json.
    /// </summary>
    private readonly Dictionary<Assembly, ModuleManifest?> _assemblyModuleManifestCache = new();
    /// <summary>
    /// Per assembly, the root-level feature.json, which ResolveManifest returns for feature types
    /// that carry no Feature attribute.
    /// </summary>
    private readonly Dictionary<Assembly, FeatureManifest?> _assemblyLegacyRootManifestCache = new();
    /// <summary>
    /// Full paths of every feature.json already indexed by any assembly; the first feature assembly
    /// that reaches a file claims it, and later assemblies skip it.
    /// </summary>
    private readonly HashSet<string> _globalIndexedManifestPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Of the services passed in, only the logger and configuration are stored; a null load context
    /// falls back to the default context.
    /// </summary>
    public ModuleLoader(IGameLogger logger, ComponentRegistry componentRegistry, Torlavan.Engine.ECS.ISystemRegistry systemRegistry,
        IEventBus eventBus, IConfiguration config, IAssetManager assetManager, INavigationService navigationService, 
        ICommandDispatcher commandDispatcher, ConsoleAttributeCommandRegistrar consoleRegistrar, CommandRegistrationService commandRegistrar, IShellStateController shellController, AssemblyLoadContext? loadContext = null)
    {
        _loadContext = loadContext ?? AssemblyLoadContext.Default;
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// A loader that only reads module folders and manifests, for callers that order module
    /// directories without loading features.
    /// </summary>
    internal ModuleLoader(IGameLogger logger, IConfiguration config)
    {
        _loadContext = AssemblyLoadContext.Default;
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// The file check runs first, so a missing path gives FileNotFoundException instead of a
    /// load-context error; the returned instances come from ScanForFeatures.
    /// </summary>
    public List<IFeature> LoadFeaturesFromPath(string assemblyPath)
    {
        if (!File.Exists(assemblyPath)) throw new FileNotFoundException("Assembly not found at: " + assemblyPath);
        var assembly = _loadContext.LoadFromAssemblyPath(assemblyPath);
        return ScanForFeatures(assembly);
    }

    /// <summary>
    /// Returns a fresh instance of each public, concrete IFeature type in the assembly and records
    /// the types for later planning; the instances are not kept by the loader.
    /// </summary>
    public List<IFeature> ScanForFeatures(Assembly assembly)
    {
        // Index any manifests that live near this assembly so ResolveManifest can find them.
        IndexAssemblyManifests(assembly);

        // Ordinal sorting by full name makes instantiation order and the order in _featureTypes
        // independent of reflection order.
        var types = assembly.GetExportedTypes()
            .Where(t => typeof(IFeature).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
            .OrderBy(t => t.FullName, StringComparer.Ordinal)
            .ToList();

        // The Contains check means that scanning the same assembly twice adds no duplicate types,
        // although it still creates new instances.
        foreach (var type in types) if (!_featureTypes.Contains(type)) _featureTypes.Add(type);

        var instances = new List<IFeature>();
        foreach (var type in types)
        {
            try
            {
                // Activator.CreateInstance needs a public parameterless constructor; a type
                // without one, or one whose constructor throws, is logged and left out, so the
                // result can be shorter than the type list.
                if (Activator.CreateInstance(type) is IFeature feature)
                    instances.Add(feature);
            }
            catch (Exception ex)
            {
                _logger.Error("Modules", $"Failed to instantiate feature {type.Name}: {ex.Message}");
            }
        }
        return instances;
    }

    /// <summary>
    /// Replaces the accumulated types; types set here still get their manifests indexed when
    /// ResolveManifest runs during planning.
    /// </summary>
    public void SetFeatures(IEnumerable<Type> types) => _featureTypes = types.ToList();

    /// <summary>
    /// Builds activation info for each known type, links dependencies from Feature Dependency
    /// attributes and manifest ids, sorts so that dependencies come first, then keeps only the
    /// types chosen by ResolveStartupActivationSet. A dependency cycle makes it throw
    /// InvalidOperationException.
    /// </summary>
    public StartupFeaturePlan CreateStartupPlan(IConfiguration? config = null)
    {
        // A config passed in overrides the stored one; it is used only to read the active feature
        // ids.
        var config1 = config ?? _config;
        // The loaded list is emptied here; the caller must repopulate it with SetLoadedFeatures
        // once the plan has been carried out.
        _allLoadedFeatures.Clear();
        _logger.Debug("Modules", "Planning startup feature activation...");
        
        // Distinct protects the ToDictionary calls below from duplicate keys that SetFeatures
        // could bring in.
        var allFeatures = _featureTypes.Distinct()
            .OrderBy(t => t.FullName, StringComparer.Ordinal)
            .ToList();

        // BuildFeatureActivationInfo calls ResolveManifest, which indexes each type's assembly;
        // this must happen before EmitOrphanManifestDiagnostics reads _assemblyManifestCache.
        var activationInfoByType = allFeatures.ToDictionary(type => type, BuildFeatureActivationInfo);

        // 2. Build dependency graph
        var edges = new Dictionary<Type, List<Type>>();

        // Combines the assembly's simple name with the full type name, for example
        // "Game.Core:Game.Core.AudioFeature", so a dependency Type that is not the same object but
        // has the same names still matches.
        string GetTypeKey(Type t) => t.Assembly.GetName().Name + ":" + t.FullName;

        EmitOrphanManifestDiagnostics(allFeatures);

        var typeByType = allFeatures.ToDictionary(type => type, type => type);
        var typeByKey = new Dictionary<string, Type>();
        // The first type in sorted order wins for a key; later types with an equal key are not
        // reachable through it.
        foreach (var t in allFeatures)
        {
            var key = GetTypeKey(t);
            if (!typeByKey.ContainsKey(key))
                typeByKey[key] = t;
        }

        // Maps both the attribute id and the runtime id to their type, case-insensitively;
        // whichever type comes first in sorted order claims an id, whether it holds that id as an
        // explicit or a runtime id.
        var manifestIdToType = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in allFeatures)
        {
            var activationInfo = activationInfoByType[type];
            if (!string.IsNullOrWhiteSpace(activationInfo.ExplicitFeatureId) && !manifestIdToType.ContainsKey(activationInfo.ExplicitFeatureId))
                manifestIdToType[activationInfo.ExplicitFeatureId] = type;

            if (!string.IsNullOrWhiteSpace(activationInfo.RuntimeFeatureId) && !manifestIdToType.ContainsKey(activationInfo.RuntimeFeatureId))
                manifestIdToType[activationInfo.RuntimeFeatureId] = type;
        }

        foreach (var type in allFeatures)
        {
            // Explicit attributes
            foreach (var dependency in type.GetCustomAttributes<FeatureDependencyAttribute>())
            {
                // Attribute dependencies resolve by exact Type first, then by assembly-and-name
                // key.
                if (!typeByType.TryGetValue(dependency.DependencyType, out var resolved))
                    typeByKey.TryGetValue(GetTypeKey(dependency.DependencyType), out resolved);

                if (resolved != null)
                {
                    if (!edges.ContainsKey(type)) edges[type] = new List<Type>();
                    edges[type].Add(resolved);
                }
                else
                {
                    // An undiscovered attribute dependency only logs a warning; the dependent
                    // feature is still planned without that edge.
                    _logger.Warn("Modules", $"Feature {type.Name} depends on {dependency.DependencyType.Name} which was not discovered.");
                }
            }

            // Manifest requires_features
            foreach (var requires in activationInfoByType[type].ManifestDependencyIds)
            {
                // Manifest ids that match no discovered feature are skipped here without a log,
                // and a feature listing its own id gets no self-edge.
                if (manifestIdToType.TryGetValue(requires, out var depType) && depType != type)
                {
                    if (!edges.ContainsKey(type)) edges[type] = new List<Type>();
                    edges[type].Add(depType);
                }
            }
        }

        // 3. Topological Sorting (DFS)
        var sorted = new List<Type>();
        // States for the depth-first sort: 1 marks a node on the current path, so reaching it
        // again means a cycle; 2 means the node is already placed in sorted.
        var visited = new Dictionary<Type, int>(); // 0=unvisited, 1=visiting, 2=visited
        var stack = new Stack<Type>();

        // Visit signals a cycle with InvalidOperationException; it is logged and rethrown, so no
        // partial plan is returned.
        try
        {
            foreach (var type in allFeatures)
            {
                // Each root visit appends dependencies before their dependents; a node reached
                // earlier as a dependency is skipped.
                Visit(type, edges, visited, sorted, stack);
            }
        }
        catch (InvalidOperationException ex)
        {
            _logger.Error("Modules", "Circular dependency detected: " + ex.Message);
            throw;
        }

        // Uses the same edges as the sort, so the features chosen here keep their dependencies.
        var startupActivationSet = ResolveStartupActivationSet(
            config1,
            allFeatures,
            activationInfoByType,
            edges,
            typeByType,
            typeByKey);

        // Filtering the topologically sorted list keeps dependency order among the chosen types;
        // each entry carries the resolved manifest and runtime id.
        return new StartupFeaturePlan(
            sorted
                .Where(type => startupActivationSet.Contains(type))
                .Select(type =>
                {
                    var activationInfo = activationInfoByType[type];
                    return new PlannedFeatureActivation(type, activationInfo.Manifest, activationInfo.RuntimeFeatureId);
                })
                .ToList());
    }

    /// <summary>
    /// Replaces the contents of the list behind LoadedFeatures rather than the list itself, so
    /// references obtained earlier see the new contents.
    /// </summary>
    internal void SetLoadedFeatures(IEnumerable<IFeature> features)
    {
        _allLoadedFeatures.Clear();
        _allLoadedFeatures.AddRange(features);
    }

    /// <summary>
    /// ExplicitFeatureId is the attribute id; RuntimeFeatureId is the manifest id, falling back to
    /// the attribute id, and is null when there is neither; IsLegacyAlwaysOn is true only for types
    /// without a Feature attribute.
    /// </summary>
    private sealed record FeatureActivationInfo(
        Type Type,
        FeatureAttribute? Attribute,
        FeatureManifest? Manifest,
        string? ExplicitFeatureId,
        string RuntimeFeatureId,
        bool IsHidden,
        bool IsLegacyAlwaysOn,
        IReadOnlyList<Type> AttributeDependencyTypes,
        IReadOnlyList<string> ManifestDependencyIds);

    /// <summary>
    /// For example, a type with attribute id "audio" whose manifest is also "audio" gets explicit
    /// and runtime id "audio"; a type without an attribute but with a legacy root manifest "legacy"
    /// gets a null explicit id, runtime id "legacy", and is always on.
    /// </summary>
    private FeatureActivationInfo BuildFeatureActivationInfo(Type type)
    {
        var attribute = type.GetCustomAttribute<FeatureAttribute>();
        var manifest = ResolveManifest(type);
        var attributeDependencyTypes = type.GetCustomAttributes<FeatureDependencyAttribute>()
            .Select(dependency => dependency.DependencyType)
            .Distinct()
            .ToList();
        // Blank dependency ids are dropped and duplicates are removed case-insensitively; a type
        // without a manifest gets an empty list.
        var manifestDependencyIds = manifest?.Dependencies
            .Select(dependency => dependency.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();

        return new FeatureActivationInfo(
            type,
            attribute,
            manifest,
            attribute?.Id,
            manifest?.Id ?? attribute?.Id!,
            attribute?.IsHidden == true || manifest?.Hidden == true,
            attribute == null,
            attributeDependencyTypes,
            manifestDependencyIds);
    }

    /// <summary>
    /// Reads "core.features.active" from the "Core" section, first as a list and then as an array,
    /// and keeps trimmed non-blank ids case-insensitively. For example [" Audio ", "", "audio"]
    /// gives {"Audio"}. An empty result means that no filter applies.
    /// </summary>
    private static HashSet<string> GetConfiguredStartupFeatureIds(IConfiguration config)
    {
        var configuredIds = config.Get<List<string>>("Core", "core.features.active");
        if (configuredIds is { Count: > 0 })
        {
            return new HashSet<string>(
                configuredIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        var configured = config.Get<string[]>("Core", "core.features.active");
        if (configured is { Length: > 0 })
        {
            return new HashSet<string>(
                configured.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Computes the features to start: all discovered features when no ids are configured;
    /// otherwise attribute-less features, the configured features and the dependencies of each,
    /// plus hidden features whose dependencies are all already enabled.
    /// </summary>
    private HashSet<Type> ResolveStartupActivationSet(
        IConfiguration config,
        IReadOnlyList<Type> discoveredTypes,
        IReadOnlyDictionary<Type, FeatureActivationInfo> activationInfoByType,
        IReadOnlyDictionary<Type, List<Type>> edges,
        IReadOnlyDictionary<Type, Type> typeByType,
        IReadOnlyDictionary<string, Type> typeByKey)
    {
        var configuredIds = GetConfiguredStartupFeatureIds(config);
        // With no configured ids every discovered type starts, whatever its hidden flag.
        if (configuredIds.Count == 0)
            return discoveredTypes.ToHashSet();

        var orderedActivationInfos = discoveredTypes
            .Select(type => activationInfoByType[type])
            .OrderBy(info => info.Type.FullName, StringComparer.Ordinal)
            .ToList();

        var infoByExplicitId = new Dictionary<string, FeatureActivationInfo>(StringComparer.OrdinalIgnoreCase);
        var infoByRuntimeId = new Dictionary<string, FeatureActivationInfo>(StringComparer.OrdinalIgnoreCase);

        // TryAdd keeps the first type in full-name order for each id; later types with the same id
        // cannot be reached by id.
        foreach (var info in orderedActivationInfos)
        {
            if (!string.IsNullOrWhiteSpace(info.ExplicitFeatureId))
                infoByExplicitId.TryAdd(info.ExplicitFeatureId, info);

            if (!string.IsNullOrWhiteSpace(info.RuntimeFeatureId))
                infoByRuntimeId.TryAdd(info.RuntimeFeatureId, info);
        }

        var enabledFeatures = new HashSet<Type>();

        // Resolves like the sort above: exact Type first, then the assembly-and-name key.
        static Type? ResolveDependencyType(
            Type dependencyType,
            IReadOnlyDictionary<Type, Type> typeByType,
            IReadOnlyDictionary<string, Type> typeByKey)
        {
            if (typeByType.TryGetValue(dependencyType, out var resolvedType))
                return resolvedType;

            var dependencyKey = dependencyType.Assembly.GetName().Name + ":" + dependencyType.FullName;
            typeByKey.TryGetValue(dependencyKey, out resolvedType);
            return resolvedType;
        }

        (HashSet<Type> Dependencies, bool HasUnresolvedDependency) GetResolvedDependencies(FeatureActivationInfo info)
        {
            // Gathers dependencies from attribute types, manifest ids (matched on explicit ids
            // before runtime ids) and the edges built earlier; the set removes overlaps, and the
            // flag reports any attribute type or manifest id that did not resolve.
            var dependencies = new HashSet<Type>();
            var hasUnresolvedDependency = false;

            foreach (var dependencyType in info.AttributeDependencyTypes)
            {
                var resolvedDependency = ResolveDependencyType(dependencyType, typeByType, typeByKey);
                if (resolvedDependency == null)
                {
                    hasUnresolvedDependency = true;
                    continue;
                }

                dependencies.Add(resolvedDependency);
            }

            foreach (var dependencyId in info.ManifestDependencyIds)
            {
                if (!infoByExplicitId.TryGetValue(dependencyId, out var resolvedInfo) &&
                    !infoByRuntimeId.TryGetValue(dependencyId, out resolvedInfo))
                {
                    hasUnresolvedDependency = true;
                    continue;
                }

                dependencies.Add(resolvedInfo.Type);
            }

            if (edges.TryGetValue(info.Type, out var extraDependencies))
            {
                foreach (var dependency in extraDependencies)
                    dependencies.Add(dependency);
            }

            return (dependencies, hasUnresolvedDependency);
        }

        // Adding to the set before recursing stops repeated work and stops endless recursion on
        // cycles; dependencies are enabled transitively.
        void Activate(Type type)
        {
            if (!enabledFeatures.Add(type))
                return;

            if (!activationInfoByType.TryGetValue(type, out var info))
                return;

            var resolved = GetResolvedDependencies(info);
            foreach (var dependency in resolved.Dependencies)
                Activate(dependency);
        }

        // Features without a Feature attribute always start, together with their dependencies.
        foreach (var info in orderedActivationInfos.Where(i => i.IsLegacyAlwaysOn))
            Activate(info.Type);

        // A configured id that matches no discovered feature is logged and skipped; the other ids
        // still apply.
        foreach (var configuredId in configuredIds)
        {
            if (!infoByExplicitId.TryGetValue(configuredId, out var resolvedInfo) &&
                !infoByRuntimeId.TryGetValue(configuredId, out resolvedInfo))
            {
                _logger.Warn("Modules", $"Configured startup feature '{configuredId}' was not discovered during module loading.");
                continue;
            }

            Activate(resolvedInfo.Type);
        }

        // Repeats until a full pass enables nothing. A hidden feature with at least one
        // dependency, all resolvable and all already enabled, is turned on. For example, hidden H
        // needing A and B is enabled once the config selects A and B, and a hidden H2 needing H
        // can follow in the same or the next pass.
        var expanded = true;
        while (expanded)
        {
            expanded = false;
            foreach (var info in orderedActivationInfos)
            {
                if (enabledFeatures.Contains(info.Type))
                    continue;

                var resolved = GetResolvedDependencies(info);
                var hasDependents = resolved.Dependencies.Count > 0;
                // Visible features, features with any unresolved dependency, and features without
                // dependencies are never enabled by this step.
                if (!info.IsHidden || resolved.HasUnresolvedDependency || !hasDependents)
                    continue;

                if (resolved.Dependencies.Any(dependency => !enabledFeatures.Contains(dependency)))
                    continue;

                var previousCount = enabledFeatures.Count;
                Activate(info.Type);
                // Activate only adds H itself here, since its dependencies are already enabled, so
                // the count rises by one when it is new.
                if (enabledFeatures.Count > previousCount)
                    expanded = true;
            }
        }

        return enabledFeatures;
    }

    /// <summary>
    /// Returns the feature.json whose id equals the type's Feature attribute id, or the assembly's
    /// legacy root manifest for a type without the attribute, or null.
    /// </summary>
    private FeatureManifest? ResolveManifest(Type type)
    {
        var asm = type.Assembly;
        // Indexes on demand, so types supplied through SetFeatures also get their manifests.
        IndexAssemblyManifests(asm); 

        var attribute = type.GetCustomAttribute<FeatureAttribute>();
        if (attribute != null)
        {
            // Registers the id for GetFeatureType; a later type with the same id overwrites the
            // earlier one.
            _featureIdToType[attribute.Id] = type;

            if (_assemblyManifestCache.TryGetValue(asm, out var assemblyManifests))
            {
                if (assemblyManifests.TryGetValue(attribute.Id, out var indexed))
                    return indexed.Manifest;

                // The error is logged only when the assembly indexed some manifests but none with
                // this id; an assembly with no feature.json gives null quietly.
                if (assemblyManifests.Count > 0)
                {
                    _logger.Error("ModuleLoader",
                        $"Feature {type.FullName} requests manifest id '{attribute.Id}' but no matching {FeatureManifestFileName} was found in assembly '{asm.GetName().Name}'.");
                }
            }

            return null;
        }

        return _assemblyLegacyRootManifestCache.TryGetValue(asm, out var legacyManifest)
            ? legacyManifest
            : null;
    }

    /// <summary>
    /// Flattens the indexed manifests of every assembly and groups them by id, ignoring case. For
    /// each id it prefers one with a non-blank description, then the one listing the most
    /// capabilities; on a tie the first in enumeration order is kept. Each duplicate id is logged
    /// once per loader.
    /// </summary>
    public IEnumerable<FeatureManifest> GetAllAvailableManifests()
    {
        var allManifests = _assemblyManifestCache.Values.SelectMany(d => d.Values.Select(entry => entry.Manifest)).ToList();
        var grouped = allManifests.GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var g in grouped)
        {
            if (g.Count() > 1)
            {
                lock (_duplicateManifestWarnLock)
                {
                    if (_duplicateManifestIdsWarned.Add(g.Key))
                        _logger.Debug("ModuleLoader", $"Duplicate manifest id '{g.Key}' found in multiple assemblies; de-duping.");
                }
            }
        }

        return grouped.Select(g => g.OrderByDescending(m => !string.IsNullOrWhiteSpace(m.Description)).ThenByDescending(m => m.ProvidesCapabilities?.Count ?? 0).First());
    }

    /// <summary>
    /// Checks the cache with its case-sensitive key, then scans the known types for a
    /// case-insensitive attribute id match and caches a hit under the spelling that was asked for;
    /// returns null when nothing matches.
    /// </summary>
    public Type? GetFeatureType(string featureId)
    {
        if (_featureIdToType.TryGetValue(featureId, out var type)) return type;
        var result = _featureTypes.FirstOrDefault(t => t.GetCustomAttribute<FeatureAttribute>() is { } attr && string.Equals(attr.Id, featureId, StringComparison.OrdinalIgnoreCase));
        if (result != null) _featureIdToType[featureId] = result;
        return result;
    }

    /// <summary>
    /// A missing directory is ignored. A module dependency cycle throws InvalidOperationException
    /// out of this method before any DLL is loaded.
    /// </summary>
    public void ScanModulesDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return;

        var modules = DiscoverModules(directory);
        var ordered = SortModulesByDependencies(modules, directory);

        foreach (var module in ordered)
        {
            // Only DLLs directly in the module folder are loaded, in case-insensitive file-name
            // order, so dependencies sitting beside a module load before or after its own DLL
            // according to their names.
            var moduleDlls = Directory.GetFiles(module.DirectoryPath, "*.dll")
                .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var dllPath in moduleDlls)
            {
                try
                {
                    // A DLL that fails to load or to scan, for example a file that is not a
                    // managed assembly, is logged as a warning and the remaining DLLs are still
                    // processed.
                    var asm = _loadContext.LoadFromAssemblyPath(dllPath);
                    ScanForFeatures(asm);
                    // Returns at once for an assembly already indexed by ScanForFeatures.
                    IndexAssemblyManifests(asm);
                }
                catch (Exception ex) { _logger.Warn("Modules", $"Failed to scan assembly {dllPath}: {ex.Message}"); }
            }
        }
    }

    /// <summary>
    /// Clears all process-level caches for assemblies and manifests that were loaded from the given directory.
    /// </summary>
    public void ForgetModuleManifests(string moduleDirectory)
    {
        if (string.IsNullOrWhiteSpace(moduleDirectory))
            return;

        // Full path without a trailing separator, so "mods/Audio/" and "mods/Audio" compare equal.
        var normalized = Path.GetFullPath(moduleDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // True only when the file's own folder equals the directory, so assemblies in deeper
        // subfolders keep their cache entries.
        static bool IsPathUnderDirectory(string? path, string normalizedDir)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var d = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(d)) return false;
            return string.Equals(
                Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                normalizedDir,
                StringComparison.OrdinalIgnoreCase);
        }

        // Assemblies with an empty Location, such as those loaded from memory, never match and are
        // kept.
        var assembliesToRemove = _assemblyManifestCache.Keys
            .Where(a => IsPathUnderDirectory(a.Location, normalized))
            .ToList();

        foreach (var asm in assembliesToRemove)
        {
            _assemblyManifestCache.Remove(asm);
            _assemblyModuleManifestCache.Remove(asm);
            _assemblyLegacyRootManifestCache.Remove(asm);
        }

        // Manifest paths are removed by prefix, nested folders included, so the next
        // IndexAssemblyManifests call can claim those files again. Feature types and the
        // id-to-type cache are not touched.
        var pathsToRemove = _globalIndexedManifestPaths
            .Where(p =>
                p.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith(normalized + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p, normalized, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var p in pathsToRemove) _globalIndexedManifestPaths.Remove(p);

        if (assembliesToRemove.Count > 0 || pathsToRemove.Count > 0)
        {
            _logger.Info("ModuleLoader",
                $"Forgot {assembliesToRemove.Count} assembly(ies) / {pathsToRemove.Count} manifest file(s) under '{normalized}'.");
        }
    }
    
    /// <summary>
    /// A module's id, folder and declared dependency ids, as used for load ordering.
    /// </summary>
    private sealed record ModuleInfo(string Id, string DirectoryPath, IReadOnlyList<string> Dependencies);
    /// <summary>
    /// An indexed feature manifest together with the file it was read from; the path is used in
    /// duplicate and orphan messages.
    /// </summary>
    private sealed record IndexedFeatureManifest(FeatureManifest Manifest, string FilePath, bool IsLegacyRootManifest);

    /// <summary>
    /// A root manifest sits directly in the assembly's folder; Path.GetDirectoryName returns no
    /// trailing separator, which matches how the folder is passed in.
    /// </summary>
    private static bool IsAssemblyRootManifest(string assemblyDir, string filePath)
        => string.Equals(Path.GetDirectoryName(filePath), assemblyDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backslashes become slashes so that Windows paths match the slash-based pattern.
    /// </summary>
    private static bool IsRidArtifactPath(string filePath) => s_ridPathSegment.IsMatch(filePath.Replace('\\', '/'));

    /// <summary>
    /// Any read or parse exception is logged with the given prefix and becomes null, which callers
    /// treat as having no manifest.
    /// </summary>
    private ModuleManifest? TryReadModuleManifest(string manifestPath, string failurePrefix)
    {
        try
        {
            return ManifestJson.DeserializeModule(File.ReadAllText(manifestPath));
        }
        catch (Exception ex)
        {
            _logger.Warn("ModuleLoader", $"{failurePrefix} at {manifestPath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Same contract as TryReadModuleManifest, for feature.json files.
    /// </summary>
    private FeatureManifest? TryReadFeatureManifest(string manifestPath, string failurePrefix)
    {
        try
        {
            return ManifestJson.DeserializeFeature(File.ReadAllText(manifestPath));
        }
        catch (Exception ex)
        {
            _logger.Warn("ModuleLoader", $"{failurePrefix} at {manifestPath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The fallback id applies when the manifest id is blank; a null dependency list becomes empty
    /// so later LINQ calls have a list to read.
    /// </summary>
    private static ModuleManifest ConvertLegacyRootFeatureManifestToModuleManifest(FeatureManifest manifest, string fallbackId)
        => new()
        {
            Id = !string.IsNullOrWhiteSpace(manifest.Id)
                ? manifest.Id
                : fallbackId,
            DisplayName = manifest.DisplayName,
            Version = manifest.Version,
            Description = manifest.Description,
            Author = manifest.Author,
            Dependencies = manifest.Dependencies ?? new List<ManifestDependency>()
        };

    /// <summary>
    /// Warns once per path for the loader's lifetime, comparing paths case-insensitively.
    /// </summary>
    private void WarnLegacyRootFeatureManifest(string manifestPath)
    {
        if (_legacyRootManifestWarned.Add(manifestPath))
        {
            _logger.Warn("ModuleLoader",
                $"Legacy root feature manifest '{manifestPath}' is deprecated. Use {ModuleManifestFileName} at module root and move runtime feature metadata into Features/.../{FeatureManifestFileName}.");
        }
    }

    /// <summary>
    /// A manifest with a blank id is rejected with a warning; for duplicate ids the first file
    /// wins.
    /// </summary>
    private void AddIndexedManifest(
        Dictionary<string, IndexedFeatureManifest> manifests,
        FeatureManifest manifest,
        string filePath,
        bool isLegacyRootManifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.Id))
        {
            _logger.Warn("ModuleLoader", $"Feature manifest '{filePath}' is missing required id metadata.");
            return;
        }

        if (manifests.ContainsKey(manifest.Id))
        {
            // Intentional dual RID outputs: keep the first hit and don't spam logs.
            var existing = manifests[manifest.Id];
            // When either copy lies under a runtime-identifier folder, for example
            // "bin/feature.json" and "bin/win-x64/feature.json", the later one is dropped without
            // a warning.
            if (IsRidArtifactPath(filePath) || IsRidArtifactPath(existing.FilePath))
                return;

            _logger.Warn("ModuleLoader",
                $"Duplicate feature manifest id '{manifest.Id}' declared in '{filePath}'; previously declared in '{existing.FilePath}'. The later declaration is ignored.");
            return;
        }

        manifests[manifest.Id] = new IndexedFeatureManifest(manifest, filePath, isLegacyRootManifest);
    }

    /// <summary>
    /// Warns for each indexed manifest whose id matches no Feature attribute id among the
    /// discovered types, in its own assembly or in any other, so a manifest describing a feature in
    /// another assembly is not reported.
    /// </summary>
    private void EmitOrphanManifestDiagnostics(IReadOnlyList<Type> discoveredTypes)
    {
        var discoveredIdsByAssembly = discoveredTypes
            .Select(type => new { Type = type, Attribute = type.GetCustomAttribute<FeatureAttribute>() })
            .Where(entry => entry.Attribute != null && !string.IsNullOrWhiteSpace(entry.Attribute.Id))
            .GroupBy(entry => entry.Type.Assembly)
            .ToDictionary(group => group.Key, group => group.Select(entry => entry.Attribute!.Id).ToHashSet(StringComparer.OrdinalIgnoreCase));

        var discoveredIdsAcrossAssemblies = new HashSet<string>(
            discoveredIdsByAssembly.Values.SelectMany(ids => ids),
            StringComparer.OrdinalIgnoreCase);

        foreach (var (assembly, manifests) in _assemblyManifestCache)
        {
            var idsForAssembly = discoveredIdsByAssembly.TryGetValue(assembly, out var ids)
                ? ids
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var indexedManifest in manifests.Values)
            {
                if (idsForAssembly.Contains(indexedManifest.Manifest.Id))
                    continue;

                if (discoveredIdsAcrossAssemblies.Contains(indexedManifest.Manifest.Id))
                    continue;

                _logger.Warn(
                    "ModuleLoader",
                    $"Feature manifest '{indexedManifest.FilePath}' declares id '{indexedManifest.Manifest.Id}' but no matching [Feature(\"{indexedManifest.Manifest.Id}\")] type was discovered in assembly '{assembly.GetName().Name}'.");
            }
        }
    }

    /// <summary>
    /// The module directories below <paramref name="directory"/> in the dependency order in which
    /// <see cref="ScanModulesDirectory"/> loads them.
    /// </summary>
    internal IReadOnlyList<string> GetModuleDirectoriesInLoadOrder(string directory)
        => SortModulesByDependencies(DiscoverModules(directory), directory).Select(m => m.DirectoryPath).ToList();

    /// <summary>
    /// Reads each immediate subfolder in case-insensitive name order. module.json is preferred;
    /// without it a root feature.json is converted; otherwise a warning is logged. The id is the
    /// manifest id or the folder name. A module.json that fails to parse does not fall back to
    /// feature.json.
    /// </summary>
    private List<ModuleInfo> DiscoverModules(string directory)
    {
        var modules = new List<ModuleInfo>();

        foreach (var moduleDir in Directory.GetDirectories(directory)
                     .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
        {
            var id = Path.GetFileName(moduleDir);
            var moduleManifestPath = Path.Combine(moduleDir, ModuleManifestFileName);
            var legacyRootManifestPath = Path.Combine(moduleDir, FeatureManifestFileName);

            ModuleManifest? manifest = null;
            if (File.Exists(moduleManifestPath))
            {
                manifest = TryReadModuleManifest(moduleManifestPath, "Failed to parse module manifest");
            }
            else if (File.Exists(legacyRootManifestPath))
            {
                var legacyRoot = TryReadFeatureManifest(legacyRootManifestPath, "Failed to parse legacy root feature manifest");
                if (legacyRoot != null)
                {
                    manifest = ConvertLegacyRootFeatureManifestToModuleManifest(legacyRoot, id);
                    WarnLegacyRootFeatureManifest(legacyRootManifestPath);
                }
            }
            else
            {
                _logger.Warn("ModuleLoader", $"Module directory '{id}' has no {ModuleManifestFileName}; dependency ordering may be incomplete.");
            }

            // A blank or missing manifest id falls back to the folder name, so a folder "Audio"
            // without a manifest gets id "Audio" and no dependencies.
            var moduleId = !string.IsNullOrWhiteSpace(manifest?.Id) ? manifest!.Id : id;
            var dependencies = manifest?.Dependencies
                                   .Select(d => d.Id)
                                   .Where(s => !string.IsNullOrWhiteSpace(s))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList()
                               ?? new List<string>();

            modules.Add(new ModuleInfo(moduleId, moduleDir, dependencies));
        }

        return modules;
    }

    /// <summary>
    /// Depth-first ordering that places dependencies before dependents; for example, A depending on
    /// B gives [B, A]. Roots and dependencies are visited in case-insensitive id order so the
    /// result is deterministic. A cycle throws InvalidOperationException.
    /// </summary>
    private List<ModuleInfo> SortModulesByDependencies(List<ModuleInfo> modules, string rootDirectory)
    {
        var byId = new Dictionary<string, ModuleInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in modules)
        {
            // Only the first module with a given id is reachable by id, so a later folder with the
            // same id is left out of the result and its DLLs are not scanned.
            if (!byId.TryAdd(module.Id, module))
            {
                _logger.Warn("ModuleLoader", $"Duplicate module id '{module.Id}' found; using first occurrence for dependency ordering.");
            }
        }

        var sorted = new List<ModuleInfo>();
        var visited = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // 0=unvisited,1=visiting,2=visited

        void Visit(string moduleId)
        {
            if (!visited.TryGetValue(moduleId, out var state)) state = 0;
            if (state == 2) return;
            if (state == 1)
            {
                throw new InvalidOperationException($"Circular module dependency detected involving '{moduleId}'.");
            }

            visited[moduleId] = 1;

            if (byId.TryGetValue(moduleId, out var current))
            {
                foreach (var dependency in current.Dependencies.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    // A dependency missing from the root folder is warned about and skipped; the
                    // dependent still loads.
                    if (!byId.ContainsKey(dependency))
                    {
                        _logger.Warn("ModuleLoader",
                            $"Module '{moduleId}' depends on '{dependency}' but it was not found in '{rootDirectory}'.");
                        continue;
                    }

                    Visit(dependency);
                }
            }

            visited[moduleId] = 2;
            // Since byId holds the first module for each id, only that module is added here.
            if (byId.TryGetValue(moduleId, out var module) && !sorted.Contains(module))
                sorted.Add(module);
        }

        foreach (var module in modules.OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase))
            Visit(module.Id);

        return sorted;
    }

    /// <summary>
    /// Builds the manifest index for an assembly once. The empty entry is stored before any
    /// reading, so an assembly without a Location, one without features, or one whose indexing
    /// throws still counts as indexed and is not retried unless ForgetModuleManifests removes it.
    /// </summary>
    private void IndexAssemblyManifests(Assembly assembly)
    {
        if (_assemblyManifestCache.ContainsKey(assembly)) return;

        var localManifests = new Dictionary<string, IndexedFeatureManifest>(StringComparer.OrdinalIgnoreCase);
        _assemblyManifestCache[assembly] = localManifests;

        try
        {
            var loc = assembly.Location;
            if (string.IsNullOrEmpty(loc)) return;
            var dir = Path.GetDirectoryName(loc);
            if (dir == null || !Directory.Exists(dir)) return;
            var moduleManifestPath = Path.Combine(dir, ModuleManifestFileName);
            var hasModuleManifest = false;
            if (File.Exists(moduleManifestPath))
            {
                // module.json is read for every assembly with a folder, including assemblies that
                // hold no features.
                var moduleManifest = TryReadModuleManifest(moduleManifestPath, "Failed to parse module manifest");
                if (moduleManifest != null)
                {
                    _assemblyModuleManifestCache[assembly] = moduleManifest;
                    hasModuleManifest = true;
                }
            }

            // Only an assembly that holds features claims the feature.json files below its folder,
            // so a dependency loaded first from the module folder (e.g. Microsoft.Data.Sqlite.dll
            // sorts before the module's own DLL) does not take them from the module.
            if (!assembly.GetExportedTypes().Any(t => typeof(IFeature).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract))
                return;

            // Searches the assembly's folder and all its subfolders in case-insensitive path
            // order, which fixes which file wins a duplicate id.
            foreach (var file in Directory.GetFiles(dir, FeatureManifestFileName, SearchOption.AllDirectories)
                         .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                         .ToList())
            {
                // The path is claimed before the checks below, so a root manifest ignored here
                // also stays claimed.
                if (!_globalIndexedManifestPaths.Add(file)) continue;

                // A feature.json directly beside the assembly is legacy; it is ignored with a
                // warning when module.json was parsed, and is never also indexed as an ordinary
                // manifest.
                if (IsAssemblyRootManifest(dir, file))
                {
                    if (hasModuleManifest)
                    {
                        _logger.Warn("ModuleLoader",
                            $"Ignoring root feature manifest '{file}' because {ModuleManifestFileName} is present. Move runtime feature metadata into Features/.../{FeatureManifestFileName}.");
                        continue;
                    }

                    var legacyRootManifest = TryReadFeatureManifest(file, "Failed to parse legacy root feature manifest");
                    if (legacyRootManifest != null)
                    {
                        _assemblyLegacyRootManifestCache[assembly] = legacyRootManifest;
                        // An existing module.json entry is kept; the converted legacy manifest,
                        // using the assembly name as fallback id, only fills a gap.
                        if (!_assemblyModuleManifestCache.ContainsKey(assembly))
                        {
                            _assemblyModuleManifestCache[assembly] = ConvertLegacyRootFeatureManifestToModuleManifest(
                                legacyRootManifest,
                                assembly.GetName().Name ?? "module");
                        }

                        WarnLegacyRootFeatureManifest(file);
                        AddIndexedManifest(localManifests, legacyRootManifest, file, isLegacyRootManifest: true);
                    }
                    continue;
                }

                var m = TryReadFeatureManifest(file, "Failed to parse feature manifest");
                if (m != null)
                {
                    AddIndexedManifest(localManifests, m, file, isLegacyRootManifest: false);
                }
            }
        }
        catch (Exception ex) { _logger.LogException("ModuleLoader", ex); }
    }

    /// <summary>
    /// Post-order depth-first visit: dependencies are appended before the node. Meeting a node that
    /// is in state 1 means a cycle; for A→B→A the second visit to A throws with A's name.
    /// </summary>
    private void Visit(Type node, Dictionary<Type, List<Type>> edges, Dictionary<Type, int> visited, List<Type> sorted, Stack<Type> stack)
    {
        if (!visited.ContainsKey(node)) visited[node] = 0;
        if (visited[node] == 2) return;
        if (visited[node] == 1) throw new InvalidOperationException("Circular dependency detected involving feature: " + node.Name);

        visited[node] = 1;
        stack.Push(node);

        if (edges.ContainsKey(node))
        {
            foreach (var dep in edges[node]) Visit(dep, edges, visited, sorted, stack);
        }

        visited[node] = 2;
        stack.Pop();
        sorted.Add(node);
    }

    /// <summary>
    /// One planned feature: its type, its resolved manifest (if any) and the id it runs under.
    /// </summary>
    public sealed record PlannedFeatureActivation(Type Type, FeatureManifest? Manifest, string RuntimeFeatureId);

    /// <summary>
    /// The features to activate, listed in dependency order.
    /// </summary>
    public sealed record StartupFeaturePlan(IReadOnlyList<PlannedFeatureActivation> Features);
}
