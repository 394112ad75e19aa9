using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ClassDesign.UI;
using Torlavan4X.Core.Features.CommandPalette.Data;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Scenarios;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemGeneration.Data;

namespace Torlavan.Tests.Data;

/// <summary>
/// The module's shipped data (registry JSON, views) as the server loads it from
/// <c>Modules/Torlavan4X.Core/</c>, and the screens of the navigation bar that it feeds.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class ModuleDataTests
{
    /// <summary>Views that the code navigates to by name rather than through an AssetId constant.</summary>
    private static readonly string[] ViewsLoadedByName =
    [
        "system_view", "hud_overlay", "colony_management", "component_designer", "naval_organization",
        "naming_policy", "leaders", "event_log", "class_design", "settings", "lobby", "load_game_browser",
        "save_game_dialog", "server_console", "galaxy_view", "mod_manager",
    ];

    [Fact]
    public void TheServerLoadsARegistryEntryForEachTypeTheJobsReadAndEveryViewTheCodeOpens()
    {
        using var server = new ServerFixture();
        var registry = server.Services.GetRequiredService<IGameRegistry>();

        AssertHasEntries<GameResource>(registry);
        AssertHasEntries<TechnologyDefinition>(registry);
        AssertHasEntries<ResearchFieldDefinition>(registry);
        AssertHasEntries<ResearchCategoryDefinition>(registry);
        AssertHasEntries<IndustryTemplateDefinition>(registry);
        AssertHasEntries<NamingThemeDefinition>(registry);
        AssertHasEntries<RankThemeDefinition>(registry);
        AssertHasEntries<StellarClassDefinition>(registry);
        AssertHasEntries<KnownStarSystemDefinition>(registry);
        AssertHasEntries<CommandPaletteSchema>(registry);
        AssertHasEntries<HullDescription>(registry);

        // Quick start's scenario names its minerals and technologies by registry id: each must resolve.
        var sol = registry.Get<ScenarioDefinition>().Get("p4x:sol_system");
        Assert.All(sol.MineralDeposits, d => Assert.True(registry.Get<GameResource>().TryGet(d.ResourceId, out _), d.ResourceId));
        Assert.All(sol.ResearchedTechs, t => Assert.True(registry.Get<TechnologyDefinition>().TryGet(t, out _), t));
        // Ship classes take their armour from the technologies of the tech type the class designer reads.
        Assert.NotEmpty(TechnologyRegistry.GetTechsByTechTypeId(registry, ClassDesignArmourTechResolver.ArmourTechTypeId));

        var assets = server.Services.GetRequiredService<IAssetManager>();
        var assetIds = typeof(ColonyComponent).Assembly.GetTypes()
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => f.IsLiteral && f.Name == "AssetId")
            .Select(f => (string)f.GetRawConstantValue()!);
        Assert.All(assetIds.Concat(ViewsLoadedByName), id => Assert.True(assets.Get<WidgetDefinition>(id) is not null, id));

        // The event log names each type the code writes under a named id; an undefined one shows as "#id".
        var eventTypeIds = typeof(ColonyComponent).Assembly.GetTypes()
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => f.IsLiteral && f.Name.EndsWith("EventTypeId"))
            .Select(f => (int)f.GetRawConstantValue()!);
        Assert.All(eventTypeIds, id => Assert.True(EventLogFeature.EventTypeDefinitions.ContainsKey(id), $"event type {id}"));
    }

    [Fact]
    public async Task EachScreenOfTheNavigationBarOpensFromItsEntryAfterAQuickStart()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAsync();
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "main_menu");
        await player.SendCommandAsync("core.speed_normal");
        var started = player.Count;
        await player.SendCommandAsync("p4x.game.quick_start");
        var world = server.Services.GetRequiredService<IWorld>();
        for (var i = 0; i < 600 && ColonyCount(world) == 0; i++)
            await Task.Delay(100);
        await player.SendCommandAsync("core.speed_pause");
        var inGame = await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "system_view", started);

        var entries = inGame.GetProperty("staticScreens").EnumerateArray()
            .Select(e => (Id: e.GetProperty("id").GetString()!, Command: e.GetProperty("openCommandId").GetString()!))
            // The SM entry switches the SpaceMaster mode on and off; it opens no screen.
            .Where(e => e.Id != "sm_toggle")
            .ToList();
        Assert.True(entries.Count >= 15, $"{entries.Count} screens in the navigation bar");

        foreach (var (id, command) in entries)
        {
            var since = player.Count;
            await player.SendCommandAsync(command);
            // A screen replaces the view; the in-game game info opens over it as an overlay window.
            var opened = await Task.WhenAny(
                player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == id, since),
                player.WaitForAsync("UI.OverlayWindows", o => o.GetProperty("focusViewId").GetString() == id, since));
            var screen = await opened;
            Assert.NotEqual(JsonValueKind.Null, (screen.TryGetProperty("root", out var root) ? root : screen.GetProperty("overlays")).ValueKind);
            await player.SendCommandAsync("core.navigation.back");
        }

        var log = string.Concat(Directory.GetFiles(Path.Combine(server.WorkingDirectory, "logs")).Select(ReadShared));
        Assert.DoesNotContain("Asset not found", log);
        Assert.DoesNotContain("Missing UI asset", log);
    }

    /// <summary>The colonies so far; the world is read while the game loop builds it.</summary>
    private static int ColonyCount(IWorld world)
    {
        try
        {
            return world.GetComponents<ColonyComponent>().Count;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static void AssertHasEntries<T>(IGameRegistry registry) where T : IRegistryItem
        => Assert.True(registry.Get<T>().GetAll().Any(), $"No {typeof(T).Name} entries");

    private static string ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }
}
