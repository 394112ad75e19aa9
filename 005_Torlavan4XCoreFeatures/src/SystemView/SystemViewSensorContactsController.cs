/*
 * Keeps per-connection filter and selection state for a sensor contacts tab, and turns the world's
 * sensor contacts into UI patches sent to that connection. Three registered commands update the
 * status filters, the age filter or the selected contact, then call PopulateContactsTab, which
 * runs BuildState and then BuildPatches. BuildState finds the viewer's faction, the current time
 * and the current system, keeps the contacts that pass the faction, system, age and status
 * filters, sorts them and builds two trees. The three static dictionaries are shared by every
 * connection and keep their entries between calls until Reset clears them all.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Enums;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.SystemView;

internal static class SystemViewSensorContactsController
{
    /// <summary>
    /// These are the statuses a connection sees when it has no stored choice. The array order also
    /// sets the order of the SelectedValues patch, because BuildState sorts the chosen labels by
    /// their index here.
    /// </summary>
    private static readonly string[] DefaultStatusFilters =
    [
        ContactStatus.Hostile.ToString(),
        ContactStatus.Neutral.ToString(),
        ContactStatus.Friendly.ToString(),
        ContactStatus.Allied.ToString(),
        ContactStatus.Civilian.ToString()
    ];

    /// <summary>
    /// Holds the checked status labels for each connection id, compared ordinally, so labels must
    /// match the ContactStatus names exactly, including case. A set is created from the defaults on
    /// first use and then edited in place.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> StatusFiltersByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the age filter text for each connection; a missing or blank entry reads as "Active" in
    /// GetAgeFilter.
    /// </summary>
    private static readonly Dictionary<string, string> AgeFiltersByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the chosen contact id for each connection. BuildState drops the entry when a non-empty
    /// filtered list no longer holds that id.
    /// </summary>
    private static readonly Dictionary<string, int> SelectedContactByConnection = new(StringComparer.Ordinal);

    /// <summary>
    /// Binds three command names to handlers. Each handler closes over the feature context so it
    /// can read the world and send replies.
    /// </summary>
    public static void RegisterCommands(IFeatureContext context)
    {
        context.CommandDispatcher.Register("core.system_view.set_contact_status_filter", (ctx, payload) =>
        {
            HandleSetStatusFilter(context, ctx, payload);
        });

        context.CommandDispatcher.Register("core.system_view.set_contact_age_filter", (ctx, payload) =>
        {
            HandleSetAgeFilter(context, ctx, payload);
        });

        context.CommandDispatcher.Register("core.system_view.select_sensor_contact", (ctx, payload) =>
        {
            HandleSelectSensorContact(context, ctx, payload);
        });
    }

    /// <summary>
    /// Empties all per-connection state at once, so every connection falls back to all statuses,
    /// the "Active" age filter and no selection on its next refresh.
    /// </summary>
    public static void Reset()
    {
        StatusFiltersByConnection.Clear();
        AgeFiltersByConnection.Clear();
        SelectedContactByConnection.Clear();
    }

    /// <summary>
    /// Rebuilds the whole tab for one connection and sends every patch in a single UI.Patch message
    /// to that connection only. Each handler calls this after it changes state.
    /// </summary>
    public static void PopulateContactsTab(IFeatureContext context, CommandContext ctx)
    {
        var state = BuildState(context.World, ctx.ConnectionId);
        var patches = BuildPatches(ctx.ConnectionId, state);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    /// <summary>
    /// Expects a JSON object with a string changedValue naming a status label. Any other payload is
    /// ignored, and the tab is not refreshed.
    /// </summary>
    private static void HandleSetStatusFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!json.TryGetProperty("changedValue", out var changedValue) || changedValue.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var status = changedValue.GetString();
        if (string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        var filters = GetOrCreateStatusFilters(ctx.ConnectionId);
        // When the checkbox state can't be read, the null falls through to true and the label is
        // added. Adding a label that is already present, or removing one that is absent, changes
        // nothing.
        if (UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? true)
        {
            filters.Add(status);
        }
        else
        {
            filters.Remove(status);
        }

        PopulateContactsTab(context, ctx);
    }

    /// <summary>
    /// Takes selectedValue first, then value, then the payload's own ToString text. A label outside
    /// the four known ones is still stored, and MatchesAgeFilter then lets every contact through.
    /// </summary>
    private static void HandleSetAgeFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var value = ExtractString(payload, "selectedValue") ?? ExtractString(payload, "value") ?? payload?.ToString();
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        AgeFiltersByConnection[ctx.ConnectionId] = value;
        PopulateContactsTab(context, ctx);
    }

    /// <summary>
    /// A zero or negative id, a missing property and a non-object payload all give 0 from
    /// ExtractInt and are ignored. The id is stored even if no listed contact has it; BuildState
    /// decides later whether it stays.
    /// </summary>
    private static void HandleSelectSensorContact(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var contactId = ExtractInt(payload, "contactId");
        if (contactId <= 0)
        {
            return;
        }

        SelectedContactByConnection[ctx.ConnectionId] = contactId;
        PopulateContactsTab(context, ctx);
    }

    /// <summary>
    /// The order of these steps matters. The faction is needed to find the system, and the system
    /// limits both the fleet positions used for distances and the contacts that are kept.
    /// </summary>
    private static SensorContactsTabState BuildState(IWorld world, string connectionId)
    {
        var viewerFactionId = ResolveViewerFactionId(world, connectionId);
        var currentTime = ResolveCurrentTime(world);
        var currentSystemId = ResolveCurrentSystemId(world, connectionId, viewerFactionId);
        var selectedAgeFilter = GetAgeFilter(connectionId);
        var selectedStatuses = GetOrCreateStatusFilters(connectionId);
        var distanceOrigins = CollectViewerFleetPositions(world, viewerFactionId, currentSystemId);

        var contacts = new List<SensorContactListItem>();
        world.ForEach<SensorContact>((_, ref contact) =>
        {
            if (contact.DetectingFactionId != viewerFactionId.Id)
            {
                return;
            }

            // A system id of 0 means no system could be found, and then contacts from every system
            // are kept.
            if (currentSystemId > 0 && contact.SystemId != currentSystemId)
            {
                return;
            }

            // The age is clamped, so a contact stamped at or after the current time counts as age
            // 0. With no GameTimeComponent the current time is 0.
            var ageSeconds = Math.Max(0, currentTime - contact.LastUpdateTime);
            if (!MatchesAgeFilter(selectedAgeFilter, ageSeconds))
            {
                return;
            }

            var status = ResolveContactStatus(world, viewerFactionId, in contact);
            var statusLabel = status.ToString();
            // Statuses are matched by their enum name, which is the same text kept in the filter
            // set.
            if (!selectedStatuses.Contains(statusLabel))
            {
                return;
            }

            var description = ResolveContactDescription(world, in contact);
            var distanceKm = ResolveDistanceKm(distanceOrigins, in contact);
            contacts.Add(new SensorContactListItem(contact, status, description, ageSeconds, distanceKm));
        });

        // Sorts by contact type, then status, then description ignoring case. GroupBy keeps this
        // order, so the leaves inside each tree group come out sorted by description.
        contacts.Sort((left, right) =>
        {
            var typeCompare = left.Contact.ContactType.CompareTo(right.Contact.ContactType);
            if (typeCompare != 0)
            {
                return typeCompare;
            }

            var statusCompare = left.Status.CompareTo(right.Status);
            if (statusCompare != 0)
            {
                return statusCompare;
            }

            return string.Compare(left.Description, right.Description, StringComparison.OrdinalIgnoreCase);
        });

        // When nothing matches, FirstOrDefault gives a default item whose ContactId is 0, and the
        // checks below treat that as no selection.
        var selectedContact = contacts.FirstOrDefault(contact => contact.Contact.ContactId == GetSelectedContactId(connectionId));
        // A stale selection is dropped only when the list has contacts. With an empty list it is
        // kept, so it applies again once that contact passes the filters.
        if (selectedContact.Contact.ContactId == 0 && contacts.Count > 0 && SelectedContactByConnection.ContainsKey(connectionId))
        {
            SelectedContactByConnection.Remove(connectionId);
        }

        var diplomaticNodes = BuildDiplomaticSummaryNodes(contacts);
        // The sensor tree is built after the stale entry is removed, so no leaf is marked selected
        // for an id that was just dropped.
        var sensorNodes = BuildSensorTreeNodes(contacts, connectionId);

        // Status labels are ordered by their place in DefaultStatusFilters. A label missing from
        // that array gets index -1 and sorts first.
        return new SensorContactsTabState(
            contacts,
            diplomaticNodes,
            sensorNodes,
            selectedContact.Contact.ContactId != 0 ? selectedContact : null,
            selectedAgeFilter,
            selectedStatuses.OrderBy(value => Array.IndexOf(DefaultStatusFilters, value)).ToArray());
    }

    /// <summary>
    /// Always patches the filters, both trees and the age group. It then either hides the detail
    /// panel and shows a placeholder, or fills each detail field from the selected contact.
    /// </summary>
    private static object[] BuildPatches(string connectionId, SensorContactsTabState state)
    {
        var patches = new List<object>
        {
            new { viewId = "sv_contacts_filters", prop = "SelectedValues", val = state.SelectedStatuses },
            new { viewId = "sv_contacts_tree", prop = "Nodes", val = state.DiplomaticNodes.ToArray() },
            new { viewId = "sv_sensor_contact_age_group", prop = "SelectedValue", val = state.SelectedAgeFilter },
            new { viewId = "sv_sensor_contacts_tree", prop = "Nodes", val = state.SensorNodes.ToArray() }
        };

        if (state.SelectedContact is null)
        {
            patches.Add(new { viewId = "sv_sensor_contact_detail_panel", prop = "IsVisible", val = false });
            patches.Add(new { viewId = "sv_sensor_contact_detail_empty", prop = "IsVisible", val = true });
            patches.Add(new { viewId = "sv_sensor_contact_detail_empty", prop = "Text", val = "Select a sensor contact to inspect its last known data." });
            return patches.ToArray();
        }

        var selected = state.SelectedContact.Value;
        patches.Add(new { viewId = "sv_sensor_contact_detail_panel", prop = "IsVisible", val = true });
        patches.Add(new { viewId = "sv_sensor_contact_detail_empty", prop = "IsVisible", val = false });
        patches.Add(new { viewId = "sv_sensor_contact_detail_title", prop = "Text", val = selected.Description });
        patches.Add(new { viewId = "sv_sensor_contact_detail_status", prop = "Text", val = selected.Status.ToString() });
        patches.Add(new { viewId = "sv_sensor_contact_detail_method", prop = "Text", val = DescribeMethod(selected.Contact.ContactMethod) });
        patches.Add(new { viewId = "sv_sensor_contact_detail_signature", prop = "Text", val = selected.Contact.Signature.ToString("0.0", CultureInfo.InvariantCulture) });
        patches.Add(new { viewId = "sv_sensor_contact_detail_speed", prop = "Text", val = $"{selected.Contact.Speed:N0} km/s" });
        // Position uses invariant culture with at most one decimal; for example, 1234.56 and -7
        // give "1234.6, -7".
        patches.Add(new { viewId = "sv_sensor_contact_detail_position", prop = "Text", val = FormattableString.Invariant($"{selected.Contact.PositionX:0.#}, {selected.Contact.PositionY:0.#}") });
        patches.Add(new { viewId = "sv_sensor_contact_detail_age", prop = "Text", val = FormatContactAge(selected.AgeSeconds) });
        // When the viewer has no fleets in range there is no distance, and the field shows
        // "Unknown".
        patches.Add(new { viewId = "sv_sensor_contact_detail_distance", prop = "Text", val = selected.DistanceKm.HasValue ? FormatDistance(selected.DistanceKm.Value) : "Unknown" });
        return patches.ToArray();
    }

    /// <summary>
    /// The top level groups contacts by status. Each status group has one child per contact type,
    /// holding only a count, and those children have no children.
    /// </summary>
    private static List<object> BuildDiplomaticSummaryNodes(List<SensorContactListItem> contacts)
    {
        return contacts
            .GroupBy(contact => contact.Status)
            .OrderBy(group => group.Key)
            .Select(group => (object)new
            {
                // Ids join the enum names, for example diplomatic_Neutral_Ship, so each status and
                // type pair gets its own id.
                id = $"diplomatic_{group.Key}",
                title = group.Key.ToString(),
                icon = GetStatusIcon(group.Key),
                meta = $"{group.Count()} contacts",
                isExpanded = true,
                children = group
                    .GroupBy(contact => contact.Contact.ContactType)
                    .OrderBy(typeGroup => typeGroup.Key)
                    .Select(typeGroup => new
                    {
                        id = $"diplomatic_{group.Key}_{typeGroup.Key}",
                        title = typeGroup.Key.ToString(),
                        icon = GetTypeIcon(typeGroup.Key),
                        meta = $"{typeGroup.Count()}",
                        children = Array.Empty<object>()
                    })
                    .ToArray()
            })
            .ToList();
    }

    /// <summary>
    /// Builds a three-level tree: contact type, then status within that type, then one leaf per
    /// contact.
    /// </summary>
    private static List<object> BuildSensorTreeNodes(List<SensorContactListItem> contacts, string connectionId)
    {
        var selectedContactId = GetSelectedContactId(connectionId);
        var nodes = new List<object>();
        foreach (var byType in contacts.GroupBy(contact => contact.Contact.ContactType).OrderBy(group => group.Key))
        {
            var childNodes = new List<object>();
            foreach (var byStatus in byType.GroupBy(contact => contact.Status).OrderBy(group => group.Key))
            {
                // Each leaf carries the select command and a payload whose contactId property is
                // what HandleSelectSensorContact reads. Running a leaf's command therefore stores
                // that contact as selected and refreshes the tab.
                var leaves = byStatus.Select(contact => (object)new
                {
                    id = $"sensor_contact_{contact.Contact.ContactId}",
                    title = GetMethodIcon(contact.Contact.ContactMethod) + " " + contact.Description,
                    meta = BuildLeafMeta(contact),
                    icon = GetTypeIcon(contact.Contact.ContactType),
                    isSelected = contact.Contact.ContactId == selectedContactId,
                    command = "core.system_view.select_sensor_contact",
                    commandPayload = new { contactId = contact.Contact.ContactId },
                    // A contact of another race offers talking to that race.
                    contextMenuItems = contact.Contact.ContactFactionId > 0
                        ? new[] { new MenuItemDefinition { Text = "Attempt Communication", Command = "diplomacy.attemptCommunication", CommandPayload = new { otherRaceId = contact.Contact.ContactFactionId } } }
                        : Array.Empty<MenuItemDefinition>(),
                    children = Array.Empty<object>()
                }).ToArray();

                childNodes.Add(new
                {
                    id = $"sensor_status_{byType.Key}_{byStatus.Key}",
                    title = byStatus.Key.ToString(),
                    icon = GetStatusIcon(byStatus.Key),
                    meta = $"{byStatus.Count()}",
                    isExpanded = true,
                    children = leaves
                });
            }

            nodes.Add(new
            {
                id = $"sensor_type_{byType.Key}",
                title = byType.Key.ToString(),
                icon = GetTypeIcon(byType.Key),
                meta = $"{byType.Count()}",
                isExpanded = true,
                children = childNodes.ToArray()
            });
        }

        return nodes;
    }

    /// <summary>
    /// For example, an Active contact with signature 12.34, speed 1500 and distance 2,500,000 km
    /// gives "Active · Sig 12.3 · 1,500 km/s · Distance 2.5 Mkm".
    /// </summary>
    private static string BuildLeafMeta(SensorContactListItem contact)
    {
        var distanceText = contact.DistanceKm.HasValue
            ? FormatDistance(contact.DistanceKm.Value)
            : "Distance unknown";

        return FormattableString.Invariant($"{DescribeMethod(contact.Contact.ContactMethod)} · Sig {contact.Contact.Signature:0.0} · {contact.Contact.Speed:N0} km/s · {distanceText}");
    }

    /// <summary>
    /// Returns the stored set itself, so a caller that changes it changes that connection's
    /// filters.
    /// </summary>
    private static HashSet<string> GetOrCreateStatusFilters(string connectionId)
    {
        if (!StatusFiltersByConnection.TryGetValue(connectionId, out var filters))
        {
            filters = new HashSet<string>(DefaultStatusFilters, StringComparer.Ordinal);
            StatusFiltersByConnection[connectionId] = filters;
        }

        return filters;
    }

    /// <summary>
    /// A blank stored value counts as missing.
    /// </summary>
    private static string GetAgeFilter(string connectionId)
    {
        return AgeFiltersByConnection.TryGetValue(connectionId, out var filter) && !string.IsNullOrWhiteSpace(filter)
            ? filter
            : "Active";
    }

    private static int GetSelectedContactId(string connectionId)
    {
        return SelectedContactByConnection.TryGetValue(connectionId, out var contactId) ? contactId : 0;
    }

    /// <summary>
    /// Holds one contact that passed every filter, along with the values derived for it. DistanceKm
    /// is null when the viewer has no fleets to measure from.
    /// </summary>
    private readonly record struct SensorContactListItem(
        SensorContact Contact,
        ContactStatus Status,
        string Description,
        double AgeSeconds,
        double? DistanceKm);

    /// <summary>
    /// Holds everything one refresh needs. SelectedContact is null when no listed contact matches
    /// the stored id.
    /// </summary>
    private readonly record struct SensorContactsTabState(
        List<SensorContactListItem> Contacts,
        List<object> DiplomaticNodes,
        List<object> SensorNodes,
        SensorContactListItem? SelectedContact,
        string SelectedAgeFilter,
        string[] SelectedStatuses);

    /// <summary>
    /// Uses the survey index's faction for the connection when it yields a valid id. Otherwise it
    /// picks the first race, in iteration order, whose owner player entity has a PlayerComponent
    /// marked human. If none qualifies, EntityId.Invalid is returned, and only contacts whose
    /// detecting faction equals its Id pass.
    /// </summary>
    private static EntityId ResolveViewerFactionId(IWorld world, string connectionId)
    {
        var factionId = SurveyVisibilityIndex.ResolveFactionIdForConnection(world, connectionId);
        if (factionId != EntityId.Invalid)
        {
            return factionId;
        }

        var fallback = EntityId.Invalid;
        world.ForEach<RaceComponent>((raceId, ref race) =>
        {
            // ForEach can't be stopped early, so later races are skipped once one has been found.
            if (fallback != EntityId.Invalid)
            {
                return;
            }

            var ownerPlayer = world.GetEntity(race.OwnerPlayerId);
            if (ownerPlayer?.Has<PlayerComponent>() == true && ownerPlayer.Get<PlayerComponent>().IsHuman)
            {
                fallback = raceId;
            }
        });

        return fallback;
    }

    /// <summary>
    /// Tries, in order: the selected celestial body's system, a selected fleet's system, the first
    /// viewer fleet in a system, and the first viewer colony whose system resolves above 0. Returns
    /// 0 when all of these fail, which turns off the system filter.
    /// </summary>
    private static long ResolveCurrentSystemId(IWorld world, string connectionId, EntityId viewerFactionId)
    {
        var selectedBody = SystemViewDisplayFeature.GetSelectedBody(connectionId);
        if (selectedBody != EntityId.Invalid)
        {
            var selectedRef = world.GetEntity(selectedBody);
            if (selectedRef is not null)
            {
                if (selectedRef.Has<CelestialBodyComponent>())
                {
                    var systemId = DetectionSupport.ResolveBodySystemId(world, selectedBody);
                    if (systemId > 0)
                    {
                        return systemId;
                    }
                }

                // A selected fleet's system is returned as it is, even when it is 0. A body whose
                // system doesn't resolve falls through to this check.
                if (selectedRef.Has<FleetComponent>())
                {
                    return selectedRef.Get<FleetComponent>().SystemEntityId;
                }
            }
        }

        var fallbackSystemId = 0L;
        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            // Fleets are matched on the race id number, while colonies below compare whole
            // EntityId values.
            if (fallbackSystemId == 0 && fleet.RaceEntityId == viewerFactionId.Id && fleet.SystemEntityId > 0)
            {
                fallbackSystemId = fleet.SystemEntityId;
            }
        });

        if (fallbackSystemId > 0)
        {
            return fallbackSystemId;
        }

        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            // If a colony's system resolves to 0, the guard stays true, so the next owned colony
            // is tried.
            if (fallbackSystemId == 0 && colony.OwnerRaceId == viewerFactionId)
            {
                fallbackSystemId = DetectionSupport.ResolveBodySystemId(world, colonyId);
            }
        });

        return fallbackSystemId;
    }

    /// <summary>
    /// Collects the positions of every viewer fleet in the current system, or in all systems when
    /// the id is 0. These positions are the origins used for contact distances.
    /// </summary>
    private static List<(double X, double Y)> CollectViewerFleetPositions(IWorld world, EntityId viewerFactionId, long currentSystemId)
    {
        var positions = new List<(double X, double Y)>();
        world.ForEach<FleetComponent>((_, ref fleet) =>
        {
            if (fleet.RaceEntityId != viewerFactionId.Id)
            {
                return;
            }

            if (currentSystemId > 0 && fleet.SystemEntityId != currentSystemId)
            {
                return;
            }

            positions.Add((fleet.X, fleet.Y));
        });

        return positions;
    }

    /// <summary>
    /// Only Friendly, Civilian and Neutral can come out of this method. Contacts of the viewer's
    /// own faction are Friendly, and so are targets that are the viewer's colony or fleet.
    /// Everything else is Civilian for population contacts and Neutral otherwise, including targets
    /// no longer in the world.
    /// </summary>
    private static ContactStatus ResolveContactStatus(IWorld world, EntityId viewerFactionId, in SensorContact contact)
    {
        if (contact.ContactFactionId == viewerFactionId.Id)
        {
            return ContactStatus.Friendly;
        }

        var target = world.GetEntity(new EntityId(contact.TargetEntityId, 0));
        if (target is null)
        {
            return contact.ContactType == ContactType.Population
                ? ContactStatus.Civilian
                : ContactStatus.Neutral;
        }

        if (target.Has<ColonyComponent>() && target.Get<ColonyComponent>().OwnerRaceId == viewerFactionId)
        {
            return ContactStatus.Friendly;
        }

        if (target.Has<FleetComponent>() && target.Get<FleetComponent>().RaceEntityId == viewerFactionId.Id)
        {
            return ContactStatus.Friendly;
        }

        return contact.ContactType == ContactType.Population
            ? ContactStatus.Civilian
            : ContactStatus.Neutral;
    }

    /// <summary>
    /// Prefers a non-blank ship name, then a non-blank metadata name. Failing both, it builds a
    /// label from type and id, for example "Ship Contact #42" for a non-population contact with id
    /// 42.
    /// </summary>
    private static string ResolveContactDescription(IWorld world, in SensorContact contact)
    {
        var target = world.GetEntity(new EntityId(contact.TargetEntityId, 0));
        if (target is not null)
        {
            if (target.Has<ShipInstance>())
            {
                var shipName = target.Get<ShipInstance>().ShipName.ToString();
                if (!string.IsNullOrWhiteSpace(shipName))
                {
                    return shipName;
                }
            }

            if (target.Has<MetadataComponent>())
            {
                var metadataName = target.Get<MetadataComponent>().Name.ToString();
                if (!string.IsNullOrWhiteSpace(metadataName))
                {
                    return metadataName;
                }
            }
        }

        return contact.ContactType == ContactType.Population
            ? $"Population Contact #{contact.ContactId}"
            : $"Ship Contact #{contact.ContactId}";
    }

    /// <summary>
    /// Returns the smallest straight-line distance to any origin. For example, origins (0,0) and
    /// (3,4) with a contact at (6,8) give 10 and 5, so 5 is returned.
    /// </summary>
    private static double? ResolveDistanceKm(List<(double X, double Y)> origins, in SensorContact contact)
    {
        if (origins.Count == 0)
        {
            return null;
        }

        double? best = null;
        foreach (var origin in origins)
        {
            var dx = origin.X - contact.PositionX;
            var dy = origin.Y - contact.PositionY;
            var distance = Math.Sqrt((dx * dx) + (dy * dy));
            if (!best.HasValue || distance < best.Value)
            {
                best = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// 86,400 is one day in seconds, 2,592,000 is 30 days and 31,536,000 is 365 days. Ages up to
    /// 5.0001 count as "Active", and any unknown label matches every age.
    /// </summary>
    private static bool MatchesAgeFilter(string ageFilter, double ageSeconds)
    {
        return ageFilter switch
        {
            "Active" => ageSeconds <= 5.0001,
            "1 Day" => ageSeconds <= 86_400,
            "1 Month" => ageSeconds <= 2_592_000,
            "1 Year" => ageSeconds <= 31_536_000,
            _ => true
        };
    }

    /// <summary>
    /// Takes the largest TotalTime across all GameTimeComponents, or 0 when there are none.
    /// </summary>
    private static double ResolveCurrentTime(IWorld world)
    {
        var totalTime = 0.0;
        world.ForEach<GameTimeComponent>((_, ref gameTime) =>
        {
            totalTime = Math.Max(totalTime, gameTime.TotalTime);
        });

        return totalTime;
    }

    /// <summary>
    /// Known methods get short labels; any other value falls back to its enum name.
    /// </summary>
    private static string DescribeMethod(ContactMethod method)
    {
        return method switch
        {
            ContactMethod.Active => "Active",
            ContactMethod.ThermalPassive => "Thermal",
            ContactMethod.EMPassive => "EM",
            ContactMethod.Transponder => "Transponder",
            ContactMethod.ActiveMissile => "Missile",
            _ => method.ToString()
        };
    }

    private static string GetMethodIcon(ContactMethod method)
    {
        return method switch
        {
            ContactMethod.Active => "📡",
            ContactMethod.ThermalPassive => "♨",
            ContactMethod.EMPassive => "⚡",
            ContactMethod.Transponder => "📶",
            ContactMethod.ActiveMissile => "✦",
            _ => "•"
        };
    }

    private static string GetTypeIcon(ContactType type)
    {
        return type switch
        {
            ContactType.Ship => "▲",
            ContactType.Population => "◌",
            _ => "•"
        };
    }

    private static string GetStatusIcon(ContactStatus status)
    {
        return status switch
        {
            ContactStatus.Hostile => "⚠",
            ContactStatus.Friendly => "✓",
            ContactStatus.Allied => "⛶",
            ContactStatus.Civilian => "⌂",
            _ => "•"
        };
    }

    /// <summary>
    /// Uses the same 5.0001 bound as the "Active" filter. Math.Round rounds halves to even, so 150
    /// gives 2.5 min and shows "2 min", and 5,400 gives 1.5 h and shows "2 h".
    /// </summary>
    private static string FormatContactAge(double ageSeconds)
    {
        if (ageSeconds <= 5.0001)
        {
            return "Active";
        }

        if (ageSeconds < 3_600)
        {
            return $"{Math.Round(ageSeconds / 60.0):N0} min";
        }

        if (ageSeconds < 86_400)
        {
            return $"{Math.Round(ageSeconds / 3_600.0):N0} h";
        }

        if (ageSeconds < 31_536_000)
        {
            return $"{Math.Round(ageSeconds / 86_400.0):N0} d";
        }

        // Years keep one decimal; for example, 47,304,000 gives "1.5 y".
        return $"{Math.Round(ageSeconds / 31_536_000.0, 1):0.0} y";
    }

    /// <summary>
    /// For example, 2,500,000 gives "Distance 2.5 Mkm" and 999,999 gives "Distance 999,999 km";
    /// every branch uses invariant culture.
    /// </summary>
    private static string FormatDistance(double distanceKm)
    {
        if (distanceKm >= 1_000_000_000)
        {
            return FormattableString.Invariant($"Distance {distanceKm / 1_000_000_000.0:0.0} Bkm");
        }

        if (distanceKm >= 1_000_000)
        {
            return FormattableString.Invariant($"Distance {distanceKm / 1_000_000.0:0.0} Mkm");
        }

        return FormattableString.Invariant($"Distance {distanceKm:N0} km");
    }

    /// <summary>
    /// Returns null for non-object payloads, missing properties and non-string values, which lets
    /// HandleSetAgeFilter chain its fallbacks.
    /// </summary>
    private static string? ExtractString(object? payload, string propertyName)
    {
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return json.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Returns 0 for non-object payloads, missing properties and non-number values. A number with a
    /// fraction, or one outside the Int32 range, makes GetInt32 throw.
    /// </summary>
    private static int ExtractInt(object? payload, string propertyName)
    {
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        return json.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt32()
            : 0;
    }
}
