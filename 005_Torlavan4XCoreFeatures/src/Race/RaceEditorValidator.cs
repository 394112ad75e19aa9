/*
 * Checks a RaceEditorState and returns every problem as a readable message, running all checks
 * instead of stopping at the first; an empty list means the state passed. Range bounds are
 * inclusive. The messages are built from the bounds passed in, so changing a limit changes its
 * text too.
 */
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Race;

public static class RaceEditorValidator
{
    public static List<string> Validate(RaceEditorState state)
    {
        var errors = new List<string>();

        // IsNullOrWhiteSpace rejects null, empty and blank names alike.
        if (string.IsNullOrWhiteSpace(state.RaceName))
            errors.Add("Race Title is required.");

        if (string.IsNullOrWhiteSpace(state.ShortName))
            errors.Add("Race Short Name is required.");

        if (string.IsNullOrWhiteSpace(state.SpeciesName))
            errors.Add("Species Name is required.");

        if (string.IsNullOrWhiteSpace(state.HomeworldName))
            errors.Add("Homeworld Name is required.");

        if (state.PopulationMillions <= 0.0)
            errors.Add("Population must be greater than 0.");

        // Both ends are allowed: Gravity 5.0 passes and 5.01 fails. Translation is the one
        // personality value with a negative range, so its default of -12 passes.
        ValidateRange(state.Gravity, 0.0, 5.0, "Ideal Gravity", errors);
        ValidateRange(state.GravityTolerance, 0.0, 5.0, "Max Gravity Deviation", errors);
        ValidateRange(state.TemperatureCelsius, -200.0, 200.0, "Ideal Temperature", errors);
        ValidateRange(state.TemperatureToleranceCelsius, 0.0, 200.0, "Max Temperature Deviation", errors);
        ValidateRange(state.Oxygen, 0.0, 1.0, "Ideal Oxygen", errors);
        ValidateRange(state.OxygenTolerance, 0.0, 1.0, "Max Oxygen Deviation", errors);
        ValidateRange(state.MaxPressure, 0.0, 100.0, "Max Atmospheric Pressure", errors);

        // Zero fails here, unlike the ranges above, where 0.0 is a valid lower bound.
        ValidatePositive(state.DensityModifier, "Population Density Modifier", errors);
        ValidatePositive(state.GrowthModifier, "Population Growth Modifier", errors);
        ValidatePositive(state.ResearchModifier, "Research Rate Modifier", errors);
        ValidatePositive(state.ProductionModifier, "Factory Production Modifier", errors);

        ValidateRange(state.Determination, 1.0, 100.0, "Determination", errors);
        ValidateRange(state.Diplomacy, 1.0, 100.0, "Diplomacy", errors);
        ValidateRange(state.Expansionism, 1.0, 100.0, "Expansionism", errors);
        ValidateRange(state.Militancy, 1.0, 100.0, "Militancy", errors);
        ValidateRange(state.Trade, 1.0, 100.0, "Trade", errors);
        ValidateRange(state.Translation, -25.0, 25.0, "Translation", errors);
        ValidateRange(state.Xenophobia, 1.0, 100.0, "Xenophobia", errors);
        ValidatePositive(state.OfficerGraduationAge, "Officer Graduation Age", errors);

        // Zero is accepted for these, which is what SetConventional(true) writes into them.
        if (state.TechPoints < 0.0)
            errors.Add("Starting Tech Points cannot be negative.");

        if (state.ShipBuildPoints < 0.0)
            errors.Add("Starting Ship Build Points cannot be negative.");

        if (state.FuelStockpile < 0.0)
            errors.Add("Fuel Stockpile cannot be negative.");

        if (state.MspStockpile < 0.0)
            errors.Add("MSP Stockpile cannot be negative.");

        return errors;
    }

    /// <summary>
    /// NaN compares false on both sides, so it adds no message here or in ValidatePositive.
    /// </summary>
    private static void ValidateRange(double value, double min, double max, string field, List<string> errors)
    {
        if (value < min || value > max)
            errors.Add($"{field} must be between {min} and {max}.");
    }

    private static void ValidatePositive(double value, string field, List<string> errors)
    {
        if (value <= 0.0)
            errors.Add($"{field} must be greater than 0.");
    }
}
