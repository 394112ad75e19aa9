/*
 * Each tick, refills the supply of the elements of every ground formation that has a population,
 * using the formation's logistics points scaled by a leader bonus looked up through that
 * population.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem]
[RunPhase(SystemRunPhase.Tick)]
[RunOrder(-76)]
public sealed class GroundSupplySystem : ISystem
{
    private const double SecondsPerDay = 86400.0;

    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0)
            return;

        world.ForEach<GroundFormation>((formationEntityId, ref formation) =>
        {
            if (formation.PopulationId <= 0)
                return;

            int logisticsPoints = GroundCombatSupport.ResolveFormationLogisticsPoints(world, formationEntityId);
            if (logisticsPoints <= 0)
                return;

            float supplyLeaderBonus = GroundCombatSupport.ResolveLeaderBonus(
                world,
                new EntityId(formation.PopulationId, 0),
                33);
            // Resupply is never below 1. Example: 2000 logistics points, bonus 1 and a full day
            // (86400 s) give floor(2000 / 1000) = 2. A 60-second tick floors to 0 and is raised to
            // 1. A bonus under 0.5 counts as 0.5.
            int resupply = Math.Max(
                1,
                (int)Math.Floor(logisticsPoints * Math.Max(0.5f, supplyLeaderBonus) * time.DeltaTime / SecondsPerDay / 1000.0));
            world.ForEach<GroundFormationElement>((_, ref element) =>
            {
                // Each formation scans all elements and keeps only its own. Elements with no units
                // get nothing. Supply is capped at 100.
                if (element.FormationEntityId != formationEntityId || element.UnitCount <= 0)
                    return;

                element.CurrentSupply = Math.Min(100, element.CurrentSupply + resupply);
            });
        });
    }
}
