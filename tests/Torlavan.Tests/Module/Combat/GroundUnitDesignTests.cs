/*
 * Checks three pieces of ground unit design against an in-memory World. The first is how
 * GroundUnitDesignSystem.CreateUnitClass turns a request into a class entity or refuses it. The
 * second is how GroundUnitClassComplianceValidator re-checks a stored class definition against
 * current data. The third is how UnitSeriesSystem keeps the order and priorities of a series'
 * member classes. The constructor gives one race three completed technologies, and Infantry builds
 * a valid request that each test varies one argument at a time.
 */
using Torlavan.Api;
using Torlavan.Engine.Data;
using Torlavan.Engine.ECS;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Systems;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan.Tests.Module.Combat;

public sealed class GroundUnitDesignTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from an empty World holding
    /// only what the constructor adds.
    /// </summary>
    private readonly World _world = new();
    /// <summary>
    /// The race that owns the completed technologies; tests that need a race without them create a
    /// bare entity instead.
    /// </summary>
    private readonly EntityId _race;

    public GroundUnitDesignTests()
    {
        _race = _world.CreateEntity().Id;
        // With no technology definitions in the registry, completed technologies unlock by id.
        foreach (var tech in new[] { "tech.aurora_65815_ground_unit_base_type_infantry", "tech.aurora_65778_light_infantry_armour_arm_1", "tech.aurora_65798_surface_to_orbit_weaponry" })
            _world.CreateEntity().Set(new CompletedTechnologyComponent { TechnologyId = tech, RaceId = (int)_race.Id });
    }

    /// <summary>Infantry in standard armour (10) with melee weapons (17, never research-gated).</summary>
    private GroundUnitDesignRequest Infantry(string name = "Rifles", int armour = 10, int[]? components = null, EntityId? race = null, EntityId sto = default)
        => new(race ?? _race, name, GroundUnitBaseType.Infantry, armour, components ?? [17], [], false, false, 0, sto);

    [Fact]
    public void AValidDesignBecomesAClassUnderResearchSizedAndCostedFromItsParts()
    {
        // The registry is new and empty, so the design relies only on the technologies completed
        // in the constructor.
        var result = new GroundUnitDesignSystem().CreateUnitClass(_world, new GameRegistry(), Infantry());

        // FailureReason is passed as the message so a refusal shows its reason when the assertion
        // fails.
        Assert.True(result.IsValid, result.FailureReason);
        var entity = _world.GetEntity(result.EntityId)!;
        var unitClass = entity.Get<GroundUnitClassDef>();
        // Base size 1.75 plus 1 for the weapon; 0.03 BP per size.
        Assert.Equal(2.75f, unitClass.Size, 4);
        // 2.75 size × 0.03 BP = 0.0825 BP, and the result's total must match the stored class
        // cost.
        Assert.Equal(0.0825f, unitClass.Cost, 4);
        Assert.Equal(unitClass.Cost, result.TotalBp, 4);
        // Only the first slot is filled from the request's single component 17; the unused slots
        // hold -1.
        Assert.Equal([17, -1, -1, -1], new[] { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD });
        Assert.Equal(1f, unitClass.ArmourStrengthMod);
        // Infantry gets four slots, which is why the five-component case below is refused.
        Assert.Equal(4, unitClass.ComponentSlots);
        Assert.Equal(_race, unitClass.RaceEntityId);
        // A new class is not usable at once; its status entity starts in the Researching state.
        Assert.Equal(DesignState.Researching, entity.Get<GroundUnitClassDesignStatus>().State);
    }

    /// <summary>
    /// Each case changes one argument of the otherwise valid Infantry request, and the reason is
    /// matched as a substring of FailureReason.
    /// </summary>
    [Theory]
    [InlineData("blank name", "name is required")]
    [InlineData("locked base type", "base type is not unlocked")]
    [InlineData("no component", "select at least one component")]
    [InlineData("five components", "too many components")]
    [InlineData("vehicle armour", "armour is not valid for the base type")]
    [InlineData("unknown component", "components are invalid")]
    [InlineData("static-only component", "component is not valid for the base type")]
    [InlineData("STO weapon without mount", "requires the Surface to Orbit Weaponry component")]
    public void AnInvalidDesignIsRefusedWithItsReasonAndCreatesNothing(string change, string reason)
    {
        // A fresh entity used as race has no completed technologies, so even the infantry base
        // type is locked for it; 0 and -1 in the component list count as no component.
        var request = change switch
        {
            "blank name" => Infantry(name: "  "),
            "locked base type" => Infantry(race: _world.CreateEntity().Id),
            "no component" => Infantry(components: [0, -1]),
            "five components" => Infantry(components: [17, 17, 17, 17, 17]),
            "vehicle armour" => Infantry(armour: 35),
            "unknown component" => Infantry(components: [99]),
            // The STO mount (41) fits static units only.
            "static-only component" => Infantry(components: [41]),
            _ => Infantry(sto: _world.CreateEntity().Id),
        };

        var result = new GroundUnitDesignSystem().CreateUnitClass(_world, new GameRegistry(), request);

        Assert.False(result.IsValid);
        Assert.Contains(reason, result.FailureReason);
        // Counting every GroundUnitClassDef in the world shows a refused request leaves no class
        // entity behind.
        var classes = 0;
        _world.ForEach((EntityId _, ref GroundUnitClassDef _) => classes++);
        Assert.Equal(0, classes);
    }

    [Fact]
    public void AClassIsWarnedOfEachRuleTheCurrentDataNoLongerLetItPass()
    {
        static IReadOnlyList<string> Warnings(GroundUnitBaseType baseType, int armour, bool nonCombat, params int[] components)
        {
            // Padding with four -1 values fills unused slots, so one or two components still give
            // four slot values; components past the fourth are dropped.
            var slots = components.Concat(Enumerable.Repeat(-1, 4)).ToArray();
            return GroundUnitClassComplianceValidator.ValidateAndLog("Test", new GroundUnitClassDef
            {
                BaseType = baseType, ArmourType = armour, NonCombat = nonCombat,
                ComponentA = slots[0], ComponentB = slots[1], ComponentC = slots[2], ComponentD = slots[3],
            }, []);
        }

        // Infantry in armour 10 with component 1 raises no warning.
        Assert.Empty(Warnings(GroundUnitBaseType.Infantry, 10, false, 1));
        // An unarmed supply unit is fine once it is marked non-combat (58: infantry logistics).
        Assert.Empty(Warnings(GroundUnitBaseType.Infantry, 10, true, 58));
        // Warnings come back in a fixed order: armour first, then each component, then the missing
        // weapon check.
        Assert.Equal(["Armour not valid for base type", "Xenoarchaeology Equipment not valid for base type", "No weapons"],
            Warnings(GroundUnitBaseType.Infantry, 35, false, 64));
        // A static unit has two slots; 99 is no component of the data; 41 is the STO mount.
        Assert.Equal(["Too many components", "Unknown component 99", "STO mount without weapon"],
            Warnings(GroundUnitBaseType.Static, 0, false, 41, 99, 2));
    }

    [Fact]
    public void SeriesMembersKeepGaplessPrioritiesInTheOrderTheyArePlaced()
    {
        var series = new UnitSeriesSystem();
        // The series belongs to the same race as the four classes created next.
        var seriesId = series.CreateSeries(_world, _race, "Line infantry").EntityId;
        var classes = Enumerable.Range(0, 4).Select(_ =>
        {
            var entity = _world.CreateEntity();
            entity.Set(new GroundUnitClassDef { RaceEntityId = _race });
            return entity.Id;
        }).ToArray();
        // Both local functions read the links in the order GetLinksForSeries returns them, so they
        // show series order and priority side by side.
        EntityId[] Order() => series.GetLinksForSeries(_world, seriesId).Select(l => l.Link.ClassDefEntityId).ToArray();
        int[] Priorities() => series.GetLinksForSeries(_world, seriesId).Select(l => l.Link.Priority).ToArray();

        // Plain assignment appends, giving priorities 1, 2 and 3 to the first three classes.
        foreach (var id in classes[..3])
            Assert.True(series.AssignClass(_world, seriesId, id).IsValid);
        // Dropped on the second member: it takes that place and the rest move down.
        Assert.True(series.AssignClassAtSlot(_world, seriesId, classes[3], 2).IsValid);
        Assert.Equal([classes[0], classes[3], classes[1], classes[2]], Order());
        // A class already in the series cannot be assigned to it again.
        Assert.False(series.AssignClass(_world, seriesId, classes[1]).IsValid);

        // Trace: the last link is classes[2]; moving it to slot 1 gives [2, 0, 3, 1], and removing
        // the second link (classes[0]) leaves [2, 3, 1], renumbered 1, 2, 3.
        var last = series.GetLinksForSeries(_world, seriesId)[^1].EntityId;
        Assert.True(series.MoveLink(_world, last, seriesId, 1).IsValid);
        Assert.True(series.RemoveLink(_world, series.GetLinksForSeries(_world, seriesId)[1].EntityId).IsValid);

        Assert.Equal([classes[2], classes[3], classes[1]], Order());
        Assert.Equal([1, 2, 3], Priorities());
    }
}
