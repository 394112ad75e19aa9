using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Server;
using Torlavan.Server.Services;

namespace Torlavan.Tests.Server;

/// <summary>
/// The server in-process, started as its start command starts it: from a working folder with
/// config.json and <c>Modules/Torlavan4X.Core/</c> (the module's data from
/// 005_Torlavan4XCoreFeatures and its DLL), so the module loads, its features are enabled and its
/// data is read. Player profiles, saves, the ban list, user settings and Stagecraft fixtures go to
/// a folder of their own. Stdin is left out: the test process's input is not a console.
/// </summary>
/// <remarks>
/// The working directory and environment are process-wide, so tests that use it belong to
/// <see cref="Engine.WorkingDirectoryCollection"/>. This process loads the module assembly from
/// the test output folder, where the test build also copies the module's data: the module reads
/// files beside its assembly, and the loader finds its feature.json files there.
/// </remarks>
public sealed class ServerFixture : WebApplicationFactory<Program>
{
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly Dictionary<string, string?> _previousEnvironment = new();

    public ServerFixture()
        : this("SinglePlayer")
    {
    }

    /// <param name="gameMode">Server:Mode ("SinglePlayer" or "Multiplayer").</param>
    /// <param name="editConfig">Changes to config.json before the server starts.</param>
    public ServerFixture(string gameMode, Action<JsonNode>? editConfig = null)
    {
        WorkingDirectory = Path.Combine(Path.GetTempPath(), "torlavan-server-" + Guid.NewGuid().ToString("N"));
        DataDirectory = Path.Combine(WorkingDirectory, "data");
        var moduleDir = Path.Combine(WorkingDirectory, "Modules", "Torlavan4X.Core");
        Directory.CreateDirectory(DataDirectory);

        // The server finds the module in Modules/. The module reads its data beside its assembly,
        // which this process loads from the test output folder, where the build puts it too.
        CopyModuleData(moduleDir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Torlavan4X.Core.dll"), Path.Combine(moduleDir, "Torlavan4X.Core.dll"));

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(RepositoryRoot, "004_TorlavanServer", "config.json")))!;
        config["Server"]!["Mode"] = gameMode;
        editConfig?.Invoke(config);
        File.WriteAllText(Path.Combine(WorkingDirectory, "config.json"), config.ToJsonString());

        SetEnvironment("TORLAVAN_PROFILE_DIR", Path.Combine(DataDirectory, "Profiles"));
        SetEnvironment("TORLAVAN_SAVE_DIR", Path.Combine(DataDirectory, "Saves"));
        SetEnvironment("TORLAVAN_USER_SETTINGS_DIR", DataDirectory);
        SetEnvironment("TORLAVAN_USER_SETTINGS_PATH", Path.Combine(DataDirectory, "user_settings.json"));
        SetEnvironment("Core__core.save_directory", Path.Combine(DataDirectory, "Saves"));
        SetEnvironment("ASPNETCORE_TEST_CONTENTROOT_TORLAVAN_SERVER", WorkingDirectory);
        // The fixture store is process-wide and kept when the feature is enabled: each server gets its own,
        // so a reset restores this server's __scenario_start.
        Torlavan4X.Core.Features.Stagecraft.StagecraftFeature.Fixtures = new(Path.Combine(DataDirectory, "fixtures"));
        Directory.SetCurrentDirectory(WorkingDirectory);
    }

    /// <summary>The server's working folder and content root (config.json, Modules/, logs/).</summary>
    public string WorkingDirectory { get; }

    /// <summary>Profiles/, Saves/ (games, ban list, players.json) and user settings.</summary>
    public string DataDirectory { get; }

    /// <summary>module.json, feature manifests, data and views: 005 without its sources.</summary>
    private static void CopyModuleData(string targetDir)
    {
        var moduleSource = Path.Combine(RepositoryRoot, "005_Torlavan4XCoreFeatures");
        foreach (var file in Directory.EnumerateFiles(moduleSource, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(moduleSource, file);
            var top = relative.Split(Path.DirectorySeparatorChar)[0];
            if (top is "src" or "bin" or "obj" || relative.EndsWith(".csproj", StringComparison.Ordinal)) continue;
            var target = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static string RepositoryRoot => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath())!, "..", "..", ".."));

    private static string SourcePath([CallerFilePath] string path = "") => path;

    /// <summary>A connection to one of the server's hubs (not started).</summary>
    public HubConnection Connect(string hubPath, string query = "")
        => new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, hubPath.TrimStart('/') + query), options =>
            {
                options.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();

    /// <summary>Joins the game hub as a player (SinglePlayer: the local player; else <c>?name=...</c>).</summary>
    public async Task<GameClient> JoinAsync(string query = "")
    {
        var client = new GameClient(Connect(Program.GameHubPath, query));
        await client.Connection.StartAsync();
        return client;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureTestServices(services =>
            services.Remove(services.Single(d => d.ImplementationType == typeof(ConsoleStdinService))));
    }

    private void SetEnvironment(string name, string value)
    {
        _previousEnvironment[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Directory.SetCurrentDirectory(_previousDirectory);
        foreach (var (name, value) in _previousEnvironment)
            Environment.SetEnvironmentVariable(name, value);
        if (Directory.Exists(WorkingDirectory))
            Directory.Delete(WorkingDirectory, recursive: true);
    }
}
