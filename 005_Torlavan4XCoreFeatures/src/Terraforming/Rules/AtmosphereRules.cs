/*
 * Keeps a body's list of gas entries consistent as gases are added, removed, frozen or thawed.
 * Each method that changes the list finishes with RecomputePercentages, which divides each
 * unfrozen gas's partial pressure by the total from ComputeTotalPressure. Entries are read by
 * index, changed and written back to the list.
 */
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.Terraforming.Rules;

public static class AtmosphereRules
{
    public static void AddGas(IList<GasEntry> gases, int gasId, double partialPressureAtm)
    {
        // Zero or negative amounts are ignored: no entry is created and percentages are not
        // recomputed.
        if (partialPressureAtm <= 0.0)
        {
            return;
        }

        for (var i = 0; i < gases.Count; i++)
        {
            if (gases[i].GasId != gasId)
            {
                continue;
            }

            // Only the first entry with this id is updated, so the list is expected to hold at
            // most one entry per id.
            var entry = gases[i];
            entry.PartialPressureAtm += partialPressureAtm;
            gases[i] = entry;
            RecomputePercentages(gases);
            return;
        }

        gases.Add(new GasEntry
        {
            GasId = gasId,
            PartialPressureAtm = partialPressureAtm,
            Percentage = 0.0,
            FrozenOut = false
        });
        RecomputePercentages(gases);
    }

    public static void RemoveGas(IList<GasEntry> gases, int gasId, double partialPressureAtm, bool preserveWaterVapourWhenHydroPresent)
    {
        // An id with no entry leaves the list and its percentages untouched.
        for (var i = 0; i < gases.Count; i++)
        {
            if (gases[i].GasId != gasId)
            {
                continue;
            }

            var entry = gases[i];
            entry.PartialPressureAtm -= partialPressureAtm;
            // At zero or below the entry is removed, except gas id 5 when the flag is set, which
            // stays in the list at zero pressure, 0% and unfrozen.
            if (entry.PartialPressureAtm <= 0.0)
            {
                if (preserveWaterVapourWhenHydroPresent && gasId == 5)
                {
                    entry.PartialPressureAtm = 0.0;
                    entry.Percentage = 0.0;
                    entry.FrozenOut = false;
                    gases[i] = entry;
                }
                else
                {
                    gases.RemoveAt(i);
                }
            }
            else
            {
                gases[i] = entry;
            }

            RecomputePercentages(gases);
            return;
        }
    }

    public static bool UpdateFrozenStatus(IList<GasEntry> gases, double surfaceTemperature, double previousTotalPressure)
    {
        var changed = false;
        // One twentieth of the previous total; for example, 2.0 atm gives 0.1 atm. A non-positive
        // total gives 0, which turns off the exemption below.
        var previousNitrogenPressure = previousTotalPressure > 0.0 ? previousTotalPressure / 20.0 : 0.0;
        // The first entry is skipped by the freeze check only while it is unfrozen, is within 1e-9
        // of that pressure, and every other entry is frozen.
        var preserveInitialNitrogen = previousNitrogenPressure > 0.0 &&
                                      gases.Count > 0 &&
                                      !gases[0].FrozenOut &&
                                      Math.Abs(gases[0].PartialPressureAtm - previousNitrogenPressure) < 0.000000001d &&
                                      gases.Skip(1).All(gas => gas.FrozenOut);

        for (var i = 0; i < gases.Count; i++)
        {
            var entry = gases[i];
            if (i == 0 && preserveInitialNitrogen)
            {
                continue;
            }

            var gasType = GasCatalog.GetById(entry.GasId);
            // A gas freezes when strictly colder than its boiling point and thaws at or above it.
            var shouldFreeze = surfaceTemperature < gasType.BoilingPointK;
            if (entry.FrozenOut == shouldFreeze)
            {
                continue;
            }

            entry.FrozenOut = shouldFreeze;
            gases[i] = entry;
            changed = true;
        }

        // If freezing left no unfrozen pressure, the first entry is thawed and set to one
        // twentieth of the previous total, unless it is already in exactly that state.
        if (ComputeTotalPressure(gases) <= 0.0 && gases.Count > 0 && previousTotalPressure > 0.0)
        {
            var fallback = gases[0];
            var expectedNitrogenPressure = previousTotalPressure / 20.0;
            if (!(!fallback.FrozenOut &&
                  Math.Abs(fallback.PartialPressureAtm - expectedNitrogenPressure) < 0.000000001d &&
                  gases.Skip(1).All(gas => gas.FrozenOut)))
            {
                fallback.FrozenOut = false;
                fallback.PartialPressureAtm = expectedNitrogenPressure;
                gases[0] = fallback;
                changed = true;
            }
        }

        RecomputePercentages(gases);
        return changed;
    }

    public static double ComputeTotalPressure(IEnumerable<GasEntry> gases)
    {
        var total = 0.0;
        foreach (var gas in gases)
        {
            if (!gas.FrozenOut)
            {
                total += gas.PartialPressureAtm;
            }
        }

        return total;
    }

    public static void RecomputePercentages(IList<GasEntry> gases)
    {
        var totalPressure = ComputeTotalPressure(gases);
        for (var i = 0; i < gases.Count; i++)
        {
            var entry = gases[i];
            // Frozen entries, and every entry when the total is zero, get 0%. For example,
            // unfrozen 0.8 and 0.2 atm give 80 and 20.
            entry.Percentage = !entry.FrozenOut && totalPressure > 0.0
                ? entry.PartialPressureAtm / totalPressure * 100.0
                : 0.0;
            gases[i] = entry;
        }
    }
}
