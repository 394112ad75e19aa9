/*
 * Builds the rows and labels for the ordnance, fighter and ground panels of the ship class
 * designer by reading ECS components from the world and writing display strings into widgets found
 * by id in a layout tree. Populate runs one step per widget group, and each step clears and
 * refills its own grid, so the layout can be refreshed repeatedly without rows piling up.
 * Catalogue rows get a tooltip, a severity and a double-click command carrying an entity id, which
 * is how the add and remove actions reach the rest of the feature. The session state supplies the
 * add quantity and the show-obsolete filters, and the selected class id drives the per-class
 * parts. Number formatting uses the invariant culture throughout, so separators do not change with
 * the player's locale.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.GroundCombat.UI;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.UI;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using System.Globalization;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Populates the Ships tab (ordnance panel), Fighters tab, and Ground tab of the ship class designer component.
/// </summary>
internal sealed class ClassDesignOrdnanceBuilder
{
    // ─── Populate ──────────────────────────────────────────────────────────

    /// <summary>
    /// Fills all right-panel widgets for the selected class and quantity.
    /// </summary>
    public void Populate(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        // Each step looks up its own widgets and returns quietly when one is missing, so the steps
        // are independent and a layout without one of these panels still fills the rest.
        PopulateHeaders(layout, context, selectedClassId);
        PopulateOrdnanceCatalogue(layout, context, state);
        PopulateOrdnanceAssigned(layout, context, selectedClassId);
        PopulateFighterCatalogue(layout, context, state);
        PopulateFighterAssigned(layout, context, selectedClassId);
        PopulateGroundCatalogue(layout, context);
        PopulateGroundAssigned(layout, context, selectedClassId);
        PopulateQuantityRadios(layout, state);
        PopulateOptionCheckboxes(layout, state);
    }

    private void PopulateHeaders(
        WidgetDefinition layout,
        IFeatureContext context,
        EntityId selectedClassId)
    {
        // The header reads "— Class" when no class is selected or the class has no non-blank name,
        // and "<name> Class" otherwise.
        if (WidgetUtils.FindById(layout, "ordnance_header_assigned") is LabelDefinition ordLabel)
        {
            string? className = ResolveClassName(context.World, selectedClassId);
            ordLabel.Text = string.IsNullOrEmpty(className) ? "— Class" : $"{className} Class";
        }

        // The magazine label stays blank for an invalid id, a missing entity, a class without
        // ShipClassStats, or a capacity of zero or less. Only a positive capacity shows the "used
        // / capacity" text.
        if (WidgetUtils.FindById(layout, "ordnance_magazine_capacity") is LabelDefinition magLabel)
        {
            if (selectedClassId == EntityId.Invalid)
            {
                magLabel.Text = "";
            }
            else
            {
                IEntityRef? selectedClass = context.World.GetEntity(selectedClassId);
                if (selectedClass is null || !selectedClass.Has<ShipClassStats>())
                {
                    magLabel.Text = "";
                }
                else
                {
                    ShipClassStats stats = selectedClass.Get<ShipClassStats>();
                    double magCapacity = stats.MagazineCapacity;
                    if (magCapacity <= 0)
                    {
                        magLabel.Text = "";
                    }
                    else
                    {
                        // Used space is the sum of each template entry's per-design MSP times its
                        // quantity. For example, 20 of a 6 MSP design and 4 of a 15 MSP design
                        // against a capacity of 300 shows "Magazine: 180 / 300". A class without
                        // an ordnance template shows 0 used.
                        double totalMsp = 0;
                        if (selectedClass.Has<ShipClassOrdnanceTemplate>())
                        {
                            ShipClassOrdnanceTemplate template = selectedClass.Get<ShipClassOrdnanceTemplate>();
                            // The design list is fetched once, outside the loop, so each entry is
                            // matched against the same in-memory list before GetDesignMsp falls
                            // back to a per-entity lookup.
                            var designs = OrdnanceDesignerUiFeature.GetRaceDesigns(context.World, EntityId.Invalid);

                            for (int i = 0; i < template.Count; i++)
                            {
                                // Entries that TryGetEntry rejects are skipped. A handle that
                                // matches neither the list nor a world entity adds 0, because
                                // GetDesignMsp returns 0 for it.
                                if (template.TryGetEntry(i, out int designHandle, out int quantity))
                                {
                                    totalMsp += GetDesignMsp(context.World, designHandle, designs) * quantity;
                                }
                            }
                        }

                        magLabel.Text = $"Magazine: {FormatMsp(totalMsp)} / {FormatMsp(magCapacity)}";
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null instead of an empty string for an invalid id, an entity without ShipClass, or a
    /// name that is blank after trimming, so the caller needs only one IsNullOrEmpty test.
    /// </summary>
    private static string? ResolveClassName(IWorld world, EntityId classId)
    {
        if (classId == EntityId.Invalid) return null;
        IEntityRef? entity = world.GetEntity(classId);
        if (entity is not null && entity.Has<ShipClass>())
        {
            string name = entity.Get<ShipClass>().ClassName.ToString().Trim();
            if (name.Length > 0) return name;
        }
        return null;
    }

    private void PopulateOrdnanceCatalogue(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state)
    {
        if (WidgetUtils.FindById(layout, "class_design_ordnance_catalogue_grid") is not DataGridDefinition grid)
        {
            return;
        }

        // The catalogue lists the designs from GetRaceDesigns, which is called with
        // EntityId.Invalid, and the same call is repeated in the magazine header and in the
        // assigned grid.
        var designs = OrdnanceDesignerUiFeature.GetRaceDesigns(context.World, EntityId.Invalid);
        // Rows may be null on a fresh layout, so the list is created before it is cleared.
        // Clearing keeps rows from doubling on every refresh.
        grid.Rows ??= [];
        grid.Rows.Clear();

        for (int i = 0; i < designs.Count; i++)
        {
            var record = designs[i];
            // Any state other than Available is hidden unless the show-obsolete-missiles option is
            // on, so the filter covers every non-Available design, not only obsolete ones.
            if (record.Status.State != DesignState.Available && !state.ShowObsoleteMissiles)
            {
                continue;
            }

            OrdnanceDesign design = record.Design;
            // The keys are the grid's column ids. Boolean features show a check mark or a dash,
            // and zero decoys or zero radiation shows a dash instead of 0.
            var row = new Dictionary<string, object?>
            {
                ["missile_name"] = record.DisplayName,
                ["size"] = FormatMsp(design.TotalMsp),
                ["cost"] = design.Cost.ToString("#,0.0", CultureInfo.InvariantCulture),
                ["speed"] = FormatSpeed(design.Speed),
                ["eccm"] = design.HasEccm ? "✓" : "—",
                ["atg"] = design.HasAtg ? "✓" : "—",
                ["retarget"] = design.HasRetargeting ? "✓" : "—",
                ["range_m"] = FormatRange(design.TotalRange),
                ["warhead"] = FormatWarhead(design),
                ["decoys"] = design.NumDecoys > 0 ? design.NumDecoys.ToString(CultureInfo.InvariantCulture) : "—",
                ["radiation"] = design.RadDamage > 0 ? design.RadDamage.ToString("#,0.###", CultureInfo.InvariantCulture) : "—",
                ["sensors"] = FormatSensors(design),
                ["second_stage"] = FormatSecondStage(context.World, design)
            };

            // Keys that start with an underscore carry row metadata, such as the tooltip and its
            // severity, rather than column values.
            row["_row_tooltip_content"] = OrdnanceTooltipBuilder.BuildTooltip(design, record.Status, context.World);
            row["_row_tooltip_severity"] = OrdnanceTooltipBuilder.GetSeverity(record.Status);
            // A double-click sends the design's numeric id. PopulateOrdnanceAssigned uses the same
            // integer as the removal key, so both directions refer to one id space.
            DataGridRowHelper.SetDoubleClickCommand(row, "core.class_design.ordnance_add",
                new Dictionary<string, object?> { ["designId"] = record.Id.Id });
            grid.Rows.Add(row);
        }
    }

    private void PopulateFighterCatalogue(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state)
    {
        if (WidgetUtils.FindById(layout, "class_design_fighter_catalogue_grid") is not DataGridDefinition fighterGrid)
        {
            return;
        }

        fighterGrid.Rows ??= [];
        fighterGrid.Rows.Clear();

        // The fighter catalogue is built from every ShipClass in the world and is not tied to the
        // selected class.
        context.World.ForEach<ShipClass>((EntityId entityId, ref ShipClass shipClass) =>
        {
            // Only classes whose TotalSize is above 0 and at most 20 are listed. A size of exactly
            // 20 is included, and 0 or 21 is not.
            if (!(shipClass.TotalSize > 0 && shipClass.TotalSize <= 20))
            {
                return;
            }

            // Obsolete classes are hidden unless the show-obsolete-fighters option is on.
            if (shipClass.Obsolete && !state.ShowObsoleteFighters)
            {
                return;
            }

            // The entity is fetched again because ForEach yields only the ShipClass value, while
            // the stats, the commercial flag and the tooltip need the class's other components.
            IEntityRef? statsEntity = context.World.GetEntity(entityId);
            if (statsEntity is null || !statsEntity.Has<ShipClassStats>())
            {
                return;
            }

            ShipClassStats classStats = statsEntity.Get<ShipClassStats>();
            // FinalSizeHS is multiplied by 50 and rounded up. For example, 4.21 becomes 210.5 and
            // is shown as "211".
            double sizeTons = Math.Ceiling(classStats.FinalSizeHS * 50);
            double speed = classStats.Speed;
            // FuelRange is divided by 1000 before formatting. For example, 2,500,000 shows as
            // "2,500", and a value of zero or less shows a dash.
            double rangeMkm = classStats.FuelRange / 1000.0;
            string armamentSummary = BuildArmamentSummary(context, entityId);

            var row = new Dictionary<string, object?>
            {
                ["class_name"] = shipClass.ClassName.ToString().Trim(),
                ["size_tons"] = sizeTons.ToString("#,0", CultureInfo.InvariantCulture),
                ["cost_bp"] = classStats.TotalBuildCost.ToString("#,0.0", CultureInfo.InvariantCulture),
                ["speed"] = FormatSpeed(speed),
                ["range_mkm"] = FormatRangeMkm(rangeMkm),
                ["armament"] = armamentSummary
            };

            HullDescription hull = ClassDesignUiSupport.GetHullDescription(context.Registry, shipClass);
            // The tooltip and its severity both take the obsolete-component flag and whether the
            // class has a ShippingLineOwner, so they are worked out once here and shared by both
            // calls.
            bool hasObsolete = HasObsoleteComponents(context, entityId);
            bool isCommercial = statsEntity.Has<ShippingLineOwner>();
            row["_row_tooltip_content"] = ShipClassTooltipBuilder.BuildTooltip(shipClass, classStats, hull, hasObsolete, isCommercial);
            row["_row_tooltip_severity"] = ShipClassTooltipBuilder.GetSeverity(shipClass, hasObsolete, isCommercial);
            // A double-click sends the class entity's numeric id to the fighter add command.
            DataGridRowHelper.SetDoubleClickCommand(row, "core.class_design.fighter_add",
                new Dictionary<string, object?> { ["classId"] = entityId.Id });
            fighterGrid.Rows.Add(row);
        });

    }

    private void PopulateOrdnanceAssigned(
        WidgetDefinition layout,
        IFeatureContext context,
        EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "class_design_ordnance_assigned_grid") is not DataGridDefinition grid)
        {
            return;
        }

        // The grid is cleared before the selection is checked, so switching to no class or to a
        // class without a template leaves the grid empty rather than showing the previous class's
        // rows.
        grid.Rows ??= [];
        grid.Rows.Clear();
        if (selectedClassId == EntityId.Invalid)
        {
            return;
        }

        IEntityRef? selectedClass = context.World.GetEntity(selectedClassId);
        if (selectedClass is null || !selectedClass.Has<ShipClassOrdnanceTemplate>())
        {
            return;
        }

        ShipClassOrdnanceTemplate template = selectedClass.Get<ShipClassOrdnanceTemplate>();
        var designs = OrdnanceDesignerUiFeature.GetRaceDesigns(context.World, EntityId.Invalid);
        for (int i = 0; i < template.Count; i++)
        {
            if (!template.TryGetEntry(i, out int designHandle, out int quantity))
            {
                continue;
            }

            // Entries with a quantity of zero or less get no row, although the magazine header
            // still multiplies them in.
            if (quantity <= 0)
            {
                continue;
            }

            // Designs that cannot be resolved are skipped. Because TryResolveDesign's fallback
            // needs both OrdnanceDesign and OrdnanceDesignStatus, while GetDesignMsp needs only
            // the design, an entry can add to the magazine total without showing a row here.
            var resolved = TryResolveDesign(context.World, designHandle, designs);
            if (resolved is null)
            {
                continue;
            }

            // The size column shows the whole stack, for example 12 × 6 MSP = "72", not the size
            // of one missile.
            double totalMsp = resolved.Value.Design.TotalMsp * quantity;
            var row = new Dictionary<string, object?>
            {
                ["name"] = resolved.Value.DisplayName,
                ["qty"] = quantity.ToString(CultureInfo.InvariantCulture),
                ["size"] = FormatMsp(totalMsp)
            };
            DataGridRowHelper.SetDoubleClickCommand(row, "core.class_design.ordnance_remove",
                new Dictionary<string, object?> { ["designId"] = designHandle });
            grid.Rows.Add(row);
        }
    }

    private void PopulateFighterAssigned(
        WidgetDefinition layout,
        IFeatureContext context,
        EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "class_design_fighter_assigned_grid") is not DataGridDefinition grid)
        {
            return;
        }

        grid.Rows ??= [];
        grid.Rows.Clear();
    }

    private void PopulateGroundCatalogue(
        WidgetDefinition layout,
        IFeatureContext context)
    {
        if (WidgetUtils.FindById(layout, "class_design_ground_catalogue_grid") is not DataGridDefinition grid)
        {
            return;
        }

        grid.Rows ??= [];
        grid.Rows.Clear();

        // Each template that is not obsolete and whose entity still exists is totalled from its
        // elements. A template with no valid units produces no row.
        context.World.ForEach<GroundFormationTemplate>((EntityId templateId, ref GroundFormationTemplate tmpl) =>
        {
            if (tmpl.Obsolete)
            {
                return;
            }

            if (context.World.GetEntity(templateId) is null)
            {
                return;
            }

            string templateName = ResolveName(context.World, templateId);
            string abbreviation = tmpl.Abbreviation.ToString().Trim();
            if (string.IsNullOrWhiteSpace(abbreviation))
            {
                // When no abbreviation is stored, the first three characters of the name are used,
                // so "Infantry Battalion" becomes "Inf". A name of three characters or fewer is
                // used whole, including the "#id" fallback from ResolveName.
                abbreviation = templateName.Length > 3 ? templateName[..3] : templateName;
            }

            int totalUnits = 0;
            double totalSize = 0;
            double totalCost = 0;
            double totalHp = 0;
            double totalGsp = 0;
            int aggHQ = 0;
            int aggST = 0;
            int aggFD = 0;
            double aggCN = 0, aggGE = 0, aggXN = 0, aggDC = 0;
            int aggLG = 0;

            // This inner loop scans every GroundFormationTemplateElement in the world once for
            // each template and keeps only those pointing at this template, so the work grows with
            // templates times elements.
            context.World.ForEach<GroundFormationTemplateElement>((EntityId _, ref GroundFormationTemplateElement element) =>
            {
                if (element.FormationTemplateEntityId != templateId)
                {
                    return;
                }

                // Elements with no units, or whose unit class entity lacks GroundUnitClassDef, add
                // nothing to any total.
                if (element.Units <= 0)
                {
                    return;
                }

                IEntityRef? classEntity = context.World.GetEntity(element.UnitClassDefEntityId);
                if (classEntity is null || !classEntity.Has<GroundUnitClassDef>())
                {
                    return;
                }

                GroundUnitClassDef def = classEntity.Get<GroundUnitClassDef>();
                int units = element.Units;
                totalUnits += units;
                // Size, cost, hit points, construction rating and HQ capacity are per-unit values
                // scaled by the element's unit count.
                totalSize += def.Size * units;
                totalCost += def.Cost * units;
                totalHp += def.HitPoints * units;
                totalGsp += def.ConstructionRating * units;

                aggHQ += def.HQCapacity * units;
                // Each unit class has four component slots. A negative id marks an empty slot, and
                // ids the registry does not know are skipped.
                int[] componentIds = [def.ComponentA, def.ComponentB, def.ComponentC, def.ComponentD];
                foreach (int componentId in componentIds)
                {
                    if (componentId < 0)
                    {
                        continue;
                    }

                    GroundComponentTypeDefinition? compType = GroundCombatDataRegistry.GetComponentType(componentId);
                    if (compType is null)
                    {
                        continue;
                    }

                    // ST counts units that carry an STO component. A unit with two STO components
                    // adds its count twice, once per slot.
                    if (compType.IsSto)
                    {
                        aggST += units;
                    }

                    // Fire direction is added only when positive, scaled by units. The rate fields
                    // and logistics points are added without that check, so zero rates contribute
                    // nothing.
                    if (compType.FireDirection > 0)
                    {
                        aggFD += compType.FireDirection * units;
                    }

                    aggCN += compType.ConstructionRate * units;
                    aggGE += compType.GeosurveyRate * units;
                    aggXN += compType.XenoarchaeologyRate * units;
                    aggDC += compType.DecontaminationRate * units;
                    aggLG += compType.LogisticsPoints * units;
                }
            });

            // A template whose elements all fail the checks above has zero units and is left out
            // of the catalogue.
            if (totalUnits <= 0)
            {
                return;
            }

            string templateAttrs = BuildGroundTemplateAttributes(aggHQ, aggST, aggFD, aggCN, aggGE, aggXN, aggDC, aggLG);
            // A required rank of zero or less shows a dash, and a positive rank shows as its
            // number.
            string rank = tmpl.RequiredRank > 0 ? tmpl.RequiredRank.ToString(CultureInfo.InvariantCulture) : "—";

            var row = new Dictionary<string, object?>
            {
                ["abbr"] = abbreviation,
                ["name"] = templateName,
                ["units"] = totalUnits.ToString(CultureInfo.InvariantCulture),
                ["size"] = FormatMsp(totalSize),
                ["cost"] = totalCost.ToString("#,0.0", CultureInfo.InvariantCulture),
                ["hp"] = FormatDecimal(totalHp, 2),
                ["gsp"] = totalGsp > 0 ? FormatDecimal(totalGsp, 2) : "—",
                ["template_attributes"] = templateAttrs,
                ["rank"] = rank
            };

            // The ground tooltip is built from the world and the template id rather than the
            // totals above, so it reads the template's data again separately.
            row["_row_tooltip_content"] = GroundTemplateTooltipBuilder.BuildTooltip(context.World, templateId);
            row["_row_tooltip_severity"] = GroundTemplateTooltipBuilder.GetSeverity(tmpl);
            DataGridRowHelper.SetDoubleClickCommand(row, "core.class_design.ground_add",
                new Dictionary<string, object?> { ["templateId"] = templateId.Id });
            grid.Rows.Add(row);
        });
    }

    private void PopulateGroundAssigned(
        WidgetDefinition layout,
        IFeatureContext context,
        EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "class_design_ground_assigned_grid") is not DataGridDefinition grid)
        {
            return;
        }

        grid.Rows ??= [];
        grid.Rows.Clear();
    }

    /// <summary>
    /// Attributes with a positive value become short tokens joined by spaces, such as "HQ2 ST10
    /// CN1.5". When nothing is positive the result is a single dash.
    /// </summary>
    private static string BuildGroundTemplateAttributes(int hq, int st, int fd, double cn, double ge, double xn, double dc, int lg)
    {
        var parts = new List<string>();
        if (hq > 0) parts.Add($"HQ{hq}");
        if (st > 0) parts.Add($"ST{st}");
        if (fd > 0) parts.Add($"FD{fd}");
        if (cn > 0) parts.Add($"CN{cn:0.##}");
        if (ge > 0) parts.Add($"GE{ge:0.##}");
        if (xn > 0) parts.Add($"XN{xn:0.##}");
        if (dc > 0) parts.Add($"DC{dc:0.##}");
        // Logistics points are divided by 1000 and rounded with Math.Round's default
        // round-half-to-even: 2500 gives "LG2", 3500 gives "LG4" and 499 gives no token.
        if (lg > 0) parts.Add($"LG{Math.Round(lg / 1000.0)}");
        return parts.Count > 0 ? string.Join(" ", parts) : "—";
    }

    /// <summary>
    /// Only the values 1, 10, 100 and 1000 have a radio button. Any other stored quantity leaves
    /// all four unchecked.
    /// </summary>
    private static void PopulateQuantityRadios(WidgetDefinition layout, ClassDesignSessionState state)
    {
        int q = state.OrdnanceAddQuantity;
        ClassDesignUiSupport.SetRadio(layout, "ord_rdo_1", q == 1, true);
        ClassDesignUiSupport.SetRadio(layout, "ord_rdo_10", q == 10, true);
        ClassDesignUiSupport.SetRadio(layout, "ord_rdo_100", q == 100, true);
        ClassDesignUiSupport.SetRadio(layout, "ord_rdo_1000", q == 1000, true);
    }

    /// <summary>
    /// The checkboxes mirror the session flags. Two of them are also the filters that
    /// PopulateOrdnanceCatalogue and PopulateFighterCatalogue read on this same pass.
    /// </summary>
    private static void PopulateOptionCheckboxes(WidgetDefinition layout, ClassDesignSessionState state)
    {
        ClassDesignUiController.SetCheckbox(layout, "class_design_ordnance_show_obsolete", state.ShowObsoleteMissiles, true);
        ClassDesignUiController.SetCheckbox(layout, "class_design_ordnance_show_obsolete_fighters", state.ShowObsoleteFighters, true);
        ClassDesignUiController.SetCheckbox(layout, "class_design_ordnance_no_size_restriction", state.NoMissileSizeRestriction, true);
    }

    // ─── Helpers ──────────────────────────────────────────────────────────

    private static string ResolveName(IWorld world, EntityId entityId)
    {
        // The name comes from MetadataComponent after trimming. A missing component or a blank
        // name falls back to "#" plus the numeric id, for example "#42".
        IEntityRef? entity = world.GetEntity(entityId);
        if (entity is not null && entity.Has<MetadataComponent>())
        {
            string name = entity.Get<MetadataComponent>().Name.ToString().Trim();
            if (name.Length > 0)
            {
                return name;
            }
        }

        return $"#{entityId.Id}";
    }

    private static string BuildAbbreviation(OrdnanceDesign design)
    {
        return design.OrdnanceType switch
        {
            OrdnanceType.AntiShipMissile => "ASM",
            OrdnanceType.AntiMissileMissile => "AMM",
            OrdnanceType.ShipDecoy => "DEC",
            OrdnanceType.Buoy => "BUOY",
            OrdnanceType.MissileStage => "STG",
            OrdnanceType.BombardmentPod => "BPOD",
            OrdnanceType.AutocannonPod => "APOD",
            OrdnanceType.AirToAirPod => "AAIR",
            _ => "—"
        };
    }

    private static string FormatGsp(OrdnanceDesign design, int quantity)
    {
        if (design.GroundAp <= 0 && design.GroundDamage <= 0)
        {
            return "—";
        }

        double gsp = design.GroundDamage * quantity;
        double ap = design.GroundAp;
        if (ap > 0)
        {
            return $"{gsp:0.##}/{ap:0.##}";
        }

        return $"{gsp:0.##}";
    }

    private static string BuildTemplateAttributes(OrdnanceDesign design)
    {
        var parts = new List<string>();
        if (design.Speed > 0)
        {
            parts.Add($"{design.Speed:0} km/s");
        }

        if (design.TotalRange > 0)
        {
            double mkm = design.TotalRange / 1000000.0;
            parts.Add(mkm >= 1 ? $"{mkm:0.##} m km" : $"{design.TotalRange:0} km");
        }

        if (design.HasEccm)
        {
            parts.Add("ECCM");
        }

        if (design.HasAtg)
        {
            parts.Add("ATG");
        }

        if (design.HasRetargeting)
        {
            parts.Add("RTGT");
        }

        if (design.NumDecoys > 0)
        {
            parts.Add($"D{design.NumDecoys}");
        }

        return parts.Count > 0 ? string.Join(" ", parts) : "—";
    }

    /// <summary>
    /// Lists the installed weapons as "2x &lt;name&gt;, &lt;name&gt;", with a count prefix only
    /// when there is more than one. It returns a dash when nothing qualifies.
    /// </summary>
    private static string BuildArmamentSummary(IFeatureContext context, EntityId classId)
    {
        var installedWeapons = ClassComponentRegistry.GetClassComponentDesigns(context.World, classId);
        var summaryParts = new List<string>();

        for (int j = 0; j < installedWeapons.Count; j++)
        {
            (_, ComponentDesign weaponDesign, int count) = installedWeapons[j];
            // Each component design's stats are parsed from its JSON. Designs with no parsed stats
            // are skipped before any flag is tested.
            Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(weaponDesign.StatsJson.ToString());
            
            if (stats is null || stats.Count == 0)
            {
                continue;
            }

            // Flags are stored as numbers and read as true above 0.5. A component also counts as a
            // beam when it has both positive damage and positive range, even without the beam
            // flag.
            bool isBeam = GetStat(stats, "is_beam_weapon") > 0.5 || 
                          (GetStat(stats, "damage") > 0 && GetStat(stats, "range") > 0);
            bool isMissile = GetStat(stats, "is_missile_launcher") > 0.5;
            bool isCiws = GetStat(stats, "is_ciws") > 0.5;

            if (!isBeam && !isMissile && !isCiws)
            {
                continue;
            }

            string weaponName = weaponDesign.ComponentName.ToString().Trim();
            // Weapons whose name is blank after trimming are left out, so a class with only
            // unnamed weapons shows a dash.
            if (string.IsNullOrWhiteSpace(weaponName))
            {
                continue;
            }

            summaryParts.Add(count > 1 ? $"{count}x {weaponName}" : weaponName);
        }

        return summaryParts.Count > 0 ? string.Join(", ", summaryParts) : "—";
    }

    /// <summary>
    /// Treats a missing key, or a null dictionary, as 0, so every flag and threshold test above is
    /// false for absent data.
    /// </summary>
    private static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
    {
        if (stats is null)
        {
            return 0;
        }

        return stats.TryGetValue(key, out double value) ? value : 0;
    }

    /// <summary>
    /// MSP values are rounded to whole numbers with thousands separators: 1234.6 shows as "1,235".
    /// </summary>
    private static string FormatMsp(double msp)
    {
        return msp.ToString("#,0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The number of decimals is fixed, so 12 with two decimals shows as "12.00".
    /// </summary>
    private static string FormatDecimal(double value, int decimals)
    {
        return value.ToString($"F{decimals}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Speeds of zero or less show as a dash, so a missile with no drive shows no speed.
    /// </summary>
    private static string FormatSpeed(double speed)
    {
        return speed <= 0 ? "—" : speed.ToString("#,0", CultureInfo.InvariantCulture);
    }

    private static string FormatRange(double range)
    {
        if (range <= 0)
        {
            return "—";
        }

        // OrdnanceDesigner TotalRange is stored in km.
        double mkm = range / 1000000.0;
        return mkm >= 1 ? mkm.ToString("#,0", CultureInfo.InvariantCulture) : range.ToString("#,0", CultureInfo.InvariantCulture);
    }

    private static string FormatRangeMkm(double rangeMkm)
    {
        return rangeMkm <= 0 ? "—" : rangeMkm.ToString("#,0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A laser warhead takes precedence when it has positive strength. The detonation range is
    /// divided by 1000 and suffixed with "k", so strength 6 at 30,000 gives "L6 30k".
    /// </summary>
    private static string FormatWarhead(OrdnanceDesign design)
    {
        if (design.HasLaserWarhead && design.LaserWarheadStrength > 0)
        {
            double kkm = design.MaxDetonationRange / 1000d; // convert km to kkm
            return $"L{design.LaserWarheadStrength:#,0.#} {kkm:#,0}k";
        }

        // Multiple warheads split the total strength. For example, strength 12 with 3 warheads
        // shows "4x3", and a single warhead shows the plain strength.
        if (design.MultipleWarheads > 1 && design.WarheadStrength > 0)
        {
            double perChunk = design.WarheadStrength / design.MultipleWarheads;
            return $"{perChunk:#,0.###}x{design.MultipleWarheads}";
        }

        return design.WarheadStrength > 0
            ? design.WarheadStrength.ToString("#,0.###", CultureInfo.InvariantCulture)
            : "—";
    }

    /// <summary>
    /// Only sensor types with positive strength appear, each as a letter and its value, such as
    /// "A:0.5 T:2". With no sensors the result is a dash.
    /// </summary>
    private static string FormatSensors(OrdnanceDesign design)
    {
        var parts = new List<string>();
        if (design.ActiveSensorStrength > 0) parts.Add($"A:{design.ActiveSensorStrength:0.##}");
        if (design.ThermalSensorStrength > 0) parts.Add($"T:{design.ThermalSensorStrength:0.##}");
        if (design.EmSensorStrength > 0) parts.Add($"E:{design.EmSensorStrength:0.##}");
        if (design.GeoSensorStrength > 0) parts.Add($"G:{design.GeoSensorStrength:0.##}");
        return parts.Count > 0 ? string.Join(" ", parts) : "—";
    }

    private static string FormatSecondStage(IWorld world, OrdnanceDesign design)
    {
        // A non-positive id or count means there is no second stage.
        if (design.SecondStageDesignEntityId <= 0 || design.SecondStageCount <= 0)
        {
            return "—";
        }

        // The stored integer becomes an EntityId with a second argument of 0, the same way the
        // design handles are turned into entities elsewhere in this class.
        IEntityRef? stageDesign = world.GetEntity(new EntityId(design.SecondStageDesignEntityId, 0));
        if (stageDesign is not null && stageDesign.Has<OrdnanceDesign>())
        {
            OrdnanceDesign sd = stageDesign.Get<OrdnanceDesign>();
            string stageName = sd.DesignName.ToString().Trim();
            // A design with a blank name is shown by its AutoDesignation instead, so the text
            // reads "3x <designation>".
            if (string.IsNullOrWhiteSpace(stageName))
            {
                stageName = sd.AutoDesignation.ToString().Trim();
            }

            return $"{design.SecondStageCount}x {stageName}";
        }

        // When the id no longer points at an ordnance design, the count is still shown with the
        // generic word "Stage".
        return $"{design.SecondStageCount}x Stage";
    }

    /// <summary>
    /// Looks for the handle first in the design list by a linear scan, then in the world. The world
    /// fallback returns a record only when the entity has both the design and its status, because
    /// the record needs both.
    /// </summary>
    private static OrdnanceDesignerUiFeature.OrdnanceDesignRecord? TryResolveDesign(
        IWorld world,
        int designHandle,
        IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs)
    {
        for (int i = 0; i < designs.Count; i++)
        {
            if (designs[i].Id.Id == designHandle)
            {
                return designs[i];
            }
        }

        IEntityRef? entity = world.GetEntity(new EntityId(designHandle, 0));
        if (entity is not null && entity.Has<OrdnanceDesign>() && entity.Has<OrdnanceDesignStatus>())
        {
            return new OrdnanceDesignerUiFeature.OrdnanceDesignRecord(
                entity.Id,
                entity.Get<OrdnanceDesign>(),
                entity.Get<OrdnanceDesignStatus>());
        }

        return null;
    }

    /// <summary>
    /// Uses the same lookup order as TryResolveDesign but needs only OrdnanceDesign, and returns 0
    /// MSP instead of null when nothing matches.
    /// </summary>
    private static double GetDesignMsp(
        IWorld world,
        int designHandle,
        IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs)
    {
        for (int i = 0; i < designs.Count; i++)
        {
            if (designs[i].Id.Id == designHandle)
            {
                return designs[i].Design.TotalMsp;
            }
        }

        IEntityRef? entity = world.GetEntity(new EntityId(designHandle, 0));
        if (entity is not null && entity.Has<OrdnanceDesign>())
        {
            return entity.Get<OrdnanceDesign>().TotalMsp;
        }

        return 0;
    }

    /// <summary>
    /// Returns true as soon as one installed component's design status is Obsolete. Components
    /// whose entity is gone or has no status component do not count.
    /// </summary>
    private static bool HasObsoleteComponents(IFeatureContext context, EntityId classId)
    {
        List<(EntityId ComponentEntity, ComponentDesign Design, int Count)> comps =
            ClassComponentRegistry.GetClassComponentDesigns(context.World, classId);

        for (int i = 0; i < comps.Count; i++)
        {
            EntityId compEntity = comps[i].ComponentEntity;
            IEntityRef? compEntityRef = context.World.GetEntity(compEntity);
            if (compEntityRef is not null &&
                compEntityRef.Has<ComponentDesignStatus>() &&
                compEntityRef.Get<ComponentDesignStatus>().State == DesignState.Obsolete)
            {
                return true;
            }
        }

        return false;
    }
}
