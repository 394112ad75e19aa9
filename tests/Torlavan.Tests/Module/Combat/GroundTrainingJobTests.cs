using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Ships;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan.Tests.Module.Combat;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class GroundTrainingJobTests
{
    [Fact]
    public async Task TrainingAtAColonyQueuesWhatDoesNotFitAndTurnsOutTheTemplatesFormation()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAsync();
        var world = server.Services.GetRequiredService<IWorld>();
        var loop = server.Services.GetRequiredService<IGameLoop>();
        List<(EntityId Id, T Value)> All<T>() where T : unmanaged, IComponent
        {
            var found = new List<(EntityId, T)>();
            world.ForEach((EntityId id, ref T value) => found.Add((id, value)));
            return found;
        }
        // Read while the game loop runs, the world may be mid-change.
        List<(EntityId Id, T Value)> Poll<T>() where T : unmanaged, IComponent
        {
            try { return All<T>(); }
            catch (Exception) { return []; }
        }
        async Task Send(string type, object? payload = null)
        {
            await player.SendCommandAsync(type, payload);
            await Task.Delay(300);
        }

        // A quick-start game, paused once its colonies stand.
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "main_menu");
        await Send("core.speed_normal");
        await Send("p4x.game.quick_start");
        for (var i = 0; i < 300 && Poll<GroundFormationTemplate>().Count == 0; i++)
            await Task.Delay(100);
        await Send("core.speed_pause");

        // The quick start seeds the player's race an infantry template of 12 units.
        var playerRace = All<RaceComponent>().Single(r => r.Value.OwnerPlayerId != EntityId.Invalid).Id;
        var (templateId, template) = All<GroundFormationTemplate>().Single(t => t.Value.RaceEntityId == playerRace);
        var (colonyId, _) = All<ColonyComponent>().First(c => c.Value.OwnerRaceId == template.RaceEntityId
            && world.GetEntity(c.Id)!.Get<ColonyIndustryCapacityComponent>().GroundForceConstructionComplexCount > 0);

        // As the colony screen's ground training tab sends them: two tasks at 60% each.
        await Send("core.select_colony", new { entityId = colonyId.Id });
        await Send("core.colony_ground_training_select_template", new { value = templateId.Id.ToString() });
        await Send("core.colony_ground_training_set_percentage", new { value = "60" });
        await Send("core.colony_ground_training_create");
        await Send("core.colony_ground_training_create");

        var tasks = All<GroundTrainingTask>().Where(t => t.Value.PopulationId == (int)colonyId.Id).ToList();
        Assert.Equal(2, tasks.Count);
        Assert.Single(tasks, t => !t.Value.Queued);
        Assert.Single(tasks, t => t.Value.Queued && t.Value.QueueIndex == 1);

        // Half a game day a second until the first task is done: its formation stands at the
        // colony and the queued task starts. The loop pauses itself at the end of the frame in
        // which the formation appears, however slowly the machine runs it.
        List<(EntityId Id, GroundFormation Value)> trained = [];
        var formed = new TaskCompletionSource();
        EventHandler<TickCompletedEventArgs> pauseOnFormation = (_, _) =>
        {
            trained = All<GroundFormation>().Where(f => f.Value.FormationTemplateId == (int)templateId.Id).ToList();
            if (trained.Count == 0) return;
            loop.TimeScale = 0;
            formed.TrySetResult();
        };
        loop.TickCompleted += pauseOnFormation;
        loop.TimeScale = 43200;
        await formed.Task.WaitAsync(TimeSpan.FromMinutes(2));
        loop.TickCompleted -= pauseOnFormation;
        await Task.Delay(300);

        var formation = Assert.Single(trained);
        Assert.Equal((int)colonyId.Id, formation.Value.PopulationId);
        Assert.Equal(template.RaceEntityId, formation.Value.RaceEntityId);
        Assert.Equal(12, All<GroundFormationElement>().Where(e => e.Value.FormationEntityId == formation.Id).Sum(e => e.Value.UnitCount));
        var left = Assert.Single(All<GroundTrainingTask>(), t => t.Value.PopulationId == (int)colonyId.Id);
        Assert.False(left.Value.Queued);
    }

    [Fact]
    public async Task ALargeTaskGainsTheColonysCapacityByGameTimeAtFiveTimesSpeed()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (_, colonyId) = await QueueTrainingTaskAsync(session, percentage: "100");

        // A task far larger than the quick start's template, 4000 of its 10000 BP done. Each 1/60 s
        // step of 5x adds a few hundred-thousandths of a BP, which a float at 4000 (0.00024 apart)
        // rounded away.
        double rate = 0, start = 0;
        await session.OnGameLoopAsync(w =>
        {
            w.ForEach((EntityId _, ref GroundTrainingTask t) => { t.TotalBP = 10000f; t.CompletedBP = 4000; });
            w.ForEach((EntityId _, ref GameTimeComponent g) => start = g.TotalTime);
        });
        await session.RunAsync(5, 4000);
        // The colony's capacity is read once the clock has run, as the training system then reads it.
        await session.OnGameLoopAsync(w => rate = w.GetEntity(colonyId)!.Get<ColonyIndustryCapacityComponent>().GroundTrainingCapacity
            * Math.Max(0.5, GroundCombatSupport.ResolveLeaderBonus(w, colonyId, 12)) / (365.0 * 86400.0));

        var elapsed = session.All<GameTimeComponent>().Single().Value.TotalTime - start;
        var gained = session.All<GroundTrainingTask>().Single().Value.CompletedBP - 4000;
        Assert.True(elapsed > 5 && rate > 0, $"{elapsed} game s, {rate} BP/s");
        Assert.InRange(gained, 0.9 * rate * elapsed, 1.1 * rate * elapsed);
    }

    /// <summary>
    /// Queues, in the colony window, a task of the player's formation template at a colony of theirs
    /// with ground force construction complexes (at the share given, if any), and waits until it exists.
    /// </summary>
    internal static async Task<(EntityId Template, EntityId Colony)> QueueTrainingTaskAsync(QuickStartSession session, string? percentage = null)
    {
        var playerRace = session.All<RaceComponent>().Single(r => r.Value.OwnerPlayerId != EntityId.Invalid).Id;
        var (templateId, template) = session.All<GroundFormationTemplate>().Single(t => t.Value.RaceEntityId == playerRace);
        var (colonyId, _) = session.All<ColonyComponent>().First(c => c.Value.OwnerRaceId == template.RaceEntityId
            && session.World.GetEntity(c.Id)!.Get<ColonyIndustryCapacityComponent>().GroundForceConstructionComplexCount > 0);
        await session.SendAsync("core.select_colony", new { entityId = colonyId.Id });
        await session.Player.SendCommandAsync("core.colony_ground_training_select_template", new { value = templateId.Id.ToString() });
        if (percentage is not null)
            await session.Player.SendCommandAsync("core.colony_ground_training_set_percentage", new { value = percentage });
        await session.Player.SendCommandAsync("core.colony_ground_training_create");
        for (var i = 0; i < 300 && session.All<GroundTrainingTask>().Count == 0; i++)
            await Task.Delay(100);
        return (templateId, colonyId);
    }
}
