/*
 * Each update computes occupation figures for every colony with population and political status
 * components, then stores them as an OccupationForces component on the colony. Required strength
 * scales the species' determination, militancy and xenophobia by population and by the status's
 * occupation modifier. Actual strength is the ground force on the colony's body, and their
 * difference is the police strength. Dividing police strength by resistance gives the annual
 * reduction rate, and results are buffered during the scan and written afterwards.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony.Components;
using Torlavan4X.Core.Features.Colony.Data;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Economy;

namespace Torlavan4X.Core.Features.Colony.Systems;

/// <summary>
/// Evaluates occupation forces and annual resistance drift per colony each cycle.
/// </summary>
[ModSystem(SystemGroup.Economy)]
[RunPhase(SystemRunPhase.Execute)]
[RunOrder(-95)]
public sealed class OccupationCalculationSystem : ISystem
{
    /// <summary>
    /// Reused across updates and cleared at the start of each one, so it only holds the current
    /// update's results.
    /// </summary>
    private readonly List<(EntityId colonyId, OccupationForces forces)> _pendingUpdates = new();

    public void Update(IWorld world, GameTime time)
    {
        _pendingUpdates.Clear();

        world.ForEach((EntityId colonyId,
            ref ColonyComponent colony,
            ref PopulationComponent population,
            ref PoliticalStatusComponent status) =>
        {
            var colonyEntity = world.GetEntity(colonyId);

            if (colonyEntity == null)
                return;

            var forces = OccupationForces.CreateDefault();

            // Statuses with no registry entry or a non-positive modifier still get a default
            // forces record written.
            if (!PoliticalStatusRegistry.TryGetByAuroraId(status.StatusDefId, out var statusDef) ||
                statusDef.OccupationForceMod <= 0.0)
            {
                _pendingUpdates.Add((colonyId, forces));
                return;
            }

            var species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, colonyEntity, out _);
            var determination = species.Determination;
            var militancy = species.Militancy;
            var xenophobia = species.Xenophobia;

            // With determination 50, militancy 40 and xenophobia 60 the factor is 150/300 = 0.5. A
            // population of 10 and a modifier of 2 then give a required strength of 10.
            var requiredStrength =
                (determination + militancy + xenophobia) / 300.0
                * Math.Max(0.0, population.Count)
                * statusDef.OccupationForceMod;

            var bodyEntity = PopulationGrowthRules.ResolveColonyBody(world, colonyEntity);
            // If no body resolves, the colony's own id is used to look up ground formations.
            var bodyId = bodyEntity is not null ? bodyEntity.Id.Id : colonyId.Id;

            var actualStrength =
                ForceCalculationSupport.GetGroundFormationStrength(
                    world,
                    (int)bodyId);

            forces.RequiredStrength = requiredStrength;
            forces.ActualStrength = actualStrength;
            // This is negative when the garrison falls short; with an actual strength of 14
            // against a required 10, it is 4.
            forces.PoliceStrength = actualStrength - requiredStrength;

            forces.Resistance =
                (determination + militancy + xenophobia)
                / 300.0
                * Math.Max(0.0, population.Count);

            // Continuing the example, resistance is 0.5 × 10 = 5, so the rate is 4 / 5 = 0.8. A
            // resistance of zero gives a fixed rate of 1.0.
            forces.AnnualReductionRate =
                forces.Resistance > 0.0
                    ? forces.PoliceStrength / forces.Resistance
                    : 1.0;

            _pendingUpdates.Add((colonyId, forces));
        });

        // Adding or replacing a component can move an entity to another archetype,
        // which would corrupt an active ForEach iteration.
        // Write all mutations after the enumeration loop completes.
        for (int i = 0; i < _pendingUpdates.Count; i++)
        {
            var (colonyId, forces) = _pendingUpdates[i];

            // Colonies that no longer resolve after the scan are skipped.
            var entity = world.GetEntity(colonyId);

            if (entity is not null)
                entity.Set(forces);
        }
    }
}
