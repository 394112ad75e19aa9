using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features.Ruins.Data;

namespace Torlavan4X.Core.Features.Scenarios;

/// <summary>
/// Places the ruins of vanished civilisations on the bodies of procedurally generated scenarios.
/// </summary>
internal static class RuinGenerationRules
{
    /// <summary>
    /// For a procedural scenario, each planet, dwarf planet or moon that has an atmosphere and no
    /// ruin yet gets one with the scenario's NewRuinCreationChance (percent). The ruin type is rolled
    /// on d100 against the types' cumulative MaxChance thresholds, and its abandoned factories are
    /// FactoriesBase plus up to FactoriesRandom. A non-zero scenario seed makes the result
    /// repeatable. Static scenarios get no procedural ruins. Returns how many ruins were placed.
    /// </summary>
    internal static int SeedProceduralRuins(
        IScenarioContext context,
        Dictionary<string, IEntityRef> references,
        ScenarioGenerationSettings? generation)
    {
        if (generation is null || generation.Mode != ScenarioGenerationMode.Procedural || generation.NewRuinCreationChance <= 0)
            return 0;

        var ruinTypes = RuinTypeRegistry.GetAll().OrderBy(t => t.MaxChance).ToList();
        if (ruinTypes.Count == 0)
            return 0;

        var random = generation.Seed != 0 ? new Random(unchecked((int)(generation.Seed ^ (generation.Seed >> 32)))) : Random.Shared;
        var placed = 0;
        foreach (var body in references.Values.Distinct())
        {
            if (!CanHoldRuin(body) || random.Next(100) >= generation.NewRuinCreationChance)
                continue;

            var roll = random.Next(1, 101);
            var type = ruinTypes.FirstOrDefault(t => roll <= t.MaxChance) ?? ruinTypes[^1];
            var factories = type.FactoriesBase + (type.FactoriesRandom > 0 ? random.Next(type.FactoriesRandom) : 0);
            body.Set(new RuinComponent
            {
                RuinTypeId = type.Id,
                RuinRaceEntityId = EntityId.Invalid,
                AbandonedFactories = factories
            });
            placed++;
        }

        if (placed > 0)
            context.Logger.Info("Scenarios", $"Placed {placed} procedural ruins.");
        return placed;
    }

    private static bool CanHoldRuin(IEntityRef body)
    {
        if (!body.Has<CelestialBodyComponent>() || body.Has<RuinComponent>() || !body.Has<BodyEnvironmentComponent>())
            return false;

        var type = body.Get<CelestialBodyComponent>().Type;
        return type is CelestialType.Planet or CelestialType.DwarfPlanet or CelestialType.Moon
               && body.Get<BodyEnvironmentComponent>().AtmosphericPressure > 0;
    }
}
