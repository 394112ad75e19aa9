/*
 * Turns stored event entries into EventLogEntryDto values, then into the dictionaries that
 * event_log_grid displays. ToDto looks up the event type definition for default colours and the
 * description. When a world is given, it also reads race and system names from entities.
 * ApplyColorPreference copies a DTO and swaps in a player's colours. BuildEventRowDictionary adds
 * the row id, alternating class, context menu commands and colour keys, plus a double-click
 * navigation payload for survey event types. EventLogPayloadReader parses the event type back out
 * of the row id format built here.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan4X.Core.Features.EventLog.Data;
using Torlavan4X.Core.Features.EventLog.Systems;

namespace Torlavan4X.Core.Features.EventLog;

/// <summary>
/// Converts raw event entries to display-ready DTOs and row dictionaries.
/// Has no runtime or publishing dependencies — all inputs are values.
/// </summary>
internal sealed class EventLogRowProjector
{
    /// <summary>
    /// Keyed by event type id. A missing key leaves the default colours null and the description as
    /// "#id".
    /// </summary>
    private readonly Dictionary<int, EventTypeDefinition> _definitions;

    internal EventLogRowProjector(Dictionary<int, EventTypeDefinition> definitions)
    {
        _definitions = definitions;
    }

    /// <summary>
    /// The world is optional. Without it, race and system names stay null and the row later shows
    /// "-" for them.
    /// </summary>
    internal EventLogEntryDto ToDto(Components.EventEntry entry, IWorld? world = null)
    {
        // A missing definition leaves eventType null, and the null-conditional reads below then
        // yield null or the "#id" fallback.
        _definitions.TryGetValue(entry.EventTypeId, out var eventType);

        return new EventLogEntryDto
        {
            EventTypeId      = entry.EventTypeId,
            Message          = entry.Message,
            RaceName         = ResolveRaceName(entry.RaceId, world),
            RaceId           = entry.RaceId.Id,
            SystemName       = ResolveSystemName(entry.SystemId, world),
            SystemId         = entry.SystemId.Id,
            Timestamp        = entry.Timestamp,
            Category         = entry.Category.ToString(),
            X                = entry.X,
            Y                = entry.Y,
            PopulationId     = entry.PopulationId.Id,
            CommanderId      = entry.CommanderId.Id,
            DefaultBgColor   = eventType?.DefaultBgColor,
            DefaultFgColor   = eventType?.DefaultFgColor,
            EventDescription = eventType?.Description ?? $"#{entry.EventTypeId}",
            IsSmOnly         = entry.IsSmOnly,
        };
    }

    /// <summary>
    /// Returns a copy in both branches, so the caller's entry keeps its own colours.
    /// </summary>
    internal EventLogEntryDto ApplyColorPreference(
        EventLogEntryDto entry, EventColorPreference? colorPreference)
    {
        var decorated = CloneEntry(entry);
        if (colorPreference == null)
        {
            // Without a preference, the copy keeps the type's default colours, so the row shows the
            // defaults.
            return decorated;
        }

        // The preference overwrites both colours. A blank value then drops that colour key in
        // BuildEventRowDictionary.
        decorated.DefaultBgColor = colorPreference.Value.BackgroundColor;
        decorated.DefaultFgColor = colorPreference.Value.TextColor;
        return decorated;
    }

    internal Dictionary<string, object?> BuildEventRowDictionary(
        EventLogEntryDto entry, int index, HashSet<int>? hiddenTypes, IWorld world)
    {
        var rowId = BuildRowId(entry, index);
        var classes = new List<string> { "ps-event-log-row" };
        // Odd indices get the alt class, so the first row (index 0) is plain and every second row
        // after it is alternate.
        if (index % 2 == 1)
            classes.Add("ps-event-log-row--alt");

        // A null set counts as nothing hidden. Hidden rows are still built; only the first menu
        // item's text and command flip to Show.
        var isHidden = hiddenTypes != null && hiddenTypes.Contains(entry.EventTypeId);

        // Each type command carries event_type_id as a number, which ResolveSelectedEventTypeId
        // reads before falling back to the selected row.
        var contextMenuItems = new List<Dictionary<string, object?>>
        {
            new()
            {
                ["Text"]            = isHidden ? "Show Event" : "Hide Event",
                ["Command"]         = isHidden ? "core.event_log.show_type" : "core.event_log.hide_type",
                ["CommandPayload"]  = new Dictionary<string, object?> { ["event_type_id"] = entry.EventTypeId },
            },
            new()
            {
                ["Text"]            = "Customize Color",
                ["Command"]         = "core.event_log.open_color_picker",
                ["CommandPayload"]  = new Dictionary<string, object?> { ["event_type_id"] = entry.EventTypeId },
            },
            new() { ["IsSeparator"] = true },
            new()
            {
                ["Text"]    = "Copy to Clipboard",
                ["Command"] = "core.event_log.copy_row_clipboard",
                ["CommandPayload"] = new Dictionary<string, object?> { ["rowId"] = rowId },
            },
        };

        // Missing race or system names show as "-". The time column is formatted from the world
        // via EventLogFeature.FormatGameTime.
        var dict = new Dictionary<string, object?>
        {
            ["id"]          = rowId,
            ["race"]        = entry.RaceName ?? "-",
            ["type"]        = entry.EventDescription ?? $"#{entry.EventTypeId}",
            ["system"]      = entry.SystemName ?? "-",
            ["time"]        = EventLogFeature.FormatGameTime(world, entry.Timestamp),
            ["message"]     = entry.Message,
            ["Classes"]     = classes,
            ["ContextMenuItems"] = contextMenuItems,
        };

        // Only a background colour adds the custom-bg class; a text colour alone just sets
        // fg_color.
        if (!string.IsNullOrWhiteSpace(entry.DefaultBgColor))
        {
            classes.Add("ps-event-log-row--custom-bg");
            dict["bg_color"] = entry.DefaultBgColor;
        }
        if (!string.IsNullOrWhiteSpace(entry.DefaultFgColor))
            dict["fg_color"] = entry.DefaultFgColor;

        // Only event types that SurveyEventTypes.SupportsEventLogNavigation accepts get a
        // double-click command.
        var navigationPayload = BuildSurveyNavigationPayload(entry);
        if (navigationPayload != null)
        {
            dict["DoubleClickCommand"] = "core.event_log.navigate";
            dict["DoubleClickPayload"] = navigationPayload;
        }

        return dict;
    }

    // -- private helpers -------------------------------------------------------

    private static EventLogEntryDto CloneEntry(EventLogEntryDto entry)
        => new()
        {
            EventTypeId      = entry.EventTypeId,
            Message          = entry.Message,
            RaceName         = entry.RaceName,
            RaceId           = entry.RaceId,
            SystemName       = entry.SystemName,
            SystemId         = entry.SystemId,
            Timestamp        = entry.Timestamp,
            Category         = entry.Category,
            X                = entry.X,
            Y                = entry.Y,
            PopulationId     = entry.PopulationId,
            CommanderId      = entry.CommanderId,
            DefaultBgColor   = entry.DefaultBgColor,
            DefaultFgColor   = entry.DefaultFgColor,
            EventDescription = entry.EventDescription,
            IsSmOnly         = entry.IsSmOnly,
        };

    /// <summary>
    /// The timestamp keeps up to three decimals, with '.' replaced by '_'. Type 12 at 345.6789 with
    /// index 3 gives "evt_12_345_679_3". The type id stays in the second underscore-separated part,
    /// which EventLogPayloadReader relies on.
    /// </summary>
    private static string BuildRowId(EventLogEntryDto entry, int index)
    {
        var timestampToken = entry.Timestamp
            .ToString("0.###", CultureInfo.InvariantCulture)
            .Replace('.', '_');
        return $"evt_{entry.EventTypeId}_{timestampToken}_{index}";
    }

    /// <summary>
    /// Invalid ids and ids of zero or below give null. The lookup rebuilds the id from its Id
    /// alone, passing 0 as the second value.
    /// </summary>
    private static string? ResolveSystemName(EntityId systemId, IWorld? world)
    {
        if (world == null || systemId == EntityId.Invalid || systemId.Id <= 0)
            return null;

        var systemEntity = world.GetEntity(new EntityId(systemId.Id, 0));
        return systemEntity != null && systemEntity.Has<Torlavan4X.Core.Components.MetadataComponent>()
            ? systemEntity.Get<Torlavan4X.Core.Components.MetadataComponent>().Name.ToString()
            : null;
    }

    /// <summary>
    /// Same checks and lookup as ResolveSystemName, with the name trimmed. An ArgumentException or
    /// InvalidOperationException from the lookup gives null instead of breaking the whole row.
    /// </summary>
    private static string? ResolveRaceName(EntityId raceId, IWorld? world)
    {
        if (world == null || raceId == EntityId.Invalid || raceId.Id <= 0)
            return null;

        try
        {
            var raceEntity = world.GetEntity(new EntityId(raceId.Id, 0));
            return raceEntity != null && raceEntity.Has<Torlavan4X.Core.Components.RaceComponent>()
                ? raceEntity.Get<Torlavan4X.Core.Components.RaceComponent>().Name.ToString().Trim()
                : null;
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }

        return null;
    }

    /// <summary>
    /// System and target ids of zero or below are sent as null rather than 0. World coordinates
    /// pass through unchanged.
    /// </summary>
    private static Dictionary<string, object?>? BuildSurveyNavigationPayload(EventLogEntryDto entry)
    {
        if (!Features.Survey.SurveyEventTypes.SupportsEventLogNavigation(entry.EventTypeId))
            return null;

        return new Dictionary<string, object?>
        {
            ["event_type_id"]      = entry.EventTypeId,
            ["category"]           = entry.Category,
            ["system_entity_id"]   = entry.SystemId > 0 ? entry.SystemId : null,
            ["target_entity_id"]   = entry.PopulationId > 0 ? entry.PopulationId : null,
            ["world_x"]            = entry.X,
            ["world_y"]            = entry.Y,
        };
    }
}
