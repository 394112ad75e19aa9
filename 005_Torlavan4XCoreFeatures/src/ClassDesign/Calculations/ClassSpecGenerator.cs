/*
 * Builds a multi-line summary of a ship class design, with each figure and name wrapped in an HTML
 * span, from the class, its computed stats and its list of component aggregates. Generate walks
 * the components once and sorts each into one category, using the lower-cased category id text or
 * a 0/1 stat flag. A sorted component either adds a formatted row to that category's list or adds
 * its capacities to running totals. Generate then writes five header lines, the category rows in a
 * fixed order, capacity lines that take the larger of the stats figure and the component sum, the
 * materials line, an optional warning and the classification footer. The formatting helpers are
 * stateless: each returns a line or appends to a list or builder it is given, and all numbers pass
 * through the shared rounding helpers. Stats are read from string-keyed dictionaries in which a
 * missing key counts as zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Torlavan4X.Core.Features.ClassDesign.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Calculations
{
    /// <summary>
    /// Generates the HTML-formatted class specification summary, one line per entry.
    /// </summary>
    public static class ClassSpecGenerator
    {
        /// <summary>
        /// Wraps one value in the accent span used for every figure and name in the summary. The
        /// text is escaped first, so a value containing markup shows as literal characters rather
        /// than HTML.
        /// </summary>
        private static string Val(string value)
        {
            return "<span class=\"ps-text-accent\">" + Encode(value) + "</span>";
        }

        /// <summary>
        /// Escapes only the ampersand and the angle brackets, which is enough for text placed
        /// between tags. The ampersand is replaced first so the entities added by the later
        /// replacements are not escaped again: "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b".
        /// A null value yields an empty string.
        /// </summary>
        private static string Encode(string value)
        {
            return value?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") ?? "";
        }

        /// <summary>
        /// Gathers flags, totals and per-category rows in one pass over the components, then
        /// appends everything in a fixed sequence. Lines are separated by Environment.NewLine
        /// through AppendLine. Only a false isClassBuildable adds the warning line, and
        /// renamePrefix changes only the first line.
        /// </summary>
        public static string Generate(
            ShipClass shipClass,
            ShipClassStats stats,
            CalculationInput input,
            string hullDescription,
            string renamePrefix = "",
            ClassBuildCost buildCost = default,
            bool isClassBuildable = true)
        {
            var sb = new StringBuilder();
            // A null component list is treated as empty, so the header, fuel and footer lines are
            // still produced for a class with no components.
            var components = input.Components ?? new List<ComponentAggregate>();

            // -- Track categories for conditional line generation --
            var engineLines = new List<string>();
            var jumpDriveLines = new List<string>();
            var shieldLines = new List<string>();
            var powerPlantLines = new List<string>();
            var directFireLines = new List<string>();
            var beamLines = new List<string>();
            var missileLauncherLines = new List<string>();
            var missileFireControlLines = new List<string>();
            var activeSensorLines = new List<string>();
            var thermalSensorLines = new List<string>();
            var emSensorLines = new List<string>();
            var graviSurveyLines = new List<string>();
            var geoSurveyLines = new List<string>();
            var elintLines = new List<string>();
            var miscLines = new List<string>();

            // These flags and totals are filled during the component loop and read only after it,
            // so the header lines can reflect components found anywhere in the list.
            bool hasPrototype = false;
            bool hasJumpDrive = false;
            double jumpSquadronSize = 0;
            double jumpDistance = 0;
            bool jumpDriveCommercial = false;
            bool hasBridge = false;
            bool hasAuxControl = false;
            bool hasMainEngineering = false;
            bool hasCIC = false;
            bool hasSciDept = false;
            bool hasFlagBridge = false;
            bool hasPFC = false;
            bool hasDiplomacy = false;

            // Accumulators
            double totalCommandAndControl = 0;
            double totalHangarCapacity = 0;
            double totalTroopCapacity = 0;
            bool anyDropCapable = false;
            bool anyBoardingCapable = false;
            double totalMagazineCapacity = 0;
            double totalMagazineMaxSize = 0;
            double totalCargoCapacity = 0;
            double totalColonistCapacity = 0;
            double totalCryoCapacity = 0;
            double totalHabitationCapacity = 0;
            double totalPassengerCapacity = 0;
            double totalCargoShuttleMultiplier = 0;
            bool hasTractorBeam = false;
            double totalJumpStabDays = 0;
            double totalRepairCapacity = 0;
            double totalFuelHarvesterModules = 0;
            double totalFuelHarvesterRate = 0;
            double totalTerraformerModules = 0;
            double totalTerraformerRate = 0;
            double totalOrbitalMinerModules = 0;
            double totalOrbitalMinerRate = 0;
            double totalMaintenanceModules = 0;
            double totalMaintenanceModuleTons = 0;
            double totalSalvagerModules = 0;
            double totalSalvagerTons = 0;
            bool hasOrdnanceTransferHub = false;
            double totalBioEnergy = 0;
            double totalTransferRate = 0;
            double cloakReductionPct = 0;
            double totalEwSensor = 0;
            double totalEwFireControl = 0;
            double totalEwMissile = 0;
            double totalFlightBerths = 0;

            // Each aggregate carries a design, a string-keyed stat dictionary and a quantity. Rows
            // are written once per aggregate, while capacities are multiplied by the quantity.
            foreach (var agg in components)
            {
                var def = agg.Design;
                var s = agg.Stats;
                int qty = agg.Quantity;

                string compName = def.ComponentName.ToString();
                // The category id text is lower-cased once, so every substring test below ignores
                // case.
                string fullCatLower = def.CategoryId.ToString().ToLowerInvariant();
                double sizeHs = GetStat(s, "size_hs");

                // The class gets the (P) marker on its first line only when a component has status
                // Available and an is_prototype flag above 0.5. Stat flags throughout are read as
                // true above 0.5, so stored 0/1 values work as booleans.
                if (agg.Status == Features.ComponentDesigner.Components.DesignState.Available && GetStat(s, "is_prototype") > 0.5)
                    hasPrototype = true;

                // The chain is ordered and the first match wins, so each aggregate lands in
                // exactly one category. A category id containing both "engine" and "jump" goes to
                // the engine rows when engine_power is positive and to the jump drive branch
                // otherwise. Each test accepts either a match on the category name or an explicit
                // stat flag.
                if (fullCatLower.Contains("engine") && GetStat(s, "engine_power") > 0)
                {
                    FormatEngineLine(compName, s, qty, engineLines);
                }
                else if (fullCatLower.Contains("jump") || GetStat(s, "is_jump_drive") > 0.5)
                {
                    // Each jump drive met overwrites these header values. With several jump
                    // drives, the JR text on line two uses the last one in the list, while every
                    // drive still gets its own row.
                    hasJumpDrive = true;
                    jumpSquadronSize = GetStat(s, "jump_squadron_size");
                    jumpDistance = GetStat(s, "jump_distance");
                    jumpDriveCommercial = GetStat(s, "is_commercial") > 0.5;
                    FormatJumpDriveLine(compName, s, jumpDriveLines);
                }
                else if (fullCatLower.Contains("shield") || (GetStat(s, "shield_strength") > 0 && fullCatLower.Contains("defen")))
                {
                    FormatShieldLine(compName, s, qty, shieldLines);
                }
                else if ((fullCatLower.Contains("power") && fullCatLower.Contains("plant")) || GetStat(s, "is_power_plant") > 0.5)
                {
                    FormatPowerPlantLine(compName, s, qty, powerPlantLines);
                }
                else if ((fullCatLower.Contains("fire") && fullCatLower.Contains("control") && !fullCatLower.Contains("missile")) || GetStat(s, "is_direct_fire_control") > 0.5)
                {
                    // Category text containing "missile" is excluded here so that missile fire
                    // controls fall through to their own branch further down. The
                    // is_direct_fire_control flag still routes a component here whatever its
                    // category text.
                    FormatDirectFireControlLine(compName, s, qty, directFireLines);
                }
                else if (IsBeamWeaponCategory(fullCatLower) || GetStat(s, "is_beam_weapon") > 0.5)
                {
                    FormatBeamWeaponLine(compName, s, qty, beamLines);
                }
                else if ((fullCatLower.Contains("missile") && fullCatLower.Contains("launcher")) || GetStat(s, "is_missile_launcher") > 0.5)
                {
                    // Launchers are tested before missile fire control, so a category naming both
                    // "missile" and "launcher" is never treated as fire control.
                    FormatMissileLauncherLine(compName, s, qty, missileLauncherLines);
                }
                else if ((fullCatLower.Contains("missile") && fullCatLower.Contains("fire") && fullCatLower.Contains("control")) || GetStat(s, "is_missile_fire_control") > 0.5)
                {
                    FormatMissileFireControlLine(compName, s, qty, missileFireControlLines);
                }
                else if ((fullCatLower.Contains("active") && fullCatLower.Contains("sensor")) || GetStat(s, "is_active_sensor") > 0.5)
                {
                    FormatActiveSensorLine(compName, s, qty, activeSensorLines);
                }
                else if ((fullCatLower.Contains("thermal") && fullCatLower.Contains("sensor")) || GetStat(s, "is_thermal_sensor") > 0.5)
                {
                    FormatThermalSensorLine(compName, s, qty, thermalSensorLines);
                }
                else if ((fullCatLower.Contains("em") && fullCatLower.Contains("sensor")) || GetStat(s, "is_em_sensor") > 0.5)
                {
                    FormatEMSensorLine(compName, s, qty, emSensorLines);
                }
                else if ((fullCatLower.Contains("grav") && fullCatLower.Contains("survey")) || GetStat(s, "is_grav_survey") > 0.5)
                {
                    // Grav and geo survey rows share one formatter and one label and differ only
                    // in the list they go to.
                    FormatSurveyLine(compName, s, qty, "Survey Points Per Hour", graviSurveyLines);
                }
                else if ((fullCatLower.Contains("geo") && fullCatLower.Contains("survey")) || GetStat(s, "is_geo_survey") > 0.5)
                {
                    FormatSurveyLine(compName, s, qty, "Survey Points Per Hour", geoSurveyLines);
                }
                else if (fullCatLower.Contains("elint") || GetStat(s, "is_elint") > 0.5)
                {
                    FormatElintLine(compName, s, qty, elintLines);
                }
                else
                {
                    // Everything not caught above lands here: control stations, capacity modules
                    // and any other component. The station flags are read once so they serve both
                    // the line-four tags and the decision whether to list the component as a
                    // miscellaneous row.
                    double iBridge = GetStat(s, "is_bridge");
                    double iAux = GetStat(s, "is_auxiliary_control");
                    double iEng = GetStat(s, "is_engineering");
                    double iCic = GetStat(s, "is_cic");
                    double iSci = GetStat(s, "is_science_dept");
                    double iFlag = GetStat(s, "is_flag_bridge");
                    double iPfc = GetStat(s, "is_primary_flight_control");
                    double iDip = GetStat(s, "is_diplomacy");

                    if (iBridge > 0.5) hasBridge = true;
                    if (iAux > 0.5) hasAuxControl = true;
                    if (iEng > 0.5) hasMainEngineering = true;
                    if (iCic > 0.5) hasCIC = true;
                    if (iSci > 0.5) hasSciDept = true;
                    if (iFlag > 0.5) hasFlagBridge = true;
                    if (iPfc > 0.5) hasPFC = true;
                    if (iDip > 0.5) hasDiplomacy = true;

                    // Command-and-control values from all aggregates are summed with quantity. The
                    // sum becomes the Control Rating on line four.
                    double cAc = GetStat(s, "command_and_control");
                    totalCommandAndControl += cAc * qty;

                    totalHangarCapacity += GetStat(s, "hangar_capacity") * qty;
                    totalTroopCapacity += GetStat(s, "troop_capacity") * qty;
                    if (GetStat(s, "is_drop_capable") > 0.5) anyDropCapable = true;
                    if (GetStat(s, "is_boarding_capable") > 0.5) anyBoardingCapable = true;

                    totalMagazineCapacity += GetStat(s, "magazine_capacity") * qty;
                    totalMagazineMaxSize += GetStat(s, "magazine_max_size") * qty;
                    totalCargoCapacity += GetStat(s, "cargo_capacity") * qty;
                    // Colonist capacity goes through ShipClassCalculator.NormalizeColonistCapacity
                    // before scaling by quantity, while the other capacities here are summed as
                    // stored.
                    totalColonistCapacity += ShipClassCalculator.NormalizeColonistCapacity(GetStat(s, "colonist_capacity")) * qty;
                    totalCryoCapacity += GetStat(s, "cryo_capacity") * qty;
                    totalHabitationCapacity += GetStat(s, "habitation_capacity") * qty;
                    totalPassengerCapacity += GetStat(s, "passenger_capacity") * qty;
                    totalCargoShuttleMultiplier += GetStat(s, "cargo_shuttle_multiplier") * qty;
                    if (GetStat(s, "is_tractor_beam") > 0.5) hasTractorBeam = true;

                    totalJumpStabDays += GetStat(s, "jump_stabilisation_days") * qty;
                    totalRepairCapacity += GetStat(s, "repair_capacity") * qty;
                    totalFuelHarvesterModules += GetStat(s, "fuel_harvester_modules") * qty;
                    totalFuelHarvesterRate += GetStat(s, "fuel_harvester_rate") * qty;
                    totalTerraformerModules += GetStat(s, "terraformer_modules") * qty;
                    totalTerraformerRate += GetStat(s, "terraformer_rate") * qty;
                    totalOrbitalMinerModules += GetStat(s, "orbital_miner_modules") * qty;
                    totalOrbitalMinerRate += GetStat(s, "orbital_miner_rate") * qty;
                    totalMaintenanceModules += GetStat(s, "maintenance_modules") * qty;
                    totalMaintenanceModuleTons += GetStat(s, "maintenance_module_tons") * qty;
                    totalSalvagerModules += GetStat(s, "salvager_modules") * qty;
                    totalSalvagerTons += GetStat(s, "salvager_tons_per_day") * qty;
                    if (GetStat(s, "is_ordnance_transfer_hub") > 0.5) hasOrdnanceTransferHub = true;
                    totalBioEnergy += GetStat(s, "bio_energy") * qty;
                    totalTransferRate += GetStat(s, "transfer_rate_lph") * qty;

                    // Cloak reduction is not summed: each positive value replaces the previous
                    // one, so the last cloaking component in the list sets the displayed
                    // percentage.
                    double c = GetStat(s, "cloak_reduction_pct");
                    if (c > 0) cloakReductionPct = c;

                    totalEwSensor += GetStat(s, "ew_sensor") * qty;
                    totalEwFireControl += GetStat(s, "ew_fire_control") * qty;
                    totalEwMissile += GetStat(s, "ew_missile") * qty;

                    totalFlightBerths += GetStat(s, "flight_crew_berths") * qty;

                    // Components with any station flag, and fuel-category components with a
                    // positive fuel_capacity, are kept out of the miscellaneous rows. Every other
                    // component in this branch gets a row, even when it also added to a capacity
                    // total.
                    bool isMajorCat = false;
                    if (iBridge > 0.5 || iAux > 0.5 || iEng > 0.5 || iCic > 0.5 || iSci > 0.5 || iFlag > 0.5 || iPfc > 0.5 || iDip > 0.5) isMajorCat = true;
                    if (isMajorCat == false)
                    {
                        // A missing fuel_capacity leaves the component as miscellaneous. So does a
                        // positive fuel_capacity on a category whose id lacks "fuel".
                        if (s.TryGetValue("fuel_capacity", out var fCap) && fCap > 0 && fullCatLower.Contains("fuel")) isMajorCat = true;
                    }

                    if (!isMajorCat)
                    {
                        FormatMiscLine(compName, qty, miscLines);
                    }
                }
            }

            // Compute total tonnage
            double tonnage = Math.Ceiling(stats.FinalSizeHS * 50.0);

            // Format header block lines
            sb.AppendLine(FormatLine1(shipClass, stats, hullDescription, renamePrefix, hasPrototype, tonnage));
            // The header is always five lines in this order: identity and signatures, speed and
            // protection, maintenance, command, deployment.
            sb.AppendLine(FormatLine2(shipClass, stats, hasJumpDrive, jumpSquadronSize, jumpDistance, jumpDriveCommercial));
            sb.AppendLine(FormatLine3(shipClass, stats, input));
            sb.AppendLine(FormatLine4(shipClass, stats, hasBridge, hasAuxControl, hasMainEngineering, hasCIC, hasSciDept, hasFlagBridge, hasPFC, hasDiplomacy, totalCommandAndControl));
            sb.AppendLine(FormatLine5(shipClass, stats, totalFlightBerths));

            // Engines and fuel range
            foreach (string row in engineLines) sb.AppendLine(row);
            // FormatFuelRangeLine returns an empty string for a class without fuel capacity.
            // AppendLine still writes a line break for it, so an empty line then sits between the
            // engine rows and the next section.
            sb.AppendLine(FormatFuelRangeLine(stats));

            // Jump Drives
            foreach (string row in jumpDriveLines) sb.AppendLine(row);

            // Shields
            foreach (string row in shieldLines) sb.AppendLine(row);

            // Power Plants
            foreach (string row in powerPlantLines) sb.AppendLine(row);

            // Fire Control
            foreach (string row in directFireLines) sb.AppendLine(row);

            // Beam Weapons
            foreach (string row in beamLines) sb.AppendLine(row);

            // Missile Launchers
            foreach (string row in missileLauncherLines) sb.AppendLine(row);

            // Missile Fire Control
            foreach (string row in missileFireControlLines) sb.AppendLine(row);

            // Active Sensors
            foreach (string row in activeSensorLines) sb.AppendLine(row);

            // Thermal Sensors
            foreach (string row in thermalSensorLines) sb.AppendLine(row);

            // EM Sensors
            foreach (string row in emSensorLines) sb.AppendLine(row);

            // Grav Surveys
            foreach (string row in graviSurveyLines) sb.AppendLine(row);

            // Geo Surveys
            foreach (string row in geoSurveyLines) sb.AppendLine(row);

            // ELINT
            foreach (string row in elintLines) sb.AppendLine(row);
            // When no ELINT component produced a row but the stats carry a positive ELINTRating, a
            // single summary row shows the rating instead.
            if (stats.ELINTRating > 0 && elintLines.Count == 0)
                sb.AppendLine($"ELINT Rating {Val(FormatCommaInteger(stats.ELINTRating))}");

            // Miscellaneous
            foreach (string row in miscLines) sb.AppendLine(row);

            // Conditional Sections
            AppendConditionalSections(sb, stats, totalHangarCapacity, totalTroopCapacity, anyDropCapable, anyBoardingCapable, totalMagazineCapacity, totalMagazineMaxSize, totalCargoCapacity, totalColonistCapacity, totalCryoCapacity, totalHabitationCapacity, totalPassengerCapacity, totalCargoShuttleMultiplier, hasTractorBeam, totalJumpStabDays, totalRepairCapacity, totalFuelHarvesterModules, totalFuelHarvesterRate, totalTerraformerModules, totalTerraformerRate, totalOrbitalMinerModules, totalOrbitalMinerRate, totalMaintenanceModules, totalMaintenanceModuleTons, totalSalvagerModules, totalSalvagerTons, hasOrdnanceTransferHub, totalBioEnergy, totalTransferRate, cloakReductionPct, totalEwSensor, totalEwFireControl, totalEwMissile);

            // Build cost and buildability warning
            AppendBuildCostSection(sb, buildCost);
            // Materials and the buildability warning come after all capability lines and before
            // the classification footer.
            AppendBuildabilityWarning(sb, isClassBuildable);

            // Classification footer
            sb.AppendLine(FormatFooterLine1(shipClass, stats));
            // The space station line is added only for station classes; the other two footer lines
            // are always written.
            if (shipClass.StationClass) sb.AppendLine(FormatFooterLine2());
            sb.AppendLine(FormatFooterLine3(shipClass));

            // Trimming removes the line break left by the last AppendLine, so the result has no
            // trailing empty line. All trailing carriage returns and line feeds are stripped.
            return sb.ToString().TrimEnd('\r', '\n');
        }

        // =====================================================================
        // FORMATTING HELPERS
        // =====================================================================

        internal static string FormatLine1(ShipClass shipClass, ShipClassStats stats, string hullDescription,
                                          string renamePrefix, bool hasPrototype, double tonnage)
        {
            // With a rename prefix, the class name and hull move into parentheses after the
            // prefix, separated by two spaces, as in "Prefix  (Name class Hull)". The (P) marker
            // is appended after any parentheses.
            string label;
            if (!string.IsNullOrEmpty(renamePrefix))
                label = $"{Val(renamePrefix)}  ({Val(shipClass.ClassName.ToString())} class {Val(hullDescription)})";
            else
                label = $"{Val(shipClass.ClassName.ToString())} class {Val(hullDescription)}";

            if (hasPrototype)
                label = $"{label} (P)";

            // Tonnage arrives from Generate as FinalSizeHS times 50 rounded up: 12.25 HS gives
            // 612.5 and then 613 tons. Build cost keeps one decimal, while the other figures are
            // whole numbers with group separators.
            string tonsStr = Val(FormatCommaInteger(tonnage));
            string crewStr = Val(FormatCommaInteger(stats.CrewTotal));
            string bpStr = Val(FormatDecimal(stats.TotalBuildCost, 1));
            string crossStr = Val(FormatCommaInteger(Math.Max(stats.CrossSection, 0.3)));
            string thermStr = Val(FormatCommaInteger(stats.ThermalSignature));
            string emStr = Val(FormatCommaInteger(stats.EMSignature));

            return $"{label}      {tonsStr} tons       {crewStr} Crew       {bpStr} BP       TCS {crossStr}    TH {thermStr}    EM {emStr}";
        }

        /// <summary>
        /// Line two is built from fragments joined with no separator, so the leading spaces in each
        /// fragment set the gaps between columns.
        /// </summary>
        internal static string FormatLine2(ShipClass shipClass, ShipClassStats stats,
                                          bool hasJumpDrive, double jumpSquadronSize, double jumpDistance, bool jumpDriveCommercial)
        {
            var parts = new List<string>();

            // Speed is capped at 270,000 km/s before truncation to an integer, so any higher
            // computed speed displays as 270000. No group separator is used here, unlike tonnage.
            int speedVal = (int)Math.Min(stats.Speed, 270000.0);
            parts.Add($"{Val(speedVal.ToString())} km/s");

            // The JR fragment appears only when Generate saw a jump drive. It shows squadron size
            // then distance, both truncated, followed by (C) when that drive is flagged
            // commercial.
            if (hasJumpDrive)
            {
                string jrText = "JR " + Val(((int)jumpSquadronSize).ToString()) + "-" + Val(((int)jumpDistance).ToString());
                if (jumpDriveCommercial)
                    jrText += "(C)";
                parts.Add($"    {jrText}");
            }

            // NoArmour takes precedence over thickness. Otherwise thickness and width are shown
            // truncated, and a zero or negative thickness prints 0-0.
            if (shipClass.NoArmour)
            {
                parts.Add("      No Armour");
            }
            else if (shipClass.ArmourThickness > 0)
            {
                parts.Add("      Armour " + Val(((int)shipClass.ArmourThickness).ToString()) + "-" + Val(((int)shipClass.ArmourWidth).ToString()));
            }
            else
            {
                parts.Add("      Armour " + Val("0") + "-" + Val("0"));
            }

            // Shield strength and recharge come from the aggregated stats and are truncated toward
            // zero, so 2.9 shows as 2.
            int shVal = (int)stats.ShieldStrength;
            int rgVal = (int)stats.ShieldRecharge;
            parts.Add("       Shields " + Val(shVal.ToString()) + "-" + Val(rgVal.ToString()));

            parts.Add("       HTK " + Val(((int)stats.HTK).ToString()));

            // Sensor figures are shown in the fixed order thermal/EM/grav/geo, each truncated; a
            // class with none prints 0/0/0/0.
            int thSen = (int)stats.MaxThermalSensor;
            int emSen = (int)stats.MaxEMSensor;
            int grvSen = (int)stats.GravSurveyPoints;
            int geoSen = (int)stats.GeoSurveyPoints;
            parts.Add($"      Sensors {Val(thSen.ToString())}/{Val(emSen.ToString())}/{Val(grvSen.ToString())}/{Val(geoSen.ToString())}");

            // DCR shows the damage control rating and percentage truncated. PPV is the only figure
            // on this line kept to two decimals.
            int dcrVal = (int)stats.DamageControlRating;
            int dctVal = (int)stats.DamageControlPct;
            parts.Add("      DCR " + Val(dcrVal.ToString()) + "-" + Val(dctVal.ToString()));

            parts.Add("      PPV " + Val(FormatDecimal(stats.PPV, 2)));

            return string.Join("", parts);
        }

        /// <summary>
        /// Picks one of three maintenance layouts. A non-military class with engineering space gets
        /// only MSP and Max Repair. A class with no engineering space gets MSP with failure rates.
        /// A military class with engineering space gets the full line with maintenance life and
        /// one- and five-year costs.
        /// </summary>
        internal static string FormatLine3(ShipClass shipClass, ShipClassStats stats, CalculationInput input)
        {
            bool isMilitary = DetermineMilitaryForSpec(shipClass, stats, input);
            double civEngHS = stats.TotalEngineeringHS;

            // The military test is recomputed from the components rather than read from the class.
            // The engineering size comes from stats.TotalEngineeringHS, not from the component sum
            // built inside DetermineMilitaryForSpec.
            if (!isMilitary && civEngHS > 0)
            {
                string mspVal = FormatCommaInteger(stats.MSPStored);
                string repVal = FormatDecimal(stats.MaxRepair, 1);
                return $"MSP {Val(mspVal)}    Max Repair {Val(repVal)} MSP";
            }

            // Reached by any class with zero or negative engineering size, military or not. AFR is
            // truncated, while IFR keeps one decimal.
            if (civEngHS <= 0)
            {
                string mspVal = FormatCommaInteger(stats.MSPStored);
                return $"MSP {Val(mspVal)}    AFR {Val(((int)stats.MaintenanceAFR).ToString())}%    IFR {Val(FormatDecimal(stats.MaintenanceIFR, 1))}%";
            }

            // Only a military class with positive engineering size reaches this layout.
            string maintLife = FormatDecimal(stats.MaintLifeYears, 2);
            string msp = FormatCommaInteger(stats.MSPStored);
            string afr = $"{(int)stats.MaintenanceAFR}%";
            string ifr = FormatDecimal(stats.MaintenanceIFR, 1) + "%";
            string oneYr = FormatCommaInteger(stats.OneYearCost);
            string fiveYr = FormatCommaInteger(stats.FiveYearCost);
            string maxRepair = FormatDecimal(stats.MaxRepair, 1);

            return $"Maint Life {Val(maintLife)} Years     MSP {Val(msp)}    AFR {Val(afr)}    IFR {Val(ifr)}    1YR {Val(oneYr)}    5YR {Val(fiveYr)}    Max Repair {Val(maxRepair)} MSP";
        }

        /// <summary>
        /// Writes rank and control rating first, then one tag for each station present. The tags
        /// always follow the order BRG, AUX, ENG, CIC, SCI, FLG, PFC, DIP, whatever the order of
        /// the components.
        /// </summary>
        internal static string FormatLine4(ShipClass shipClass, ShipClassStats stats,
                                          bool hasBridge, bool hasAuxControl, bool hasMainEngineering,
                                          bool hasCIC, bool hasSciDept, bool hasFlagBridge, bool hasPFC,
                                          bool hasDiplomacy, double commandAndControl)
        {
            string rankName = DetermineRankName(hasBridge, hasAuxControl, hasMainEngineering, hasCIC,
                                               hasSciDept, hasFlagBridge, hasPFC, hasDiplomacy, shipClass.SeniorCO);
            // A zero or negative command-and-control sum shows as Control Rating 1. A positive sum
            // is truncated, so 2.7 shows as 2.
            int crVal = commandAndControl > 0 ? (int)commandAndControl : 1;

            var parts = new StringBuilder();
            parts.Append($"{Val(rankName)}    Control Rating {Val(crVal.ToString())}");

            if (hasBridge) parts.Append("   BRG");
            if (hasAuxControl) parts.Append("   AUX");
            if (hasMainEngineering) parts.Append("   ENG");
            if (hasCIC) parts.Append("   CIC");
            if (hasSciDept) parts.Append("   SCI");
            if (hasFlagBridge) parts.Append("   FLG");
            if (hasPFC) parts.Append("   PFC");
            if (hasDiplomacy) parts.Append("   DIP");

            return parts.ToString();
        }

        /// <summary>
        /// Only the deployment time is always present. Flight berths, crew design efficiency and
        /// the morale notice are appended only when they apply.
        /// </summary>
        internal static string FormatLine5(ShipClass shipClass, ShipClassStats stats, double flightCrewBerths)
        {
            var parts = new List<string>();

            string durationDisplay;
            // A deployment of one month or more prints the raw value in months. Below that it
            // converts at 30 days per month, so 0.5 prints as 15.0 days.
            if (shipClass.PlannedDeployment >= 1.0)
                durationDisplay = Val(shipClass.PlannedDeployment.ToString()) + " months";
            else
                durationDisplay = Val(FormatDecimal(shipClass.PlannedDeployment * 30, 1)) + " days";

            parts.Add("Intended Deployment Time: " + durationDisplay);

            if (flightCrewBerths > 0)
                parts.Add("    Flight Crew Berths " + Val(((int)flightCrewBerths).ToString()));

            // CDE is shown as the shortfall below full efficiency: an efficiency of 0.75 gives (1
            // - 0.75) * 100 = 25%. An efficiency of 1.0 or more omits the tag.
            if (shipClass.CrewDesignEfficiency < 1.0)
            {
                int cdeVal = (int)((1.0 - shipClass.CrewDesignEfficiency) * 100);
                parts.Add("    CDE " + Val(cdeVal.ToString()) + "%");
            }

            if (stats.MoraleCheckRequired)
                parts.Add("    Morale Check Required");

            return string.Join("", parts);
        }

        /// <summary>
        /// Produces three shapes: empty when there is no fuel, capacity with Range N/A when there
        /// is no engine power, and otherwise capacity, range and endurance at full power.
        /// </summary>
        internal static string FormatFuelRangeLine(ShipClassStats stats)
        {
            if (stats.FuelCapacity <= 0)
                return string.Empty;

            string fuelCap = FormatCommaInteger(stats.FuelCapacity);

            if (stats.TotalEnginePower <= 0)
                return "Fuel Capacity " + Val(fuelCap) + " Litres    Range N/A";

            string rangeVal = FormatDecimal(stats.FuelRange, 1);

            // Consumption per hour is total engine power times fuel efficiency, and endurance in
            // hours is capacity divided by that. For example, 100,000 litres at power 200 and
            // efficiency 5 burns 1,000 litres per hour, giving 100 hours.
            double fpeph = stats.TotalEnginePower * stats.FuelEfficiency;
            double hrs = (fpeph > 0) ? (stats.FuelCapacity / fpeph) : 0;

            string fullPowerStr;
            // Below 72 hours, endurance is shown in whole hours. From 72 hours up it is shown in
            // whole days, so the 100-hour example prints as 4 days.
            if (hrs < 72.0)
                fullPowerStr = Val(((int)hrs).ToString()) + " hours";
            else
                fullPowerStr = Val(((int)(hrs / 24.0)).ToString()) + " days";

            return $"Fuel Capacity {Val(fuelCap)} Litres    Range {Val(rangeVal)} billion km ({fullPowerStr} at full power)";
        }

        /// <summary>
        /// Power is the per-engine power times quantity. Signature is the per-engine power times
        /// the thermal modifier and is not multiplied by quantity.
        /// </summary>
        internal static void FormatEngineLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double ep = GetStat(s, "engine_power");
            double fuePerEph = GetStat(s, "fuel_per_eph");
            double thermMod = GetStat(s, "thermal_signature_mod");
            // A missing or non-positive thermal modifier counts as 1, which makes the signature
            // equal to the engine power.
            if (thermMod <= 0) thermMod = 1.0;
            double expl = GetStat(s, "engine_explosion_chance");

            double totalPow = ep * qty;
            double engSig = thermMod * ep;
            // fuel_per_eph is shown as a percentage, so 0.5 prints as Fuel Use 50%.
            double fueUse = fuePerEph * 100.0;

            lines.Add($"{Val(name)} EP{Val(FormatDecimal(ep, 2))} ({Val(qty.ToString())})    Power {Val(FormatDecimal(totalPow, 1))}    Fuel Use {Val(FormatDecimal(fueUse, 0))}%    Signature {Val(FormatDecimal(engSig, 2))}    Exp {Val(((int)expl).ToString())}%");
        }

        /// <summary>
        /// Writes one row per jump drive aggregate, without using quantity. Maximum ship size is
        /// stored in HS and converted at 50 tons per HS, so 100 HS shows as 5,000 tons.
        /// </summary>
        internal static void FormatJumpDriveLine(string name, Dictionary<string, double> s, List<string> lines)
        {
            double maxShip = GetStat(s, "jump_max_ship_size");
            double jmpDist = GetStat(s, "jump_distance");
            double squadSize = GetStat(s, "jump_squadron_size");
            int tons = (int)(maxShip * 50.0);

            lines.Add($"{Val(name)}    Max Ship Size {Val(FormatCommaInteger(tons))} tons    Distance {Val(((int)jmpDist).ToString())}k km    Squadron Size {Val(((int)squadSize).ToString())}");
        }

        internal static void FormatShieldLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double maxStr = GetStat(s, "shield_strength");
            double rch = GetStat(s, "recharge_seconds");
            // Recharge time falls back from recharge_seconds to recharge_rate and then to 1, which
            // keeps the division below away from zero.
            if (rch <= 0) rch = GetStat(s, "recharge_rate");
            if (rch <= 0) rch = 1.0;
            // Recharge per second is strength divided by recharge time, times quantity. Strength
            // 30, recharge 300 and two generators give 0.1 * 2 = 0.2 per second.
            double total = maxStr / rch * qty;

            lines.Add($"{Val(name)} ({Val(qty.ToString())})    Recharge {Val(((int)rch).ToString())} seconds ({Val(FormatDecimal(total, 1))} per second)");
        }

        /// <summary>
        /// Total output is the per-plant output times quantity; the explosion chance is shown
        /// truncated as a percentage.
        /// </summary>
        internal static void FormatPowerPlantLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double po = GetStat(s, "power_output");
            double expl = GetStat(s, "power_plant_explosion_chance");
            double tpow = po * qty;

            lines.Add($"{Val(name)} ({Val(qty.ToString())})    Total Power Output {Val(FormatDecimal(tpow, 1))}    Exp {Val(((int)expl).ToString())}%");
        }

        /// <summary>
        /// Range and tracking speed are rounded to whole numbers with group separators. The ECCM
        /// and EH tags are added only when their values are positive.
        /// </summary>
        internal static void FormatDirectFireControlLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double maxRng = GetStat(s, "max_range");
            double spd = GetStat(s, "tracking_speed");
            double eccm = GetStat(s, "eccm");
            double eHard = GetStat(s, "electronic_hardening");
            // EH is the shortfall of electronic_hardening below 100: 75 gives EH-25, while 100 or
            // more gives 0 and leaves the tag out.
            int ehVal = eHard < 100.0 ? (int)(100.0 - eHard) : 0;

            var sb = new StringBuilder();
            sb.Append($"{Val(name)} ({Val(qty.ToString())})    Range {Val(FormatCommaInteger(maxRng))} km    TS {Val(FormatCommaInteger(spd))} km/s");
            if (eccm > 0) sb.Append($"    ECCM-{Val(((int)eccm).ToString())}");
            if (ehVal > 0) sb.Append($"    EH-{Val(ehVal.ToString())}");

            lines.Add(sb.ToString());
        }

        /// <summary>
        /// The leading count shows weapon_group_size by shots_per_volley, each defaulting to 1,
        /// rather than the aggregate quantity.
        /// </summary>
        internal static void FormatBeamWeaponLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double maxRng = GetStat(s, "max_range");
            double spd = GetStat(s, "tracking_speed");
            double power = GetStat(s, "power_required");
            double pCap = GetStat(s, "power_capacitor");
            double rof = GetStat(s, "rate_of_fire");
            double num = GetStat(s, "weapon_group_size");
            if (num <= 0) num = 1.0;
            double sht = GetStat(s, "shots_per_volley");
            if (sht <= 0) sht = 1.0;

            int displayRof;
            // When both the power requirement and the capacitor are positive, ROF is the number of
            // capacitor steps needed, rounded up, times five. Power 10 and capacitor 3 give
            // ceil(3.33) = 4, so ROF 20. Otherwise rate_of_fire is used, and any result that is
            // not positive becomes 5.
            if (pCap > 0 && power > 0)
                displayRof = (int)Math.Ceiling(power / pCap) * 5;
            else
                displayRof = (int)rof;

            if (displayRof <= 0) displayRof = 5;

            lines.Add($"{Val(name)} ({Val(((int)num).ToString())}x{Val(((int)sht).ToString())})    Range {Val(FormatCommaInteger(maxRng))}km    TS {Val(FormatCommaInteger(spd))} km/s    Power {Val(((int)power).ToString())}-{Val(((int)pCap).ToString())}    ROF {Val(displayRof.ToString())}");
        }

        /// <summary>
        /// Missile size is rounded to a whole number, and rate of fire is truncated.
        /// </summary>
        internal static void FormatMissileLauncherLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double mSize = GetStat(s, "missile_size");
            double rof = GetStat(s, "rate_of_fire");

            lines.Add($"{Val(name)} ({Val(qty.ToString())})    Missile Size: {Val(FormatDecimal(mSize, 0))}    ROF {Val(((int)rof).ToString())}");
        }

        /// <summary>
        /// Built like the direct fire control row, except that range goes through FormatSensorRange
        /// and resolution replaces tracking speed.
        /// </summary>
        internal static void FormatMissileFireControlLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double maxRng = GetStat(s, "max_range");
            double res = GetStat(s, "resolution");
            double eccm = GetStat(s, "eccm");
            double eHard = GetStat(s, "electronic_hardening");
            int ehVal = eHard < 100.0 ? (int)(100.0 - eHard) : 0;

            string rangeDisp = FormatSensorRange(maxRng);

            var sb = new StringBuilder();
            sb.Append($"{Val(name)} ({Val(qty.ToString())})    Range {Val(rangeDisp)}    RES {Val(((int)res).ToString())}");
            if (eccm > 0) sb.Append($"    ECCM-{Val(((int)eccm).ToString())}");
            if (ehVal > 0) sb.Append($"    EH-{Val(ehVal.ToString())}");

            lines.Add(sb.ToString());
        }

        internal static void FormatActiveSensorLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double strn = GetStat(s, "sensor_strength");
            double res = GetStat(s, "resolution");
            double maxRng = GetStat(s, "max_range");
            // GPS is sensor strength times resolution, rounded up; strength 10 and resolution 20
            // give 200.
            int gps = (int)(Math.Ceiling(strn * res));
            string rngDisp = FormatSensorRange(maxRng);

            lines.Add($"{Val(name)} ({Val(qty.ToString())})     GPS {Val(gps.ToString())}     Range {Val(rngDisp)}    RES {Val(((int)res).ToString())}");
        }

        /// <summary>
        /// Thermal and EM rows share this layout. Sensitivity is the per-component value, not
        /// scaled by quantity, and detection_range_1000 is shown under the Detect 1000 label
        /// through FormatSensorRange.
        /// </summary>
        internal static void FormatThermalSensorLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double strn = GetStat(s, "sensor_strength");
            double strnKm = GetStat(s, "detection_range_1000");
            string dispRng = FormatSensorRange(strnKm);

            lines.Add($"{Val(name)} ({Val(qty.ToString())})     Sensitivity {Val(((int)strn).ToString())}     Detect 1000:  {Val(dispRng)}");
        }

        internal static void FormatEMSensorLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double strn = GetStat(s, "sensor_strength");
            double strnKm = GetStat(s, "detection_range_1000");
            string dispRng = FormatSensorRange(strnKm);

            lines.Add($"{Val(name)} ({Val(qty.ToString())})     Sensitivity {Val(((int)strn).ToString())}     Detect 1000:  {Val(dispRng)}");
        }

        /// <summary>
        /// Quantity multiplies the per-component sensor strength and the total is truncated, so two
        /// modules of 1.5 show 3 points.
        /// </summary>
        internal static void FormatSurveyLine(string name, Dictionary<string, double> s, int qty, string label, List<string> lines)
        {
            double strn = GetStat(s, "sensor_strength") * qty;
            lines.Add($"{Val(name)} ({Val(qty.ToString())})   {Val(((int)strn).ToString())} {label}");
        }

        /// <summary>
        /// Unlike the thermal and EM rows, sensitivity here is scaled by quantity. The row is
        /// always labelled ELINT Module, whatever the component name.
        /// </summary>
        internal static void FormatElintLine(string name, Dictionary<string, double> s, int qty, List<string> lines)
        {
            double strn = GetStat(s, "sensor_strength") * qty;
            double strnKm = GetStat(s, "detection_range_1000");
            string dispRng = FormatSensorRange(strnKm);

            lines.Add($"ELINT Module ({Val(qty.ToString())})     Sensitivity {Val(((int)strn).ToString())}     Detect 1000:  {Val(dispRng)}");
        }

        /// <summary>
        /// A single component shows just its name; larger quantities get a prefix, so three give
        /// "3x Name".
        /// </summary>
        internal static void FormatMiscLine(string name, int qty, List<string> lines)
        {
            if (qty == 1)
                lines.Add(Val(name));
            else
                lines.Add(Val(qty.ToString()) + "x " + Val(name));
        }

        /// <summary>
        /// Most capacities are shown as the larger of the ShipClassStats figure and the total
        /// summed from components, so a value known to either source still appears. Each section is
        /// written only when its value is positive, and the sections keep a fixed order.
        /// </summary>
        internal static void AppendConditionalSections(StringBuilder sb, ShipClassStats stats, double hangarTons,
                                                     double troopTons, bool dropCapable, bool boardingCapable,
                                                     double magazineCapacity, double magazineMaxSize, double cargoCapacity,
                                                     double colonistBerths, double cryoBerths, double habitationCapacity,
                                                     double passengers, double cargoShuttleMultiplier, bool hasTractorBeam,
                                                     double jumpStabilisationDays, double repairCapacityTons,
                                                     double fuelHarvesterModules, double fuelHarvesterRate,
                                                     double terraformerModules, double terraformerRate,
                                                     double orbitalMinerModules, double orbitalMinerRate,
                                                     double maintenanceModules, double maintenanceModuleTons,
                                                     double salvagerModules, double salvagerTonsPerDay,
                                                     bool hasOrdnanceTransferHub, double bioEnergy,
                                                     double refuelRate, double cloakReductionPct,
                                                     double ewSensor, double ewFireControl, double ewMissile)
        {
            // Math.Max picks the larger source rather than adding the two, so a capacity counted
            // in both places is not doubled.
            double hangVal = Math.Max(stats.HangarCapacity, hangarTons);
            double troopVal = Math.Max(stats.TroopCapacity, troopTons);
            double cargoVal = Math.Max(stats.CargoCapacity, cargoCapacity);
            double ammoVal = Math.Max(stats.MagazineCapacity, magazineCapacity);
            double colVal = Math.Max(stats.ColonistCapacity, colonistBerths);
            double repairVal = Math.Max(stats.RepairYardCapacity, repairCapacityTons);
            double ewSensVal = Math.Max(stats.ActiveJammerStrength, ewSensor);
            double ewFcVal = Math.Max(stats.FireControlJammerStrength, ewFireControl);
            double ewMissVal = Math.Max(stats.MissileJammerStrength, ewMissile);
            // The hub count uses the stats figure when it is at least one; otherwise any hub
            // component counts as one hub.
            int hubVal = Math.Max(stats.OrdnanceTransferHub, hasOrdnanceTransferHub ? 1 : 0);

            // Hangar capacity is held in HS and converted at 50 tons per HS when printed, so 20
            // shows as 1,000 tons.
            if (hangVal > 0)
                sb.AppendLine($"Hangar Deck Capacity {Val(FormatCommaInteger(hangVal * 50.0))} tons");

            if (troopVal > 0)
            {
                // The drop and boarding tags follow the troop figure, separated by four spaces,
                // when any troop component set those flags.
                var tParts = new List<string> { "Troop Capacity " + Val(FormatCommaInteger(troopVal)) + " tons" };
                if (dropCapable) tParts.Add("Drop Capable");
                if (boardingCapable) tParts.Add("Boarding Capable");
                sb.AppendLine(string.Join("    ", tParts));
            }

            // The magazine line appears if either the capacity or the summed magazine_max_size is
            // positive; both are shown to two decimals.
            if (ammoVal > 0 || magazineMaxSize > 0)
            {
                sb.AppendLine($"Magazine {Val(FormatDecimal(ammoVal, 2))} / {Val(FormatDecimal(magazineMaxSize, 2))}");
            }

            if (cargoVal > 0)
                sb.AppendLine($"Cargo {Val(FormatCommaInteger(cargoVal))}");

            // Colonist and cryogenic berths share one line, which appears when either count is
            // positive, so a cryo-only ship still shows Colonist Berths 0.
            if (colVal > 0 || cryoBerths > 0)
                sb.AppendLine($"Colonist Berths {Val(((int)colVal).ToString())}    Cryogenic Berths {Val(((int)cryoBerths).ToString())}");

            if (habitationCapacity > 0)
                sb.AppendLine($"Habitation Capacity {Val(((int)habitationCapacity).ToString())}");

            if (passengers > 0)
                sb.AppendLine($"Passengers {Val(((int)passengers).ToString())}");

            if (cargoShuttleMultiplier > 0)
                sb.AppendLine($"Cargo Shuttle Multiplier {Val(((int)cargoShuttleMultiplier).ToString())}");

            if (hasTractorBeam)
                sb.AppendLine("Tractor Beam");

            if (jumpStabilisationDays > 0)
                sb.AppendLine($"Jump Point Stabilisation: {Val(((int)jumpStabilisationDays).ToString())} days");

            if (repairVal > 0)
                sb.AppendLine($"Repair Capacity: {Val(FormatCommaInteger(repairVal))} tons");

            if (fuelHarvesterModules > 0)
                sb.AppendLine($"Fuel Harvester: {Val(((int)fuelHarvesterModules).ToString())} modules producing {Val(FormatCommaInteger(fuelHarvesterRate))} litres per annum");

            if (terraformerModules > 0)
                sb.AppendLine($"Terraformer: {Val(((int)terraformerModules).ToString())} modules producing {Val(FormatDecimal(terraformerRate, 4))} atm per annum");

            if (orbitalMinerModules > 0)
                sb.AppendLine($"Orbital Miner: {Val(((int)orbitalMinerModules).ToString())} modules producing {Val(FormatCommaInteger(orbitalMinerRate))} tons per mineral per annum");

            if (maintenanceModules > 0)
                sb.AppendLine($"Maintenance Modules: {Val(((int)maintenanceModules).ToString())} module(s) capable of supporting ships of {Val(FormatCommaInteger(maintenanceModuleTons))} tons");

            if (salvagerModules > 0)
                sb.AppendLine($"Salvager: {Val(((int)salvagerModules).ToString())} module(s) capable of salvaging {Val(FormatCommaInteger(salvagerTonsPerDay))} tons per day");

            // Ordnance transfer rate and decoy capacity come only from the stats, with no
            // component sum to compare against.
            if (stats.OrdnanceTransferRate > 0)
                sb.AppendLine($"Ordnance Transfer Rate {Val(FormatCommaInteger(stats.OrdnanceTransferRate))} MSP/hour");

            if (hubVal > 0)
            {
                // A single hub gets the singular sentence; two or more get the plural with the
                // count in parentheses.
                if (hubVal == 1)
                    sb.AppendLine("Ordnance Transfer Hub - Capable of transferring ordnance to multiple ships simultaneously");
                else
                    sb.AppendLine($"Ordnance Transfer Hubs ({Val(hubVal.ToString())}) - Capable of transferring ordnance to multiple ships simultaneously");
            }

            if (bioEnergy > 0)
                sb.AppendLine($"Bio-Energy Capacity {Val(FormatCommaInteger(bioEnergy))} Bio-Joules");

            // The refuelling line needs a summed transfer rate above 1,000 litres per hour, not
            // merely above zero.
            if (refuelRate > 1000)
            {
                var refRow = new List<string> { "Refuelling Capability: " + Val(FormatCommaInteger(refuelRate)) + " litres per hour" };
                if (stats.FuelCapacity > 0)
                {
                    // Complete refuel time is fuel capacity divided by the rate: 50,000 litres at
                    // 20,000 per hour gives 2.5 hours.
                    double compHrs = (refuelRate > 0) ? (stats.FuelCapacity / refuelRate) : 0;
                    refRow.Add("Complete Refuel " + Val(FormatDecimal(compHrs, 1)) + " hours");
                }
                sb.AppendLine(string.Join("    ", refRow));
            }

            // The stored value is the remaining percentage of cross-section, so 25 prints as
            // reduced to 25% of normal.
            if (cloakReductionPct > 0)
                sb.AppendLine($"Cloaking Device: Class cross-section reduced to {Val(FormatDecimal(cloakReductionPct, 0))}% of normal");

            if (stats.DecoyCapacity > 0)
                sb.AppendLine($"Decoy Capacity {Val(FormatDecimal(stats.DecoyCapacity, 1))}");

            // The jammer line appears when any of the three strengths is positive, and it then
            // shows all three, truncated.
            if (ewSensVal > 0 || ewFcVal > 0 || ewMissVal > 0)
                sb.AppendLine($"Electronic Warfare Jammers:   Sensor {Val(((int)ewSensVal).ToString())}    Fire Control {Val(((int)ewFcVal).ToString())}    Missile {Val(((int)ewMissVal).ToString())}");
        }

        /// <summary>
        /// A fighter class gets a fixed sentence in place of the commercial or military
        /// classification.
        /// </summary>
        internal static string FormatFooterLine1(ShipClass shipClass, ShipClassStats stats)
        {
            if (shipClass.FighterClass)
                return "This design is classed as a Fighter for production, combat and planetary interaction";

            string commDesc = shipClass.Commercial ? "Commercial Vessel" : "Military Vessel";
            string mtName = "maintenance";
            return $"This design is classed as a {Val(commDesc)} for {Val(mtName)} purposes";
        }

        internal static string FormatFooterLine2()
        {
            return "This design is classed as a Space Station for construction purposes";
        }

        /// <summary>
        /// GetMainFunctionDescription maps the main function number to text; unknown numbers read
        /// as None.
        /// </summary>
        internal static string FormatFooterLine3(ShipClass shipClass)
        {
            string mainFuncDesc = GetMainFunctionDescription(shipClass.MainFunction);
            return "This design is classed as a " + Val(mainFuncDesc) + " for auto-assignment purposes";
        }

        /// <summary>
        /// Each mineral with a positive amount adds one part, in this fixed order, and the parts
        /// are joined by two spaces. If no amount is positive, the line is omitted.
        /// </summary>
        internal static void AppendBuildCostSection(StringBuilder sb, ClassBuildCost buildCost)
        {
            var mineralParts = new List<string>();
            AddBuildCostPart(mineralParts, "Duranium", buildCost.Duranium);
            AddBuildCostPart(mineralParts, "Neutronium", buildCost.Neutronium);
            AddBuildCostPart(mineralParts, "Corbomite", buildCost.Corbomite);
            AddBuildCostPart(mineralParts, "Tritanium", buildCost.Tritanium);
            AddBuildCostPart(mineralParts, "Boronide", buildCost.Boronide);
            AddBuildCostPart(mineralParts, "Mercassium", buildCost.Mercassium);
            AddBuildCostPart(mineralParts, "Vendarite", buildCost.Vendarite);
            AddBuildCostPart(mineralParts, "Sorium", buildCost.Sorium);
            AddBuildCostPart(mineralParts, "Uridium", buildCost.Uridium);
            AddBuildCostPart(mineralParts, "Corundium", buildCost.Corundium);
            AddBuildCostPart(mineralParts, "Gallicite", buildCost.Gallicite);

            if (mineralParts.Count > 0)
                sb.AppendLine("Materials Required: " + string.Join("  ", mineralParts));
        }

        /// <summary>
        /// Writes nothing for a buildable class; otherwise writes one fixed warning line.
        /// </summary>
        internal static void AppendBuildabilityWarning(StringBuilder sb, bool isClassBuildable)
        {
            if (isClassBuildable)
                return;

            sb.AppendLine("WARNING: This class contains prototype components and cannot be built in shipyards until research completes.");
        }

        private static void AddBuildCostPart(List<string> parts, string label, double value)
        {
            if (value <= 0)
                return;

            // The lower-cased mineral name forms a per-mineral CSS class such as
            // ps-mineral--duranium, while the amount uses the shared accent span.
            string colorClass = "ps-mineral--" + label.ToLowerInvariant();
            parts.Add($"<span class=\"{colorClass}\">{Encode(label)}</span>: {Val(FormatMaterialAmount(value))}");
        }

        // =====================================================================
        // UTILITIES
        // =====================================================================

        private static double GetStat(Dictionary<string, double> stats, string key)
        {
            // A missing key reads as zero, so every absent flag is false and every absent capacity
            // adds nothing.
            return stats.TryGetValue(key, out double val) ? val : 0.0;
        }

        internal static string FormatCommaInteger(double value)
        {
            // Math.Round rounds half to even by default, so 2.5 gives 2 and 3.5 gives 4. The N0
            // format then adds group separators from the current culture, so 12345.6 becomes
            // 12,346.
            long rounded = (long)Math.Round(value);
            return rounded.ToString("N0");
        }

        internal static string FormatDecimal(double value, int decimals)
        {
            // Rounds to the given number of places, half to even, and pads with F formatting, so
            // two places on 3.1 print 3.10. No group separators are added, and the decimal mark
            // follows the current culture.
            double rounded = Math.Round(value, decimals);
            return rounded.ToString("F" + decimals);
        }

        internal static string FormatMaterialAmount(double value)
        {
            double rounded = Math.Round(value, 2);
            // A value that is whole after rounding to two places is shown without decimals, so
            // 40.004 gives 40.
            if (Math.Abs(rounded - Math.Round(rounded)) < 0.00005)
                return FormatCommaInteger(rounded);

            // Fractional amounts keep at most two places with trailing zeros dropped: 12.5 prints
            // 12.5 rather than 12.50, and 1234.567 prints 1,234.57.
            return rounded.ToString("N2").TrimEnd('0').TrimEnd('.');
        }

        internal static string FormatSensorRange(double rangeKm)
        {
            // Ranges strictly above one million km are shown in millions, so 45,000,000 gives
            // 45.0m km. Ranges up to one million are shown in thousands, so 250,000 gives 250.0k
            // km and 1,000,000 gives 1000.0k km.
            if (rangeKm > 1000000)
                return FormatDecimal(rangeKm / 1000000.0, 1) + "m km";
            return FormatDecimal(rangeKm / 1000.0, 1) + "k km";
        }

        /// <summary>
        /// Matches beam weapon families by substrings of the lower-cased category id. Particle
        /// beams need both "particle" and "beam" in the text.
        /// </summary>
        private static bool IsBeamWeaponCategory(string catLower)
        {
            return catLower.Contains("laser") || (catLower.Contains("particle") && catLower.Contains("beam")) ||
                   catLower.Contains("meson") || catLower.Contains("railgun") ||
                   catLower.Contains("carronade") || catLower.Contains("plasma") || catLower.Contains("hpm") ||
                   catLower.Contains("high_power") || catLower.Contains("gauss");
        }

        /// <summary>
        /// Collects the inputs for ShipClassCalculator.DetermineMilitaryClassification from the
        /// components. These are the summed engineering size, any is_military flag, and whether any
        /// sensor, missile launcher, beam weapon or direct fire control is larger than 1 HS.
        /// </summary>
        private static bool DetermineMilitaryForSpec(ShipClass shipClass, ShipClassStats stats, CalculationInput input)
        {
            double civilianEngineeringHs = 0;
            bool designedMilitary = false;
            bool hasAdvancedSensors = false;
            bool hasMissileLaunchers = false;
            bool hasBeamWeapons = false;
            bool hasAdvancedFireControl = false;

            foreach (var agg in input.Components ?? new List<ComponentAggregate>())
            {
                var s = agg.Stats;
                double sizeHs = GetStat(s, "size_hs");
                string catLower = agg.Design.CategoryId.ToString().ToLowerInvariant();

                // Engineering size adds size_hs times quantity for each aggregate flagged
                // is_engineering.
                if (GetStat(s, "is_engineering") > 0.5)
                    civilianEngineeringHs += sizeHs * agg.Quantity;

                if (GetStat(s, "is_military") > 0.5)
                    designedMilitary = true;

                // Sensors here are recognised only by category text, not by the sensor flags used
                // in Generate. The size test applies to a single component, not to the aggregate
                // total.
                if (catLower.Contains("sensor") || catLower.Contains("thermal") || catLower.Contains("em") || catLower.Contains("active"))
                {
                    if (sizeHs > 1.0)
                        hasAdvancedSensors = true;
                }

                // These three tests use only the stat flags, so a component that Generate
                // recognised by category name alone does not count here.
                if (GetStat(s, "is_missile_launcher") > 0.5 && sizeHs > 1.0)
                    hasMissileLaunchers = true;

                if (GetStat(s, "is_beam_weapon") > 0.5 && sizeHs > 1.0)
                    hasBeamWeapons = true;

                if (GetStat(s, "is_direct_fire_control") > 0.5 && sizeHs > 1.0)
                    hasAdvancedFireControl = true;
            }

            return ShipClassCalculator.DetermineMilitaryClassification(
                plannedDeployment: shipClass.PlannedDeployment,
                anyMilitarySystem: designedMilitary,
                anySensorSizeGreaterThanOne: hasAdvancedSensors,
                anyMissileLauncherSizeGreaterThanOne: hasMissileLaunchers,
                hasWeaponSizeGreaterThanOne: hasBeamWeapons,
                hasDirectFireControlSizeGreaterThanOne: hasAdvancedFireControl,
                totalEngineeringHS: civilianEngineeringHs);
        }

        /// <summary>
        /// Each group of stations sets a minimum rank level, and the higher group wins rather than
        /// adding to the lower. A senior commanding officer adds one level on top. A bridge alone
        /// gives level 2, Lieutenant; a bridge with a CIC gives 3; SeniorCO on top of that gives 4,
        /// Commander; no stations and no senior officer give Ensign.
        /// </summary>
        internal static string DetermineRankName(bool hasBridge, bool hasAuxControl, bool hasMainEngineering,
                                                bool hasCIC, bool hasSciDept, bool hasFlagBridge, bool hasPFC,
                                                bool hasDiplomacy, bool seniorCO)
        {
            int rankLevel = 0;
            if (hasBridge || hasAuxControl || hasSciDept || hasPFC) rankLevel = Math.Max(rankLevel, 2);
            if (hasMainEngineering || hasCIC || hasFlagBridge || hasDiplomacy) rankLevel = Math.Max(rankLevel, 3);
            if (seniorCO) rankLevel += 1;

            return rankLevel switch
            {
                0 => "Ensign",
                1 => "Lieutenant JG",
                2 => "Lieutenant",
                3 => "Lieutenant Commander",
                4 => "Commander",
                5 => "Captain",
                _ => "Admiral"
            };
        }

        /// <summary>
        /// Maps the stored main function number to its label for the third footer line. Numbers
        /// outside 0 to 27 fall back to None, the same as 0.
        /// </summary>
        internal static string GetMainFunctionDescription(int mainFunction)
        {
            return mainFunction switch
            {
                0 => "None",
                1 => "Carrier",
                2 => "Warship",
                3 => "FAC",
                4 => "Fighter",
                5 => "Scout",
                6 => "Survey Ship (GravSurvey)",
                7 => "Survey Ship (GeoSurvey)",
                8 => "Freighter",
                9 => "Colony Ship",
                10 => "Troop Transport",
                11 => "Stabilisation Ship",
                12 => "Fuel Harvester",
                13 => "Terraformer",
                14 => "Orbital Miner",
                15 => "Salvager",
                16 => "Liner",
                17 => "Supply Ship",
                18 => "Maintenance Ship",
                19 => "Tanker",
                20 => "Orbital Habitat",
                21 => "Worker",
                22 => "Recreational Ship",
                23 => "Space Station",
                24 => "Intelligence Ship",
                25 => "Ground Support Fighter",
                26 => "Diplomatic Ship",
                27 => "Tug",
                _ => "None",
            };
        }
    }
}
