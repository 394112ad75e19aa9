/*
 * For every entity with a ColonyComponent, this computes a colony cost and stores it, with the
 * resolved species id, in a ColonyCostComponent on that entity. The cost comes from the colony
 * body's environment, the species resolved for the colony and that species' colonization skill,
 * plus a radiation addition. Results are collected during the ForEach and written only after it
 * finishes, so no component is set while the world is being iterated.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Economy.Systems;

[ModSystem(SystemGroup.Core)]
[RunPhase(SystemRunPhase.PreSimulation)]
[RunOrder(-260)]
public sealed class ColonyCostSystem : ISystem
{
    /// <summary>
    /// A reused buffer that is cleared at the start of each Update. It holds the computed
    /// components until iteration ends.
    /// </summary>
    private readonly List<(EntityId id, ColonyCostComponent cost)> _pendingUpdates = new();

    public void Update(IWorld world, GameTime time)
    {
        _pendingUpdates.Clear();

        world.ForEach((EntityId colonyId, ref ColonyComponent colony) =>
        {
            var bodyRef = world.GetEntity(colonyId);
            if (bodyRef is null) return;

            var bodyEntity = PopulationGrowthRules.ResolveColonyBody(world, bodyRef);
            var species = PopulationGrowthRules.ResolveSpeciesOrDefault(
                world,
                bodyRef,
                out var speciesId);
            var colonizationSkill = PopulationGrowthRules.ResolveColonizationSkill(world, speciesId);

            // The cost stays 0 when the body can't be resolved or has no environment component, so
            // such colonies still receive a component with cost 0.
            double colonyCost = 0;
            if (bodyEntity is not null && bodyEntity.Has<BodyEnvironmentComponent>())
            {
                var bodyEnv = bodyEntity.Get<BodyEnvironmentComponent>();
                colonyCost = PopulationGrowthRules.ComputeColonyCost(world, bodyEntity, bodyEnv, species, colonizationSkill);
                colonyCost += PopulationGrowthRules.ComputeRadiationColonyCostAddition(bodyEnv.RadiationLevel);
            }

            // An existing component is reused, so any of its fields other than species id and cost
            // keep their values.
            var costComp = bodyRef.Has<ColonyCostComponent>()
                ? bodyRef.Get<ColonyCostComponent>()
                : new ColonyCostComponent();

            costComp.OwnerSpeciesId = speciesId;
            costComp.ColonyCost = colonyCost;
            _pendingUpdates.Add((colonyId, costComp));
        });

        // An entity whose lookup returns null at write time is skipped by the null-conditional
        // call.
        for (var i = 0; i < _pendingUpdates.Count; i++)
        {
            var (id, cost) = _pendingUpdates[i];
            world.GetEntity(id)?.Set(cost);
        }
    }
}
