using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Government;
using Torlavan4X.Core.Features.Government.Data;

namespace Torlavan4X.Core.Scenarios;

public static class NprSpeciesFactory
{
    public static SpeciesComponent CreateNprSpecies(Random random, double hostilityModifier)
    {
        // The registry is initialized before the government type is selected from it.
        GovernmentTypeRegistry.Initialize();

        // Generate random behavioral traits using NPR random traits logic
        var traits = NprTraitRandomizer.RandomizeBehavioralTraits(random);

        // Generate random species modifiers using NPR random modifiers logic
        var speciesModifiers = NprTraitRandomizer.RandomizeSpeciesModifiers(random);

        // Select random government type and apply its modifiers to traits
        var govType = GovernmentTypeSelection.SelectRandomGovernmentType(random);
        ApplyGovTypeTraitModifiers(ref traits, govType);

        // Apply hostility modifier
        ApplyHostilityModifier(ref traits, hostilityModifier);

        // Ensure traits are within valid range [1, 100]
        ClampTraits(ref traits);

        // Create the species component
        var species = SpeciesComponent.CreateDefault();
        // This matches OxygenGasId in NprHomeworldTerraformer.
        species.BreathableGasId = 10; // Oxygen

        // Apply behavioral traits
        species.Determination = traits.Determination;
        species.Diplomacy = traits.Diplomacy;
        species.Expansionism = traits.Expansionism;
        species.Militancy = traits.Militancy;
        species.Trade = traits.Trade;
        species.Xenophobia = traits.Xenophobia;

        // Apply species modifiers
        species.GrowthModifier = speciesModifiers.GrowthModifier;
        species.DensityModifier = speciesModifiers.DensityModifier;
        species.ResearchRateModifier = speciesModifiers.ResearchRateModifier;
        species.ProductionRateModifier = speciesModifiers.ProductionRateModifier;

        return species;
    }

    public static int SelectNprGovTypeId(Random random)
    {
        GovernmentTypeRegistry.Initialize();
        return GovernmentTypeSelection.SelectRandomGovernmentType(random).Id;
    }

    private static void ApplyGovTypeTraitModifiers(ref NprBehavioralTraits traits, GovernmentTypeDefinition govType)
    {
        // Apply government type modifiers to behavioral traits
        traits.Xenophobia += govType.XenophobiaMod;
        traits.Diplomacy += govType.DiplomacyMod;
        traits.Militancy += govType.MilitancyMod;
        traits.Expansionism += govType.ExpansionismMod;
        traits.Determination += govType.DeterminationMod;
        traits.Trade += govType.TradeMod;
    }

    private static void ApplyHostilityModifier(ref NprBehavioralTraits traits, double hostilityModifier)
    {
        // Higher hostility raises xenophobia and militancy and lowers trade and diplomacy
        traits.Xenophobia += (int)hostilityModifier;
        traits.Militancy += (int)hostilityModifier;
        traits.Trade -= (int)hostilityModifier;
        // The int cast truncates toward zero, for example 2.9 becomes 2.
        traits.Diplomacy -= (int)hostilityModifier;
    }

    private static void ClampTraits(ref NprBehavioralTraits traits)
    {
        traits.Determination = Math.Clamp(traits.Determination, 1, 100);
        traits.Diplomacy = Math.Clamp(traits.Diplomacy, 1, 100);
        traits.Expansionism = Math.Clamp(traits.Expansionism, 1, 100);
        traits.Militancy = Math.Clamp(traits.Militancy, 1, 100);
        traits.Trade = Math.Clamp(traits.Trade, 1, 100);
        traits.Xenophobia = Math.Clamp(traits.Xenophobia, 1, 100);
    }
}
