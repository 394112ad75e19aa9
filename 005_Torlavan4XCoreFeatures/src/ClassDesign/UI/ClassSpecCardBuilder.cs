/*
 * Assembles a ship-class specification card as one flat, ordered list of UI widget definitions,
 * built from a ShipClass, its computed ShipClassStats, the CalculationInput component list and a
 * ClassBuildCost. Build calls one builder per section in a fixed order and appends whatever each
 * returns. Most sections collect field rows into a local list and yield a divider, a title and a
 * vertical grid only when at least one value qualifies, so zero or absent stats drop out instead
 * of showing as zeros. Command data and endurance both read the per-component stat dictionaries
 * through GetStat. Every number goes through invariant-culture formatters, so the text does not
 * change with the thread culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Builds the comprehensive class specification card: an identity header followed by
/// labeled sections, an optional prototype warning and a classification footer.
/// </summary>
internal static class ClassSpecCardBuilder
{
    /// <summary>
    /// Converts hull-space units to tons. FormatTons uses it for the header size and the hangar row
    /// uses it too, so 120 HS is shown as 6,000 tons.
    /// </summary>
    private const double TonsPerHS = 50.0;

    /// <summary>
    /// Sections are appended in the order written below, and each contributes zero or more widgets.
    /// With the default empty armourTypeName no Armour Type row appears. With a null registry the
    /// component rows carry no hover tooltips. The returned list is new on each call.
    /// </summary>
    public static List<WidgetDefinition> Build(
        ShipClass shipClass,
        ShipClassStats stats,
        CalculationInput input,
        string hullDescription,
        ClassBuildCost buildCost,
        bool isClassBuildable,
        string armourTypeName = "",
        IGameRegistry? registry = null)
    {
        // The card is one flat list. Section boundaries come only from the divider and title
        // widgets that each section yields first.
        var top = new List<WidgetDefinition>();

        // 1. Identity header (always visible)
        top.Add(BuildIdentityHeader(shipClass, stats, hullDescription));

        // 2. Performance section
        top.AddRange(BuildPerformanceSection(shipClass, stats, input));

        // 3. Defenses section
        top.AddRange(BuildDefensesSection(shipClass, stats, armourTypeName));

        // 4. Sensors & Signatures section
        top.AddRange(BuildSensorsAndSignaturesSection(stats));

        // 5. Command & Deployment section
        top.AddRange(BuildCommandAndDeploymentSection(shipClass, stats, input));

        // 6. Maintenance & Logistics section
        top.AddRange(BuildMaintenanceAndLogisticsSection(shipClass, stats, input));

        // 7. Installed Components section
        top.AddRange(BuildComponentsSection(input, registry));

        // 8. Economics & Materials section
        top.AddRange(BuildEconomicsSection(stats, buildCost));

        // 9. Prototype warning (conditional)
        if (!isClassBuildable)
        {
            // This alert cannot be dismissed. It sits between the economics section and the
            // footer, so it appears near the end of the card.
            top.Add(new AlertDefinition
            {
                Severity = "Warning",
                IsDismissible = false,
                Message = "This class contains prototype components and cannot be built in shipyards until research completes.",
            });
        }

        // 10. Classification footer
        top.AddRange(BuildClassificationFooter(shipClass));

        return top;
    }

    // ── Section grid helper ──

    private static IEnumerable<WidgetDefinition> SectionGrid(string title, List<WidgetDefinition> fields, string gridClass = "ps-spec-grid")
    {
        // The iterator ends before any divider or title is produced, so an empty field list
        // contributes nothing at all.
        if (fields.Count == 0) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle(title);
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Classes = [gridClass],
            Children = fields,
        };
    }

    // ── Identity Header ──

    private static WidgetDefinition BuildIdentityHeader(ShipClass shipClass, ShipClassStats stats, string hullDescription)
    {
        // GetBadge returns the short class code shown in the badge and the CSS variant class used
        // to colour it.
        var (cls, variant) = GetBadge(shipClass);
        // A blank or whitespace class name falls back to "Class #" followed by HullDescriptionId,
        // so the title is never empty.
        var name = string.IsNullOrWhiteSpace(shipClass.ClassName.ToString()) ? $"Class #{shipClass.HullDescriptionId}" : shipClass.ClassName.ToString();
        var tags = new List<(string Text, string? Variant)>();
        // Jump Capable is added first when present. After it exactly one status tag follows:
        // Obsolete wins over Locked, which wins over the default Design tag.
        if (stats.HasJumpDrive) tags.Add(("Jump Capable", "Accent"));
        if (shipClass.Obsolete) tags.Add(("Obsolete", "Danger"));
        else if (shipClass.Locked) tags.Add(("Locked", "Warning"));
        else tags.Add(("Design", "Accent"));

        // The badge comes first, then a vertical stack holding the upper-cased name and a
        // subtitle. The subtitle reads hull, tons, crew and build points, for example "Hull ·
        // 6,015 tons · 250 Crew · 1,200 BP" when FinalSizeHS is 120.3.
        var identityRow = new List<WidgetDefinition>
        {
            new BadgeDefinition { Text = cls, Variant = "Default", Size = "Small", Shape = "Square", Classes = [variant] },
            new StackDefinition
            {
                Orientation = "Vertical",
                Gap = 2,
                Children =
                [
                    new LabelDefinition { Text = name.ToUpperInvariant(), Classes = ["ps-tooltip-title"] },
                    new LabelDefinition { Text = $"{hullDescription} · {FormatTons(stats.FinalSizeHS)} tons · {FormatInt(stats.CrewTotal)} Crew · {FormatDecimal(stats.TotalBuildCost, 0)} BP", Classes = ["ps-tooltip-subtitle"] },
                ],
            },
        };

        // identity refers to the same list as identityRow, so the tag stack added below becomes
        // the third child of the header row.
        var identity = identityRow;
        // tags always holds the status tag, so the tag stack is always added here.
        if (tags.Count > 0)
        {
            identity.Add(new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 4,
                Classes = ["ps-spec-tags"],
                Children = BuildTagBadges(tags),
            });
        }

        // The badge, the name block and the tags are laid out horizontally to form the header.
        return new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 8,
            Classes = ["ps-spec-identity"],
            Children = identity,
        };
    }

    // ── Performance Section ──

    private static IEnumerable<WidgetDefinition> BuildPerformanceSection(
        ShipClass shipClass,
        ShipClassStats stats,
        CalculationInput input)
    {
        // Each performance row is added only when its value is positive. A stationary design with
        // no engines or fuel therefore yields no Performance section.
        var fields = new List<WidgetDefinition>();

        if (stats.Speed > 0) fields.Add(TooltipBuilder.FieldRow("Max Speed", FormatInt(stats.Speed) + " km/s", "ps-tooltip-field-value--accent",
            labelTooltip: "Top velocity in km/s. Equals total engine power divided by ship mass — faster ships dictate engagement range and can disengage. A typical warship is 1,000–6,000 km/s."));
        if (stats.TotalEnginePower > 0) fields.Add(TooltipBuilder.FieldRow("Engine Power", FormatInt(stats.TotalEnginePower), null,
            labelTooltip: "Combined power output of all installed engines (EP). With mass, this sets max speed. Military engines are small and fast but hot; commercial engines are larger but efficient."));
        if (stats.FuelCapacity > 0) fields.Add(TooltipBuilder.FieldRow("Fuel Capacity", FormatInt(stats.FuelCapacity) + " L", null,
            labelTooltip: "Liters of fuel stored aboard. Engines consume fuel proportional to their power; military engines burn far more per EP. Determines total operational range."));
        // Fuel range is shown with one decimal, so 12.34 becomes "12.3 b·km".
        if (stats.FuelRange > 0) fields.Add(TooltipBuilder.FieldRow("Fuel Range", FormatDecimal(stats.FuelRange, 1) + " b·km", "ps-tooltip-field-value--accent",
            labelTooltip: "Total distance (billion-km) the ship can travel at full power on a full fuel load. Running at reduced speed stretches fuel considerably further."));

        // The endurance line comes after this check, so it never appears unless at least one
        // performance row exists.
        if (fields.Count == 0) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle("Performance");
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Classes = ["ps-spec-grid"],
            Children = fields,
        };

        // The endurance text is empty when there is no fuel. Otherwise it becomes a meta label
        // placed directly under the grid.
        var endurance = BuildEnduranceMetaRow(stats, input);
        if (!string.IsNullOrWhiteSpace(endurance))
        {
            yield return new LabelDefinition { Text = endurance, Classes = ["ps-spec-meta-row"], Tooltip = "How many days the ship can sustain full-power running on its fuel. At cruising speed (a fraction of max) endurance is many times higher." };
        }
    }

    // ── Defenses Section ──

    private static IEnumerable<WidgetDefinition> BuildDefensesSection(
        ShipClass shipClass,
        ShipClassStats stats,
        string armourTypeName)
    {
        var fields = new List<WidgetDefinition>();

        // NoArmour takes precedence and shows "None" whatever the thickness. Otherwise a positive
        // thickness shows "thickness-width", so 4 and 32 give "4-32". The armour type row appears
        // only inside that branch.
        if (shipClass.NoArmour)
            fields.Add(TooltipBuilder.FieldRow("Armour", "None", null, labelTooltip: "Protective outer layer, as thickness–width. Thickness = armour layers per location (more absorbs more damage before internals are hit). Width = coverage breadth."));
        else if (shipClass.ArmourThickness > 0)
        {
            fields.Add(TooltipBuilder.FieldRow("Armour", FormatInt(shipClass.ArmourThickness) + "-" + FormatInt(shipClass.ArmourWidth), null,
                labelTooltip: "Protective outer layer, as thickness–width. Thickness = armour layers per location (more absorbs more damage before internals are hit). Width = coverage breadth."));
            if (!string.IsNullOrWhiteSpace(armourTypeName))
                fields.Add(TooltipBuilder.FieldRow("Armour Type", armourTypeName, null,
                    labelTooltip: "Material the armour is built from (e.g. Duranium). Sets strength per hull-space — stronger materials give more armour layers per ton, so thicker armour for the same mass."));
        }

        if (stats.ShieldStrength > 0)
        {
            // The recharge suffix is added only when recharge is positive. Strength 30 with
            // recharge 300 shows "30 / 300s", and strength alone shows "30".
            var shieldExtra = stats.ShieldRecharge > 0 ? " / " + FormatInt(stats.ShieldRecharge) + "s" : string.Empty;
            fields.Add(TooltipBuilder.FieldRow("Shields", FormatInt(stats.ShieldStrength) + shieldExtra, null,
                labelTooltip: "Regenerative energy shielding. Strength = damage absorbed before the shield drops; recharge = seconds to fully restore. Unlike armour, shields recover during combat."));
        }

        if (stats.HTK > 0)
            fields.Add(TooltipBuilder.FieldRow("Hull Toughness", FormatInt(stats.HTK) + " HTK", null,
                labelTooltip: "Internal structural hit points (HTK). Once armour is breached at a location, damage is absorbed by HTK; when local HTK is gone, installed components there are destroyed."));

        // The value is shown as rating, a hyphen, then the percentage, so 5 and 40 give "5-40%".
        if (stats.DamageControlRating > 0)
            fields.Add(TooltipBuilder.FieldRow("Damage Control", FormatInt(stats.DamageControlRating) + "-" + FormatInt(stats.DamageControlPct) + "%", null,
                labelTooltip: "Crew's ability to repair battle damage. Rating–percent: rating is repair capacity, percent the chance of a successful repair each round. Higher = faster, more reliable repairs."));

        // PPV keeps two decimals because fractional values matter here, so 3.456 shows "3.46".
        if (stats.PPV > 0)
            fields.Add(TooltipBuilder.FieldRow("Point Defence Value", FormatDecimal(stats.PPV, 2), "ps-tooltip-field-value--accent",
                labelTooltip: "Anti-missile / anti-fighter gunfire (PPV). Shared across the whole task group — a high-PPV ship protects its formation. Coverage thins as the number of defended ships grows."));

        if (stats.HasJumpDrive)
        {
            // The value is squadron count, then range, with "(C)" appended for a commercial drive.
            // Three ships and 50,000 km on a commercial drive give "JR 3-50,000(C)".
            var jumpCell = "JR " + FormatInt(stats.JumpSquadronCount) + "-" + FormatInt(stats.JumpRange);
            if (stats.CommercialJumpDrive) jumpCell += "(C)";
            fields.Add(TooltipBuilder.FieldRow("Jump Rating", jumpCell, null,
                labelTooltip: "Jump-drive capacity as squadron–range (C = commercial). Squadron = max ships jumped at once; range = jump distance in km. A jump-capable ship can open its own transit point."));
        }

        if (fields.Count == 0) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle("Defenses");
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Classes = ["ps-spec-grid"],
            Children = fields,
        };
    }

    // ── Sensors & Signatures Section ──

    private static IEnumerable<WidgetDefinition> BuildSensorsAndSignaturesSection(ShipClassStats stats)
    {
        var fields = new List<WidgetDefinition>();

        // Every sensor and signature row needs a strictly positive value. FormatInt truncates, so
        // a value of 0.6 passes the check but is shown as "0".
        if (stats.CrossSection > 0)
            fields.Add(TooltipBuilder.FieldRow("Target Cross-Sec", FormatInt(stats.CrossSection), null,
                labelTooltip: "How large the ship appears to enemy active sensors. Scales with size — a bigger ship is detected from farther away."));
        if (stats.ThermalSignature > 0)
            fields.Add(TooltipBuilder.FieldRow("Thermal Signature", FormatInt(stats.ThermalSignature), "ps-tooltip-field-value",
                labelTooltip: "Heat the ship radiates — the primary passive signature. Engines dominate it. A ship running cold (engines off) is nearly invisible to thermal sensors."));
        if (stats.EMSignature > 0)
            fields.Add(TooltipBuilder.FieldRow("EM Signature", FormatInt(stats.EMSignature), "ps-tooltip-field-value",
                labelTooltip: "Electromagnetic emissions, driven by active sensors, shields, and radiating systems. Detected by EM sensors; the counterpart to thermal signature."));
        if (stats.MaxThermalSensor > 0)
            fields.Add(TooltipBuilder.FieldRow("Thermal Sensor", FormatInt(stats.MaxThermalSensor), null,
                labelTooltip: "Best passive thermal (infrared) sensor aboard. Higher sensitivity detects weaker / colder contacts at range. Passive: reveals bearing, not distance."));
        if (stats.MaxEMSensor > 0)
            fields.Add(TooltipBuilder.FieldRow("EM Sensor", FormatInt(stats.MaxEMSensor), null,
                labelTooltip: "Best passive electromagnetic sensor aboard. Detects active-sensor emissions and shielded targets. Sensitivity rating; passive (bearing only)."));
        if (stats.MaxELINTSensor > 0)
            fields.Add(TooltipBuilder.FieldRow("ELINT Rating", FormatInt(stats.MaxELINTSensor), null,
                labelTooltip: "Electronic intelligence — detects active-sensor usage at very long range, revealing enemy sensor coverage and activity without exposing yourself."));
        if (stats.GravSurveyPoints > 0)
            fields.Add(TooltipBuilder.FieldRow("Grav Survey", FormatInt(stats.GravSurveyPoints), null,
                labelTooltip: "Gravitational survey capacity (points/hour). Used to discover and map jump points that link star systems."));
        if (stats.GeoSurveyPoints > 0)
            fields.Add(TooltipBuilder.FieldRow("Geo Survey", FormatInt(stats.GeoSurveyPoints), null,
                labelTooltip: "Geological survey capacity (points/hour). Used to survey planets, moons, and asteroids for mineral deposits."));

        if (fields.Count == 0) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle("Sensors & Signatures");
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Classes = ["ps-spec-grid"],
            Children = fields,
        };
    }

    // ── Command & Deployment Section ──

    private static IEnumerable<WidgetDefinition> BuildCommandAndDeploymentSection(
        ShipClass shipClass,
        ShipClassStats stats,
        CalculationInput input)
    {
        var fields = new List<WidgetDefinition>();

        // One scan over the components gives eight facility flags and the summed
        // command-and-control value. Both the rows and the badge strip below use them.
        var (hasBridge, hasAuxControl, hasEng, hasCic, hasSci, hasFlag, hasPfc, hasDip, cmdSum) = ScanCommandFacilities(input);

        // Show rank and control when there is command capacity or a bridge, engineering or CIC
        if (cmdSum > 0 || hasBridge || hasEng || hasCic)
        {
            // The rank name is derived from the facility flags together with the class's SeniorCO
            // value.
            var rankName = ClassSpecGenerator.DetermineRankName(hasBridge, hasAuxControl, hasEng, hasCic, hasSci, hasFlag, hasPfc, hasDip, shipClass.SeniorCO);
            fields.Add(TooltipBuilder.FieldRow("Rank Class", rankName, null,
                labelTooltip: "Command rank, derived from installed facilities (Bridge, Engineering, CIC, Flag Bridge…). Determines whether the ship can lead a formation and how large a fleet it may command."));
            // When the row is shown only because of a bridge, engineering or CIC and the sum is 0,
            // the rating is shown as 1. A fractional sum is truncated, so 2.7 shows "2".
            fields.Add(TooltipBuilder.FieldRow("Control Rating", FormatInt(cmdSum > 0 ? cmdSum : 1), null,
                labelTooltip: "Command-and-control rating — how many subordinate ships or task groups this vessel can direct within a formation."));
        }

        // Values of 1 or more are shown in months. Values between 0 and 1 are converted at 30 days
        // per month, so 0.5 becomes "15.0 days". Zero or negative shows nothing.
        if (shipClass.PlannedDeployment >= 1)
            fields.Add(TooltipBuilder.FieldRow("Intended Deployment", FormatInt(shipClass.PlannedDeployment) + " months", null,
                labelTooltip: "Planned operational duration before the ship must return for overhaul. Longer deployments raise maintenance-failure risk and drive supply requirements."));
        else if (shipClass.PlannedDeployment > 0)
        {
            var days = shipClass.PlannedDeployment * 30.0;
            fields.Add(TooltipBuilder.FieldRow("Intended Deployment", FormatDecimal(days, 1) + " days", null,
                labelTooltip: "Planned operational duration before the ship must return for overhaul. Longer deployments raise maintenance-failure risk and drive supply requirements."));
        }

        // The penalty row appears only for an efficiency strictly between 0 and 1. The percentage
        // is truncated by the int cast: 0.75 gives "−25%", and 0.333 gives 66.7, shown as "−66%".
        if (shipClass.CrewDesignEfficiency > 0 && shipClass.CrewDesignEfficiency < 1.0)
        {
            var deePct = (int)((1.0 - shipClass.CrewDesignEfficiency) * 100);
            fields.Add(TooltipBuilder.FieldRow("Crew Design Eff.", $"−{deePct}%", "ps-tooltip-field-value",
                labelTooltip: "Crew design efficiency penalty — reduces ALL ship performance (speed, sensors, reload…) when the design carries fewer crew than ideal. −25% means everything runs at 75%."));
        }

        // This early exit also suppresses the facility badges and the Morale Check badge. A design
        // whose only command facility is, for example, a science department shows no strip at all.
        if (fields.Count == 0) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle("Command & Deployment");
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Classes = ["ps-spec-grid"],
            Children = fields,
        };

        // Badge codes always appear in this fixed order, whatever the order in which the
        // components are installed.
        var facilityBadges = new List<string>();
        if (hasBridge) facilityBadges.Add("BRG");
        if (hasAuxControl) facilityBadges.Add("AUX");
        if (hasEng) facilityBadges.Add("ENG");
        if (hasCic) facilityBadges.Add("CIC");
        if (hasSci) facilityBadges.Add("SCI");
        if (hasFlag) facilityBadges.Add("FLG");
        if (hasPfc) facilityBadges.Add("PFC");
        if (hasDip) facilityBadges.Add("DIP");
        // A Morale Check requirement alone is enough to produce the strip, provided the grid above
        // was produced.
        if (facilityBadges.Count > 0 || stats.MoraleCheckRequired)
        {
            var badges = new List<WidgetDefinition>();
            foreach (var b in facilityBadges)
                badges.Add(new BadgeDefinition { Text = b, Variant = "Default", Size = "Small", Shape = "Square" });
            if (stats.MoraleCheckRequired)
                badges.Add(new BadgeDefinition { Text = "Morale Check", Variant = "Warning", Size = "Small", Shape = "Square" });

            yield return new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 4,
                Classes = ["ps-spec-tags"],
                Children = badges,
            };
        }
    }

    // ── Maintenance & Logistics Section ──

    private static IEnumerable<WidgetDefinition> BuildMaintenanceAndLogisticsSection(
        ShipClass shipClass,
        ShipClassStats stats,
        CalculationInput input)
    {
        var fields = new List<WidgetDefinition>();
        // Anything not flagged Commercial counts as military. Maintenance life and both failure
        // rates are shown only for military designs.
        var isMilitary = !shipClass.Commercial;

        if (stats.MaintLifeYears > 0 && isMilitary)
            fields.Add(TooltipBuilder.FieldRow("Maint Life", FormatDecimal(stats.MaintLifeYears, 2) + " yrs", "ps-tooltip-field-value--accent",
                labelTooltip: "Years of maintenance life before the ship is worn out. Driven by component reliability and deployment length; overstaying it sharply raises failure rates."));
        if (stats.MSPStored > 0)
            fields.Add(TooltipBuilder.FieldRow("MSP Stored", FormatInt(stats.MSPStored), null,
                labelTooltip: "Maintenance Supply Points stored aboard. Consumed for repairs and overhaul — run out and failures can no longer be fixed at sea."));
        if (stats.MaxRepair > 0)
            fields.Add(TooltipBuilder.FieldRow("Max Repair", FormatDecimal(stats.MaxRepair, 1) + " MSP", null,
                labelTooltip: "Maximum MSP the crew can apply per repair cycle. Limits how fast battle or wear damage can be patched underway."));
        if (isMilitary && stats.MaintenanceAFR > 0)
            fields.Add(TooltipBuilder.FieldRow("Annual Fail Rate", FormatInt(stats.MaintenanceAFR) + "%", null,
                labelTooltip: "Annual Failure Rate (AFR) — percent chance of a component failing per year under normal operation. Higher reliability components lower it."));
        if (isMilitary && stats.MaintenanceIFR > 0)
            fields.Add(TooltipBuilder.FieldRow("Int. Fail Rate", FormatDecimal(stats.MaintenanceIFR, 1) + "%", null,
                labelTooltip: "Incremental Failure Rate (IFR) — the per-cycle contribution to failure chance. Compounds with deployment length into the annual rate."));
        if (stats.OneYearCost > 0)
            fields.Add(TooltipBuilder.FieldRow("1-Year Cost", FormatInt(stats.OneYearCost), null,
                labelTooltip: "Maintenance Supply Points consumed to keep the ship operational for one year. A running cost on top of the build price."));
        if (stats.FiveYearCost > 0)
            fields.Add(TooltipBuilder.FieldRow("5-Year Cost", FormatInt(stats.FiveYearCost), null,
                labelTooltip: "Maintenance Supply Points consumed over five years. Useful for comparing lifetime cost between competing designs."));

        // Capacity rows are appended to the same grid after the cost rows. Cargo or hangar
        // capacity therefore keeps this section visible even for commercial designs with no
        // maintenance data.
        AddConditionalCapacity(fields, stats);

        if (fields.Count == 0) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle("Maintenance & Logistics");
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Classes = ["ps-spec-grid"],
            Children = fields,
        };
    }

    /// <summary>
    /// Appends one row per positive capacity stat. Only the hangar value is multiplied by
    /// TonsPerHS, so 10 HS shows "500 tons". The other values are printed as they are, with "tons"
    /// added for troops and repair.
    /// </summary>
    private static void AddConditionalCapacity(List<WidgetDefinition> fields, ShipClassStats stats)
    {
        if (stats.HangarCapacity > 0)
            fields.Add(TooltipBuilder.FieldRow("Hangar Deck", FormatInt(stats.HangarCapacity * TonsPerHS) + " tons", null,
                labelTooltip: "Internal hangar capacity (tons) for carried fighters and small craft."));
        if (stats.TroopCapacity > 0)
            fields.Add(TooltipBuilder.FieldRow("Troop Capacity", FormatInt(stats.TroopCapacity) + " tons", null,
                labelTooltip: "Internal space (tons) for embarked ground forces — used for boarding, planetary assault, and garrison duties."));
        if (stats.MagazineCapacity > 0)
            fields.Add(TooltipBuilder.FieldRow("Magazine", FormatDecimal(stats.MagazineCapacity, 2), null,
                labelTooltip: "Ordnance storage capacity for missiles and other expendables launched in combat."));
        if (stats.CargoCapacity > 0)
            fields.Add(TooltipBuilder.FieldRow("Cargo", FormatInt(stats.CargoCapacity), null,
                labelTooltip: "General cargo-hold capacity (tons) for resupply, transport, and trade."));
        if (stats.ColonistCapacity > 0)
            fields.Add(TooltipBuilder.FieldRow("Colonist Berths", FormatInt(stats.ColonistCapacity), null,
                labelTooltip: "Passenger capacity for civilian and colonist transport between worlds."));
        if (stats.RepairYardCapacity > 0)
            fields.Add(TooltipBuilder.FieldRow("Repair Capacity", FormatInt(stats.RepairYardCapacity) + " tons", null,
                labelTooltip: "On-board repair capability (tons) — lets the ship repair itself or others using stored MSP."));
        if (stats.OrbitalMiningRate > 0)
            fields.Add(TooltipBuilder.FieldRow("Orbital Mining", FormatInt(stats.OrbitalMiningRate), null,
                labelTooltip: "Orbital mining module output rate — extracts minerals from asteroids or planet surfaces without founding a colony."));
        // Terraforming keeps four decimals because its rates are small fractions, so 0.00125 shows
        // "0.0013" under the round-half-to-even rule.
        if (stats.TerraformingRate > 0)
            fields.Add(TooltipBuilder.FieldRow("Terraforming", FormatDecimal(stats.TerraformingRate, 4), null,
                labelTooltip: "Terraforming module output — gradually adjusts a planet's atmosphere and temperature toward habitability."));
        if (stats.SoriumHarvestRate > 0)
            fields.Add(TooltipBuilder.FieldRow("Sorium Harvest", FormatInt(stats.SoriumHarvestRate), null,
                labelTooltip: "Fuel-harvesting rate — extracts Sorium from gas giants and refines it into ship fuel."));
    }

    // ── Installed Components Section ──

    private static IEnumerable<WidgetDefinition> BuildComponentsSection(
        CalculationInput input,
        IGameRegistry? registry = null)
    {
        // A null component list is treated as empty, and an empty list yields no section. The
        // title counts component entries, not the summed quantities.
        var components = input.Components ?? [];
        if (components.Count == 0) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle($"Installed Components ({components.Count})");

        foreach (var component in components)
        {
            var name = component.Design.ComponentName.ToString();
            // The beam suffix is appended directly to the design name. The stat pairs become the
            // inline label and value list for the row.
            var beamSuffix = ComponentStatSummarizer.BeamNameSuffix(component);
            var statPairs = ComponentStatSummarizer.Summarize(component);

            // Build component tooltip content for hover (when registry is available)
            List<WidgetDefinition>? tooltipContent = null;
            string? tooltipSeverity = null;
            // Hover tooltip content and severity are built only when a registry is supplied, using
            // the fixed extra arguments shown. Otherwise the name label has no tooltip.
            if (registry is not null)
            {
                tooltipContent = ComponentTooltipBuilder.BuildTooltip(
                    component.Design, component.Status, component.Stats, 0L, registry, false, string.Empty);
                tooltipSeverity = ComponentTooltipBuilder.GetSeverity(component.Status, component.Design.IsPrototype);
            }

            var rowChildren = new List<WidgetDefinition>();
            // The quantity label comes first, formatted as "×" followed by the raw count, for
            // example "×4".
            rowChildren.Add(new LabelDefinition
            {
                Text = $"×{component.Quantity}",
                Classes = ["ps-spec-comp-row__qty"],
            });
            // The tooltip opens to the left of the name label.
            rowChildren.Add(new LabelDefinition { Text = name + beamSuffix, Classes = ["ps-spec-comp-row__name"], TooltipChildren = tooltipContent, TooltipSeverity = tooltipSeverity, TooltipPlacement = "Left" });
            if (statPairs.Count > 0)
            {
                var statChildren = new List<WidgetDefinition>();
                // Labels and values alternate as siblings in one horizontal stack rather than as
                // nested pairs, so the stylesheet has to pair them by class.
                foreach (var sp in statPairs)
                {
                    statChildren.Add(new LabelDefinition { Text = sp.Label, Classes = ["ps-spec-comp-row__stat-label"] });
                    statChildren.Add(new LabelDefinition { Text = sp.Value, Classes = ["ps-spec-comp-row__stat-val"] });
                }

                rowChildren.Add(new StackDefinition
                {
                    Orientation = "Horizontal",
                    Gap = 4,
                    Classes = ["ps-spec-comp-row__stats"],
                    Children = statChildren,
                });
            }

            // Each component yields its own row directly after the title, with no grid wrapper
            // around the rows.
            yield return new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 8,
                Classes = ["ps-spec-comp-row"],
                Children = rowChildren,
            };
        }
    }

    // ── Economics & Materials Section ──

    private static IEnumerable<WidgetDefinition> BuildEconomicsSection(ShipClassStats stats, ClassBuildCost buildCost)
    {
        var fields = new List<WidgetDefinition>();

        // Build points are truncated to a whole number with separators. Build time keeps one
        // decimal, in days.
        if (stats.TotalBuildCost > 0)
            fields.Add(TooltipBuilder.FieldRow("Build Points", FormatInt(stats.TotalBuildCost) + " BP", "ps-tooltip-field-value--accent",
                labelTooltip: "Total industrial cost to construct one ship of this class (BP). Built at a shipyard; the yard's annual BP rate sets the build time."));
        if (stats.BuildTime > 0)
            fields.Add(TooltipBuilder.FieldRow("Build Time", FormatDecimal(stats.BuildTime, 1) + " days", null,
                labelTooltip: "Days to construct the class at the designing yard's current shipbuilding capacity."));

        // The mineral chips are built before the early exit because they alone can keep the
        // section alive.
        var mineralChips = BuildMineralChips(buildCost);
        var hasMinerals = mineralChips.Count > 0;

        // The section is omitted only when there are neither cost rows nor minerals. The grid and
        // the mineral block are each yielded independently below.
        if (fields.Count == 0 && !hasMinerals) yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle("Economics & Materials");

        if (fields.Count > 0)
        {
            yield return new StackDefinition
            {
                Orientation = "Vertical",
                Gap = 2,
                Classes = ["ps-spec-grid"],
                Children = fields,
            };
        }

        if (hasMinerals)
        {
            yield return new StackDefinition
            {
                Orientation = "Vertical",
                Gap = 2,
                Classes = ["ps-spec-minerals"],
                Children = mineralChips,
            };
        }
    }

    /// <summary>
    /// Walks the mineral table by index, pairing the name, abbreviation and amount at the same
    /// position. Amounts of zero or less are skipped. The CSS variant class uses the lower-cased
    /// name, so Duranium gets "ps-tooltip-mineral-badge--duranium".
    /// </summary>
    private static List<WidgetDefinition> BuildMineralChips(ClassBuildCost buildCost)
    {
        var chips = new List<WidgetDefinition>();
        var (names, abbrs) = MineralTable();
        var amounts = MineralAmounts(buildCost);
        for (var i = 0; i < names.Length; i++)
        {
            if (amounts[i] <= 0) continue;
            var variantClass = $"ps-tooltip-mineral-badge--{names[i].ToLowerInvariant()}";
            chips.Add(new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 6,
                Classes = ["ps-spec-mineral-chip"],
                Children =
                [
                    new StackDefinition
                    {
                        Orientation = "Horizontal",
                        Gap = 4,
                        Width = "auto",
                        Classes = ["ps-spec-mineral-chip__icon-code"],
                        Children =
                        [
                            new LabelDefinition
                            {
                                Text = abbrs[i],
                                Classes = ["ps-tooltip-mineral-badge", variantClass],
                            },
                        ],
                    },
                    new LabelDefinition { Text = names[i], Classes = ["ps-spec-mineral-chip__name"] },
                    new LabelDefinition { Text = FormatMaterialAmount(amounts[i]), Classes = ["ps-spec-mineral-chip__val"] },
                ],
            });
        }

        return chips;
    }

    /// <summary>
    /// These two arrays and MineralAmounts must keep the same order and length. BuildMineralChips
    /// pairs them only by index and loops over names.Length, so a mineral added in one place must
    /// be added in all three.
    /// </summary>
    private static (string[] Names, string[] Abbrs) MineralTable() => (
        ["Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide", "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"],
        ["Du", "Nt", "Cb", "Tr", "Bo", "Mc", "Vn", "So", "Ur", "Co", "Ga"]);

    private static double[] MineralAmounts(ClassBuildCost cost) =>
    [
        cost.Duranium, cost.Neutronium, cost.Corbomite, cost.Tritanium, cost.Boronide,
        cost.Mercassium, cost.Vendarite, cost.Sorium, cost.Uridium, cost.Corundium, cost.Gallicite
    ];

    /// <summary>
    /// Rounds to two decimals first. A result that is whole goes through FormatInt, so 1234.004
    /// shows "1,234". Otherwise it is formatted as N2 and trailing zeros are trimmed: 3.5 becomes
    /// "3.50", then "3.5", and 1234.25 stays "1,234.25".
    /// </summary>
    private static string FormatMaterialAmount(double value)
    {
        var rounded = Math.Round(value, 2);
        if (Math.Abs(rounded - Math.Round(rounded)) < 0.00005)
            return FormatInt(rounded);

        return rounded.ToString("N2", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }

    // ── Classification Footer ──

    private static IEnumerable<WidgetDefinition> BuildClassificationFooter(ShipClass shipClass)
    {
        var fields = new List<WidgetDefinition>();

        // A fighter shows only the fighter row. The maintenance class, station and auto-assignment
        // rows are all skipped for it.
        if (shipClass.FighterClass)
        {
            fields.Add(TooltipBuilder.FieldRow("Production / Combat", "Fighter", "ps-tooltip-field-value--accent",
                labelTooltip: "This is a fighter-class design — built in fighter factories and operated from carriers or fighter bays rather than constructed at a shipyard."));
        }
        else
        {
            // The Commercial flag alone selects the label, which matches how the maintenance
            // section decides what counts as military.
            var maintClass = shipClass.Commercial ? "Commercial Vessel" : "Military Vessel";
            fields.Add(TooltipBuilder.FieldRow("Maintenance Class", maintClass, "ps-tooltip-field-value--accent",
                labelTooltip: "Military or Commercial. Military vessels need dedicated maintenance supplies and accumulate failures; commercial vessels are cheaper to run and largely exempt from overhead."));

            if (shipClass.StationClass)
                fields.Add(TooltipBuilder.FieldRow("Construction", "Space Station", "ps-tooltip-field-value--accent",
                    labelTooltip: "This is a stationary installation — constructed in place rather than built at a shipyard, with no engines or mobility of its own."));

            // The auto-assignment row needs a positive MainFunction and is never shown for
            // stations, even when MainFunction is set.
            if (shipClass.MainFunction > 0 && !shipClass.StationClass)
            {
                var mainDesc = ClassSpecGenerator.GetMainFunctionDescription(shipClass.MainFunction);
                fields.Add(TooltipBuilder.FieldRow("Auto-Assignment", mainDesc, "ps-tooltip-field-value--accent",
                    labelTooltip: "Suggested role for auto-grouping this class into formations (e.g. warship, escort, survey) based on its loadout."));
            }
        }

        // The footer has no divider or title and is yielded even when empty. Both branches above
        // add at least one row, so in practice it always has content.
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Classes = ["ps-spec-classification"],
            Children = fields,
        };
    }

    // ── Helpers ──

    private static List<WidgetDefinition> BuildTagBadges(List<(string Text, string? Variant)> tags)
    {
        // A null variant falls back to "Default". Every tag becomes a small square badge.
        var badges = new List<WidgetDefinition>();
        foreach (var (text, variant) in tags)
        {
            badges.Add(new BadgeDefinition { Text = text, Variant = variant ?? "Default", Size = "Small", Shape = "Square" });
        }

        return badges;
    }

    /// <summary>
    /// The checks run in priority order. A station is always STA even if it is also flagged fighter
    /// or commercial, and a MainFunction of 3 takes precedence over the Commercial flag.
    /// </summary>
    private static (string Class, string Variant) GetBadge(ShipClass shipClass)
    {
        if (shipClass.StationClass) return ("STA", "ps-badge--component-sen");
        if (shipClass.FighterClass) return ("FTR", "ps-badge--component-eng");
        if (shipClass.MainFunction == 3) return ("FAC", "ps-badge--component-eng");
        if (shipClass.Commercial) return ("COM", "ps-badge--component-log");
        return ("MIL", "ps-badge--component-misc");
    }

    /// <summary>
    /// Single-pass scan over installed components that inspects all command facility
    /// flags and sums the command-and-control stat.
    /// </summary>
    private static (bool Bridge, bool AuxControl, bool Eng, bool Cic, bool Sci, bool Flag, bool Pfc, bool Dip, double CmdSum) ScanCommandFacilities(CalculationInput input)
    {
        var hasBridge = false;
        var hasAuxControl = false;
        var hasEng = false;
        var hasCic = false;
        var hasSci = false;
        var hasFlag = false;
        var hasPfc = false;
        var hasDip = false;
        var cmdSum = 0.0;

        // A flag becomes true if any one component has that stat above 0.5, whatever its quantity.
        // Command-and-control is multiplied by quantity and summed, so one entry worth 1 with
        // quantity 3 plus one worth 2 with quantity 1 gives 5.
        foreach (var component in input.Components ?? [])
        {
            var stats = component.Stats;
            var qty = component.Quantity;
            if (GetStat(stats, "is_bridge") > 0.5) hasBridge = true;
            if (GetStat(stats, "is_auxiliary_control") > 0.5) hasAuxControl = true;
            if (GetStat(stats, "is_engineering") > 0.5) hasEng = true;
            if (GetStat(stats, "is_cic") > 0.5) hasCic = true;
            if (GetStat(stats, "is_science_dept") > 0.5) hasSci = true;
            if (GetStat(stats, "is_flag_bridge") > 0.5) hasFlag = true;
            if (GetStat(stats, "is_primary_flight_control") > 0.5) hasPfc = true;
            if (GetStat(stats, "is_diplomacy") > 0.5) hasDip = true;
            cmdSum += GetStat(stats, "command_and_control") * qty;
        }

        return (hasBridge, hasAuxControl, hasEng, hasCic, hasSci, hasFlag, hasPfc, hasDip, cmdSum);
    }

    /// <summary>
    /// A missing key reads as 0, so components without a given stat simply do not count instead of
    /// throwing.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key) =>
        stats.TryGetValue(key, out var value) ? value : 0;

    /// <summary>
    /// Returns empty when there is no fuel, and the caller then shows no endurance line. Hourly
    /// burn is engine power times fuel efficiency. Below 72 hours the figure is shown in hours,
    /// otherwise in truncated days. For example, 500 EP at 0.5 burns 250 L per hour, so 100,000 L
    /// lasts 400 hours, shown as "Endurance 16 days".
    /// </summary>
    private static string BuildEnduranceMetaRow(ShipClassStats stats, CalculationInput input)
    {
        if (stats.FuelCapacity <= 0)
            return string.Empty;

        var exactFuelHourCost = stats.TotalEnginePower * stats.FuelEfficiency;
        string timePart;
        // With zero engine power or a zero or negative burn rate the division is skipped and
        // "Endurance N/A" is shown instead.
        if (stats.TotalEnginePower <= 0 || exactFuelHourCost <= 0)
        {
            timePart = "Endurance N/A";
        }
        else
        {
            var hours = stats.FuelCapacity / exactFuelHourCost;
            timePart = hours < 72
                ? "Endurance " + FormatInt(hours) + " hours"
                : "Endurance " + FormatInt(hours / 24.0) + " days";
        }

        var engineNames = new List<string>();
        foreach (var component in input.Components ?? [])
        {
            // A component counts as an engine only if its category id contains "engine" in any
            // letter case and it reports positive engine_power.
            if (!component.Design.CategoryId.ToString().ToLowerInvariant().Contains("engine") ||
                GetStat(component.Stats, "engine_power") <= 0)
                continue;

            var name = component.Design.ComponentName.ToString();
            // A single engine shows its bare name, and several show a prefix, as in "2× Name". The
            // names are later joined with " · ".
            engineNames.Add(component.Quantity == 1 ? name : $"{component.Quantity}× {name}");
        }

        return engineNames.Count > 0
            ? timePart + " at full power · " + string.Join(" · ", engineNames)
            : timePart + " at full power";
    }

    /// <summary>
    /// Casting to long truncates toward zero rather than rounding, so 1234.9 shows "1,234".
    /// Invariant culture always uses commas as thousands separators.
    /// </summary>
    private static string FormatInt(double value) => ((long)value).ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Math.Round uses round-half-to-even by default, so 0.125 at two decimals gives "0.12". The F
    /// format then pads to the requested number of decimals.
    /// </summary>
    private static string FormatDecimal(double value, int decimals) => Math.Round(value, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture);

    /// <summary>
    /// Tonnage is always rounded up, so 120.01 HS becomes 6000.5 tons before the ceiling and is
    /// shown as "6,001".
    /// </summary>
    private static string FormatTons(double hs) => FormatInt(Math.Ceiling(hs * TonsPerHS));
}
