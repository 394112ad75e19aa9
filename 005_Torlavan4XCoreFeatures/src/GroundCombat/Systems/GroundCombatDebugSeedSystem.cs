/*
 * Each update, hands every race entity returned by GroundCombatFeature.DrainPendingSeedRequests to
 * TrySeedGroundCombat, so a seed request is acted on in the frame after it is queued.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems
{
    [ModSystem(SystemGroup.Simulation)]
    [RunPhase(SystemRunPhase.Update)]
    [RunOrder(-75)]
    public sealed class GroundCombatDebugSeedSystem : ISystem
    {
        public void Update(IWorld world, GameTime time)
        {
            foreach (EntityId raceEntityId in GroundCombatFeature.DrainPendingSeedRequests())
            {
                // The call's star system, body and message outputs are read into locals and never
                // used here.
                GroundCombatFeature.TrySeedGroundCombat(
                    world,
                    raceEntityId,
                    out EntityId starSystemEntityId,
                    out EntityId systemBodyEntityId,
                    out string message);
            }
        }
    }
}
