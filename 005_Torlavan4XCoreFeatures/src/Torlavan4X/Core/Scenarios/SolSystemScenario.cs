/*
 * Runs a scenario by id through ScenarioLoader and, when the E2E_MINERAL_DEPLETION_SEED variable
 * is "1", adds an entity holding a mineral depletion seed for Earth. The seed needs the duranium
 * and neutronium handles from the registry and Earth's id, found by scanning planets by name; if
 * any is missing, only a warning is logged.
 */
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Scenarios;
using Torlavan.Api;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Scenarios;

public sealed class SolSystemScenario : IScenario
{
    private const string MineralDepletionSeedEnvVar = "E2E_MINERAL_DEPLETION_SEED";
    private readonly string _scenarioId;

    public SolSystemScenario() : this("p4x.sol_system")
    {
    }

    public SolSystemScenario(string scenarioId)
    {
        _scenarioId = scenarioId;
    }

    public void Run(IScenarioContext context)
    {
        ScenarioLoader.Run(context, _scenarioId);

        // This step runs after loading and reads resources and bodies from the world as loading
        // left it; duranium is the warning mineral at ratio 0.04 and neutronium the danger
        // mineral.
        if (string.Equals(Environment.GetEnvironmentVariable(MineralDepletionSeedEnvVar), "1", StringComparison.OrdinalIgnoreCase))
        {
            var resources = context.Registry.Get<GameResource>();
            var duraniumHandle = resources.GetIndex("p4x.duranium");
            var neutroniumHandle = resources.GetIndex("p4x.neutronium");
            var earthBodyId = FindBodyByName(context.World, "Earth");

            if (duraniumHandle >= 0 && neutroniumHandle >= 0 && earthBodyId != EntityId.Invalid)
            {
                var seed = context.World.CreateEntity();
                seed.Set(new E2EMineralDepletionSeedComponent
                {
                    BodyId = earthBodyId,
                    WarningMineralHandle = duraniumHandle,
                    WarningRatio = 0.04,
                    DangerMineralHandle = neutroniumHandle
                });
                context.Logger.Info("E2E", $"Seeded mineral depletion for Earth (bodyId={earthBodyId.Id})");
            }
            else
            {
                context.Logger.Warn("E2E", $"{MineralDepletionSeedEnvVar}=1 but seeding preconditions failed (earthId={earthBodyId.Id}, duranium={duraniumHandle}, neutronium={neutroniumHandle}).");
            }
        }
    }

    /// <summary>
    /// Returns the first planet whose metadata name matches exactly, case-sensitive, or Invalid for
    /// a blank name or no match; ForEach cannot stop early, so later visits return at once once
    /// found is set.
    /// </summary>
    private static EntityId FindBodyByName(IWorld world, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return EntityId.Invalid;

        var found = EntityId.Invalid;
        world.ForEach<CelestialBodyComponent, MetadataComponent>((id, ref body, ref meta) =>
        {
            if (found != EntityId.Invalid)
                return;
            if (body.Type != CelestialType.Planet)
                return;
            if (!string.Equals(meta.Name.ToString(), name, StringComparison.Ordinal))
                return;
            // The returned id is the id passed in.
            found = id;
        });
        return found;
    }
}
