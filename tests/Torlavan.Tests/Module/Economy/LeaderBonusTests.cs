using Torlavan.Api;
using Torlavan.Engine.ECS;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Leaders;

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
        bonuses.SetBonus(Research, 1.2f);
        leader.Set(bonuses);

        Assert.Equal(1.2f, LeaderBonusLookup.GetBonus(world, leader.Id, Research));
        Assert.Equal(5f, LeaderBonusLookup.GetBonus(world, leader.Id, ResearchAdministration));
        Assert.Equal(5f, LeaderBonusLookup.GetBonus(world, new EntityId(leader.Id.Id + 100), ResearchAdministration));
        Assert.Equal(1f, LeaderBonusLookup.GetBonus(world, EntityId.Invalid, Research));

        // A sector commander's bonus at strength 4 keeps a quarter of its distance from 1.0.
        Assert.Equal(1.05f, LeaderBonusLookup.GetBonusAtStrength(world, leader.Id, Research, 4f), 5);
    }
}
