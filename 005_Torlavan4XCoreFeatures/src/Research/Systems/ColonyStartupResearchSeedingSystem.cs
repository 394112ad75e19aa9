/*
 * Gives each colony entity that lacks a ColonyResearchComponent a starting one: a single free,
 * unallocated lab, with initial output taken from the colony's race research rate. Colonies are
 * gathered in one pass and the components are added in a second pass, after ForEach returns.
 * Colonies that already hold the component are skipped, so each colony is seeded only once.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Research.Systems;

/// <summary>
/// Seeds initial <see cref="ColonyResearchComponent"/> for colonies that own a
/// <see cref="ColonyComponent"/> but have not yet received one.
/// </summary>
[ModSystem(SystemGroup.Initialization)]
[RunPhase(SystemRunPhase.PreSimulation)]
public sealed class ColonyStartupResearchSeedingSystem : ISystem
{
    private const int DefaultLabCount = 1;

    public void Update(IWorld world, GameTime time)
    {
        var toSeed = new System.Collections.Generic.List<EntityId>();

        world.ForEach((EntityId id, ref ColonyComponent _) =>
        {
            var colonyEntity = world.GetEntity(id);
            if (colonyEntity == null)
            {
                return;
            }

            if (colonyEntity.Has<ColonyResearchComponent>())
            {
                return;
            }

            toSeed.Add(id);
        });

        for (var i = 0; i < toSeed.Count; i++)
        {
            var id = toSeed[i];
            // The entity is fetched again so that one removed since the scan is skipped.
            var colonyEntity = world.GetEntity(id);
            if (colonyEntity == null)
            {
                continue;
            }
            var rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
            // The output truncates toward zero: a rate of 2.5 with one lab gives 2.
            var initialResearch = (int)(DefaultLabCount * rates.ResearchRate);
            colonyEntity.Set(new ColonyResearchComponent
            {
                LabCount = DefaultLabCount,
                AvailableLabs = DefaultLabCount,
                AllocatedRP = 0,
                TotalResearchOutput = initialResearch
            });
        }
    }
}
