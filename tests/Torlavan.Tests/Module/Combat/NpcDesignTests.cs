using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Engine.ECS;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Npc;

namespace Torlavan.Tests.Module.Combat;

/// <summary>The computer-run empire designs its ships from the technologies it starts with.</summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class NpcDesignTests
{
    [Fact]
    public async Task AnNprDesignsItsWarshipWithALaserAFireControlAndSensorsFromItsStartingTechs()
    {
        using var server = new ServerFixture();
        var world = server.Services.GetRequiredService<IWorld>();
        var loop = server.Services.GetRequiredService<IGameLoop>();
        await using var player = await server.JoinAtMainMenuAsync();
        var started = await server.StageAsync("start_game", new { npr_count = 1 });
        Assert.True(started.GetProperty("ok").GetBoolean(), started.GetRawText());
        var npr = started.GetProperty("data").GetProperty("races").EnumerateArray()
            .Single(r => !r.GetProperty("isPlayer").GetBoolean()).GetProperty("id").GetInt64();
        // Three game years run unattended: the player turns auto-pause off, as the settings' checkbox does.
        await player.SendCommandAsync("core.toggle_autopause", new { id = "check_auto_pause", isChecked = false });

        // Thirty game days a second. The NPR's first ship construction cycle once it has a naval
        // yard auto-designs components from the unlocked techs and then designs its classes; the
        // loop pauses at the end of that frame, or after three game years without a laser design.
        var done = new TaskCompletionSource();
        EventHandler<TickCompletedEventArgs> pauseOnLaser = (_, tick) =>
        {
            var laser = false;
            world.ForEach((EntityId _, ref ComponentDesign d) => laser |= d.CategoryId.ToString() == "Core:Lasers");
            if (!laser && tick.TotalTime < 3 * 365 * 86400.0) return;
            loop.TimeScale = 0;
            done.TrySetResult();
        };
        loop.TickCompleted += pauseOnLaser;
        loop.TimeScale = 2_592_000;
        await done.Task.WaitAsync(TimeSpan.FromMinutes(3));
        loop.TickCompleted -= pauseOnLaser;

        var inspected = await server.StageAsync("inspect_npr", new { race = npr.ToString() });
        var destroyer = inspected.GetProperty("data").GetProperty("classes").EnumerateArray()
            .Single(c => c.GetProperty("name").GetString()!.StartsWith("Beam Destroyer") && !c.GetProperty("obsolete").GetBoolean());
        var categories = destroyer.GetProperty("componentCategories").EnumerateArray().Select(c => c.GetString()).ToList();
        Assert.Superset(new HashSet<string?> { "Core:Engines", "Core:Lasers", "Core:FireControl", "Core:Sensors" }, categories.ToHashSet());
        var log = string.Concat(Directory.GetFiles(Path.Combine(server.WorkingDirectory, "logs")).Select(path =>
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd();
        }));
        Assert.DoesNotContain("[Error]", log);
    }

    [Fact]
    public void AnActiveSensorNamedEarlyWarningSystemIsNotTakenForTheEmSensor()
    {
        var world = new World();
        Design(world, "sensor_active", "Early Warning System", """{"sensor_strength": 50, "resolution": 100, "range_1000": 1656253.9}""");
        var em = Design(world, "passive_em", "EM Sensor EM1-5", """{"sensor_strength": 5, "range_1000": 17.68}""");

        Assert.Equal(em, new NpcComponentSelector().SelectEMSensor(world).DesignEntityId.Id);
    }

    /// <summary>An available "Core:Sensors" design; its entity id.</summary>
    private static long Design(World world, string type, string name, string stats)
    {
        var design = world.CreateEntity();
        design.Set(new ComponentDesign { CategoryId = "Core:Sensors", ComponentType = type, ComponentName = name, StatsJson = stats });
        design.Set(new ComponentDesignStatus { State = DesignState.Available });
        return design.Id.Id;
    }
}
