/*
 * Turns a component design or a turret design into a list of hover-tooltip widgets, built top to
 * bottom as title, status, specifications, category, general, materials and footer sections.
 * Component numbers come from a string-keyed stats dictionary read through GetStat, which returns
 * 0 for a missing key, so most rows and sections appear only when their value is positive.
 * DetectBadge, DetectCategoryTitle and BuildCategoryStatRows check the same stat keys in a fixed
 * order to classify the component. Turret cost slots are repacked into the same dictionary shape
 * so BuildMaterialRows serves both builders, and both hand the finished list to
 * TooltipBuilder.Wrap.
 */
using System.Globalization;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.TurretDesigner.Components;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Produces unified ship/component hover tooltips.
/// Layout: Title → Status Tags → Specifications → [Category] → General Information → Materials → Footer Hint.
/// </summary>
internal static partial class ComponentTooltipBuilder
{
    /// <summary>
    /// Stat keys for the eleven minerals. Index i here, in MineralNames and in MineralAbbrevs
    /// describes the same mineral, and BuildTurretTooltip also labels turret cost slot i with this
    /// key. Any reorder or insertion must therefore be made in all three arrays and in the slot
    /// layout together.
    /// </summary>
    private static readonly string[] MineralKeys =
    {
        "mat_duranium", "mat_neutronium", "mat_corbomite", "mat_tritanium", "mat_boronide", "mat_mercassium",
        "mat_vendarite", "mat_sorium", "mat_uridium", "mat_corundium", "mat_gallicite"
    };

    /// <summary>
    /// Display names, index-aligned with MineralKeys. Lowercased, they also form the colour class,
    /// e.g. "Sorium" gives "ps-tooltip-mineral-badge--sorium".
    /// </summary>
    private static readonly string[] MineralNames =
    {
        "Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide", "Mercassium",
        "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"
    };

    /// <summary>
    /// Short badge text, index-aligned with MineralKeys and MineralNames.
    /// </summary>
    private static readonly string[] MineralAbbrevs =
    {
        "Du", "Nt", "Cb", "Tr", "Bo", "Mc", "Vn", "So", "Ur", "Co", "Ga"
    };

    /// <summary>
    /// Builds the full component tooltip. stats supplies every number shown outside the technology
    /// rows, registry resolves the technology and label names, and a creationTimestampTicks of 0 or
    /// less leaves out the design date.
    /// </summary>
    public static List<WidgetDefinition> BuildTooltip(
        ComponentDesign design,
        DesignState state,
        IReadOnlyDictionary<string, double> stats,
        long creationTimestampTicks,
        IGameRegistry registry,
        bool showFooterHint,
        string footerHint)
    {
        var widgets = new List<WidgetDefinition>();
        // The badge is chosen from the stat keys alone, not from the design's category id; e.g.
        // any positive engine_power gives ENG.
        var (badgeText, badgeClass) = DetectBadge(stats);

        string title = design.ComponentName.ToString();
        string designation = design.AutoDesignation.ToString();
        // Only a blank or whitespace-only component name is replaced, and it is replaced by a
        // fixed placeholder.
        if (string.IsNullOrWhiteSpace(title))
            title = "Unnamed Component";

        // ------------------------------------------------------------------
        // 1. TITLE SECTION
        // ------------------------------------------------------------------
        widgets.Add(new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6f,
            Children =
            {
                new BadgeDefinition
                {
                    Text = badgeText,
                    Variant = "Default",
                    Size = "Small",
                    Shape = "Square",
                    Classes = [badgeClass]
                },
                new LabelDefinition
                {
                    Text = title,
                    Classes = ["ps-tooltip-title"]
                }
            }
        });

        // ------------------------------------------------------------------
        // 2. STATUS TAGS (single row: PROTOTYPE, AVAILABLE/RESEARCHING/OBSOLETE)
        // ------------------------------------------------------------------
        var statusTags = new List<(string Text, string Variant)>();
        // A prototype shows only the Prototype tag: it replaces the state tag rather than sitting
        // beside it, so the row always holds exactly one tag.
        if (design.IsPrototype)
        {
            statusTags.Add(("Prototype", "Accent"));
        }
        else
        {
            // Any DesignState value not listed renders as a neutral Unknown tag instead of
            // throwing.
            statusTags.Add(state switch
            {
                DesignState.Available => ("Available", "Success"),
                DesignState.Researching => ("Researching", "Warning"),
                DesignState.Obsolete => ("Obsolete", "Danger"),
                _ => ("Unknown", "Default")
            });
        }
        widgets.Add(TooltipBuilder.Tags(statusTags.ToArray()));

        // ------------------------------------------------------------------
        // 3. SPECIFICATIONS
        // ------------------------------------------------------------------
        var specRows = BuildSpecificationRows(design, registry);
        // The divider and heading are added only when at least one technology slot resolved, so a
        // design without technologies skips the section entirely.
        if (specRows.Count > 0)
        {
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.SectionTitle("Specifications"));
            widgets.AddRange(specRows);
        }

        // ------------------------------------------------------------------
        // 4. CATEGORY-SPECIFIC SECTION
        // ------------------------------------------------------------------
        var categoryRows = BuildCategoryStatRows(stats);
        // BuildCategoryStatRows returns an empty list when no recognised stat is positive, and
        // then neither divider nor heading is emitted. The heading comes from DetectCategoryTitle,
        // whose checks run in the same order as the row branches, so the title and the rows
        // describe the same category.
        if (categoryRows.Count > 0)
        {
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.SectionTitle(DetectCategoryTitle(stats)));
            widgets.AddRange(categoryRows);
        }

        // ------------------------------------------------------------------
        // 5. GENERAL INFORMATION
        // ------------------------------------------------------------------
        widgets.Add(TooltipBuilder.Section());
        // Unlike the other sections, this heading is always emitted, even when every field below
        // is zero and skipped.
        widgets.Add(TooltipBuilder.SectionTitle("General Information"));

        // Each General Information row is skipped when its stat is missing or not positive,
        // because GetStat maps a missing key to 0.
        double cost = GetStat(stats, "cost");
        if (cost > 0)
            widgets.Add(TooltipBuilder.FieldRow("Cost", $"{FormatNum(cost)} BP", "ps-tooltip-field-value--accent"));

        double size = GetStat(stats, "size_hs");
        if (size > 0)
        {
            // One hull space counts as 50 tons here, e.g. 2.5 HS is shown as "2.5 HS (125 tons)".
            double tons = size * 50;
            widgets.Add(TooltipBuilder.FieldRow(
                "Size",
                $"{FormatSize(size)} HS ({FormatNum(tons)} tons)",
                "ps-tooltip-field-value--accent"));
        }

        double crew = GetStat(stats, "crew");
        if (crew > 0)
            widgets.Add(TooltipBuilder.FieldRow("Crew", FormatNum(crew)));

        double htk = GetStat(stats, "htk");
        if (htk > 0)
            widgets.Add(TooltipBuilder.FieldRow("HTK", $"{FormatNum(htk)}"));

        // The value is not scaled before the percent sign is appended, so the stat must already be
        // a percentage.
        double accuracy = GetStat(stats, "accuracy");
        if (accuracy > 0)
            widgets.Add(TooltipBuilder.FieldRow("Base Chance to Hit", $"{FormatNum(accuracy)}%"));

        // ------------------------------------------------------------------
        // 6. MINERALS
        // ------------------------------------------------------------------
        var mineralRows = BuildMaterialRows(stats);
        // Only minerals with a positive amount produce rows; if there are none, the Materials
        // section is left out.
        if (mineralRows.Count > 0)
        {
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.SectionTitle("Materials"));
            widgets.AddRange(mineralRows);
        }

        // ------------------------------------------------------------------
        // 7. FOOTER — Design Metadata + Hint
        // ------------------------------------------------------------------
        widgets.Add(TooltipBuilder.Section());

        // Values of 0 or below skip the row. Positive ticks are read as UTC and printed as an
        // invariant yyyy-MM-dd date; a value above DateTime.MaxValue.Ticks makes the DateTime
        // constructor throw.
        if (creationTimestampTicks > 0)
        {
            var dt = new DateTime(creationTimestampTicks, DateTimeKind.Utc);
            widgets.Add(TooltipBuilder.FieldRow("Designed", dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }

        // The divider above is emitted even when neither the date nor the hint follows it.
        if (showFooterHint && !string.IsNullOrWhiteSpace(footerHint))
        {
            widgets.Add(TooltipBuilder.FooterHint(footerHint));
        }

        return TooltipBuilder.Wrap(widgets);
    }

    /// <summary>
    /// Tooltip of a turret design, laid out like a component tooltip: title, status, the mounted
    /// weapons and turret specifications, general information and materials.
    /// </summary>
    public static unsafe List<WidgetDefinition> BuildTurretTooltip(
        in TurretDesign turret,
        DesignState state,
        bool isPrototype,
        bool showFooterHint,
        string footerHint)
    {
        // Follows BuildTooltip's layout but reads fixed fields of the turret struct instead of a
        // stats dictionary. There is no badge detection, no technology rows and no category
        // section, and the badge text is always TUR.
        var widgets = new List<WidgetDefinition>();
        string title = turret.DesignName.ToString();
        // The title falls back first to the auto designation, then to a placeholder when both are
        // blank.
        if (string.IsNullOrWhiteSpace(title))
            title = turret.AutoDesignation.ToString();
        if (string.IsNullOrWhiteSpace(title))
            title = "Unnamed Turret";

        widgets.Add(new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6f,
            Children =
            {
                new BadgeDefinition
                {
                    Text = "TUR",
                    Variant = "Default",
                    Size = "Small",
                    Shape = "Square"
                },
                new LabelDefinition
                {
                    Text = title,
                    Classes = ["ps-tooltip-title"]
                }
            }
        });

        // Same rule as the component tooltip: a prototype replaces the state tag.
        widgets.Add(TooltipBuilder.Tags(isPrototype
            ? ("Prototype", "Accent")
            : state switch
            {
                DesignState.Available => ("Available", "Success"),
                DesignState.Researching => ("Researching", "Warning"),
                DesignState.Obsolete => ("Obsolete", "Danger"),
                _ => ("Unknown", "Default")
            }));

        widgets.Add(TooltipBuilder.Section());
        widgets.Add(TooltipBuilder.SectionTitle("Specifications"));
        // Weapon count and tracking speed are always shown, even when zero; the other
        // specification rows appear only for positive values.
        widgets.Add(TooltipBuilder.FieldRow("Weapons", FormatNum(turret.WeaponCount)));
        widgets.Add(TooltipBuilder.FieldRow("Tracking Speed", $"{FormatNum(turret.TrackingSpeed)} km/s", "ps-tooltip-field-value--accent"));
        if (turret.ArmourStrength > 0)
            widgets.Add(TooltipBuilder.FieldRow("Armour", FormatNum(turret.ArmourStrength)));
        if (turret.Damage > 0)
            widgets.Add(TooltipBuilder.FieldRow("Damage", FormatNum(turret.Damage)));
        if (turret.MaxRange > 0)
            widgets.Add(TooltipBuilder.FieldRow("Max Range", $"{FormatNum(turret.MaxRange)} km"));
        if (turret.FiringInterval > 0)
            widgets.Add(TooltipBuilder.FieldRow("Rate of Fire", $"{FormatNum(turret.FiringInterval)} s"));

        widgets.Add(TooltipBuilder.Section());
        widgets.Add(TooltipBuilder.SectionTitle("General Information"));
        if (turret.Cost > 0)
            widgets.Add(TooltipBuilder.FieldRow("Cost", $"{FormatNum(turret.Cost)} BP", "ps-tooltip-field-value--accent"));
        // Uses the same 50-tons-per-HS conversion as the component path.
        if (turret.Size > 0)
            widgets.Add(TooltipBuilder.FieldRow("Size", $"{FormatSize(turret.Size)} HS ({FormatNum(turret.Size * 50)} tons)", "ps-tooltip-field-value--accent"));
        if (turret.Crew > 0)
            widgets.Add(TooltipBuilder.FieldRow("Crew", FormatNum(turret.Crew)));
        if (turret.Htk > 0)
            widgets.Add(TooltipBuilder.FieldRow("HTK", FormatNum(turret.Htk)));

        // Repacks the turret's per-slot material costs into the key-to-amount shape that
        // BuildMaterialRows reads, labelling slot i with MineralKeys[i]. The loop reads exactly
        // MineralKeys.Length slots, so the cost slots must follow that order and hold at least
        // eleven entries.
        var copy = turret;
        var materials = new Dictionary<string, double>();
        for (int i = 0; i < MineralKeys.Length; i++)
            materials[MineralKeys[i]] = copy.MaterialCosts[i];
        var mineralRows = BuildMaterialRows(materials);
        if (mineralRows.Count > 0)
        {
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.SectionTitle("Materials"));
            widgets.AddRange(mineralRows);
        }

        // Here the divider is added only together with the hint, so a turret tooltip without a
        // hint ends at its last section.
        if (showFooterHint && !string.IsNullOrWhiteSpace(footerHint))
        {
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.FooterHint(footerHint));
        }

        return TooltipBuilder.Wrap(widgets);
    }

    /// <summary>
    /// One row per technology the design was built from, labelled with its category's dropdown
    /// label (e.g. "Engine Technology: Nuclear Thermal Engine"). Empty slots are skipped.
    /// </summary>
    private static unsafe List<WidgetDefinition> BuildSpecificationRows(ComponentDesign design, IGameRegistry registry)
    {
        var rows = new List<WidgetDefinition>();
        // Resolves the design's category string to a research category handle. A negative handle
        // means the lookup failed; labels is then empty and every row falls back to a numbered
        // label.
        int categoryHandle = ResearchRegistry.GetCategoryHandle(registry, design.CategoryId.ToString());
        string[] labels = categoryHandle >= 0 ? ResearchRegistry.GetDropdownLabels(registry, categoryHandle) : [];
        // Exactly eight slots are read from SelectedTechHandles. A negative handle marks an empty
        // slot, and a handle whose name resolves blank is skipped as well.
        for (int slot = 0; slot < 8; slot++)
        {
            int handle = design.SelectedTechHandles[slot];
            if (handle < 0)
                continue;

            string techName = TechnologyRegistry.GetTechName(registry, handle);
            if (string.IsNullOrWhiteSpace(techName))
                continue;

            // A missing or blank label becomes a 1-based number, e.g. an unlabelled slot 2 is
            // shown as "Technology 3".
            string label = slot < labels.Length && !string.IsNullOrWhiteSpace(labels[slot]) ? labels[slot] : $"Technology {slot + 1}";
            rows.Add(TooltipBuilder.FieldRow(label, techName));
        }

        return rows;
    }

    /// <summary>
    /// Returns the severity string for the tooltip card styling.
    /// </summary>
    public static string GetSeverity(DesignState state, bool isPrototype)
    {
        // Prototype status wins over any state. Of the states, only Obsolete changes the result,
        // so Available, Researching and any other value all give "info".
        if (isPrototype) return "accent";

        return state switch
        {
            DesignState.Obsolete => "warning",
            _ => "info"
        };
    }

    // ------------------------------------------------------------------
    // Badge detection (component-type style)
    // ------------------------------------------------------------------
    private static (string Text, string Class) DetectBadge(IReadOnlyDictionary<string, double> stats)
    {
        // Checks run in a fixed priority and the first positive hit decides the badge; e.g. a
        // component with both engine_power and damage is badged ENG. Flag stats such as
        // is_direct_fire_control are doubles compared against 0.5, so 1 reads as set and 0 or
        // missing as unset. Shield and jump are tested before sensors here, whereas
        // DetectCategoryTitle tests sensors first, so a component with both shield_strength and
        // gps gets the SHD badge over a Sensor Data section. Survey stats have no badge test and
        // fall through to MISC.
        if (GetStat(stats, "engine_power") > 0)
            return ("ENG", "ps-badge--component-eng");

        if (GetStat(stats, "is_direct_fire_control") > 0.5)
            return ("FC", "ps-badge--component-fc");

        if (GetStat(stats, "shield_strength") > 0)
            return ("SHD", "ps-badge--component-shd");

        if (GetStat(stats, "max_jump_radius") > 0)
            return ("JMP", "ps-badge--component-jmp");

        if (GetStat(stats, "gps") > 0 || GetStat(stats, "resolution") > 0)
            return ("SEN", "ps-badge--component-sen");

        if (GetStat(stats, "thermal_sensor_strength") > 0)
            return ("SEN", "ps-badge--component-sen");

        if (GetStat(stats, "em_sensor_strength") > 0)
            return ("SEN", "ps-badge--component-sen");

        if (GetStat(stats, "max_missile_size") > 0)
            return ("WPN", "ps-badge--component-wpn");

        // ResolveRangeKm lets either max_range or range count as a weapon range.
        if (ResolveRangeKm(stats) > 0 || GetStat(stats, "damage") > 0)
            return ("WPN", "ps-badge--component-wpn");

        return ("MISC", "ps-badge--component-misc");
    }

    /// <summary>
    /// Heading for the category section. Its branches and their order match BuildCategoryStatRows,
    /// with grav and geo survey grouped under one heading, so the heading names the rows printed
    /// beneath it.
    /// </summary>
    private static string DetectCategoryTitle(IReadOnlyDictionary<string, double> stats)
    {
        if (GetStat(stats, "engine_power") > 0)
            return "Performance";

        if (GetStat(stats, "is_direct_fire_control") > 0.5)
            return "Fire Control";

        if (GetStat(stats, "gps") > 0 || GetStat(stats, "resolution") > 0 ||
            GetStat(stats, "thermal_sensor_strength") > 0 || GetStat(stats, "em_sensor_strength") > 0)
            return "Sensor Data";

        if (GetStat(stats, "grav_survey_points") > 0 || GetStat(stats, "geo_survey_points") > 0)
            return "Survey Data";

        if (GetStat(stats, "shield_strength") > 0)
            return "Shield Data";

        if (GetStat(stats, "max_jump_radius") > 0)
            return "Jump Capability";

        if (GetStat(stats, "max_missile_size") > 0)
            return "Weapon Data";

        if (ResolveRangeKm(stats) > 0 || GetStat(stats, "damage") > 0)
            return "Weapon Data";

        return "Specifications";
    }

    // ------------------------------------------------------------------
    // Category-specific rows
    // ------------------------------------------------------------------
    private static List<WidgetDefinition> BuildCategoryStatRows(IReadOnlyDictionary<string, double> stats)
    {
        var rows = new List<WidgetDefinition>();

        // Each branch returns early, so only the first matching category contributes rows. Within
        // a matched branch, rows are emitted even when their own value is 0.
        if (GetStat(stats, "engine_power") > 0)
        {
            // When both flags are set, Commercial wins. With neither set, the Classification row
            // is omitted but the engine rows still appear.
            bool isCommercial = GetStat(stats, "is_commercial") > 0.5;
            bool isMilitary = GetStat(stats, "is_military") > 0.5;
            if (isCommercial || isMilitary)
                rows.Add(TooltipBuilder.FieldRow(
                    "Classification",
                    isCommercial ? "Commercial" : "Military",
                    isCommercial ? "ps-tooltip-field-value--info" : "ps-tooltip-field-value--accent"));

            rows.Add(TooltipBuilder.FieldRow("Engine Power", FormatMetric(GetStat(stats, "engine_power"))));
            rows.Add(TooltipBuilder.FieldRow("Fuel per EPH", FormatMetric(GetStat(stats, "fuel_per_eph"))));
            rows.Add(TooltipBuilder.FieldRow("Thermal Signature", FormatMetric(GetStat(stats, "thermal_signature"))));
            return rows;
        }

        if (GetStat(stats, "is_direct_fire_control") > 0.5)
        {
            // Fire-control range goes through ResolveRangeKm, so max_range is preferred and range
            // is the fallback.
            rows.Add(TooltipBuilder.FieldRow(
                "Max Range",
                $"{FormatMetric(ResolveRangeKm(stats))} km"));
            rows.Add(TooltipBuilder.FieldRow(
                "Tracking Speed",
                $"{FormatMetric(GetStat(stats, "tracking_speed"))} km/s"));
            return rows;
        }

        // gps and resolution share one branch; the thermal and EM branches below are reached only
        // when both are zero or missing.
        if (GetStat(stats, "gps") > 0 || GetStat(stats, "resolution") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Resolution", FormatMetric(GetStat(stats, "resolution"))));
            rows.Add(TooltipBuilder.FieldRow("GPS", FormatMetric(GetStat(stats, "gps"))));
            rows.Add(TooltipBuilder.FieldRow("Range", $"{FormatMetric(ResolveRangeKm(stats))} km"));
            return rows;
        }

        if (GetStat(stats, "thermal_sensor_strength") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Sensitivity", FormatMetric(GetStat(stats, "thermal_sensor_strength"))));
            // range_1000 is divided by one million and labelled "m km"; e.g. 45,000,000 becomes 45
            // under FormatMetric's one-decimal band and is shown as "45 m km".
            rows.Add(TooltipBuilder.FieldRow("Detect 1000", $"{FormatMetric(GetStat(stats, "range_1000") / 1_000_000)} m km"));
            return rows;
        }

        if (GetStat(stats, "em_sensor_strength") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Sensitivity", FormatMetric(GetStat(stats, "em_sensor_strength"))));
            rows.Add(TooltipBuilder.FieldRow("Detect 1000", $"{FormatMetric(GetStat(stats, "range_1000") / 1_000_000)} m km"));
            return rows;
        }

        // Grav is checked before geo, so a component with both shows only the grav survey rate.
        if (GetStat(stats, "grav_survey_points") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Survey Points/Hour", FormatMetric(GetStat(stats, "grav_survey_points"))));
            return rows;
        }

        if (GetStat(stats, "geo_survey_points") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Survey Points/Hour", FormatMetric(GetStat(stats, "geo_survey_points"))));
            return rows;
        }

        if (GetStat(stats, "shield_strength") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Shield Strength", FormatMetric(GetStat(stats, "shield_strength"))));
            rows.Add(TooltipBuilder.FieldRow("Recharge Time", $"{FormatMetric(GetStat(stats, "recharge_time"))}"));
            return rows;
        }

        if (GetStat(stats, "max_jump_radius") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Max Ship Size", $"{FormatMetric(GetStat(stats, "jump_size_tons"))} tons"));
            // max_jump_radius is not scaled; the "k km" suffix presents it as thousands of km,
            // e.g. 50 shows as "50k km".
            rows.Add(TooltipBuilder.FieldRow("Jump Radius", $"{FormatMetric(GetStat(stats, "max_jump_radius"))}k km"));
            return rows;
        }

        if (GetStat(stats, "max_missile_size") > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Missile Size", $"{FormatMetric(GetStat(stats, "max_missile_size"))}"));
            rows.Add(TooltipBuilder.FieldRow("Rate of Fire", $"{FormatMetric(GetStat(stats, "rate_of_fire"))}"));
            return rows;
        }

        // Fallthrough: direct weapon
        double weaponRange = ResolveRangeKm(stats);
        double damage = GetStat(stats, "damage");
        // Last branch: any positive resolved range or damage marks a direct weapon. Otherwise the
        // empty list is returned and BuildTooltip omits the category section.
        if (weaponRange > 0 || damage > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Damage", $"{FormatMetric(damage)}"));
            rows.Add(TooltipBuilder.FieldRow("Range", $"{FormatMetric(weaponRange)} km"));
            rows.Add(TooltipBuilder.FieldRow("Rate of Fire", $"{FormatMetric(GetStat(stats, "rate_of_fire"))}"));
            return rows;
        }

        return rows;
    }

    /// <summary>
    /// Walks the three mineral arrays in their shared order, so rows always follow MineralKeys
    /// order whatever the dictionary's order. Each row is a horizontal stack whose inner stack
    /// holds the coloured abbreviation badge and the name, with the formatted amount at the right.
    /// </summary>
    private static List<WidgetDefinition> BuildMaterialRows(IReadOnlyDictionary<string, double> stats)
    {
        var rows = new List<WidgetDefinition>();
        for (int i = 0; i < MineralKeys.Length; i++)
        {
            double amount = GetStat(stats, MineralKeys[i]);
            if (amount <= 0) continue;

            string colorClass = "ps-tooltip-mineral-badge--" + MineralNames[i].ToLowerInvariant();

            rows.Add(new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 8f,
                Classes = ["ps-tooltip-field-row"],
                Children =
                {
                    new StackDefinition
                    {
                        Orientation = "Horizontal",
                        Gap = 6f,
                        Width = "auto",
                        Children =
                        {
                            new LabelDefinition
                            {
                                Text = MineralAbbrevs[i],
                                Classes = ["ps-tooltip-mineral-badge", colorClass]
                            },
                            new LabelDefinition
                            {
                                Text = MineralNames[i],
                                Classes = ["ps-tooltip-field-label"]
                            }
                        }
                    },
                    new LabelDefinition
                    {
                        Text = FormatNum(amount),
                        Classes = ["ps-tooltip-field-value"]
                    }
                }
            });
        }
        return rows;
    }


    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------
    private static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
    {
        // A missing key reads as 0. Every caller tests for a positive value, so missing, zero and
        // negative stats are all treated as absent.
        return stats.TryGetValue(key, out double value) ? value : 0;
    }

    private static double ResolveRangeKm(IReadOnlyDictionary<string, double> stats)
    {
        // max_range is preferred; range is used when max_range is missing or not positive, e.g.
        // max_range 0 with range 80000 yields 80000. With neither key present the result is 0.
        double range = GetStat(stats, "max_range");
        return range > 0 ? range : GetStat(stats, "range");
    }

    private static string FormatNum(double value)
    {
        // Counts, costs and mineral amounts all go through the library's cost formatter, so they
        // share one number style.
        return Torlavan.Api.UI.FormatHelper.FormatCost(value);
    }

    private static string FormatSize(double size)
    {
        // Sizes of 10 or more keep at most one decimal and smaller ones at most two, trailing
        // zeros are dropped, and the separator is '.' in every culture; e.g. 12.34 gives "12.3"
        // and 3.0 gives "3".
        return size.ToString(size >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);
    }

    private static string FormatMetric(double value)
    {
        // Three precision bands: 1000 and up rounds to a whole number, 10 up to below 1000 keeps
        // at most one decimal, and below 10 keeps at most two, which includes negatives. E.g.
        // 1234.56 gives "1235", 12.34 gives "12.3" and 1.234 gives "1.23".
        return value.ToString(value >= 1000 ? "0" : value >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);
    }
}
