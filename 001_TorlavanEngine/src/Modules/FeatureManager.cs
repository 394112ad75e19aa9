using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.Configuration;
using Torlavan.Api.Data;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Engine.DevConsole;
using Torlavan.Engine.ECS;
using Torlavan.Engine.UI;
using Torlavan.Engine.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Torlavan.Engine.Modules;

/// <summary>
/// Manages the lifecycle of features (enabling/disabling).
/// </summary>
public class FeatureManager : IFeatureManager
{
    private readonly IModuleLoader _moduleLoader;
    private readonly IConfigurationValidator _validator;
    private readonly IConfigManager _configManager;
    private readonly IGameLogger _logger;
    private readonly INetworkService _networkService;
    private readonly IModHubService _modHub;
    private readonly ComponentRegistry _componentRegistry;
    private readonly ISystemRegistry _systemRegistry;
    private readonly IEventBus _eventBus;
    private readonly IAssetManager _assetManager;
    private readonly INavigationService _navigationService;
    private readonly IGameRegistry _gameRegistry;
    private readonly ICatalog _catalog;
    private readonly IWorld _world;
    private readonly ICommandDispatcher _commandDispatcher;
    private readonly IModSettingsService _modSettings;
    private readonly IModSettingsUIGenerator _modSettingsUi;
    private readonly ConsoleAttributeCommandRegistrar _consoleRegistrar;
    private readonly CommandRegistrationService _commandRegistrar;
    private readonly IShellStateController _shellController;
    // Optional parent container so feature systems can resolve services via
    // context.Services. May be null.
    private readonly IServiceProvider? _services;
    // Service overlay shared by every feature context; RegisterService entries land
    // here and are consulted before the parent container.
    private readonly Dictionary<Type, object> _featureServices = new();
    // Runtime-enabled features are the authoritative lifecycle truth. ModuleLoader
    // publishes a compatibility projection from this collection.
    private readonly Dictionary<string, IFeature> _runningFeatures = new();
    private readonly List<IFeature> _runningFeatureOrder = new();

    public FeatureManager(
        IModuleLoader moduleLoader,
        IConfigurationValidator validator,
        IConfigManager configManager,
        IGameLogger logger,
        INetworkService networkService,
        ComponentRegistry componentRegistry,
        ISystemRegistry systemRegistry,
        IEventBus eventBus,
        IAssetManager assetManager,
        INavigationService navigationService,
        IGameRegistry gameRegistry,
        ICatalog catalog,
        IWorld world,
        ICommandDispatcher commandDispatcher,
        IModHubService modHub,
        IModSettingsService modSettings,
        IModSettingsUIGenerator modSettingsUi,
        ConsoleAttributeCommandRegistrar consoleRegistrar,
        CommandRegistrationService commandRegistrar,
        IShellStateController shellController,
        IServiceProvider? services = null)
    {
        _moduleLoader = moduleLoader;
        _validator = validator;
        _configManager = configManager;
        _logger = logger;
        _networkService = networkService;
        _componentRegistry = componentRegistry;
        _systemRegistry = systemRegistry;
        _eventBus = eventBus;
        _assetManager = assetManager;
        _navigationService = navigationService;
        _gameRegistry = gameRegistry;
        _catalog = catalog;
        _world = world;
        _commandDispatcher = commandDispatcher;
        _modHub = modHub;
        _modSettings = modSettings;
        _modSettingsUi = modSettingsUi;
        _consoleRegistrar = consoleRegistrar;
        _commandRegistrar = commandRegistrar;
        _shellController = shellController;
        _services = services;
    }

    public async Task<ValidationResult> ToggleFeatureAsync(string featureId, bool enabled)
    {
        // The persisted active set, not the running map, is what gets validated and saved; the two
        // can disagree, which the fast path below reconciles.
        var activeIds = GetActiveIds().ToHashSet();
        bool currentlyRunning = _runningFeatures.ContainsKey(featureId);

        // Idempotent fast path: when the requested state matches the current state, no
        // lifecycle transition runs; only the persisted active set is brought in line.
        if (enabled == currentlyRunning)
        {
            bool stateMutated = false;
            if (enabled)
            {
                stateMutated = activeIds.Add(featureId);
            }
            else
            {
                stateMutated = activeIds.Remove(featureId);
            }

            if (stateMutated)
            {
                _configManager.Set("Core", "core.features.active", activeIds.ToList());
                _configManager.Save();
                _networkService.BroadcastEvent("OnFeatureStateChanged", new { FeatureId = featureId, Enabled = enabled });
            }
            return ValidationResult.Success();
        }

        if (enabled)
            activeIds.Add(featureId);
        else
            activeIds.Remove(featureId);

        // Ids with no available manifest drop out here, so they are not validated at all.
        var manifestsToValidate = ResolveManifests(activeIds);
        var validation = _validator.Validate(manifestsToValidate);
        // On rejection nothing has run yet and the saved set is left untouched.
        if (!validation.IsValid)
        {
            _logger.Warn(nameof(FeatureManager), $"Rejecting configuration change: {string.Join(", ", validation.Errors)}");
            return validation;
        }

        // Capabilities replaced by the target active feature set. FeatureContext.RegisterSystem
        // skips systems marked [OverridableByCapability] for any of them.
        var replacedCapabilities = ComputeReplacedCapabilities(manifestsToValidate);

        try
        {
            if (enabled)
            {
                EnableInternal(featureId, replacedCapabilities);
            }
            else
            {
                DisableInternal(featureId);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(nameof(FeatureManager), $"Failed to transition feature {featureId}: {ex.Message}");
            return ValidationResult.Failure($"Lifecycle transition failed: {ex.Message}");
        }

        // Saved and broadcast only after the lifecycle transition succeeded, so the saved set
        // never lists a feature whose enable just failed.
        _configManager.Set("Core", "core.features.active", activeIds.ToList());
        _configManager.Save();

        _networkService.BroadcastEvent("OnFeatureStateChanged", new { FeatureId = featureId, Enabled = enabled });

        return ValidationResult.Success();
    }

    public Task EnableStartupFeaturesAsync(ModuleLoader.StartupFeaturePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        _logger.Debug(nameof(FeatureManager),
            $"FeatureManager is the authoritative runtime lifecycle owner. Applying startup plan with {plan.Features.Count} feature(s).");

        // Capabilities are computed once from the whole startup plan before any feature starts, so
        // systems of an early feature are already skipped when a later one replaces them.
        var replacedCapabilities = ComputeReplacedCapabilities(plan.Features.Select(a => a.Manifest).Where(m => m != null)!);
        foreach (var activation in plan.Features)
        {
            if (activation.Manifest != null)
            {
                // Host (core) and mods (features) are logged under separate categories,
                // the host at a higher level.
                bool isHost = string.Equals(activation.Manifest.Id, "torlavan4x.core", System.StringComparison.OrdinalIgnoreCase);
                string displayCategory = isHost ? "Modules" : "Features";
                Torlavan.Api.LogLevel level = isHost ? Torlavan.Api.LogLevel.Critical : Torlavan.Api.LogLevel.Info;
                _logger.Log(displayCategory, level, $"{activation.Manifest.DisplayName} v{activation.Manifest.Version}");
            }

            // The projection sync is deferred and done once after the loop rather than after every
            // feature.
            EnableInternal(
                activation.Type,
                activation.RuntimeFeatureId,
                activation.Manifest,
                syncProjection: false,
                replacedCapabilities: replacedCapabilities);
        }

        RegisterModSystems(plan.Features.Select(a => a.Type.Assembly).Distinct(), replacedCapabilities);
        SyncLoadedFeaturesProjection();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registers the systems the started features' assemblies mark with [ModSystem] that no feature
    /// registered itself, one instance each; a system that needs constructor arguments is left to
    /// its feature, and one replaced by a capability is skipped as FeatureContext skips it.
    /// </summary>
    private void RegisterModSystems(IEnumerable<System.Reflection.Assembly> assemblies, IReadOnlyCollection<string> replacedCapabilities)
    {
        var registered = _systemRegistry.GetAll().Select(system => system.GetType()).ToHashSet();
        foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()))
        {
            if (type.IsAbstract || !typeof(ISystem).IsAssignableFrom(type) || registered.Contains(type)
                || !type.IsDefined(typeof(Torlavan.Api.Modding.ModSystemAttribute), inherit: false)
                || type.GetConstructor(Type.EmptyTypes) is null
                || type.GetCustomAttributes(typeof(OverridableByCapabilityAttribute), inherit: false)
                    .OfType<OverridableByCapabilityAttribute>().Any(attr => replacedCapabilities.Contains(attr.Capability)))
            {
                continue;
            }

            _systemRegistry.Register((ISystem)Activator.CreateInstance(type)!);
            registered.Add(type);
        }
    }

    /// <summary>
    /// Used by runtime toggles; without a manifest, the log line falls back to the type name.
    /// </summary>
    private void EnableInternal(string featureId, IReadOnlyCollection<string>? replacedCapabilities = null)
    {
        var type = _moduleLoader.GetFeatureType(featureId);

        if (type == null)
        {
            throw new InvalidOperationException($"No implementation type found for feature {featureId}");
        }

        EnableInternal(type, featureId, manifest: null, syncProjection: true, replacedCapabilities);
    }

    private void EnableInternal(
        Type type,
        string featureId,
        FeatureManifest? manifest,
        bool syncProjection,
        IReadOnlyCollection<string>? replacedCapabilities = null)
    {
        // A fresh instance is created on every enable, so state from an earlier enable does not
        // carry over.
        if (Activator.CreateInstance(type) is not IFeature instance)
        {
            throw new InvalidOperationException($"Type {type.FullName} does not implement IFeature");
        }

        if (manifest != null)
        {
            _logger.Debug(nameof(Modules), $"Enabling feature: {manifest.Id} (Author: {manifest.Author})");
        }
        else
        {
            _logger.Debug(nameof(Modules), $"Enabling feature: {type.Name}");
        }

        // Only the concrete World is wrapped in SafeWorld; any other IWorld implementation is
        // passed through as is.
        IWorld featureWorld = _world is World world ? new SafeWorld(world) : _world;

        // Per-feature shell registry — every Shell.Register call routes through the
        // controller, tagged with this feature's runtime id.
        IFeatureShellRegistry? shell = null;
        // Without a runtime id the feature gets the no-op shell registry, is not tracked by id and
        // gets no command registration.
        if (!string.IsNullOrWhiteSpace(featureId))
        {
            shell = new FeatureShellRegistry(featureId, _shellController);
        }

        var context = new FeatureContext(
            _componentRegistry,
            _systemRegistry,
            _logger,
            _eventBus,
            _configManager,
            _assetManager,
            _navigationService,
            _gameRegistry,
            _catalog,
            _networkService,
            featureWorld,
            _commandDispatcher,
            this,
            _modHub,
            _modSettings,
            _modSettingsUi,
            featureId ?? "Core",
            shell,
            _services,
            _featureServices,
            replacedCapabilities ?? Array.Empty<string>());

        bool onEnableSucceeded = false;
        try
        {
            instance.OnEnable(context);
            onEnableSucceeded = true;

            if (!string.IsNullOrWhiteSpace(featureId))
            {
                _commandRegistrar.RegisterFromFeature(featureId, context, instance);
                _consoleRegistrar.RegisterFromInstance(featureId, instance);
                // Re-enabling an id that already runs drops the old instance from the order list
                // so the id appears there only once.
                if (_runningFeatures.TryGetValue(featureId, out var previousInstance))
                {
                    _runningFeatureOrder.Remove(previousInstance);
                }

                _runningFeatures[featureId] = instance;
                _logger.Debug(nameof(FeatureManager), $"Feature {featureId} enabled.");
            }

            _runningFeatureOrder.Add(instance);
            if (syncProjection)
            {
                SyncLoadedFeaturesProjection();
            }
        }
        catch
        {
            // Any failure in OnEnable or command registration disables the feature if OnEnable
            // completed, undoes the tracking and ownership entries, then rethrows so the caller
            // sees the original exception.
            if (onEnableSucceeded)
            {
                try { instance.OnDisable(); }
                catch (Exception disableEx) { _logger.Warn(nameof(FeatureManager), $"OnDisable during rollback of {featureId} failed: {disableEx.Message}"); }
            }
            RollbackFailedEnable(featureId, instance, syncProjection);
            throw;
        }
    }

    private void DisableInternal(string featureId)
    {
        // Disabling an id that is not running does nothing, including no projection sync or log.
        if (_runningFeatures.Remove(featureId, out var instance))
        {
            try
            {
                instance.OnDisable();
            }
            finally
            {
                // Clear this feature's shell entries regardless of whether OnDisable
                // threw — otherwise a disable failure would leave stale entries from
                // this feature in the shell.
                _shellController.UnregisterOwner(featureId);
                // Tear down both command registrations as well.
                _commandRegistrar.UnregisterOwner(featureId);
                _consoleRegistrar.UnregisterOwner(featureId);
            }

            // Note: overlay entries in _featureServices are not removed here. That dictionary
            // is shared by reference into FeatureContext.LayeredServiceProvider.

            _runningFeatureOrder.Remove(instance);
            SyncLoadedFeaturesProjection();
            _logger.Info(nameof(FeatureManager), $"Feature {featureId} disabled.");
        }
    }

    /// <summary>
    /// Shell and command cleanup needs an owner id; a feature without one is only removed from the
    /// order list.
    /// </summary>
    private void RollbackFailedEnable(string? featureId, IFeature feature, bool syncProjection)
    {
        if (!string.IsNullOrWhiteSpace(featureId))
        {
            _logger.Warn(nameof(FeatureManager), $"Rolling back failed enable for feature {featureId}.");
            _runningFeatures.Remove(featureId);
            _shellController.UnregisterOwner(featureId);
            _commandRegistrar.UnregisterOwner(featureId);
            _consoleRegistrar.UnregisterOwner(featureId);
        }

        _runningFeatureOrder.Remove(feature);
        if (syncProjection)
        {
            SyncLoadedFeaturesProjection();
        }
    }

    /// <summary>
    /// Pushes the current running order to the loader only when it is the concrete ModuleLoader;
    /// other loaders never receive it.
    /// </summary>
    private void SyncLoadedFeaturesProjection()
    {
        if (_moduleLoader is ModuleLoader moduleLoader)
        {
            moduleLoader.SetLoadedFeatures(_runningFeatureOrder);
            _logger.Debug(nameof(FeatureManager),
                $"Synchronized ModuleLoader compatibility projection with {_runningFeatureOrder.Count} running feature(s).");
        }
    }

    /// <summary>
    /// Returns a copy, so later enables or disables do not change a snapshot already handed out.
    /// </summary>
    internal IReadOnlyList<IFeature> GetRunningFeaturesSnapshot() => _runningFeatureOrder.ToArray();

    /// <summary>
    /// Union of every capability string declared by the given manifests. Used to decide
    /// whether a system that declares [OverridableByCapability](capability) should suppress
    /// its registration because an enabled feature replaces that capability. Logs a warning
    /// when two features declare the same replaced capability.
    /// </summary>
    private HashSet<string> ComputeReplacedCapabilities(IEnumerable<FeatureManifest> manifests)
    {
        var union = new HashSet<string>(StringComparer.Ordinal);
        var byCapability = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var manifest in manifests)
        {
            // Manifests with a null or empty list add nothing.
            if (manifest.ReplacesCapabilities == null || manifest.ReplacesCapabilities.Count == 0) continue;
            foreach (var cap in manifest.ReplacesCapabilities)
            {
                union.Add(cap);
                if (!byCapability.TryGetValue(cap, out var providers))
                {
                    byCapability[cap] = providers = new List<string>();
                }
                // A manifest listing the same capability twice counts as one provider, so it alone
                // does not trigger the warning.
                if (!providers.Contains(manifest.Id)) providers.Add(manifest.Id);
            }
        }
        foreach (var (cap, providers) in byCapability)
        {
            if (providers.Count > 1)
            {
                _logger.Warn(nameof(FeatureManager), $"Multiple features replace capability '{cap}': [{string.Join(", ", providers)}]. Load-order resolves which runs; this is a misconfiguration.");
            }
        }
        return union;
    }

    /// <summary>
    /// Ids with no loaded manifest are left out of the result.
    /// </summary>
    public IReadOnlyList<FeatureManifest> GetActiveFeatures()
    {
        // Return in manifest-load order rather than the configured-id order.
        return ResolveManifests(GetActiveIds());
    }

    public IEnumerable<string> GetActiveIds()
    {
        // A missing setting is treated as an empty active set.
        return _configManager.Get<List<string>>("Core", "core.features.active") ?? new List<string>();
    }

    public List<FeatureManifest> ResolveManifests(IEnumerable<string> featureIds)
    {
        // Matching is exact and case-sensitive here, unlike the case-insensitive check in
        // UninstallFeatureAsync.
        var idSet = featureIds.ToHashSet();
        return _moduleLoader.GetAllAvailableManifests()
            .Where(m => idSet.Contains(m.Id))
            .ToList();
    }

    public List<FeatureManifest> GetAllAvailableManifests()
    {
        return _moduleLoader.GetAllAvailableManifests().ToList();
    }

    public async Task RefreshAvailableFeaturesAsync()
    {
        // Probe relative to the host binary first; fall back to the current working directory,
        // walking up each until a "Modules" folder is found.
        string modulesDir = ResolveModulesDirectory();

        if (Directory.Exists(modulesDir))
        {
            _moduleLoader.ScanModulesDirectory(modulesDir);
        }

        _logger.Info(nameof(FeatureManager), "Features refreshed.");
        await Task.CompletedTask;
    }

    public static string ResolveModulesDirectory()
    {
        foreach (var probeBase in new[] { AppDomain.CurrentDomain.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            // An empty base is skipped. Each base is walked up to the filesystem root, and the
            // first Modules folder found wins.
            for (var current = string.IsNullOrWhiteSpace(probeBase) ? null : new DirectoryInfo(probeBase);
                 current != null;
                 current = current.Parent)
            {
                var candidate = Path.Combine(current.FullName, "Modules");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        // When nothing is found, the path under the base directory is returned even though it does
        // not exist; the caller checks it.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules");
    }

    public async Task<bool> UninstallFeatureAsync(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId))
        {
            _logger.Warn(nameof(FeatureManager), "UninstallFeatureAsync: empty mod id.");
            return false;
        }

        var deletedDir = await _modHub.UninstallModAsync(modId);
        // A null or blank directory means nothing was deleted (not found or protected); the mod
        // stays enabled, manifests are kept and no rescan runs.
        if (string.IsNullOrWhiteSpace(deletedDir))
        {
            _logger.Warn(nameof(FeatureManager), $"Uninstall: module '{modId}' not found or protected — nothing removed.");
            return false;
        }

        // Disable the removed mod if it's still in the active set — leaving stale
        // entries pointing at a deleted directory would break the next config validation.
        // The active id found is the one disabled, as ToggleFeatureAsync matches ids case-sensitively.
        var activeId = GetActiveIds().FirstOrDefault(id => string.Equals(id, modId, StringComparison.OrdinalIgnoreCase));
        if (activeId != null)
        {
            // A failed disable is logged and uninstall continues. A rejected validation returns a
            // failure result rather than throwing, so it is not logged here.
            try { await ToggleFeatureAsync(activeId, false); }
            catch (Exception ex) { _logger.Warn(nameof(FeatureManager), $"Uninstall: disable of '{activeId}' failed (continuing): {ex.Message}"); }
        }

        // Manifests under the deleted directory are dropped before the rescan so they no longer
        // show up as available.
        _moduleLoader.ForgetModuleManifests(deletedDir);
        await RefreshAvailableFeaturesAsync();
        _logger.Info(nameof(FeatureManager), $"Uninstalled '{modId}' (removed {deletedDir}). A restart fully unloads its assemblies.");
        return true;
    }
}

/// <summary>
/// Feature-scoped wrapper that tags every Register() call with the owning feature's
/// runtime id and hands the entry off to IShellStateController.
/// </summary>
internal sealed class FeatureShellRegistry : IFeatureShellRegistry
{
    private readonly string _ownerId;
    private readonly IShellStateController _shellController;

    public FeatureShellRegistry(string ownerId, IShellStateController shellController)
    {
        // An owner id is required because every entry is tagged with it and later removed by it.
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            throw new ArgumentException("Owner id is required.", nameof(ownerId));
        }
        _ownerId = ownerId;
        _shellController = shellController ?? throw new ArgumentNullException(nameof(shellController));
    }

    public void Register(ShellEntry entry) => _shellController.RegisterEntry(_ownerId, entry);
}
