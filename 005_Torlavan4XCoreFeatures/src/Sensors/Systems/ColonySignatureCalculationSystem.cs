/*
 * Recalculates each colony's signature from its current population on every simulation update. It
 * writes only when SignatureCalculationSupport.AreEqual reports a difference. Colonies lacking a
 * ColonySignature are not visited here, since the ForEach needs both components.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(-80)]
public sealed class ColonySignatureCalculationSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        world.ForEach<ColonyComponent, ColonySignature>((EntityId colonyId, ref ColonyComponent _, ref ColonySignature signature) =>
        {
            var colonyRef = world.GetEntity(colonyId);
            // A missing entity or PopulationComponent counts as population 0, giving the same
            // result as the bootstrap system.
            var population = colonyRef != null && colonyRef.Has<PopulationComponent>()
                ? colonyRef.Get<PopulationComponent>().Count
                : 0;
            var updated = SignatureCalculationSupport.CalculateColonySignature(population);
            // The assignment goes through the ref parameter, which is how the new value is stored.
            if (!SignatureCalculationSupport.AreEqual(signature, updated))
                signature = updated;
        });
    }
}
