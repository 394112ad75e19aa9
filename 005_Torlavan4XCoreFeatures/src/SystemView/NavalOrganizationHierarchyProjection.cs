/*
 * Turns a NavalOrganizationSnapshot into UI tree nodes and context menus for the naval
 * organisation tree, and resolves drop locations, selections and badges from the same snapshot.
 * The node builders recurse downward: an admin command holds child admins, its non-civilian fleets
 * and, for a root admin, the race's shipping lines. A fleet holds root sub-fleets and direct
 * ships, a sub-fleet holds child sub-fleets and ships, and a ship holds the squadrons it carries,
 * which list their own member ships. Node ids are written as "naval:{type}:{id}" by BuildNodeId
 * and read back by TryParseNavalEntityId, so the two must agree. No state is kept between calls:
 * the selection and the set of client-expanded node ids are passed into every builder and read,
 * never changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Every member is static and reads only its arguments, so callers can build the tree from any
/// snapshot without setup or call order.
/// </summary>
internal static class NavalOrganizationHierarchyProjection
{
    /// <summary>
    /// The enum member name forms the middle segment, so fleet 42 becomes "naval:Fleet:42".
    /// ResolveNodeDropLoc parses ids against literal prefixes of this same shape, so changing the
    /// format here breaks that parsing.
    /// </summary>
    internal static string BuildNodeId(NavalOrganizationNodeType nodeType, long entityId)
        => $"naval:{nodeType}:{entityId}";

    /// <summary>
    /// Any create type without its own arm, including values added to the enum later, gets the
    /// generic "Create" label.
    /// </summary>
    internal static string BuildCreateActionLabel(NavalOrganizationCreateType createType) => createType switch
    {
        NavalOrganizationCreateType.Fleet => "Create Fleet",
        NavalOrganizationCreateType.SubFleet => "Create Sub-Fleet",
        NavalOrganizationCreateType.Squadron => "Create Squadron",
        NavalOrganizationCreateType.AdminCommand => "Create Admin Command",
        _ => "Create",
    };

    /// <summary>
    /// A new dictionary is built on every call, so no two menu items share one payload instance.
    /// </summary>
    internal static Dictionary<string, object> NodeIdPayload(string nodeId) => new()
    {
        ["nodeId"] = nodeId
    };

    /// <summary>
    /// Uses the "R" round-trip format with the invariant culture, so the coordinates always use '.'
    /// as the decimal point and ':' stays free as the separator. For example, system 7 at x 1.5, y
    /// -2 gives "7:1.5:-2".
    /// </summary>
    internal static string BuildDropLoc(long systemId, double x, double y)
        => systemId.ToString(CultureInfo.InvariantCulture)
           + ":" + x.ToString("R", CultureInfo.InvariantCulture)
           + ":" + y.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps a selection only while its entity still exists in the snapshot. If a selected fleet
    /// has since been removed, the fleet lookup fails and the selection resolves to null.
    /// </summary>
    internal static NavalOrganizationSelection? ResolveSelection(
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection? requestedSelection)
    {
        // With no requested selection there is nothing to validate, so null passes straight
        // through.
        if (requestedSelection == null)
        {
            return null;
        }

        // Each arm checks only the dictionary for its own node type. Any node type without an arm,
        // or an id missing from its dictionary, falls to the null default.
        return requestedSelection.Value.NodeType switch
        {
            NavalOrganizationNodeType.AdminCommand when snapshot.Admins.ContainsKey(requestedSelection.Value.EntityId.Id) => requestedSelection,
            NavalOrganizationNodeType.Fleet when snapshot.Fleets.ContainsKey(requestedSelection.Value.EntityId.Id) => requestedSelection,
            NavalOrganizationNodeType.SubFleet when snapshot.SubFleets.ContainsKey(requestedSelection.Value.EntityId.Id) => requestedSelection,
            NavalOrganizationNodeType.Ship when snapshot.Ships.ContainsKey(requestedSelection.Value.EntityId.Id) => requestedSelection,
            NavalOrganizationNodeType.Squadron when snapshot.Squadrons.ContainsKey(requestedSelection.Value.EntityId.Id) => requestedSelection,
            NavalOrganizationNodeType.ShippingLine when snapshot.ShippingLines.ContainsKey(requestedSelection.Value.EntityId.Id) => requestedSelection,
            _ => null
        };
    }

    /// <summary>
    /// Finds the drop location of the fleet that holds a node. shipFleet maps ship id to fleet id,
    /// as BuildShipToFleetMap produces, so ships and squadrons reach their fleet without walking
    /// the hierarchy again.
    /// </summary>
    internal static string? ResolveNodeDropLoc(
        NavalOrganizationSnapshot snapshot,
        Dictionary<long, long> shipFleet,
        string nodeId)
    {
        // The prefixes are tried in order. Each prefix includes its trailing colon, so
        // "naval:Fleet:" never matches a "naval:SubFleet:" id. A fleet id that parses but is not
        // in the snapshot falls through the later checks and ends as null.
        if (TryParseNavalEntityId(nodeId, "naval:Fleet:", out var fleetId)
            && snapshot.Fleets.TryGetValue(fleetId, out var fleet))
        {
            return BuildDropLoc(fleet.SystemEntityId, fleet.X, fleet.Y);
        }

        if (TryParseNavalEntityId(nodeId, "naval:SubFleet:", out var subFleetId)
            && snapshot.SubFleets.TryGetValue(subFleetId, out var subFleet))
        {
            // A sub-fleet is placed at its anchor fleet when that is nonzero, otherwise at its
            // parent fleet. For example, anchor 0 and parent 12 use fleet 12's location, or null
            // if fleet 12 is gone.
            var anchorFleetId = subFleet.AnchorFleetEntityId != 0L ? subFleet.AnchorFleetEntityId : subFleet.ParentFleetEntityId;
            return ResolveFleetDropLoc(snapshot, anchorFleetId);
        }

        // Ships are looked up through shipFleet rather than the snapshot, so a ship that belongs
        // to no fleet or sub-fleet has no drop location.
        if (TryParseNavalEntityId(nodeId, "naval:Ship:", out var shipId))
        {
            if (!shipFleet.TryGetValue(shipId, out var parentFleetId))
            {
                return null;
            }

            return ResolveFleetDropLoc(snapshot, parentFleetId);
        }

        // A squadron has no position of its own here. It borrows the fleet of the ship that
        // carries it, through the same ship-to-fleet map.
        if (TryParseNavalEntityId(nodeId, "naval:Squadron:", out var squadronId)
            && snapshot.Squadrons.TryGetValue(squadronId, out var squadron))
        {
            if (!shipFleet.TryGetValue(squadron.ParentShipEntityId, out var parentFleetId))
            {
                return null;
            }

            return ResolveFleetDropLoc(snapshot, parentFleetId);
        }

        // Admin commands, shipping lines and unparsable ids have no drop location.
        return null;
    }

    /// <summary>
    /// Fleet id 0 means "no fleet" and returns null without a lookup, just like an id that is
    /// missing from the snapshot.
    /// </summary>
    internal static string? ResolveFleetDropLoc(
        NavalOrganizationSnapshot snapshot,
        long fleetId)
    {
        if (fleetId == 0L || !snapshot.Fleets.TryGetValue(fleetId, out var fleet))
        {
            return null;
        }

        return BuildDropLoc(fleet.SystemEntityId, fleet.X, fleet.Y);
    }

    /// <summary>
    /// Maps each ship id to the fleet it physically sits with. Direct fleet ships are written
    /// first, then sub-fleet ships under their anchor-or-parent fleet. Because the second pass
    /// overwrites, a ship listed in both places ends up with the sub-fleet's fleet.
    /// </summary>
    internal static Dictionary<long, long> BuildShipToFleetMap(
        NavalOrganizationSnapshot snapshot)
    {
        var result = new Dictionary<long, long>();
        foreach (var (fleetId, shipIds) in snapshot.DirectShipIdsByFleet)
        {
            foreach (var shipId in shipIds)
            {
                result[shipId.Id] = fleetId;
            }
        }

        foreach (var (subFleetId, shipIds) in snapshot.ShipIdsBySubFleet)
        {
            // A sub-fleet id that has a ship list but no SubFleets entry is skipped, so its ships
            // stay unmapped unless they were also direct fleet ships.
            if (!snapshot.SubFleets.TryGetValue(subFleetId, out var subFleet))
            {
                continue;
            }

            var anchorFleetId = subFleet.AnchorFleetEntityId != 0L
                ? subFleet.AnchorFleetEntityId
                : subFleet.ParentFleetEntityId;
            foreach (var shipId in shipIds)
            {
                result[shipId.Id] = anchorFleetId;
            }
        }

        return result;
    }

    /// <summary>
    /// On a mismatched prefix, id stays 0. A negative value such as "naval:Ship:-3" parses to -3
    /// but still returns false, so callers must rely on the return value, not on id.
    /// "naval:Ship:15" with prefix "naval:Ship:" gives 15 and true. The prefix match is ordinal, so
    /// it is case-sensitive.
    /// </summary>
    internal static bool TryParseNavalEntityId(
        string nodeId,
        string prefix,
        out long id)
    {
        id = 0L;
        if (!nodeId.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        return long.TryParse(
                   nodeId[prefix.Length..],
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out id)
               && id > 0L;
    }

    /// <summary>
    /// A null, empty or whitespace-only value yields the fallback; otherwise the value is trimmed,
    /// so "  Alpha " becomes "Alpha".
    /// </summary>
    internal static string BuildNameOrFallback(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Ships sort largest class TotalSize first, so unclassified ships with size 0 go last. Ties
    /// then sort by hull abbreviation, case-insensitively, where an empty abbreviation comes before
    /// any other. Next comes hull number, where an id missing from Ships gets int.MaxValue, and
    /// last the display name. The result is lazy, so it is computed only when enumerated.
    /// </summary>
    internal static IEnumerable<EntityId> SortShips(
        NavalOrganizationSnapshot snapshot,
        IReadOnlyCollection<EntityId> shipIds)
        => shipIds
            .OrderByDescending(id => ResolveShipClassSize(snapshot, id.Id))
            .ThenBy(id => ResolveHullAbbreviation(snapshot, id.Id), StringComparer.OrdinalIgnoreCase)
            .ThenBy(id => snapshot.Ships.TryGetValue(id.Id, out var ship) ? ship.HullNumber : int.MaxValue)
            .ThenBy(id => BuildNameOrFallback(
                snapshot.Ships.TryGetValue(id.Id, out var ship) ? ship.ShipName.ToString() : string.Empty,
                ResolveShipClassName(snapshot, id.Id)),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Passing right before left gives descending CommandPriority, so priority 5 sorts above
    /// priority 2. Equal priorities fall back to a case-insensitive name compare, with "Admin {id}"
    /// for blank names. The indexers throw if either id is missing from Admins.
    /// </summary>
    internal static int CompareAdmins(
        NavalOrganizationSnapshot snapshot,
        EntityId left,
        EntityId right)
    {
        var leftAdmin = snapshot.Admins[left.Id];
        var rightAdmin = snapshot.Admins[right.Id];
        var priorityCompare = rightAdmin.CommandPriority.CompareTo(leftAdmin.CommandPriority);
        if (priorityCompare != 0)
        {
            return priorityCompare;
        }

        return StringComparer.OrdinalIgnoreCase.Compare(
            BuildNameOrFallback(leftAdmin.Name.ToString(), $"Admin {left.Id}"),
            BuildNameOrFallback(rightAdmin.Name.ToString(), $"Admin {right.Id}"));
    }

    /// <summary>
    /// Compares by display name only, with no id tie-break. Two fleets with the same name compare
    /// equal, so the stable OrderBy keeps their source order.
    /// </summary>
    internal static int CompareFleets(
        NavalOrganizationSnapshot snapshot,
        EntityId left,
        EntityId right)
    {
        return StringComparer.OrdinalIgnoreCase.Compare(
            BuildNameOrFallback(snapshot.Fleets[left.Id].Name.ToString(), $"Fleet {left.Id}"),
            BuildNameOrFallback(snapshot.Fleets[right.Id].Name.ToString(), $"Fleet {right.Id}"));
    }

    /// <summary>
    /// Throws if the id is missing from SubFleets. A blank name becomes "Sub-Fleet {id}", which is
    /// also the text used when sorting sibling sub-fleets.
    /// </summary>
    internal static string ResolveSubFleetName(
        NavalOrganizationSnapshot snapshot,
        EntityId subFleetId)
        => BuildNameOrFallback(snapshot.SubFleets[subFleetId.Id].Name.ToString(), $"Sub-Fleet {subFleetId.Id}");

    /// <summary>
    /// Throws if the id is missing from Squadrons. A blank name becomes "Squadron {id}", which is
    /// the key used to order a carrier's squadrons.
    /// </summary>
    internal static string ResolveSquadronName(
        NavalOrganizationSnapshot snapshot,
        EntityId squadronId)
        => BuildNameOrFallback(snapshot.Squadrons[squadronId.Id].Name.ToString(), $"Squadron {squadronId.Id}");

    /// <summary>
    /// Falls back in three steps. A ship with no class ref is "Unclassified Ship". A ref to a class
    /// that is not in Classes becomes "Class {classId}", and so does a class with a blank name.
    /// </summary>
    internal static string ResolveShipClassName(
        NavalOrganizationSnapshot snapshot,
        long shipId)
    {
        if (!snapshot.ShipClassRefs.TryGetValue(shipId, out var shipClassRef))
        {
            return "Unclassified Ship";
        }

        if (!snapshot.Classes.TryGetValue(shipClassRef.ClassEntityId, out var shipClass))
        {
            return $"Class {shipClassRef.ClassEntityId}";
        }

        return BuildNameOrFallback(shipClass.ClassName.ToString(), $"Class {shipClassRef.ClassEntityId}");
    }

    /// <summary>
    /// Returns empty when there is no registry, no class ref or no class record. The hull
    /// description is looked up by HullDescriptionId cast to int, and any exception is turned into
    /// an empty string, so sorting and the jump badge never fail on bad hull data.
    /// </summary>
    internal static string ResolveHullAbbreviation(
        NavalOrganizationSnapshot snapshot,
        long shipId)
    {
        if (snapshot.Registry == null
            || !snapshot.ShipClassRefs.TryGetValue(shipId, out var shipClassRef)
            || !snapshot.Classes.TryGetValue(shipClassRef.ClassEntityId, out var shipClass))
        {
            return string.Empty;
        }

        try
        {
            var hullDescription = HullDescriptionRegistry.GetByAuroraId(snapshot.Registry, (int)shipClass.HullDescriptionId);
            return hullDescription?.HullAbbr ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unknown ships and classes count as size 0, which places them last in SortShips' descending
    /// order.
    /// </summary>
    internal static double ResolveShipClassSize(
        NavalOrganizationSnapshot snapshot,
        long shipId)
    {
        if (!snapshot.ShipClassRefs.TryGetValue(shipId, out var shipClassRef))
        {
            return 0.0;
        }

        return snapshot.Classes.TryGetValue(shipClassRef.ClassEntityId, out var shipClass)
            ? shipClass.TotalSize
            : 0.0;
    }

    /// <summary>
    /// Lazily yields the fleet's direct ships, then the ships of each root sub-fleet, depth-first.
    /// Every Count or Any on the result walks the hierarchy again.
    /// </summary>
    internal static IEnumerable<EntityId> EnumerateShipIdsForFleet(
        NavalOrganizationSnapshot snapshot,
        long fleetId)
    {
        if (snapshot.DirectShipIdsByFleet.TryGetValue(fleetId, out var directShipIds))
        {
            foreach (var shipId in directShipIds)
            {
                yield return shipId;
            }
        }

        // A fleet with no root sub-fleets ends after its direct ships. A fleet found in neither
        // map yields nothing.
        if (!snapshot.RootSubFleetIdsByFleet.TryGetValue(fleetId, out var rootSubFleetIds))
        {
            yield break;
        }

        foreach (var subFleetId in rootSubFleetIds)
        {
            foreach (var shipId in EnumerateShipIdsForSubFleet(snapshot, subFleetId.Id))
            {
                yield return shipId;
            }
        }
    }

    /// <summary>
    /// Yields the sub-fleet's own ships first, then recurses into each child sub-fleet in the order
    /// the snapshot lists them, so nested ships appear after their ancestors' ships.
    /// </summary>
    internal static IEnumerable<EntityId> EnumerateShipIdsForSubFleet(
        NavalOrganizationSnapshot snapshot,
        long subFleetId)
    {
        if (snapshot.ShipIdsBySubFleet.TryGetValue(subFleetId, out var shipIds))
        {
            foreach (var shipId in shipIds)
            {
                yield return shipId;
            }
        }

        if (!snapshot.ChildSubFleetIdsByParent.TryGetValue(subFleetId, out var childSubFleetIds))
        {
            yield break;
        }

        foreach (var childSubFleetId in childSubFleetIds)
        {
            foreach (var shipId in EnumerateShipIdsForSubFleet(snapshot, childSubFleetId.Id))
            {
                yield return shipId;
            }
        }
    }

    /// <summary>
    /// Children come in three groups, in a fixed order. First child admins sorted by CompareAdmins,
    /// then the admin's non-civilian fleets sorted by name. Shipping lines come last and are added
    /// only when showCivilians is set and the admin is a root, meaning ParentAdminEntityId is 0.
    /// </summary>
    internal static TreeNodeDefinition BuildAdminNode(
        NavalOrganizationSnapshot snapshot,
        EntityId adminId,
        NavalOrganizationSelection? selection,
        HashSet<string> expandedNodeIds,
        bool showCivilians = true)
    {
        var admin = snapshot.Admins[adminId.Id];
        var nodeId = BuildNodeId(NavalOrganizationNodeType.AdminCommand, adminId.Id);
        var childNodes = new List<TreeNodeDefinition>();

        if (snapshot.ChildAdminIdsByParent.TryGetValue(adminId.Id, out var childAdminIds))
        {
            // The comparer closes over the snapshot, because CompareAdmins needs priorities and
            // names that EntityId alone does not carry.
            foreach (var childAdminId in childAdminIds
                .OrderBy(id => id, Comparer<EntityId>.Create((left, right) => CompareAdmins(snapshot, left, right))))
            {
                childNodes.Add(BuildAdminNode(snapshot, childAdminId, selection, expandedNodeIds));
            }
        }

        if (snapshot.FleetIdsByAdmin.TryGetValue(adminId.Id, out var fleetIds))
        {
            foreach (var fleetId in fleetIds.OrderBy(id => id, Comparer<EntityId>.Create((left, right) => CompareFleets(snapshot, left, right))))
            {
                // Civilian fleets are left out of the admin's children. Fleets listed under a
                // shipping line are built separately by BuildShippingLineNode.
                if (IsCivilianFleet(snapshot, fleetId))
                {
                    continue;
                }

                childNodes.Add(BuildFleetNode(snapshot, fleetId, selection, expandedNodeIds));
            }
        }

        if (showCivilians && admin.ParentAdminEntityId == 0L && snapshot.RaceShippingLineIds.Count > 0)
        {
            // Lines are ordered by company name, case-insensitively. The ShippingLines indexer
            // throws if a RaceShippingLineIds entry has no matching line.
            foreach (var lineId in snapshot.RaceShippingLineIds.OrderBy(id => snapshot.ShippingLines[id.Id].CompanyName.ToString(), StringComparer.OrdinalIgnoreCase))
            {
                childNodes.Add(BuildShippingLineNode(snapshot, lineId, selection, expandedNodeIds));
            }
        }

        // Counts only this admin's own non-civilian fleets, not those of child admins, so the "N
        // fleets" text matches the fleet nodes at this level.
        var fleetCount = snapshot.FleetIdsByAdmin.TryGetValue(adminId.Id, out var directFleetIds)
            ? directFleetIds.Count(f => !IsCivilianFleet(snapshot, f))
            : 0;

        // "No home colony" is used both as the fallback and as the sentinel checked when building
        // homeSuffix below, so the two literals must stay identical.
        var homeColony = snapshot.MetadataNames.TryGetValue(admin.HomeColonyEntityId, out var homeColonyName)
            ? homeColonyName
            : "No home colony";

        var adminName = BuildNameOrFallback(admin.Name.ToString(), $"Admin {adminId.Id}");

        var adminTypeAbbrev = BuildAdminTypeAbbrev(admin.AdminTypeId);
        // A rank abbreviation is shown only when a leader is assigned and a registry is present.
        // For example, type 1 named "Home Guard" with no leader and home colony "Alpha" reads "NAV
        // Home Guard - Alpha".
        var leaderId = ResolveAssignedLeaderId(snapshot, adminId.Id);
        var rankAbbr = leaderId != Torlavan.Api.EntityId.Invalid && snapshot.Registry != null
            ? Torlavan4X.Core.Features.Naming.NamingService.GetRankAbbreviation(snapshot.World, snapshot.Registry, leaderId)
            : string.Empty;
        var rankDashed = string.IsNullOrEmpty(rankAbbr) ? "" : " (" + rankAbbr + ")";
        var homeSuffix = homeColony != "No home colony" ? " - " + homeColony : "";

        // The node is expanded when the admin has its ExpandedInTree flag set or the client has
        // expanded it. Root admins cannot be dragged, but every admin accepts drops. The toggle
        // command carries the raw entity id rather than the node id.
        return new TreeNodeDefinition
        {
            Id = nodeId,
            Text = $"{adminTypeAbbrev} {adminName}{rankDashed}{homeSuffix}",
            Icon = "⌘",
            Style = "tree-node--admin",
            MetaText = $"{fleetCount} fleets",
            Title = "Home colony: " + homeColony,
            IsExpanded = admin.ExpandedInTree || expandedNodeIds.Contains(nodeId),
            IsSelected = selection?.NodeId == nodeId,
            IsDraggable = admin.ParentAdminEntityId != 0L,
            IsDropTarget = true,
            Command = "core.system_view.select_naval_node",
            CommandPayload = BuildNodePayload(NavalOrganizationNodeType.AdminCommand, adminId.Id),
            ToggleCommand = "core.system_view.toggle_naval_admin_expansion",
            ToggleCommandPayload = new { entityId = adminId.Id },
            Children = childNodes
        };
    }

    /// <summary>
    /// Ids 0 to 6 map to fixed three-letter codes; any other id renders as "T" plus the number, so
    /// 9 becomes "T9".
    /// </summary>
    internal static string BuildAdminTypeAbbrev(int adminTypeId) => adminTypeId switch
    {
        0 => "GEN",
        1 => "NAV",
        2 => "SRV",
        3 => "PTL",
        4 => "LOG",
        5 => "TRN",
        6 => "IND",
        _ => $"T{adminTypeId}",
    };

    /// <summary>
    /// Both items carry this node's id, so the client collapses or expands only the subtree under
    /// it. The list starts with a separator, so it is meant to be appended after other items.
    /// </summary>
    internal static List<MenuItemDefinition> BuildExpansionToggleItems(string nodeId) => new()
    {
        MenuItemDefinition.Separator(),
        new MenuItemDefinition
        {
            Text = "Collapse All",
            Command = "client.tree.collapseAll",
            CommandPayload = NodeIdPayload(nodeId)
        },
        new MenuItemDefinition
        {
            Text = "Expand All",
            Command = "client.tree.expandAll",
            CommandPayload = NodeIdPayload(nodeId)
        }
    };

    /// <summary>
    /// Builds a fleet node whose children are its root sub-fleets, ordered by name, followed by its
    /// direct ships in SortShips order. Both the badges and the ship count read the fleet's whole
    /// subtree.
    /// </summary>
    internal static TreeNodeDefinition BuildFleetNode(
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId,
        NavalOrganizationSelection? selection,
        HashSet<string> expandedNodeIds)
    {
        var fleet = snapshot.Fleets[fleetId.Id];
        var nodeId = BuildNodeId(NavalOrganizationNodeType.Fleet, fleetId.Id);
        var childNodes = new List<TreeNodeDefinition>();

        if (snapshot.RootSubFleetIdsByFleet.TryGetValue(fleetId.Id, out var subFleetIds))
        {
            foreach (var subFleetId in subFleetIds.OrderBy(id => ResolveSubFleetName(snapshot, id), StringComparer.OrdinalIgnoreCase))
            {
                childNodes.Add(BuildSubFleetNode(snapshot, subFleetId, selection, expandedNodeIds));
            }
        }

        if (snapshot.DirectShipIdsByFleet.TryGetValue(fleetId.Id, out var shipIds))
        {
            foreach (var shipId in SortShips(snapshot, shipIds))
            {
                // Ships that belong to a squadron are skipped here. They appear instead under the
                // squadron node that BuildShipNode places beneath their carrier.
                if (snapshot.SquadronShipIds.Contains(shipId.Id))
                {
                    continue;
                }

                childNodes.Add(BuildShipNode(snapshot, shipId, selection, expandedNodeIds));
            }
        }

        // Badges always come in the order O, M, JC. A fleet with an overdue ship and jump
        // capability holding 5 ships shows "[O] [JC] | 5 ships".
        var badges = new List<string>();
        if (ResolveFleetHasOverdueShips(snapshot, fleetId.Id))
        {
            badges.Add("[O]");
        }

        if (ResolveFleetHasDamagedShips(snapshot, fleetId.Id))
        {
            badges.Add("[M]");
        }

        if (ResolveFleetHasJumpCapability(snapshot, fleetId.Id))
        {
            badges.Add("[JC]");
        }

        // The total comes from EnumerateShipIdsForFleet. It includes ships in nested sub-fleets
        // and squadron members, so it can be larger than the number of visible ship children.
        var totalShips = CountShipsInFleet(snapshot, fleetId.Id);
        var metaPrefix = badges.Count == 0 ? string.Empty : string.Join(' ', badges) + " | ";
        // The "Active" item is checked when any ship has active sensors on. A ship with no sensor
        // settings counts as on, while a fleet with no ships shows unchecked.
        var hasActiveSensors = EnumerateShipIdsForFleet(snapshot, fleetId.Id)
            .Any(s => ShipActiveSensorsIsOn(snapshot, s.Id));
        var contextItems = new List<MenuItemDefinition>
        {
            new()
            {
                Text = "Create Sub-Fleet",
                Command = "core.system_view.open_naval_create_modal",
                CommandPayload = new Dictionary<string, object>
                {
                    ["createType"] = "SubFleet",
                    ["nodeId"] = nodeId
                }
            },
            new()
            {
                Text = "Set Speed",
                Command = "core.system_view.open_naval_speed_modal",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            },
            new()
            {
                Text = "Transfer Fleet",
                Command = "core.system_view.open_naval_transfer_modal",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            },
            new()
            {
                Text = "Detach",
                Command = "core.system_view.detach_naval_selection",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            },
            MenuItemDefinition.Separator(),
            new()
            {
                Text = "Rename",
                Command = "core.system_view.open_naval_rename_modal",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            },
            new()
            {
                Text = "Delete",
                Command = "core.system_view.request_naval_delete",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            },
            MenuItemDefinition.Separator(),
            new()
            {
                Text = "Active",
                Command = "core.naval_org.toggle_active_sensors",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                },
                IsChecked = hasActiveSensors
            },
            MenuItemDefinition.Separator(),
            new()
            {
                Text = "Collapse All",
                Command = "client.tree.collapseAll",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            },
            new()
            {
                Text = "Expand All",
                Command = "client.tree.expandAll",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            }
        };

        // The two landing entries are appended only when their gating helpers find a qualifying
        // ship in the fleet's subtree. Each one is preceded by its own separator.
        if (HasLandableCraft(snapshot, new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetId)))
        {
            contextItems.Add(MenuItemDefinition.Separator());
            contextItems.Add(new MenuItemDefinition
            {
                Text = "Land on Mothership",
                Command = "core.naval_org.land_all",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            });
        }

        if (HasDockableParasites(snapshot, new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetId)))
        {
            contextItems.Add(MenuItemDefinition.Separator());
            contextItems.Add(new MenuItemDefinition
            {
                Text = "Land on Carrier…",
                Command = "core.system_view.open_naval_land_target_modal",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = nodeId
                }
            });
        }

        // Unlike admin nodes, expansion here depends only on the client-expanded set, with no
        // persisted flag. The tooltip and its severity come from FleetTooltipBuilder for this
        // fleet.
        return new TreeNodeDefinition
        {
            Id = nodeId,
            Text = BuildNameOrFallback(fleet.Name.ToString(), $"Fleet {fleetId.Id}"),
            Icon = "⚑",
            Style = "tree-node--fleet",
            MetaText = $"{metaPrefix}{totalShips} ships",
            Title = $"Fleet entity #{fleetId.Id}",
            IsExpanded = expandedNodeIds.Contains(nodeId),
            IsSelected = selection?.NodeId == nodeId,
            IsDraggable = true,
            IsDropTarget = true,
            Command = "core.system_view.select_naval_node",
            CommandPayload = BuildNodePayload(NavalOrganizationNodeType.Fleet, fleetId.Id),
            Children = childNodes,
            ContextMenuItems = contextItems,
            TooltipChildren = FleetTooltipBuilder.BuildFleetTooltip(snapshot, fleetId.Id),
            TooltipSeverity = FleetTooltipBuilder.GetFleetSeverity(snapshot, fleetId.Id)
        };
    }

    /// <summary>
    /// The anonymous payload holds nodeType as the enum member name and the raw long id. It is the
    /// counterpart of NavalOrganizationSelection for the select command.
    /// </summary>
    internal static object BuildNodePayload(NavalOrganizationNodeType nodeType, long entityId) => new
    {
        nodeType = nodeType.ToString(),
        entityId
    };

    /// <summary>
    /// Builds a ship node whose children are the squadrons the ship carries, ordered by name. Each
    /// squadron lists its member ships, so the tree nests ship, then squadron, then ship.
    /// </summary>
    internal static TreeNodeDefinition BuildShipNode(
        NavalOrganizationSnapshot snapshot,
        EntityId shipId,
        NavalOrganizationSelection? selection,
        HashSet<string> expandedNodeIds)
    {
        var nodeId = BuildNodeId(NavalOrganizationNodeType.Ship, shipId.Id);
        var ship = snapshot.Ships[shipId.Id];
        var childNodes = new List<TreeNodeDefinition>();

        if (snapshot.SquadronIdsByShip.TryGetValue(shipId.Id, out var squadronIds))
        {
            foreach (var squadronId in squadronIds.OrderBy(id => ResolveSquadronName(snapshot, id), StringComparer.OrdinalIgnoreCase))
            {
                childNodes.Add(BuildSquadronNode(snapshot, squadronId, selection, expandedNodeIds));
            }
        }

        var className = ResolveShipClassName(snapshot, shipId.Id);
        var badges = new List<string>();
        if (ResolveShipHasFighterBadge(snapshot, shipId.Id))
        {
            badges.Add("(F)");
        }

        if (ResolveShipHasCarrierBadge(snapshot, shipId.Id))
        {
            badges.Add("(carrier)");
        }

        // The style gives damage priority over overdue maintenance. See ResolveShipStyle.
        var style = ResolveShipStyle(snapshot, shipId.Id);

        // The context menu stays null when no block below adds items, so a ship can have no
        // context menu at all.
        List<MenuItemDefinition>? carrierItems = null;
        if (ResolveShipHasCarrierBadge(snapshot, shipId.Id))
        {
            carrierItems = new List<MenuItemDefinition>
            {
                new()
                {
                    Text = "Create Squadron",
                    Command = "core.system_view.open_naval_create_modal",
                    CommandPayload = new Dictionary<string, object>
                    {
                        ["createType"] = "Squadron",
                        ["nodeId"] = BuildNodeId(NavalOrganizationNodeType.Ship, shipId.Id)
                    }
                }
            };
            // "Launch All" is offered only inside the carrier block, and only when one of this
            // ship's squadrons has at least one member.
            if (HasLaunchableCraft(snapshot, new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, shipId)))
            {
                carrierItems.Add(MenuItemDefinition.Separator());
                carrierItems.Add(new MenuItemDefinition
                {
                    Text = "Launch All",
                    Command = "core.naval_org.launch_all",
                    CommandPayload = new Dictionary<string, object> { ["nodeId"] = BuildNodeId(NavalOrganizationNodeType.Ship, shipId.Id) }
                });
            }
        }

        // Land option for any ship that's co-located with a mothership.
        if (HasLandableCraft(snapshot, new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, shipId)))
        {
            carrierItems ??= new List<MenuItemDefinition>();
            carrierItems.Add(MenuItemDefinition.Separator());
            carrierItems.Add(new MenuItemDefinition
            {
                Text = "Land on Mothership",
                Command = "core.naval_org.land_all",
                CommandPayload = new Dictionary<string, object> { ["nodeId"] = BuildNodeId(NavalOrganizationNodeType.Ship, shipId.Id) }
            });
        }

        // "Land on Carrier…" picker, offered only for ships without a hangar.
        if (!ResolveShipHasCarrierBadge(snapshot, shipId.Id))
        {
            // This runs only for ships without a carrier badge, so carriers are never offered
            // "Land on Carrier…". Each block starts with a separator, including whichever block
            // adds the first item.
            carrierItems ??= new List<MenuItemDefinition>();
            carrierItems.Add(MenuItemDefinition.Separator());
            carrierItems.Add(new MenuItemDefinition
            {
                Text = "Land on Carrier…",
                Command = "core.system_view.open_naval_land_target_modal",
                CommandPayload = new Dictionary<string, object>
                {
                    ["nodeId"] = BuildNodeId(NavalOrganizationNodeType.Ship, shipId.Id)
                }
            });
        }

        // The text falls back to the class name when the ship is unnamed. Fighter classes get a
        // different icon, and MetaText joins the badges with " | ", leaving it empty when there
        // are none.
        return new TreeNodeDefinition
        {
            Id = nodeId,
            Text = BuildNameOrFallback(ship.ShipName.ToString(), className),
            Icon = ResolveShipHasFighterBadge(snapshot, shipId.Id) ? "✦" : "▸",
            Style = style,
            MetaText = string.Join(" | ", badges),
            Title = className,
            IsExpanded = expandedNodeIds.Contains(nodeId),
            IsSelected = selection?.NodeId == nodeId,
            IsDraggable = true,
            IsDropTarget = true,
            Command = "core.system_view.select_naval_node",
            CommandPayload = BuildNodePayload(NavalOrganizationNodeType.Ship, shipId.Id),
            Children = childNodes,
            ContextMenuItems = carrierItems,
            TooltipChildren = FleetTooltipBuilder.BuildShipTooltip(snapshot, shipId.Id),
            TooltipSeverity = FleetTooltipBuilder.GetShipSeverity(snapshot, shipId.Id)
        };
    }

    /// <summary>
    /// Builds a shipping line node listing every fleet in FleetIdsByShippingLine, ordered by name,
    /// without the civilian filter used under admins. Shipping line nodes can be neither dragged
    /// nor used as drop targets.
    /// </summary>
    internal static TreeNodeDefinition BuildShippingLineNode(
        NavalOrganizationSnapshot snapshot,
        EntityId shippingLineId,
        NavalOrganizationSelection? selection,
        HashSet<string> expandedNodeIds)
    {
        var line = snapshot.ShippingLines[shippingLineId.Id];
        var nodeId = BuildNodeId(NavalOrganizationNodeType.ShippingLine, shippingLineId.Id);
        var lineName = BuildNameOrFallback(line.CompanyName.ToString(), $"Shipping Line {shippingLineId.Id}");
        var childNodes = new List<TreeNodeDefinition>();

        if (snapshot.FleetIdsByShippingLine.TryGetValue(shippingLineId.Id, out var fleetIds))
        {
            foreach (var fleetId in fleetIds.OrderBy(id => id, Comparer<EntityId>.Create((left, right) => CompareFleets(snapshot, left, right))))
            {
                childNodes.Add(BuildFleetNode(snapshot, fleetId, selection, expandedNodeIds));
            }
        }

        // The count equals the number of fleet children built. One fleet reads "1 fleet", three
        // read "3 fleets", and none reads "Civilian".
        var fleetCount = childNodes.Count;

        return new TreeNodeDefinition
        {
            Id = nodeId,
            Text = lineName,
            Icon = "◈",
            Style = "tree-node--shipping-line",
            MetaText = fleetCount > 0 ? $"{fleetCount} fleet{(fleetCount != 1 ? "s" : "")}" : "Civilian",
            Title = $"Shipping line entity #{shippingLineId.Id}",
            IsExpanded = expandedNodeIds.Contains(nodeId),
            IsSelected = selection?.NodeId == nodeId,
            IsDraggable = false,
            IsDropTarget = false,
            Command = "core.system_view.select_naval_node",
            CommandPayload = BuildNodePayload(NavalOrganizationNodeType.ShippingLine, shippingLineId.Id),
            Children = childNodes,
            TooltipChildren = FleetTooltipBuilder.BuildShippingLineTooltip(snapshot, shippingLineId.Id),
            TooltipSeverity = "muted"
        };
    }

    /// <summary>
    /// Builds a squadron node whose children are its member ships in SortShips order. It is always
    /// rendered expanded, whatever the client-expanded set says.
    /// </summary>
    internal static TreeNodeDefinition BuildSquadronNode(
        NavalOrganizationSnapshot snapshot,
        EntityId squadronId,
        NavalOrganizationSelection? selection,
        HashSet<string> expandedNodeIds)
    {
        var squadron = snapshot.Squadrons[squadronId.Id];
        var nodeId = BuildNodeId(NavalOrganizationNodeType.Squadron, squadronId.Id);
        var childNodes = new List<TreeNodeDefinition>();
        if (snapshot.ShipIdsBySquadron.TryGetValue(squadronId.Id, out var shipIds))
        {
            foreach (var shipId in SortShips(snapshot, shipIds))
            {
                childNodes.Add(BuildShipNode(snapshot, shipId, selection, expandedNodeIds));
            }
        }

        var contextMenu = new List<MenuItemDefinition>
        {
            new()
            {
                Text = "Detach",
                Command = "core.system_view.detach_naval_selection",
                CommandPayload = NodeIdPayload(nodeId)
            },
            MenuItemDefinition.Separator(),
            new()
            {
                Text = "Rename",
                Command = "core.system_view.open_naval_rename_modal",
                CommandPayload = NodeIdPayload(nodeId)
            },
            new()
            {
                Text = "Delete",
                Command = "core.system_view.request_naval_delete",
                CommandPayload = NodeIdPayload(nodeId)
            }
        };

        // The squadron menu is Detach, Rename and Delete, followed by the shared Collapse All and
        // Expand All items for this subtree.
        contextMenu.AddRange(BuildExpansionToggleItems(nodeId));

        // shipIds is null when the squadron has no member list, so the count becomes 0 and
        // MetaText is left empty.
        var shipCount = shipIds?.Count ?? 0;
        return new TreeNodeDefinition
        {
            Id = nodeId,
            Text = BuildNameOrFallback(squadron.Name.ToString(), $"Squadron {squadronId.Id}"),
            Icon = "△",
            Style = "tree-node--sub-unit",
            MetaText = shipCount > 0 ? $"{shipCount} members" : string.Empty,
            Title = $"Squadron entity #{squadronId.Id}",
            IsExpanded = true,
            IsSelected = selection?.NodeId == nodeId,
            IsDraggable = true,
            IsDropTarget = true,
            Command = "core.system_view.select_naval_node",
            CommandPayload = BuildNodePayload(NavalOrganizationNodeType.Squadron, squadronId.Id),
            Children = childNodes,
            ContextMenuItems = contextMenu,
            TooltipChildren = FleetTooltipBuilder.BuildSquadronTooltip(snapshot, squadronId.Id),
            TooltipSeverity = FleetTooltipBuilder.GetSquadronSeverity(snapshot, squadronId.Id)
        };
    }

    /// <summary>
    /// Builds a sub-fleet node recursively: first child sub-fleets by name, then its own ships in
    /// SortShips order.
    /// </summary>
    internal static TreeNodeDefinition BuildSubFleetNode(
        NavalOrganizationSnapshot snapshot,
        EntityId subFleetId,
        NavalOrganizationSelection? selection,
        HashSet<string> expandedNodeIds)
    {
        var subFleet = snapshot.SubFleets[subFleetId.Id];
        var nodeId = BuildNodeId(NavalOrganizationNodeType.SubFleet, subFleetId.Id);
        var childNodes = new List<TreeNodeDefinition>();

        if (snapshot.ChildSubFleetIdsByParent.TryGetValue(subFleetId.Id, out var childSubFleetIds))
        {
            foreach (var childSubFleetId in childSubFleetIds
                         .OrderBy(id => ResolveSubFleetName(snapshot, id), StringComparer.OrdinalIgnoreCase))
            {
                childNodes.Add(BuildSubFleetNode(snapshot, childSubFleetId, selection, expandedNodeIds));
            }
        }

        if (snapshot.ShipIdsBySubFleet.TryGetValue(subFleetId.Id, out var shipIds))
        {
            foreach (var shipId in SortShips(snapshot, shipIds))
            {
                // Squadron members are skipped here for the same reason as in fleet nodes: they
                // are shown under their carrier's squadron.
                if (snapshot.SquadronShipIds.Contains(shipId.Id))
                {
                    continue;
                }

                childNodes.Add(BuildShipNode(snapshot, shipId, selection, expandedNodeIds));
            }
        }

        // Counts the whole subtree, nested sub-fleets and squadron members included, so the figure
        // can exceed the number of visible ship rows.
        var totalShips = CountShipsInSubFleet(snapshot, subFleetId.Id);
        var contextMenu = new List<MenuItemDefinition>
        {
            new()
            {
                Text = "Create Sub-Fleet",
                Command = "core.system_view.open_naval_create_modal",
                CommandPayload = new Dictionary<string, object>
                {
                    ["createType"] = "SubFleet",
                    ["nodeId"] = nodeId
                }
            },
            new()
            {
                Text = "Detach",
                Command = "core.system_view.detach_naval_selection",
                CommandPayload = NodeIdPayload(nodeId)
            },
            MenuItemDefinition.Separator(),
            new()
            {
                Text = "Rename",
                Command = "core.system_view.open_naval_rename_modal",
                CommandPayload = NodeIdPayload(nodeId)
            },
            new()
            {
                Text = "Delete",
                Command = "core.system_view.request_naval_delete",
                CommandPayload = NodeIdPayload(nodeId)
            }
        };

        contextMenu.AddRange(BuildExpansionToggleItems(nodeId));

        return new TreeNodeDefinition
        {
            Id = nodeId,
            Text = BuildNameOrFallback(subFleet.Name.ToString(), $"Sub-Fleet {subFleetId.Id}"),
            Icon = "↳",
            Style = "tree-node--sub-unit",
            MetaText = $"{totalShips} ships",
            Title = $"Sub-fleet entity #{subFleetId.Id}",
            IsExpanded = expandedNodeIds.Contains(nodeId),
            IsSelected = selection?.NodeId == nodeId,
            IsDraggable = true,
            IsDropTarget = true,
            Command = "core.system_view.select_naval_node",
            CommandPayload = BuildNodePayload(NavalOrganizationNodeType.SubFleet, subFleetId.Id),
            Children = childNodes,
            ContextMenuItems = contextMenu,
            TooltipChildren = FleetTooltipBuilder.BuildSubFleetTooltip(snapshot, subFleetId.Id),
            TooltipSeverity = FleetTooltipBuilder.GetSubFleetSeverity(snapshot, subFleetId.Id)
        };
    }

    /// <summary>
    /// Walks the fleet's subtree fully on every call. No count is cached.
    /// </summary>
    internal static int CountShipsInFleet(
        NavalOrganizationSnapshot snapshot,
        long fleetId)
        => EnumerateShipIdsForFleet(snapshot, fleetId).Count();

    /// <summary>
    /// Walks the sub-fleet and all its nested sub-fleets on every call.
    /// </summary>
    internal static int CountShipsInSubFleet(
        NavalOrganizationSnapshot snapshot,
        long subFleetId)
        => EnumerateShipIdsForSubFleet(snapshot, subFleetId).Count();

    /// <summary>
    /// True when any of the selected ships has no hangar of its own
    /// (its class's HangarCapacity is zero or its stats are unknown),
    /// so it could land on a carrier. Used to gate the
    /// "Land on Carrier…" context-menu entry.
    /// </summary>
    internal static bool HasDockableParasites(NavalOrganizationSnapshot snapshot, NavalOrganizationSelection selection)
    {
        // A ship selection is wrapped as a one-item array without checking Ships. Admin, squadron
        // and shipping line selections yield no ships, so the result is false.
        var ships = selection.NodeType switch
        {
            NavalOrganizationNodeType.Ship => new[] { selection.EntityId },
            NavalOrganizationNodeType.Fleet => EnumerateShipIdsForFleet(snapshot, selection.EntityId.Id),
            NavalOrganizationNodeType.SubFleet => EnumerateShipIdsForSubFleet(snapshot, selection.EntityId.Id),
            _ => Enumerable.Empty<EntityId>()
        };

        foreach (var ship in ships)
        {
            // A ship whose stats cannot be resolved counts as hangarless, and the scan stops at
            // the first such ship.
            var stats = NavalOrganizationQueries.ResolveShipStats(snapshot, ship.Id);
            if (!stats.HasValue || stats.Value.HangarCapacity <= 0.0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the selection has at least one ship that is
    /// co-located with its declared mothership. Drives the
    /// "Land on Mothership" context-menu entry.
    /// </summary>
    internal static bool HasLandableCraft(NavalOrganizationSnapshot snapshot, NavalOrganizationSelection selection)
    {
        var ships = selection.NodeType switch
        {
            NavalOrganizationNodeType.Ship => new[] { selection.EntityId },
            NavalOrganizationNodeType.Fleet => EnumerateShipIdsForFleet(snapshot, selection.EntityId.Id),
            NavalOrganizationNodeType.SubFleet => EnumerateShipIdsForSubFleet(snapshot, selection.EntityId.Id),
            _ => Enumerable.Empty<EntityId>()
        };
        // The ship-to-fleet map is rebuilt from the whole snapshot on each call, because
        // IsCoLocatedMothership takes it as an argument.
        var shipToFleet = BuildShipToFleetMap(snapshot);
        foreach (var ship in ships)
        {
            // A mothership ref of 0 is treated the same as no ref, and that ship is skipped.
            if (!snapshot.ShipMothershipRefs.TryGetValue(ship.Id, out var mothershipId) || mothershipId == 0L)
            {
                continue;
            }
            if (NavalOrganizationQueries.IsCoLocatedMothership(snapshot, shipToFleet, ship.Id, mothershipId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when a squadron with at least one member belongs to the
    /// selected ship, or to any ship in the selected fleet or sub-fleet.
    /// Drives the "Launch All" context-menu entry.
    /// </summary>
    internal static bool HasLaunchableCraft(NavalOrganizationSnapshot snapshot, NavalOrganizationSelection selection)
    {
        // Ship IDs of the selected fleet or sub-fleet; a ship selection
        // is matched directly below.
        HashSet<long>? parentShipIds = null;
        // A ship selection leaves parentShipIds null. In that case the squadron scan compares each
        // squadron's parent ship to the selected id directly.
        if (selection.NodeType == NavalOrganizationNodeType.Fleet)
        {
            parentShipIds = EnumerateShipIdsForFleet(snapshot, selection.EntityId.Id)
                .Select(s => s.Id).ToHashSet();
        }
        else if (selection.NodeType == NavalOrganizationNodeType.SubFleet)
        {
            parentShipIds = EnumerateShipIdsForSubFleet(snapshot, selection.EntityId.Id)
                .Select(s => s.Id).ToHashSet();
        }

        // Scans every squadron in the snapshot. A squadron counts only when it is in scope and has
        // a non-empty member list.
        foreach (var (squadronId, squadron) in snapshot.Squadrons)
        {
            var inScope = selection.NodeType switch
            {
                NavalOrganizationNodeType.Fleet or NavalOrganizationNodeType.SubFleet
                    => parentShipIds != null && parentShipIds.Contains(squadron.ParentShipEntityId),
                NavalOrganizationNodeType.Ship
                    => squadron.ParentShipEntityId == selection.EntityId.Id,
                _ => false
            };
            if (inScope && snapshot.ShipIdsBySquadron.TryGetValue(squadronId, out var members) && members.Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Civilian status is just membership in CivilianFleetIds. Admin nodes use it to hide such
    /// fleets.
    /// </summary>
    internal static bool IsCivilianFleet(
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId)
    {
        return snapshot.CivilianFleetIds.Contains(fleetId.Id);
    }

    /// <summary>
    /// Returns EntityId.Invalid when the entity has no leader target entry. Otherwise it returns
    /// the current leader passed through NavalOrganizationService.NormalizeEntityId. Callers
    /// compare the result against Invalid before using it.
    /// </summary>
    internal static EntityId ResolveAssignedLeaderId(
        NavalOrganizationSnapshot snapshot,
        long entityId)
    {
        if (!snapshot.LeaderTargets.TryGetValue(entityId, out var target))
        {
            return EntityId.Invalid;
        }

        return NavalOrganizationService.NormalizeEntityId(target.CurrentLeader);
    }

    /// <summary>
    /// Nothing assigns a leader to a fleet itself; the fleet commander is the most senior (lowest
    /// RankLevel) commander among the fleet's ships.
    /// </summary>
    internal static EntityId ResolveFleetCommanderId(
        NavalOrganizationSnapshot snapshot,
        long fleetId)
    {
        // Ships without a leader are dropped. A leader without a LeaderComponent, or any leader
        // when World is null, sorts last with int.MaxValue. For example, ships led at ranks 3 and
        // 1 give the rank 1 leader. Ties keep the ship enumeration order, and when no ship has a
        // leader the result is Invalid.
        return EnumerateShipIdsForFleet(snapshot, fleetId)
            .Select(shipId => ResolveAssignedLeaderId(snapshot, shipId.Id))
            .Where(leaderId => leaderId != EntityId.Invalid)
            .OrderBy(leaderId => snapshot.World?.GetEntity(leaderId) is { } leader && leader.Has<LeaderComponent>()
                ? leader.Get<LeaderComponent>().RankLevel
                : int.MaxValue)
            .FirstOrDefault(EntityId.Invalid);
    }

    /// <summary>
    /// A ship counts as damaged only when it has a maintenance record with DamageCost above 0.
    /// Ships without a record are ignored.
    /// </summary>
    internal static bool ResolveFleetHasDamagedShips(
        NavalOrganizationSnapshot snapshot,
        long fleetId)
    {
        return EnumerateShipIdsForFleet(snapshot, fleetId)
            .Any(shipId => snapshot.ShipMaintenance.TryGetValue(shipId.Id, out var maintenance)
                           && maintenance.DamageCost > 0.0);
    }

    internal static bool ResolveFleetHasJumpCapability(
        NavalOrganizationSnapshot snapshot,
        long fleetId)
    {
        // Without a registry the whole check returns false, even for ships whose class name
        // contains "Jump", because the class-name test is never reached.
        if (snapshot.Registry == null)
        {
            return false;
        }

        // Both checks are case-insensitive substring tests. Any "j" in the hull abbreviation, or
        // "jump" anywhere in the class name, marks the fleet as jump-capable.
        return EnumerateShipIdsForFleet(snapshot, fleetId)
            .Any(shipId => ResolveHullAbbreviation(snapshot, shipId.Id)
                               .Contains("J", StringComparison.OrdinalIgnoreCase)
                           || ResolveShipClassName(snapshot, shipId.Id)
                               .Contains("Jump", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ships without a maintenance record are never counted as overdue.
    /// </summary>
    internal static bool ResolveFleetHasOverdueShips(
        NavalOrganizationSnapshot snapshot,
        long fleetId)
    {
        return EnumerateShipIdsForFleet(snapshot, fleetId)
            .Any(shipId => snapshot.ShipMaintenance.TryGetValue(shipId.Id, out var maintenance)
                           && maintenance.State == ShipMaintenanceState.Overdue);
    }

    /// <summary>
    /// A ship is a carrier when its class stats give HangarCapacity above 0. Ships with no class
    /// ref or no stats are not carriers. HasDockableParasites reads stats through ResolveShipStats
    /// instead.
    /// </summary>
    internal static bool ResolveShipHasCarrierBadge(
        NavalOrganizationSnapshot snapshot,
        long shipId)
    {
        return snapshot.ShipClassRefs.TryGetValue(shipId, out var shipClassRef)
               && snapshot.ClassStats.TryGetValue(shipClassRef.ClassEntityId, out var stats)
               && stats.HangarCapacity > 0.0;
    }

    /// <summary>
    /// Relies only on the class's FighterClass flag. Unclassified ships are never fighters.
    /// </summary>
    internal static bool ResolveShipHasFighterBadge(
        NavalOrganizationSnapshot snapshot,
        long shipId)
    {
        return snapshot.ShipClassRefs.TryGetValue(shipId, out var shipClassRef)
               && snapshot.Classes.TryGetValue(shipClassRef.ClassEntityId, out var shipClass)
               && shipClass.FighterClass;
    }

    /// <summary>
    /// Damage is checked first, so a ship that is both damaged and overdue gets the damaged style.
    /// Ships without a maintenance record get the plain ship style.
    /// </summary>
    internal static string ResolveShipStyle(
        NavalOrganizationSnapshot snapshot,
        long shipId)
    {
        if (snapshot.ShipMaintenance.TryGetValue(shipId, out var maintenance))
        {
            if (maintenance.DamageCost > 0.0)
            {
                return "tree-node--damaged";
            }

            if (maintenance.State == ShipMaintenanceState.Overdue)
            {
                return "tree-node--armored-hit";
            }
        }

        return "tree-node--ship";
    }

    internal static bool ShipActiveSensorsIsOn(NavalOrganizationSnapshot snapshot, long shipId)
    {
        // Defaults to true: a ship with no sensor settings entry is treated as having active
        // sensors on.
        return !snapshot.ShipSensorSettings.TryGetValue(shipId, out var settings) || settings.ActiveSensorsOn;
    }

    internal static bool ShipShieldsIsRaised(NavalOrganizationSnapshot snapshot, long shipId)
    {
        // Defaults to false: a ship with no shield record is treated as having shields lowered.
        return snapshot.ShipShields.TryGetValue(shipId, out var shields) && shields.ShieldsRaised;
    }

    /// <summary>
    /// A fleet has shields when any ship in its subtree has MaxStrength above 0, and a ship
    /// selection checks only its own record. Every other node type, sub-fleets included, returns
    /// false.
    /// </summary>
    internal static bool SelectionHasShields(NavalOrganizationSnapshot snapshot, NavalOrganizationSelection selection)
    {
        switch (selection.NodeType)
        {
            case NavalOrganizationNodeType.Fleet:
                foreach (var shipId in EnumerateShipIdsForFleet(snapshot, selection.EntityId.Id))
                {
                    if (snapshot.ShipShields.TryGetValue(shipId.Id, out var shields) && shields.MaxStrength > 0.0)
                    {
                        return true;
                    }
                }
                return false;
            case NavalOrganizationNodeType.Ship:
                return snapshot.ShipShields.TryGetValue(selection.EntityId.Id, out var single)
                    && single.MaxStrength > 0.0;
        }
        return false;
    }
}
