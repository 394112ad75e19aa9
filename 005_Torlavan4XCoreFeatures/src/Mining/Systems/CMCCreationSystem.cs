using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// Automated civilian mining complexes (CMCs): spawn at most one new CMC colony per race per in-game year when surveyed
/// deposits meet distance, size, and accessibility rules. The new colony starts with 1-3 civilian mining complexes,
/// one tracking station and one mass driver.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.AfterSimulation)]
[RunOrder(-50)]
public sealed class CMCCreationSystem : ISystem
{
    private const double SecondsPerYear = 365.25 * 24 * 3600; // 31,557,600
    /// <summary>Orbital distance cap for CMC eligibility (AU), after converting stored distance units.</summary>
    internal const double OrbitalDistanceThreshold = 80;
    internal const double MineralAmountThreshold = 10000.0;
    internal const double AccessibilityThreshold = 0.7;
    internal const double PlacementChance = 0.33;  // 33% chance when all prerequisites met
    internal const int MaxInitialCMCs = 3;  // 1-3 complexes in a new automated colony
    internal const int MinInitialCMCs = 1;
    internal const long MinimumPopulationForCMC = 10;
    internal const int MinimumColoniesForCMC = 2;

    private readonly Func<double> _nextDouble;

    private double _yearAccumulator;
    private bool _enabled = true;

    /// <param name="nextDouble">Random [0,1) source; defaults to <see cref="Random.NextDouble"/> on <see cref="Random.Shared"/>.</param>
    public CMCCreationSystem(Func<double>? nextDouble = null)
    {
        // An injected source makes placement rolls and complex counts reproducible.
        _nextDouble = nextDouble ?? Random.Shared.NextDouble;
        _yearAccumulator = 0;
    }

    public void Update(IWorld world, GameTime time)
    {
        if (!_enabled || time.DeltaTime <= 0)
        {
            return;
        }

        _yearAccumulator += time.DeltaTime;

        // A loop, so a frame spanning several years runs one creation pass per year.
        while (_yearAccumulator >= SecondsPerYear)
        {
            _yearAccumulator -= SecondsPerYear;
            ProcessAnnualCreation(world);
        }
    }

    internal void ProcessAnnualCreation(IWorld world)
    {
        // Pass 1: collect every race entity so we can evaluate per-race CMC rules in pass 2.
        List<EntityId> races = new();
        // Races are collected first so no entities are created while the world is still being
        // iterated.
        world.ForEach((EntityId id, ref RaceComponent _) => races.Add(id));

        foreach (EntityId raceId in races)
        {
            TryCreateCMCColonyForRace(world, raceId);
        }
    }
    
    private void TryCreateCMCColonyForRace(IWorld world, EntityId raceId)
    {
        // Pass 1 for this race: count colonies and whether any colony meets the minimum population gate.
        int colonyCount = 0;
        bool hasColonyWithPop = false;
        // Colonies without a PopulationComponent are not counted at all.
        world.ForEach((EntityId _, ref ColonyComponent colony, ref PopulationComponent pop) =>
        {
            if (colony.OwnerRaceId != raceId)
            {
                return;
            }

            colonyCount++;
            if (pop.Count >= MinimumPopulationForCMC)
            {
                hasColonyWithPop = true;
            }
        });

        // Race must have a real economy (multiple colonies) and at least one viable population center before any CMC roll.
        if (colonyCount < MinimumColoniesForCMC || !hasColonyWithPop)
        {
            return;
        }

        // Pass 2: build the list of bodies eligible for a new CMC, then roll the placement chance against that pool.
        var candidates = FindCandidateBodies(world, raceId);
        if (candidates.Count == 0)
        {
            return;
        }

        // Roll per candidate; first success creates one CMC for this race this year and stops.
        foreach ((EntityId bodyId, double mineralValue) in candidates)
        {
            // 33% chance to consider this candidate
            if (_nextDouble() >= PlacementChance)
            {
                continue;
            }

            CreateCMCColony(world, bodyId, raceId);
            // A successful roll ends this race's attempts for the year.
            break;  // One CMC per race per year
        }
    }

    /// <summary>
    /// Finds celestial bodies eligible for new automated extraction sites: within the orbital-distance cap,
    /// surveyed by the race, no colony or existing mining capacity, and at least one deposit with large remaining
    /// amount and high accessibility. Each candidate carries a value (remaining amount * accessibility, doubled for
    /// duranium and gallicite).
    /// </summary>
    internal List<(EntityId bodyId, double mineralValue)> FindCandidateBodies(IWorld world, EntityId raceId)
    {
        // Ids of all colony entities, whatever their owner.
        HashSet<long> bodiesWithColonies = new();
        world.ForEach((EntityId colonyId, ref ColonyComponent _) =>
        {
            // This records colony entity ids, and a body is skipped only when its own id is among
            // them.
            bodiesWithColonies.Add(colonyId.Id);
        });

        // Bodies with any mining capacity already placed (mines, automated mines, or civilian mining complexes).
        HashSet<long> bodiesWithMining = new();
        world.ForEach((EntityId id, ref ColonyIndustryCapacityComponent cap) =>
        {
            if (cap.MineCount > 0 || cap.AutomatedMineCount > 0 || cap.CivilianMiningComplexCount > 0)
            {
                bodiesWithMining.Add(id.Id);
            }
        });

        SurveyVisibilityIndex visibility = SurveyVisibilityIndex.Build(world);

        // Pre-bucket mineral deposits by body id for quick lookup
        var depositsByBody = new Dictionary<long, List<MineralDepositComponent>>();
        world.ForEach((EntityId _, ref MineralDepositComponent dep) =>
        {
            if (!depositsByBody.TryGetValue(dep.BodyId.Id, out var deposits))
            {
                deposits = new List<MineralDepositComponent>();
                depositsByBody[dep.BodyId.Id] = deposits;
            }
            deposits.Add(dep);
        });

        var candidates = new List<(EntityId, double)>();

        foreach (var (bodyIdValue, deposits) in depositsByBody)
        {
            // The body id is rebuilt with generation 0 from the stored numeric id.
            EntityId bodyId = new EntityId(bodyIdValue, 0);

            // Check not already colonized, not already having mining capacity, and race has surveyed this body.
            if (bodiesWithColonies.Contains(bodyIdValue)) continue;
            if (bodiesWithMining.Contains(bodyIdValue)) continue;
            if (!visibility.HasSurveyedBody(raceId, bodyId)) continue;

            IEntityRef? bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity == null) continue;
            if (!bodyEntity.Has<OrbitComponent>()) continue;
            OrbitComponent orbit = bodyEntity.Get<OrbitComponent>();

            // Distances stored in km are converted to AU before comparing with OrbitalDistanceThreshold.
            double orbitDistanceAu = orbit.DistanceInKm ? orbit.Distance / 149597870.7 : orbit.Distance;
            // The cap is exclusive: a body at exactly 80 AU is excluded.
            if (orbitDistanceAu >= OrbitalDistanceThreshold) continue;

            // Check for deposits with sufficient amount and accessibility
            bool hasValidDeposit = false;
            double totalMineralValue = 0;

            foreach (MineralDepositComponent dep in deposits)
            {
                // Only deposits meeting both limits count; for example 20,000 at 0.8 accessibility
                // adds 16,000, or 32,000 if the mineral is 0 or 3.
                if (dep.CurrentAmount >= MineralAmountThreshold && dep.Accessibility >= AccessibilityThreshold)
                {
                    // Higher weight on 0=duranium, 3=gallicite.
                    hasValidDeposit = true;
                    double weight = IsDuraniumOrGallicite(dep.MineralId) ? 2.0 : 1.0;
                    totalMineralValue += dep.CurrentAmount * dep.Accessibility * weight;
                }
            }

            if (hasValidDeposit)
            {
                candidates.Add((bodyId, totalMineralValue));
            }
        }

        return candidates;
    }

    // Duranium (0) and Gallicite (3) receive double weight in CMC candidate value.
    internal static bool IsDuraniumOrGallicite(int mineralId) => mineralId is 0 or 3;

    private void CreateCMCColony(IWorld world, EntityId bodyId, EntityId raceId)
    {
        // Initial CMC count: random 1..3 to fill out a small automated site.
        int cmcCount = MinInitialCMCs + (int)(_nextDouble() * (MaxInitialCMCs - MinInitialCMCs + 1));
        cmcCount = Math.Clamp(cmcCount, MinInitialCMCs, MaxInitialCMCs);

        // The colony is set on the body itself, as every colony sits on its body: its id is the
        // body id that deposits and the candidate checks use, so the copies below keep the body's
        // own position, orbit and geometry.
        IEntityRef? bodyEntity = world.GetEntity(bodyId);
        // The count is drawn first, so a missing body still uses up one roll.
        if (bodyEntity == null) return;

        IEntityRef colonyEntity = bodyEntity;

        // Copy position from body
        if (bodyEntity.Has<PositionComponent>())
        {
            colonyEntity.Set(bodyEntity.Get<PositionComponent>());
        }

        // Copy orbit from body
        if (bodyEntity.Has<OrbitComponent>())
        {
            colonyEntity.Set(bodyEntity.Get<OrbitComponent>());
        }

        // Copy dimensions from body
        if (bodyEntity.Has<DimensionsComponent>())
        {
            colonyEntity.Set(bodyEntity.Get<DimensionsComponent>());
        }

        // Copy the CelestialBody component so the CMC is aware of the body type and properties
        if (bodyEntity.Has<CelestialBodyComponent>())
        {
            colonyEntity.Set(bodyEntity.Get<CelestialBodyComponent>());
        }

        // Add Colony component
        colonyEntity.Set(new ColonyComponent { OwnerRaceId = raceId });

        // Add Population component (0 for automated CMC)
        colonyEntity.Set(new PopulationComponent { Count = 0, GrowthAccumulator = 0.0 });

        // Add industry capacity
        colonyEntity.Set(new ColonyIndustryCapacityComponent
        {
            CivilianMiningComplexCount = cmcCount,
            TrackingStationCount = 1,
            MassDriverCount = 1
        });

        // Add tag marking this as an automated (CMC) colony
        colonyEntity.Set(default(CmcColonyTag));

        // Add metadata; a named body keeps its name.
        if (!colonyEntity.Has<MetadataComponent>())
            colonyEntity.Set(new MetadataComponent { Name = $"CMC-{colonyEntity.Id!.Id}" });

        // Add default ColonyProductionRates
        colonyEntity.Set(default(ColonyProductionRates));
    }

}
