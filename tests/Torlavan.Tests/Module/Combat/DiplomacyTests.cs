/*
 * Drives the set-relation stage verb directly against a fresh world and checks, through the
 * diplomatic relation registry, that one call stores a relation both races read back, that a
 * second call on the reversed pair updates it, and that a self-pair or an unknown status is
 * refused.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan.Engine.Data;
using Torlavan.Engine.ECS;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Stagecraft;
using Torlavan4X.Core.Features.Stagecraft.Verbs;

namespace Torlavan.Tests.Module.Combat;

public sealed class DiplomacyTests
{
    private readonly World _world = new();

    [Fact]
    public void ARelationSetWithSetRelationIsReadBackFromBothSides()
    {
        EntityId a = _world.CreateEntity().Id, b = _world.CreateEntity().Id;

        var result = SetRelation($$"""{"race_a":"{{a.Id}}","race_b":"{{b.Id}}","status":"Friendly","points":75}""");

        Assert.True(result.Ok, result.Error);
        // Each pair is read in both orders, so the registry must answer from either race's side
        // with the same status and points.
        foreach (var (viewer, other) in new[] { (a, b), (b, a) })
        {
            var relation = DiplomaticRelationRegistry.GetRelation(_world, viewer, other);
            Assert.NotNull(relation);
            Assert.Equal(DiplomaticStatus.Friendly, relation.Value.DiplomaticStatus);
            Assert.Equal(75, relation.Value.DiplomaticPoints);
        }

        // A second call changes the same pair instead of adding another.
        Assert.True(SetRelation($$"""{"race_a":"{{b.Id}}","race_b":"{{a.Id}}","status":"Hostile"}""").Ok);
        // One shared record, seen once from each race, sums to 2; a second record for the pair
        // would raise the sum.
        Assert.Equal(2, DiplomaticRelationRegistry.GetAllRelationsForRace(_world, a).Count()
            + DiplomaticRelationRegistry.GetAllRelationsForRace(_world, b).Count());
        // The second call gave no points, yet they read -1000, so setting Hostile without points
        // yields that value rather than keeping 75.
        Assert.Equal(-1000, DiplomaticRelationRegistry.GetRelation(_world, a, b)!.Value.DiplomaticPoints);

        Assert.False(SetRelation($$"""{"race_a":"{{a.Id}}","race_b":"{{a.Id}}","status":"Hostile"}""").Ok);
        Assert.False(SetRelation($$"""{"race_a":"{{a.Id}}","race_b":"{{b.Id}}","status":"Enemies"}""").Ok);
    }

    private StageResult SetRelation(string args)
    {
        // Each call builds a new context on the test's world, with an empty registry and catalog,
        // a clock at zero and an empty service provider.
        var context = new StageContext(
            _world, new WorldLookup(_world), new GameRegistry(), new Catalog(), null,
            new GameTime(0, 0, 1), new ServiceCollection().BuildServiceProvider(), null);
        return new SetRelationVerb().Execute(context, JsonDocument.Parse(args).RootElement);
    }
}
