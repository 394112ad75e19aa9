/*
 * Seeds a world for a combat test by creating two bare entities, a player and a fleet, then logs
 * both ids at debug level.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Scenarios;

public class CombatTestScenario : IScenario
{
    public void Run(IScenarioContext context)
    {
        var world = context.World;
        context.Logger.Debug("Scenario", "CombatTestScenario: seeding world with combat entities");

        var player = world.CreateEntity();

        // Player fleet
        var fleet = world.CreateEntity();

        context.Logger.Debug("Scenario", $"CombatTestScenario: created entities player={player.Id} fleet={fleet.Id}");
    }
}
