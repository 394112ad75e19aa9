/*
 * Gives a feature one object that exposes the engine services it may use, behind all the context
 * interfaces. The constructor tags the logger with the mod id, falls back to a no-op shell
 * registry when none is given, and builds Services as a layered provider over the service overlay
 * dictionary. RegisterService writes into that same dictionary, so Services sees later
 * registrations, and every context built over one shared dictionary sees the same entries.
 * RegisterSystem drops systems whose capability is listed in the replaced set before they reach
 * the system registry.
 */
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Data;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Logging;
using Torlavan.Api.Assets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavan.Engine.Modules;

public class FeatureContext : IFeatureContext, IFeatureComponentRegistry, IFeatureLoggingContext, IFeatureEventContext, IFeatureConfigurationContext, IFeatureAssetContext,
                              IFeatureNavigationContext, IFeatureCommandContext, IFeatureNetworkContext, IFeatureWorldContext, IFeatureDataContext,
                              IFeatureLifecycleContext, IFeatureModSettingsContext, IFeatureSystemRegistry, IFeatureServiceRegistrationContext, IFeatureServiceContext
{
    private readonly ComponentRegistry _componentRegistry;
    private readonly IModSettingsService _modSettings;
    private readonly IModSettingsUIGenerator _modSettingsUi;
    /// <summary>
    /// Held by reference, not copied, so entries added after construction still reach the
    /// LayeredServiceProvider built over it.
    /// </summary>
    private readonly Dictionary<Type, object> _featureServices;
    /// <summary>
    /// Checked only in RegisterSystem, with the collection's own Contains, so its comparer decides
    /// whether capability matching is case-sensitive.
    /// </summary>
    private readonly IReadOnlyCollection<string> _replacedCapabilities;

    public ISystemRegistry SystemRegistry { get; }
    public IGameLogger Logger { get; }
    public IEventBus Events { get; }
    public IConfiguration Config { get; }

    public IAssetManager Assets { get; }
    public INavigationService Navigation { get; }
    public IGameRegistry Registry { get; }
    public ICatalog Catalog { get; }

    public INetworkService Network { get; }

    public IWorld World { get; }
    public ICommandDispatcher CommandDispatcher { get; }
    public IFeatureShellRegistry Shell { get; }
    public IFeatureManager FeatureManager { get; }
    public IModHubService ModHub { get; }
    public IServiceProvider Services { get; }
    public IModSettingsService ModSettings => _modSettings;
    public IModSettingsUIGenerator ModSettingsUi => _modSettingsUi;

    public FeatureContext(
        ComponentRegistry componentRegistry,
        ISystemRegistry systemRegistry,
        IGameLogger rootLogger,
        IEventBus eventBus,
        IConfiguration config,
        IAssetManager assetManager,
        INavigationService navigation,
        IGameRegistry registry,
        ICatalog catalog,
        INetworkService network,
        IWorld world,
        ICommandDispatcher commandDispatcher,
        IFeatureManager featureManager,
        IModHubService modHub,
        IModSettingsService modSettings,
        IModSettingsUIGenerator modSettingsUi,
        string modId,
        IFeatureShellRegistry? shell = null,
        // Optional parent container; may be null.
        IServiceProvider? services = null,
        // Service overlay consulted before the parent container.
        Dictionary<Type, object>? featureServices = null,
        IReadOnlyCollection<string>? replacedCapabilities = null)
    {
        _componentRegistry = componentRegistry;
        _modSettings = modSettings;
        _modSettingsUi = modSettingsUi;
        // With no overlay passed in, this context gets a private dictionary, and its registrations
        // are visible only through its own Services.
        _featureServices = featureServices ?? new Dictionary<Type, object>();
        _replacedCapabilities = replacedCapabilities ?? Array.Empty<string>();
        // Built after _featureServices is assigned so that the provider and RegisterService share
        // the same dictionary instance.
        Services = new LayeredServiceProvider(_featureServices, services);
        SystemRegistry = systemRegistry;
        // Each message from this context is tagged with modId, so log lines can be traced to the
        // feature that wrote them.
        Logger = new ContextLogger(rootLogger, modId);
        Events = eventBus;
        Config = config;
        Assets = assetManager;
        Navigation = navigation;
        Registry = registry;
        Catalog = catalog;
        Network = network;
        World = world;
        CommandDispatcher = commandDispatcher;
        // A null shell becomes the shared no-op registry, so feature code can call Shell.Register
        // without checking for null.
        Shell = shell ?? EmptyShellRegistry;
        FeatureManager = featureManager;
        ModHub = modHub;
    }

    public void RegisterComponent<T>(string key) where T : unmanaged, IComponent
    {
        _componentRegistry.Register<T>(key);
    }

    public void RegisterSystem(ISystem system)
    {
        // Capability-replacement gate: if the system is marked [OverridableByCapability]
        // for a capability that an enabled feature replaces, skip registration.
        if (_replacedCapabilities.Count > 0)
        {
            var systemType = system.GetType();
            // With inherit: false, an attribute declared only on a base class is not seen, so a
            // derived system is registered unless it carries the attribute itself.
            foreach (var attr in systemType.GetCustomAttributes(typeof(OverridableByCapabilityAttribute), inherit: false)
                .OfType<OverridableByCapabilityAttribute>())
            {
                // For example, with the replaced set {"combat"}, a system marked with capability
                // "combat" returns here and is never registered, and nothing is logged.
                if (_replacedCapabilities.Contains(attr.Capability))
                {
                    return; // suppress — an enabled feature replaces this capability
                }
            }
        }
        SystemRegistry.Register(system);
    }

    public void RegisterService<TService>(TService instance) where TService : class
    {
        if (instance == null)
        {
            // A null instance is ignored without error and without any log entry.
            return;
        }
        // The key is the type argument, not the runtime type: RegisterService<IFoo>(impl) is found
        // by GetService(typeof(IFoo)) but not by impl's concrete type. A second call for the same
        // TService replaces the first.
        _featureServices[typeof(TService)] = instance;
    }

    private static readonly IFeatureShellRegistry EmptyShellRegistry = new NullFeatureShellRegistry();

    private sealed class NullFeatureShellRegistry : IFeatureShellRegistry
    {
        public void Register(ShellEntry entry) { }
    }

    /// <summary>
    /// Layered service provider: the feature service overlay first, then the captured parent.
    /// </summary>
    private sealed class LayeredServiceProvider : IServiceProvider
    {
        private readonly Dictionary<Type, object> _overlay;
        private readonly IServiceProvider? _fallback;

        public LayeredServiceProvider(Dictionary<Type, object> overlay, IServiceProvider? fallback)
        {
            _overlay = overlay;
            _fallback = fallback;
        }

        public object? GetService(Type serviceType)
        {
            // An overlay entry hides any service of the same type in the parent container.
            if (_overlay.TryGetValue(serviceType, out var instance))
            {
                return instance;
            }
            // Without a parent container the lookup yields null.
            return _fallback?.GetService(serviceType);
        }
    }
}
