/*
 * Tests leader bonuses and leader naming on a bare World, with no game loop. The first test reads
 * bonuses through LeaderBonusLookup, which falls back to a bonus type's default. The second seeds
 * a race's first leaders and then runs the naming system on them, in that order, so the leaders
 * exist before they are named.
 */
using Torlavan.Api;
using Torlavan.Engine.Data;
using Torlavan.Engine.ECS;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Naming;

namespace Torlavan.Tests.Module.Economy;

/// <summary>
/// The bonus types come from the module's Assets/Data/leader_bonus_types.json: Research (3)
/// defaults to 1.0, Research Administration (27) to 5.0.
/// </summary>
public sealed class LeaderBonusTests
{
    private const int Research = (int)LeaderBonusTypeId.ResearchRate;
    private const int ResearchAdministration = (int)LeaderBonusTypeId.AdministrationRating;

    [Fact]
    public void ALeadersBonusReadsBackAndOneItLacksOrAMissingLeaderReadsTheBonusTypesDefault()
    {
        var world = new World();
        var leader = world.CreateEntity();
        var bonuses = new LeaderBonusesComponent();
        // Only Research is set, so Research Administration reads its default of 5.0.
        bonuses.SetBonus(Research, 1.2f);
        leader.Set(bonuses);

        Assert.Equal(1.2f, LeaderBonusLookup.GetBonus(world, leader.Id, Research));
        Assert.Equal(5f, LeaderBonusLookup.GetBonus(world, leader.Id, ResearchAdministration));
        // An id with no entity behind it, and EntityId.Invalid below, read the default just as a
        // missing bonus does.
        Assert.Equal(5f, LeaderBonusLookup.GetBonus(world, new EntityId(leader.Id.Id + 100), ResearchAdministration));
        Assert.Equal(1f, LeaderBonusLookup.GetBonus(world, EntityId.Invalid, Research));

        // A sector commander's bonus at strength 4 keeps a quarter of its distance from 1.0.
        Assert.Equal(1.05f, LeaderBonusLookup.GetBonusAtStrength(world, leader.Id, Research, 4f), 5);
    }

    [Fact]
    public void ARaceNamingItsLeadersInSequenceGivesEachNewLeaderTheNextNames()
    {
        var world = new World();
        var registry = new GameRegistry();
        // Three first names and two last names: taken in sequence, the last names wrap, so the
        // third leader is Cid Ash.
        registry.Get<NamingThemeDefinition>().Add(new NamingThemeDefinition { Id = "first", Names = ["Ann", "Bea", "Cid"] });
        registry.Get<NamingThemeDefinition>().Add(new NamingThemeDefinition { Id = "last", Names = ["Ash", "Birch"] });
        var race = world.CreateEntity();
        race.Set(new FactionLeaderNamingDefaultsComponent
        {
            FirstNameThemeHandle = NamingThemeRegistry.GetThemeHandle(registry, "first"),
            LastNameThemeHandle = NamingThemeRegistry.GetThemeHandle(registry, "last"),
            UseSequential = true,
        });
        var homeworld = world.CreateEntity();
        homeworld.Set(new ColonyComponent { OwnerRaceId = race.Id });
        homeworld.Set(new HomeworldTag());

        // The race's first leaders, seeded and then named as the game does.
        race.Set(new InitialLeaderSeedRequestComponent { Count = 3 });
        new InitialLeaderSeedingSystem(new Random(1)).Update(world, new GameTime(0, 1, 1));
        new LeaderNameGenerationSystem(registry).Update(world, new GameTime(1, 1, 1));

        var names = new List<(long Id, string Name)>();
        world.ForEach((EntityId id, ref LeaderComponent _, ref CustomNameComponent name) => names.Add((id.Id, name.CustomName.ToString())));
        // The names are sorted by entity id before comparing, so the expected names follow id
        // order.
        Assert.Equal(["Ann Ash", "Bea Birch", "Cid Ash"], names.OrderBy(n => n.Id).Select(n => n.Name));
    }
}
