/*
 * Each end-of-loop update sorts every entity with colony and population components into a band by
 * total population and keeps its ColonistDestination in line with that band. It creates the
 * component when it is absent and leaves values under manual override alone. It also gives each
 * such colony a ColonizationPressure of zero if it has none, and never touches existing pressure.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;

namespace Torlavan4X.Core.Features.CivilianShipping.Systems;

/// <summary>
/// End-loop reconciliation for colonist destination state.
/// Sources are colonies below 25M population. Destinations are 25M-100M.
/// Above 100M is receptive but not actively requesting additional colonist supply.
/// </summary>
[ModSystem(SystemGroup.EndLoop)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(40)]
public sealed class CivilianColonyRoutingStateSystem : ISystem
{
    /// <summary>
    /// Thresholds are in millions: below the lower one means Source, and up to and including the
    /// upper one means Both.
    /// </summary>
    private const double SourceThresholdMillions = 25.0;
    private const double DestinationThresholdMillions = 100.0;

    public void Update(IWorld world, GameTime time)
    {
        world.ForEach<ColonyComponent, PopulationComponent>((colonyId, ref _, ref population) =>
        {
            var colony = world.GetEntity(colonyId);
            if (colony == null)
                return;

            var desired = ResolveDestinationType(population);

            if (colony.Has<ColonistDestination>())
            {
                ref var dest = ref colony.Get<ColonistDestination>();
                // A manual override freezes the stored value; otherwise it is written only when it
                // differs from the population-derived type.
                if (!dest.ManualOverride && dest.Value != desired)
                    dest.Value = desired;
            }
            else
            {
                colony.Set<ColonistDestination>(new ColonistDestination
                {
                    Value = desired,
                    ManualOverride = false,
                });
            }

            if (!colony.Has<ColonizationPressure>())
            {
                colony.Set<ColonizationPressure>(new ColonizationPressure
                {
                    PressureValue = 0.0,
                });
            }
        });
    }

    private static ColonistDestinationType ResolveDestinationType(in PopulationComponent population)
    {
        // Population is converted to millions before comparing: 24,000,000 gives 24.0 and Source,
        // exactly 100,000,000 gives 100.0 and Both, and 150,000,000 gives Destination.
        var totalPopulationMillions = PopulationStatus.GetTotalPopulation(population) / 1_000_000.0;
        if (totalPopulationMillions < SourceThresholdMillions)
            return ColonistDestinationType.Source;

        if (totalPopulationMillions <= DestinationThresholdMillions)
            return ColonistDestinationType.Both;

        return ColonistDestinationType.Destination;
    }
}
