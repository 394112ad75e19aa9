/*
 * On each simulation update, recomputes unrest for every colony that has population and unrest
 * components. Each active cause adds points at a yearly rate scaled by the years elapsed:
 * radiation, overcrowding, occupation shortfall and, for large non-capital colonies that are not
 * NPR, protection shortfall. With no active cause, points decay by species determination, and
 * police can remove more either way. Results are clamped to 0–99 and turned into UnrestModifier,
 * and are collected during the ForEach and written back afterwards so components are not replaced
 * while the query runs.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Colony.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Empire)]
[RunOrder(-90)]
public sealed class UnrestAccumulationSystem : ISystem
{
    /// <summary>
    /// The rates below are points per 365-day year and DeltaTime is taken as seconds, so one day of
    /// elapsed time applies 1/365 of each rate.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 24.0 * 60.0 * 60.0;
    private const double RadiationUnrestPerYear = 100.0;
    private const double OvercrowdingUnrestPerYear = 50.0;
    private const double OccupationDeficitUnrestPerYear = 100.0;
    private const double ProtectionDeficitUnrestPerYear = 25.0;
    private const double NaturalDecayPerYear = 20.0;
    private const double PoliceReductionPerYear = 100.0;
    private const double ProtectionPopulationThreshold = 10_000_000.0;

    /// <summary>
    /// Reused across updates to avoid allocation; cleared at the start of each update that runs.
    /// </summary>
    private readonly List<(EntityId ColonyId, ColonyUnrestComponent Unrest)> _pendingUpdates = [];

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative time step leaves all unrest unchanged.
        if (time.DeltaTime <= 0.0)
        {
            return;
        }

        double yearsElapsed = time.DeltaTime / SecondsPerYear;
        if (yearsElapsed <= 0.0)
        {
            return;
        }

        _pendingUpdates.Clear();

        world.ForEach((EntityId colonyId, ref ColonyComponent colony, ref PopulationComponent population, ref ColonyUnrestComponent unrest) =>
        {
            IEntityRef? colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity is null)
            {
                return;
            }

            // Works on a copy so the ref parameter is not changed in place; the copy goes into the
            // pending list.
            ColonyUnrestComponent updatedUnrest = unrest;
            IEntityRef? colonyBody = PopulationGrowthRules.ResolveColonyBody(world, colonyEntity);
            SpeciesComponent species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, colonyEntity, out _);
            // Negative totals count as zero population.
            double totalPopulation = Math.Max(0.0, PopulationStatus.GetTotalPopulation(population));
            // Capacity comes from the cached ColonyCostComponent; without one it is 0, which
            // disables the overcrowding cause.
            double cachedCapacity = colonyEntity.Has<ColonyCostComponent>()
                ? Math.Max(0.0, colonyEntity.Get<ColonyCostComponent>().PopulationCapacity)
                : 0.0;
            bool hasUnrestCause = false;

            double radiationLevel = colonyBody is not null && colonyBody.Has<BodyEnvironmentComponent>()
                ? Math.Max(0.0, colonyBody.Get<BodyEnvironmentComponent>().RadiationLevel)
                : 0.0;
            if (radiationLevel > 0.0)
            {
                // Scales linearly with radiation per 1,000: a level of 500 over half a year adds
                // 100 × 0.5 × 0.5 = 25 points.
                updatedUnrest.UnrestPoints += RadiationUnrestPerYear * (radiationLevel / 1_000.0) * yearsElapsed;
                hasUnrestCause = true;
            }

            if (cachedCapacity > 0.0 && totalPopulation > cachedCapacity)
            {
                // Grows with the excess as a share of capacity: 12 million people with room for 10
                // million over one year adds 50 × 0.2 = 10 points.
                updatedUnrest.UnrestPoints += OvercrowdingUnrestPerYear * ((totalPopulation - cachedCapacity) / cachedCapacity) * yearsElapsed;
                hasUnrestCause = true;
            }

            if (colonyEntity.Has<OccupationForces>())
            {
                OccupationForces occupationForces = colonyEntity.Get<OccupationForces>();
                if (occupationForces.RequiredStrength > 0.0 && occupationForces.ActualStrength < occupationForces.RequiredStrength)
                {
                    // The shortage is the missing share of required strength: 30 of 100 gives 0.7,
                    // or 70 points per year.
                    double shortageRatio = 1.0 - ClampRatio(occupationForces.ActualStrength, occupationForces.RequiredStrength);
                    updatedUnrest.UnrestPoints += OccupationDeficitUnrestPerYear * shortageRatio * yearsElapsed;
                    hasUnrestCause = true;
                }
            }

            // A colony counts as NPR when its race entity has a RaceComponent with no owning
            // player; a missing race entity or component counts as not NPR.
            bool colonyIsNpr = IsNpr(world, colony.OwnerRaceId);
            // Protection shortfall applies only above 10 million people, outside the capital, to
            // colonies that are not NPR and have a ProtectionForces component.
            if (totalPopulation > ProtectionPopulationThreshold
                && !colony.IsCapital
                && !colonyIsNpr
                && colonyEntity.Has<ProtectionForces>())
            {
                ProtectionForces protectionForces = colonyEntity.Get<ProtectionForces>();
                if (protectionForces.RequiredStrength > 0.0 && protectionForces.ActualStrength < protectionForces.RequiredStrength)
                {
                    double shortageRatio = 1.0 - ClampRatio(protectionForces.ActualStrength, protectionForces.RequiredStrength);
                    // Same shortage ratio as occupation at a quarter of the rate: 50 of 100 gives
                    // 0.5 × 25 = 12.5 points per year.
                    updatedUnrest.UnrestPoints += ProtectionDeficitUnrestPerYear * shortageRatio * yearsElapsed;
                    hasUnrestCause = true;
                }
            }

            // Decay happens only when no cause added points this step, and higher species
            // Determination slows it: at 40 the rate is 20 × 0.6 = 12 points per year, and at 100
            // it stops.
            if (!hasUnrestCause && updatedUnrest.UnrestPoints > 0.0)
            {
                updatedUnrest.UnrestPoints -= NaturalDecayPerYear * (1.0 - (species.Determination / 100.0)) * yearsElapsed;
            }

            // Police reduction applies whether or not a cause was active, needs both police
            // strength and a positive rate, and stacks with decay.
            if (updatedUnrest.UnrestPoints > 0.0
                && colonyEntity.Has<OccupationForces>())
            {
                OccupationForces occupationForces = colonyEntity.Get<OccupationForces>();
                if (occupationForces.PoliceStrength > 0.0 && occupationForces.AnnualReductionRate > 0.0)
                {
                    updatedUnrest.UnrestPoints -= PoliceReductionPerYear * occupationForces.AnnualReductionRate * yearsElapsed;
                }
            }

            // The cap of 99 keeps UnrestModifier at or above 0.01; at 30 points the modifier is
            // 0.7.
            updatedUnrest.UnrestPoints = Math.Clamp(updatedUnrest.UnrestPoints, 0.0, 99.0);
            updatedUnrest.UnrestModifier = 1.0 - (updatedUnrest.UnrestPoints / 100.0);
            _pendingUpdates.Add((colonyId, updatedUnrest));
        });

        // Results are written after the query finishes, and only to colonies whose entity still
        // exists.
        for (int i = 0; i < _pendingUpdates.Count; i++)
        {
            (EntityId colonyId, ColonyUnrestComponent unrest) = _pendingUpdates[i];
            IEntityRef? colonyEntity = world.GetEntity(colonyId);
            colonyEntity?.Set(unrest);
        }
    }

    /// <summary>
    /// Returns actual over required bounded to 0–1; a non-positive requirement counts as fully met.
    /// </summary>
    private static double ClampRatio(double actual, double required)
    {
        if (required <= 0.0)
        {
            return 1.0;
        }

        return Math.Clamp(actual / required, 0.0, 1.0);
    }

    private static bool IsNpr(IWorld world, EntityId raceId)
    {
        IEntityRef? raceEntity = world.GetEntity(raceId);
        return raceEntity is not null
            && raceEntity.Has<RaceComponent>()
            && raceEntity.Get<RaceComponent>().OwnerPlayerId == EntityId.Invalid;
    }
}
