/*
 * Builds the ground-forces screen from world state for one connection. It fills a race bar, a
 * unit-class designer tab and several other tabs, and applies template element edits. Racial
 * strengths and STO figures come from unlocked technology, armour data, unit classes and component
 * designs. PopulateLayout resolves the race once and passes it to every tab populator. Each
 * populator writes into the same WidgetDefinition by widget id, and the session state object read
 * throughout is per connection.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.GroundCombat.Systems;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Returns the series entity and priority stored on a link entity. If the entity does not exist
    /// or has no GroundUnitSeriesClassLink, it returns (EntityId.Invalid, 0), so callers can test
    /// the series id instead of handling null.
    /// </summary>
    private static (EntityId seriesEntityId, int priority) ResolveLinkSlot(IWorld world, EntityId linkEntityId)
    {
        var entityRef = world.GetEntity(linkEntityId);
        if (entityRef != null && entityRef.Has<GroundUnitSeriesClassLink>())
        {
            ref var link = ref entityRef.Get<GroundUnitSeriesClassLink>();
            return (link.SeriesEntityId, link.Priority);
        }
        return (EntityId.Invalid, 0);
    }

    /// <summary>
    /// Adds or edits one unit-type element in the selected template, then reloads in Edit mode. If
    /// the units text does not parse as a positive int, nothing is written and the view just
    /// reloads. For an add, the template system may merge with an existing element of the same type
    /// rather than append one.
    /// </summary>
    private void ApplyTemplateElementEdit(IFeatureContext context, CommandContext ctx, bool editExisting)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);

        if (!TryParsePositiveInt(state.DraftTemplateUnitsText, out var units))
        {
            Reload(context, ctx.ConnectionId, NavMode.Edit);
            return;
        }

        if (!editExisting)
        {
            _templateSystem.AddOrMergeElement(context.World, state.SelectedTemplateId,
                new GroundFormationTemplateElementRequest(state.SelectedUnitTypeId, units));
        }
        else
        {
            _templateSystem.EditElement(context.World, state.SelectedTemplateId,
                state.SelectedUnitTypeId, units);
        }

        Reload(context, ctx.ConnectionId, NavMode.Edit);
    }

/// <summary>
/// The race chosen in the race bar overrides the viewer's own race. Every tab then shows the same
/// race, and tab order does not matter because each writes to separate widgets.
/// </summary>
private void PopulateLayout(WidgetDefinition layout, IFeatureContext context, string connectionId, GroundForcesSessionState state, EntityId viewerRaceId)
{
    var effectiveRaceId = state.SelectedRaceId != EntityId.Invalid ? state.SelectedRaceId : viewerRaceId;

    SetStatusWidgets(layout, state);
    SetTabSelection(layout, state.SelectedTabIndex);
    PopulateRaceBar(layout, context.World, context.Registry, state, effectiveRaceId);
    PopulateUnitClassTab(layout, context, connectionId, state, effectiveRaceId);
    PopulateTemplateTab(layout, context.World, context.Registry, state, effectiveRaceId);
    // The spec display is resolved once and shared by the order-of-battle and unit-series tabs, so
    // both format specs the same way.
    var specDisplay = ResolveSpecDisplay(context, connectionId);
    PopulateOrderOfBattleTab(layout, context.World, context.Registry, state, effectiveRaceId, specDisplay);
    PopulateStoTab(layout, context.World, state, effectiveRaceId);
    PopulateUnitSeriesTab(layout, context.World, state, effectiveRaceId, specDisplay);
    PopulateOrganizationsTab(layout, context.World, state, effectiveRaceId);
}

    /// <summary>
    /// The dropdown shows the raw selection, which may be Invalid, while the stat labels use the
    /// effective race, so the labels fall back to the viewer's race when nothing is selected.
    /// </summary>
    private void PopulateRaceBar(WidgetDefinition layout, IWorld world, IGameRegistry registry, GroundForcesSessionState state, EntityId effectiveRaceId)
    {
        var raceOptions = BuildPlayerRaceOptions(world);
        SetSelectOptions(layout, "gf_race_select", raceOptions, state.SelectedRaceId);
        SetLabel(layout, "gf_racial_armour", FormatFloat(ResolveRacialArmourStrength(world, registry, effectiveRaceId)), true);
        SetLabel(layout, "gf_racial_weapon", FormatFloat(ResolveRacialWeaponStrength(world, registry, effectiveRaceId)), true);
        SetLabel(layout, "gf_racial_tracking", ResolveRacialTrackingSpeed(world, effectiveRaceId) + " km/s", true);
        SetLabel(layout, "gf_racial_fc_range", ResolveRacialFcRange(world, effectiveRaceId) + " km", true);
    }

    /// <summary>
    /// Lists every entity with a RaceComponent, not only the viewer's race, as select options.
    /// </summary>
    private static List<SelectOptionDefinition> BuildPlayerRaceOptions(IWorld world)
    {
        var options = new List<SelectOptionDefinition>();
        world.ForEach<RaceComponent>((raceId, ref race) =>
        {
            options.Add(new SelectOptionDefinition
            {
                Label = race.Name,
                Value = raceId.Id.ToString()
            });
        });
        // Races are sorted by name without regard to case so the dropdown order is stable whatever
        // order the world iterates in. The option value is the race entity id.
        return options.OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds the rank-requirement dropdown for a race. The first option is always value "0",
    /// meaning no requirement, followed by the ranks from the race's naming theme in the order the
    /// registry returns them.
    /// </summary>
    private static List<SelectOptionDefinition> BuildGroundRankOptions(IWorld world, IGameRegistry registry, EntityId raceId)
    {
        var options = new List<SelectOptionDefinition>
        {
            new SelectOptionDefinition { Label = "(No Rank Requirement)", Value = "0" },
        };

        // Stays -1 when the race has no FactionRankProfileComponent, and that value is passed
        // straight to GetRankEntries.
        var themeHandle = -1;
        world.ForEach<RaceComponent, FactionRankProfileComponent>((entity, ref race, ref rankProfile) =>
        {
            if (entity == raceId)
                themeHandle = rankProfile.RankThemeHandle;
        });

        foreach (var entry in NamingThemeRegistry.GetRankEntries(registry, themeHandle))
        {
            // A rank with Ground "Captain" and abbreviation "Capt" becomes "Captain (Capt)". One
            // with no Ground name at level 3 becomes "Rank 3".
            var label = string.IsNullOrEmpty(entry.Ground) ? $"Rank {entry.Level}" : entry.Ground;
            if (!string.IsNullOrEmpty(entry.GroundAbbrev))
                label += $" ({entry.GroundAbbrev})";
            options.Add(new SelectOptionDefinition
            {
                Label = label,
                Value = entry.Level.ToString(CultureInfo.InvariantCulture),
            });
        }

        return options;
    }

    /// <summary>
    /// Maps rank level to a short display name for grids. Level 0 starts as "-". Each entry prefers
    /// its abbreviation, then its Ground name, then "Rank N". A later entry with the same level,
    /// including level 0, overwrites the earlier one.
    /// </summary>
    private static Dictionary<int, string> BuildGroundRankNameLookup(IWorld world, IGameRegistry registry, EntityId raceId)
    {
        var lookup = new Dictionary<int, string> { [0] = "-" };
        var themeHandle = -1;
        world.ForEach<RaceComponent, FactionRankProfileComponent>((e, ref race, ref rankProfile) =>
        {
            if (e == raceId)
                themeHandle = rankProfile.RankThemeHandle;
        });

        foreach (var entry in NamingThemeRegistry.GetRankEntries(registry, themeHandle))
        {
            var label = string.IsNullOrEmpty(entry.GroundAbbrev) ? (string.IsNullOrEmpty(entry.Ground) ? $"Rank {entry.Level}" : entry.Ground) : entry.GroundAbbrev;
            lookup[entry.Level] = label;
        }

        return lookup;
    }

    /// <summary>
    /// Returns the highest Strength among armour types the race has unlocked, or 0 if none are
    /// unlocked.
    /// </summary>
    private static float ResolveRacialArmourStrength(IWorld world, IGameRegistry registry, EntityId raceId)
    {
        double best = 0;
        foreach (var armour in GroundCombatDataRegistry.ArmourTypes)
        {
            if (GroundUnitDesignSupport.IsArmourUnlocked(world, registry, raceId, armour.Id))
                best = Math.Max(best, armour.Strength);
        }

        return (float)best;
    }

    /// <summary>
    /// Returns a strength value looked up in TlToArmourStrength. The index is a tech count across
    /// the weapon tech types in WeaponTechTypeIds.
    /// </summary>
    private static float ResolveRacialWeaponStrength(IWorld world, IGameRegistry registry, EntityId raceId)
    {
        // Weapon tech is categorized by Tech Type. Use the highest unlocked tech level per type,
        // then derive the racial strength from the best unlocked tech track as a stable fallback.
        var unlockedTechNames = GroundUnitDesignSupport.GetUnlockedTechnologyNames(world, registry, raceId);
        int maxTechLevel = 0;
        foreach (var techTypeId in WeaponTechTypeIds)
        {
            var techIds = TechnologyRegistry.GetTechsByTechTypeId(registry, techTypeId);
            int highestUnlockedLevel = 0;
            // Counts how many techs of this type the race has unlocked, matched by tech name. If
            // two of a type's techs are unlocked, this gives 2, whichever techs they are.
            foreach (var techId in techIds)
            {
                var techName = TechnologyRegistry.GetTechName(registry, techId);
                if (unlockedTechNames.Contains(techName))
                    highestUnlockedLevel++;
            }

            maxTechLevel = Math.Max(maxTechLevel, highestUnlockedLevel);
        }
        // Clamps to the last table entry, so a count beyond the table length still returns a
        // value. No unlocked techs gives index 0.
        if (maxTechLevel >= TlToArmourStrength.Length)
            return TlToArmourStrength[^1];
        return TlToArmourStrength[maxTechLevel];
    }

    /// <summary>
    /// Thin wrapper used by the unit-class tab to scale component AP and damage.
    /// </summary>
    private static float ResolveRacialWeaponStrengthValue(IWorld world, IGameRegistry registry, EntityId raceId)
    {
        return ResolveRacialWeaponStrength(world, registry, raceId);
    }

    /// <summary>
    /// Prefers the best tracking speed among this race's STO unit classes. If none has a positive
    /// value, it falls back to any STO-eligible component design in the world, whatever its race.
    /// </summary>
    private static string ResolveRacialTrackingSpeed(IWorld world, EntityId raceId)
    {
        var best = ResolveMaxStoStatFromUnitClasses(world, raceId, "tracking_speed");
        if (best > 0)
            return ((int)best).ToString("N0", CultureInfo.InvariantCulture);
        best = ResolveMaxStoStatFromDesigns(world, "tracking_speed");
        return best > 0 ? ((int)best).ToString("N0", CultureInfo.InvariantCulture) : "0";
    }

    /// <summary>
    /// Tries four sources in order and stops at the first positive value: race unit classes by
    /// "range", then by "max_range", then all designs by "range", then by "max_range". If none is
    /// positive, the result is "0".
    /// </summary>
    private static string ResolveRacialFcRange(IWorld world, EntityId raceId)
    {
        var best = ResolveMaxStoStatFromUnitClasses(world, raceId, "range");
        if (best <= 0)
            best = ResolveMaxStoStatFromUnitClasses(world, raceId, "max_range");
        if (best <= 0)
            best = ResolveMaxStoStatFromDesigns(world, "range");
        if (best <= 0)
            best = ResolveMaxStoStatFromDesigns(world, "max_range");
        return best > 0 ? ((int)best).ToString("N0", CultureInfo.InvariantCulture) : "0";
    }

    /// <summary>
    /// Takes the maximum of one stat across unit classes owned by the race. Classes without the key
    /// are skipped, and because max starts at 0, negative values never win.
    /// </summary>
    private static double ResolveMaxStoStatFromUnitClasses(IWorld world, EntityId raceId, string statKey)
    {
        double max = 0;
        world.ForEach<GroundUnitClassDef>((entityId, ref unitClass) =>
        {
            if (unitClass.RaceEntityId != raceId)
                return;
            var stoStats = ResolveStoStats(world, unitClass.StoWeaponDesignEntityId);
            if (!stoStats.TryGetValue(statKey, out var value))
                return;
            max = Math.Max(max, value);
        });
        return max;
    }

    /// <summary>
    /// Scans every ComponentDesign in the world with no race filter. Only designs whose category
    /// passes IsStoEligibleWeaponCategory are read from their stats JSON.
    /// </summary>
    private static double ResolveMaxStoStatFromDesigns(IWorld world, string statKey)
    {
        double max = 0;
        world.ForEach<ComponentDesign>((_, ref design) =>
        {
            if (!IsStoEligibleWeaponCategory(design.CategoryId.ToString()))
                return;
            var stoStats = ResolveStoStatsFromJson(design.StatsJson.ToString());
            if (!stoStats.TryGetValue(statKey, out var value))
                return;
            max = Math.Max(max, value);
        });
        return max;
    }

    /// <summary>
    /// Parses a flat JSON object of numeric stats. Null or blank input gives an empty
    /// case-insensitive dictionary. Malformed JSON, or a value that is not a number, makes
    /// Deserialize throw, and the exception reaches the caller.
    /// </summary>
    private static Dictionary<string, double> ResolveStoStatsFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        return JsonSerializer.Deserialize<Dictionary<string, double>>(json) ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

/// <summary>
/// Fills the unit-class designer: grids for base type, armour, capability and component, slot
/// selectors, the STO weapon panel, computed stats, the list of existing classes and modal state.
/// The IsSelected flags come from the draft in session state, so the grids show the current draft.
/// </summary>
private void PopulateUnitClassTab(WidgetDefinition layout, IFeatureContext context, string connectionId, GroundForcesSessionState state, EntityId viewerRaceId)
{
    var baseTypeRows = GroundCombatDataRegistry.BaseTypes
        .Where(definition => GroundUnitDesignSupport.IsBaseTypeUnlocked(context.World, context.Registry, viewerRaceId, (GroundUnitBaseType)definition.Id))
        .Select(definition => new Dictionary<string, object?>
        {
            ["id"] = definition.Id, ["baseType"] = definition.Id, ["name"] = definition.Name,
            ["size"] = definition.Size, ["hp"] = definition.HitPoints, ["slots"] = definition.ComponentSlots,
            ["hit_mod"] = FormatFloat(definition.ToHitMod), ["max_fort"] = FormatFloat(definition.MaxFort),
            ["max_sf"] = FormatFloat(definition.MaxSelfFort), ["IsSelected"] = (int)state.DraftBaseType == definition.Id,
        })
        .ToList();
    SetGridRows(layout, "gf_base_type_grid", baseTypeRows);

    // Armour rows show the same Strength for base and racial AR. Only armour available for the
    // draft base type is listed.
    var armourRows = GetAvailableArmour(context, viewerRaceId, state.DraftBaseType)
        .Select(definition => new Dictionary<string, object?>
        {
            ["id"] = definition.Id, ["armourType"] = definition.Id, ["name"] = definition.Name,
            ["base_ar"] = FormatFloat(definition.Strength), ["racial_ar"] = FormatFloat(definition.Strength),
            ["IsSelected"] = state.DraftArmourType == definition.Id,
        })
        .ToList();
    SetGridRows(layout, "gf_armour_grid", armourRows);

    var capabilityRows = GroundCombatDataRegistry.Capabilities
        .Where(definition => GroundUnitDesignSupport.IsCapabilityUnlocked(context.World, context.Registry, viewerRaceId, definition.Id))
        .Select(definition => new Dictionary<string, object?>
        {
            ["id"] = definition.Id, ["name"] = definition.Name,
            ["cost"] = FormatFloat(definition.CostMultiplier), ["inf_only"] = definition.InfantryOnly ? "Yes" : "",
            ["IsSelected"] = state.DraftCapabilities.Contains(definition.Id),
        })
        .ToList();
    SetGridRows(layout, "gf_capability_grid", capabilityRows);

    // Component AP and damage are scaled by the racial weapon strength. A Pen of 2 at strength 3
    // shows as 6.
    var weaponStrength = ResolveRacialWeaponStrengthValue(context.World, context.Registry, viewerRaceId);
    var componentRows = GroundCombatDataRegistry.ComponentTypes
        .Where(definition =>
            GroundUnitDesignSupport.IsComponentUnlocked(context.World, context.Registry, viewerRaceId, definition.Id)
            && GroundUnitDesignSupport.IsComponentCompatibleWithBaseType(state.DraftBaseType, definition))
        .OrderBy(definition => definition.DisplayOrder)
        .Select(definition => new Dictionary<string, object?>
        {
            ["id"] = definition.Id, ["name"] = definition.Name, ["abbrev"] = definition.Abbreviation,
            ["size"] = FormatFloat(definition.Size), ["ap"] = FormatFloat(definition.Pen * weaponStrength),
            ["dmg"] = FormatFloat(definition.Dmg * weaponStrength), ["shots"] = definition.Shots,
            ["gsp"] = FormatFloat(definition.SupplyCost), ["attributes"] = BuildComponentAttributes(definition),
            ["IsSelected"] = state.SelectedComponentTypeId == definition.Id,
        })
        .ToList();
    SetGridRows(layout, "gf_component_type_grid", componentRows);

    var baseType = GroundCombatDataRegistry.GetBaseType((int)state.DraftBaseType);
    var slotCount = baseType.ComponentSlots;
    // DraftComponents indices 1, 2 and 3 feed selectors b, c and d. Options are built for all
    // three even when a selector is hidden below.
    SetSelectOptions(layout, "gf_component_b", BuildComponentOptions(context, viewerRaceId, state.DraftBaseType, 1, state.DraftComponents[1]), state.DraftComponents[1]);
    SetSelectOptions(layout, "gf_component_c", BuildComponentOptions(context, viewerRaceId, state.DraftBaseType, 2, state.DraftComponents[2]), state.DraftComponents[2]);
    SetSelectOptions(layout, "gf_component_d", BuildComponentOptions(context, viewerRaceId, state.DraftBaseType, 3, state.DraftComponents[3]), state.DraftComponents[3]);
    // A base type with 3 slots shows b and c but hides d. With 1 slot, the whole
    // additional-components row is hidden.
    SetIsVisible(layout, "gf_component_b", slotCount >= 2);
    SetIsVisible(layout, "gf_component_c", slotCount >= 3);
    SetIsVisible(layout, "gf_component_d", slotCount >= 4);
    SetIsVisible(layout, "gf_additional_components_row", slotCount >= 2);
    SetInputValue(layout, "gf_unit_name", state.DraftUnitClassName);
    SetCheckboxValue(layout, "gf_non_combat", state.DraftNonCombat);

    // The STO grid and checkboxes are filled only when the draft is an STO. Otherwise the panel is
    // hidden and its widgets keep whatever the layout held.
    var showStoPanel = IsStoDraft(state);
    SetIsVisible(layout, "gf_sto_weapon_panel", showStoPanel);
    if (showStoPanel)
    {
        var stoWeaponRows = BuildStoWeaponRows(context.World, state);
        SetGridRows(layout, "gf_sto_weapon_grid", stoWeaponRows);
        SetGridFooter(layout, "gf_sto_weapon_grid", stoWeaponRows.Count == 0 ? "No beam weapons designed yet." : stoWeaponRows.Count.ToString(CultureInfo.InvariantCulture) + " weapons available.");
        // Point defence is offered only after a weapon design is chosen and that weapon passes
        // IsPointDefenceEligibleWeapon.
        var showPointDefence = state.DraftStoWeaponDesignEntityId != EntityId.Invalid
            && IsPointDefenceEligibleWeapon(context.World, state.DraftStoWeaponDesignEntityId);
        SetIsVisible(layout, "gf_point_defence", showPointDefence);
        SetCheckboxValue(layout, "gf_point_defence", state.DraftPointDefence);
        SetCheckboxValue(layout, "gf_include_eccm", state.DraftIncludeEccm);
    }

    PopulateUnitClassStats(layout, context.World, state, weaponStrength);

    var unitClassRows = BuildUnitClassRows(context.World, viewerRaceId);
    SetGridRows(layout, "gf_unit_class_grid", unitClassRows);
    SetGridFooter(layout, "gf_unit_class_grid", unitClassRows.Count == 0 ? "No ground unit classes designed yet." : unitClassRows.Count.ToString(CultureInfo.InvariantCulture) + " classes available.");

    // The modal's visibility is set only if the widget is found as a ModalDefinition. The message
    // label is set either way.
    var warnModal = WidgetUtils.FindById(layout, "gf_warn_modal") as ModalDefinition;
    if (warnModal != null)
        warnModal.IsVisible = state.WarnModalOpen;
    SetLabel(layout, "gf_warn_message", state.WarnModalMessage, true);

    // The instant-unit control is shown only while this connection is in Space Master mode.
    var instantUnitWidget = WidgetUtils.FindById(layout, "gf_sm_instant_unit");
    if (instantUnitWidget != null)
        instantUnitWidget.IsVisible = SpaceMasterModeState.IsSpaceMasterMode(connectionId);
}
}
