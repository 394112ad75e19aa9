/*
 * For each entity with a PopulationComponent, this writes an InfrastructureComponent holding the
 * current infrastructure count and the amount needed. The count comes from industry capacity. The
 * needed amount comes from population, colony cost, species density and whether the body requires
 * cold infrastructure. Updates are gathered in a list and applied after iteration ends.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Economy.Systems;

[ModSystem(SystemGroup.Core)]
public sealed class InfrastructureStatusSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        var updates = new List<(EntityId id, InfrastructureComponent infra)>();

        world.ForEach((EntityId entityId, ref PopulationComponent population) =>
        {
            var colony = world.GetEntity(entityId);
            if (colony is null) return;

            // The growth accumulator is counted, so fractional growth also raises the need.
            var popTotal = population.Count + population.GrowthAccumulator;
            var currentInfrastructure = colony.Has<ColonyIndustryCapacityComponent>()
                ? colony.Get<ColonyIndustryCapacityComponent>().InfrastructureCount
                : 0;
            // A negative count is clamped to 0, and a missing capacity component also gives 0.
            currentInfrastructure = System.Math.Max(0, currentInfrastructure);
            var infrastructureNeeded = 0d;

            // The need stays 0 for empty colonies, for colonies without a ColonyCostComponent and
            // for a cost of 0 or less.
            if (popTotal > 0 && colony.Has<ColonyCostComponent>())
            {
                var colonyCost = colony.Get<ColonyCostComponent>();
                if (colonyCost.ColonyCost > 0)
                {
                    var species = PopulationGrowthRules.ResolveSpeciesOrDefault(
                        world,
                        colony,
                        out _);
                    var bodyEntity = PopulationGrowthRules.ResolveColonyBody(world, colony);
                    var requiresCold = bodyEntity is not null
                                       && bodyEntity.Has<BodyEnvironmentComponent>()
                                       && PopulationGrowthRules.RequiresColdInfrastructure(
                                           in bodyEntity.Get<BodyEnvironmentComponent>(),
                                           in species);

                    infrastructureNeeded = PopulationGrowthRules.ComputeInfrastructureNeeded(
                        popTotal,
                        colonyCost.ColonyCost,
                        species.DensityModifier,
                        requiresCold);
                    
                    // Truncates toward zero while keeping a double: 12.9 becomes 12.
                    infrastructureNeeded = (int)infrastructureNeeded;
                }
            }

            updates.Add((entityId, new InfrastructureComponent
            {
                Current = currentInfrastructure,
                Needed = infrastructureNeeded
            }));
        });
        
        foreach (var (id, infra) in updates)
        {
            world.GetEntity(id)?.Set(infra);
        }
    }
}
