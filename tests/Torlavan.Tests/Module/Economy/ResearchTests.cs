using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;

namespace Torlavan.Tests.Module.Economy;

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
        Assert.Equal(65, project.ProgressRP);
        Assert.Empty(CompletedTechnologies());

        _sim.RunDays(30);
        Assert.Null(_sim.World.GetEntity(projectId));
        Assert.Equal(new[] { TechId }, CompletedTechnologies());
    }

    [Fact]
    public void AScientistOfTheProjectsFieldStretchesTheLeadersResearchBonusFourfold()
    {
        var scientist = _sim.World.CreateEntity();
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
