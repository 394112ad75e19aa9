/*
 * Supports the ground forces UI controller by parsing and formatting values with the invariant
 * culture, resolving entity names and abbreviations, and reading STO weapon figures from the stats
 * JSON of component designs. Row builders run a collector over world entities and then sort the
 * rows it gathered. The sync helpers copy the selected template or formation into the draft fields
 * of the session state that callers pass in. The widget setters look up a widget by id in a layout
 * tree and write to it only when it is found with the expected type; otherwise they change
 * nothing.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Survey;
using System;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    private static readonly int[] WeaponTechTypeIds =
    [
        15,
        76,
        72,
        60,
        78,
    ];

    /// <summary>
    /// Thirteen ascending values: 3, then 4, then steps of 2 up to 26, so valid zero-based indexes
    /// run from 0 to 12.
    /// </summary>
    private static readonly float[] TlToArmourStrength =
    [
        3f,
        4f,
        6f,
        8f,
        10f,
        12f,
        14f,
        16f,
        18f,
        20f,
        22f,
        24f,
        26f,
    ];

    /// <summary>
    /// Converts the value with ToString and parses it with the Float style, which allows no
    /// thousands separators. Null, "abc" and "1,5" all give 0, while "1.5" gives 1.5.
    /// </summary>
    private static double ParseFloat(object? value) =>
        double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

    private static string FormatInt(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces a short tag from a display name: "Heavy Armour Brigade" becomes "HAB" and
    /// "Infantry" becomes "Infa". A null or blank name gives an empty string.
    /// </summary>
    private static string BuildAbbreviation(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // Only spaces split words. Empty entries are dropped, so runs of spaces never yield empty
        // words.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 1)
        {
            // A single word keeps its original casing and is cut to at most four characters.
            return name.Length <= 4
                ? name
                : name[..4];
        }

        // Several words give the first character of each, upper-cased.
        return string.Concat(words.Select(word => word[0])).ToUpperInvariant();
    }

    private static string ResolveClassAbbreviation(IWorld world, EntityId classEntityId) =>
        BuildAbbreviation(ResolveEntityName(world, classEntityId));

    /// <summary>
    /// Joins "Non-Combat" and the spaced enum name with ", ", for example "Non-Combat, Heavy
    /// Vehicle". The default base type is left out, so a class with neither attribute gives an
    /// empty string.
    /// </summary>
    private static string BuildClassAttributeText(GroundUnitClassDef unitClass)
    {
        var attributes = new List<string>();

        if (unitClass.NonCombat)
        {
            attributes.Add("Non-Combat");
        }

        if (unitClass.BaseType != default(GroundUnitBaseType))
        {
            attributes.Add(FormatEnum(unitClass.BaseType.ToString()));
        }

        return attributes.Count == 0
            ? string.Empty
            : string.Join(", ", attributes);
    }

    /// <summary>
    /// The collector appends one row per GroundFormationElement it accepts. Every row must have
    /// "formation" and "elementClass" keys, or the dictionary indexer in the sort throws.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildStoRows(IWorld world, EntityId viewerRaceId, EntityId selectedElementId)
    {
        var collector = new StoAssignmentRowCollector
        {
            world = world,
            viewerRaceId = viewerRaceId,
            rows = new List<Dictionary<string, object?>>(),
            selectedElementId = selectedElementId,
        };
        world.ForEach<GroundFormationElement>(collector.Collect);

        // Sorts case-insensitively by formation name, then by element class within a formation.
        return collector.rows
            .OrderBy(row => row["formation"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row["elementClass"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Being embarked on a ship takes precedence over any population. A PopulationId of zero or
    /// less reads as "Unassigned".
    /// </summary>
    internal static string ResolveFormationLocation(IWorld world, GroundFormation formation)
    {
        if (formation.ShipEntityId != EntityId.Invalid)
        {
            return "Embarked";
        }

        return formation.PopulationId <= 0
            ? "Unassigned"
            : ResolveEntityName(world, new EntityId(formation.PopulationId));
    }

    /// <summary>
    /// A positive fire-control range on the class wins. Otherwise the range comes from the stats of
    /// the linked weapon design.
    /// </summary>
    private static string ResolveStoDisplayRange(IWorld world, GroundUnitClassDef unitClass)
    {
        if (unitClass.StoMaxFireControlRange > 0)
        {
            return unitClass.StoMaxFireControlRange.ToString("N0", CultureInfo.InvariantCulture);
        }

        return ResolveStoRange(world, unitClass.StoWeaponDesignEntityId);
    }

    private static string ResolveStoDamage(IWorld world, EntityId designId)
    {
        var stats = ResolveStoStats(world, designId);
        // A missing, zero or negative damage shows as "--".
        return stats.TryGetValue("damage", out var damage) && damage > 0
            ? damage.ToString("N0", CultureInfo.InvariantCulture)
            : "--";
    }

    /// <summary>
    /// Prefers "recharge_seconds" and falls back to "recharge_rate". Each is used only when it is
    /// positive.
    /// </summary>
    private static string ResolveStoRechargeFallback(IWorld world, EntityId designId)
    {
        var stats = ResolveStoStats(world, designId);
        if (stats.TryGetValue("recharge_seconds", out var seconds) && seconds > 0)
        {
            return seconds.ToString("N0", CultureInfo.InvariantCulture);
        }

        return stats.TryGetValue("recharge_rate", out var rate) && rate > 0
            ? rate.ToString("N0", CultureInfo.InvariantCulture)
            : "--";
    }

    /// <summary>
    /// Uses a fixed label when the design entity is missing or has no ComponentDesign. A name that
    /// is blank after trimming falls back to the auto designation.
    /// </summary>
    private static string ResolveStoWeaponName(IWorld world, EntityId designId)
    {
        var design = world.GetEntity(designId);
        if (design is null || !design.Has<ComponentDesign>())
        {
            return "Linked STO Weapon";
        }

        var componentDesign = design.Get<ComponentDesign>();
        var designName = componentDesign.ComponentName.ToString().Trim();
        return designName.Length > 0
            ? designName
            : componentDesign.AutoDesignation.ToString();
    }

    private static string ResolveStoRange(IWorld world, EntityId designId)
    {
        var stats = ResolveStoStats(world, designId);
        // Tries "range" first, then "max_range". No positivity check is applied, so a stored 0
        // shows as "0", not "--".
        return stats.TryGetValue("range", out var range) || stats.TryGetValue("max_range", out range)
            ? range.ToString("N0", CultureInfo.InvariantCulture)
            : "--";
    }

    private static string ResolveStoTracking(IWorld world, EntityId designId)
    {
        var stats = ResolveStoStats(world, designId);
        return stats.TryGetValue("tracking_speed", out var tracking)
            ? tracking.ToString("N0", CultureInfo.InvariantCulture)
            : "--";
    }

    /// <summary>
    /// Each call looks up the design and parses its StatsJson again. The JSON must be an object
    /// whose values are all numbers, or Deserialize throws. A missing design or blank JSON gives an
    /// empty dictionary.
    /// </summary>
    private static Dictionary<string, double> ResolveStoStats(IWorld world, EntityId designId)
    {
        var design = world.GetEntity(designId);
        if (design is null || !design.Has<ComponentDesign>())
        {
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        var statsJson = design.Get<ComponentDesign>().StatsJson.ToString();
        return string.IsNullOrWhiteSpace(statsJson)
            ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            : JsonSerializer.Deserialize<Dictionary<string, double>>(statsJson)
              ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    internal static bool IsStoDraft(GroundForcesSessionState state)
    {
        // True only for a Static draft with at least one component whose registry type is STO. Ids
        // of zero or less are skipped before the registry lookup.
        return state.DraftBaseType == GroundUnitBaseType.Static
            && state.DraftComponents.Any(componentId => componentId > 0
                && GroundCombatDataRegistry.GetComponentType(componentId).IsSto);
    }

    internal static bool IsPointDefenceEligibleCategory(string categoryId)
    {
        // Accepts both singular and plural spellings of the meson and gauss category ids. Every id
        // accepted here is also accepted by IsStoEligibleWeaponCategory.
        return categoryId is "Core:Lasers" or "Core:MesonCannon" or "Core:MesonCannons" or "Core:GaussCannon" or "Core:GaussCannons";
    }

    internal static bool IsPointDefenceEligibleWeapon(IWorld world, EntityId designId)
    {
        // Checks for the invalid id before any world lookup.
        if (designId == EntityId.Invalid)
        {
            return false;
        }

        var design = world.GetEntity(designId);
        return design is not null
            && design.Has<ComponentDesign>()
            && IsPointDefenceEligibleCategory(design.Get<ComponentDesign>().CategoryId.ToString());
    }

    /// <summary>
    /// The collector sees only entities that carry both ComponentDesign and ComponentDesignStatus.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildStoWeaponRows(IWorld world, GroundForcesSessionState state)
    {
        var collector = new StoWeaponRowCollector
        {
            rows = new List<Dictionary<string, object?>>(),
            state = state,
        };
        world.ForEach<ComponentDesign, ComponentDesignStatus>(collector.Collect);

        // The ordinal comparison is case-sensitive, so "Zap" sorts before "laser". A name that is
        // not a string reads as null and sorts first. A row with no "name" key makes the indexer
        // throw.
        collector.rows.Sort((a, b) => string.CompareOrdinal(a["name"] as string, b["name"] as string));
        return collector.rows;
    }

    internal static bool IsStoEligibleWeaponCategory(string categoryId) =>
        categoryId is "Core:Lasers" or "Core:MesonCannon" or "Core:GaussCannon" or "Core:MesonCannons" or "Core:GaussCannons"
            or "Core:ParticleBeams" or "Core:RailGuns" or "Core:Railguns" or "Core:PlasmaCarronades" or "Core:PlasmaCartridges" or "Core:HighPowerMicrowaves"
            or "Core:ParticleBeam" or "Core:Railgun" or "Core:PlasmaCarronade";

    /// <summary>
    /// Formats the primary stat when it is positive, otherwise the fallback stat when it is
    /// positive, otherwise "--". For example, {range: 0, max_range: 1500} with "range" as primary
    /// and "max_range" as fallback gives "1,500".
    /// </summary>
    internal static string FormatStat(
        IReadOnlyDictionary<string, double> stats,
        string primary,
        string? fallback = null)
    {
        if (stats.TryGetValue(primary, out var value) is true && value > 0)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        return fallback is not null
            && stats.TryGetValue(fallback, out value) is true
            && value > 0
            ? value.ToString("N0", CultureInfo.InvariantCulture)
            : "--";
    }

    /// <summary>
    /// Reads "selectedKey" from the grid payload as a long. An absent key, an empty key or text
    /// such as "abc" gives EntityId.Invalid.
    /// </summary>
    internal static EntityId ResolveDataGridRowEntityId(object? payload)
    {
        var selectedKey = UiPayloadParser.TryGetStringProperty(payload, "selectedKey");
        if (string.IsNullOrEmpty(selectedKey))
        {
            return EntityId.Invalid;
        }

        return long.TryParse(selectedKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? new EntityId(value)
            : EntityId.Invalid;
    }

    private static List<SelectOptionDefinition> BuildStoModeOptions()
    {
        // Builds one option per distinct enum value. The label comes from the targeting-mode
        // description, and the value is the name the runtime gives for that value.
        return Enum.GetValues<StoTargetingMode>().Distinct()
            .Select(value => new SelectOptionDefinition
            {
                Label = GroundCombatSupport.GetStoTargetingModeDescription(value),
                Value = value.ToString(),
            })
            .ToList();
    }

    /// <summary>
    /// When no valid template is selected, only the empty draft name and abbreviation get defaults,
    /// so text the user has typed survives. A selected template overwrites the name, abbreviation,
    /// replacement template, priority and unit class selection.
    /// </summary>
    private static void SyncTemplateDraftFromSelection(IWorld world, GroundForcesSessionState state)
    {
        if (state.SelectedTemplateId == EntityId.Invalid || world.GetEntity(state.SelectedTemplateId) is not { } templateEntity || !templateEntity.Has<GroundFormationTemplate>())
        {
            if (state.DraftTemplateName.Length == 0)
            {
                state.DraftTemplateName = "New Formation";
            }

            if (state.DraftTemplateAbbreviation.Length == 0)
            {
                state.DraftTemplateAbbreviation = "NF";
            }

            return;
        }

        var template = templateEntity.Get<GroundFormationTemplate>();
        state.DraftTemplateName = ResolveEntityName(world, state.SelectedTemplateId);
        state.DraftTemplateAbbreviation = template.Abbreviation.ToString();
        state.DraftReplacementTemplateId = template.ReplacementTemplateEntityId;
        state.DraftReplacementPriorityText = template.ReplacementPriority.ToString(CultureInfo.InvariantCulture);
        state.SelectedTemplateUnitClassId = ResolveFirstTemplateUnitClass(world, state.SelectedTemplateId, state.SelectedTemplateUnitClassId);
    }

    /// <summary>
    /// Collects the unit classes of every element belonging to the template, in world iteration
    /// order. The current value is kept if it is still among them. Otherwise the first collected id
    /// is used, or the default EntityId when the template has no elements.
    /// </summary>
    private static EntityId ResolveFirstTemplateUnitClass(IWorld world, EntityId templateId, EntityId currentValue)
    {
        var ids = new List<EntityId>();
        world.ForEach((EntityId _, ref GroundFormationTemplateElement element) =>
        {
            if (element.FormationTemplateEntityId == templateId)
            {
                ids.Add(element.UnitClassDefEntityId);
            }
        });

        return currentValue != EntityId.Invalid && ids.Contains(currentValue)
            ? currentValue
            : ids.FirstOrDefault();
    }

    /// <summary>
    /// With no valid selection, the draft name and both link ids are cleared.
    /// </summary>
    private static void SyncFormationDraftFromSelection(IWorld world, GroundForcesSessionState state)
    {
        var formationEntity = world.GetEntity(state.SelectedFormationId);
        if (formationEntity is null || !formationEntity.Has<GroundFormation>())
        {
            state.DraftFormationName = string.Empty;
            state.DraftParentFormationId = EntityId.Invalid;
            state.DraftSupportFormationId = EntityId.Invalid;
            return;
        }

        var formation = formationEntity.Get<GroundFormation>();
        state.DraftFormationName = ResolveEntityName(world, state.SelectedFormationId);
        // A stored parent or support id of zero or less maps to EntityId.Invalid.
        state.DraftParentFormationId = formation.ParentFormationId > 0 ? new EntityId(formation.ParentFormationId) : EntityId.Invalid;
        state.DraftSupportFormationId = formation.AssignedFormationId > 0 ? new EntityId(formation.AssignedFormationId) : EntityId.Invalid;
        state.DraftFieldPosition = formation.FieldPosition;
    }

    /// <summary>
    /// ForEach cannot stop early, so every element is still visited. The flag only prevents further
    /// checks once a match is found.
    /// </summary>
    private static bool IsUnitTypeInTemplate(IWorld world, EntityId templateId, EntityId unitTypeId)
    {
        var found = false;
        world.ForEach((EntityId _, ref GroundFormationTemplateElement element) =>
        {
            if (!found && element.FormationTemplateEntityId == templateId && element.UnitClassDefEntityId == unitTypeId)
            {
                found = true;
            }
        });

        return found;
    }

    /// <summary>
    /// Uses the faction bound to the connection. Failing that, it uses the first race met in
    /// iteration order, or EntityId.Invalid when no race exists.
    /// </summary>
    private static EntityId ResolveViewerRaceId(IWorld world, string connectionId)
    {
        var resolvedFactionId = SurveyVisibilityIndex.ResolveFactionIdForConnection(world, connectionId);
        if (resolvedFactionId != EntityId.Invalid)
        {
            return resolvedFactionId;
        }

        var fallback = EntityId.Invalid;
        world.ForEach((EntityId raceId, ref RaceComponent _) =>
        {
            if (fallback == EntityId.Invalid)
            {
                fallback = raceId;
            }
        });

        return fallback;
    }

    /// <summary>
    /// A missing entity with id 42 gives "Entity 42", and EntityId.Invalid gives an empty string.
    /// An existing entity with no metadata, or with a blank name, also gives "Entity 42".
    /// </summary>
    private static string ResolveEntityName(IWorld world, EntityId entityId)
    {
        if (world.GetEntity(entityId) is not { } entity)
        {
            return entityId != EntityId.Invalid
                ? $"Entity {entityId.Id.ToString(CultureInfo.InvariantCulture)}"
                : string.Empty;
        }

        if (entity.Has<MetadataComponent>())
        {
            var metadata = entity.Get<MetadataComponent>().Name.ToString().Trim();
            if (metadata.Length > 0)
            {
                return metadata;
            }
        }

        return $"Entity {entityId.Id.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Builds a comma-separated summary such as "STO, AA L2, Const 1.5". Items are added in a fixed
    /// order, and each is included only when its flag is set or its value is positive.
    /// </summary>
    private static string BuildComponentAttributes(GroundComponentTypeDefinition definition)
    {
        var attributes = new List<string>();
        // "Inf Only" appears only when infantry is allowed and every vehicle and static flag is
        // off.
        if (definition.Infantry && !definition.LightVehicle && !definition.Vehicle
            && !definition.HeavyVehicle && !definition.SuperHeavyVehicle
            && !definition.UltraHeavyVehicle && !definition.Static)
        {
            attributes.Add("Inf Only");
        }

        if (definition.IsSto)
        {
            attributes.Add("STO");
        }

        if (definition.BombardmentLevel > 0)
        {
            attributes.Add($"Bomb L{definition.BombardmentLevel}");
        }

        if (definition.AALevel > 0)
        {
            attributes.Add($"AA L{definition.AALevel}");
        }

        if (definition.FireDirection > 0)
        {
            attributes.Add("Fwd Fire");
        }

        if (definition.ConstructionRate > 0)
        {
            attributes.Add("Const " + FormatFloat(definition.ConstructionRate));
        }

        if (definition.GeosurveyRate > 0)
        {
            attributes.Add("Geo " + FormatFloat(definition.GeosurveyRate));
        }

        if (definition.XenoarchaeologyRate > 0)
        {
            attributes.Add("Xeno " + FormatFloat(definition.XenoarchaeologyRate));
        }

        if (definition.DecontaminationRate > 0)
        {
            attributes.Add("Decon " + FormatFloat(definition.DecontaminationRate));
        }

        if (definition.LogisticsPoints > 0)
        {
            attributes.Add($"Log {definition.LogisticsPoints}");
        }

        if (definition.HQMaxSize > 0)
        {
            attributes.Add($"HQ Max {definition.HQMaxSize}");
        }

        return string.Join(", ", attributes);
    }

    private static string FormatEnum(string value)
    {
        // Puts a space before each upper-case letter except the first character: "HeavyVehicle"
        // becomes "Heavy Vehicle", and "AAGun" becomes "A A Gun".
        return string.Concat(value.Select((character, index) =>
            index > 0 && char.IsUpper(character) ? $" {character}" : character.ToString()));
    }

    /// <summary>
    /// Builds a two-column row keyed "metric" and "value".
    /// </summary>
    private static Dictionary<string, object?> Row(string metric, string value)
    {
        return new Dictionary<string, object?>
        {
            ["metric"] = metric,
            ["value"] = value,
        };
    }

    /// <summary>
    /// Gives null when "selectedKey" is absent, empty or not an integer.
    /// </summary>
    private static int? ResolveDataGridRowId(object? payload)
    {
        var selectedKey = UiPayloadParser.TryGetStringProperty(payload, "selectedKey");
        return !string.IsNullOrEmpty(selectedKey) && int.TryParse(selectedKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Supports multi-select: an array under "selectedKey" yields every item that parses as an int.
    /// Any other value goes through the single-key path. A payload that is not a JSON object gives
    /// an empty list.
    /// </summary>
    private static List<int> ResolveDataGridRowIds(object? payload)
    {
        var ids = new List<int>();
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("selectedKey", out var selected))
        {
            return ids;
        }

        if (selected.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in selected.EnumerateArray())
            {
                // String items use their text and number items their raw JSON, so 12 and "12" are
                // kept while 12.5 is skipped.
                var text = item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText();
                if (text is not null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        var single = ResolveDataGridRowId(payload);
        return single.HasValue ? new[] { single.Value }.ToList() : ids;
    }

    /// <summary>
    /// Fails for zero and negatives, but value still holds the parsed number in that case.
    /// </summary>
    private static bool TryParsePositiveInt(string? text, out int value)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    private static int ParseIntOrDefault(string? text, int fallback = 0)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    private static void SetStatus(GroundForcesSessionState state, string message)
    {
        state.StatusMessage = message;
        // Records when the message was set alongside the message itself.
        state.StatusUpdatedUtc = DateTime.UtcNow;
    }

    private static string FormatFloat(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static void SetStatusWidgets(WidgetDefinition layout, GroundForcesSessionState state)
    {
        // The label is hidden whenever the message is null or blank.
        SetLabel(layout, "gf_status", state.StatusMessage, !string.IsNullOrWhiteSpace(state.StatusMessage));
    }

    private static void SetTabSelection(WidgetDefinition layout, int activeIndex)
    {
        if (WidgetUtils.FindById(layout, "gf_tabs") is TabContainerDefinition container)
        {
            // Clamps the index to 0..5, so out-of-range values select the first or the sixth tab.
            container.ActiveIndex = Math.Clamp(activeIndex, 0, 5);
        }
    }

    private static void SetGridRows(WidgetDefinition layout, string id, List<Dictionary<string, object?>> rows)
    {
        if (WidgetUtils.FindById(layout, id) is DataGridDefinition grid)
        {
            grid.Rows = rows;
        }
    }

    private static void SetGridFooter(WidgetDefinition layout, string id, string footerLeftText)
    {
        if (WidgetUtils.FindById(layout, id) is DataGridDefinition grid)
        {
            grid.FooterLeftText = footerLeftText;
        }
    }

    private static void SetSelectOptions(WidgetDefinition layout, string id, List<SelectOptionDefinition> options, EntityId selectedEntityId)
    {
        // EntityId.Invalid selects nothing, expressed as an empty value. Any other id is written
        // as its invariant digits.
        SetSelectOptions(layout, id, options, selectedEntityId == EntityId.Invalid ? string.Empty : selectedEntityId.Id.ToString(CultureInfo.InvariantCulture));
    }

    private static void SetSelectOptions(WidgetDefinition layout, string id, List<SelectOptionDefinition> options, int selectedValue)
    {
        // Values of zero or less mean no selection.
        SetSelectOptions(layout, id, options, selectedValue > 0 ? selectedValue.ToString(CultureInfo.InvariantCulture) : string.Empty);
    }

    private static void SetSelectOptions(WidgetDefinition layout, string id, List<SelectOptionDefinition> options, string selectedValue)
    {
        if (WidgetUtils.FindById(layout, id) is SelectDefinition select)
        {
            // Options are set before the value, so the value refers to the new list.
            select.Options = options;
            select.Value = selectedValue;
        }
    }

    private static void SetInputValue(WidgetDefinition layout, string id, string value)
    {
        if (WidgetUtils.FindById(layout, id) is InputDefinition input)
        {
            input.Value = value;
        }
    }

    private static void SetCheckboxValue(WidgetDefinition layout, string id, bool isChecked)
    {
        if (WidgetUtils.FindById(layout, id) is CheckboxDefinition checkbox)
        {
            checkbox.IsChecked = isChecked;
        }
    }

    private static void SetIsVisible(WidgetDefinition layout, string id, bool isVisible)
    {
        // Works on any widget type, unlike the typed setters.
        if (WidgetUtils.FindById(layout, id) is { } widget)
        {
            widget.IsVisible = isVisible;
        }
    }

    /// <summary>
    /// With isMarkup the text is rendered as markup, so it may carry formatting tags.
    /// </summary>
    private static void SetLabel(WidgetDefinition layout, string id, string text, bool isVisible = true, bool isMarkup = false)
    {
        if (WidgetUtils.FindById(layout, id) is LabelDefinition label)
        {
            label.Text = text;
            label.IsVisible = isVisible;
            label.AllowHtml = isMarkup;
        }
    }

    /// <summary>
    /// True only when the player has an id, the persistence service is registered, and the stored
    /// profile has the Admin role with the mode flag set.
    /// </summary>
    private static bool IsSmModeActive(CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
        {
            return false;
        }

        var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (persistence == null)
        {
            return false;
        }

        try
        {
            // Blocks the calling thread until the asynchronous profile load finishes.
            var profile = persistence.GetProfile<PlayerProfile>(ctx.PlayerId).GetAwaiter().GetResult();
            return profile != null
                && profile.Roles.HasRole(PlayerRole.Admin)
                && profile.IsSmModeActive;
        }
        catch
        {
            // Any failure while loading the profile reads as the mode being off.
            return false;
        }
    }
}
