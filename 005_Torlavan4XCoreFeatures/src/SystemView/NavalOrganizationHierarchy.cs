/*
 * Edits a race's naval organization tree of admin commands, fleets, sub-fleets, squadrons and
 * ships, all held as components on world entities that point at each other by long ids. Entry
 * points such as CreateNode, DeleteNode, ReorganizeNode, DetachSelection and LaunchAll check the
 * selection, usually build a NavalOrganizationSnapshot for the race, and hand off by node type to
 * helpers further down. Those helpers read relationships from that snapshot, which is not rebuilt
 * during an operation, while they write parent ids, create or destroy entities and then recount
 * fleet ships from the world. Each operation returns a NavalOrganizationMutationResult with a
 * success flag, a message and the node to select next.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Keeps no state of its own: every member works only on the IWorld, snapshot and session objects
/// passed in, so the world is the only thing shared between calls.
/// </summary>
internal static class NavalOrganizationHierarchy
{
    /// <summary>
    /// Thin pass-through to the shared resolver, so this class and other features agree on which
    /// race a connection controls.
    /// </summary>
    internal static EntityId ResolveActiveRace(IWorld world, string connectionId) =>
        Features.Shared.ActiveRaceResolver.GetActiveRaceId(world, connectionId);

    /// <summary>
    /// Returns the resolver's option list as is; nothing is filtered or reordered here.
    /// </summary>
    internal static List<Torlavan.Api.UI.Serialization.SelectOptionDefinition> GetSelectableRaceOptions(IWorld world, string connectionId) =>
        Features.Shared.ActiveRaceResolver.ActiveRaceOptions(world, connectionId);

    /// <summary>
    /// Moves the session's selected race to follow the connection's active race, but only when the
    /// active race itself changes. A race picked by hand survives until then. Trace: LastSynced A,
    /// Selected C, active still A returns false and keeps C; active becomes B, so LastSynced and
    /// Selected become B and the result is true. The true result tells the caller its view now
    /// shows a different race.
    /// </summary>
    internal static bool ReconcileActiveRace(IWorld world, string connectionId, NavalOrganizationSessionState session)
    {
        var actualRaceId = Features.Shared.ActiveRaceResolver.GetActiveRaceId(world, connectionId);
        // With no resolvable active race the session is left untouched and nothing is reported.
        if (actualRaceId == EntityId.Invalid)
            return false;

        // Active race unchanged since the last sync: only an empty selection is filled in, and
        // that quiet fill is not reported as a change.
        if (session.LastSyncedActiveRaceId == actualRaceId)
        {
            if (session.SelectedRaceId == EntityId.Invalid)
                session.SelectedRaceId = actualRaceId;
            return false;
        }

        // Recorded before the comparison below, so the next call treats this race as synced even
        // when no switch happens now.
        session.LastSyncedActiveRaceId = actualRaceId;
        // The user had already selected the newly active race, so the selection stays put and
        // nothing is reported.
        if (session.SelectedRaceId == actualRaceId)
            return false;

        session.SelectedRaceId = actualRaceId;
        return true;
    }

    /// <summary>
    /// Adds one child node under the selected node. Each case requires a parent selection of a set
    /// type, checks the parent entity still exists, picks a race-unique name (typed name or a
    /// default) and returns the new node as the selection. Failures caused by a wrong selection
    /// type hand the old selection back so it stays highlighted; failures because the parent
    /// vanished return no selection.
    /// </summary>
    internal static NavalOrganizationMutationResult CreateNode(
        IWorld world,
        EntityId raceId,
        NavalOrganizationCreateType createType,
        NavalOrganizationSelection? selection,
        string? requestedName)
    {
        // The race id is normalized before the Invalid check, so a race that does not normalize to
        // a valid id is refused before any entity is created.
        raceId = NavalOrganizationService.NormalizeEntityId(raceId);
        if (raceId == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "Select a player-controlled race first.");

        // May be null; each case below falls back to its default name when this is null, empty or
        // whitespace.
        var trimmedName = requestedName?.Trim();

        switch (createType)
        {
            case NavalOrganizationCreateType.Fleet:
            {
                // Fleets can only be created under an admin command, and the command's id becomes
                // the fleet's parent.
                if (selection == null || selection.Value.NodeType != NavalOrganizationNodeType.AdminCommand)
                    return new NavalOrganizationMutationResult(false, "Select an admin command before creating a fleet.", selection);

                var selector = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                if (selector == null || !selector.Has<NavalAdminCommand>())
                    return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

                // The home colony comes from the admin command; if that id normalizes to Invalid,
                // the race's home colony found by AdminCommandSeedingSystem is used instead.
                var homeColonyId = NavalOrganizationService.NormalizeLongId(selector.Get<NavalAdminCommand>().HomeColonyEntityId);
                if (homeColonyId == EntityId.Invalid)
                    homeColonyId = AdminCommandSeedingSystem.FindHomeColonyId(world, raceId);

                // Get returns the stored component by reference (it is also used with ref var
                // elsewhere), so this expands the parent command in the tree and the new fleet
                // shows straight away.
                selector.Get<NavalAdminCommand>().ExpandedInTree = true;

                // MakeUniqueName is scoped by race and node type, so two races may both own a "New
                // Fleet".
                var fleetName = NavalOrganizationQueries.MakeUniqueName(world, raceId, NavalOrganizationNodeType.Fleet, string.IsNullOrWhiteSpace(trimmedName) ? "New Fleet" : trimmedName!);
                // Entity creation and component setup for fleets are left to FleetFactory; only
                // the returned id is used here.
                var fleetId = FleetFactory.CreateFleet(world, fleetName, raceId, selection.Value.EntityId, homeColonyId);
                return new NavalOrganizationMutationResult(true, $"Created fleet '{fleetName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetId));
            }
            case NavalOrganizationCreateType.SubFleet:
            {
                // Sub-fleets nest, so either a fleet or another sub-fleet can be the parent.
                if (selection == null || (selection.Value.NodeType != NavalOrganizationNodeType.Fleet && selection.Value.NodeType != NavalOrganizationNodeType.SubFleet))
                    return new NavalOrganizationMutationResult(false, "Select a fleet or sub-fleet before creating a sub-fleet.", selection);

                var subFleetName = NavalOrganizationQueries.MakeUniqueName(world, raceId, NavalOrganizationNodeType.SubFleet, string.IsNullOrWhiteSpace(trimmedName) ? "New Sub-Fleet" : trimmedName!);

                EntityId parentFleetId;
                long parentSubFleetId;
                long anchorFleetId;

                // Top-level sub-fleet: the fleet is parent and anchor, and a parent sub-fleet id
                // of 0 marks that no sub-fleet sits above it.
                if (selection.Value.NodeType == NavalOrganizationNodeType.Fleet)
                {
                    parentFleetId = selection.Value.EntityId;
                    parentSubFleetId = 0L;
                    anchorFleetId = selection.Value.EntityId.Id;
                }
                else
                {
                    // Nested sub-fleet: the owning fleet is inherited from the parent sub-fleet.
                    // Its ParentFleetEntityId is used, or its anchor when that is 0, and the
                    // anchor falls back to that fleet. Trace: parent with ParentFleet 0 and Anchor
                    // 42 gives parentFleetId 42 and anchor 42, while the new node's parent
                    // sub-fleet is the selected one.
                    var parentSelector = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                    if (parentSelector == null || !parentSelector.Has<SubFleet>())
                        return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");

                    var parentSubFleet = parentSelector.Get<SubFleet>();
                    parentFleetId = NavalOrganizationService.NormalizeLongId(parentSubFleet.ParentFleetEntityId != 0L ? parentSubFleet.ParentFleetEntityId : parentSubFleet.AnchorFleetEntityId);
                    parentSubFleetId = selection.Value.EntityId.Id;
                    anchorFleetId = parentSubFleet.AnchorFleetEntityId != 0L ? parentSubFleet.AnchorFleetEntityId : parentFleetId.Id;
                }

                // The component is set before SyncMetadataName so both names are written together;
                // every create and rename path here writes the component name and then calls
                // SyncMetadataName with the same text.
                var e = world.CreateEntity();
                e.Set(new SubFleet
                {
                    ParentFleetEntityId = parentFleetId.Id,
                    ParentSubFleetEntityId = parentSubFleetId,
                    AnchorFleetEntityId = anchorFleetId,
                    Name = subFleetName,
                });
                NavalOrganizationService.SyncMetadataName(e, subFleetName);
                return new NavalOrganizationMutationResult(true, $"Created sub-fleet '{subFleetName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.SubFleet, NavalOrganizationService.NormalizeEntityId(e.Id)));
            }
            case NavalOrganizationCreateType.Squadron:
            {
                // A squadron belongs to a carrier ship. Hangar capacity is not looked at when the
                // empty squadron is made; it is checked when ships are moved in.
                if (selection == null || selection.Value.NodeType != NavalOrganizationNodeType.Ship)
                    return new NavalOrganizationMutationResult(false, "Select a ship before creating a squadron.", selection);

                var shipSelector = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                if (shipSelector == null || !shipSelector.Has<ShipInstance>())
                    return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");

                // The suggested name is built from the selected ship and only used when no name
                // was typed; it still goes through MakeUniqueName.
                var suggestedName = NavalOrganizationQueries.BuildSuggestedSquadronName(world, selection);
                var squadronName = NavalOrganizationQueries.MakeUniqueName(world, raceId, NavalOrganizationNodeType.Squadron, string.IsNullOrWhiteSpace(trimmedName) ? suggestedName : trimmedName!);

                var e = world.CreateEntity();
                e.Set(new Squadron
                {
                    ParentShipEntityId = selection.Value.EntityId.Id,
                    Name = squadronName,
                });
                NavalOrganizationService.SyncMetadataName(e, squadronName);
                return new NavalOrganizationMutationResult(true, $"Created squadron '{squadronName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.Squadron, NavalOrganizationService.NormalizeEntityId(e.Id)));
            }
            case NavalOrganizationCreateType.AdminCommand:
            {
                // A child command copies its type, race, home colony and priority from the
                // selected parent. The three bonus ids are set to fixed values and are not copied
                // from the parent.
                if (selection == null || selection.Value.NodeType != NavalOrganizationNodeType.AdminCommand)
                    return new NavalOrganizationMutationResult(false, "Select an admin command before creating a child command.", selection);

                var parentSelector = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                if (parentSelector == null || !parentSelector.Has<NavalAdminCommand>())
                    return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

                var parentSelectorData = parentSelector.Get<NavalAdminCommand>();
                var adminName = NavalOrganizationQueries.MakeUniqueName(world, raceId, NavalOrganizationNodeType.AdminCommand, string.IsNullOrWhiteSpace(trimmedName) ? "New Admin Command" : trimmedName!);

                var e = world.CreateEntity();
                e.Set(new NavalAdminCommand
                {
                    Name = adminName,
                    AdminTypeId = parentSelectorData.AdminTypeId,
                    RaceEntityId = parentSelectorData.RaceEntityId,
                    ParentAdminEntityId = selection.Value.EntityId.Id,
                    HomeColonyEntityId = parentSelectorData.HomeColonyEntityId,
                    CommandPriority = parentSelectorData.CommandPriority,
                    RequiredBonusId = 1,
                    SecondaryBonusId = 28,
                    TertiaryBonusId = 6,
                    ExpandedInTree = true,
                });
                // Runs after Set so that Get can read the stored component; the leader target is
                // set up for the new command before it is named.
                NavalOrganizationService.EnsureAdminLeaderTarget(e, e.Get<NavalAdminCommand>());
                NavalOrganizationService.SyncMetadataName(e, adminName);
                // Expands the parent so the new child is visible in the tree.
                parentSelector.Get<NavalAdminCommand>().ExpandedInTree = true;
                return new NavalOrganizationMutationResult(true, $"Created admin command '{adminName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.AdminCommand, NavalOrganizationService.NormalizeEntityId(e.Id)));
            }
            default:
                return new NavalOrganizationMutationResult(false, "Unsupported create action.", selection);
        }
    }

    /// <summary>
    /// Renames any node type in place. The name is trimmed and must not be blank. The entity must
    /// resolve and still carry the component that matches the selected node type, otherwise the
    /// node is treated as gone. On success the selection is handed back unchanged so the renamed
    /// node stays selected.
    /// </summary>
    internal static NavalOrganizationMutationResult RenameNode(
        IWorld world,
        NavalOrganizationSelection? selection,
        string? requestedName)
    {
        if (selection == null)
            return new NavalOrganizationMutationResult(false, "Select a node before renaming.");

        var trimmedName = requestedName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            return new NavalOrganizationMutationResult(false, "Name cannot be empty.", selection);

        var entity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (entity == null)
            return new NavalOrganizationMutationResult(false, "The selected node no longer exists.");

        // Ships keep their name in ShipInstance.ShipName; every other node type has a Name field.
        // Each branch also copies the name into metadata.
        switch (selection.Value.NodeType)
        {
            case NavalOrganizationNodeType.AdminCommand:
                if (!entity.Has<NavalAdminCommand>())
                    return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");
                entity.Get<NavalAdminCommand>().Name = trimmedName!;
                NavalOrganizationService.SyncMetadataName(entity, trimmedName!);
                break;
            case NavalOrganizationNodeType.Fleet:
                if (!entity.Has<FleetComponent>())
                    return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");
                entity.Get<FleetComponent>().Name = trimmedName;
                NavalOrganizationService.SyncMetadataName(entity, trimmedName!);
                break;
            case NavalOrganizationNodeType.SubFleet:
                if (!entity.Has<SubFleet>())
                    return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");
                entity.Get<SubFleet>().Name = trimmedName;
                NavalOrganizationService.SyncMetadataName(entity, trimmedName!);
                break;
            case NavalOrganizationNodeType.Squadron:
                if (!entity.Has<Squadron>())
                    return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");
                entity.Get<Squadron>().Name = trimmedName;
                NavalOrganizationService.SyncMetadataName(entity, trimmedName!);
                break;
            case NavalOrganizationNodeType.Ship:
                if (!entity.Has<ShipInstance>())
                    return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");
                entity.Get<ShipInstance>().ShipName = trimmedName;
                NavalOrganizationService.SyncMetadataName(entity, trimmedName!);
                break;
            default:
                return new NavalOrganizationMutationResult(false, "Unsupported rename target.", selection);
        }

        return new NavalOrganizationMutationResult(true, $"Renamed to '{trimmedName}'.", selection);
    }

    /// <summary>
    /// Builds the snapshot once and then hands the chosen node to the matching Delete helper at the
    /// end of the class. Each of those helpers works out its own fallback selection.
    /// </summary>
    internal static NavalOrganizationMutationResult DeleteNode(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection)
    {
        if (selection == null)
            return new NavalOrganizationMutationResult(false, "Select a node before deleting.");

        raceId = NavalOrganizationService.NormalizeEntityId(raceId);
        // Called with a null registry, as is every snapshot built in this class.
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, registry: null!, raceId: raceId);

        return selection.Value.NodeType switch
        {
            NavalOrganizationNodeType.Ship => DeleteShip(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.Squadron => DeleteSquadron(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.SubFleet => DeleteSubFleet(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.Fleet => DeleteFleet(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.AdminCommand => DeleteAdmin(world, snapshot, selection.Value.EntityId),
            _ => new NavalOrganizationMutationResult(false, "Unsupported delete target.", selection),
        };
    }

    /// <summary>
    /// Applies a name from the race's ship naming theme rather than free text. The name must be in
    /// the theme list (ignoring case) and unused by any other ship of the race. The trimmed text is
    /// stored with the user's casing: "victory" matches a theme entry "Victory" and is saved as
    /// "victory".
    /// </summary>
    internal static NavalOrganizationMutationResult ApplyShipName(
        IWorld world,
        IGameRegistry registry,
        NavalOrganizationSelection? selection,
        string? requestedName)
    {
        // Gives the ship entity, its race and the list of allowed names in one step; a ship with
        // no theme fails here before the name is looked at.
        if (!NavalOrganizationReadModel.TryResolveShipNamingContext(world, registry, selection, out var shipEntity, out var shipInstance, out var raceId, out var namingSeed, out var selectableNames))
            return new NavalOrganizationMutationResult(false, "The selected ship does not have a naming theme available.", selection);

        var trimmedName = requestedName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            return new NavalOrganizationMutationResult(false, "Select a themed ship name before confirming.", selection);

        if (!selectableNames.Contains(trimmedName, StringComparer.OrdinalIgnoreCase))
            return new NavalOrganizationMutationResult(false, "The selected name is not part of the active ship naming theme.", selection);

        // The check leaves out the selected ship itself, so re-confirming the ship's current name
        // succeeds.
        if (NavalOrganizationReadModel.IsShipNameInUseByOtherShip(world, raceId, selection!.Value.EntityId, trimmedName))
            return new NavalOrganizationMutationResult(false, $"'{trimmedName}' is already assigned to another ship in this race.", selection);

        shipEntity.Get<ShipInstance>().ShipName = trimmedName;
        NavalOrganizationService.SyncMetadataName(shipEntity, trimmedName);
        return new NavalOrganizationMutationResult(true, $"Renamed ship to '{trimmedName}'.", selection);
    }

    /// <summary>
    /// Handles a drag-drop of source onto target in the tree. The race comes from the source node,
    /// and the snapshot is built for that race. Ctrl and the ship-list selection only matter for
    /// fleet and ship drags, where they allow moving a subset or making a new sub-fleet.
    /// </summary>
    internal static NavalOrganizationMutationResult ReorganizeNode(
        IWorld world,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target,
        bool ctrlKey,
        IReadOnlyCollection<EntityId> selectedShipIds)
    {
        // Compares the two selections with ==; dropping a node on itself is refused with no
        // change.
        if (source == target)
            return new NavalOrganizationMutationResult(false, "Dropping onto the selected node does not change the naval hierarchy.", source);

        if (!NavalOrganizationQueries.TryResolveSelectionRaceId(world, source, out var raceId))
            return new NavalOrganizationMutationResult(false, "The dragged naval node no longer exists.");

        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, registry: null!, raceId: raceId);
        
        // A ship, fleet or sub-fleet dropped on a ship means docking on that carrier. That case is
        // handled here, so TryMoveShip, TryMoveFleet and TryMoveSubFleet never get a Ship target
        // from this method.
        if (target.NodeType == NavalOrganizationNodeType.Ship &&
            (source.NodeType == NavalOrganizationNodeType.Ship ||
             source.NodeType == NavalOrganizationNodeType.Fleet ||
             source.NodeType == NavalOrganizationNodeType.SubFleet))
        {
            return NavalOrganizationService.DockOnCarrier(world, snapshot, source, target);
        }

        // Any other drag goes by the kind of node dragged. A squadron dropped on a ship reaches
        // TryMoveSquadron, because squadrons are not part of the docking check above.
        return source.NodeType switch
        {
            NavalOrganizationNodeType.AdminCommand => TryMoveAdminCommand(world, snapshot, source, target),
            NavalOrganizationNodeType.Fleet => TryMoveFleet(world, snapshot, source, target, ctrlKey, selectedShipIds),
            NavalOrganizationNodeType.SubFleet => TryMoveSubFleet(world, snapshot, source, target),
            NavalOrganizationNodeType.Ship => TryMoveShip(world, snapshot, source, target, selectedShipIds),
            NavalOrganizationNodeType.Squadron => TryMoveSquadron(world, snapshot, source, target),
            _ => new NavalOrganizationMutationResult(false, "Unsupported naval drag-drop operation.", source),
        };
    }

    /// <summary>
    /// Splits the selection out of its parent. A ship just leaves its sub-fleet or squadron. A
    /// fleet gives up its selected ships to a new fleet. A sub-fleet or squadron becomes a fleet of
    /// its own.
    /// </summary>
    internal static NavalOrganizationMutationResult DetachSelection(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection,
        IReadOnlyCollection<EntityId> selectedShipIds)
    {
        if (selection == null)
            return new NavalOrganizationMutationResult(false, "Select a fleet, sub-fleet, squadron, or ship before detaching.");

        // When the selection's race cannot be resolved, the caller's race is used so a snapshot
        // can still be built; the helper then reports the missing node.
        if (!NavalOrganizationQueries.TryResolveSelectionRaceId(world, selection.Value, out var selectionRaceId))
            selectionRaceId = NavalOrganizationService.NormalizeEntityId(raceId);
            
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, registry: null!, raceId: selectionRaceId);

        // DetachShip only strips references and does not need the snapshot.
        return selection.Value.NodeType switch
        {
            NavalOrganizationNodeType.Ship => DetachShip(world, selection.Value),
            NavalOrganizationNodeType.Fleet => DetachShipsFromFleet(world, snapshot, selection.Value, selectedShipIds),
            NavalOrganizationNodeType.SubFleet => DetachSubFleet(world, snapshot, selection.Value),
            NavalOrganizationNodeType.Squadron => DetachSquadron(world, snapshot, selection.Value),
            _ => new NavalOrganizationMutationResult(false, "Detach is not available for the selected node.", selection),
        };
    }

    /// <summary>
    /// Launches every craft held in squadrons on the selected carrier, or on carriers anywhere in
    /// the selected fleet or sub-fleet, into a new fleet, using the same race fallback as
    /// DetachSelection.
    /// </summary>
    internal static NavalOrganizationMutationResult LaunchAll(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection)
    {
        if (selection == null)
            return new NavalOrganizationMutationResult(false, "Select a carrier, fleet, or sub-fleet before launching.");

        if (!NavalOrganizationQueries.TryResolveSelectionRaceId(world, selection.Value, out var selectionRaceId))
            selectionRaceId = NavalOrganizationService.NormalizeEntityId(raceId);
            
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, registry: null!, raceId: selectionRaceId);
        return LaunchAllCarrierCraft(world, snapshot, selection.Value);
    }

    /// <summary>
    /// Landing is handled in full by NavalOrganizationService.LandAllOnMothership; this method only
    /// resolves the race and builds the snapshot.
    /// </summary>
    internal static NavalOrganizationMutationResult LandAll(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection)
    {
        if (selection == null)
            return new NavalOrganizationMutationResult(false, "Select a parasite ship, fleet, or sub-fleet before landing.");

        if (!NavalOrganizationQueries.TryResolveSelectionRaceId(world, selection.Value, out var selectionRaceId))
            selectionRaceId = NavalOrganizationService.NormalizeEntityId(raceId);
            
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, registry: null!, raceId: selectionRaceId);
        return NavalOrganizationService.LandAllOnMothership(world, snapshot, selection.Value);
    }

    /// <summary>
    /// Wraps the carrier id in a Ship selection so docking from a button uses the same service call
    /// as dropping onto a ship in ReorganizeNode.
    /// </summary>
    internal static NavalOrganizationMutationResult DockOnCarrier(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? source,
        EntityId carrierShipId)
    {
        if (source == null)
            return new NavalOrganizationMutationResult(false, "Select a ship, fleet, or sub-fleet before docking.");

        if (!NavalOrganizationQueries.TryResolveSelectionRaceId(world, source.Value, out var sourceRaceId))
            sourceRaceId = NavalOrganizationService.NormalizeEntityId(raceId);
            
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, registry: null!, raceId: sourceRaceId);
        var carrierTarget = new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, NavalOrganizationService.NormalizeEntityId(carrierShipId));
        return NavalOrganizationService.DockOnCarrier(world, snapshot, source.Value, carrierTarget);
    }

    /// <summary>
    /// Destroys every sub-fleet entity the snapshot lists for the fleet. Distinct and ToList take
    /// the full list before anything is destroyed. Ids that no longer resolve are skipped, so
    /// entities already gone are not destroyed twice. Ship sub-fleet references are not touched
    /// here, so callers move the ships first.
    /// </summary>
    internal static void DestroySubFleetContainersForFleet(IWorld world, NavalOrganizationSnapshot snapshot, long fleetId)
    {
        foreach (var subFleetId in NavalOrganizationQueries.EnumerateSubFleetIdsForFleet(snapshot, fleetId).Distinct().ToList())
        {
            if (NavalOrganizationQueries.ResolveEntity(world, subFleetId) != null)
                world.DestroyEntity(subFleetId);
        }
    }

    /// <summary>
    /// Lazily yields the ships in each squadron whose carrier is this ship, going carrier to
    /// squadrons to members. It goes one level deep: craft carried by those members are not
    /// included. A ship with no squadrons yields nothing.
    /// </summary>
    internal static IEnumerable<EntityId> GetEmbarkedSquadronMemberShipIds(NavalOrganizationSnapshot snapshot, long carrierShipId)
    {
        if (!snapshot.SquadronIdsByShip.TryGetValue(carrierShipId, out var squadronIds))
            yield break;

        foreach (var squadronId in squadronIds)
        {
            if (!snapshot.ShipIdsBySquadron.TryGetValue(squadronId.Id, out var memberIds))
                continue;

            foreach (var memberId in memberIds)
                yield return memberId;
        }
    }

    /// <summary>
    /// Duplicates are removed in case the projection lists a ship more than once.
    /// </summary>
    internal static List<EntityId> GetFleetShipIds(NavalOrganizationSnapshot snapshot, long fleetId) =>
        NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, fleetId)
            .Distinct()
            .ToList();

    /// <summary>
    /// A ship together with the craft embarked on it, so moving a carrier takes its air wing with
    /// it. Trace: carrier 5 with one squadron of ships 8 and 9 gives {5, 8, 9}. The HashSet removes
    /// repeats, and the order of the list is not fixed.
    /// </summary>
    internal static List<EntityId> GetShipBranchShipIds(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var ids = new HashSet<EntityId> { new EntityId((int)shipId) };
        foreach (var squadronShipId in GetEmbarkedSquadronMemberShipIds(snapshot, shipId))
            ids.Add(squadronShipId);

        return ids.ToList();
    }

    /// <summary>
    /// Returns a new list, so callers may keep it while the world changes; an unknown squadron
    /// gives an empty list.
    /// </summary>
    internal static List<EntityId> GetSquadronMemberShipIds(NavalOrganizationSnapshot snapshot, long squadronId)
    {
        if (!snapshot.ShipIdsBySquadron.TryGetValue(squadronId, out var ids))
            return [];

        return ids.ToList();
    }

    /// <summary>
    /// Ships of the sub-fleet plus the craft embarked on each of them. ToArray copies the set
    /// before the loop because adding to a HashSet while looping over it would throw. Craft added
    /// in the loop are not scanned again for craft of their own.
    /// </summary>
    internal static List<EntityId> GetSubFleetTreeShipIds(NavalOrganizationSnapshot snapshot, long subFleetId)
    {
        var ids = new HashSet<EntityId>(NavalOrganizationHierarchyProjection.EnumerateShipIdsForSubFleet(snapshot, subFleetId));
        foreach (var shipId in ids.ToArray())
        foreach (var squadronShipId in GetEmbarkedSquadronMemberShipIds(snapshot, shipId.Id))
            ids.Add(squadronShipId);

        return ids.ToList();
    }

    /// <summary>
    /// Both nodes must resolve a fleet history context, and short-circuiting stops at the first
    /// failure. They must then match race and system and lie within 0.01 on each axis. Trace: X
    /// 100.004 against 100.0 passes; 100.02 against 100.0 fails.
    /// </summary>
    internal static bool HasSameRaceAndLocation(IWorld world, NavalOrganizationSelection source, NavalOrganizationSelection target) =>
        NavalOrganizationService.TryResolveFleetHistoryContext(world, source, out var sourceContext) &&
        NavalOrganizationService.TryResolveFleetHistoryContext(world, target, out var targetContext) &&
        sourceContext.RaceId == targetContext.RaceId &&
        sourceContext.SystemId == targetContext.SystemId &&
        Math.Abs(sourceContext.WorldX - targetContext.WorldX) < 0.01 &&
        Math.Abs(sourceContext.WorldY - targetContext.WorldY) < 0.01;

    /// <summary>
    /// Checks that a carrier can take the moving ships. A carrier with no stats, or capacity of 0
    /// or less, always fails. Space already in use counts only embarked craft that are not being
    /// moved, so a ship moving within the same carrier is not counted twice. Trace: capacity 20,
    /// aboard 6 and 4 with the 4 moving, moving 4 and 8: 6 + 12 = 18 fits.
    /// </summary>
    internal static bool HasSufficientHangarCapacity(NavalOrganizationSnapshot snapshot, EntityId carrierShipId, IReadOnlyCollection<EntityId> movingShipIds)
    {
        var capacity = NavalOrganizationQueries.ResolveShipStats(snapshot, carrierShipId.Id)?.HangarCapacity ?? 0.0;
        if (capacity <= 0.0)
            return false;

        var movingSet = new HashSet<EntityId>(movingShipIds);
        double usedHangarSpace = 0.0;
        foreach (var embarkedId in GetEmbarkedSquadronMemberShipIds(snapshot, carrierShipId.Id))
        {
            if (!movingSet.Contains(embarkedId))
                usedHangarSpace += NavalOrganizationHierarchyProjection.ResolveShipClassSize(snapshot, embarkedId.Id);
        }
        
        double movingHangarSpace = movingShipIds.Sum(shipId => NavalOrganizationHierarchyProjection.ResolveShipClassSize(snapshot, shipId.Id));
        
        // The 0.01 margin lets totals that equal capacity pass despite floating-point rounding in
        // the class sizes.
        return usedHangarSpace + movingHangarSpace <= capacity + 0.01;
    }

    /// <summary>
    /// Only changes which admin command the fleet reports to; ships are not moved, and location is
    /// not checked. The race test uses the snapshot's copy of the source fleet passed in by
    /// TryMoveFleet.
    /// </summary>
    internal static NavalOrganizationMutationResult MoveFleetToAdminCommand(
        IWorld world,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target,
        FleetComponent sourceFleet)
    {
        var targetEntity = NavalOrganizationQueries.ResolveEntity(world, target.EntityId);
        if (targetEntity == null || !targetEntity.Has<NavalAdminCommand>())
            return new NavalOrganizationMutationResult(false, "The selected administrative command no longer exists.");

        // Held by reference so the expand flag set below is written to the stored component.
        ref var targetAdminData = ref targetEntity.Get<NavalAdminCommand>();
        if (targetAdminData.RaceEntityId != sourceFleet.RaceEntityId)
            return new NavalOrganizationMutationResult(false, "Fleets may only be moved to an administrative command of the same race.", source);

        var sourceEntity = NavalOrganizationQueries.ResolveEntity(world, source.EntityId);
        if (sourceEntity == null || !sourceEntity.Has<FleetComponent>())
            return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");

        sourceEntity.Get<FleetComponent>().AdminCommandEntityId = target.EntityId.Id;
        targetAdminData.ExpandedInTree = true;

        return new NavalOrganizationMutationResult(true, "Moved fleet to the selected administrative command.", source);
    }

    /// <summary>
    /// Merges one fleet into another at the same race and location. Without Ctrl all ships land at
    /// the target's top level and the source fleet and its sub-fleets are destroyed. With Ctrl a
    /// new sub-fleet named after the source is made under the target and receives either the ships
    /// picked in the ship list or, if none of those belong to the source, the whole fleet.
    /// </summary>
    internal static NavalOrganizationMutationResult MoveFleetToFleet(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target,
        bool ctrlKey,
        IReadOnlyCollection<EntityId> selectedShipIds)
    {
        if (!HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Fleets may only be moved to a fleet or sub-fleet of the same race in the same location.", source);

        var sourceShipIds = GetFleetShipIds(snapshot, source.EntityId.Id);
        if (sourceShipIds.Count == 0)
            return new NavalOrganizationMutationResult(false, "The selected fleet has no ships available to move.", source);

        if (ctrlKey)
        {
            // Keeps only selected ships that the filter matches to this fleet; an empty result
            // means a whole-fleet move.
            var subsetSelection = NavalOrganizationQueries.FilterFleetShipSelection(sourceShipIds, selectedShipIds);
            var fullFleetMove = subsetSelection.Count == 0;
            if (fullFleetMove)
                subsetSelection = sourceShipIds;

            string subFleetBaseName = snapshot.Fleets.TryGetValue(source.EntityId.Id, out var sFleet) ? NavalOrganizationHierarchyProjection.BuildNameOrFallback(sFleet.Name.ToString(), $"Fleet {source.EntityId.Id}") : $"Fleet {source.EntityId.Id}";
            // The name is made unique against the target fleet's race, read by indexer from the
            // snapshot.
            var newSubFleetName = NavalOrganizationQueries.MakeUniqueName(world, NavalOrganizationService.NormalizeLongId(snapshot.Fleets[target.EntityId.Id].RaceEntityId), NavalOrganizationNodeType.SubFleet, subFleetBaseName);

            var newSubFleetEntity = world.CreateEntity();
            newSubFleetEntity.Set(new SubFleet
            {
                ParentFleetEntityId = target.EntityId.Id,
                ParentSubFleetEntityId = 0L,
                AnchorFleetEntityId = target.EntityId.Id,
                Name = newSubFleetName,
            });
            NavalOrganizationService.SyncMetadataName(newSubFleetEntity, newSubFleetName);

            var subFleetId = NavalOrganizationService.NormalizeEntityId(newSubFleetEntity.Id);
            // Ships keep any squadron references so carriers and their craft stay together inside
            // the new sub-fleet.
            MoveShipsToContainer(world, subsetSelection, target.EntityId, subFleetId, EntityId.Invalid, preserveExistingSquadronRef: true);
            RecomputeFleetShipCounts(world, source.EntityId, target.EntityId);

            // FleetHasAnyShips scans the world rather than the snapshot, because the snapshot was
            // taken before the ships moved.
            if (fullFleetMove && !FleetHasAnyShips(world, source.EntityId))
            {
                DestroySubFleetContainersForFleet(world, snapshot, source.EntityId.Id);
                world.DestroyEntity(source.EntityId);
            }

            return new NavalOrganizationMutationResult(true,
                fullFleetMove
                    ? $"Merged fleet into new sub-fleet '{newSubFleetName}'."
                    : $"Moved selected ships into new sub-fleet '{newSubFleetName}'.",
                new NavalOrganizationSelection(NavalOrganizationNodeType.SubFleet, subFleetId));
        }

        // Passing no sub-fleet strips every ShipSubFleetRef, so the source's sub-fleet structure
        // is flattened into the target's top level.
        MoveShipsToContainer(world, sourceShipIds, target.EntityId, EntityId.Invalid, EntityId.Invalid, preserveExistingSquadronRef: true);
        DestroySubFleetContainersForFleet(world, snapshot, source.EntityId.Id);
        world.DestroyEntity(source.EntityId);
        // Only the target is recounted; the source entity has just been destroyed.
        RecomputeFleetShipCounts(world, target.EntityId);

        return new NavalOrganizationMutationResult(true, "Merged fleet into the selected fleet.", target);
    }

    /// <summary>
    /// Loads a whole fleet into a squadron. Every ship of the source goes to the carrier's fleet
    /// with the target squadron reference set and any sub-fleet reference removed. The combined
    /// class size of all ships must fit the carrier's free hangar space. The emptied source fleet
    /// and its sub-fleets are destroyed.
    /// </summary>
    internal static NavalOrganizationMutationResult MoveFleetToSquadron(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        var sourceShipIds = GetFleetShipIds(snapshot, source.EntityId.Id);
        if (!HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Fleets may only be moved to a fleet or sub-fleet of the same race in the same location.", source);

        // Gives the squadron's carrier (for the capacity check) and the carrier's fleet, which
        // becomes the ships' new fleet.
        if (!TryResolveSquadronTarget(world, target.EntityId, out var carrierShipId, out var targetFleetId))
            return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");

        if (!HasSufficientHangarCapacity(snapshot, carrierShipId, sourceShipIds))
            return new NavalOrganizationMutationResult(false, "Ships can only be moved into a squadron if the parent ship has sufficient hangar space.", source);

        MoveShipsToContainer(world, sourceShipIds, targetFleetId, EntityId.Invalid, target.EntityId, preserveExistingSquadronRef: false);
        DestroySubFleetContainersForFleet(world, snapshot, source.EntityId.Id);
        world.DestroyEntity(source.EntityId);
        RecomputeFleetShipCounts(world, targetFleetId);

        return new NavalOrganizationMutationResult(true, "Moved fleet into the selected squadron.", target);
    }

    /// <summary>
    /// Moves all of a fleet's ships under a sub-fleet of another fleet and destroys the source. The
    /// target's owning fleet is its anchor, or its parent fleet when the anchor is 0.
    /// </summary>
    internal static NavalOrganizationMutationResult MoveFleetToSubFleet(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        if (!snapshot.SubFleets.TryGetValue(target.EntityId.Id, out var targetSubFleet))
            return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");

        var targetFleetId = NavalOrganizationService.NormalizeLongId(targetSubFleet.AnchorFleetEntityId != 0L ? targetSubFleet.AnchorFleetEntityId : targetSubFleet.ParentFleetEntityId);
        // Refused when the target sub-fleet, or any sub-fleet above it, belongs to the source
        // fleet, since the source is destroyed after the move.
        if (targetFleetId == source.EntityId || IsFleetOwnSubFleet(snapshot, target.EntityId.Id, source.EntityId.Id))
            return new NavalOrganizationMutationResult(false, "Fleets cannot be moved under their own sub-fleet.", source);

        if (!HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Fleets may only be moved to a fleet or sub-fleet of the same race in the same location.", source);

        var sourceShipIds = GetFleetShipIds(snapshot, source.EntityId.Id);
        MoveShipsToContainer(world, sourceShipIds, targetFleetId, target.EntityId, EntityId.Invalid, preserveExistingSquadronRef: true);
        DestroySubFleetContainersForFleet(world, snapshot, source.EntityId.Id);
        world.DestroyEntity(source.EntityId);
        RecomputeFleetShipCounts(world, targetFleetId);

        return new NavalOrganizationMutationResult(true, "Moved fleet under the selected sub-fleet.", target);
    }

    /// <summary>
    /// Moves a ship and its branch to the top level of a fleet. Within the ship's current fleet no
    /// race or location check applies. The branch loses sub-fleet references but keeps squadron
    /// references; only the dragged ship then drops its own squadron reference. So a carrier leaves
    /// a squadron it sat in, while its embarked craft stay in theirs.
    /// </summary>
    internal static NavalOrganizationMutationResult MoveShipToFleet(
        IWorld world,
        IEntityRef sourceEntity,
        IReadOnlyCollection<EntityId> shipBranch,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        // Get is used without a Has check because TryMoveShip has already confirmed the
        // ShipFleetRef.
        var currentFleetId = NavalOrganizationService.NormalizeLongId(sourceEntity.Get<ShipFleetRef>().FleetEntityId);
        if (currentFleetId != target.EntityId && !HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Ships may only be moved within their current fleet (including sub-fleets) or to a fleet or sub-fleet of the same race in the same location as their parent fleet.", source);

        MoveShipsToContainer(world, shipBranch, target.EntityId, EntityId.Invalid, EntityId.Invalid, preserveExistingSquadronRef: true);
        if (sourceEntity.Has<ShipSquadronRef>())
            sourceEntity.Remove<ShipSquadronRef>();
            
        // Both fleets are recounted; when they are the same fleet, RecomputeFleetShipCounts
        // removes the repeat.
        RecomputeFleetShipCounts(world, currentFleetId, target.EntityId);

        return new NavalOrganizationMutationResult(true, "Moved ship to the selected fleet.", source);
    }

    /// <summary>
    /// Embarks a ship branch in a squadron, with checks in this order: squadron still exists, same
    /// race and location, then free hangar space. Every ship in the branch, including craft
    /// embarked on the dragged ship, gets the target squadron reference, the carrier's fleet, and
    /// no sub-fleet reference.
    /// </summary>
    internal static NavalOrganizationMutationResult MoveShipToSquadron(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        IReadOnlyCollection<EntityId> shipBranch,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        if (!TryResolveSquadronTarget(world, target.EntityId, out var carrierShipId, out var targetFleetId))
            return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");

        if (!HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Ships can only be moved into a squadron on a carrier in the same location as their current fleet.", source);

        if (!HasSufficientHangarCapacity(snapshot, carrierShipId, shipBranch))
        {
            // Only used for the message; branchSpace sums the whole branch, not just the dragged
            // ship.
            double hangarCapacity = NavalOrganizationQueries.ResolveShipStats(snapshot, carrierShipId.Id)?.HangarCapacity ?? 0.0;
            double branchSpace = shipBranch.Sum(id => NavalOrganizationHierarchyProjection.ResolveShipClassSize(snapshot, id.Id));
            
            return new NavalOrganizationMutationResult(false, $"The carrier has insufficient free hangar capacity (capacity {hangarCapacity} HS, this ship needs {branchSpace} HS).", source);
        }

        // The result is ignored; a ship with no fleet leaves currentFleetId Invalid, which
        // RecomputeFleetShipCounts skips.
        TryResolveShipFleetId(world, source.EntityId, out var currentFleetId);
        MoveShipsToContainer(world, shipBranch, targetFleetId, EntityId.Invalid, target.EntityId, preserveExistingSquadronRef: false);
        RecomputeFleetShipCounts(world, currentFleetId, targetFleetId);
        return new NavalOrganizationMutationResult(true, "Moved ship into the selected squadron.", source);
    }

    /// <summary>
    /// Same rules as MoveShipToFleet, but the branch gains the target sub-fleet reference. The
    /// owning fleet is read from the target's anchor, or from its parent fleet when the anchor is
    /// 0, and the location check is skipped when that matches the ship's current fleet.
    /// </summary>
    internal static NavalOrganizationMutationResult MoveShipToSubFleet(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        IEntityRef sourceEntity,
        IReadOnlyCollection<EntityId> shipBranch,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        if (!snapshot.SubFleets.TryGetValue(target.EntityId.Id, out var targetSubFleet))
            return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");

        var currentFleetId = NavalOrganizationService.NormalizeLongId(sourceEntity.Get<ShipFleetRef>().FleetEntityId);
        var targetFleetId = NavalOrganizationService.NormalizeLongId(targetSubFleet.AnchorFleetEntityId != 0L ? targetSubFleet.AnchorFleetEntityId : targetSubFleet.ParentFleetEntityId);
        
        if (currentFleetId != targetFleetId && !HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Ships may only be moved within their current fleet (including sub-fleets) or to a fleet or sub-fleet of the same race in the same location as their parent fleet.", source);

        MoveShipsToContainer(world, shipBranch, targetFleetId, target.EntityId, EntityId.Invalid, preserveExistingSquadronRef: true);
        if (sourceEntity.Has<ShipSquadronRef>())
            sourceEntity.Remove<ShipSquadronRef>();
            
        RecomputeFleetShipCounts(world, currentFleetId, targetFleetId);

        return new NavalOrganizationMutationResult(true, "Moved ship to the selected sub-fleet.", source);
    }

    /// <summary>
    /// Reassigns ships' membership components in one pass. The fleet id is always overwritten. An
    /// Invalid sub-fleet removes ShipSubFleetRef; a valid one updates or adds it. A valid squadron
    /// updates or adds ShipSquadronRef; with none, the reference is removed unless
    /// preserveExistingSquadronRef is set. Ships that no longer resolve or have no ShipFleetRef are
    /// skipped.
    /// </summary>
    internal static void MoveShipsToContainer(
        IWorld world,
        IReadOnlyCollection<EntityId> shipIds,
        EntityId targetFleetId,
        EntityId targetSubFleetId,
        EntityId targetSquadronId,
        bool preserveExistingSquadronRef)
    {
        foreach (var shipId in shipIds)
        {
            var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
            if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
                continue;

            shipEntity.Get<ShipFleetRef>().FleetEntityId = targetFleetId.Id;

            if (targetSubFleetId == EntityId.Invalid)
            {
                if (shipEntity.Has<ShipSubFleetRef>())
                    shipEntity.Remove<ShipSubFleetRef>();
            }
            else if (shipEntity.Has<ShipSubFleetRef>())
            {
                shipEntity.Get<ShipSubFleetRef>().SubFleetEntityId = targetSubFleetId.Id;
            }
            else
            {
                shipEntity.Set(new ShipSubFleetRef { SubFleetEntityId = targetSubFleetId.Id });
            }

            if (targetSquadronId != EntityId.Invalid)
            {
                if (shipEntity.Has<ShipSquadronRef>())
                    shipEntity.Get<ShipSquadronRef>().SquadronEntityId = targetSquadronId.Id;
                else
                    shipEntity.Set(new ShipSquadronRef { SquadronEntityId = targetSquadronId.Id });
            }
            else if (!preserveExistingSquadronRef && shipEntity.Has<ShipSquadronRef>())
            {
                shipEntity.Remove<ShipSquadronRef>();
            }
        }
    }

    /// <summary>
    /// Recounts ships for the given fleets from the world, so it must run after the ship references
    /// have been rewritten. Invalid ids and repeats are dropped first: (A, Invalid, A) tracks only
    /// A. One pass over every ShipFleetRef builds the counts, then each tracked fleet that still
    /// exists gets its count.
    /// </summary>
    internal static void RecomputeFleetShipCounts(IWorld world, params EntityId[] fleetIds)
    {
        var trackedFleetIds = fleetIds.Where(id => id != EntityId.Invalid).Distinct().ToHashSet();
        var counts = new Dictionary<EntityId, int>();
        world.ForEach((EntityId _, ref ShipFleetRef shipFleetRef) =>
        {
            var id = NavalOrganizationService.NormalizeLongId(shipFleetRef.FleetEntityId);
            if (!trackedFleetIds.Contains(id))
                return;

            counts[id] = counts.TryGetValue(id, out var current) ? current + 1 : 1;
        });

        foreach (var fleetId in trackedFleetIds)
        {
            var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, fleetId);
            if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
                continue;

            ref var fleetData = ref fleetEntity.Get<FleetComponent>();
            fleetData.ShipCount = counts.GetValueOrDefault(fleetId, 0);

            // Speed is refreshed only for fleets with ships and only when a positive speed
            // resolves; an emptied fleet keeps its last speed.
            if (fleetData.ShipCount > 0)
            {
                var newSpeed = NavalOrganizationQueries.ResolveFleetMaximumSpeed(world, fleetId);
                if (newSpeed > 0)
                    fleetData.Speed = newSpeed;
            }
        }
    }

    /// <summary>
    /// Re-parents a non-root admin command under another command of the same race. Root commands
    /// (parent id 0) stay put. A move that would place the command beneath its own descendants is
    /// refused. The target is expanded so the moved command stays visible.
    /// </summary>
    internal static NavalOrganizationMutationResult TryMoveAdminCommand(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        if (target.NodeType != NavalOrganizationNodeType.AdminCommand)
            return new NavalOrganizationMutationResult(false, "Administrative commands may only be moved under another command of the same race.", source);

        if (!snapshot.Admins.TryGetValue(source.EntityId.Id, out var sourceAdmin))
            return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

        if (sourceAdmin.ParentAdminEntityId == 0L)
            return new NavalOrganizationMutationResult(false, "Root administrative commands cannot be moved.", source);

        var targetEntity = NavalOrganizationQueries.ResolveEntity(world, target.EntityId);
        if (targetEntity == null || !targetEntity.Has<NavalAdminCommand>())
            return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

        ref var targetAdmin = ref targetEntity.Get<NavalAdminCommand>();
        if (targetAdmin.RaceEntityId != sourceAdmin.RaceEntityId)
            return new NavalOrganizationMutationResult(false, "Administrative commands may only be moved under another command of the same race.", source);

        // Walks up from the target; if the source appears above it, the move would create a loop
        // in the command tree.
        if (IsAdminDescendant(snapshot, target.EntityId.Id, source.EntityId.Id))
            return new NavalOrganizationMutationResult(false, "Administrative commands cannot be moved under one of their own child commands.", source);

        var sourceEntity = NavalOrganizationQueries.ResolveEntity(world, source.EntityId);
        if (sourceEntity == null || !sourceEntity.Has<NavalAdminCommand>())
            return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

        sourceEntity.Get<NavalAdminCommand>().ParentAdminEntityId = target.EntityId.Id;
        targetAdmin.ExpandedInTree = true;

        return new NavalOrganizationMutationResult(true, "Moved administrative command to the selected parent command.", source);
    }

    /// <summary>
    /// Reads the source fleet from the snapshot for its race, then goes by target type. Ship
    /// targets are turned into docking by ReorganizeNode before this point.
    /// </summary>
    internal static NavalOrganizationMutationResult TryMoveFleet(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target,
        bool ctrlKey,
        IReadOnlyCollection<EntityId> selectedShipIds)
    {
        if (!snapshot.Fleets.TryGetValue(source.EntityId.Id, out var sourceFleet))
            return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");

        return target.NodeType switch
        {
            NavalOrganizationNodeType.AdminCommand => MoveFleetToAdminCommand(world, source, target, sourceFleet),
            NavalOrganizationNodeType.Fleet => MoveFleetToFleet(world, snapshot, source, target, ctrlKey, selectedShipIds),
            NavalOrganizationNodeType.SubFleet => MoveFleetToSubFleet(world, snapshot, source, target),
            NavalOrganizationNodeType.Squadron => MoveFleetToSquadron(world, snapshot, source, target),
            _ => new NavalOrganizationMutationResult(false, "Fleets may only be moved to an administrative command of the same race, or to a fleet, sub-fleet, or squadron in the same location.", source),
        };
    }

    /// <summary>
    /// Builds the set of ships to move, then goes by target type. If the ship-list selection
    /// contains the dragged ship, exactly the selected ships move, without their embarked craft.
    /// Otherwise the dragged ship moves with its branch. Trace: selected {3, 4}, drag 3 gives [3,
    /// 4]; selected {4}, drag 3 gives 3 plus its craft.
    /// </summary>
    internal static NavalOrganizationMutationResult TryMoveShip(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target,
        IReadOnlyCollection<EntityId>? selectedShipIds = null)
    {
        var sourceEntity = NavalOrganizationQueries.ResolveEntity(world, source.EntityId);
        if (sourceEntity == null || !sourceEntity.Has<ShipFleetRef>())
            return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");

        var shipBranch = selectedShipIds != null && selectedShipIds.Count > 0 && selectedShipIds.Contains(source.EntityId)
            ? selectedShipIds.ToList()
            : GetShipBranchShipIds(snapshot, source.EntityId.Id);

        return target.NodeType switch
        {
            NavalOrganizationNodeType.Fleet => MoveShipToFleet(world, sourceEntity, shipBranch, source, target),
            NavalOrganizationNodeType.SubFleet => MoveShipToSubFleet(world, snapshot, sourceEntity, shipBranch, source, target),
            NavalOrganizationNodeType.Squadron => MoveShipToSquadron(world, snapshot, shipBranch, source, target),
            _ => new NavalOrganizationMutationResult(false, "Ships may only be moved to their parent fleet or to a sub-fleet of their parent fleet.", source),
        };
    }

    /// <summary>
    /// Moves a squadron to another carrier. The target must be a ship at the same race and location
    /// with positive hangar capacity and room for the members, and it must resolve a fleet. The
    /// squadron's parent becomes the target, members take the target's fleet id, and their squadron
    /// and sub-fleet references are left as they are.
    /// </summary>
    internal static NavalOrganizationMutationResult TryMoveSquadron(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        if (target.NodeType != NavalOrganizationNodeType.Ship)
            return new NavalOrganizationMutationResult(false, "Squadrons can only be assigned to a carrier ship.", source);

        if (!snapshot.Squadrons.TryGetValue(source.EntityId.Id, out var sourceSquadron))
            return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");

        var sourceMemberShipIds = GetSquadronMemberShipIds(snapshot, source.EntityId.Id);
        if (!HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Squadrons can only be moved to a carrier in the same location as their current ship.", source);

        var targetStats = NavalOrganizationQueries.ResolveShipStats(snapshot, target.EntityId.Id);
        if (targetStats == null || targetStats.Value.HangarCapacity <= 0.0)
            return new NavalOrganizationMutationResult(false, "Only carrier ships (with hangar capacity) can host squadrons.", source);

        if (!HasSufficientHangarCapacity(snapshot, target.EntityId, sourceMemberShipIds))
            return new NavalOrganizationMutationResult(false, "The target carrier does not have enough free hangar capacity for this squadron.", source);

        if (!TryResolveShipFleetId(world, target.EntityId, out var fleetId))
            return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");

        var squadronEntity = NavalOrganizationQueries.ResolveEntity(world, source.EntityId);
        if (squadronEntity == null || !squadronEntity.Has<Squadron>())
            return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");

        // The old fleet is found through the old carrier before ParentShipEntityId is overwritten;
        // a failure leaves it Invalid and it is skipped in the recount.
        TryResolveShipFleetId(world, NavalOrganizationService.NormalizeLongId(sourceSquadron.ParentShipEntityId), out var oldFleetId);
        squadronEntity.Get<Squadron>().ParentShipEntityId = target.EntityId.Id;
        UpdateShipFleetReferences(world, GetSquadronMemberShipIds(snapshot, source.EntityId.Id), fleetId);
        RecomputeFleetShipCounts(world, oldFleetId, fleetId);

        return new NavalOrganizationMutationResult(true, "Moved squadron to the selected carrier ship.", source);
    }

    /// <summary>
    /// Moves a sub-fleet, with everything nested under it, to the top of a fleet or beneath another
    /// sub-fleet. The owning fleet of a sub-fleet is its anchor, or its parent fleet when that is
    /// 0. Only a move into a different fleet needs the same race and location and updates ship
    /// fleet ids.
    /// </summary>
    internal static NavalOrganizationMutationResult TryMoveSubFleet(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target)
    {
        if (!snapshot.SubFleets.TryGetValue(source.EntityId.Id, out _))
            return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");

        if (target.NodeType != NavalOrganizationNodeType.Fleet && target.NodeType != NavalOrganizationNodeType.SubFleet)
            return new NavalOrganizationMutationResult(false, "Sub-fleets may only be moved within their current fleet (including sub-fleets) or to a fleet or sub-fleet of the same race in the same location as their parent fleet.", source);

        var source_anchor = snapshot.SubFleets[source.EntityId.Id];
        var sourceFleetId = NavalOrganizationService.NormalizeLongId(source_anchor.AnchorFleetEntityId != 0L ? source_anchor.AnchorFleetEntityId : source_anchor.ParentFleetEntityId);

        var targetFleetId = target.NodeType == NavalOrganizationNodeType.Fleet
            ? target.EntityId
            : NavalOrganizationService.NormalizeLongId(snapshot.SubFleets[target.EntityId.Id].AnchorFleetEntityId != 0L ? snapshot.SubFleets[target.EntityId.Id].AnchorFleetEntityId : snapshot.SubFleets[target.EntityId.Id].ParentFleetEntityId);

        // Invalid means the sub-fleet becomes top-level in the target fleet; ReparentSubFleetTree
        // stores that as parent id 0.
        var targetParentSubFleetId = target.NodeType == NavalOrganizationNodeType.SubFleet ? target.EntityId : EntityId.Invalid;

        // Stops a sub-fleet from being placed beneath one of its own descendants, which would cut
        // the branch off from its fleet.
        if (targetParentSubFleetId != EntityId.Invalid && IsSubFleetDescendant(snapshot, targetParentSubFleetId.Id, source.EntityId.Id))
            return new NavalOrganizationMutationResult(false, "Sub-fleets cannot be moved under one of their own child sub-fleets.", source);

        if (sourceFleetId != targetFleetId && !HasSameRaceAndLocation(world, source, target))
            return new NavalOrganizationMutationResult(false, "Sub-fleets may only be moved within their current fleet (including sub-fleets) or to a fleet or sub-fleet of the same race in the same location as their parent fleet.", source);

        ReparentSubFleetTree(world, snapshot, source.EntityId, targetFleetId, targetParentSubFleetId);
        if (sourceFleetId != targetFleetId)
        {
            // The snapshot still holds the relationships from before the move, which is what is
            // needed to find the ships that were in the moved tree. They keep their
            // ShipSubFleetRef because sub-fleet ids do not change.
            var newShipIds = GetSubFleetTreeShipIds(snapshot, source.EntityId.Id);
            UpdateShipFleetReferences(world, newShipIds, targetFleetId);
            RecomputeFleetShipCounts(world, sourceFleetId, targetFleetId);
        }

        return new NavalOrganizationMutationResult(true, "Moved sub-fleet to the selected target.", source);
    }

    /// <summary>
    /// fleetId is Invalid on every failure; true means the ship exists, has a ShipFleetRef, and
    /// that id normalizes to a valid fleet.
    /// </summary>
    internal static bool TryResolveShipFleetId(IWorld world, EntityId shipId, out EntityId fleetId)
    {
        fleetId = EntityId.Invalid;
        var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
        if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
            return false;

        fleetId = NavalOrganizationService.NormalizeLongId(shipEntity.Get<ShipFleetRef>().FleetEntityId);
        return fleetId != EntityId.Invalid;
    }

    /// <summary>
    /// Follows squadron to carrier ship to fleet. carrierShipId is filled once the squadron
    /// resolves, even if the carrier's fleet then fails to resolve.
    /// </summary>
    internal static bool TryResolveSquadronTarget(IWorld world, EntityId squadronId, out EntityId carrierShipId, out EntityId fleetId)
    {
        carrierShipId = EntityId.Invalid;
        fleetId = EntityId.Invalid;

        var squadronEntity = NavalOrganizationQueries.ResolveEntity(world, squadronId);
        if (squadronEntity == null || !squadronEntity.Has<Squadron>())
            return false;

        carrierShipId = NavalOrganizationService.NormalizeLongId(squadronEntity.Get<Squadron>().ParentShipEntityId);
        return TryResolveShipFleetId(world, carrierShipId, out fleetId);
    }

    /// <summary>
    /// Writes only the fleet id; unlike MoveShipsToContainer it leaves sub-fleet and squadron
    /// references as they are, for moves where the inner structure travels along.
    /// </summary>
    internal static void UpdateShipFleetReferences(IWorld world, IReadOnlyCollection<EntityId> shipIds, EntityId targetFleetId)
    {
        foreach (var shipId in shipIds)
        {
            var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
            if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
                continue;

            shipEntity.Get<ShipFleetRef>().FleetEntityId = targetFleetId.Id;
        }
    }

    /// <summary>
    /// True when sourceSubFleetId appears among the ancestors of the candidate, found by walking
    /// ParentSubFleetEntityId until 0 or an id missing from the snapshot. The candidate itself is
    /// not compared with the source.
    /// </summary>
    internal static bool IsSubFleetDescendant(NavalOrganizationSnapshot snapshot, long candidateSubFleetId, long sourceSubFleetId)
    {
        var currentId = candidateSubFleetId;
        while (currentId != 0L && snapshot.SubFleets.TryGetValue(currentId, out var subFleet))
        {
            if (subFleet.ParentSubFleetEntityId == sourceSubFleetId)
                return true;
            currentId = subFleet.ParentSubFleetEntityId;
        }

        return false;
    }

    /// <summary>
    /// Only the moved sub-fleet receives the new parent sub-fleet. All its descendants keep their
    /// sub-fleet parent and get only the new fleet and anchor ids, so their nesting under the moved
    /// node is preserved.
    /// </summary>
    internal static void ReparentSubFleetTree(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        EntityId subFleetId,
        EntityId targetFleetId,
        EntityId targetParentSubFleetId)
    {
        // A sub-fleet that no longer exists is silently left alone.
        var subEntity = NavalOrganizationQueries.ResolveEntity(world, subFleetId);
        if (subEntity == null || !subEntity.Has<SubFleet>())
            return;

        ref var subData = ref subEntity.Get<SubFleet>();
        subData.ParentFleetEntityId = targetFleetId.Id;
        subData.ParentSubFleetEntityId = targetParentSubFleetId == EntityId.Invalid ? 0L : targetParentSubFleetId.Id;
        subData.AnchorFleetEntityId = targetFleetId.Id;

        // Breadth-first walk over the snapshot's child lists: each outer pass dequeues one parent
        // and handles its direct children. Children are queued before the entity check, so
        // descendants of a child that failed to resolve are still updated.
        var pendingParentIds = new Queue<long>();
        pendingParentIds.Enqueue(subFleetId.Id);
        while (pendingParentIds.Count > 0)
        foreach (var childSubFleetId in NavalOrganizationQueries.EnumerateChildSubFleetIds(snapshot, pendingParentIds.Dequeue()))
        {
            pendingParentIds.Enqueue(childSubFleetId.Id);
            var childEntity = NavalOrganizationQueries.ResolveEntity(world, childSubFleetId);
            if (childEntity == null || !childEntity.Has<SubFleet>())
                continue;

            ref var childData = ref childEntity.Get<SubFleet>();
            childData.ParentFleetEntityId = targetFleetId.Id;
            childData.AnchorFleetEntityId = targetFleetId.Id;
        }
    }

    /// <summary>
    /// The world's ForEach has no early exit, so the flag stops further checks but the scan still
    /// visits every ShipFleetRef. Reading the world rather than a snapshot means moves made earlier
    /// in the same operation are seen.
    /// </summary>
    internal static bool FleetHasAnyShips(IWorld world, EntityId fleetId)
    {
        var hasShips = false;
        world.ForEach((EntityId _, ref ShipFleetRef shipFleetRef) =>
        {
            if (!hasShips && NavalOrganizationService.NormalizeLongId(shipFleetRef.FleetEntityId) == fleetId)
                hasShips = true;
        });

        return hasShips;
    }

    /// <summary>
    /// True when sourceAdminId is an ancestor of the candidate. Trace with C under B under A
    /// (parent 0): checking C against A sees B then A and returns true. The walk stops at parent 0
    /// or at an id missing from the snapshot.
    /// </summary>
    internal static bool IsAdminDescendant(NavalOrganizationSnapshot snapshot, long candidateAdminId, long sourceAdminId)
    {
        var currentId = candidateAdminId;
        while (currentId != 0L && snapshot.Admins.TryGetValue(currentId, out var admin))
        {
            if (admin.ParentAdminEntityId == sourceAdminId)
                return true;
            currentId = admin.ParentAdminEntityId;
        }

        return false;
    }

    /// <summary>
    /// Walks from the sub-fleet up through its parent sub-fleets and checks each one's owning
    /// fleet, its anchor or its parent fleet when that is 0. True if any of them is fleetId.
    /// </summary>
    internal static bool IsFleetOwnSubFleet(NavalOrganizationSnapshot snapshot, long subFleetId, long fleetId)
    {
        var currentId = subFleetId;
        while (currentId != 0L && snapshot.SubFleets.TryGetValue(currentId, out var subFleet))
        {
            var anchor = subFleet.AnchorFleetEntityId != 0L ? subFleet.AnchorFleetEntityId : subFleet.ParentFleetEntityId;
            if (anchor == fleetId)
                return true;

            currentId = subFleet.ParentSubFleetEntityId;
        }

        return false;
    }

    /// <summary>
    /// The ship stays in its fleet and only drops to the top level, so its ShipFleetRef and the
    /// fleet's ship count are unchanged. ShipInstance is not checked, so any resolving entity is
    /// accepted.
    /// </summary>
    internal static NavalOrganizationMutationResult DetachShip(IWorld world, NavalOrganizationSelection selection)
    {
        var shipEntity = NavalOrganizationQueries.ResolveEntity(world, selection.EntityId);
        if (shipEntity == null)
            return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");

        if (shipEntity.Has<ShipSquadronRef>())
            shipEntity.Remove<ShipSquadronRef>();
        if (shipEntity.Has<ShipSubFleetRef>())
            shipEntity.Remove<ShipSubFleetRef>();

        return new NavalOrganizationMutationResult(true, "Detached ship from its current sub-fleet or squadron.", selection);
    }

    /// <summary>
    /// Moves the ships picked in the ship list into a new fleet created at this fleet's location.
    /// One ship gives the new fleet the ship's name; several ships reuse the source fleet's name,
    /// or "Fleet N" when it is blank. Either name is then made unique for the race. Moved ships
    /// lose sub-fleet and squadron references.
    /// </summary>
    internal static NavalOrganizationMutationResult DetachShipsFromFleet(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection selection,
        IReadOnlyCollection<EntityId> selectedShipIds)
    {
        if (!snapshot.Fleets.TryGetValue(selection.EntityId.Id, out var fleetData))
            return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");

        var sourceShipIds = NavalOrganizationQueries.FilterFleetShipSelection(GetFleetShipIds(snapshot, selection.EntityId.Id), selectedShipIds);
        if (sourceShipIds.Count == 0)
            return new NavalOrganizationMutationResult(false, "Please select one or more ships from the ship list to detach.", selection);

        var shipName = sourceShipIds.Count == 1
            ? NavalOrganizationReadModel.GetSelectionName(world, new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, sourceShipIds[0]))
            : NavalOrganizationHierarchyProjection.BuildNameOrFallback(fleetData.Name.ToString(), $"Fleet {selection.EntityId.Id}");
            
        var fleetName = NavalOrganizationQueries.MakeUniqueName(world, NavalOrganizationService.NormalizeLongId(fleetData.RaceEntityId), NavalOrganizationNodeType.Fleet, shipName);

        var newFleetId = NavalOrganizationService.CreateFleetAtFleetLocation(world, fleetData, fleetName, selection.EntityId);
        MoveShipsToContainer(world, sourceShipIds, newFleetId, EntityId.Invalid, EntityId.Invalid, preserveExistingSquadronRef: false);
        RecomputeFleetShipCounts(world, selection.EntityId, newFleetId);

        return new NavalOrganizationMutationResult(true, $"Detached {sourceShipIds.Count} ship(s) into fleet '{fleetName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, newFleetId));
    }

    /// <summary>
    /// Turns a squadron's craft into a standalone fleet at the location of the carrier's fleet,
    /// named after the squadron. Members lose their squadron reference, the squadron entity is
    /// destroyed, and both fleets are recounted.
    /// </summary>
    internal static NavalOrganizationMutationResult DetachSquadron(IWorld world, NavalOrganizationSnapshot snapshot, NavalOrganizationSelection selection)
    {
        if (!snapshot.Squadrons.TryGetValue(selection.EntityId.Id, out var squadronData))
            return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");

        if (!TryResolveShipFleetId(world, NavalOrganizationService.NormalizeLongId(squadronData.ParentShipEntityId), out var fleetId)
            || !snapshot.Fleets.TryGetValue(fleetId.Id, out var fleetData))
            return new NavalOrganizationMutationResult(false, "The parent fleet no longer exists.");

        var squadronShipIds = GetSquadronMemberShipIds(snapshot, selection.EntityId.Id);
        var fleetName = NavalOrganizationQueries.MakeUniqueName(world, NavalOrganizationService.NormalizeLongId(fleetData.RaceEntityId), NavalOrganizationNodeType.Fleet, NavalOrganizationHierarchyProjection.BuildNameOrFallback(squadronData.Name.ToString(), $"Squadron {selection.EntityId.Id}"));

        var newFleetId = NavalOrganizationService.CreateFleetAtFleetLocation(world, fleetData, fleetName, fleetId);
        MoveShipsToContainer(world, squadronShipIds, newFleetId, EntityId.Invalid, EntityId.Invalid, preserveExistingSquadronRef: false);
        world.DestroyEntity(selection.EntityId);
        RecomputeFleetShipCounts(world, fleetId, newFleetId);

        return new NavalOrganizationMutationResult(true, $"Detached squadron into fleet '{fleetName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, newFleetId));
    }

    /// <summary>
    /// Promotes a sub-fleet to a fleet at the owning fleet's location. Every ship in its tree, plus
    /// craft embarked on them, moves across. Sub-fleet references are removed but squadron
    /// references kept, so carriers and their craft stay paired. The child sub-fleet entities
    /// listed for it and the sub-fleet itself are then destroyed.
    /// </summary>
    internal static NavalOrganizationMutationResult DetachSubFleet(IWorld world, NavalOrganizationSnapshot snapshot, NavalOrganizationSelection selection)
    {
        if (!snapshot.SubFleets.TryGetValue(selection.EntityId.Id, out var subFleetData))
            return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");

        var parentFleetId = NavalOrganizationService.NormalizeLongId(subFleetData.AnchorFleetEntityId != 0L ? subFleetData.AnchorFleetEntityId : subFleetData.ParentFleetEntityId);
        if (!snapshot.Fleets.TryGetValue(parentFleetId.Id, out var parentFleetData))
            return new NavalOrganizationMutationResult(false, "The parent fleet no longer exists.");

        var shipTreeIds = GetSubFleetTreeShipIds(snapshot, selection.EntityId.Id);
        var fleetName = NavalOrganizationQueries.MakeUniqueName(world, NavalOrganizationService.NormalizeLongId(parentFleetData.RaceEntityId), NavalOrganizationNodeType.Fleet, NavalOrganizationHierarchyProjection.BuildNameOrFallback(subFleetData.Name.ToString(), $"Sub-Fleet {selection.EntityId.Id}"));

        var newFleetId = NavalOrganizationService.CreateFleetAtFleetLocation(world, parentFleetData, fleetName, parentFleetId);
        MoveShipsToContainer(world, shipTreeIds, newFleetId, EntityId.Invalid, EntityId.Invalid, preserveExistingSquadronRef: true);

        foreach (var childSubFleetId in NavalOrganizationQueries.EnumerateChildSubFleetIds(snapshot, selection.EntityId.Id).ToList())
            world.DestroyEntity(childSubFleetId);
        
        world.DestroyEntity(selection.EntityId);
        RecomputeFleetShipCounts(world, parentFleetId, newFleetId);

        return new NavalOrganizationMutationResult(true, $"Detached sub-fleet into fleet '{fleetName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, newFleetId));
    }

    /// <summary>
    /// Turns squadron craft into a new fleet. Squadrons are picked by their carrier: the selected
    /// ship, or any carrier within the selected fleet or sub-fleet. Empty squadrons are ignored,
    /// and no craft at all is a failure. The new fleet is named "&lt;carrier or fleet&gt; Air Wing"
    /// and placed at the source fleet's location. Each launched craft records its carrier, and the
    /// emptied squadrons are destroyed.
    /// </summary>
    internal static NavalOrganizationMutationResult LaunchAllCarrierCraft(IWorld world, NavalOrganizationSnapshot snapshot, NavalOrganizationSelection selection)
    {
        if (selection.NodeType != NavalOrganizationNodeType.Ship && selection.NodeType != NavalOrganizationNodeType.Fleet && selection.NodeType != NavalOrganizationNodeType.SubFleet)
            return new NavalOrganizationMutationResult(false, "Launch All requires a ship, fleet, or sub-fleet.", selection);

        HashSet<long>? includedShipIds = null;
        // For a fleet or sub-fleet, the set of ship ids in scope decides which carriers' squadrons
        // are included.
        if (selection.NodeType == NavalOrganizationNodeType.Fleet)
            includedShipIds = NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, selection.EntityId.Id).Select(s => s.Id).ToHashSet();
        else if (selection.NodeType == NavalOrganizationNodeType.SubFleet)
            includedShipIds = NavalOrganizationHierarchyProjection.EnumerateShipIdsForSubFleet(snapshot, selection.EntityId.Id).Select(s => s.Id).ToHashSet();

        var squadrons = new List<(long SquadronId, List<EntityId> MemberShipIds)>();
        foreach (var (squadronId, squadron) in snapshot.Squadrons)
        {
            bool included = selection.NodeType switch
            {
                NavalOrganizationNodeType.Fleet or NavalOrganizationNodeType.SubFleet => includedShipIds != null && includedShipIds.Contains(squadron.ParentShipEntityId),
                NavalOrganizationNodeType.Ship => squadron.ParentShipEntityId == selection.EntityId.Id,
                _ => false
            };

            if (included)
            {
                var members = GetSquadronMemberShipIds(snapshot, squadronId);
                if (members.Count > 0)
                    squadrons.Add((squadronId, members));
            }
        }

        if (squadrons.Count == 0)
            return new NavalOrganizationMutationResult(false, "No carried craft to launch.", selection);

        // The source fleet gives the new fleet's location, race and name: the carrier's fleet, the
        // selected fleet, or the sub-fleet's owning fleet, its anchor before its parent fleet.
        EntityId sourceFleetId;
        if (selection.NodeType == NavalOrganizationNodeType.Ship)
        {
            if (!TryResolveShipFleetId(world, selection.EntityId, out sourceFleetId) || !snapshot.Fleets.TryGetValue(sourceFleetId.Id, out _))
                return new NavalOrganizationMutationResult(false, "The carrier's fleet no longer exists.", selection);
        }
        else if (selection.NodeType == NavalOrganizationNodeType.Fleet)
        {
            sourceFleetId = selection.EntityId;
        }
        else
        {
            if (!snapshot.SubFleets.TryGetValue(selection.EntityId.Id, out var sub))
                return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");
            sourceFleetId = NavalOrganizationService.NormalizeLongId(sub.AnchorFleetEntityId != 0L ? sub.AnchorFleetEntityId : sub.ParentFleetEntityId);
        }

        if (!snapshot.Fleets.TryGetValue(sourceFleetId.Id, out var parentFleetData))
            return new NavalOrganizationMutationResult(false, "The parent fleet no longer exists.");

        var pendingShipIds = new List<EntityId>();
        var addedShipIds = new HashSet<long>();
        foreach (var (squadronId, members) in squadrons)
        {
            // The carrier id is read again from the snapshot; 0 there means no ShipMothershipRef
            // is written for those craft.
            var carrierShipId = snapshot.Squadrons.TryGetValue(squadronId, out var s) ? s.ParentShipEntityId : 0L;
            foreach (var shipId in members)
            {
                // A craft listed in more than one squadron is moved once and counted once.
                if (!addedShipIds.Add(shipId.Id))
                    continue;
                pendingShipIds.Add(shipId);
                if (carrierShipId != 0L)
                {
                    var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
                    if (shipEntity != null)
                        shipEntity.Set(new ShipMothershipRef { MothershipEntityId = carrierShipId });
                }
            }
        }

        var targetFleetName = selection.NodeType == NavalOrganizationNodeType.Ship
            ? NavalOrganizationHierarchyProjection.BuildNameOrFallback(NavalOrganizationReadModel.GetSelectionName(world, selection), $"Carrier {selection.EntityId.Id}") + " Air Wing"
            : NavalOrganizationHierarchyProjection.BuildNameOrFallback(parentFleetData.Name.ToString(), $"Fleet {sourceFleetId.Id}") + " Air Wing";

        var finalTargetFleetName = NavalOrganizationQueries.MakeUniqueName(world, NavalOrganizationService.NormalizeLongId(parentFleetData.RaceEntityId), NavalOrganizationNodeType.Fleet, targetFleetName);
        var newFleetId = NavalOrganizationService.CreateFleetAtFleetLocation(world, parentFleetData, finalTargetFleetName, sourceFleetId);
        
        // Clearing squadron references detaches the craft from the squadrons that are destroyed
        // just below.
        MoveShipsToContainer(world, pendingShipIds, newFleetId, EntityId.Invalid, EntityId.Invalid, preserveExistingSquadronRef: false);

        foreach (var (squadronId, _) in squadrons)
            world.DestroyEntity(NavalOrganizationService.NormalizeLongId(squadronId));

        RecomputeFleetShipCounts(world, sourceFleetId, newFleetId);
        return new NavalOrganizationMutationResult(true, $"Launched {pendingShipIds.Count} carried craft into fleet '{finalTargetFleetName}'.", new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, newFleetId));
    }

    /// <summary>
    /// Deletes a non-root admin command. Its leader assignment is cleared, its direct child
    /// commands and its fleets are handed to the first entry of the snapshot's RootAdminIds, and
    /// then the entity is destroyed. The root becomes the selection.
    /// </summary>
    internal static NavalOrganizationMutationResult DeleteAdmin(IWorld world, NavalOrganizationSnapshot snapshot, EntityId adminId)
    {
        if (!snapshot.Admins.TryGetValue(adminId.Id, out var admin))
            return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

        if (admin.ParentAdminEntityId == 0L)
            return new NavalOrganizationMutationResult(false, "The root admin command cannot be deleted.", new NavalOrganizationSelection(NavalOrganizationNodeType.AdminCommand, adminId));

        // FirstOrDefault gives the default EntityId when the list is empty, which is what the
        // Invalid check below relies on.
        var rootId = snapshot.RootAdminIds.FirstOrDefault();
        if (rootId == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "No root admin command is available for reassignment.", new NavalOrganizationSelection(NavalOrganizationNodeType.AdminCommand, adminId));

        NavalOrganizationService.ClearLeaderAssignmentFromTarget(world, adminId);

        if (snapshot.ChildAdminIdsByParent.TryGetValue(adminId.Id, out var children))
        {
            foreach (var childId in children)
            {
                var childEntity = NavalOrganizationQueries.ResolveEntity(world, childId);
                if (childEntity != null && childEntity.Has<NavalAdminCommand>())
                    childEntity.Get<NavalAdminCommand>().ParentAdminEntityId = rootId.Id;
            }
        }

        if (snapshot.FleetIdsByAdmin.TryGetValue(adminId.Id, out var movedFleetIds))
        {
            foreach (var fleetId in movedFleetIds)
            {
                var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, fleetId);
                if (fleetEntity != null && fleetEntity.Has<FleetComponent>())
                    fleetEntity.Get<FleetComponent>().AdminCommandEntityId = rootId.Id;
            }
        }

        world.DestroyEntity(adminId);
        return new NavalOrganizationMutationResult(true, "Deleted admin command and reassigned its fleets to the root command.", new NavalOrganizationSelection(NavalOrganizationNodeType.AdminCommand, rootId));
    }

    /// <summary>
    /// Deletes a fleet with all its ships, their child squadrons and its sub-fleets and waypoints.
    /// It is refused while any shipyard task refers to the fleet. The selection falls back to the
    /// admin command the fleet belonged to.
    /// </summary>
    internal static NavalOrganizationMutationResult DeleteFleet(IWorld world, NavalOrganizationSnapshot snapshot, EntityId fleetId)
    {
        if (!snapshot.Fleets.TryGetValue(fleetId.Id, out var fleet))
            return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");

        if (NavalOrganizationQueries.HasShipyardTaskForFleet(world, fleetId))
            return new NavalOrganizationMutationResult(false, "Fleet deletion is blocked while shipyard tasks reference the fleet.", new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetId));

        NavalOrganizationService.ClearFighterDestinations(world, fleetId);
        // Child squadrons are destroyed before each ship so the ship's entries in the snapshot are
        // still usable; ToList takes the ship list before any destruction.
        foreach (var shipId in NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, fleetId.Id).ToList())
        {
            NavalOrganizationService.DestroyChildSquadronsForShip(world, snapshot, shipId.Id);
            world.DestroyEntity(shipId);
        }

        foreach (var subFleetId in NavalOrganizationQueries.EnumerateSubFleetIdsForFleet(snapshot, fleetId.Id).Distinct().ToList())
            world.DestroyEntity(subFleetId);

        NavalOrganizationWaypoint.CleanupFleetWaypoints(world, fleetId);
        world.DestroyEntity(fleetId);
        return new NavalOrganizationMutationResult(true, "Deleted fleet.", new NavalOrganizationSelection(NavalOrganizationNodeType.AdminCommand, NavalOrganizationService.NormalizeLongId(fleet.AdminCommandEntityId)));
    }

    /// <summary>
    /// Deletes one ship and the squadrons it carries, then recounts its fleet. The fleet is looked
    /// up first because the ShipFleetRef disappears with the entity. The result carries no
    /// selection.
    /// </summary>
    internal static NavalOrganizationMutationResult DeleteShip(IWorld world, NavalOrganizationSnapshot snapshot, EntityId shipId)
    {
        if (!snapshot.Ships.ContainsKey(shipId.Id))
            return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");

        TryResolveShipFleetId(world, shipId, out var fleetId);
        NavalOrganizationService.DestroyChildSquadronsForShip(world, snapshot, shipId.Id);
        world.DestroyEntity(shipId);
        RecomputeFleetShipCounts(world, fleetId);
        return new NavalOrganizationMutationResult(true, "Deleted ship.");
    }

    /// <summary>
    /// Removes a fleet left with no ships and no top-level sub-fleets. A fresh snapshot is built
    /// here so earlier changes by the caller are seen. Non-fleet selections and fleets no longer
    /// present are ignored. DeleteFleet's result is discarded, so a fleet kept by shipyard tasks
    /// quietly stays.
    /// </summary>
    internal static void DeleteSourceFleetIfEmpty(IWorld world, NavalOrganizationSelection selection)
    {
        if (selection.NodeType != NavalOrganizationNodeType.Fleet)
            return;

        NavalOrganizationQueries.TryResolveSelectionRaceId(world, selection, out var raceId);
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, registry: null!, raceId: raceId);
        if (!snapshot.Fleets.ContainsKey(selection.EntityId.Id))
            return;

        if (NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, selection.EntityId.Id).Any())
            return;

        if (snapshot.RootSubFleetIdsByFleet.TryGetValue(selection.EntityId.Id, out var rootSubFleets) && rootSubFleets.Count > 0)
            return;

        DeleteFleet(world, snapshot, selection.EntityId);
    }

    /// <summary>
    /// Deletes a squadron without touching its craft. Members lose only their squadron reference
    /// and keep their fleet and sub-fleet references, so they stay as ordinary ships of the fleet
    /// they already point to. The carrier becomes the selection.
    /// </summary>
    internal static NavalOrganizationMutationResult DeleteSquadron(IWorld world, NavalOrganizationSnapshot snapshot, EntityId squadronId)
    {
        if (!snapshot.Squadrons.TryGetValue(squadronId.Id, out var squadron))
            return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");

        if (snapshot.ShipIdsBySquadron.TryGetValue(squadronId.Id, out var shipIds))
        {
            foreach (var shipId in shipIds)
            {
                var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
                if (shipEntity != null && shipEntity.Has<ShipSquadronRef>())
                    shipEntity.Remove<ShipSquadronRef>();
            }
        }

        world.DestroyEntity(squadronId);
        return new NavalOrganizationMutationResult(true, "Deleted squadron.", new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, NavalOrganizationService.NormalizeLongId(squadron.ParentShipEntityId)));
    }

    /// <summary>
    /// Deletes one sub-fleet level and lifts its contents one level up. Trace: with A over B over
    /// C, deleting B moves B's ships into A and makes A the parent of C. When B is top-level, its
    /// ships and C land at the top of the fleet. The owning fleet here is the parent fleet, or the
    /// anchor when that is 0.
    /// </summary>
    internal static NavalOrganizationMutationResult DeleteSubFleet(IWorld world, NavalOrganizationSnapshot snapshot, EntityId subFleetId)
    {
        if (!snapshot.SubFleets.TryGetValue(subFleetId.Id, out var subFleet))
            return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");

        var parentFleetId = NavalOrganizationService.NormalizeLongId(subFleet.ParentFleetEntityId != 0L ? subFleet.ParentFleetEntityId : subFleet.AnchorFleetEntityId);
        var parentSubFleetId = NavalOrganizationService.NormalizeLongId(subFleet.ParentSubFleetEntityId);

        if (snapshot.ShipIdsBySubFleet.TryGetValue(subFleetId.Id, out var shipIds))
        {
            foreach (var shipId in shipIds)
            {
                var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
                if (shipEntity != null && shipEntity.Has<ShipSubFleetRef>())
                {
                    // An Invalid parent means the sub-fleet was top-level, so its ships return to
                    // the fleet's top level.
                    if (parentSubFleetId == EntityId.Invalid)
                        shipEntity.Remove<ShipSubFleetRef>();
                    else
                        shipEntity.Get<ShipSubFleetRef>().SubFleetEntityId = parentSubFleetId.Id;
                }
            }
        }

        if (snapshot.ChildSubFleetIdsByParent.TryGetValue(subFleetId.Id, out var childIds))
        {
            foreach (var childId in childIds)
            {
                var childEntity = NavalOrganizationQueries.ResolveEntity(world, childId);
                if (childEntity != null && childEntity.Has<SubFleet>())
                {
                    ref var childData = ref childEntity.Get<SubFleet>();
                    childData.ParentFleetEntityId = parentFleetId.Id;
                    childData.ParentSubFleetEntityId = parentSubFleetId == EntityId.Invalid ? 0L : parentSubFleetId.Id;
                    childData.AnchorFleetEntityId = parentFleetId.Id;
                }
            }
        }

        world.DestroyEntity(subFleetId);
        // The parent sub-fleet is selected when there is one, otherwise the owning fleet.
        var fallback = parentSubFleetId != EntityId.Invalid
            ? new NavalOrganizationSelection(NavalOrganizationNodeType.SubFleet, parentSubFleetId)
            : new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, parentFleetId);

        return new NavalOrganizationMutationResult(true, "Deleted sub-fleet.", fallback);
    }
}
