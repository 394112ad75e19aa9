using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Logging;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan.Tests.Module.Economy;

// SCRATCH (t4): not to be committed.
[Collection(WorkingDirectoryCollection.Name)]
public sealed class ScratchRunT4
{
    [Fact]
    public async Task RunQuickStart()
    {
        using var server = new ServerFixture();
        var profDir = Path.Combine(server.DataDirectory, "Profiles");
        Directory.CreateDirectory(profDir);
        foreach (var f in Directory.GetFiles("/tmp/torlavan/t4run/profiles"))
            File.Copy(f, Path.Combine(profDir, Path.GetFileName(f)), true);
        var log = new StreamWriter("/tmp/torlavan/t4run/sim.log") { AutoFlush = true };
        ((GameLogger)server.Services.GetRequiredService<IGameLogger>()).AddSink(l => { lock (log) log.WriteLine(l); });
        var http = server.CreateClient();
        async Task<string> Stage(string verb, object args)
        {
            var r = await http.PostAsJsonAsync("/api/stage/invoke", new { verb, args, timeoutMs = 60000 });
            var s = await r.Content.ReadAsStringAsync();
            lock (log) log.WriteLine($"STAGE {verb}: {s}");
            return s;
        }

        await Stage("start_game", new { speed = 0 });
        var world = server.Services.GetRequiredService<World>();
        Dump(world, log, "after start");
        var speed = double.Parse(Environment.GetEnvironmentVariable("T4_SPEED") ?? "432000");
        await Stage("advance_time", new { speed });
        var secs = int.Parse(Environment.GetEnvironmentVariable("T4_SECONDS") ?? "90");
        for (var i = 0; i < secs / 30; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            lock (log) Dump(world, log, $"after {(i + 1) * 30}s");
        }
        await Stage("advance_time", new { pause = true });
        await Task.Delay(500);
        lock (log) Dump(world, log, "end");
        await Stage("inspect_research", new { });
        log.Dispose();
    }

    private static void Dump(World world, StreamWriter log, string title)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"==== DUMP {title}");
        world.ForEach((EntityId id, ref GameTimeComponent t) => sb.AppendLine($"time {id}: ticks={t.Ticks} total={t.TotalTime / 86400.0:F1}d"));
        world.ForEach((EntityId id, ref ColonyComponent c) =>
        {
            var e = world.GetEntity(id)!;
            var pop = e.Has<PopulationComponent>() ? e.Get<PopulationComponent>().Count : -1;
            var name = e.Has<MetadataComponent>() ? e.Get<MetadataComponent>().Name.ToString() : "?";
            var cap = e.Has<ColonyIndustryCapacityComponent>() ? e.Get<ColonyIndustryCapacityComponent>() : default;
            var rs = e.Has<ColonyResearchComponent>() ? e.Get<ColonyResearchComponent>() : default;
            if (pop <= 0) return;
            sb.AppendLine($"colony {id} {name} owner={c.OwnerRaceId.Id} pop={pop} fac={cap.FactoryCount} mines={cap.MineCount} amines={cap.AutomatedMineCount} labs={cap.ResearchLabCount} mspCap={cap.MspCapacity:F1} constrCap={cap.ConstructionCapacity:F1} miningRate={cap.TotalMiningRate:F1} research(labs={rs.LabCount},avail={rs.AvailableLabs},out={rs.TotalResearchOutput})");
            if (e.Has<ColonyMSPStockpile>()) sb.AppendLine($"   msp={e.Get<ColonyMSPStockpile>().MSPAmount:F1} enabled={e.Get<ColonyMSPStockpile>().MSPProductionEnabled}");
            if (e.Has<ColonyFuelReserves>()) sb.AppendLine($"   fuel={e.Get<ColonyFuelReserves>().FuelAmount:F1}");
        });
        world.ForEach((EntityId id, ref ColonyStockpileComponent s) => sb.AppendLine($"   stock colony={s.ColonyId.Id} res={s.ResourceHandle} amt={s.Amount:F2} reserve={s.Reserve}"));
        int deposits = 0, hidden = 0; double total = 0;
        world.ForEach((EntityId id, ref MineralDepositComponent d) => { deposits++; total += d.CurrentAmount; if (world.GetEntity(id)!.Has<MineralHiddenComponent>()) hidden++; });
        sb.AppendLine($"deposits={deposits} hidden={hidden} total={total:E3}");
        world.ForEach((EntityId id, ref ResearchProjectAssignment p) => sb.AppendLine($"   project {id} {p.TechnologyId} active={p.IsActive} labs={p.LabCount} annual={p.AnnualRP} progress={p.ProgressRP}/{p.TotalCostRP} colony={p.ColonyId.Id} race={p.RaceId} q={p.QueueIndex}"));
        world.ForEach((EntityId id, ref IndustryQueueItemComponent q) => sb.AppendLine($"   queue {id} {q.TemplateId} colony={q.ColonyId.Id} amt={q.Amount} prog={q.ProgressBp:F2} rate={q.LastProdRate:E2} paused={q.IsPaused}"));
        var completed = 0;
        world.ForEach((EntityId id, ref CompletedTechnologyComponent c) => completed++);
        sb.AppendLine($"completed techs={completed}");
        log.Write(sb.ToString());
    }
}
