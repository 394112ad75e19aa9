using Torlavan.Api;
using Torlavan4X.Core.Features.ActiveRace;

namespace Torlavan4X.Core.Features.SpaceMasterSpawn;

/// <summary>
/// Frame-scheduler system that resolves queued NPR spawns. It runs every frame, in the input
/// phase, so a spawn queued while the game is paused still happens.
/// </summary>
[RunPhase(SystemRunPhase.InputSystems)]
public sealed class NprSpawnSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // Only a spawn pass that produced at least one result marks the active-race HUD dirty, so
        // idle frames cause no resyncs.
        if (NprSpawner.ProcessPendingSpawns(world).Count > 0)
        {
            HudActiveRaceSyncSystem.MarkAllDirty();
        }
    }
}
