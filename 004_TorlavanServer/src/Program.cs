using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.SignalR;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Engine.Core;
using Torlavan.Engine.DevConsole;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Features;
using Torlavan.Engine.Input;
using Torlavan.Engine.Modules;
using Torlavan.Engine.Network;
using Torlavan.Engine.Server;
using Torlavan.Engine.Systems;
using Torlavan.Engine.UI;
using Torlavan.Engine.UI.DataBinding;
using Torlavan.Engine.UI.Systems;
using Torlavan.Engine.Validation;
using Torlavan.Server.Hubs;
using Torlavan.Server.Services;

namespace Torlavan.Server;

/// <summary>
/// Starts the game server on http://127.0.0.1:5000: services, endpoints and hubs, then the
/// modules, their features, the game data and the game loop.
/// </summary>
public class Program
{
    /// <summary>Paths of the three SignalR hubs.</summary>
    public const string GameHubPath = "/hubs/game";
    public const string ConsoleHubPath = "/hubs/console";
    public const string ExternalToolHubPath = "/hubs/external";

    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The server is reached from this machine only; --urls (or ASPNETCORE_URLS) may pick
        // another loopback port.
        if (string.IsNullOrEmpty(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
            builder.WebHost.UseUrls("http://127.0.0.1:5000");
        // config.json also feeds the options sections (Server, Hub, ExternalApi), so
        // IOptions<ServerConfig> reads the same file as IConfigManager.
        builder.Configuration.AddJsonFile(
            Path.GetFullPath(ProgramServiceCollectionExtensions.ResolveConfigPath(builder.Environment.ContentRootPath)),
            optional: true,
            reloadOnChange: false);
        builder.PreloadPrimaryModuleAssembly();

        builder.Services
            .AddTorlavanHttpServices()
            .AddTorlavanNetworkServices()
            .AddTorlavanEngineServices(builder)
            .AddTorlavanConsoleServices()
            .AddTorlavanDataServices(builder)
            .AddTorlavanServerServices(builder, args);
        // External tools call from their own origins with a bearer token, not with cookies.
        builder.Services.AddCors(options => options.AddPolicy("ExternalApi",
            policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

        var app = builder.Build();

        app.UseCors();
        app.MapControllers();
        if (app.Environment.IsDevelopment())
            app.MapOpenApi();
        app.MapHub<GameHub>(GameHubPath);
        app.MapHub<ConsoleHub>(ConsoleHubPath);
        // Its tools call from their own origins too, as the REST API's do.
        app.MapHub<ExternalToolHub>(ExternalToolHubPath).RequireCors("ExternalApi");

        await StartGameAsync(app);

        await app.RunAsync();
    }

    /// <summary>
    /// Joins the engine to the host and starts it: transport, console, systems, modules and
    /// features, data, then the lifecycle and its game loop, which stops with the host.
    /// </summary>
    private static async Task StartGameAsync(WebApplication app)
    {
        var services = app.Services;
        var logger = services.GetRequiredService<IGameLogger>();

        // Game events go out by name to the game hub's clients.
        var network = services.GetRequiredService<NetworkService>();
        var gameHub = services.GetRequiredService<IHubContext<GameHub>>();
        network.OnBroadcastState = data => gameHub.Clients.All.SendAsync("GameState", data);
        network.OnBroadcastEvent = (eventType, payload) => gameHub.Clients.All.SendAsync(eventType, payload);
        network.OnSendToPlayer = (playerId, eventType, payload) => gameHub.Clients.User(playerId).SendAsync(eventType, payload);
        network.OnSendToConnection = async (connectionId, eventType, payload) =>
        {
            await gameHub.Clients.Client(connectionId).SendAsync(eventType, payload);
            // A connection told to go (kicked, banned) is ended, as GameHub ends a refused one.
            if (eventType == "Connection.ForceDisconnect")
                GameHub.Abort(connectionId);
        };

        // Its constructor registers console.toggle / console.execute and the safe-mode join hook.
        services.GetRequiredService<DeveloperConsoleCoordinator>();
        services.GetRequiredService<StageInvokeCorrelator>().Start();

        var systems = services.GetRequiredService<ISystemRegistry>();
        // The clock syncs ahead of the input in each pass, so a command (a save) finds the speed the loop runs at.
        systems.Register(services.GetRequiredService<GameTimeSyncSystem>());
        systems.Register(services.GetRequiredService<InputSystem>());
        systems.Register(services.GetRequiredService<CommandDispatcher>());
        systems.Register(services.GetRequiredService<ReactiveBindingSystem>());
        systems.Register(services.GetRequiredService<WindowRegistrySystem>());
        systems.Register(services.GetRequiredService<UiSystem>());

        // Modules first: each feature.json is claimed by the first assembly scanned below it, and
        // the engine's own features (time controls, scenarios) are found in the engine assembly.
        var featureManager = services.GetRequiredService<FeatureManager>();
        var moduleLoader = services.GetRequiredService<ModuleLoader>();
        await featureManager.RefreshAvailableFeaturesAsync();
        moduleLoader.ScanForFeatures(typeof(TimeControlFeature).Assembly);
        var plan = moduleLoader.CreateStartupPlan(services.GetRequiredService<Torlavan.Api.Configuration.IConfiguration>());
        // A configuration the feature manager would refuse (no main menu or no mod manager) cannot be
        // mended from the game's screens: the server starts in safe mode, where players get the
        // safe console and /safe-mode reset.
        var validation = services.GetRequiredService<IConfigurationValidator>()
            .Validate(plan.Features.Select(f => f.Manifest).OfType<FeatureManifest>());
        if (!validation.IsValid)
        {
            logger.Error("Server", "Starting in safe mode: " + string.Join(", ", validation.Errors));
            services.GetRequiredService<SafeModeState>().Enable();
        }
        await featureManager.EnableStartupFeaturesAsync(plan);

        // After the features registered their components and registry types.
        services.GetRequiredService<IDataLoader>().ReloadAll();

        var lifecycle = services.GetRequiredService<LifecycleManager>();
        await lifecycle.InitializeAsync();
        app.Lifetime.ApplicationStopping.Register(() => lifecycle.ShutdownAsync().GetAwaiter().GetResult());
        // End of stdin asks the host to stop.
        services.GetRequiredService<ConsoleExitSource>().Token.Register(app.Lifetime.StopApplication);

        logger.Info("Server", $"Started with {plan.Features.Count} feature(s); game hub at {GameHubPath}.");
    }
}
