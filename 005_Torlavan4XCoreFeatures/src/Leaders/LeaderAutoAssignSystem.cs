using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Once a day, fills open posts automatically: ship commands for every race that has automatic
/// commander assignment on, and governorships of the colonies whose preferences ask for it.
/// Leaders already in a post keep it.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunInterval(86_400.0)]
public sealed class LeaderAutoAssignSystem : ISystem
{
    private readonly List<(long RaceId, bool AutoAssignCommanders)> _races = new();

    public void Update(IWorld world, GameTime time)
    {
        _races.Clear();
        world.ForEach<RaceComponent>((EntityId raceId, ref RaceComponent _) =>
        {
            IEntityRef? race = world.GetEntity(raceId);
            bool autoAssignCommanders = race is not null
                && race.Has<RaceAutoAssignComponent>()
                && race.Get<RaceAutoAssignComponent>().AutoAssignCommanders;
            _races.Add((raceId.Id, autoAssignCommanders));
        });

        // Assignments change leader and post components, so they run after the race walk.
        foreach (var (raceId, autoAssignCommanders) in _races)
        {
            if (autoAssignCommanders)
            {
                LeaderAssignmentSystem.RunAutomatedNavalAssignment(world, raceId);
            }

            LeaderAssignmentSystem.RunAutomatedGovernorAssignment(world, raceId, reassignAll: false);
        }
    }
}
