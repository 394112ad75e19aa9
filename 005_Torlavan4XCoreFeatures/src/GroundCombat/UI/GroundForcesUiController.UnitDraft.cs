/*
 * Keeps the ground forces session's unit-class draft and screen selections consistent with what
 * the viewing race can currently use, and builds the stats readout for the class being drafted.
 * NormalizeState repairs the draft first (base type, armour, component slots, capabilities). It
 * then clears or replaces template, formation, STO element and unit series selections that are no
 * longer visible. BuildComponentOptions feeds the per-slot selects, and PopulateUnitClassStats
 * reads the draft through ComputeDraftStats to fill the stats property grid. The helpers at the
 * top build and parse the Unit Series tree node ids.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Shared.UI;
using System.Globalization;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    // Tree node id scheme for the Unit Series tree:
    // gfseries:link:{id}  — unit link.
    // gfseries:class:{id} — unit class.
    // gfseries:cat:{GroundUnitBaseType} — category node.
    private static string LinkNodeId(EntityId id) => $"{SeriesNodePrefix}:link:{id.Id}";
    private static string ClassNodeId(EntityId id) => $"{SeriesNodePrefix}:class:{id.Id}";
    private static string CategoryNodeId(GroundUnitBaseType baseType) =>
        $"{SeriesNodePrefix}:cat:{baseType}";

    /// <summary>Parses any node id in the unified tree, returning the kind prefix and id. kind is one of "link", "class", "cat".</summary>
    private static bool TryParseSeriesNodeId(string? raw, out string kind, out long id)
    {
        // The outputs are set before any check, so every false return leaves kind empty and id
        // zero.
        kind = string.Empty;
        id = 0L;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // For example "gfseries:link:42" splits into three parts; empty pieces are dropped and
        // whitespace is trimmed, so any other shape fails the length check.
        string[] parts = raw.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3 || !string.Equals(parts[0], SeriesNodePrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // The kind is lower-cased, so a prefix or kind in any letter case still parses.
        kind = parts[1].ToLowerInvariant();
        // Category nodes carry a base type name rather than a number, so the third part is not
        // parsed and id stays zero.
        if (kind == "cat")
        {
            id = 0L;
            return true;
        }
        // Ids of zero or below are rejected, so "gfseries:class:0" returns false even though kind
        // has already been set to "class".
        return long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0L;
    }

    /// <summary>
    /// The unit draft is normalized first, then each selection in turn, and the unit series
    /// selection last.
    /// </summary>
    private void NormalizeState(IFeatureContext context, GroundForcesSessionState state, EntityId viewerRaceId)
    {
        NormalizeUnitDraft(context, state, viewerRaceId);

        IEnumerable<EntityId> templateIds = GetTemplateIds(context.World, viewerRaceId);
        if (state.SelectedTemplateId != EntityId.Invalid && !templateIds.Contains(state.SelectedTemplateId))
        {
            state.SelectedTemplateId = EntityId.Invalid;
            // This runs after a stale template id is cleared, so the template draft follows the
            // corrected selection rather than an id that no longer exists. A kept selection keeps
            // the draft being typed; the handlers that change the selection sync it themselves.
            SyncTemplateDraftFromSelection(context.World, state);
        }

        HashSet<EntityId> visibleFormationIds = GetVisibleFormations(context.World, viewerRaceId, state)
            .Select(static entry => entry.formationId)
            .ToHashSet();
        // When no formation is visible, FirstOrDefault leaves the selection at the default
        // EntityId.
        if (!visibleFormationIds.Contains(state.SelectedFormationId))
        {
            state.SelectedFormationId = visibleFormationIds.FirstOrDefault();
            // Only a replaced selection resets the parent, support and position drafts, so a
            // choice made in the selects survives until Apply.
            SyncFormationDraftFromSelection(context.World, state);
        }

        // Rows are reduced to their "dataId" entries; a row without an EntityId there is dropped
        // instead of becoming a selectable id.
        List<EntityId> visibleStoIds = BuildStoRows(context.World, viewerRaceId, state.SelectedStoElementId)
            .Select(static row => row.TryGetValue("dataId", out object? rawId) && rawId is EntityId entityId
                ? entityId
                : EntityId.Invalid)
            .Where(static entityId => entityId != EntityId.Invalid)
            .ToList();

        // A stale STO selection moves to the first visible row, or to Invalid when there are none.
        if (!visibleStoIds.Contains(state.SelectedStoElementId))
            state.SelectedStoElementId = visibleStoIds.Count > 0 ? visibleStoIds[0] : EntityId.Invalid;

        NormalizeUnitSeriesSelection(context.World, state, viewerRaceId);
    }

    private void NormalizeUnitDraft(IFeatureContext context, GroundForcesSessionState state, EntityId viewerRaceId)
    {
        // A locked base type is replaced by the first unlocked one in registry order; if none is
        // unlocked, FirstOrDefault yields the enum's default value.
        if (!GroundUnitDesignSupport.IsBaseTypeUnlocked(context.World, context.Registry, viewerRaceId, state.DraftBaseType))
        {
            GroundUnitBaseType firstUnlocked = GroundCombatDataRegistry.BaseTypes
                .Select(static definition => (GroundUnitBaseType)definition.Id)
                .FirstOrDefault(baseType => GroundUnitDesignSupport.IsBaseTypeUnlocked(
                    context.World,
                    context.Registry,
                    viewerRaceId,
                    baseType));
            state.DraftBaseType = firstUnlocked;
        }

        List<GroundArmourTypeDefinition> availableArmour = GetAvailableArmour(context, viewerRaceId, state.DraftBaseType).ToList();
        // The armour is only replaced when it is not offered for the base type; with an empty list
        // the old value is kept as it was.
        if (availableArmour.All(definition => definition.Id != state.DraftArmourType))
            state.DraftArmourType = availableArmour.FirstOrDefault()?.Id ?? state.DraftArmourType;

        // Slots past the base type's ComponentSlots are cleared to -1. For example, with two slots
        // and a four-entry array, indices 2 and 3 are cleared whatever they held.
        int componentSlots = GroundCombatDataRegistry.GetBaseType((int)state.DraftBaseType).ComponentSlots;
        for (int i = 0; i < state.DraftComponents.Length; i++)
        {
            if (i >= componentSlots)
            {
                // Slot 0 is mirrored by SelectedComponentTypeId, so clearing that slot also resets
                // the selection.
                if (i == 0)
                    state.SelectedComponentTypeId = -1;
                state.DraftComponents[i] = -1;
                continue;
            }

            // Empty slots, 0 or -1, need no check.
            if (state.DraftComponents[i] <= 0)
                continue;

            GroundComponentTypeDefinition component = GroundCombatDataRegistry.GetComponentType(state.DraftComponents[i]);
            // A filled slot is kept only if its component is both unlocked for the race and
            // compatible with the current base type.
            if (GroundUnitDesignSupport.IsComponentUnlocked(context.World, context.Registry, viewerRaceId, component.Id)
                && GroundUnitDesignSupport.IsComponentCompatibleWithBaseType(state.DraftBaseType, component))
                continue;

            if (i == 0)
                state.SelectedComponentTypeId = -1;
            state.DraftComponents[i] = -1;
        }

        // Capability 0 is never removed. Others go if they are locked, or if they are
        // infantry-only on a non-infantry draft.
        state.DraftCapabilities.RemoveWhere(capabilityId =>
        {
            if (capabilityId == 0)
                return false;
            GroundCapabilityDefinition capability = GroundCombatDataRegistry.GetCapability(capabilityId);
            return !GroundUnitDesignSupport.IsCapabilityUnlocked(context.World, context.Registry, viewerRaceId, capabilityId)
                || (capability.InfantryOnly && state.DraftBaseType != GroundUnitBaseType.Infantry);
        });
        // The set is never left empty; 0 is put back when everything else was removed.
        if (state.DraftCapabilities.Count == 0)
            state.DraftCapabilities.Add(0);
    }

    private static List<GroundArmourTypeDefinition> GetAvailableArmour(IFeatureContext context, EntityId viewerRaceId, GroundUnitBaseType baseType)
    {
        // Returns only the armour types the base type allows that are also unlocked for the viewer
        // race.
        return GroundCombatDataRegistry.GetArmourTypesForBaseType(baseType)
            .Where(definition => GroundUnitDesignSupport.IsArmourUnlocked(
                context.World,
                context.Registry,
                viewerRaceId,
                definition.Id))
            .ToList();
    }

    private static List<SelectOptionDefinition> BuildComponentOptions(
        IFeatureContext context,
        EntityId viewerRaceId,
        GroundUnitBaseType baseType,
        int slotIndex,
        int selectedComponentId)
    {
        int componentSlots = GroundCombatDataRegistry.GetBaseType((int)baseType).ComponentSlots;
        List<SelectOptionDefinition> options = new()
        {
            new SelectOptionDefinition
            {
                // The first option always has an empty value. For slots past the base type's count
                // it reads "(Unavailable)" and is the only option returned.
                Label = slotIndex < componentSlots ? "(Empty)" : "(Unavailable)",
                Value = string.Empty
            }
        };

        if (slotIndex >= componentSlots)
            return options;

        // Offers unlocked, compatible components sorted by DisplayOrder, each with its id as an
        // invariant string value.
        options.AddRange(GroundCombatDataRegistry.ComponentTypes
            .Where(definition => GroundUnitDesignSupport.IsComponentUnlocked(
                context.World,
                context.Registry,
                viewerRaceId,
                definition.Id)
            && GroundUnitDesignSupport.IsComponentCompatibleWithBaseType(baseType, definition))
            .OrderBy(static definition => definition.DisplayOrder)
            .Select(static definition => new SelectOptionDefinition
            {
                Label = definition.Name,
                Value = definition.Id.ToString(CultureInfo.InvariantCulture)
            }));

        // A saved component missing from the list, for example one no longer unlocked, gets an
        // "Unknown Component (id)" entry so the select can still show it.
        if (selectedComponentId > 0 && options.All(option => option.Value?.ToString() != selectedComponentId.ToString(CultureInfo.InvariantCulture)))
            options.Add(new SelectOptionDefinition
            {
                Label = "Unknown Component (" + selectedComponentId.ToString(CultureInfo.InvariantCulture) + ")",
                Value = selectedComponentId.ToString(CultureInfo.InvariantCulture)
            });

        return options;
    }

    private static void PopulateUnitClassStats(
        WidgetDefinition layout,
        IWorld world,
        GroundForcesSessionState state,
        float weaponStrength)
    {
        GroundUnitBaseTypeDefinition baseType = GroundCombatDataRegistry.GetBaseType((int)state.DraftBaseType);
        GroundArmourTypeDefinition armour = GroundCombatDataRegistry.GetArmourType(state.DraftArmourType);
        List<GroundCapabilityDefinition> selectedCapabilities = state.DraftCapabilities
            .Select(GroundCombatDataRegistry.GetCapability)
            .ToList();

        (float transportSpace, float cost, _, _) = ComputeDraftStats(state, world);
        // weaponStrength scales armour, hit points, penetration and damage; an armour strength of
        // 2 with weaponStrength 1.5 shows as 3.
        float armourValue = (float)armour.Strength * weaponStrength;
        float hitPoints = GroundUnitDesignSupport.ComputeHitPoints(baseType.HitPoints, selectedCapabilities) * weaponStrength;
        // Maintenance is a fixed fraction of the full draft cost, including any STO contribution.
        float annualMaintenance = cost * AnnualMaintenanceFactor;
        float resupplyCost = 0f;
        List<(GroundComponentTypeDefinition Definition, int Count)> componentSummary = new();

        // Resupply sums SupplyCost over filled slots, so a component fitted twice counts twice.
        foreach (int componentId in state.DraftComponents.Where(static id => id > 0))
        {
            GroundComponentTypeDefinition def = GroundCombatDataRegistry.GetComponentType(componentId);
            resupplyCost += (float)def.SupplyCost;
            (GroundComponentTypeDefinition Definition, int Count) existing = componentSummary.FirstOrDefault(c => c.Definition.Id == def.Id);
            if (existing.Definition != null)
            {
                // Removing and re-adding moves the entry to the end. For components [5, 7, 5] the
                // summary ends as (7, 1), (5, 2), so rows follow each component's last occurrence.
                componentSummary.Remove(existing);
                componentSummary.Add((existing.Definition, existing.Count + 1));
            }
            else
            {
                componentSummary.Add((def, 1));
            }
        }

        var builder = PropertyGridBuilder.Create()
            .Section(null)
            .Field("Transport Size", FormatFloat(transportSpace) + " tons")
            .Field("Cost", FormatFloat(cost))
            .Field("Armour", FormatFloat(armourValue))
            .Field("Hit Points", FormatFloat(hitPoints))
            .Section(null)
            .Field("Annual Maintenance", FormatFloat(annualMaintenance))
            .Field("Resupply Cost", FormatFloat(resupplyCost));

        foreach ((GroundComponentTypeDefinition def, int count) in componentSummary)
        {
            // Repeated components share one heading, such as "Name x2".
            string label = count > 1 ? $"{def.Name} x{count}" : def.Name;
            // Only the first matching branch adds a stat row, so a weapon that also has other
            // rates shows just its weapon stats.
            if (def.GroundWeapon)
            {
                float penetration = (float)def.Pen * weaponStrength;
                float damage = (float)def.Dmg * weaponStrength;
                builder.Section(null)
                    .Field(label, "")
                    .Field("Shots", def.Shots.ToString(CultureInfo.InvariantCulture), null, null, null, true)
                    .Field("Penetration", FormatFloat(penetration), null, null, null, true)
                    .Field("Damage", FormatFloat(damage), null, null, null, true);
            }
            else if (def.ConstructionRate > 0d)
            {
                builder.Section(null)
                    .Field(label, "")
                    .Field("Construction", FormatFloat(def.ConstructionRate), null, null, null, true);
            }
            else if (def.LogisticsPoints > 0)
            {
                builder.Section(null)
                    .Field(label, "")
                    .Field("Supply Points", def.LogisticsPoints.ToString(CultureInfo.InvariantCulture), null, null, null, true);
            }
            else if (def.GeosurveyRate > 0d)
            {
                builder.Section(null)
                    .Field(label, "")
                    .Field("Geo Survey", FormatFloat(def.GeosurveyRate), null, null, null, true);
            }
            else if (def.XenoarchaeologyRate > 0d)
            {
                builder.Section(null)
                    .Field(label, "")
                    .Field("Xenoarchaeology", FormatFloat(def.XenoarchaeologyRate), null, null, null, true);
            }
            else if (def.DecontaminationRate > 0d)
            {
                builder.Section(null)
                    .Field(label, "")
                    .Field("Decontamination", FormatFloat(def.DecontaminationRate) + "%", null, null, null, true);
            }
            else if (def.HQMaxSize > 0)
            {
                builder.Section(null)
                    .Field(label, "")
                    .Field("HQ Capacity", def.HQMaxSize.ToString(CultureInfo.InvariantCulture), null, null, null, true);
            }
            else if (def.FireDirection > 0)
            {
                // Fire direction, STO and other components get a heading with no stat row.
                builder.Section(null)
                    .Field(label, "");
            }
            else if (def.IsSto)
            {
                builder.Section(null)
                    .Field(label, "");
            }
            else
            {
                builder.Section(null)
                    .Field(label, "");
            }
        }

        // The STO weapon block needs both an STO draft and a linked weapon design; the same
        // condition gates the minerals and the development cost buckets below.
        if (IsStoDraft(state) && state.DraftStoWeaponDesignEntityId != EntityId.Invalid)
        {
            StoWeaponStatsCalculator.StoWeaponStats stoStats = StoWeaponStatsCalculator.Compute(
                world,
                state.DraftStoWeaponDesignEntityId,
                state.DraftPointDefence,
                state.DraftIncludeEccm);
            GroundUnitClassReadout.AppendStoWeaponBlock(
                builder,
                world,
                new GroundUnitClassReadout.StoWeaponReadout(
                    state.DraftStoWeaponDesignEntityId,
                    stoStats.MaxWeaponRange,
                    stoStats.MaxFireControlRange,
                    stoStats.TrackingSpeed,
                    stoStats.ActiveSensorRange,
                    stoStats.RechargeTime,
                    stoStats.Eccm));
        }

        // Vendarite/mineral Bill of Materials; STO drafts add the linked STO weapon design's minerals.
        builder.Section(null)
            .Field("Vendarite", FormatFloat(cost), mineralId: "p4x.vendarite");
        if (IsStoDraft(state) && state.DraftStoWeaponDesignEntityId != EntityId.Invalid)
        {
            AppendStoDraftMinerals(builder, world, state.DraftStoWeaponDesignEntityId);
        }

        bool stoBuckets = IsStoDraft(state) && state.DraftStoWeaponDesignEntityId != EntityId.Invalid;
        // The development cost comes from the total cost, with stoBuckets passed through when a
        // linked STO design is in play.
        double developmentCost = GroundUnitDesignSupport.ComputeDevelopmentCost(cost, stoBuckets);
        builder.Section(null)
            .Field("Development Cost", FormatFloat(developmentCost));

        // If the layout has no grid with this id, the built sections are discarded.
        if (WidgetUtils.FindById(layout, "gf_unit_class_stats") is PropertyGridDefinition statsNode)
            statsNode.Sections = builder.Build();
    }

    /// <summary>Appends the linked STO designer's per-mineral rows for the unit-class Bill of Materials.</summary>
    private static void AppendStoDraftMinerals(PropertyGridBuilder builder, IWorld world, EntityId weaponDesignId)
    {
        // values, names and ids are indexed in parallel; only minerals with a positive amount get
        // a row.
        double[] values = GroundUnitClassReadout.ResolveMinerals(world, weaponDesignId);
        string[] names = GroundUnitClassReadout.MineralDisplayNames;
        string[] ids = GroundUnitClassReadout.MineralDisplayIds;
        PropertyGridBuilder section = builder.Section(null);
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] > 0d)
                section.Field(names[i], GroundUnitClassReadout.FormatMineralValue(values[i]), mineralId: ids[i]);
        }
    }

    /// <summary>
    /// Returns the draft's total size, total cost, raw armour strength and largest weapon value;
    /// PopulateUnitClassStats uses only size and cost.
    /// </summary>
    private static (float transportSpace, float cost, float strength, float maxWeaponSize) ComputeDraftStats(GroundForcesSessionState state, IWorld world)
    {
        GroundUnitBaseTypeDefinition baseType = GroundCombatDataRegistry.GetBaseType((int)state.DraftBaseType);
        GroundArmourTypeDefinition armour = GroundCombatDataRegistry.GetArmourType(state.DraftArmourType);
        List<GroundCapabilityDefinition> capabilities = state.DraftCapabilities
            .Select(GroundCombatDataRegistry.GetCapability)
            .ToList();

        // Size starts at the base type's size and adds each filled slot. Base size 10 with
        // components of size 2 and 3 gives 15.
        float totalSize = baseType.Size;
        // maxWeaponSize never drops below 1 and otherwise takes the larger of Pen and Dmg across
        // the fitted components.
        float maxWeaponSize = 1f;
        foreach (int componentId in state.DraftComponents.Where(static componentId => componentId > 0))
        {
            GroundComponentTypeDefinition component = GroundCombatDataRegistry.GetComponentType(componentId);
            totalSize += (float)component.Size;
            maxWeaponSize = Math.Max(maxWeaponSize, (float)Math.Max(component.Pen, component.Dmg));
        }

        // Stats stay at their default unless an STO draft has a linked weapon design.
        StoWeaponStatsCalculator.StoWeaponStats stoStats = default;
        if (IsStoDraft(state) && state.DraftStoWeaponDesignEntityId != EntityId.Invalid)
        {
            stoStats = StoWeaponStatsCalculator.Compute(world, state.DraftStoWeaponDesignEntityId, state.DraftPointDefence, state.DraftIncludeEccm);
            totalSize += stoStats.SizeContribution;
        }

        // Cost is computed from the combined size, STO size included, with the capabilities; the
        // STO's own cost contribution is added on top.
        float baseCost = GroundUnitDesignSupport.ComputeCost(totalSize, capabilities);
        float stoCost = stoStats.CostContribution;
        float totalCost = baseCost + stoCost;
        // Armour strength is returned unscaled, unlike the weaponStrength-scaled value in the
        // readout.
        float armourValue = (float)armour.Strength;
        return (totalSize, totalCost, armourValue, maxWeaponSize);
    }
}
