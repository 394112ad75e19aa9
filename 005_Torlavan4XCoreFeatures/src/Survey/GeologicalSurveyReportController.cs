/*
 * Builds a per-connection report of mineral deposits on bodies that the viewer's faction has
 * surveyed, shown as a filterable grid widget. Open clones the report template, fills its inputs,
 * grid and labels from the connection's stored filter text, and navigates to it. Each Set method
 * stores one trimmed filter value and sends a UI.Patch that carries only the recomputed grid rows
 * and the two labels. Both paths go through BuildRows, which loads visible deposits from the
 * world, applies the search, amount and accessibility filters, and sorts the results. Filter text
 * lives in a static dictionary keyed by connection id, so it outlives each Open call and is
 * cleared only by Reset.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torlavan4X.Core.Features.Survey;

internal sealed class GeologicalSurveyReportController
{
    /// <summary>
    /// Serves both as the asset key for the template and as the view id passed to navigation.
    /// </summary>
    internal const string AssetId = "geological_survey_report";
    /// <summary>
    /// Static, so every controller instance shares one filter state per connection. Ordinal
    /// comparison makes connection ids case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, GeologicalSurveyReportState> StateByConnection =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Drops the filter state of every connection at once, so the next Open for any connection
    /// starts with all filters empty.
    /// </summary>
    public void Reset()
    {
        StateByConnection.Clear();
    }

    public void Open(IFeatureContext context, string connectionId, NavMode navMode)
    {
        WidgetDefinition? template = context.Assets.Get<WidgetDefinition>(AssetId);
        if (template == null)
        {
            context.Logger.Error("Survey", "Missing UI asset: geological_survey_report");
            return;
        }

        // PopulateLayout writes into the clone returned by WidgetUtils.CloneWidget rather than
        // into the asset object itself.
        WidgetDefinition layout = WidgetUtils.CloneWidget(template);
        PopulateLayout(layout, context, connectionId);
        context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Widget, layout, NavMode.Root);
    }

    public void SetSearch(IFeatureContext context, string connectionId, object? payload)
    {
        // The `with` expression copies the record struct and replaces one field, keeping the other
        // two filters as they were. A null parse result becomes an empty string, which means no
        // filter.
        GeologicalSurveyReportState state = GetState(connectionId);
        GeologicalSurveyReportState next = state with
        {
            SearchText = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim()
        };
        // The state must be stored before PatchRows so that a later Open shows the same filter
        // text the client just entered.
        StateByConnection[connectionId] = next;
        PatchRows(context, connectionId, next);
    }

    public void SetMinimumAmount(IFeatureContext context, string connectionId, object? payload)
    {
        GeologicalSurveyReportState state = GetState(connectionId);
        GeologicalSurveyReportState next = state with
        {
            MinimumAmountText = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim()
        };
        StateByConnection[connectionId] = next;
        PatchRows(context, connectionId, next);
    }

    public void SetMinimumAccessibility(IFeatureContext context, string connectionId, object? payload)
    {
        GeologicalSurveyReportState state = GetState(connectionId);
        GeologicalSurveyReportState next = state with
        {
            MinimumAccessibilityText = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim()
        };
        StateByConnection[connectionId] = next;
        PatchRows(context, connectionId, next);
    }

    /// <summary>
    /// Each widget is looked up by id and type-matched, so a widget that is missing from the layout
    /// or has an unexpected type is skipped without error.
    /// </summary>
    private void PopulateLayout(WidgetDefinition layout, IFeatureContext context, string connectionId)
    {
        GeologicalSurveyReportState state = GetState(connectionId);
        List<Dictionary<string, object?>> rows = BuildRows(context, connectionId, state, out int bodyCount);

        if (WidgetUtils.FindById(layout, "survey_report_search_input") is InputDefinition searchInput)
        {
            searchInput.Value = state.SearchText;
        }

        if (WidgetUtils.FindById(layout, "survey_report_min_amount_input") is InputDefinition minAmountInput)
        {
            minAmountInput.Value = state.MinimumAmountText;
        }

        if (WidgetUtils.FindById(layout, "survey_report_min_accessibility_input") is InputDefinition minAccessibilityInput)
        {
            minAccessibilityInput.Value = state.MinimumAccessibilityText;
        }

        if (WidgetUtils.FindById(layout, "survey_report_grid") is DataGridDefinition grid)
        {
            grid.Rows = rows;
        }

        if (WidgetUtils.FindById(layout, "survey_report_summary") is LabelDefinition summaryLabel)
        {
            summaryLabel.Text = BuildSummaryText(rows.Count, bodyCount);
        }

        if (WidgetUtils.FindById(layout, "survey_report_empty") is LabelDefinition emptyLabel)
        {
            // The empty-state label is shown only when the filters leave zero rows.
            emptyLabel.IsVisible = rows.Count == 0;
            emptyLabel.Text = BuildEmptyText(state);
        }
    }

    /// <summary>
    /// The widget ids and field names in these ops must match the ones PopulateLayout fills.
    /// Otherwise a patch would update something different from the full render. Only the grid and
    /// labels are sent, so the inputs the user is typing in are left untouched.
    /// </summary>
    private void PatchRows(IFeatureContext context, string connectionId, GeologicalSurveyReportState state)
    {
        List<Dictionary<string, object?>> rows = BuildRows(context, connectionId, state, out int bodyCount);
        object[] ops =
        {
            new { id = "survey_report_grid", fieldName = "Rows", value = rows },
            new { id = "survey_report_summary", fieldName = "Text", value = BuildSummaryText(rows.Count, bodyCount) },
            new { id = "survey_report_empty", fieldName = "IsVisible", value = rows.Count == 0 },
            new { id = "survey_report_empty", fieldName = "Text", value = BuildEmptyText(state) }
        };

        context.Network.SendToConnection(connectionId, "UI.Patch", new { ops });
    }

    /// <summary>
    /// A connection with no stored entry gets all-empty filter text but nothing is stored. Only the
    /// Set methods add dictionary entries.
    /// </summary>
    private static GeologicalSurveyReportState GetState(string connectionId)
    {
        return StateByConnection.TryGetValue(connectionId, out GeologicalSurveyReportState state)
            ? state
            : new GeologicalSurveyReportState(string.Empty, string.Empty, string.Empty);
    }

    private static List<Dictionary<string, object?>> BuildRows(
        IFeatureContext context,
        string connectionId,
        GeologicalSurveyReportState state,
        out int bodyCount)
    {
        // Every call reloads entries from the world, so each patch reflects the current deposit
        // amounts and survey state. Sorting is case-insensitive by system, then body, then
        // mineral.
        List<GeologicalSurveyReportEntry> entries = LoadEntries(context, connectionId)
            .Where(entry => MatchesSearch(entry, state.SearchText))
            .Where(entry => entry.Amount >= ParseThreshold(state.MinimumAmountText))
            // The accessibility threshold is read on the 0-1 scale the column shows.
            .Where(entry => entry.AccessibilityPercent / 100d >= ParseThreshold(state.MinimumAccessibilityText))
            .OrderBy(entry => entry.SystemName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.BodyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.MineralName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Counts distinct bodies after filtering. For example, three matching deposits on two
        // bodies give bodyCount 2.
        bodyCount = entries.Select(entry => entry.BodyEntityId).Distinct().Count();
        return entries.Select(entry => new Dictionary<string, object?>
        {
            ["id"] = $"survey_report_{entry.BodyEntityId}_{SanitizeIdSegment(entry.MineralName)}",
            ["systemName"] = entry.SystemName,
            ["bodyName"] = entry.BodyName,
            ["mineralType"] = entry.MineralName,
            ["amount"] = entry.Amount.ToString("N0", CultureInfo.InvariantCulture),
            ["amountSort"] = entry.Amount,
            ["accessibility"] = (entry.AccessibilityPercent / 100d).ToString("0.0", CultureInfo.InvariantCulture),
            ["accessibilitySort"] = entry.AccessibilityPercent
        }).ToList();
    }

    private static List<GeologicalSurveyReportEntry> LoadEntries(IFeatureContext context, string connectionId)
    {
        EntityId viewerFactionId = SurveyVisibilityIndex.ResolveFactionIdForConnection(context.World, connectionId);
        // When the connection has no resolvable faction, the report is empty rather than showing
        // unfiltered deposits.
        if (viewerFactionId == EntityId.Invalid)
        {
            return new List<GeologicalSurveyReportEntry>();
        }

        SurveyVisibilityIndex visibilityIndex = SurveyVisibilityIndex.Build(context.World);
        IRegistry<GameResource> resources = context.Registry.Get<GameResource>();
        Dictionary<int, string> mineralNames = BuildMineralNameLookup(resources);
        List<GeologicalSurveyReportEntry> entries = new();

        context.World.ForEach((EntityId id, ref MineralDepositComponent deposit) =>
        {
            // Deposits whose body id is invalid, or whose body the faction has not surveyed, are
            // skipped.
            EntityId bodyId = NormalizeEntityId(deposit.BodyId);
            if (bodyId == EntityId.Invalid || !visibilityIndex.HasSurveyedBody(viewerFactionId, bodyId))
            {
                return;
            }

            string bodyName = ResolveEntityName(context.World, bodyId, $"Body {bodyId.Id}");
            string systemName = ResolveSystemName(context.World, bodyId, bodyName);
            string mineralName = mineralNames.TryGetValue(deposit.MineralId, out string? resolvedName)
                ? resolvedName
                : $"Mineral #{deposit.MineralId}";

            entries.Add(new GeologicalSurveyReportEntry(
                bodyId.Id,
                systemName,
                bodyName,
                mineralName,
                Math.Max(0.0, deposit.CurrentAmount),
                Math.Max(0.0, deposit.Accessibility) * 100.0));
        });

        return entries;
    }

    /// <summary>
    /// Maps registry index to display name, because deposits store minerals by index. A blank name
    /// falls back to the resource id. If two ids share an index, the later write wins.
    /// </summary>
    private static Dictionary<int, string> BuildMineralNameLookup(IRegistry<GameResource> resources)
    {
        Dictionary<int, string> lookup = new();

        foreach (string resourceId in resources.GetAllIds())
        {
            if (!resources.TryGet(resourceId, out GameResource? resource))
            {
                continue;
            }

            lookup[resources.GetIndex(resource.Id)] = string.IsNullOrWhiteSpace(resource.Name)
                ? resource.Id
                : resource.Name;
        }

        return lookup;
    }

    /// <summary>
    /// Walks up the orbit parent chain until it reaches a star and returns that star's name. For
    /// example, moon to planet to star gives the star's name, and a body that is itself a star
    /// gives its own name. A missing entity or a link without an OrbitComponent ends the walk with
    /// the fallback, which the caller sets to the body name.
    /// </summary>
    private static string ResolveSystemName(IWorld world, EntityId bodyId, string fallback)
    {
        EntityId currentId = bodyId;

        while (currentId != EntityId.Invalid)
        {
            IEntityRef? entity = world.GetEntity(currentId);
            if (entity == null)
            {
                return fallback;
            }

            if (entity.Has<CelestialBodyComponent>() &&
                entity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return ResolveEntityName(world, currentId, fallback);
            }

            if (!entity.Has<OrbitComponent>())
            {
                return fallback;
            }

            currentId = NormalizeEntityId(entity.Get<OrbitComponent>().Parent);
        }

        return fallback;
    }

    /// <summary>
    /// Uses the metadata name when it is non-blank. Otherwise it returns the caller's fallback,
    /// such as "Body 42".
    /// </summary>
    private static string ResolveEntityName(IWorld world, EntityId entityId, string fallback)
    {
        IEntityRef? entity = world.GetEntity(entityId);
        if (entity != null && entity.Has<MetadataComponent>())
        {
            string? displayName = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Case-insensitive substring match against system, body or mineral name. A blank search
    /// matches every entry.
    /// </summary>
    private static bool MatchesSearch(GeologicalSurveyReportEntry entry, string? searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        return entry.SystemName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               entry.BodyName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               entry.MineralName.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private static double ParseThreshold(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return 0.0;
        }

        // Invariant culture without group separators is tried first, so "1.5" always parses the same
        // way. The current culture is the fallback for input such as "1.000,5". Negative values, and anything
        // that fails both parses, are treated as no threshold.
        if (double.TryParse(
                rawValue,
                NumberStyles.Float | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out double parsedValue) ||
            double.TryParse(
                rawValue,
                NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                CultureInfo.CurrentCulture,
                out parsedValue))
        {
            // Zero and negative results both return 0.0. Because the clamped amounts and
            // accessibility are never below zero, a zero threshold passes every entry.
            return parsedValue > 0.0 ? parsedValue : 0.0;
        }

        return 0.0;
    }

    /// <summary>
    /// For example, 3 rows on 2 bodies give "3 deposits across 2 surveyed bodies". The N0 format
    /// here uses the current culture.
    /// </summary>
    private static string BuildSummaryText(int rowCount, int bodyCount)
    {
        if (rowCount == 0)
        {
            return "No deposits match the current filters.";
        }

        string depositNoun = rowCount == 1 ? "deposit" : "deposits";
        string bodyNoun = bodyCount == 1 ? "body" : "bodies";
        return $"{rowCount:N0} {depositNoun} across {bodyCount:N0} surveyed {bodyNoun}";
    }

    private static string BuildEmptyText(GeologicalSurveyReportState state)
    {
        // Any non-blank filter text selects the filtered message, even text such as "abc" that
        // ParseThreshold turns into no threshold.
        if (!string.IsNullOrWhiteSpace(state.SearchText) ||
            !string.IsNullOrWhiteSpace(state.MinimumAmountText) ||
            !string.IsNullOrWhiteSpace(state.MinimumAccessibilityText))
        {
            return "No surveyed deposits match the current filters.";
        }

        return "No surveyed mineral deposits are available for this faction.";
    }

    private static string SanitizeIdSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        // Every character that is not a letter or digit becomes an underscore, and letters are
        // lowercased invariantly, so the id segment contains no spaces or punctuation.
        return new string(value.Select(character => char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '_').ToArray());
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        // Keeps Id and sets the second constructor argument to 0, so every body id this controller
        // compares or looks up carries the same second value.
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Holds the raw trimmed text of each input, not parsed numbers. Parsing happens in
    /// ParseThreshold on every BuildRows call.
    /// </summary>
    private readonly record struct GeologicalSurveyReportState(
        string SearchText,
        string MinimumAmountText,
        string MinimumAccessibilityText);

    /// <summary>
    /// Amount is never negative here. AccessibilityPercent is on a 0-100 scale, while the display
    /// and the threshold use 0-1.
    /// </summary>
    private readonly record struct GeologicalSurveyReportEntry(
        long BodyEntityId,
        string SystemName,
        string BodyName,
        string MineralName,
        double Amount,
        double AccessibilityPercent);
}
