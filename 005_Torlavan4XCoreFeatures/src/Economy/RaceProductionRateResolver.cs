/*
 * Looks up a race's RaceProductionRates scaled by its strategic directive multipliers, found
 * either through a colony's owner race or by race id. Default rates are returned when nothing is
 * found. GetRatesForFirstRaceOrDefault picks the rates entity with the smallest numeric id and
 * returns its stored rates without directive scaling.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Npc;

namespace Torlavan4X.Core.Features.Economy;

internal static class RaceProductionRateResolver
{
    public static RaceProductionRates GetRatesForColonyOrDefault(
        IWorld world,
        EntityId colonyId)
    {
        return GetRatesForColonyOrDefault(world, ResolveEntity(world, colonyId));
    }

    public static RaceProductionRates GetRatesForColonyOrDefault(IWorld world, IEntityRef? colonyEntity)
    {
        if (colonyEntity != null && colonyEntity.Has<ColonyComponent>())
        {
            var raceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;
            // A missing race or missing rates fall through to the defaults, not to an error.
            if (TryGetRatesForRace(world, raceId, out var rates))
            {
                return rates;
            }
        }

        return RaceProductionRates.CreateDefault();
    }

    public static RaceProductionRates GetRatesForFirstRaceOrDefault(IWorld world)
    {
        var firstRates = FindFirstRatesEntity(world);
        if (firstRates != null && firstRates.Has<RaceProductionRates>())
        {
            return firstRates.Get<RaceProductionRates>();
        }

        return RaceProductionRates.CreateDefault();
    }

    public static bool TryGetRatesForRace(
        IWorld world,
        EntityId raceId,
        out RaceProductionRates rates)
    {
        var raceEntity = ResolveEntity(world, raceId);
        if (raceEntity != null && raceEntity.Has<RaceProductionRates>())
        {
            rates = raceEntity.Get<RaceProductionRates>();
            // Scaling is applied only on this path, not in GetRatesForFirstRaceOrDefault.
            ApplyDifficultyMultipliers(raceEntity, ref rates);
            return true;
        }

        rates = default;
        return false;
    }

    private static void ApplyDifficultyMultipliers(IEntityRef raceEntity, ref RaceProductionRates rates)
    {
        if (raceEntity == null || !raceEntity.Has<StrategicDirectiveComponent>())
        {
            return;
        }

        var directives = raceEntity.Get<StrategicDirectiveComponent>();
        // A multiplier of zero or less counts as 1. Production 1.5 turns a construction rate of 10
        // into 15, and the minerals multiplier touches only the mine rate.
        var prodMult = directives.ProductionMultiplier > 0f ? directives.ProductionMultiplier : 1f;
        var mineralsMult = directives.MineralsMultiplier > 0f ? directives.MineralsMultiplier : 1f;

        rates.ConstructionRate *= prodMult;
        rates.ShipbuildingRate *= prodMult;
        rates.OrdnanceProductionRate *= prodMult;
        rates.FighterProductionRate *= prodMult;
        rates.MspProductionRate *= prodMult;
        rates.ShipyardOperationsRate *= prodMult;
        rates.GroundFormationConstructionRate *= prodMult;
        rates.MineProductionRate *= mineralsMult;
    }

    /// <summary>
    /// A miss with a nonzero generation is retried with generation 0.
    /// </summary>
    private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
        {
            return null;
        }

        var entity = world.GetEntity(entityId);
        if (entity == null && entityId.Generation != 0)
        {
            entity = world.GetEntity(new EntityId(entityId.Id, 0));
        }

        return entity;
    }

    /// <summary>
    /// The smallest numeric id wins regardless of iteration order, and the generation is ignored
    /// when comparing. With no entities the id stays Invalid, which resolves to null and yields
    /// defaults.
    /// </summary>
    private static IEntityRef? FindFirstRatesEntity(IWorld world)
    {
        var firstRaceId = EntityId.Invalid;
        world.ForEach<RaceProductionRates>((EntityId id, ref RaceProductionRates _) =>
        {
            if (firstRaceId == EntityId.Invalid || id.Id < firstRaceId.Id)
            {
                firstRaceId = id;
            }
        });

        return ResolveEntity(world, firstRaceId);
    }
}
