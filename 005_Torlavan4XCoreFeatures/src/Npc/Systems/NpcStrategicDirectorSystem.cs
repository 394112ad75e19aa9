using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Npc.Systems;

// NPC strategic directive system. Runs every 30 sim-days (a "bureaucratic
// cycle"), asks the strategic director to evaluate each NPC race, and writes
// the resulting StrategicDirectiveComponent to the race entity.
[ModSystem(SystemGroup.PreSimulation)]
[RunPhase(SystemRunPhase.Evaluate)]
[RunInterval(30 * 24 * 60 * 60)]
public sealed class NpcStrategicDirectorSystem : ISystem
{
    // The system resolves its director through INpcBrainRegistry at every
    // Update. When a brain plugin overrides INpcStrategicDirector, its
    // Evaluate method replaces DefaultNpcStrategicDirector's body.
    // Customising the directive does not require touching this file.
    private readonly INpcBrainRegistry? _registry;
    /// <summary>
    /// Used when no registry is given or the registry supplies no director.
    /// </summary>
    private readonly INpcStrategicDirector _defaultDirector = new DefaultNpcStrategicDirector();

    public NpcStrategicDirectorSystem() { }

    public NpcStrategicDirectorSystem(INpcBrainRegistry registry)
    {
        _registry = registry;
    }

    public void Update(IWorld world, GameTime time)
    {
        // The director is resolved once per Update, so a brain plugin registered later takes
        // effect on the next cycle.
        var director = _registry?.Get<INpcStrategicDirector>() ?? _defaultDirector;
        world.ForEach<NpcDesignPhilosophyComponent>((raceId, ref _) =>
        {
            var raceEntity = world.GetEntity(raceId);
            if (raceEntity == null)
                return;

            // Every race with a design philosophy is given a directive each cycle; the result
            // replaces any earlier StrategicDirectiveComponent on the race entity, which
            // construction reads to decide whether to defer military builds.
            var directive = director.Evaluate(raceId, world, time);
            raceEntity.Set(directive);
        });
    }
}
