using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Components;  // For RaceComponent

namespace Torlavan4X.Core.Features.Academy.Systems;

/// <summary>
/// System that initializes Academy-related components on races (crew pool)
/// </summary>
[ModSystem(SystemGroup.PreSimFlow)]
public sealed class AcademyInitializationSystem : ISystem
{
    /// <summary>
    /// Ids are collected first and components added after the loop, so the component set isn't
    /// changed during ForEach. The Has check is repeated in case the race was changed in between.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        // Add CrewPoolComponent to races that don't have one
        var racesNeedingCrewPool = new List<EntityId>();
        
        world.ForEach((EntityId id, ref RaceComponent _) =>
        {
            var e = world.GetEntity(id);
            if (e is null)
            {
                return;
            }
            // CrewPoolComponent (races): check if exists
            if (!e.Has<CrewPoolComponent>())
            {
                racesNeedingCrewPool.Add(id);
            }
        });

        // Add missing components
        for (int i = 0; i < racesNeedingCrewPool.Count; i++)
        {
            var raceRef = world.GetEntity(racesNeedingCrewPool[i]);
            if (raceRef != null && !raceRef.Has<CrewPoolComponent>())
            {
                raceRef.Set(new CrewPoolComponent());
            }
        }
    }
}
