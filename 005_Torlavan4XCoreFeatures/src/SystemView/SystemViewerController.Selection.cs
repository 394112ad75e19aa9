/*
 * Builds the selection and display content for a system viewer tied to a connection. It turns
 * world entities into race dropdown options and resolves which system and race are selected, with
 * fallbacks. It fills the star summary grid with rows and context menus. Selection compares ids
 * against option values as invariant-culture strings, so the option builders and ContainsOption
 * must agree on that format, and an id of 0 or less means no selection. The remaining methods
 * change a layout widget tree in place from SystemViewerSessionState, and each skips any widget it
 * cannot find by id.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using Torlavan4X.Core.Features.SystemGeneration.Data;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Ruins.Data;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Lists only entities that carry both RaceComponent and SpeciesComponent. The viewer's own
    /// race comes first, and the rest follow by name, ignoring case. Each option's Value is the
    /// entity id as an invariant-culture string, which is the form ContainsOption and
    /// ParseFirstOption read back.
    /// </summary>
    private static List<SelectOptionDefinition> BuildRaceOptions(IWorld world, EntityId viewerRaceId)
    {
        var entries = new List<(long EntityId, string RaceName, bool IsViewerRace)>();
        world.ForEach<RaceComponent, SpeciesComponent>((entityRef, ref race, ref _) =>
        {
            string raceName = race.Name.ToString();
            // An invalid viewer race marks no entry, so the list is then ordered by name alone.
            bool isViewerRace = viewerRaceId != EntityId.Invalid && entityRef.Id == viewerRaceId.Id;
            entries.Add((entityRef.Id, raceName, isViewerRace));
        });

        return entries
            .OrderByDescending(entry => entry.IsViewerRace)
            .ThenBy(entry => entry.RaceName, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new SelectOptionDefinition
            {
                Label = entry.RaceName,
                Value = entry.EntityId.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();
    }

    /// <summary>
    /// Tries three sources in order: the requested id, then the system the connection is currently
    /// looking at, then the first option. Because ContainsOption rejects ids of 0 or less, a
    /// missing current system falls through to the first option. The result is 0 when the option
    /// list is empty or its first value does not parse.
    /// </summary>
    private static long ResolveSelectedSystemId(
        long requestedSystemId,
        List<SelectOptionDefinition> options,
        string connectionId,
        EntityId viewerRaceId,
        IWorld world)
    {
        if (ContainsOption(options, requestedSystemId))
        {
            return requestedSystemId;
        }

        // Called only when the requested id is absent from the options, because it may scan every
        // fleet and colony.
        long currentSystemId = ResolveCurrentSystemId(world, connectionId, viewerRaceId);
        if (ContainsOption(options, currentSystemId))
        {
            return currentSystemId;
        }

        return ParseFirstOption(options);
    }

    private static EntityId ResolveSelectedRaceId(
        EntityId requestedRaceId,
        List<SelectOptionDefinition> options,
        EntityId viewerRaceId)
    {
        // If an explicit valid race was requested, keep it regardless of UI option state.
        if (requestedRaceId != EntityId.Invalid && ContainsOption(options, requestedRaceId.Id))
            return requestedRaceId;

        // The viewer's race wins over the first option, so a viewer normally lands on its own
        // race. BuildRaceOptions also puts that race first.
        if (viewerRaceId != EntityId.Invalid)
        {
            if (ContainsOption(options, viewerRaceId.Id))
            {
                return viewerRaceId;
            }
        }

        long fallbackId = ParseFirstOption(options);
        // ParseFirstOption gives 0 for an empty list or an unparsable value, and 0 is not a usable
        // entity id, so Invalid is returned instead.
        if (fallbackId <= 0)
        {
            return EntityId.Invalid;
        }

        return new EntityId(fallbackId);
    }

    /// <summary>
    /// Matches by exact ordinal string comparison, so the option values must be plain invariant
    /// integers. For example, id 42 matches Value "42" but not " 42". Ids of 0 or less never match,
    /// even if such an option exists.
    /// </summary>
    private static bool ContainsOption(List<SelectOptionDefinition> options, long id)
    {
        string target = id.ToString(CultureInfo.InvariantCulture);
        return id > 0 && options.Any(option => string.Equals(option.Value?.ToString(), target, StringComparison.Ordinal));
    }

    private static long ParseFirstOption(List<SelectOptionDefinition> options)
    {
        if (options.Count == 0)
            return 0;

        // Returns 0 on parse failure, the same value used for an empty list, so callers cannot
        // tell the two cases apart.
        return long.TryParse(options[0].Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : 0L;
    }

    /// <summary>
    /// Returns one row per star of the selected system. The shown columns are name, spectral class,
    /// luminosity, temperature, age and radius. Each row also carries "id" as a long and "entityId"
    /// as a string, which ParseEntityIdFromRowPayload reads back when a row is picked. A single
    /// placeholder row stands in when there is no system or no star.
    /// </summary>
    private static List<Dictionary<string, object>> BuildStarSummaryRows(
        IWorld world,
        long selectedSystemId,
        EntityId selectedRaceId,
        IGameRegistry registry)
    {
        var rows = new List<Dictionary<string, object>>();
        // With 0 or less, no lookup is done and the grid shows a single placeholder row.
        if (selectedSystemId <= 0)
        {
            rows.Add(CreatePlaceholderRow("No system selected"));
            return rows;
        }

        var selectedSpecies = ResolveSelectedSpecies(world, selectedRaceId);
        var childCounts = BuildChildCountsByParent(world, selectedSystemId, selectedSpecies);

        world.ForEach<MetadataComponent, CelestialBodyComponent>((entityRef, ref metadata, ref body) =>
        {
            // Only stars whose parent is the system entity become rows. Stars parented to another
            // star do not get a row of their own. A system is its primary star, which is the
            // system entity itself.
            if (body.Type != CelestialType.Star || (body.ParentId != selectedSystemId && entityRef.Id != selectedSystemId))
                return;

            // The row keys must match the grid's column names. The placeholder rows use the same
            // keys, minus the two id keys.
            rows.Add(new Dictionary<string, object>
            {
                ["id"] = entityRef.Id,
                ["entityId"] = entityRef.Id.ToString(CultureInfo.InvariantCulture),
                ["name"] = metadata.Name.ToString(),
                ["spectralClass"] = ResolveStellarClass(world.GetEntity(entityRef)!, registry),
                ["luminosity"] = (body.StellarLuminosity > 0 ? body.StellarLuminosity : 1d)
                    .ToString("0.00", CultureInfo.InvariantCulture) + " ☉",
                ["temperature"] = body.StellarTemperature > 0
                    ? body.StellarTemperature.ToString("N0", CultureInfo.InvariantCulture) + " K"
                    : "--",
                ["age"] = body.StellarAge > 0
                    ? (body.StellarAge / 1_000_000_000).ToString("0.00", CultureInfo.InvariantCulture) + " Gyr"
                    : "--",
                ["radius"] = ResolveRadiusText(world.GetEntity(entityRef)!, body)
            });
        });

        // A star's menu sends the fleet selected in naval organization to survey one of the
        // system's gravitational survey locations.
        var surveyLocations = new List<MenuItemDefinition>();
        // The list is built once and the same list is attached to every star row, so every star in
        // the system offers the same set of survey locations. LocationIndex is zero-based, and
        // index 0 is labeled "#1".
        world.ForEach((EntityId locationId, ref SurveyLocationComponent location) =>
        {
            if (location.SystemEntityId == selectedSystemId)
                surveyLocations.Add(new MenuItemDefinition { Text = $"Survey Location #{location.LocationIndex + 1}", Command = "torlavan4x.core.survey.order_grav", CommandPayload = new { locationEntityId = locationId.Id } });
        });
        // Menus are added before the placeholder check below, so a placeholder row added there
        // gets no context menu.
        foreach (var row in rows)
            DataGridRowHelper.AddContextMenuItems(row!, [new MenuItemDefinition { Text = "Gravitational Survey", Items = surveyLocations }]);

        if (rows.Count == 0)
        {
            rows.Add(CreatePlaceholderRow("No star summary available"));
        }

        return rows;
    }

    /// <summary>
    /// Carries no "id" or "entityId" key, so picking a placeholder row parses to 0, which means no
    /// selection.
    /// </summary>
    private static Dictionary<string, object> CreatePlaceholderRow(string text)
        => new()
        {
            ["name"] = text,
            ["spectralClass"] = "--",
            ["luminosity"] = "--",
            ["temperature"] = "--",
            ["age"] = "--",
            ["radius"] = "--"
        };

    /// <summary>
    /// Reads the class id from SystemViewVisualsComponent first and from GeneratedSystemComponent
    /// second, and treats a blank value as missing. A found id is replaced by its registry display
    /// name when it is registered, otherwise it is shown raw. "Unknown" is shown only when neither
    /// component gives an id.
    /// </summary>
    private static string ResolveStellarClass(IEntityRef entity, IGameRegistry registry)
    {
        string? stellarClassId = null;

        if (entity.Has<SystemViewVisualsComponent>())
        {
            string raw = entity.Get<SystemViewVisualsComponent>().StellarClass.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                stellarClassId = raw;
            }
        }

        if (stellarClassId == null && entity.Has<GeneratedSystemComponent>())
        {
            string raw = entity.Get<GeneratedSystemComponent>().StellarClassId.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                stellarClassId = raw;
            }
        }

        if (stellarClassId == null)
            return "Unknown";

        if (registry.Get<StellarClassDefinition>().TryGet(stellarClassId, out var definition))
            return definition.Name;

        return stellarClassId;
    }

    private static string ResolveRadiusText(IEntityRef entity, CelestialBodyComponent body)
    {
        // A DimensionsComponent takes priority over the body's radius. Without it, the diameter is
        // Radius * 2.
        double diameterKm = entity.Has<DimensionsComponent>()
            ? entity.Get<DimensionsComponent>().DiameterInKm
            : body.Radius * 2
        ;

        if (diameterKm <= 0)
        {
            return "--";
        }

        // The result is a ratio to SolarDiameterKm. A diameter of twice that constant shows as
        // "2.00 sol".
        return (diameterKm / SolarDiameterKm).ToString("0.00", CultureInfo.InvariantCulture) + " sol";
    }

    /// <summary>
    /// Joins the system and race names with " · ". If the system name is blank but the race name is
    /// not, the result still starts with the separator, as in " · RaceName". The result is empty
    /// only when both names are blank.
    /// </summary>
    private static string BuildContextText(IWorld world, long systemId, EntityId raceId)
    {
        string systemName = ResolveEntityName(world, systemId);
        string raceName = ResolveEntityName(world, raceId.Id);

        if (string.IsNullOrWhiteSpace(systemName) && string.IsNullOrWhiteSpace(raceName))
            return string.Empty;

        if (!string.IsNullOrWhiteSpace(raceName))
            return systemName + " · " + raceName;

        return systemName;
    }

    /// <summary>
    /// A MetadataComponent name is preferred. A race's own name is used only when the entity has no
    /// metadata. Ids of 0 or less and entities that are not found give an empty string, which
    /// BuildContextText treats as absent.
    /// </summary>
    private static string ResolveEntityName(IWorld world, long entityId)
    {
        if (entityId <= 0)
            return string.Empty;

        IEntityRef? entity = world.GetEntity(new EntityId(entityId));
        if (entity is null || !entity.Has<MetadataComponent>())
        {
            if (entity is not null && entity.Has<RaceComponent>())
            {
                var race = entity.Get<RaceComponent>();
                return race.Name.ToString();
            }

            return string.Empty;
        }

        return entity.Get<MetadataComponent>().Name.ToString();
    }

    private static EntityId ResolveViewerRaceId(IWorld world, string connectionId)
        => ActiveRaceResolver.GetActiveRaceId(world, connectionId);

    /// <summary>
    /// First maps the body selected for this connection to its system. A celestial body is resolved
    /// through DetectionSupport, and if that gives 0 or less, a FleetComponent on the same entity
    /// is tried. A fleet's SystemEntityId is returned without a sign check. Otherwise the
    /// viewer-scoped fleet and colony scan below decides, and the result is 0 when nothing is
    /// found.
    /// </summary>
    private static long ResolveCurrentSystemId(IWorld world, string connectionId, EntityId viewerRaceId)
    {
        var selectedBodyId = SystemViewDisplayFeature.GetSelectedBody(connectionId);
        if (selectedBodyId != EntityId.Invalid)
        {
            IEntityRef? selectedBody = world.GetEntity(selectedBodyId);
            if (selectedBody != null)
            {
                if (selectedBody.Has<CelestialBodyComponent>())
                {
                    long systemId = Torlavan4X.Core.Features.Sensors.Systems.DetectionSupport.ResolveBodySystemId(world, selectedBodyId);
                    if (systemId > 0)
                        return systemId;
                }

                if (selectedBody.Has<FleetComponent>())
                {
                    return selectedBody.Get<FleetComponent>().SystemEntityId;
                }
            }
        }

        // ForEach has no early exit, so the scope keeps the first fleet with a positive system id.
        // Colonies are searched only when no fleet gives one.
        var fallback = new FallbackSystemScope { viewerRaceId = viewerRaceId, world = world };
        // The scope object keeps its state across the callback calls, so its result is read only
        // after ForEach returns.
        world.ForEach<FleetComponent>(fallback.CheckFleet);

        if (fallback.fallbackSystemId > 0)
            return fallback.fallbackSystemId;

        // The same scope is reused for the colony scan, which runs only when the fleet scan left
        // fallbackSystemId at 0 or less.
        world.ForEach<ColonyComponent>(fallback.CheckColony);

        return fallback.fallbackSystemId;
    }

    /// <summary>
    /// value is 0 whenever the method returns false, because long.TryParse also writes 0 on
    /// failure. Payloads of {"value":"42"} and 42 both give 42, while "4.5" gives false.
    /// </summary>
    private static bool TryParsePayloadLong(object? payload, out long value)
    {
        value = 0;
        string? raw = TryGetPayloadValue(payload);
        return !string.IsNullOrWhiteSpace(raw) &&
               long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// A JSON string or number yields its text, and an object yields its "value" or "Value"
    /// property, with lowercase checked first. Any other payload, including other JSON kinds, falls
    /// through to ToString, whose text may then fail to parse.
    /// </summary>
    private static string? TryGetPayloadValue(object? payload)
    {
        if (payload is JsonElement element)
        {
            if (element.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                return element.ToString();

            if (element.ValueKind == JsonValueKind.Object)
            {
                if (element.TryGetProperty("value", out var nestedValue) ||
                    element.TryGetProperty("Value", out nestedValue))
                {
                    return nestedValue.ToString();
                }
            }
        }

        return payload?.ToString();
    }

    /// <summary>
    /// Accepts either a row dictionary as built by BuildStarSummaryRows or a JSON object sent by
    /// the client. Returns 0 when no id can be read, which callers treat as no row.
    /// </summary>
    private static long ParseEntityIdFromRowPayload(object? payload)
    {
        if (payload is Dictionary<string, object> rowData)
        {
            // The string "entityId" is preferred. "id" is used only when it is boxed as a long,
            // which is the type BuildStarSummaryRows stores there.
            if (rowData.TryGetValue("entityId", out var entityIdObj) &&
                entityIdObj is string entityIdStr &&
                long.TryParse(entityIdStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedId))
            {
                return parsedId;
            }

            if (rowData.TryGetValue("id", out var idObj) && idObj is long idValue)
            {
                return idValue;
            }
        }

        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            // "id" is read only when "entityId" is missing. A present but unusable "entityId" does
            // not fall back to "id". A grid's selection sends the row's id as "selectedKey".
            if (element.TryGetProperty("entityId", out var entityIdElement) ||
                element.TryGetProperty("id", out entityIdElement) ||
                element.TryGetProperty("selectedKey", out entityIdElement))
            {
                // Both quoted and numeric ids are accepted, so "17" and 17 both give 17.
                if (entityIdElement.ValueKind == JsonValueKind.String &&
                    long.TryParse(entityIdElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedId))
                {
                    return parsedId;
                }

                if (entityIdElement.ValueKind == JsonValueKind.Number)
                {
                    return entityIdElement.GetInt64();
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Seeded with the primary id, so the set always holds the system itself even when no companion
    /// star is found.
    /// </summary>
    private static HashSet<long> CollectSystemStarIds(IWorld world, long primarySystemId)
    {
        var starIds = new HashSet<long> { primarySystemId };
        var companions = new CompanionStarScope { primarySystemId = primarySystemId, world = world, starIds = starIds };
        world.ForEach<CelestialBodyComponent>(companions.CollectCompanionStar);

        return starIds;
    }

    /// <summary>
    /// Counts are keyed by parent body id and cover bodies orbiting any star of the system, not
    /// only the primary. A null species is replaced by SpeciesComponent.CreateDefault before
    /// counting.
    /// </summary>
    private static Dictionary<long, ChildCounts> BuildChildCountsByParent(
        IWorld world,
        long systemId,
        SpeciesComponent? selectedSpecies)
    {
        var result = new Dictionary<long, ChildCounts>();
        var systemStarIds = CollectSystemStarIds(world, systemId);

        var childCounts = new ChildCountsScope
        {
            world = world,
            systemStarIds = systemStarIds,
            result = result,
            selectedSpecies = selectedSpecies ?? SpeciesComponent.CreateDefault()
        };
        world.ForEach<MetadataComponent, CelestialBodyComponent>(childCounts.CountBody);

        return result;
    }

    /// <summary>
    /// Space Master mode is looked up per connection, so one client's mode does not change another
    /// client's buttons.
    /// </summary>
    private static void ApplySpaceMasterVisibility(WidgetDefinition layout, string connectionId)
    {
        bool visible = SpaceMasterModeState.IsSpaceMasterMode(connectionId);
        SpaceMasterButtonHelper.ApplyVisibility(layout, visible);
    }

    /// <summary>
    /// Enables the jump point tools only when the stored selection still resolves to an entity with
    /// a JumpPointComponent. Each of the tool buttons is looked up by id and skipped if absent.
    /// </summary>
    private static void UpdateExploreJpButton(WidgetDefinition layout, IWorld world, SystemViewerSessionState state)
    {
        bool isJp = false;
        if (state.SelectedJumpPointEntityId > 0)
        {
            var jpEntity = world.GetEntity(NormalizeEntityId(state.SelectedJumpPointEntityId));
            isJp = jpEntity != null && jpEntity.Has<JumpPointComponent>();
        }

        foreach (var jpBtnId in new[] { "sv_sm_del_jp", "sv_sm_change_pos" })
        {
            var btn = WidgetUtils.FindById(layout, jpBtnId);
            if (btn != null) btn.IsEnabled = isJp;
        }

        bool isStabilized = false;
        if (isJp)
        {
            var jpEntity = world.GetEntity(NormalizeEntityId(state.SelectedJumpPointEntityId));
            var jp = jpEntity.Get<JumpPointComponent>();
            // A strength of 1000 or more counts as stabilized. At 999, only stabilize is enabled,
            // and at 1000, only destabilize is enabled, so at most one of the two is active.
            isStabilized = jp.JumpGateStrength >= 1000;
        }

        var stabilizeButton = WidgetUtils.FindById(layout, "sv_sm_stabilize_jp");
        if (stabilizeButton != null)
            stabilizeButton.IsEnabled = isJp && !isStabilized;

        var destabilizeButton = WidgetUtils.FindById(layout, "sv_sm_destabilize_jp");
        if (destabilizeButton != null)
            destabilizeButton.IsEnabled = isJp && isStabilized;

        var exploreBtn = WidgetUtils.FindById(layout, "sv_sm_explore_jp") as ButtonDefinition;
        if (exploreBtn == null) return;

        // Without a jump point, the button is reset to its default text and disabled, and its
        // command is left as it was.
        if (!isJp)
        {
            exploreBtn.Text = "Explore JP";
            exploreBtn.IsEnabled = false;
            return;
        }

        var jpEntity2 = world.GetEntity(NormalizeEntityId(state.SelectedJumpPointEntityId));
        var jp2 = jpEntity2.Get<JumpPointComponent>();
        // A linked system id above 0 means the jump point already leads somewhere, so the label
        // offers entering it instead of exploring it.
        if (jp2.LinkedSystemEntityId > 0)
            exploreBtn.Text = "Enter JP";
        else
            exploreBtn.Text = "Explore JP";
        exploreBtn.IsEnabled = true;
        exploreBtn.Command = "core.system_viewer.sm_explore_jp";
    }

    /// <summary>
    /// The input fields are filled only while the modal is visible, so a hidden modal keeps
    /// whatever values the layout last held.
    /// </summary>
    private static void ApplyChangePosModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_change_pos_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.ChangePosModalVisible;
        if (state.ChangePosModalVisible)
        {
            if (WidgetUtils.FindById(layout, "sv_change_pos_distance") is InputDefinition distInput)
                distInput.Value = state.ChangePosDistance;
            if (WidgetUtils.FindById(layout, "sv_change_pos_bearing") is InputDefinition bearInput)
                bearInput.Value = state.ChangePosBearing;
        }
    }

    internal static void ApplyCreateRuinsModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_create_ruins_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.CreateRuinsModalVisible;
        if (state.CreateRuinsModalVisible)
        {
            if (WidgetUtils.FindById(layout, "sv_ruin_type_selector") is SelectDefinition typeSelect)
            {
                // The options are rebuilt from the ruin type registry on every call. The selector
                // value is set even if that id is not among the options.
                IReadOnlyList<RuinTypeDefinition> allRuinTypes = RuinTypeRegistry.GetAll();
                typeSelect.Options = allRuinTypes
                    .Select(rt => new SelectOptionDefinition
                    {
                        Label = rt.Description,
                        Value = rt.Id.ToString(CultureInfo.InvariantCulture)
                    })
                    .ToList();
                typeSelect.Value = state.SelectedRuinTypeId.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    internal static void ApplyRedoMineralsModalState(WidgetDefinition layout, SystemViewerSessionState state, IWorld world)
    {
        if (WidgetUtils.FindById(layout, "sv_redo_minerals_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.RedoMineralsModalVisible;
        // The body label changes only when a body is selected and has metadata. Otherwise it keeps
        // its previous text.
        if (state.RedoMineralsModalVisible && state.SelectedBodyId != EntityId.Invalid)
        {
            if (WidgetUtils.FindById(layout, "sv_redo_minerals_body_name") is LabelDefinition bodyLabel)
            {
                var bodyEntity = world.GetEntity(state.SelectedBodyId);
                if (bodyEntity != null && bodyEntity.Has<MetadataComponent>())
                {
                    var meta = bodyEntity.Get<MetadataComponent>();
                    bodyLabel.Text = $"Body: {meta.Name}";
                }
            }
        }
    }

    /// <summary>
    /// Fills a read-only text report for the selected body. The first line is a header, followed by
    /// one line per deposit collected by BodyMineralLineCollector, sorted by abundance from high to
    /// low. The header reads "No body selected" when there is no selection or the body has no
    /// metadata.
    /// </summary>
    internal static void ApplyMinAsTextModalState(WidgetDefinition layout, SystemViewerSessionState state, IWorld world, IRegistry<GameResource> resources)
    {
        if (WidgetUtils.FindById(layout, "sv_min_as_text_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.MinAsTextModalVisible;
        if (!state.MinAsTextModalVisible)
            return;

        // Find the textarea and populate it
        if (WidgetUtils.FindById(layout, "sv_min_as_text_area") is not TextAreaDefinition textArea)
            return;

        // Build mineral name lookup
        var mineralNames = BuildMineralNameLookup(resources);

        // Build header
        string header = "No body selected";
        if (state.SelectedBodyId != EntityId.Invalid)
        {
            var bodyEntity = world.GetEntity(state.SelectedBodyId);
            if (bodyEntity != null && bodyEntity.Has<MetadataComponent>())
            {
                var meta = bodyEntity.Get<MetadataComponent>();
                header = $"{meta.Name} Survey Report";
            }
        }

        // Build result lines
        var lines = new List<(string MineralName, double Abundance, double Accessibility)>();
        var collector = new BodyMineralLineCollector { state = state, mineralNames = mineralNames, lines = lines };
        world.ForEach<MineralDepositComponent>(collector.Collect);

        // Sorts in descending order by swapping the comparison. List.Sort is not stable, so
        // deposits with equal abundance may appear in any order.
        lines.Sort((a, b) => b.Abundance.CompareTo(a.Abundance));

        // Build textarea text
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(header);
        foreach (var (name, abundance, accessibility) in lines)
        {
            // Interpolation uses the current culture. With an abundance of 12500 and an
            // accessibility of 0.75, a line reads like "Name:   12,500   0.75".
            sb.AppendLine($"{name}:   {abundance:N0}   {accessibility:F2}");
        }

        textArea.Value = sb.ToString();
    }

    /// <summary>
    /// Builds one row for each entry in SpecifyMineralEdits, with a name label and two text inputs
    /// that hold the edited amount and accessibility text. The stack's children are replaced on
    /// every visible render.
    /// </summary>
    internal static void ApplySpecifyMineralsModalState(WidgetDefinition layout, SystemViewerSessionState state, IWorld world, IRegistry<GameResource> resources)
    {
        if (WidgetUtils.FindById(layout, "sv_specify_minerals_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.SpecifyMineralsModalVisible;
        if (!state.SpecifyMineralsModalVisible)
            return;

        // Find the stack container
        if (WidgetUtils.FindById(layout, "sv_specify_minerals_rows") is not StackDefinition rowsStack)
            return;

        // Build mineral name lookup
        var mineralNames = BuildMineralNameLookup(resources);

        var rows = new List<WidgetDefinition>();

        foreach (var (mineralId, (amountText, accText)) in state.SpecifyMineralEdits)
        {
            // A mineral id missing from the resource registry is labeled by its number, for
            // example "Mineral #7".
            string mineralName = mineralNames.TryGetValue(mineralId, out var name) ? name : $"Mineral #{mineralId}";

            var row = new StackDefinition
            {
                Id = $"sv_specify_row_{mineralId}",
                Orientation = "Horizontal",
                Gap = 8,
                Children = new List<WidgetDefinition>
                {
                    new LabelDefinition { Text = mineralName, Width = "100px" },
                    new InputDefinition
                    {
                        Id = $"sv_specify_amount_{mineralId}",
                        Value = amountText,
                        Placeholder = "Amount",
                        Width = "100px",
                        Command = "core.system_viewer.sm_specify_minerals_input",
                        CommitOnInput = true
                    },
                    new InputDefinition
                    {
                        Id = $"sv_specify_acc_{mineralId}",
                        Value = accText,
                        Placeholder = "0.00-1.00",
                        Width = "80px",
                        Command = "core.system_viewer.sm_specify_minerals_input",
                        CommitOnInput = true
                    }
                }
            };
            rows.Add(row);
        }

        rowsStack.Children = rows;
    }

    private static void ApplyCreateRaceErrorModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_create_race_error_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.CreateRaceErrorModalVisible;
        // The message label is updated only while the modal is visible, which leaves the last
        // message in place once it is hidden.
        if (state.CreateRaceErrorModalVisible &&
            WidgetUtils.FindById(layout, "sv_create_race_error_message") is LabelDefinition errorLabel)
        {
            errorLabel.Text = state.CreateRaceErrorMessage;
        }
    }
}
