/*
 * Computes a ship class's aggregate statistics, build cost and design warnings from a list of
 * component aggregates, each holding a stat dictionary and a quantity. Stat dictionaries come from
 * ParseStatsJson, and every read goes through GetStat, so a stat a component lacks counts as zero.
 * Calculate makes one pass over the components to gather sums, maxima and flags, then derives
 * armour, final size, speed, signatures, build time, maintenance and crew from them; it calls
 * DetermineMilitaryClassification to pick the build-time formula. CalculateBuildCost and
 * GetDesignWarnings read the same component list on their own. All methods are static and share no
 * state.
 */
using System.Text.Json;
using Torlavan4X.Core.Features.ClassDesign.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Calculations;

public static class ShipClassCalculator
{
    /// <summary>
    /// Non-positive input returns 0; values below 1000 are multiplied by 1000 and larger ones pass
    /// through, so 2.5 becomes 2500 while 5000 stays 5000. Calculate applies this to each
    /// component's colonist_capacity before scaling by quantity.
    /// </summary>
    public static double NormalizeColonistCapacity(double rawColonistCapacity)
    {
        if (rawColonistCapacity <= 0)
            return 0;

        // Preserve legacy supertanker tuning as an explicit displayed value.
        return rawColonistCapacity < 1000
            ? rawColonistCapacity * 1000
            : rawColonistCapacity;
    }

    /// <summary>
    /// Builds a case-insensitive dictionary, so "Size_HS" and "size_hs" read the same key. Null or
    /// whitespace input returns an empty dictionary. Only numeric properties of the root object are
    /// kept; strings, booleans and nested values are skipped, which is why flags are stored as
    /// numbers and tested against 0.5 elsewhere.
    /// </summary>
    public static Dictionary<string, double> ParseStatsJson(string statsJson)
    {
        var stats = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(statsJson))
            return stats;

        try
        {
            // JsonDocument rents pooled buffers; the using declaration returns them when the
            // method exits.
            using var document = JsonDocument.Parse(statsJson);
            foreach (var prop in document.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Number)
                {
                    // The indexer, unlike Add, does not throw on a repeated property name; the
                    // later value overwrites the earlier one.
                    stats[prop.Name] = prop.Value.GetDouble();
                }
            }
        }
        catch (JsonException)
        {
            // Treat invalid JSON as empty stats - graceful degradation
        }

        return stats;
    }

    /// <summary>
    /// Sums each component's eleven material costs times its quantity into the matching mineral
    /// totals; for example, a Duranium cost of 5 with quantity 3 adds 15. MaterialCosts is read
    /// through a double pointer at indexes 0 to 10, so the field must hold at least eleven values
    /// in the order assigned here, Duranium first and Gallicite last. A null Components list
    /// returns a fresh ClassBuildCost with nothing added.
    /// </summary>
    public static unsafe ClassBuildCost CalculateBuildCost(CalculationInput input)
    {
        var result = new ClassBuildCost();
        foreach (var comp in input.Components ?? new List<ComponentAggregate>())
        {
            var component = comp;
            double qty = component.Quantity;
            double* mineralCosts = component.Design.MaterialCosts;
            result.Duranium += mineralCosts[0] * qty;
            result.Neutronium += mineralCosts[1] * qty;
            result.Corbomite += mineralCosts[2] * qty;
            result.Tritanium += mineralCosts[3] * qty;
            result.Boronide += mineralCosts[4] * qty;
            result.Mercassium += mineralCosts[5] * qty;
            result.Vendarite += mineralCosts[6] * qty;
            result.Sorium += mineralCosts[7] * qty;
            result.Uridium += mineralCosts[8] * qty;
            result.Corundium += mineralCosts[9] * qty;
            result.Gallicite += mineralCosts[10] * qty;
        }
        return result;
    }

    /// <summary>
    /// A single loop accumulates per-component values: most are stat times quantity, sensor
    /// strengths are per-unit maxima, and boolean flags record presence. After the loop the steps
    /// run in order: armour iteration produces finalSize, which speed, armour width, cross-section,
    /// build time, maintenance and damage control all depend on; fuel range also needs the speed
    /// computed first.
    /// </summary>
    public static ShipClassStats Calculate(CalculationInput input)
    {
        var result = new ShipClassStats();
        // A null list is treated as empty; the result is then mostly zeros, except that
        // cross-section is floored at 0.3.
        var components = input.Components ?? new List<ComponentAggregate>();

        // Initialize aggregated stats
        double totalCost = 0;
        double totalSizeHS = 0;
        double totalEnginePowerStore = 0;
        double totalShieldStrength = 0;
        double totalShieldRecharge = 0;
        double totalEngineeringHS = 0;
        double totalFuelCapacity = 0;
        double totalMagazineCapacity = 0;
        double totalCargo = 0;
        double totalColonist = 0;
        double totalTroop = 0;
        double totalParasite = 0;
        double totalHangar = 0;
        double totalGravSurvey = 0;
        double totalGeoSurvey = 0;
        double totalDamageControl = 0;
        double totalPPV = 0;
        double totalOrdnanceTransfer = 0;
        int totalOrdnanceTransferHub = 0;
        double totalActiveJammerStrength = 0;
        double totalFireControlJammerStrength = 0;
        double totalMissileJammerStrength = 0;
        int totalMissileJammerCount = 0;
        double totalDecoyCapacity = 0;
        double maxElintRating = 0;
        double totalElintRating = 0;
        double totalRepairYardCapacity = 0;
        double totalOrbitalMiningRate = 0;
        double totalTerraformingRate = 0;
        double totalSoriumHarvestRate = 0;
        double totalFuelTransfer = 0;
        double totalMaintenanceModules = 0;
        double largestUnarmouredCost = 0;
        // Starts at 1.0 so the thermal signature equals engine power times the race modifier
        // unless an engine supplies stealth_rating. The last engine in list order with a positive
        // rating overwrites it; ratings are not combined.
        double thermalStealthGroups = 1.0;
        double maxThermalSensor = 0;
        double maxEMSensor = 0;
        double crewTotal = 0;
        double htk = 0;
        // Filled from engines only, and the last engine in list order with a positive fuel_per_eph
        // wins, so mixed engine designs use one rate for fuel range.
        double fuelPerEPH = 0;
        double totalFailureWeight = 0;
        // Stores power and quantity for each engine design; only the power is read later, to find
        // the largest single engine.
        var engineExplosionEntries = new List<(double power, int count)>();

        // Jump, stabilization, civilian, and tractor-beam abilities.
        double maxJumpDriveCapacity = 0;
        double maxJumpRange = 0;
        // Zero means no stabilisation time has been seen yet; the first positive value replaces
        // it, and later values replace it only when smaller.
        double minJumpStabilizationDays = 0;
        int maxJumpSquadronCount = 0;
        bool hasJumpDrive = false;
        bool hasJumpStabilization = false;
        bool hasTractorBeam = false;
        bool commercialJumpDrive = false;

        // Sensor and electronic warfare aggregates.
        double maxActiveSensorRangeKm = 0;
        double maxActiveSensorStrength = 0;
        double maxActiveSensorResolution = 0;
        int maxEccmLevel = 0;
        bool hasActiveSensors = false;

        // Detection flags
        bool anyMilitaryComponent = false;
        bool anySensorSizeGreaterThan1 = false;
        bool anyMissileLauncherSizeGreaterThan1 = false;
        bool anyWeaponSizeGreaterThan1 = false;
        bool anyDirectFireControlSizeGreaterThan1 = false;

        foreach (var compData in components)
        {
            var stats = compData.Stats;
            // Quantity is an integer count of this design; summed stats are scaled by it, while
            // per-unit checks such as size > 1 and the sensor maxima use the unscaled stat.
            var qty = compData.Quantity;

            // Get stat values with defaults
            double size = GetStat(stats, "size_hs");
            double cost = GetStat(stats, "cost");
            double crew = GetStat(stats, "crew");
            double htkVal = GetStat(stats, "htk");
            double enginePower = GetStat(stats, "engine_power");
            double isMilitary = GetStat(stats, "is_military");
            double isCommercial = GetStat(stats, "is_commercial");
            double shieldStrength = GetStat(stats, "shield_strength");
            double rechargeRate = GetStat(stats, "recharge_rate");
            double fuelCapacity = GetStat(stats, "fuel_capacity");
            double magazineCapacity = GetStat(stats, "magazine_capacity");
            double gravSurveyPoints = GetStat(stats, "grav_survey_points");
            double geoSurveyPoints = GetStat(stats, "geo_survey_points");
            double sensorStrength = GetStat(stats, "sensor_strength");
            double damageControl = GetStat(stats, "damage_control");
            double ppv = GetStat(stats, "ppv");
            // A component counts as a beam weapon if flagged, or if both damage and max_range are
            // positive.
            bool isBeam = GetStat(stats, "is_beam_weapon") > 0.5 || (GetStat(stats, "damage") > 0 && GetStat(stats, "max_range") > 0);
            bool isMissileLauncher = GetStat(stats, "is_missile_launcher") > 0.5 || GetStat(stats, "max_missile_size") > 0;

            double thermalSensorStrength = GetStat(stats, "thermal_sensor_strength");
            double emSensorStrength = GetStat(stats, "em_sensor_strength");
            string componentType = compData.Design.ComponentType.ToString();
            // When a passive sensor has no dedicated thermal or EM strength, the generic
            // sensor_strength is used, but only if the type string is exactly passive_thermal or
            // passive_em, ignoring case.
            if (thermalSensorStrength <= 0 && componentType.Equals("passive_thermal", StringComparison.OrdinalIgnoreCase))
                thermalSensorStrength = sensorStrength;
            if (emSensorStrength <= 0 && componentType.Equals("passive_em", StringComparison.OrdinalIgnoreCase))
                emSensorStrength = sensorStrength;

            double cargoCapacity = GetStat(stats, "cargo_capacity");
            // Normalised per unit before scaling, so a raw 2.5 on four modules gives 2500 × 4 =
            // 10,000 colonists.
            double colonistCapacity = NormalizeColonistCapacity(GetStat(stats, "colonist_capacity"));
            double troopCapacity = GetStat(stats, "troop_capacity");
            double parasiteCapacity = GetStat(stats, "parasite_capacity");
            double hangarCapacity = GetStat(stats, "hangar_capacity");
            double fuelPerEPHValue = GetStat(stats, "fuel_per_eph");
            double fuelTransferRate = GetStat(stats, "transfer_rate_lph");
            double ordnanceTransferRate = GetStat(stats, "ordnance_transfer_rate");
            // Either key marks a hub; a hub adds its quantity to the hub count regardless of its
            // transfer rate.
            bool isOrdnanceHub = GetStat(stats, "is_ordnance_hub") > 0.5 ||
                                 GetStat(stats, "is_ordnance_transfer_hub") > 0.5;
            // Each jammer strength prefers its named key and falls back to the ew_ key only when
            // the named value is zero or negative; both missing gives 0.
            double activeJammerStrength = GetStat(stats, "active_jammer_strength");
            if (activeJammerStrength <= 0)
                activeJammerStrength = GetStat(stats, "ew_sensor");
            double fireControlJammerStrength = GetStat(stats, "fc_jammer_strength");
            if (fireControlJammerStrength <= 0)
                fireControlJammerStrength = GetStat(stats, "ew_fire_control");
            double missileJammerStrength = GetStat(stats, "missile_jammer_strength");
            if (missileJammerStrength <= 0)
                missileJammerStrength = GetStat(stats, "ew_missile");
            bool isMissileJammer = GetStat(stats, "is_missile_jammer") > 0.5;
            double decoyCapacity = GetStat(stats, "decoy_capacity");
            double elintRating = GetStat(stats, "elint_rating");
            // ELINT modules without their own rating borrow sensor_strength, but only when
            // is_elint is set.
            if (elintRating <= 0 && GetStat(stats, "is_elint") > 0.5)
                elintRating = GetStat(stats, "sensor_strength");
            double maxShipSize = GetStat(stats, "max_ship_size");
            double maxSquadronSize = GetStat(stats, "max_squadron_size");
            double maxJumpRadius = GetStat(stats, "max_jump_radius");
            double jumpStabilisationDays = GetStat(stats, "jump_stabilisation_days");
            double repairYardCapacity = GetStat(stats, "repair_yard_capacity");
            if (repairYardCapacity <= 0)
                repairYardCapacity = GetStat(stats, "repair_capacity");
            double orbitalMinerRate = GetStat(stats, "orbital_miner_rate");
            double terraformerRate = GetStat(stats, "terraformer_rate");
            double fuelHarvesterRate = GetStat(stats, "fuel_harvester_rate");

            // Accumulate costs and capacities
            totalSizeHS += size * qty;
            totalCost += cost * qty;
            crewTotal += crew * qty;
            htk += htkVal * qty;
            totalFuelCapacity += fuelCapacity * qty;
            totalMagazineCapacity += magazineCapacity * qty;
            totalCargo += cargoCapacity * qty;
            totalColonist += colonistCapacity * qty;
            totalTroop += troopCapacity * qty;
            totalParasite += parasiteCapacity * qty;
            totalHangar += hangarCapacity * qty;
            totalGravSurvey += gravSurveyPoints * qty;
            totalGeoSurvey += geoSurveyPoints * qty;
            totalDamageControl += damageControl * qty;

            // Weapons count their size towards PPV; other components use their ppv stat.
            if (isBeam || isMissileLauncher)
                totalPPV += size * qty;
            else
                totalPPV += ppv * qty;

            totalOrdnanceTransfer += ordnanceTransferRate * qty;
            totalActiveJammerStrength += activeJammerStrength * qty;
            totalFireControlJammerStrength += fireControlJammerStrength * qty;
            totalMissileJammerStrength += missileJammerStrength * qty;
            totalDecoyCapacity += decoyCapacity * qty;
            totalElintRating += elintRating * qty;
            totalRepairYardCapacity += repairYardCapacity * qty;
            totalOrbitalMiningRate += orbitalMinerRate * qty;
            totalTerraformingRate += terraformerRate * qty;
            totalSoriumHarvestRate += fuelHarvesterRate * qty;
            totalFuelTransfer += fuelTransferRate * qty;
            totalMaintenanceModules += GetStat(stats, "maintenance_modules") * qty;

            // Active sensors: keep the longest-ranged one, the strongest on equal range.
            if (IsActiveSensorComponent(stats, compData.Design))
            {
                hasActiveSensors = true;
                int componentEccm = (int)Math.Round(GetStat(stats, "eccm"), MidpointRounding.AwayFromZero);
                if (componentEccm > maxEccmLevel)
                    maxEccmLevel = componentEccm;

                // Range falls back to sensor_range_km when the range stat is zero or negative.
                double componentRange = GetStat(stats, "range");
                if (componentRange <= 0)
                    componentRange = GetStat(stats, "sensor_range_km");

                double componentStrength = GetStat(stats, "sensor_strength");
                double componentResolution = GetStat(stats, "resolution");

                if (componentRange > maxActiveSensorRangeKm
                    || (Math.Abs(componentRange - maxActiveSensorRangeKm) <= 0.001 && componentStrength > maxActiveSensorStrength))
                {
                    maxActiveSensorRangeKm = componentRange;
                    maxActiveSensorStrength = componentStrength;
                    maxActiveSensorResolution = componentResolution;
                }
            }

            if (isOrdnanceHub)
            {
                totalOrdnanceTransferHub += qty;
            }

            // Jump drives: capacity, squadron size and range are maxima across drives.
            if (GetStat(stats, "is_jump_drive") > 0.5 ||
                maxShipSize > 0 || maxSquadronSize > 0 || maxJumpRadius > 0 ||
                string.Equals(componentType, "jump_drive", StringComparison.OrdinalIgnoreCase))
            {
                hasJumpDrive = true;
                maxJumpDriveCapacity = Math.Max(maxJumpDriveCapacity, maxShipSize);
                maxJumpSquadronCount = Math.Max(maxJumpSquadronCount, (int)Math.Round(maxSquadronSize, MidpointRounding.AwayFromZero));
                maxJumpRange = Math.Max(maxJumpRange, maxJumpRadius);
                if (isCommercial > 0.5)
                    commercialJumpDrive = true;
            }

            if (GetStat(stats, "is_tractor_beam") > 0.5)
            {
                hasTractorBeam = true;
            }

            // A component matched only by type sets the flag but leaves the day count at 0; only
            // positive day values take part in the minimum.
            if (jumpStabilisationDays > 0 ||
                string.Equals(componentType, "jump_point_stabilisation", StringComparison.OrdinalIgnoreCase))
            {
                hasJumpStabilization = true;
                if (jumpStabilisationDays > 0 &&
                    (minJumpStabilizationDays <= 0 || jumpStabilisationDays < minJumpStabilizationDays))
                {
                    minJumpStabilizationDays = jumpStabilisationDays;
                }
            }

            if (isMissileJammer)
            {
                totalMissileJammerCount += qty;
            }

            // Accumulate defenses
            totalShieldStrength += shieldStrength * qty;
            totalShieldRecharge += rechargeRate * qty;

            // Track sensor strengths (max, not sum)
            if (thermalSensorStrength > maxThermalSensor)
                maxThermalSensor = thermalSensorStrength;
            if (emSensorStrength > maxEMSensor)
                maxEMSensor = emSensorStrength;
            if (elintRating > maxElintRating)
                maxElintRating = elintRating;

            // Engine processing
            if (enginePower > 0)
            {
                totalEnginePowerStore += enginePower * qty;
                engineExplosionEntries.Add((enginePower, qty));

                double stealthRating = GetStat(stats, "stealth_rating");
                if (stealthRating > 0)
                {
                    thermalStealthGroups = stealthRating;
                }

                if (fuelPerEPHValue > 0)
                {
                    fuelPerEPH = fuelPerEPHValue;
                }
            }

            // Engineering space is counted in HS (size times quantity), not by module count.
            if (GetStat(stats, "is_engineering") > 0.5)
            {
                totalEngineeringHS += size * qty;
            }

            // Military classification: detected from actual components
            if (isMilitary > 0.5)
            {
                anyMilitaryComponent = true;
            }

            // A category name containing any of these words, ignoring case, together with a unit
            // size above 1 HS, sets the flag that forces military classification.
            string categoryName = compData.Design.CategoryId.ToString();
            if ((categoryName.Contains("Sensor", StringComparison.OrdinalIgnoreCase) ||
                 categoryName.Contains("Thermal", StringComparison.OrdinalIgnoreCase) ||
                 categoryName.Contains("EM", StringComparison.OrdinalIgnoreCase) ||
                 categoryName.Contains("Active", StringComparison.OrdinalIgnoreCase)) && size > 1.0)
            {
                anySensorSizeGreaterThan1 = true;
            }

            // Uses the same launcher test as isMissileLauncher but adds the unit-size limit, so a
            // 1 HS launcher never sets the flag.
            if ((GetStat(stats, "is_missile_launcher") > 0.5 || GetStat(stats, "max_missile_size") > 0) && size > 1.0)
            {
                anyMissileLauncherSizeGreaterThan1 = true;
            }

            if ((GetStat(stats, "is_beam_weapon") > 0.5 || (GetStat(stats, "damage") > 0 && GetStat(stats, "max_range") > 0)) && size > 1.0)
            {
                anyWeaponSizeGreaterThan1 = true;
            }

            if (GetStat(stats, "is_direct_fire_control") > 0.5 && size > 1.0)
            {
                anyDirectFireControlSizeGreaterThan1 = true;
            }

            // Track the most expensive non-armour component; it sets the maximum repair.
            if (cost > largestUnarmouredCost && GetStat(stats, "is_armour") < 0.5)
            {
                largestUnarmouredCost = cost;
            }

            // Accumulate failure weight, falling back to component cost.
            double failureWeightStat = GetStat(stats, "failure_weight");
            if (failureWeightStat <= 0)
                failureWeightStat = cost; // Fall back to cost
            totalFailureWeight += failureWeightStat * qty;
        }

        // These sensor maxima are copied to the result here; everything else is assigned further
        // down.
        result.MaxThermalSensor = maxThermalSensor;
        result.MaxEMSensor = maxEMSensor;
        result.MaxELINTSensor = maxElintRating;

        // Armour is iterated until hull and armour size converge.
        double armourRC = 0;
        if (!input.ShipClass.NoArmour && input.ShipClass.ArmourThickness > 0 && input.ArmourPerHS > 0)
        {
            double previousSize = totalSizeHS;
            for (int iteration = 0; iteration < 10; iteration++)
            {
                double mineralMassTons = (totalSizeHS + armourRC) / 4.0 * input.ShipClass.ArmourThickness;
                armourRC = input.ArmourPerHS > 0 ? mineralMassTons / input.ArmourPerHS : 0;

                double newSize = totalSizeHS + armourRC;
                double diff = Math.Abs(newSize - previousSize);
                previousSize = newSize;

                if (diff < 0.01)
                    break;
            }
        }

        double finalSize = totalSizeHS + armourRC;

        // Armour width derives from the hull's surface area.
        double displayRadius = 0;
        // Treats finalSize as the volume of a sphere: radius = (3V / 4π)^(1/3), surface =
        // 4π·radius², and the width is a quarter of that surface. For finalSize 100 the surface is
        // about 104.2, giving a width of about 26.0. This step does not check ArmourPerHS.
        if (!input.ShipClass.NoArmour && input.ShipClass.ArmourThickness > 0 && finalSize > 0)
        {
            double area = 4 * Math.PI * (Math.Pow(finalSize * 0.75 / Math.PI, 2.0 / 3.0));
            displayRadius = area / 4.0;
        }

        // Speed = power * 1000 / size, capped at 270,000 km/s.
        double speedKmS = 0;
        // For example, 250 engine power on a 100 HS hull gives 2500 km/s; requiring both values to
        // be positive avoids dividing by zero.
        if (finalSize > 0 && totalEnginePowerStore > 0)
        {
            speedKmS = Math.Min((totalEnginePowerStore / finalSize) * 1000, 270_000);
        }

        // Explosion chance from the largest single engine.
        double explosionChance = 0;
        // Chance = largest single engine power / total power × 10. Example: two 100-power engines
        // and one 50-power engine give 100 / 250 × 10 = 4.0; a ship with one engine always gets
        // 10.
        if (totalEnginePowerStore > 0 && engineExplosionEntries.Count > 0)
        {
            double maxEnginePower = 0;
            foreach (var (power, _) in engineExplosionEntries)
            {
                if (power > maxEnginePower)
                    maxEnginePower = power;
            }

            explosionChance = (maxEnginePower / totalEnginePowerStore) * 10.0;
        }

        // Thermal signature from engine power; EM signature from shield strength.
        double thermalSignature = totalEnginePowerStore * thermalStealthGroups * input.ThermalReductionModifier;
        double emSignature = totalShieldStrength * 30;

        // Cross-section is the size reduced by cloaking, with a 0.3 floor.
        double crossSection = Math.Max(finalSize * (1 - input.CloakReduction / 100.0), 0.3);

        // Fuel range in billions of km.
        double fuelRange = 0;
        // Fuel divided by hourly consumption (power × fuel per EPH) gives endurance in hours;
        // times speed and 3600 s gives km, then divided by 10^9. Example: 50,000 fuel, 100 power,
        // 0.5 per EPH gives 1000 hours; at 1000 km/s that is 3.6.
        if (totalEnginePowerStore > 0 && fuelPerEPH > 0 && speedKmS > 0 && totalFuelCapacity > 0)
        {
            fuelRange = (totalFuelCapacity / (totalEnginePowerStore * fuelPerEPH)) * speedKmS * 3600 / 1_000_000_000.0;
        }

        // Build time; commercial designs build faster.
        double buildTimeMonths = 0;
        // Commercial means not military; the flags and summed engineering HS gathered in the loop
        // decide it.
        bool isCommercialDesign = !DetermineMilitaryClassification(
            input.ShipClass.PlannedDeployment,
            anyMilitaryComponent,
            anySensorSizeGreaterThan1,
            anyMissileLauncherSizeGreaterThan1,
            anyWeaponSizeGreaterThan1,
            anyDirectFireControlSizeGreaterThan1,
            totalEngineeringHS);

        if (totalCost > 0 && finalSize > 0 && input.RaceShipBuilding > 0)
        {
            // The bonus is finalSize / 100 for military designs and a quarter of that for
            // commercial ones; the multiplier is 1 + (bonus − 1) / 2. Example: a 300 HS military
            // design gets bonus 3 and multiplier 2, so cost 600 at RaceShipBuilding 10 takes 600 /
            // 20 = 30. Because finalSize is positive here, the multiplier stays above 0.5.
            double engineeringBonus = isCommercialDesign ? (finalSize * 0.25 / 100.0) : (finalSize / 100.0);
            double etaMultiplier = 1 + ((engineeringBonus - 1) / 2.0);
            buildTimeMonths = totalCost / (etaMultiplier * input.RaceShipBuilding);
        }

        // Load time derives from cargo, colonist and troop load points.
        double totalLoadingPoints = (int)((totalCargo * 20.0) + (totalColonist * 10.0));
        if (totalTroop > 0)
        {
            totalLoadingPoints += (int)(totalTroop * 20.0);
        }

        // Cargo shuttles divide the load time.
        if (input.CargoShuttleStrength > 0)
        {
            double loadingModifier = input.CargoShuttleStrength * input.CargoShuttleLoadModifier;
            if (loadingModifier > 0)
            {
                totalLoadingPoints = totalLoadingPoints / loadingModifier;
            }
        }

        double loadTime = totalLoadingPoints;

        // Maintenance economy and repair thresholds
        double sizeTons = finalSize * 50.0;
        // Starts from finalSize / (finalSize + engineering HS), then scales by 0.04 divided by the
        // engineering fraction, or by 0.20 without engineering. Example: 100 HS with 5 HS
        // engineering gives 0.952 × 0.8 ≈ 0.762; with no engineering the result is exactly 0.20.
        double maintenanceAFR = finalSize > 0 ? finalSize / (finalSize + totalEngineeringHS) : 0;
        if (totalEngineeringHS > 0)
        {
            double engineeringPct = finalSize > 0 ? (totalEngineeringHS / finalSize) * 100.0 : 0;
            maintenanceAFR = engineeringPct > 0 ? (0.04 / (engineeringPct / 100.0)) * maintenanceAFR : 0.20 * maintenanceAFR;
        }
        else
        {
            maintenanceAFR = 0.20 * maintenanceAFR;
        }

        double maintenanceIFR = maintenanceAFR / 72.0;
        // Equals 12.5 × cost × engineering fraction of the hull; 5 HS of engineering on 100 HS at
        // cost 500 gives 12.5 × 500 × 0.05 = 312.5.
        double mspStored = sizeTons > 0 ? 12.5 * totalCost * (totalEngineeringHS * 50.0 / sizeTons) : 0;

        // Maintenance cost: failure weight * AFR / 100
        double oneYearCost = (maintenanceAFR / 100.0) * totalFailureWeight;
        double fiveYearCost = oneYearCost * 15;

        // Maximum repair is the cost of the most expensive non-armour component.
        double maxRepair = largestUnarmouredCost;

        // Months before overhaul: stored MSP is spent month by month as failures accumulate.
        double legacyMnthBeforeOH = 0;
        if (mspStored > 0 && oneYearCost > 0)
        {
            double remainingRepairCost = mspStored;
            double accumulatedMonths = 0;
            for (int month = 1; month <= 100; month++)
            {
                double monthAFR = (maintenanceAFR / 100.0) * (1.0 + accumulatedMonths) * totalFailureWeight / 100.0;
                double monthCost = monthAFR * totalCost / 100.0;
                if (remainingRepairCost < monthCost)
                {
                    legacyMnthBeforeOH += remainingRepairCost / monthCost;
                    break;
                }
                remainingRepairCost -= monthCost;
                accumulatedMonths += monthAFR;
                legacyMnthBeforeOH = month;
                if (remainingRepairCost <= 0)
                    break;
            }
        }

        double maintLifeYears = legacyMnthBeforeOH;
        // Rounds the summed crew. Below three deployment units it is scaled by the cube root of
        // deployment / 3, floored, with a minimum of 1. Example: 100 crew at deployment 1 gives
        // 100 × 0.693 → 69; deployment 0 gives 1.
        int totalCrewMenNumber = (int)Math.Round(crewTotal);
        if (input.ShipClass.PlannedDeployment < 3 && totalCrewMenNumber > 0)
        {
            // Short deployments scale the crew by the cube root of deployment over three.
            double deploymentFactor = Math.Pow(input.ShipClass.PlannedDeployment, 1.0 / 3.0) / Math.Pow(3, 1.0 / 3.0);
            totalCrewMenNumber = Math.Max(1, (int)Math.Floor(crewTotal * deploymentFactor));
        }

        // One officer per ten crew unless the class has no officers.
        if (input.ShipClass.NoOfficers)
        {
            result.CrewOfficers = 0;
            result.CrewEnlisted = totalCrewMenNumber;
        }
        else
        {
            // Math.Round uses round-half-to-even here: 25 crew gives 2.5 → 2 officers and 23
            // enlisted, while 35 gives 3.5 → 4.
            result.CrewOfficers = (int)Math.Round(totalCrewMenNumber * 0.10);
            result.CrewEnlisted = totalCrewMenNumber - result.CrewOfficers;
        }

        // Damage control rating = damage control + engineering; percentage capped at 50.
        double dmgControlRating = totalDamageControl + totalEngineeringHS;
        double dmgControlPct = finalSize > 0 ? Math.Min(Math.Floor(dmgControlRating * 200 / finalSize), 50) : 0;

        // Populate all result fields
        result.ActiveJammerStrength = totalActiveJammerStrength;
        result.FireControlJammerStrength = totalFireControlJammerStrength;
        result.MissileJammerStrength = totalMissileJammerStrength;
        result.MissileJammerCount = totalMissileJammerCount;
        result.DecoyCapacity = totalDecoyCapacity;
        result.ELINTRating = totalElintRating;
        result.RepairYardCapacity = totalRepairYardCapacity;
        result.OrbitalMiningRate = totalOrbitalMiningRate;
        result.TerraformingRate = totalTerraformingRate;
        result.SoriumHarvestRate = totalSoriumHarvestRate;
        result.MaintenanceModules = totalMaintenanceModules;
        // Clamping to zero keeps negative sensor values supplied by a component out of the result.
        result.ActiveSensorRangeKm = Math.Max(0, maxActiveSensorRangeKm);
        result.ActiveSensorStrength = Math.Max(0, maxActiveSensorStrength);
        result.ActiveSensorResolution = Math.Max(0, maxActiveSensorResolution);
        result.EccmLevel = maxEccmLevel;
        result.HasActiveSensors = hasActiveSensors;

        // Any military component requires a morale check.
        result.MoraleCheckRequired = anyMilitaryComponent;
        result.NoOfficersFlag = input.ShipClass.NoOfficers;

        result.FuelRange = fuelRange;
        result.TotalBuildCost = totalCost;
        result.FinalSizeHS = finalSize;
        result.TotalEngineeringHS = totalEngineeringHS;

        result.Speed = speedKmS;
        result.TotalEnginePower = totalEnginePowerStore;
        result.EngineExplosionChance = explosionChance;
        result.FuelEfficiency = fuelPerEPH;

        result.GravSurveyPoints = totalGravSurvey;
        result.GeoSurveyPoints = totalGeoSurvey;

        // Jump Drive Capacity is volume-based; stack and squadron limits are separate.
        result.JumpDriveCapacity = maxJumpDriveCapacity;
        result.JumpSquadronCount = maxJumpSquadronCount;
        result.JumpRange = maxJumpRange;
        result.JumpStabilizationDays = minJumpStabilizationDays;
        result.HasJumpDrive = hasJumpDrive;
        result.HasJumpStabilization = hasJumpStabilization;
        result.HasTractorBeam = hasTractorBeam;
        result.CommercialJumpDrive = commercialJumpDrive;
        // Reports the thickness as the armour rating, or 0 when the class has no armour.
        result.ArmourRating = input.ShipClass.NoArmour ? 0 : input.ShipClass.ArmourThickness;
        result.ArmourWidth = displayRadius;
        result.BuildTime = buildTimeMonths;
        result.LoadTime = loadTime;
        result.CargoShuttleStrength = input.CargoShuttleStrength;

        result.MaintenanceAFR = maintenanceAFR;
        result.MSPStored = mspStored;
        result.MaintenanceIFR = maintenanceIFR;
        result.OneYearCost = oneYearCost;
        result.FiveYearCost = fiveYearCost;
        result.MaxRepair = maxRepair;
        result.MaintLifeYears = maintLifeYears;

        result.ShieldStrength = totalShieldStrength;
        result.ShieldRecharge = totalShieldRecharge;
        result.FuelCapacity = totalFuelCapacity;
        result.RefuellingRate = totalFuelTransfer;
        result.MinimumFuel = 0;
        result.MagazineCapacity = totalMagazineCapacity;

        result.CrossSection = crossSection;
        result.ThermalSignature = thermalSignature;
        result.EMSignature = emSignature;

        result.CargoCapacity = totalCargo;
        result.ColonistCapacity = totalColonist;
        result.TroopCapacity = totalTroop;
        result.ParasiteCapacity = totalParasite;
        result.HangarCapacity = totalHangar;

        result.PPV = totalPPV;
        result.CrewTotal = totalCrewMenNumber;
        result.HTK = htk;

        result.DamageControlRating = dmgControlRating;
        result.DamageControlPct = dmgControlPct;
        result.OrdnanceTransferRate = totalOrdnanceTransfer;
        result.OrdnanceTransferHub = totalOrdnanceTransferHub;

        return result;
    }

    /// <summary>
    /// Returns true (military) at the first condition that holds, in this order: deployment under
    /// 3; any military component; a sensor or missile launcher over 1 HS; under 1 HS of
    /// engineering; or a weapon over 1 HS without a direct fire control over 1 HS. Example:
    /// deployment 12, no military parts, 2 HS of engineering, a 4 HS beam and a 2 HS direct fire
    /// control gives false (commercial).
    /// </summary>
    public static bool DetermineMilitaryClassification(
        double plannedDeployment,
        bool anyMilitarySystem,
        bool anySensorSizeGreaterThanOne,
        bool anyMissileLauncherSizeGreaterThanOne,
        bool hasWeaponSizeGreaterThanOne,
        bool hasDirectFireControlSizeGreaterThanOne,
        double totalEngineeringHS)
    {
        if (plannedDeployment < 3.0)
            return true;
        if (anyMilitarySystem)
            return true;
        if (anySensorSizeGreaterThanOne)
            return true;
        if (anyMissileLauncherSizeGreaterThanOne)
            return true;
        if (totalEngineeringHS < 1.0)
            return true;
        if (hasWeaponSizeGreaterThanOne && !hasDirectFireControlSizeGreaterThanOne)
            return true;

        return false;
    }

    /// <summary>
    /// Reads the components again and does not use the calculated size; size checks use
    /// shipClass.TotalSize. Warnings are added in a fixed order. Tractor beams are counted by
    /// quantity, so one design fitted twice triggers the limit warning.
    /// </summary>
    public static List<string> GetDesignWarnings(ShipClass shipClass, ShipClassStats stats, CalculationInput input)
    {
        var warnings = new List<string>();
        var components = input.Components ?? new List<ComponentAggregate>();

        // Track component presence for validation
        bool hasEngine = false;
        bool hasBridge = false;
        bool hasFuelStorage = false;
        bool hasEngineering = false;
        int tractorBeamCount = 0;
        double totalPowerRequired = 0;
        double totalPowerAvailable = 0;

        foreach (var compData in components)
        {
            var stats2 = compData.Stats;
            var qty = compData.Quantity;

            if (GetStat(stats2, "engine_power") > 0) hasEngine = true;
            if (GetStat(stats2, "is_bridge") > 0.5) hasBridge = true;
            if (GetStat(stats2, "fuel_capacity") > 0) hasFuelStorage = true;
            if (GetStat(stats2, "is_engineering") > 0.5) hasEngineering = true;
            if (GetStat(stats2, "is_tractor_beam") > 0.5) tractorBeamCount += qty;

            double powerRequired = GetStat(stats2, "power_required");
            double powerOutput = GetStat(stats2, "power_output");
            totalPowerRequired += powerRequired * qty;
            totalPowerAvailable += powerOutput * qty;
        }

        // Ship size in tons for the bridge check
        double finalSizeTons = shipClass.TotalSize * 50.0;

        if (!hasEngine) warnings.Add("No engines installed");
        if (!hasBridge && finalSizeTons >= 500) warnings.Add("No bridge (required for ships of 500 tons or more)");
        if (!hasFuelStorage) warnings.Add("No fuel storage");
        if (!hasEngineering && shipClass.TotalSize > 10) warnings.Add("No engineering section (recommended for military ships)");
        if (tractorBeamCount > 1) warnings.Add("Only one tractor beam per ship is allowed");
        // Only reported when some power is required; F1 formats each total with one decimal in the
        // current culture.
        if (totalPowerAvailable < totalPowerRequired && totalPowerRequired > 0)
            warnings.Add($"Insufficient power: {totalPowerAvailable:F1} available vs {totalPowerRequired:F1} required");

        return warnings;
    }

    /// <summary>
    /// An absent key reads as 0.0, so every stat defaults to zero. Case sensitivity follows the
    /// dictionary's comparer, which ParseStatsJson makes case-insensitive.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key)
    {
        return stats.TryGetValue(key, out var value) ? value : 0.0;
    }

    /// <summary>
    /// A component counts as an active sensor if it is explicitly flagged, if it has a positive
    /// resolution or ECCM, or if its category name contains both "active" and "sensor" in any case.
    /// </summary>
    private static bool IsActiveSensorComponent(Dictionary<string, double> stats, Features.ComponentDesigner.Components.ComponentDesign design)
    {
        if (GetStat(stats, "is_active_sensor") > 0.5)
            return true;

        // Legacy-compatible fallbacks for active sensor components that do not set the explicit flag.
        if (GetStat(stats, "resolution") > 0 || GetStat(stats, "eccm") > 0)
            return true;

        string categoryName = design.CategoryId.ToString();
        if (categoryName.Contains("active", StringComparison.OrdinalIgnoreCase) &&
            categoryName.Contains("sensor", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Looks up mineral_{name} first and falls back to mat_{name} when that value is zero or
    /// absent.
    /// </summary>
    private static double GetMaterialStat(Dictionary<string, double> stats, string mineralName)
    {
        double value = GetStat(stats, $"mineral_{mineralName}");
        if (value > 0) return value;
        return GetStat(stats, $"mat_{mineralName}");
    }
}
