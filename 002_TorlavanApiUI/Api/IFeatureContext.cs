using Torlavan.Api.Assets;
using Torlavan.Api.Configuration;
using Torlavan.Api.Data;
using Torlavan.Api.Network;
using Torlavan.Api.UI;

namespace Torlavan.Api;

/// <summary>
/// What a feature is handed when it is enabled: the engine services, and registration of its
/// components, systems and services.
/// </summary>
public interface IFeatureContext :
    IFeatureComponentRegistry,
    IFeatureLoggingContext,
    IFeatureEventContext,
    IFeatureConfigurationContext,
    IFeatureAssetContext,
    IFeatureNavigationContext,
    IFeatureCommandContext,
    IFeatureNetworkContext,
    IFeatureWorldContext,
    IFeatureDataContext,
    IFeatureLifecycleContext,
    IFeatureModSettingsContext,
    IFeatureSystemRegistry,
    IFeatureServiceRegistrationContext,
    IFeatureServiceContext
{
    /// <summary>The data part of this context: the game registry and the blueprint catalog.</summary>
    IFeatureDataContext Data => this;
}

public interface IFeatureComponentRegistry
{
    /// <summary>Registers a component type under its save/load key.</summary>
    void RegisterComponent<T>(string key) where T : unmanaged, IComponent;
}

public interface IFeatureLoggingContext
{
    IGameLogger Logger { get; }
}

public interface IFeatureEventContext
{
    IEventBus Events { get; }
}

public interface IFeatureConfigurationContext
{
    IConfiguration Config { get; }
}

public interface IFeatureAssetContext
{
    IAssetManager Assets { get; }
}

public interface IFeatureNavigationContext
{
    INavigationService Navigation { get; }

    IFeatureShellRegistry Shell { get; }
}

public interface IFeatureCommandContext
{
    ICommandDispatcher CommandDispatcher { get; }
}

public interface IFeatureNetworkContext
{
    INetworkService Network { get; }
}

public interface IFeatureWorldContext
{
    IWorld World { get; }
}

public interface IFeatureDataContext
{
    IGameRegistry Registry { get; }

    ICatalog Catalog { get; }
}

public interface IFeatureLifecycleContext
{
    IFeatureManager FeatureManager { get; }

    IModHubService ModHub { get; }
}

public interface IFeatureModSettingsContext
{
    IModSettingsService ModSettings { get; }

    IModSettingsUIGenerator ModSettingsUi { get; }
}

public interface IFeatureSystemRegistry
{
    /// <summary>Adds a system to the game loop, unless a replaced capability overrides it.</summary>
    void RegisterSystem(ISystem system);
}

public interface IFeatureServiceRegistrationContext
{
    /// <summary>Makes <paramref name="instance"/> resolvable as <typeparamref name="TService"/> through Services.</summary>
    void RegisterService<TService>(TService instance) where TService : class;
}

public interface IFeatureServiceContext
{
    IServiceProvider Services { get; }
}
