/*
 * Registers the server's services in the DI container through extension methods on
 * WebApplicationBuilder and IServiceCollection, and preloads the primary module assembly so its
 * dependencies resolve from the module folder. Most registrations are singletons. Several concrete
 * classes are registered once and then exposed under extra interfaces by forwarding factories, so
 * those interfaces share one instance. Factories that read the host environment, the config path
 * or other services run lazily on first resolve, while the module name and save directory are read
 * when these methods are called. ResolveConfigPath locates the JSON config file for the config
 * manager factory.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.Configuration;
using Torlavan.Api.Console;
using Torlavan.Api.Data;
using Torlavan.Api.External;
using Torlavan.Api.Input;
using Torlavan.Api.Network;
using Torlavan.Api.Serialization;
using Torlavan.Api.Server;
using Torlavan.Api.State;
using Torlavan.Api.UI;
using Torlavan.Engine;
using Torlavan.Engine.Assets;
using Torlavan.Engine.Configuration;
using Torlavan.Engine.Configuration.ModSettings;
using Torlavan.Engine.Configuration.UserSettings;
using Torlavan.Engine.Core;
using Torlavan.Engine.Data;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Events;
using Torlavan.Engine.Input;
using Torlavan.Engine.Modules;
using Torlavan.Engine.Network;
using Torlavan.Engine.Logging;
using Torlavan.Engine.Serialization;
using Torlavan.Engine.Server;
using Torlavan.Engine.Services;
using Torlavan.Engine.DevConsole;
using Torlavan.Engine.State;
using Torlavan.Engine.Systems;
using Torlavan.Engine.UI;
using Torlavan.Engine.UI.DataBinding;
using Torlavan.Engine.UI.ModSettings;
using Torlavan.Engine.UI.Systems;
using Torlavan.Engine.Validation;
using Torlavan.Server.Hubs;
using Torlavan.Server.Services;
using System.Text.Json;

namespace Torlavan.Server;

/// <summary>Service registration split from Program for maintainability.</summary>
internal static class ProgramServiceCollectionExtensions
{
    /// <summary>
    /// Loads the Core (or first configured) module assembly and registers an <see cref="AppDomain.AssemblyResolve"/> handler
    /// so that dependency assemblies in the module folder are resolved when types are loaded on demand. Call before
    /// <see cref="WebApplicationBuilder.Build"/> so assembly resolution is in place before any service or controller is resolved.
    /// </summary>
    public static WebApplicationBuilder PreloadPrimaryModuleAssembly(this WebApplicationBuilder builder)
    {
        // Any failure in finding or loading the module is swallowed, so the host still starts and
        // the builder is returned unchanged.
        try
        {
            string modName = "Torlavan4X.Core";
            // The variable is expected to hold a JSON array of module names; the first non-blank
            // entry is trimmed and wins, e.g. [" Foo ", "Bar"] selects Foo. Malformed JSON, an
            // empty array or a blank first entry keep the default name.
            string? jsonEnv = Environment.GetEnvironmentVariable("Core__core.mods.active");
            if (!string.IsNullOrWhiteSpace(jsonEnv))
            {
                try
                {
                    if (JsonSerializer.Deserialize<string[]>(jsonEnv) is { Length: > 0 } arr && !string.IsNullOrWhiteSpace(arr[0]))
                        modName = arr[0].Trim();
                }
                catch { }
            }

            // Relative paths resolve against the process's current directory, so these candidates
            // cover starting in the folder that holds Modules or in a directory two or four levels
            // below it; the first existing file is used.
            string[] searchPaths =
            [
                $"Modules/{modName}/{modName}.dll",
                $"../../Modules/{modName}/{modName}.dll",
                $"../../../../Modules/{modName}/{modName}.dll"
            ];

            string? coreDllPath = null;
            foreach (string path in searchPaths)
            {
                if (File.Exists(path))
                {
                    // Made absolute so the module directory used by the handler stays valid even
                    // if the current directory changes later.
                    coreDllPath = Path.GetFullPath(path);
                    break;
                }
            }

            if (coreDllPath != null)
            {
                string? moduleDir = Path.GetDirectoryName(coreDllPath);
                // The handler matches only by simple assembly name, ignoring version and culture,
                // and returns null for anything absent from the module folder so the runtime's
                // normal load failure applies. It stays registered for the life of the process.
                ResolveEventHandler handler = (_, args) =>
                {
                    string? name = new System.Reflection.AssemblyName(args.Name).Name;
                    if (string.IsNullOrEmpty(name))
                        return null;
                    string candidate = Path.Combine(moduleDir!, name + ".dll");
                    return File.Exists(candidate) ? System.Reflection.Assembly.LoadFrom(candidate) : null;
                };
                AppDomain.CurrentDomain.AssemblyResolve += handler;
                // The handler is attached before this load so any dependency requested during or
                // after it is searched for in the module folder.
                System.Reflection.Assembly.LoadFrom(coreDllPath);
            }
        }
        catch { }
        return builder;
    }

    /// <summary>
    /// Adds controllers, OpenAPI document generation and SignalR with tightened limits, plus two UI
    /// singletons.
    /// </summary>
    public static IServiceCollection AddTorlavanHttpServices(this IServiceCollection services)
    {
        services.AddControllers();
        services.AddOpenApi();
        services.AddSignalR(options =>
        {
            options.MaximumReceiveMessageSize = 131072; // 128 KiB cap for gateway batches / invokes
            // Limits how many items are buffered for each client upload stream.
            options.StreamBufferCapacity = 20;
        });
        // VisualDefinitionService and UiFileDiscoveryService remain DI objects (no DLL dependency).
        // Actual discovery files are provided by the Core module via exports/discovery endpoint.
        services.AddSingleton<VisualDefinitionService>();
        services.AddSingleton<UiFileDiscoveryService>();
        return services;
    }

    public static IServiceCollection AddTorlavanNetworkServices(this IServiceCollection services)
    {
        services.AddSingleton<NetworkService>();
        // Forwarding to the concrete registration makes both service types return one
        // NetworkService; registering the interface with its own implementation type would create
        // a second instance.
        services.AddSingleton<INetworkService>(sp => sp.GetRequiredService<NetworkService>());
        // Hub connections are named by their player, as NetworkService maps them (Context.UserIdentifier, Clients.User).
        services.AddSingleton<IUserIdProvider, PlayerUserIdProvider>();
        services.AddSingleton<GameLoopDispatcher>();
        return services;
    }

    /// <summary>
    /// The builder is captured by the factories below, so its environment and content root are read
    /// when those services are first resolved.
    /// </summary>
    public static IServiceCollection AddTorlavanEngineServices(this IServiceCollection services, WebApplicationBuilder builder)
    {
        services.AddSingleton<ComponentRegistry>();
        services.AddSingleton<IEventBus, EventBus>();
        services.AddSingleton<IGameLogger>(sp =>
        {
            // Development hosts log at Debug and all others at Info; every entry also goes to a
            // file sink in the content root's logs folder.
            var logger = new GameLogger(writeToConsole: true)
            {
                MinimumLevel = builder.Environment.IsDevelopment() ? Torlavan.Api.LogLevel.Debug : Torlavan.Api.LogLevel.Info,
            };
            string logDir = Path.Combine(builder.Environment.ContentRootPath, "logs");
            var fileSink = new FileLogSink(logDir);
            logger.AddSink(fileSink.Write);
            return logger;
        });
        services.AddSingleton<IConfigManager>(sp =>
        {
            // Load runs before the manager is handed out, so consumers never receive an unloaded
            // config.
            string configPath = ResolveConfigPath(builder.Environment.ContentRootPath);
            var logger = sp.GetRequiredService<IGameLogger>();
            var manager = new JsonConfigManager(logger, configPath);
            manager.Load();
            return manager;
        });
        // Fully qualified because Microsoft's IConfiguration is also imported; this exposes the
        // same manager instance under the engine's interface.
        services.AddSingleton<Torlavan.Api.Configuration.IConfiguration>(sp => sp.GetRequiredService<IConfigManager>());
        services.AddSingleton<IAssetManager, AssetManager>();
        services.AddSingleton<IModSettingsService>(sp => new JsonModSettingsService(sp.GetRequiredService<IGameLogger>()));
        services.AddSingleton<IModSettingsUIGenerator, ModSettingsUIGenerator>();
        services.AddSingleton<IUserSettingsService>(sp => new JsonUserSettingsService(sp.GetRequiredService<IGameLogger>()));
        services.AddSingleton<IInputDefinitionsService, InputDefinitionsService>();
        services.AddSingleton<WindowRegistry>();
        services.AddSingleton<WindowRegistrySystem>();
        services.AddSingleton<WindowStateController>();
        services.AddSingleton<ShellService>();
        // ShellService backs three interfaces through forwarding, so registry, state and
        // controller all act on one object; NavigationService and CommandDispatcher below follow
        // the same pattern.
        services.AddSingleton<IShellRegistry>(sp => sp.GetRequiredService<ShellService>());
        services.AddSingleton<IShellState>(sp => sp.GetRequiredService<ShellService>());
        services.AddSingleton<IShellStateController>(sp => sp.GetRequiredService<ShellService>());
        services.AddSingleton<NavigationService>();
        services.AddSingleton<INavigationService>(sp => sp.GetRequiredService<NavigationService>());
        services.AddSingleton<INavigationState>(sp => sp.GetRequiredService<NavigationService>());
        services.AddSingleton<IUiService, UiService>();
        services.AddSingleton<CommandDispatcher>();
        services.AddSingleton<ICommandDispatcher, CommandDispatcher>(sp => sp.GetRequiredService<CommandDispatcher>());
        services.AddSingleton<IUiVisitor, DebugUiVisitor>();
        {
            // ClassNamingService is owned by Core. Attempt to register it only if Core has been loaded
            // in some earlier configuration step; otherwise skip and let Core register it when it loads.
            var classNamingType = Type.GetType("Torlavan4X.Core.Features.ClassDesign.ClassNamingService, Torlavan4X.Core");
            // Type.GetType returns null when the type or its assembly cannot be found, and the
            // type is registered as its own service only when it was found.
            if (classNamingType != null)
                services.AddSingleton(classNamingType);
        }
        services.AddSingleton<UiSystem>();
        services.AddSingleton<ReactiveBindingSystem>();
        services.AddSingleton<GameTimeSyncSystem>();
        services.AddSingleton<IInputProvider, NullInputProvider>();
        services.AddSingleton<InputSystem>();
        return services;
    }

    public static IServiceCollection AddTorlavanConsoleServices(this IServiceCollection services)
    {
        services.AddSingleton<SafeModeState>();
        services.AddSingleton<IConsoleService, ConsoleService>();
        services.AddSingleton<ConsoleAttributeCommandRegistrar>();
        services.AddSingleton<CommandRegistrationService>();
        services.AddSingleton<DeveloperConsoleCoordinator>();
        // Hosted services start in registration order, so HotReloadService is started before
        // ConsoleStdinService.
        services.AddHostedService<HotReloadService>();
        services.AddSingleton<ConsoleExitSource>();
        services.AddHostedService<ConsoleStdinService>();
        return services;
    }

    public static IServiceCollection AddTorlavanDataServices(this IServiceCollection services, WebApplicationBuilder builder)
    {
        services.AddSingleton<IGameRegistry, GameRegistry>();
        services.AddSingleton<ICatalog, Catalog>();
        services.AddSingleton<IDataLoader, DataLoader>();
        // Read once at registration rather than inside the factory, so the directory is fixed
        // here; with the variable unset or blank and a content root of /srv/game, saves go to
        // /srv/game/Saves.
        string? saveDir = Environment.GetEnvironmentVariable("TORLAVAN_SAVE_DIR");
        if (string.IsNullOrWhiteSpace(saveDir))
            saveDir = Path.Combine(builder.Environment.ContentRootPath, "Saves");

        services.AddSingleton<IVersionProvider, VersionProvider>();
        services.AddSingleton<ISavePolicy, SavePolicy>();
        services.AddSingleton<ISaveGameManager>(sp =>
        {
            // Catalog and version provider are required and throw if unregistered; the feature
            // manager, replication manager, component registry and save policy use GetService and
            // may be null.
            var mgr = new SaveGameManager(
                saveDir,
                sp.GetRequiredService<ICatalog>(),
                sp.GetService<IFeatureManager>(),
                sp.GetService<IReplicationManager>(),
                sp.GetService<ComponentRegistry>(),
                sp.GetRequiredService<IVersionProvider>(),
                sp.GetService<ISavePolicy>());
            // This static assignment happens only when ISaveGameManager is first resolved, so the
            // binding context has no version provider before then.
            EcsBindingContext.SetVersionProvider(sp.GetRequiredService<IVersionProvider>());
            return mgr;
        });
        return services;
    }

    public static IServiceCollection AddTorlavanServerServices(this IServiceCollection services, WebApplicationBuilder builder, string[] args)
    {
        services.AddSingleton<IReplicationManager, ReplicationManager>();
        services.AddSingleton<ISystemRegistry, SystemRegistry>();
        // World is registered concretely and forwarded so IWorld and World share one instance.
        services.AddSingleton<World>();
        services.AddSingleton<IWorld>(sp => sp.GetRequiredService<World>());
        services.AddSingleton<IGameLoop, GameLoop>();
        services.AddSingleton<IPlayerPersistence, PlayerPersistence>();
        services.AddSingleton<IPermissionService, PermissionService>();
        services.AddSingleton<StageInvokeCorrelator>();
        // One PlayersJsonPersistence serves both authentication and session tokens, so both
        // interfaces operate on the same object.
        services.AddSingleton<PlayersJsonPersistence>();
        services.AddSingleton<IPlayerAuthentication>(sp => sp.GetRequiredService<PlayersJsonPersistence>());
        services.AddSingleton<ISessionTokenService>(sp => sp.GetRequiredService<PlayersJsonPersistence>());
        services.AddSingleton<IWorldTransitionGate, WorldTransitionGate>();
        services.AddSingleton<IBanListService, BanListService>();
        services.AddSingleton<ModuleLoader>();
        services.AddSingleton<IModuleLoader>(sp => sp.GetRequiredService<ModuleLoader>());
        services.AddSingleton<IConfigurationValidator, ConfigurationValidator>();
        services.AddSingleton<IFeatureManager, FeatureManager>();
        // Reverse forwarding: the concrete type is obtained through the interface and cast, so
        // both resolve to the instance created by the IFeatureManager registration; the cast
        // throws if that registration ever yields another type.
        services.AddSingleton<FeatureManager>(sp => (FeatureManager)sp.GetRequiredService<IFeatureManager>());
        // Binds the Hub, Server and ExternalApi configuration sections to options classes.
        services.Configure<HubConfig>(builder.Configuration.GetSection("Hub"));
        services.Configure<ServerConfig>(builder.Configuration.GetSection("Server"));
        services.Configure<Torlavan.Api.External.ExternalApiOptions>(builder.Configuration.GetSection("ExternalApi"));
        services.AddSingleton<ExternalToolPairingService>();
        services.AddSingleton<ExternalEventBroker>();
        // Ingress side is backed by the broker; the pusher interface is implemented by the hub side.
        services.AddSingleton<IExternalEventIngress>(sp => sp.GetRequiredService<ExternalEventBroker>());
        services.AddSingleton<IExternalEventPusher, HubContextExternalEventPusher>();
        services.AddSingleton<IExternalQueryDispatcher, StagecraftExternalQueryDispatcher>();
        services.AddSingleton<ExternalCommandIdempotency>();
        services.AddSingleton<ExternalCommandAudit>();
        services.AddSingleton<ExternalCommandRateLimiter>();
        services.AddSingleton<IExternalCommandDispatcher, StagecraftExternalCommandDispatcher>();
        // This configuration callback runs each time a ModHubService client is created; a
        // non-empty TORLAVAN_HUB_URL overrides HubConfig.FullApiUrl.
        services.AddHttpClient<IModHubService, ModHubService>((sp, client) =>
        {
            var telemetryConfig = sp.GetRequiredService<IOptions<HubConfig>>().Value;
            string? envUrl = Environment.GetEnvironmentVariable("TORLAVAN_HUB_URL");
            if (!string.IsNullOrEmpty(envUrl))
            {
                // A trailing slash is needed because a relative request path replaces the last
                // base segment otherwise, so a base ending in /api combined with mods would drop
                // api.
                if (!envUrl.EndsWith('/')) envUrl += "/";
                client.BaseAddress = new Uri(envUrl);
            }
            else
            {
                client.BaseAddress = new Uri(telemetryConfig.FullApiUrl);
            }
        });
        // Every dependency is required, so resolving LifecycleManager builds the whole chain,
        // including ISaveGameManager and its version-provider side effect; the command-line args
        // are captured here.
        services.AddSingleton(sp => new LifecycleManager(
            sp.GetRequiredService<FeatureManager>(),
            sp.GetRequiredService<Torlavan.Api.Configuration.IConfiguration>(),
            sp.GetRequiredService<INetworkService>(),
            sp.GetRequiredService<IPlayerPersistence>(),
            sp.GetRequiredService<IUiService>(),
            sp.GetRequiredService<ISaveGameManager>(),
            sp.GetRequiredService<IGameLogger>(),
            sp.GetRequiredService<IGameLoop>(),
            args));
        return services;
    }

    /// <summary>
    /// Returns TORLAVAN_CONFIG_PATH, or config.json when unset, as is if it is absolute or exists
    /// relative to the current directory. Otherwise it walks from the content root up through every
    /// ancestor and takes the first match: with root /a/b/c and the file at /a/config.json it
    /// checks /a/b/c, /a/b, then /a. With no match the original relative path is returned. An empty
    /// variable stays empty, since only null falls back to config.json.
    /// </summary>
    internal static string ResolveConfigPath(string contentRootPath)
    {
        string configPath = Environment.GetEnvironmentVariable("TORLAVAN_CONFIG_PATH") ?? "config.json";
        if (!Path.IsPathRooted(configPath) && !File.Exists(configPath))
        {
            for (DirectoryInfo? d = new DirectoryInfo(contentRootPath); d != null; d = d.Parent)
            {
                string candidate = Path.Combine(d.FullName, configPath);
                if (File.Exists(candidate))
                {
                    configPath = candidate;
                    break;
                }
            }
        }
        return configPath;
    }
}
