/*
 * Each tick, sets a ground training capacity on every colony that has industry capacity. It first
 * recomputes each race's formation construction rate from completed technologies. It then
 * multiplies the colony's construction complex count by that rate and by the colony's ground
 * construction multiplier. The result is stored on the capacity component and copied into the
 * colony's production rates when that component exists. It also remembers each colony's complex
 * count between ticks, so it can publish an event when the count drops.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem]
[RunPhase(SystemRunPhase.Tick)]
[RunOrder(-50)]
public sealed class GroundTrainingCapacitySystem : ISystem
{
    private readonly IEventBus? _events;
    /// <summary>
    /// Complex counts from the previous tick, keyed by colony id. They persist for the life of the
    /// system and are compared against the current count.
    /// </summary>
    private readonly Dictionary<long, int> _gfccCountsByColony = new();

    public GroundTrainingCapacitySystem(IEventBus? events = null)
    {
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        UpdateRaceRatesFromCompletedTechnologies(world);

        world.ForEach<ColonyIndustryCapacityComponent>((colonyId, ref capacity) =>
        {
            var colony = world.GetEntity(colonyId);
            if (colony == null)
                return;

            // A colony seen for the first time has no stored count, so no event fires. Only a
            // decrease fires, and it reports the difference, for example 3 down to 1 reports 2.
            if (_gfccCountsByColony.TryGetValue(colonyId.Id, out int previousGfccCount) &&
                capacity.GroundForceConstructionComplexCount < previousGfccCount)
            {
                GroundCombatEventWriter.PublishGfccDestroyed(
                    _events,
                    world,
                    colonyId,
                    previousGfccCount - capacity.GroundForceConstructionComplexCount,
                    time.TotalTime);
            }

            _gfccCountsByColony[colonyId.Id] = capacity.GroundForceConstructionComplexCount;

            var modifiers = ColonyProductionModifiers.FromEntity(colony);
            var raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colony);
            // A race rate of zero or less falls back to 250, and the result is clamped to 0–2000.
            double formationConstructionRate = Math.Clamp(
                raceRates.GroundFormationConstructionRate > 0.0
                    ? raceRates.GroundFormationConstructionRate
                    : 250.0,
                0.0,
                2000.0);
            // Example: 3 complexes × a rate of 400 × a multiplier of 1.2 = 1440. A negative count
            // or multiplier counts as 0, so capacity is never negative.
            capacity.GroundTrainingCapacity =
                (Math.Max(0.0, capacity.GroundForceConstructionComplexCount)
                 * formationConstructionRate
                 * Math.Max(0.0, modifiers.GetGroundConstructionMultiplier()));

            if (colony.Has<ColonyProductionRates>())
            {
                ref var productionRates = ref colony.Get<ColonyProductionRates>();
                productionRates.GroundTrainingRate = (float)Math.Max(0.0, capacity.GroundTrainingCapacity);
            }
        });
    }

    /// <summary>
    /// Returns the highest rate among the progression technologies completed either by this race or
    /// with RaceId 0, which matches every race. It starts at 250, so it never returns less.
    /// Example: a race with the 320 and 500 technologies gets 500, whatever order they completed
    /// in.
    /// </summary>
    internal static double ResolveGroundFormationConstructionRate(IWorld world, int raceId)
    {
        double resolvedRate = 250.0;
        world.ForEach<CompletedTechnologyComponent>((_, ref completedTechnology) =>
        {
            // RaceId 0 is not filtered out, so such entries count for every race.
            if (completedTechnology.RaceId != 0 && completedTechnology.RaceId != raceId)
                return;

            string technologyId = completedTechnology.TechnologyId.ToString();
            for (int index = 0; index < GroundFormationConstructionRateProgression.Length; index++)
            {
                var progression = GroundFormationConstructionRateProgression[index];
                if (!string.Equals(technologyId, progression.TechnologyId, StringComparison.Ordinal))
                    continue;

                if (progression.Rate > resolvedRate)
                    resolvedRate = progression.Rate;
            }
        });

        return Math.Clamp(
            resolvedRate,
            0.0,
            2000.0);
    }

    /// <summary>
    /// Overwrites every race's rate on every tick, so any value set elsewhere is replaced. The cost
    /// is races × completed technologies × table length.
    /// </summary>
    private static void UpdateRaceRatesFromCompletedTechnologies(IWorld world)
    {
        world.ForEach<RaceProductionRates>((raceId, ref raceRates) =>
        {
            raceRates.GroundFormationConstructionRate =
                ResolveGroundFormationConstructionRate(world, (int)raceId.Id);
        });
    }

    /// <summary>
    /// Technology ids are matched exactly (ordinal). Because the highest match wins, the order of
    /// entries does not matter.
    /// </summary>
    private static readonly (string TechnologyId, double Rate)[] GroundFormationConstructionRateProgression =
    {
        ("tech.aurora_65877_ground_formation_construction_rate_250", 250.0),
        ("tech.aurora_65878_ground_formation_construction_rate_320", 320.0),
        ("tech.aurora_65879_ground_formation_construction_rate_400", 400.0),
        ("tech.aurora_65880_ground_formation_construction_rate_500", 500.0),
        ("tech.aurora_65881_ground_formation_construction_rate_625", 625.0),
        ("tech.aurora_65882_ground_formation_construction_rate_800", 800.0),
        ("tech.aurora_65883_ground_formation_construction_rate_1000", 1000.0),
        ("tech.aurora_65884_ground_formation_construction_rate_1250", 1250.0),
        ("tech.aurora_65911_ground_formation_construction_rate_1600", 1600.0),
        ("tech.aurora_65912_ground_formation_construction_rate_2000", 2000.0)
    };
}
