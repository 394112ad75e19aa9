/*
 * Tests research in two ways. A ModuleSimulation registers ResearchFeature's systems and a test
 * technology costing 100 RP; those tests build a colony and a project by hand, run days and read
 * the project's points, its removal and the completed technology entities. The session tests
 * instead drive the designer and the colony window's research tab through UI commands, waiting for
 * the UI patches the player receives. They check the project's race, the scientists offered, the
 * completion and the wealth spent.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Colony;
using Torlavan.Tests.Module.Ships;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;

namespace Torlavan.Tests.Module.Economy;

/// <summary>
/// Runs one after another with the other tests of WorkingDirectoryCollection.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class ResearchTests
{
    private const string TechId = "tech:test_drive";
    private const string Field = "Core:PowerAndPropulsion";

    private readonly ModuleSimulation _sim = new();

    public ResearchTests()
    {
        _sim.Registry.Get<TechnologyDefinition>().Add(new TechnologyDefinition
        {
            Id = TechId,
            Name = "Test Drive",
            ResearchFieldId = Field,
            DevelopCost = 100,
        });
        // ResearchFeature's systems, in its order.
        _sim.Register(
            new ResearchSystem(),
            new ResearchCalculationSystem(_sim.Registry),
            new ResearchProgressSystem(),
            new LabAllocationSystem(),
            new ColonyStartupResearchSeedingSystem(),
            new ResearchQueueSystem(_sim.Registry));
    }

    /// <summary>A populated colony with four research labs and no research component yet.</summary>
    private EntityId Colony()
    {
        var colony = _sim.World.CreateEntity();
        colony.Set(new ColonyComponent());
        colony.Set(new PopulationComponent { Count = 10_000_000 });
        colony.Set(new ColonyIndustryCapacityComponent { ResearchLabCount = 4 });
        return colony.Id;
    }

    /// <summary>A project as ResearchProjectFactory creates it for the technology.</summary>
    private EntityId Project(EntityId colonyId, EntityId scientistId = default)
    {
        // Its four labs match the colony's four, and AssignedScientist stays default unless a
        // scientist is given.
        var project = _sim.World.CreateEntity();
        project.Set(new ResearchProjectAssignment
        {
            TechnologyId = TechId,
            Field = Field,
            TotalCostRP = 100,
            LabCount = 4,
            AssignedScientist = scientistId,
            ColonyId = colonyId,
            IsActive = true,
        });
        return project.Id;
    }

    /// <summary>
    /// The technology ids of every completed technology entity, in ForEach order; the list is empty
    /// while nothing is complete.
    /// </summary>
    private List<string> CompletedTechnologies()
    {
        var ids = new List<string>();
        _sim.World.ForEach((EntityId _, ref CompletedTechnologyComponent done) => ids.Add(done.TechnologyId.ToString()));
        return ids;
    }

    [Fact]
    public void ResearchPointsAccrueToTheProjectUntilItsTechnologyIsCompleted()
    {
        var projectId = Project(Colony());

        // Four labs at the default 200 RP a year each: 800 RP a year, 65.75 RP in 30 days.
        _sim.RunDays(30);
        var project = _sim.Entity(projectId).Get<ResearchProjectAssignment>();
        Assert.Equal(800, project.AnnualRP);
        // Reads 65, the whole RP of the 65.75 accrued.
        Assert.Equal(65, project.ProgressRP);
        Assert.Empty(CompletedTechnologies());

        // Another 30 days bring the total to 131.5 RP, past the 100 RP cost: the project entity is
        // removed and one completion is recorded.
        _sim.RunDays(30);
        Assert.Null(_sim.World.GetEntity(projectId));
        Assert.Equal(new[] { TechId }, CompletedTechnologies());
    }

    [Fact]
    public async Task AProjectCreatedOnTheResearchTabIsTheColonyRacesWhichPaysForItAndGetsTheTechnology()
    {
        const string armour = "tech:aurora_65900_conventional_advanced_composite_armour";
        await using var session = await QuickStartSession.StartAsync();
        var (earthId, earth) = session.All<ColonyComponent>().Single(c => session.World.GetEntity(c.Id)!.Get<MetadataComponent>().Name.ToString() == "Earth");
        var humans = earth.OwnerRaceId;
        // The races' first leaders are seeded once the clock runs, the NPRs' not always in the same step as Earth's.
        List<(long Id, long Homeworld)> Scientists() => session.All<ResearchSpecializationComponent>()
            .Select(s => (s.Id.Id, Homeworld: session.World.GetEntity(s.Id)!.Get<LeaderProfileComponent>().HomeworldId.Id)).ToList();
        // Runs the session in steps, at most 30 times, until some scientist comes from a homeworld
        // other than Earth.
        for (var i = 0; i < 30 && !Scientists().Any(s => s.Homeworld != earthId.Id); i++)
            await session.RunAsync(3600, 1000);
        await session.SendAsync("core.toggle_colony");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 5 });

        // The tab offers the scientists of Earth's race only (those from Earth), not the NPRs'.
        var scientists = Scientists();
        // At least one scientist is not Earth's, so the check below shows that the tab leaves some
        // out.
        Assert.Contains(scientists, s => s.Homeworld != earthId.Id);
        var offered = ScientistRows(session).Select(r => r.GetProperty("id").GetProperty("id").GetInt64()).ToList();
        // Both lists are sorted, so only which scientists are offered matters, not their order.
        Assert.Equal(scientists.Where(s => s.Homeworld == earthId.Id).Select(s => s.Id).Order(), offered.Order());

        // The technology is selected by its index in the TechnologyDefinition registry, and five
        // labs are assigned before the project is created.
        await session.SendAsync("core.research.available_selection_changed", new { selectedKey = session.Registry.Get<TechnologyDefinition>().GetIndex(armour) });
        await session.SendAsync("core.research.assign_facilities_changed", new { value = "5" });
        await session.SendAsync("core.research.create_project");
        // Exactly one project for the armour exists, and it belongs to Earth's race.
        Assert.Equal(humans.Id, Assert.Single(session.All<ResearchProjectAssignment>(), p => p.Value.TechnologyId.ToString() == armour).Value.RaceId);

        // 250 RP at five labs' 1000 RP a year: done in about three months, at a month a second.
        await session.RunAsync(2_592_000, 6000);

        Assert.Contains(session.All<CompletedTechnologyComponent>(), t => t.Value.TechnologyId.ToString() == armour && t.Value.RaceId == humans.Id);
        var log = session.World.GetEntity(humans)!.Get<WealthTransactionLog>();
        // Research spending over the whole log, from 0 to long.MaxValue, must be above zero.
        Assert.True(WealthTransactionQuery.GetExpenditureByCategory(log, 0, long.MaxValue).GetValueOrDefault(WealthUseCategory.Research) > 0);
    }

    [Fact]
    public async Task AComponentDesignClickedOnceInTheAvailableProjectsGridIsDescribedAsADesign()
    {
        await using var session = await QuickStartSession.StartAsync();
        // A new engine design is created in the designer, so the research tab has a design row to
        // offer.
        await session.SendAsync("core.toggle_designer");
        await session.SendAsync("core.designer_select_category", new { value = "Core:Engines" });
        await session.SendAsync("core.designer_create");
        await session.SendAsync("core.toggle_colony");
        // Messages are counted before the tab change, so the wait looks only at patches that
        // follow it.
        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 5 });
        var rows = await session.Player.WaitForAsync("UI.Patch", p => ColonyScreenTests.Value(p, "research_available_projects_grid", "Rows") is not null, since);
        // Exactly one row of the grid is flagged as a design.
        var row = ColonyScreenTests.Value(rows, "research_available_projects_grid", "Rows")!.Value.EnumerateArray().Single(r => r.GetProperty("is_design").GetBoolean());

        // A single click sends the grid's selection, the design flags inside the row.
        since = session.Player.Count;
        await session.Player.SendCommandAsync("core.research.available_selection_changed", new { selectedKey = row.GetProperty("id"), row });
        await session.Player.WaitForAsync("UI.Patch", p => ColonyScreenTests.Value(p, "label_project_description", "Text")?.GetString() == "A custom component design awaiting research assignment.", since);
    }

    /// <summary>The rows the last UI patch gave the research tab's scientists grid.</summary>
    private static List<JsonElement> ScientistRows(QuickStartSession session)
    {
        // Later patches overwrite earlier ones as the messages are walked in order. Messages
        // without patches are skipped, and the list stays empty if no patch targets the grid.
        var rows = new List<JsonElement>();
        foreach (var message in session.Player.Received("UI.Patch"))
        {
            if (!message.TryGetProperty("patches", out var patches))
                continue;
            foreach (var patch in patches.EnumerateArray())
            {
                if (patch.TryGetProperty("targetId", out var id) && id.GetString() == "research_available_scientists_grid"
                    && patch.GetProperty("property").GetString() == "Rows")
                    rows = patch.GetProperty("value").EnumerateArray().ToList();
            }
        }
        return rows;
    }

    [Fact]
    public void AScientistOfTheProjectsFieldStretchesTheLeadersResearchBonusFourfold()
    {
        var scientist = _sim.World.CreateEntity();
        // The scientist's field matches the project's, and its MaxLabs of 10 covers the project's
        // four labs.
        scientist.Set(new ResearchSpecializationComponent { Field = Field, MaxLabs = 10 });
        var bonuses = new LeaderBonusesComponent();
        bonuses.SetBonus((int)LeaderBonusTypeId.ResearchRate, 1.25f);
        scientist.Set(bonuses);
        var projectId = Project(Colony(), scientist.Id);

        _sim.RunDays(1);

        // 800 RP a year times (1.25 * 4 - 3).
        Assert.Equal(1600, _sim.Entity(projectId).Get<ResearchProjectAssignment>().AnnualRP);
    }
}
