/*
 * Picks one atmosphere change that brings a body's gases and climate toward a species' tolerances.
 * Frozen gases are skipped. One pass over the gases totals the breathable pressure and finds the
 * weakest dangerous gas and the weakest greenhouse gas. Fixed-priority checks then return the
 * first change that applies, or TerraformSelection.None.
 */
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.Rules;

namespace Torlavan4X.Core.Features.Terraforming.Systems;

internal static class AutoTerraformSystem
{
    public static TerraformSelection SelectNextTarget(
        IReadOnlyList<GasEntry> gases,
        in SpeciesComponent species,
        in BodyEnvironmentComponent environment)
    {
        double totalPressure = AtmosphereRules.ComputeTotalPressure(gases);
        double breathablePressure = 0.0;
        // Gas id 0 means that no candidate was found. The candidate pressures start at
        // double.MaxValue, so the first qualifying gas always wins.
        int dangerousGasId = 0;
        double dangerousPressure = double.MaxValue;
        int greenhouseGasId = 0;
        double greenhousePressure = double.MaxValue;

        for (int i = 0; i < gases.Count; i++)
        {
            GasEntry gas = gases[i];
            if (gas.FrozenOut)
            {
                continue;
            }

            if (gas.GasId == species.BreathableGasId)
            {
                breathablePressure += gas.PartialPressureAtm;
            }

            GasType gasType = GasCatalog.GetById(gas.GasId);
            // Among greenhouse gases, the one with the lowest partial pressure is kept. The strict
            // comparison keeps the earlier entry when two are tied.
            if (gasType.IsGreenhouse && gas.PartialPressureAtm < greenhousePressure)
            {
                greenhouseGasId = gas.GasId;
                greenhousePressure = gas.PartialPressureAtm;
            }

            // The breathable gas is never flagged as dangerous. The positive total guards the
            // division below.
            if (gas.GasId != species.BreathableGasId
                && gasType.DangerousLevel > 0
                && totalPressure > 0.0)
            {
                // The concentration is measured in parts per million of the total. For example,
                // 0.001 atm out of 1.0 atm is 1,000 ppm, which is flagged when that reaches the
                // gas's ToxicThreshold.
                double partsPerMillion = gas.PartialPressureAtm / totalPressure * 1_000_000.0;
                if (partsPerMillion >= gasType.ToxicThreshold && gas.PartialPressureAtm < dangerousPressure)
                {
                    dangerousGasId = gas.GasId;
                    dangerousPressure = gas.PartialPressureAtm;
                }
            }
        }

        // Removing a dangerous gas comes before every other check, and it has no target level.
        if (dangerousGasId > 0)
        {
            return new TerraformSelection(dangerousGasId, TerraformMode.Remove, 0.0);
        }

        // Only the breathable adjustments carry a target level: MinOxygen when adding, MaxOxygen
        // when removing.
        if (breathablePressure < species.MinOxygen)
        {
            return new TerraformSelection(species.BreathableGasId, TerraformMode.Add, species.MinOxygen);
        }

        if (breathablePressure > species.MaxOxygen)
        {
            return new TerraformSelection(species.BreathableGasId, TerraformMode.Remove, species.MaxOxygen);
        }

        if (environment.SurfaceTemperature < species.MinTemperature)
        {
            return new TerraformSelection(20, TerraformMode.Add, 0.0);
        }

        if (environment.SurfaceTemperature > species.MaxTemperature)
        {
            // If no greenhouse gas is present, gas id 20 is removed instead.
            int gasId = greenhouseGasId > 0 ? greenhouseGasId : 20;
            return new TerraformSelection(gasId, TerraformMode.Remove, 0.0);
        }

        // When the breathable gas is more than 30% of the total pressure, gas id 7 is added. For
        // example, 0.4 atm out of 1.0 atm qualifies.
        if (totalPressure > 0.0 && breathablePressure / totalPressure > 0.3)
        {
            return new TerraformSelection(7, TerraformMode.Add, 0.0);
        }

        if (environment.HydroExtent < 20.0)
        {
            return new TerraformSelection(5, TerraformMode.Add, 0.0);
        }

        return TerraformSelection.None;
    }
}
