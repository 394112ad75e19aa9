/*
 * Turns a missile or fighter-pod design into derived figures: size in MSP and tons, engine power
 * and fuel use, speed, flight time and range, warhead and sensor values, per-material cost and
 * development cost. Calculate starts a recursive pass that sends fighter pods to a separate flat
 * formula and otherwise reads tech values from the registry. That pass sizes the sensors and the
 * reactor that powers them, and recurses once for an optional second stage. The second stage's
 * MSP, fuel, cost, range and flight time are folded into the parent. The class has no instance
 * fields, so each call depends only on its input and the registry.
 */
using System;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.Calculations
{
    public sealed class MissileDesignCalculator : IOrdnanceCalculator
    {
        public const string CalculationId = "missile_design";

        private const double Pi = 3.1416;
        /// <summary>
        /// Upper limit on computed speed; any faster result is clamped to this value.
        /// </summary>
        private const double MaxSpeed = 270000.0;
        /// <summary>
        /// Converts MSP to tons, so a 6 MSP missile is 15 tons.
        /// </summary>
        private const double TonsPerMsp = 2.5;
        private const double EccmMspCost = 0.25;
        private const double AtgMspCost = 0.25;
        private const double RetargetingMspCost = 0.5;
        private const double LaserWarheadMspCost = 0.25;
        private const double DecoyMspCost = 0.1;
        private const double MultipleWarheadMspCost = 0.5;
        /// <summary>
        /// A ship decoy's warhead strength is its warhead MSP times this value, so 2 MSP gives 400.
        /// </summary>
        private const double ShipDecoyWarheadMultiplier = 200.0;
        private const double ShipDecoyCostMultiplier = 4.0;
        /// <summary>
        /// Material slot that receives the whole cost of a fighter pod.
        /// </summary>
        private const int VendariteIndex = 6;
        private const double CostScalingAboveMax = 4.0;

        public OrdnanceStats Calculate(MissileDesignInput input, Torlavan.Api.Data.IGameRegistry? registry)
        {
            // Depth starts at 0 so that the first stage counts as level 0.
            return CalculateInternal(input, registry, 0);
        }

        public double CalculateDevelopmentCost(MissileDesignInput input, Torlavan.Api.Data.IGameRegistry? registry)
        {
            // Runs the full calculation and keeps only the development cost.
            return Calculate(input, registry).DevelopmentCost;
        }

        private OrdnanceStats CalculateInternal(MissileDesignInput input, Torlavan.Api.Data.IGameRegistry? registry, int depth)
        {
            // Depth 0 is the outer missile and 1 is its second stage, so a second stage that has
            // its own second stage reaches depth 2 and throws.
            if (depth > 1)
            {
                throw new InvalidOperationException("Missile designs support at most two stages.");
            }

            if (IsFighterPod(input))
            {
                return CalculateFighterPod(input);
            }

            double warheadTech = GetTechValue(registry, input.WarheadTechHandle, 1.0);
            double reactorTech = GetTechValue(registry, input.ReactorTechHandle, 0.0);
            double activeSensorTech = GetTechValue(registry, input.ActiveSensorTechHandle, 0.0);
            double thermalSensorTech = GetTechValue(registry, input.ThermalSensorTechHandle, 0.0);
            double emSensorTech = GetTechValue(registry, input.EmSensorTechHandle, 0.0);
            double geoSensorTech = GetTechValue(registry, input.GeoSensorTechHandle, 0.0);
            // With ECCM fitted the level is at least 1, and without it the level is 0. Later code
            // tests for a level above 0 to decide whether to charge the ECCM MSP and its material
            // cost.
            double eccmLevel = input.HasEccm ? Math.Max(1.0, GetTechValue(registry, input.EccmTechHandle, 1.0)) : 0.0;
            // An ATG modifier of 1 means no ATG, so every later ATG charge requires a value
            // strictly above 1.
            double atgModifier = input.HasAtg ? Math.Max(1.0, GetTechValue(registry, input.AtgTechHandle, 1.0)) : 1.0;
            double radiationTech = input.HasEnhancedRadiation ? GetTechValue(registry, input.RadiationTechHandle, 0.0) : 0.0;
            double laserWarheadTech = input.HasLaserWarhead ? Math.Max(1.0, GetTechValue(registry, input.LaserWarheadTechHandle, 1.0)) : 0.0;

            double activeStrength = CalculateSensorStrength(input.ActiveSensorMsp, activeSensorTech);
            double thermalStrength = CalculateSensorStrength(input.ThermalSensorMsp, thermalSensorTech);
            double emStrength = CalculateSensorStrength(input.EmSensorMsp, emSensorTech);
            double geoStrength = CalculateSensorStrength(input.GeoSensorMsp, geoSensorTech);
            double totalSensorStrength = activeStrength + thermalStrength + emStrength + geoStrength;

            // Example: total sensor strength 0.5 with reactor tech 2 gives round(0.5/5) = 0.1,
            // then 0.1 / (2 × 0.05) = 1.0 MSP of reactor. With no sensors or no reactor tech, no
            // reactor is added.
            double reactorMsp = totalSensorStrength > 0.0 && reactorTech > 0.0
                ? Math.Round(Math.Round(totalSensorStrength / 5.0, 4) / (reactorTech * 0.05), 4)
                : 0.0;

            // A laser warhead forces a single warhead. Otherwise each warhead beyond the first
            // costs 0.5 MSP, so 3 warheads add 1.0 MSP.
            int warheadCount = input.HasLaserWarhead ? 1 : Math.Max(1, input.MultipleWarheads);
            double multipleWarheadCost = Math.Max(0.0, warheadCount - 1) * MultipleWarheadMspCost;
            double decoyCost = Math.Max(0, input.NumDecoys) * DecoyMspCost;
            double optionalComponentsCost = (eccmLevel > 0.0 ? EccmMspCost : 0.0)
                + (atgModifier > 1.0 ? AtgMspCost : 0.0)
                + (input.HasRetargeting ? RetargetingMspCost : 0.0)
                + (input.HasLaserWarhead ? LaserWarheadMspCost : 0.0);

            OrdnanceStats? secondStageStats = null;
            double secondStageMsp = 0.0;
            double secondStageFuel = 0.0;

            // A second stage is used only when it is present and its count is positive. Its totals
            // are multiplied by that count.
            if (input.SecondStage != null && input.SecondStageCount > 0)
            {
                secondStageStats = CalculateInternal(input.SecondStage, registry, depth + 1);
                secondStageMsp = secondStageStats.TotalMsp * input.SecondStageCount;
                secondStageFuel = secondStageStats.FuelUnits * input.SecondStageCount;
            }

            // The warhead is zeroed whenever a second stage object is set, even if its count is 0.
            double warheadMsp = input.SecondStage != null ? 0.0 : Math.Max(0.0, input.WarheadMsp);

            double engineMsp;
            double enginePower;
            double engineCost;
            double fuelConsumptionRate;
            double fuelPerHour;

            // A missing engine, a ship decoy or a non-positive engine size all leave every engine
            // figure at 0. That zero engine power later forces a speed of 0 and a flight time of
            // 1.
            if (input.NoEngine || input.IsShipDecoy || input.EngineSizeMsp <= 0.0)
            {
                engineMsp = 0.0;
                enginePower = 0.0;
                engineCost = 0.0;
                fuelConsumptionRate = 0.0;
                fuelPerHour = 0.0;
            }
            else
            {
                engineMsp = input.EngineSizeMsp;
                double powerModifier = input.PowerModifier;
                double enginePowerTech = GetTechValue(registry, input.EnginePowerTechHandle, 0.0);
                double fuelEfficiencyTech = GetTechValue(registry, input.FuelEfficiencyTechHandle, 0.0);

                double thrustParameter = engineMsp / 20.0;
                double powerFuelFactor = Math.Pow(powerModifier, 2.5);
                // The thrust-modifier tech caps the power modifier. Going above the cap makes fuel
                // use grow much faster.
                double powerMultiplier = GetMaxPowerTechValue(registry, input.MaxEngineThrustModifierTechHandle);

                if (powerModifier > powerMultiplier && powerMultiplier > 0.0)
                {
                    // Example: modifier 1.5 with a cap of 1.25 multiplies the base 1.5^2.5 (about
                    // 2.76) by (0.25/1.25) × 4 + 1 = 1.8, giving about 4.96.
                    powerFuelFactor *= ((powerModifier - powerMultiplier) / powerMultiplier * 4.0) + 1.0;
                }

                enginePower = enginePowerTech > 0.0 ? Math.Round(enginePowerTech * thrustParameter * powerModifier, 2) : 0.0;
                // Smaller engines burn fuel less efficiently. A 4 MSP engine has a thrust
                // parameter of 0.2, so the square-root term is √50, about 7.07.
                fuelConsumptionRate = fuelEfficiencyTech > 0.0 ? fuelEfficiencyTech * powerFuelFactor * Math.Sqrt(10.0 / thrustParameter) : 0.0;
                fuelPerHour = enginePower * fuelConsumptionRate;
                engineCost = enginePower / 2.0;
                // Only engines run below full power get cheaper. At a modifier of 0.5 the cost is
                // halved, while a boosted engine keeps the plain power/2 cost.
                if (powerModifier < 1.0)
                {
                    engineCost *= powerModifier;
                }
            }

            double totalMsp = warheadMsp
                + Math.Max(0.0, input.FuelMsp)
                + Math.Max(0.0, input.ActiveSensorMsp)
                + Math.Max(0.0, input.ThermalSensorMsp)
                + Math.Max(0.0, input.EmSensorMsp)
                + Math.Max(0.0, input.GeoSensorMsp)
                + reactorMsp
                + engineMsp
                + multipleWarheadCost
                + decoyCost
                + optionalComponentsCost
                + secondStageMsp;

            if (input.IsShipDecoy)
            {
                // Ship decoys are never smaller than 5 MSP, and everything else is never smaller
                // than 1 MSP. This floor also keeps the speed division away from zero.
                totalMsp = Math.Max(5.0, totalMsp);
            }
            else
            {
                totalMsp = Math.Max(1.0, totalMsp);
            }

            // Example: engine power 1.5 on a 6 MSP missile gives 1.5 / 0.3 × 1000 = 5000.
            double speed = enginePower > 0.0
                ? Math.Min(Math.Round((enginePower / (totalMsp / 20.0)) * 1000.0, 1), MaxSpeed)
                : 0.0;

            // Each MSP of fuel holds 2500 units, rounded down, so 1.5 MSP gives 3750 units. The
            // second stages' fuel is added here, but only this stage's engine burns it in the
            // flight-time formula.
            double fuelUnits = Math.Floor(2500.0 * Math.Max(0.0, input.FuelMsp)) + secondStageFuel;
            // Flight time is fuel divided by hourly burn, times 3600. For example, 3750 units at
            // 75 per hour gives 180000. An unpowered stage gets a fixed 1.
            double flightTime = enginePower > 0.0 && fuelConsumptionRate > 0.0
                ? Math.Round((fuelUnits / (enginePower * fuelConsumptionRate)) * 3600.0, 1)
                : 1.0;
            double totalFlightTime = flightTime + (secondStageStats?.TotalFlightTime ?? 0.0);
            double primaryRange = speed * flightTime;
            // Range comes from this stage's speed and flight time, and the second stage's whole
            // range is added on top.
            double totalRange = primaryRange + (secondStageStats?.TotalRange ?? 0.0);

            // Decoys use a fixed multiplier and laser warheads report their strength separately.
            // Other missiles scale warhead MSP by warhead tech, which defaults to 1.
            double warheadStrength = input.IsShipDecoy
                ? warheadMsp * ShipDecoyWarheadMultiplier
                : input.HasLaserWarhead ? 0.0
                : warheadMsp * warheadTech;
            double laserWarheadStrength = input.HasLaserWarhead ? warheadMsp * laserWarheadTech : 0.0;
            // Enhanced radiation damage applies only to ordinary warheads. Decoys and laser
            // warheads get none.
            double radiationDamage = input.HasEnhancedRadiation && !input.IsShipDecoy && !input.HasLaserWarhead
                ? warheadMsp * radiationTech
                : 0.0;
            double laserImpactAtMinRange = input.HasLaserWarhead ? CalculateLaserImpact(laserWarheadStrength, input.MinDetonationRange) : 0.0;
            // The maximum range is never taken below the minimum range, so the far figure never
            // uses a nearer distance.
            double laserImpactAtMaxRange = input.HasLaserWarhead ? CalculateLaserImpact(laserWarheadStrength, Math.Max(input.MinDetonationRange, input.MaxDetonationRange)) : 0.0;

            // Example: active strength 0.5 at resolution 1 gives √(0.5 / 3.1416) × 1,000,000,
            // about 398942. The resolution enters with an exponent of 2/3.
            double sensorRange = activeStrength > 0.0 && input.SensorResolution > 0
                ? Math.Round(Math.Sqrt(activeStrength * Math.Pow(input.SensorResolution, 0.66666666666666663) / Pi) * 1000000.0, 0)
                : 0.0;
            // There are eleven material slots. Each AddMaterial call below adds to one slot, and
            // the slots are summed afterwards.
            double[] materialCosts = new double[11];
            // Example: total sensor strength 0.5 gives round(0.1) × 3 = 0.3, charged to slot 4
            // together with half the engine cost.
            double warheadSensitivityCost = Math.Round(Math.Round(totalSensorStrength / 5.0, 4) * 3.0, 3);
            double warheadMassForCost = totalSensorStrength;

            // Engine cost is split evenly between slots 4 and 8.
            AddMaterial(materialCosts, 4, engineCost / 2.0 + warheadSensitivityCost);
            AddMaterial(materialCosts, 8, engineCost / 2.0);
            AddMaterial(materialCosts, 10, Math.Max(0.0, input.FuelMsp));
            AddMaterial(materialCosts, 7, warheadMassForCost);
            if (input.HasRetargeting)
            {
                AddMaterial(materialCosts, 7, RetargetingMspCost);
            }
            if (atgModifier > 1.0)
            {
                AddMaterial(materialCosts, 7, atgModifier - 1.0);
            }
            if (input.HasLaserWarhead)
            {
                AddMaterial(materialCosts, 9, LaserWarheadMspCost * laserWarheadTech);
            }
            if (eccmLevel > 0.0)
            {
                AddMaterial(materialCosts, 2, eccmLevel / 20.0);
            }
            if (input.NumDecoys > 0)
            {
                // Decoys charge one unit per decoy here, although each takes only 0.1 MSP.
                AddMaterial(materialCosts, 2, input.NumDecoys);
            }
            if (multipleWarheadCost > 0.0)
            {
                AddMaterial(materialCosts, 3, multipleWarheadCost);
            }
            if (input.IsShipDecoy)
            {
                AddMaterial(materialCosts, 2, ShipDecoyCostMultiplier * warheadMsp);
            }
            else
            {
                // Non-decoy missiles pay a quarter of their ordinary warhead strength. Laser
                // warheads have an ordinary strength of 0, so they pay nothing here and are
                // charged in slot 9 instead.
                AddMaterial(materialCosts, 3, warheadStrength / 4.0);
            }

            double missileCost = 0.0;
            for (int i = 0; i < materialCosts.Length; i++)
            {
                missileCost += materialCosts[i];
            }

            if (secondStageStats != null)
            {
                // The second stage's cost already includes its own materials. It is multiplied by
                // the stage count but is not spread into this stage's material slots.
                missileCost += secondStageStats.Cost * input.SecondStageCount;
            }

            // Example: a cost of 10 at a 100% research rate gives √250000 = 500. The result is
            // truncated to an integer, and a negative rate counts as 0.
            int developmentCost = (int)(Math.Sqrt(missileCost * 25000.0) * (Math.Max(0.0, input.ResearchRatePercent) / 100.0));

            // Laser strength is included, so a laser-only missile is still classed as armed.
            OrdnanceType ordnanceType = Classify(input, totalMsp, reactorMsp, warheadStrength + laserWarheadStrength);

            return new OrdnanceStats
            {
                OrdnanceType = ordnanceType,
                TotalMsp = totalMsp,
                TotalTons = totalMsp * TonsPerMsp,
                ReactorMsp = reactorMsp,
                EngineMsp = engineMsp,
                EnginePower = enginePower,
                EngineCost = engineCost,
                FuelConsumptionRate = fuelConsumptionRate,
                FuelPerHour = fuelPerHour,
                FuelUnits = fuelUnits,
                Speed = speed,
                Range = primaryRange,
                TotalRange = totalRange,
                FlightTime = flightTime,
                TotalFlightTime = totalFlightTime,
                WarheadStrength = warheadStrength,
                RadiationDamage = radiationDamage,
                LaserWarheadStrength = laserWarheadStrength,
                LaserImpactAtMinRange = laserImpactAtMinRange,
                LaserImpactAtMaxRange = laserImpactAtMaxRange,
                Cost = missileCost,
                DevelopmentCost = developmentCost,
                ActiveSensorStrength = activeStrength,
                ThermalSensorStrength = thermalStrength,
                EmSensorStrength = emStrength,
                GeoSensorStrength = geoStrength,
                TotalSensorStrength = totalSensorStrength,
                SensorRange = sensorRange,
                EmSensitivity = emSensorTech,
                AtgModifier = atgModifier,
                EccmLevel = eccmLevel,
                GroundAp = 0.0,
                GroundDamage = 0.0,
                GroundShots = 0.0,
                MaterialCosts = materialCosts
            };
        }

        private static OrdnanceStats CalculateFighterPod(MissileDesignInput input)
        {
            // Pods are at least 1 MSP. They have no engine, fuel or sensors, and their cost is a
            // fifth of their size, all placed in a single material slot.
            double warheadMsp = Math.Max(1.0, input.WarheadMsp);
            double[] materialCosts = new double[11];
            double cost = Math.Round(warheadMsp / 5.0, 3);
            AddMaterial(materialCosts, VendariteIndex, cost);

            OrdnanceType ordnanceType;
            double groundAp;
            double groundDamage;
            double groundShots;

            if (input.IsBombardmentPod)
            {
                ordnanceType = OrdnanceType.BombardmentPod;
                groundAp = Math.Max(1.0, Math.Round(warheadMsp / 2.0, 1));
                groundDamage = Math.Round(warheadMsp * 2.0, 1);
                // Example: a 4 MSP bombardment pod gets AP 2, damage 8 and 3 shots.
                groundShots = Math.Max(1.0, Math.Round(warheadMsp * 0.75, 0, MidpointRounding.AwayFromZero));
            }
            else if (input.IsAutocannonPod)
            {
                ordnanceType = OrdnanceType.AutocannonPod;
                groundAp = Math.Max(1.0, Math.Round(warheadMsp / 4.0, 1));
                groundDamage = Math.Max(1.0, Math.Round(warheadMsp * 1.25, 1));
                // Example: a 4 MSP autocannon pod gets AP 1, damage 5 and 8 shots. Shot counts
                // round halves away from zero.
                groundShots = Math.Max(1.0, Math.Round(warheadMsp * 2.0, 0, MidpointRounding.AwayFromZero));
            }
            else
            {
                ordnanceType = OrdnanceType.AirToAirPod;
                groundAp = 0.0;
                // Air-to-air pods have no armour penetration. A 2 MSP pod gets damage 2 and 6
                // shots.
                groundDamage = Math.Max(1.0, Math.Round(warheadMsp, 1));
                groundShots = Math.Max(1.0, Math.Round(warheadMsp * 3.0, 0, MidpointRounding.AwayFromZero));
            }

            return new OrdnanceStats
            {
                OrdnanceType = ordnanceType,
                TotalMsp = warheadMsp,
                TotalTons = warheadMsp * TonsPerMsp,
                FlightTime = 1.0,
                TotalFlightTime = 1.0,
                Cost = cost,
                DevelopmentCost = (int)(Math.Sqrt(cost * 25000.0) * (Math.Max(0.0, input.ResearchRatePercent) / 100.0)),
                GroundAp = groundAp,
                GroundDamage = groundDamage,
                GroundShots = groundShots,
                MaterialCosts = materialCosts
            };
        }

        private static double GetMaxPowerTechValue(Torlavan.Api.Data.IGameRegistry? registry, int enginePowerTechHandle)
        {
            // With no thrust-modifier tech the cap is 1, so any power modifier above 1 takes the
            // fuel penalty.
            if (enginePowerTechHandle < 0)
            {
                return 1.0;
            }

            return GetTechValue(registry, enginePowerTechHandle, 1.0);
        }

        private static double CalculateSensorStrength(double sensorMsp, double techValue)
        {
            // Sensors smaller than 0.25 MSP, or sensors without tech, contribute nothing. Example:
            // 1 MSP at tech 10 gives 0.5.
            if (sensorMsp < 0.25 || techValue <= 0.0)
            {
                return 0.0;
            }

            return Math.Round(sensorMsp * techValue * 0.05, 2);
        }

        private static double GetTechValue(Torlavan.Api.Data.IGameRegistry? registry, int handle, double defaultValue)
        {
            if (handle < 0)
            {
                return defaultValue;
            }

            // A handle of -1 or lower skips the lookup. A lookup result of 0 also falls back to
            // the default, so 0 can never be a real tech value here.
            double value = TechnologyRegistry.GetAdditionalInfo(registry, handle, 1);
            return value != 0.0 ? value : defaultValue;
        }

        private static OrdnanceType Classify(MissileDesignInput input, double totalMsp, double reactorMsp, double warheadStrength)
        {
            if (input.IsBombardmentPod) return OrdnanceType.BombardmentPod;
            if (input.IsAutocannonPod) return OrdnanceType.AutocannonPod;
            if (input.IsAirToAirPod) return OrdnanceType.AirToAirPod;
            if (input.IsShipDecoy) return OrdnanceType.ShipDecoy;

            // An unarmed design with no reactor and no sensor MSP is treated as a stage. If it
            // carries any sensor or reactor, it is a buoy.
            if (warheadStrength <= 0.0)
            {
                if (!(reactorMsp > 0.0) && !(input.ActiveSensorMsp > 0.0) && !(input.ThermalSensorMsp > 0.0)
                    && !(input.EmSensorMsp > 0.0) && !(input.GeoSensorMsp > 0.0))
                {
                    return OrdnanceType.MissileStage;
                }

                return OrdnanceType.Buoy;
            }

            // Armed missiles under 4 MSP count as anti-missile, and those of 4 MSP or more count
            // as anti-ship.
            return totalMsp < 4.0 ? OrdnanceType.AntiMissileMissile : OrdnanceType.AntiShipMissile;
        }

        private static void AddMaterial(double[] materialCosts, int index, double amount)
        {
            // Indexes outside the array and non-positive amounts are ignored, so the negative
            // inputs already clamped above can never reduce a slot.
            if (index < 0 || index >= materialCosts.Length || amount <= 0.0)
            {
                return;
            }

            materialCosts[index] += amount;
        }

        private static bool IsFighterPod(MissileDesignInput input)
        {
            return input.IsBombardmentPod || input.IsAutocannonPod || input.IsAirToAirPod;
        }

        private static double CalculateLaserImpact(double laserWarheadStrength, int detonationRange)
        {
            if (laserWarheadStrength <= 0.0)
            {
                return 0.0;
            }

            // The detonation range is divided by 10000, with negatives treated as 0. Example:
            // strength 10 at 30000 gives 10 / √4 = 5.0.
            double distance = Math.Max(0.0, detonationRange) / 10000.0;
            return Math.Round(laserWarheadStrength / Math.Sqrt(1.0 + distance), 3);
        }
    }
}
