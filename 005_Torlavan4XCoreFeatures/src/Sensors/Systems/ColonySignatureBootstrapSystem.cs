/*
 * Gives every colony that has no ColonySignature one calculated from its population. It runs in
 * the simulation update with RunOrder -100. It first collects the ids of colonies missing a
 * signature during the ForEach and only sets components after that walk has finished.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(-100)]
public sealed class ColonySignatureBootstrapSystem : ISystem
{
    /// <summary>
    /// Reused across updates and cleared at the start of each one.
    /// </summary>
    private readonly List<EntityId> _missingColonyIds = new();

    public void Update(IWorld world, GameTime time)
    {
        _missingColonyIds.Clear();
        world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent _) =>
        {
            var existing = world.GetEntity(colonyId);
            if (existing == null || existing.Has<ColonySignature>()) return;
            _missingColonyIds.Add(colonyId);
        });
        // Each id is re-checked before Set, and a colony without a PopulationComponent is treated
        // as population 0.
        for (var i = 0; i < _missingColonyIds.Count; i++)
        {
            var colonyRef = world.GetEntity(_missingColonyIds[i]);
            if (colonyRef == null || colonyRef.Has<ColonySignature>()) continue;
            var pop = colonyRef.Has<PopulationComponent>() ? colonyRef.Get<PopulationComponent>().Count : 0;
            colonyRef.Set(SignatureCalculationSupport.CalculateColonySignature(pop));
        }
    }
}
