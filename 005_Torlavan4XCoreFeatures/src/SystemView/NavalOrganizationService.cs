/*
 * Applies the naval organisation screen's edits to the entity world. It creates, renames, deletes
 * and moves admin commands, fleets, sub-fleets, squadrons and ships. It queues and edits fleet
 * movement waypoints and their actions, manages standing and conditional orders and their saved
 * templates, and assigns naval commanders. Public methods check a selection or ids, resolve
 * entities through NavalOrganizationQueries, write components in place, and return a
 * NavalOrganizationMutationResult carrying success, a message and the selection to show next.
 * Hierarchy moves, detaches and deletes first build a NavalOrganizationSnapshot for a race and
 * hand it to NavalOrganizationHierarchy, while waypoints are made through
 * NavalOrganizationWaypoint. Ordered lists (queued waypoints and standing orders) are renumbered
 * to 0..n-1 after removals and reorders, and incoming ids are mostly normalised to generation 0
 * because components store bare numeric ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Colony.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Holds no fields besides the name constants below. Every method works on the IWorld passed in, so
/// each call sees the world exactly as the previous call left it, and two calls that touch the same
/// fleet or admin interact only through those stored components.
/// </summary>
internal static class NavalOrganizationService
{
    /// <summary>
    /// Base names handed to NavalOrganizationQueries.MakeUniqueName when the user supplies no name;
    /// the unique-name helper, not these constants, decides the final text that is stored.
    /// </summary>
    internal const string DefaultFleetName = "New Fleet";
    internal const string DefaultSubFleetName = "New Sub-Fleet";
    internal const string DefaultAdminName = "New Admin Command";
    internal const string DefaultSquadronSuffix = "Strikegroup";

    /// <summary>
    /// Normalises a distance value that *should* be in AU but might arrive in
    /// kilometres instead.  NaN and infinite values return 0.  Values ≥1000 are
    /// assumed to be kilometres and converted; smaller values are returned unchanged.
    /// </summary>
    internal static double NormalizeDistanceToAu(double value)
    {
        // NaN or infinity would carry into later arithmetic, so both collapse to 0. Example:
        // 299,200,000 is taken as kilometres and becomes 2.0 AU, while 5.2 stays 5.2. The test
        // uses the absolute value, so -1500 also converts, to about -0.00001 AU.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0.0;
        if (Math.Abs(value) >= 1000.0)
            return value / 149_600_000.0; // 1 AU ≈ 149.6 million km
        return value;
    }

    /// <summary>
    /// Squadron suggestions come from the selected ship through BuildSuggestedSquadronName and are
    /// not passed through MakeUniqueName here; the other three create types get a race-unique
    /// variant of their default name. An unrecognised type falls back to the bare fleet default
    /// with no uniqueness step.
    /// </summary>
    public static string GetSuggestedCreateName(IWorld world, EntityId raceId, NavalOrganizationCreateType createType, NavalOrganizationSelection? selection)
    {
        switch (createType)
        {
            case NavalOrganizationCreateType.Fleet:
                return NavalOrganizationQueries.MakeUniqueName(world, raceId, NavalOrganizationNodeType.Fleet, DefaultFleetName);
            case NavalOrganizationCreateType.SubFleet:
                return NavalOrganizationQueries.MakeUniqueName(world, raceId, NavalOrganizationNodeType.SubFleet, DefaultSubFleetName);
            case NavalOrganizationCreateType.AdminCommand:
                return NavalOrganizationQueries.MakeUniqueName(world, raceId, NavalOrganizationNodeType.AdminCommand, DefaultAdminName);
            case NavalOrganizationCreateType.Squadron:
                return NavalOrganizationQueries.BuildSuggestedSquadronName(world, selection);
            default:
                return DefaultFleetName;
        }
    }

    /// <summary>
    /// Returns a human-readable summary of ship names for the transfer popup's description.
    /// </summary>
    public static string BuildShipTransferShipListText(IWorld world, IReadOnlyCollection<EntityId> shipIds)
    {
        // An empty set yields an empty string, so the popup shows no description at all rather
        // than '0 ships:'.
        if (shipIds.Count == 0)
            return string.Empty;
        // Ships missing from the world or lacking MetadataComponent are labelled 'Ship <id>'
        // instead of being skipped, so the count in the text always matches the number of ids
        // passed in.
        var names = shipIds.Select(id =>
        {
            var e = world.GetEntity(id);
            return e is not null && e.Has<MetadataComponent>()
                ? e.Get<MetadataComponent>().Name.ToString()
                : $"Ship {id.Id}";
        }).ToList();

        // Only the first five names are listed. Example: seven ids give '7 ships: A, B, C, D, E,
        // …', while a single id gives '1 ship: A' with no plural s.
        if (names.Count > 5)
            return $"{names.Count} ships: {string.Join(", ", names.Take(5))}, …";
        return $"{names.Count} ship{(names.Count > 1 ? "s" : "")}: {string.Join(", ", names)}";
    }

    /// <summary>
    /// Transfers selected ships to a target fleet, ensuring the ships are at the same location as the target.
    /// Only ships in the same race are transferred.
    /// </summary>
    public static NavalOrganizationMutationResult TryTransferShipsToFleet(
        IWorld world,
        IReadOnlyCollection<EntityId> selectedShipIds,
        EntityId targetFleetId)
    {
        // An empty selection fails at once rather than walking into the loop and reporting that no
        // ship could be transferred.
        if (selectedShipIds.Count == 0)
            return new NavalOrganizationMutationResult(false, "No ships selected.");

        var targetFleetEntity = NavalOrganizationQueries.ResolveEntity(world, targetFleetId);
        if (targetFleetEntity is null || !targetFleetEntity.Has<FleetComponent>())
            return new NavalOrganizationMutationResult(false, "Target fleet no longer exists.");

        var targetFleet = targetFleetEntity.Get<FleetComponent>();
        // Race and system of the target are normalised once so every source fleet can be compared
        // against them with plain equality inside the loop.
        var targetRaceId = NormalizeLongId(targetFleet.RaceEntityId);
        var targetSystemId = NormalizeLongId(targetFleet.SystemEntityId);

        // Track source fleets that may become empty after the transfer
        var affectedFleetIds = new HashSet<EntityId>();
        var transferredCount = 0;

        // Each ship is checked on its own; a ship that fails any test is skipped silently, and
        // only the final count tells the caller that something was left behind.
        foreach (var shipId in selectedShipIds)
        {
            var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
            if (shipEntity is null || !shipEntity.Has<ShipFleetRef>())
                continue;

            var shipFleetRef = shipEntity.Get<ShipFleetRef>();
            var sourceFleetId = NormalizeLongId(shipFleetRef.FleetEntityId);
            if (sourceFleetId == targetFleetId)
                continue; // Already in the target fleet — no move needed

            var sourceFleetEntity = NavalOrganizationQueries.ResolveEntity(world, sourceFleetId);
            if (sourceFleetEntity is null || !sourceFleetEntity.Has<FleetComponent>())
                continue;

            var sourceFleet = sourceFleetEntity.Get<FleetComponent>();

            // Validate race and location
            if (NormalizeLongId(sourceFleet.RaceEntityId) != targetRaceId)
                continue;
            // Location means the same system plus X and Y each within 0.01, checked per axis
            // rather than as a distance. Example: a source at (5.000, 3.005) beside a target at
            // (5.000, 3.000) passes; a source at (5.02, 3.0) is skipped.
            if (NormalizeLongId(sourceFleet.SystemEntityId) != targetSystemId)
                continue;
            var dx = Math.Abs(sourceFleet.X - targetFleet.X);
            var dy = Math.Abs(sourceFleet.Y - targetFleet.Y);
            if (dx > 0.01 || dy > 0.01)
                continue;

            // Move the ship directly to the target fleet using the core container-transfer helper
            NavalOrganizationHierarchy.MoveShipsToContainer(
                world, new[] { shipId }, targetFleetId,
                targetSubFleetId: EntityId.Invalid,
                targetSquadronId: EntityId.Invalid,
                preserveExistingSquadronRef: false);

            // Clear squadron ref so the ship does not stay attached to its old squadron
            if (shipEntity.Has<ShipSquadronRef>())
                shipEntity.Remove<ShipSquadronRef>();

            // Source fleets are gathered in a HashSet so a fleet that loses several ships is
            // recounted once, not once per ship.
            affectedFleetIds.Add(sourceFleetId);
            transferredCount++;
        }

        // When nothing moved, no counts are recomputed and the world is left exactly as it was
        // before the call.
        if (transferredCount == 0)
            return new NavalOrganizationMutationResult(
                false, "No ships could be transferred. Ships must be in a fleet at the same location as the target fleet.");

        // Also update count on target fleet
        affectedFleetIds.Add(targetFleetId);
        // The target is added to the set last so source and target counts are refreshed in one
        // call, before the success message is built.
        NavalOrganizationHierarchy.RecomputeFleetShipCounts(world, affectedFleetIds.ToArray());

        return new NavalOrganizationMutationResult(
            true,
            $"Transferred {transferredCount} ship{(transferredCount > 1 ? "s" : "")} to target fleet.");
    }

    /// <summary>
    /// Only flips the tree-expansion flag on the admin component through the ref returned by Get.
    /// Returns false when the id no longer resolves to an admin command, so the caller can tell a
    /// stale node from a real change.
    /// </summary>
    public static bool TrySetAdminExpanded(IWorld world, EntityId adminId, bool isExpanded)
    {
        var adminEntity = NavalOrganizationQueries.ResolveEntity(world, adminId);
        if (adminEntity is null || !adminEntity.Has<NavalAdminCommand>())
            return false;

        adminEntity.Get<NavalAdminCommand>().ExpandedInTree = isExpanded;
        return true;
    }

    public static void CollapseAllAdmins(IWorld world, EntityId raceId)
    {
        // The numeric part of the normalised id is compared with the raw long stored on each
        // admin, so a generation number on the passed id does not affect which admins match.
        var normalizedRaceId = NormalizeEntityId(raceId);

        // Visits every admin command in the world and writes through the ref, so the change lands
        // in the stored component; admins belonging to other races keep their expansion state.
        world.ForEach<NavalAdminCommand>((EntityId _, ref NavalAdminCommand admin) =>
        {
            if (admin.RaceEntityId == normalizedRaceId.Id)
                admin.ExpandedInTree = false;
        });
    }

    public static NavalOrganizationMutationResult TrySetFleetSpeed(IWorld world, NavalOrganizationSelection? selection, int speed)
    {
        // Checks run in the order node type, positive speed, existence, then the cap, so a zero or
        // negative speed is refused before the world is read at all.
        if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.Fleet)
            return new NavalOrganizationMutationResult(false, "Select a fleet before setting speed.", selection);

        if (speed <= 0)
            return new NavalOrganizationMutationResult(false, "Fleet speed must be a positive integer.", selection);

        var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");

        // A maximum of 0 or less is treated as unknown and leaves the speed uncapped. Example:
        // with a maximum of 2,500 km/s, a request of 3,000 is refused and 2,000 is stored.
        var maxSpeed = NavalOrganizationQueries.ResolveFleetMaximumSpeed(world, selection.Value.EntityId);
        if (maxSpeed > 0 && speed > maxSpeed)
            return new NavalOrganizationMutationResult(false, $"Fleet speed cannot exceed {maxSpeed:N0} km/s for the selected ships.", selection);

        // Assigning a field of the value returned by Get only compiles because Get returns a ref,
        // so this writes straight into the stored fleet component.
        fleetEntity.Get<FleetComponent>().Speed = speed;
        return new NavalOrganizationMutationResult(true, $"Set fleet speed to {speed:N0} km/s.", selection);
    }

    public static NavalOrganizationMutationResult TrySetFleetStandingOrderSettings(
        IWorld world,
        NavalOrganizationSelection? selection,
        string fieldName,
        bool value)
    {
        if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.Fleet)
            return new NavalOrganizationMutationResult(false, "Select a fleet before changing standing order settings.", selection);

        var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");

        // Taken by ref so each case of the switch below writes straight into the stored component
        // rather than into a copy.
        ref var fleet = ref fleetEntity.Get<FleetComponent>();

        // fieldName must equal one of the four property names exactly, case included, since the
        // cases are built with nameof; any other text fails and leaves the fleet unchanged.
        switch (fieldName)
        {
            case nameof(FleetComponent.CopyStandingOnDetach):
                fleet.CopyStandingOnDetach = value;
                break;
            case nameof(FleetComponent.CopyConditionalOnDetach):
                fleet.CopyConditionalOnDetach = value;
                break;
            case nameof(FleetComponent.IgnoreStandingOrders):
                fleet.IgnoreStandingOrders = value;
                break;
            case nameof(FleetComponent.IgnoreConditionalOrders):
                fleet.IgnoreConditionalOrders = value;
                break;
            default:
                return new NavalOrganizationMutationResult(false, $"Unknown standing order setting: {fieldName}", selection);
        }

        // Success carries an empty message, so the caller has nothing to display for a routine
        // toggle.
        return new NavalOrganizationMutationResult(true, string.Empty, selection);
    }

    public static NavalOrganizationMutationResult TryTransferFleet(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId targetRaceId)
    {
        if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.Fleet)
            return new NavalOrganizationMutationResult(false, "Select a fleet before transferring it.", selection);

        // The target race is checked before the fleet is resolved: it must normalise to a real id
        // and pass IsPlayerControlledRace, so non-player races cannot receive fleets here.
        var normalizedTargetRaceId = NormalizeEntityId(targetRaceId);
        if (normalizedTargetRaceId == EntityId.Invalid || !NavalOrganizationQueries.IsPlayerControlledRace(world, normalizedTargetRaceId))
            return new NavalOrganizationMutationResult(false, "Select a valid player-controlled race.", selection);

        var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");

        ref var fleet = ref fleetEntity.Get<FleetComponent>();
        // Transferring to the current owner is refused, so a successful result always means the
        // race actually changed.
        if (NormalizeLongId(fleet.RaceEntityId) == normalizedTargetRaceId)
            return new NavalOrganizationMutationResult(false, "Select a different player-controlled race.", selection);

        // A fleet referenced by shipyard tasks cannot change hands. The check runs before any
        // write, so a refusal leaves the fleet's race, admin and ships untouched.
        if (NavalOrganizationQueries.HasShipyardTaskForFleet(world, selection.Value.EntityId))
            return new NavalOrganizationMutationResult(false, "Fleet transfer is blocked while shipyard tasks reference the fleet.", selection);

        // The fleet is re-parented under the target race's root admin command; without one the
        // transfer stops here, before anything has been written.
        var targetAdminId = NavalOrganizationQueries.ResolveRootAdminIdForRace(world, normalizedTargetRaceId);
        if (targetAdminId == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "The target race has no root admin command available.", selection);

        // The display name is looked up only for the result message; when it comes back blank the
        // message falls back to 'race <id>'.
        var raceName = NavalOrganizationQueries.GetPlayerRaces(world)
            .FirstOrDefault(option => option.RaceId == normalizedTargetRaceId)
            .Name;

        // Race and admin change together on the fleet, then a single pass over ShipFleetRef and
        // ShipInstance pairs updates every ship whose fleet ref names this fleet. Ships carrying
        // only one of those two components are not visited by that pass.
        fleet.RaceEntityId = normalizedTargetRaceId.Id;
        fleet.AdminCommandEntityId = targetAdminId.Id;
        world.ForEach<ShipFleetRef, ShipInstance>((EntityId _, ref ShipFleetRef fleetRef, ref ShipInstance ship) =>
        {
            if (fleetRef.FleetEntityId == selection.Value.EntityId.Id)
            {
                ship.RaceEntityId = normalizedTargetRaceId.Id;
            }
        });

        // The fallback text passed here is 'Fleet <id>', used by BuildNameOrFallback when the
        // stored name gives nothing usable.
        var fleetName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(fleet.Name.ToString(), $"Fleet {selection.Value.EntityId.Id}");
        var raceLabel = string.IsNullOrWhiteSpace(raceName)
            ? $"race {normalizedTargetRaceId.Id}"
            : raceName;

        return new NavalOrganizationMutationResult(true, $"Transferred fleet '{fleetName}' to {raceLabel}.", selection);
    }

    public static NavalOrganizationMutationResult TryReorganizeNode(
        IWorld world,
        NavalOrganizationSelection source,
        NavalOrganizationSelection target,
        bool ctrlKey,
        IReadOnlyCollection<EntityId> selectedShipIds)
    {
        // Dropping a node onto itself is reported as a failure before any lookup, so the tree does
        // not treat it as a change.
        if (source == target)
            return new NavalOrganizationMutationResult(false, "Dropping onto the selected node does not change the naval hierarchy.", source);

        // The race comes from the dragged node, not from the caller, so the snapshot covers the
        // hierarchy the source actually belongs to.
        if (!NavalOrganizationQueries.TryResolveSelectionRaceId(world, source, out var raceId))
            return new NavalOrganizationMutationResult(false, "The dragged naval node no longer exists.");

        // The snapshot is built before dispatch and handed to the move helper, which reads the
        // race's hierarchy from it while writing its changes to the world.
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, null, raceId);

        // Dispatch is on the dragged node's type; ctrlKey and the selected ship ids only matter
        // for a fleet drag, where both are forwarded to TryMoveFleet.
        return source.NodeType switch
        {
            NavalOrganizationNodeType.AdminCommand => NavalOrganizationHierarchy.TryMoveAdminCommand(world, snapshot, source, target),
            NavalOrganizationNodeType.Fleet => NavalOrganizationHierarchy.TryMoveFleet(world, snapshot, source, target, ctrlKey, selectedShipIds),
            NavalOrganizationNodeType.SubFleet => NavalOrganizationHierarchy.TryMoveSubFleet(world, snapshot, source, target),
            NavalOrganizationNodeType.Ship => NavalOrganizationHierarchy.TryMoveShip(world, snapshot, source, target),
            NavalOrganizationNodeType.Squadron => NavalOrganizationHierarchy.TryMoveSquadron(world, snapshot, source, target),
            _ => new NavalOrganizationMutationResult(false, "Unsupported naval drag-drop operation.", source)
        };
    }

    public static NavalOrganizationMutationResult TryDetachSelection(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection,
        IReadOnlyCollection<EntityId> selectedShipIds)
    {
        if (selection is null)
            return new NavalOrganizationMutationResult(false, "Select a fleet, sub-fleet, squadron, or ship before detaching.");

        // When the selection's own race cannot be resolved, the caller's race id is used instead
        // so a snapshot can still be built for the detach.
        if (!NavalOrganizationQueries.TryResolveSelectionRaceId(world, selection.Value, out var resolvedRaceId))
            resolvedRaceId = NormalizeEntityId(raceId);

        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, null, resolvedRaceId);

        // A single ship detaches without using the snapshot; a fleet detach uses selectedShipIds
        // to decide which ships leave. Admin commands have no detach and fall to the default
        // failure.
        return selection.Value.NodeType switch
        {
            NavalOrganizationNodeType.Ship => NavalOrganizationHierarchy.DetachShip(world, selection.Value),
            NavalOrganizationNodeType.Fleet => NavalOrganizationHierarchy.DetachShipsFromFleet(world, snapshot, selection.Value, selectedShipIds),
            NavalOrganizationNodeType.SubFleet => NavalOrganizationHierarchy.DetachSubFleet(world, snapshot, selection.Value),
            NavalOrganizationNodeType.Squadron => NavalOrganizationHierarchy.DetachSquadron(world, snapshot, selection.Value),
            _ => new NavalOrganizationMutationResult(false, "Detach is not available for the selected node.", selection)
        };
    }

    public static NavalOrganizationMutationResult TryApplyShipName(
        IWorld world,
        IGameRegistry registry,
        NavalOrganizationSelection? selection,
        string? requestedName)
    {
        // TryResolveShipNamingContext supplies the ship entity, its race and the names its active
        // theme allows; any failure there, including a missing selection, ends with the theme
        // message.
        if (!NavalOrganizationReadModel.TryResolveShipNamingContext(
                world,
                registry,
                selection,
                out var shipEntity,
                out var ship,
                out var raceId,
                out var shipClassId,
                out var namingOptions))
        {
            return new NavalOrganizationMutationResult(false, "The selected ship does not have a naming theme available.", selection);
        }

        // Trimmed before every check, so ' Name ' matches a theme entry 'Name'.
        var trimmedName = requestedName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            return new NavalOrganizationMutationResult(false, "Select a themed ship name before confirming.", selection);

        // The theme lookup is case-insensitive, but the trimmed request is what gets stored, so
        // the user's casing is kept.
        if (!namingOptions.Contains(trimmedName, StringComparer.OrdinalIgnoreCase))
            return new NavalOrganizationMutationResult(false, "The selected name is not part of the active ship naming theme.", selection);

        // Checked last, once the name is known to belong to the theme, against the other ships of
        // the resolved race; the selected ship's id is passed along with the name.
        if (NavalOrganizationReadModel.IsShipNameInUseByOtherShip(world, raceId, selection!.Value.EntityId, trimmedName))
            return new NavalOrganizationMutationResult(false, $"'{trimmedName}' is already assigned to another ship in this race.", selection);

        // The ShipInstance name and the metadata name are written together so any list reading
        // either component shows the new name.
        ref var shipComponent = ref shipEntity.Get<ShipInstance>();
        shipComponent.ShipName = trimmedName;
        SyncMetadataName(shipEntity, trimmedName);

        return new NavalOrganizationMutationResult(true, $"Renamed ship to '{trimmedName}'.", selection);
    }

    public static NavalOrganizationMutationResult TryUpdateAdminCommand(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection,
        int adminTypeId,
        EntityId homeColonyId,
        int commandPriority,
        bool autoAssign,
        int requiredBonusId,
        int secondaryBonusId,
        int tertiaryBonusId,
        int minimumRankPriority)
    {
        // All validation runs before the admin component is touched, so a rejected update changes
        // nothing on the entity.
        if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.AdminCommand)
            return new NavalOrganizationMutationResult(false, "Select an admin command before applying changes.", selection);

        if (!NavalOrganizationQueries.IsValidAdminType(adminTypeId))
            return new NavalOrganizationMutationResult(false, "Select a valid admin command type.", selection);

        // Inclusive ranges: priority 0..9 and minimum rank 0..11. Example: a priority of 10 or a
        // rank of -1 is refused with its own message.
        if (commandPriority is < 0 or > 9)
            return new NavalOrganizationMutationResult(false, "Priority must be between 0 and 9.", selection);

        if (minimumRankPriority is < 0 or > 11)
            return new NavalOrganizationMutationResult(false, "Minimum rank must be between 0 and 11.", selection);

        var normalizedRaceId = NormalizeEntityId(raceId);
        var adminEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (adminEntity is null || !adminEntity.Has<NavalAdminCommand>())
            return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

        ref var admin = ref adminEntity.Get<NavalAdminCommand>();
        // An invalid raceId skips the ownership test entirely; a valid one must equal the race
        // stored on the admin.
        if (normalizedRaceId != EntityId.Invalid && admin.RaceEntityId != normalizedRaceId.Id)
            return new NavalOrganizationMutationResult(false, "The selected admin command no longer belongs to the active race.", selection);

        // An empty home colony is allowed and stored as 0. A given one must be a colony, and when
        // a race is supplied it must be owned by that race.
        var normalizedHomeColonyId = NormalizeEntityId(homeColonyId);
        if (normalizedHomeColonyId != EntityId.Invalid)
        {
            var homeColony = NavalOrganizationQueries.ResolveEntity(world, normalizedHomeColonyId);
            if (homeColony is null || !homeColony.Has<ColonyComponent>())
                return new NavalOrganizationMutationResult(false, "Select a valid home colony.", selection);

            if (normalizedRaceId != EntityId.Invalid && homeColony.Get<ColonyComponent>().OwnerRaceId != normalizedRaceId)
                return new NavalOrganizationMutationResult(false, "The selected home colony belongs to a different race.", selection);
        }

        // Every field is written through the ref local, so the values land in the stored
        // component.
        admin.AdminTypeId = adminTypeId;
        admin.CommandPriority = commandPriority;
        admin.HomeColonyEntityId = normalizedHomeColonyId == EntityId.Invalid ? 0 : normalizedHomeColonyId.Id;
        admin.AutoAssign = autoAssign;
        admin.RequiredBonusId = requiredBonusId;
        admin.SecondaryBonusId = secondaryBonusId;
        admin.TertiaryBonusId = tertiaryBonusId;
        admin.MinimumRankPriority = minimumRankPriority;
        // Called after the fields are written, so the leader requirement and assignment name are
        // rebuilt from the new minimum rank and current name; the ref local is passed by value as
        // that updated copy.
        EnsureAdminLeaderTarget(adminEntity, admin);

        return new NavalOrganizationMutationResult(true, "Updated admin command settings.", selection);
    }

    public static NavalOrganizationMutationResult TryAddMovementOrder(IWorld world, NavalOrganizationSelection? selection, EntityId systemBodyId)
    {
        // The helper yields both the fleet entity and a copy of its FleetComponent; the copy
        // supplies the race and position used to resolve the destination.
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        var normalizedBodyId = NormalizeEntityId(systemBodyId);
        // Resolves the destination's coordinates and label for the fleet's race; the helper's
        // error text is returned unchanged when the body cannot be used.
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, NormalizeLongId(fleet.RaceEntityId), out var x, out var y, out var label, out _, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        // The next order index is one past the highest present. Example: indices 0, 1 and 4 give
        // 5; no waypoints give -1 + 1 = 0. Standalone waypoints with negative indices take part in
        // Max but cannot lift it above a real order.
        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        // Minimum distance 0.0 and delay 0 are passed, and no waypoint action is added, so this is
        // a plain move.
        NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0.0, 0);

        // A fleet whose speed is 0 or less is set to its maximum speed after the order is queued;
        // a fleet that already has a positive speed keeps it.
        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Added movement order to {label}.", selection);
    }

    public static NavalOrganizationMutationResult TryAddActionOrder(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId destinationId,
        int actionType,
        string? loadItemValue = null,
        IGameRegistry? registry = null,
        int quantity = 0,
        double minDistance = 0,
        int orderDelay = 0,
        int minQuantity = 0)
    {
        // Action type 0 is handled as a plain movement order, ignoring every optional parameter.
        if (actionType == 0)
            return TryAddMovementOrder(world, selection, destinationId);

        // Category and display name come from ActionDefinition. Transit-category actions go
        // through the shared waypoint helper with their own message and skip every check below.
        var category = ActionDefinition.GetCategory(actionType);
        var actionDisplayName = ActionDefinition.GetActionDisplayName(actionType);
        if (category == ActionCategory.Transit)
            return NavalOrganizationWaypoint.TryAddWaypointActionOrder(
                world,
                selection,
                destinationId,
                actionType,
                $"Queued {actionDisplayName.ToLowerInvariant()} order");

        // From here the path mirrors TryAddMovementOrder: resolve the fleet, then the destination,
        // before any action-specific validation.
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding an order.", selection);

        var normalizedDestId = NormalizeEntityId(destinationId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedDestId, NormalizeLongId(fleet.RaceEntityId), out var x, out var y, out var label, out _, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        // Only two groups are pre-validated: cargo actions that need no item selection and are not
        // unloads, and the ordnance codes 110, 112 and 141. Every other action is queued without a
        // check here.
        switch (category)
        {
            case ActionCategory.Cargo when !ActionDefinition.NeedsItemSelection(actionType) && !NavalOrganizationQueries.IsUnloadAction(actionType):
                {
                    // A failed cargo check returns its error while nothing has been created yet.
                    var (isActionValid, actionError) = NavalOrganizationQueries.ValidateCargoAction(world, fleetEntity.Id, normalizedDestId, actionType);
                    if (!isActionValid)
                        return new NavalOrganizationMutationResult(false, actionError!, selection);

                    break;
                }
            case ActionCategory.Ordnance 
                when actionType is 110 or 112 or 141:
                {
                    var ordnanceValidation = OrdnanceCargoOperationService.ValidateLoadFleetOrdnance(
                        world,
                        fleetEntity.Id,
                        normalizedDestId);
                    if (!ordnanceValidation.Success)
                        return new NavalOrganizationMutationResult(false, ordnanceValidation.Message, selection);
                    break;
                }
        }

        // The index is computed only after validation, so a refused order never consumes a slot in
        // the queue.
        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        // This waypoint carries the caller's minimum distance and delay, unlike the other order
        // builders in this class, which pass zeros.
        var waypointEntityId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedDestId, x, y, minDistance, orderDelay);

        // For these action types the waypoint also records the destination as a follow target, so
        // the fleet heads for where the target is now. This only happens when a destination
        // entity was given.
        if (actionType == 122 ||
            actionType == 167 ||
            actionType is 120 or 123)
        {
            // Without a destination entity there is nothing to follow, and the waypoint keeps only
            // its fixed coordinates.
            if (normalizedDestId != EntityId.Invalid)
            {
                // The waypoint just created is read back and its follow target set through a ref;
                // a null lookup skips this step without failing the order.
                var waypointEntity = world.GetEntity(waypointEntityId);
                if (waypointEntity is not null)
                {
                    ref var fwp = ref waypointEntity.Get<FleetWaypoint>();
                    fwp.FollowTargetEntityId = normalizedDestId.Id;
                }
            }
        }

        string? loadItemName = null;
        string? loadItemStringValue = null;
        // Item data is attached only when a value was given and the action type needs item
        // selection; otherwise both the name and the value stay null.
        if (!string.IsNullOrEmpty(loadItemValue) && ActionDefinition.NeedsItemSelection(actionType))
        {
            // The item name is found by rebuilding the same rows a picker would show and matching
            // each row's 'id' entry as a string. Example: value '12' matches a row whose id prints
            // as '12'; with no match the name stays null while the raw value is still stored.
            var loadItemRows = BuildLoadableItemRows(world, fleetEntity.Id, normalizedDestId, actionType, registry);
            loadItemName = loadItemRows.FirstOrDefault(r => (r["id"]?.ToString() ?? "") == loadItemValue)?["name"]?.ToString();
            loadItemStringValue = loadItemValue;
        }

        // Quantity and minimum quantity are forwarded as given; both default to 0 in the
        // signature.
        NavalOrganizationWaypoint.AddWaypointAction(world, waypointEntityId, actionType, loadItemName, loadItemStringValue,
            quantity, minQuantity);

        // Example: item 'X' with quantity 3 gives '<Action> - X x3'; a quantity of 1 or 0 adds no
        // suffix. The whole description is lowercased in the final message.
        var actionDescription = !string.IsNullOrEmpty(loadItemName)
            ? $"{actionDisplayName} - {loadItemName}{(quantity > 1 ? $" x{quantity}" : string.Empty)}"
            : $"{actionDisplayName}{(quantity > 1 ? $" x{quantity}" : string.Empty)}";

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Queued {actionDescription.ToLowerInvariant()} order to {label}.", selection);
    }

    /// <summary>
    /// Standard and squadron transit share one path; the flag only picks action code 70 or 71 and
    /// the message text.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddTransitOrder(IWorld world, NavalOrganizationSelection? selection, EntityId jumpPointId, bool squadronTransit)
        => NavalOrganizationWaypoint.TryAddWaypointActionOrder(
            world,
            selection,
            jumpPointId,
            squadronTransit ? 71 : 70,
            squadronTransit ? "Queued squadron transit order" : "Queued standard transit order");

    /// <summary>
    /// Uses action code 4 through the same helper as transit orders, so it is validated and queued
    /// by the same code.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddJumpPointStabilizationOrder(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId jumpPointId)
        => NavalOrganizationWaypoint.TryAddWaypointActionOrder(
            world,
            selection,
            jumpPointId,
            4,
            "Queued jump-point stabilization order");

    /// <summary>
    /// The colonist, mineral and installation builders below share one shape: resolve fleet,
    /// resolve destination, refuse site destinations, run the matching validator, append a waypoint
    /// at the next index with zero distance and delay, add one action, then restore speed.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddLoadColonistsOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        var normalizedBodyId = NormalizeEntityId(bodyId);
        var raceIdLong = NormalizeLongId(fleet.RaceEntityId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, raceIdLong, out var x, out var y, out var label, out var isSite, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        // Destinations that resolve as sites are refused, because this order needs a colony body.
        if (isSite)
            return new NavalOrganizationMutationResult(false, "Load Colonists orders require a colony body destination.", selection);

        // Validate cargo action eligibility
        var validation = ColonyWaypointSupport.ValidateLoadColonistsOrder(world, fleetEntity.Id, normalizedBodyId);
        if (!validation.Success)
            return new NavalOrganizationMutationResult(false, validation.ErrorMessage!, selection);

        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var createdWaypointId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0, 0);
        // The action code attached differs per builder: 6 here, 7 for unloading colonists, 90 and
        // 91 for minerals, 94 and 54 for installations.
        NavalOrganizationWaypoint.AddWaypointAction(world, createdWaypointId, 6);

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Queued colonist loading order to {label}.", selection);
    }

    /// <summary>
    /// Same flow as TryAddLoadColonistsOrder, with the unload validator and action code 7.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddUnloadColonistsOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        var normalizedBodyId = NormalizeEntityId(bodyId);
        var raceIdLong = NormalizeLongId(fleet.RaceEntityId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, raceIdLong, out var x, out var y, out var label, out var isSite, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        if (isSite)
            return new NavalOrganizationMutationResult(false, "Unload Colonists orders require a colony body destination.", selection);

        // Validate cargo action eligibility
        var validation = ColonyWaypointSupport.ValidateUnloadColonistsOrder(world, fleetEntity.Id, normalizedBodyId);
        if (!validation.Success)
            return new NavalOrganizationMutationResult(false, validation.ErrorMessage!, selection);

        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var createdWaypointId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0, 0);
        NavalOrganizationWaypoint.AddWaypointAction(world, createdWaypointId, 7);

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Queued colonist unloading order to {label}.", selection);
    }

    /// <summary>
    /// Same flow, validated by CargoOperationService and tagged with action code 90.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddLoadMineralsOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        var normalizedBodyId = NormalizeEntityId(bodyId);
        var raceIdLong = NormalizeLongId(fleet.RaceEntityId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, raceIdLong, out var x, out var y, out var label, out var isSite, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        if (isSite)
            return new NavalOrganizationMutationResult(false, "Load Minerals orders require a colony body destination.", selection);

        var validation = CargoOperationService.ValidateLoadFleetMinerals(world, fleetEntity.Id, normalizedBodyId);
        if (!validation.Success)
            return new NavalOrganizationMutationResult(false, validation.Message, selection);

        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var createdWaypointId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0, 0);
        NavalOrganizationWaypoint.AddWaypointAction(world, createdWaypointId, 90);

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Queued mineral loading order to {label}.", selection);
    }

    /// <summary>
    /// Same flow, validated by CargoOperationService and tagged with action code 91.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddUnloadMineralsOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        var normalizedBodyId = NormalizeEntityId(bodyId);
        var raceIdLong = NormalizeLongId(fleet.RaceEntityId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, raceIdLong, out var x, out var y, out var label, out var isSite, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        if (isSite)
            return new NavalOrganizationMutationResult(false, "Unload Minerals orders require a colony body destination.", selection);

        var validation = CargoOperationService.ValidateUnloadFleetMinerals(world, fleetEntity.Id, normalizedBodyId);
        if (!validation.Success)
            return new NavalOrganizationMutationResult(false, validation.Message, selection);

        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var createdWaypointId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0, 0);
        NavalOrganizationWaypoint.AddWaypointAction(world, createdWaypointId, 91);

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Queued mineral unloading order to {label}.", selection);
    }

    /// <summary>
    /// Same flow, validated by InstallationCargoOperationService and tagged with action code 94.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddLoadInstallationsOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        var normalizedBodyId = NormalizeEntityId(bodyId);
        var raceIdLong = NormalizeLongId(fleet.RaceEntityId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, raceIdLong, out var x, out var y, out var label, out var isSite, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        if (isSite)
            return new NavalOrganizationMutationResult(false, "Load Installations orders require a colony body destination.", selection);

        var validation = InstallationCargoOperationService.ValidateLoadFleetInstallations(world, fleetEntity.Id, normalizedBodyId);
        if (!validation.Success)
            return new NavalOrganizationMutationResult(false, validation.Message, selection);

        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var createdWaypointId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0, 0);
        NavalOrganizationWaypoint.AddWaypointAction(world, createdWaypointId, 94);

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Queued installation loading order to {label}.", selection);
    }

    /// <summary>
    /// Same flow, validated by InstallationCargoOperationService and tagged with action code 54.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddUnloadInstallationsOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        var normalizedBodyId = NormalizeEntityId(bodyId);
        var raceIdLong = NormalizeLongId(fleet.RaceEntityId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, raceIdLong, out var x, out var y, out var label, out var isSite, out var resolveError))
            return new NavalOrganizationMutationResult(false, resolveError!, selection);

        if (isSite)
            return new NavalOrganizationMutationResult(false, "Unload Installations orders require a colony body destination.", selection);

        var validation = InstallationCargoOperationService.ValidateUnloadFleetInstallations(world, fleetEntity.Id, normalizedBodyId);
        if (!validation.Success)
            return new NavalOrganizationMutationResult(false, validation.Message, selection);

        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var createdWaypointId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0, 0);
        NavalOrganizationWaypoint.AddWaypointAction(world, createdWaypointId, 54);

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Queued installation unloading order to {label}.", selection);
    }

    /// <summary>
    /// Ordnance orders go through TryAddActionOrder, whose ordnance validation covers codes 110 and
    /// 141 but not 111.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddLoadOrdnanceOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
        => TryAddActionOrder(world, selection, bodyId, 110);

    public static NavalOrganizationMutationResult TryAddUnloadOrdnanceOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
        => TryAddActionOrder(world, selection, bodyId, 111);

    public static NavalOrganizationMutationResult TryAddRefuelAndLoadOrdnanceOrder(IWorld world, NavalOrganizationSelection? selection, EntityId bodyId)
        => TryAddActionOrder(world, selection, bodyId, 141);

    /// <summary>
    /// bodyEntityId defaults to default(EntityId) and is normalised before use, so an omitted body
    /// becomes EntityId.Invalid.
    /// </summary>
    public static NavalOrganizationMutationResult TryAddMovementOrderAt(
        IWorld world,
        NavalOrganizationSelection? selection,
        double x,
        double y,
        EntityId bodyEntityId = default)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);

        // The index is taken before any coordinates are adjusted; only the fleet's existing
        // waypoints decide it.
        var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.Item2.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var normalizedBodyId = NormalizeEntityId(bodyEntityId);
        // The label is first derived from the clicked coordinates; it is replaced only if a body
        // id is given and resolves.
        var label = NavalOrganizationQueries.ResolveMovementDestinationLabel(world, normalizedBodyId, x, y, NormalizeLongId(fleet.RaceEntityId));
        // When the body resolves, its position replaces the clicked point so the order snaps to
        // the body; a failed resolve silently keeps both the click position and the body id.
        if (normalizedBodyId != EntityId.Invalid
            && NavalOrganizationQueries.TryResolveMovementDestination(world, fleet, normalizedBodyId, NormalizeLongId(fleet.RaceEntityId), out var updatedX, out var updatedY, out var resolvedLabel, out _, out _))
        {
            x = updatedX;
            y = updatedY;
            label = resolvedLabel;
        }

        // The normalised body id is stored even when it did not resolve, so the waypoint keeps
        // whatever reference the caller gave.
        NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex, normalizedBodyId, x, y, 0.0, 0);

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        return new NavalOrganizationMutationResult(true, $"Added movement order to {label}.", selection);
    }

    public static NavalOrganizationMutationResult TryRemoveLastMovementOrder(IWorld world, NavalOrganizationSelection? selection)
    {
        // Only the fleet copy is needed here, for the race used when building the label.
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var _, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before removing movement orders.", selection);

        // Standalone waypoints with negative indices are excluded. The last order is the highest
        // index, with ties sorted by entity id, so the larger id among equal indices is taken.
        var orderedEntries = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Where(entry => entry.Item2.OrderIndex >= 0)
            .OrderBy(entry => entry.Item2.OrderIndex)
            .ThenBy(entry => entry.Item1.Id)
            .ToList();
        if (orderedEntries.Count == 0)
            return new NavalOrganizationMutationResult(false, "The selected fleet has no movement orders to remove.", selection);

        // The label is resolved before destruction, since the waypoint's data is gone afterwards.
        var (waypointId, waypoint) = orderedEntries[^1];
        var label = NavalOrganizationQueries.ResolveMovementDestinationLabel(
            world,
            NormalizeLongId(waypoint.SystemBodyEntityId),
            waypoint.X,
            waypoint.Y,
            NormalizeLongId(fleet.RaceEntityId));

        // Actions go first, then the waypoint; renumbering afterwards closes the gap so indices
        // stay 0..n-1.
        DestroyWaypointWithActions(world, waypointId);
        NormalizeFleetWaypointOrderIndices(world, selection.Value.EntityId);
        return new NavalOrganizationMutationResult(true, $"Removed the last movement order ({label}).", selection);
    }

    public static NavalOrganizationMutationResult TryRemoveAllMovementOrders(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var _, out var _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before clearing movement orders.", selection);

        // Standalone waypoints are not part of the queue and survive the clear.
        var orderedEntries = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Where(entry => entry.Item2.OrderIndex >= 0)
            .ToList();
        if (orderedEntries.Count == 0)
            return new NavalOrganizationMutationResult(false, "The selected fleet has no movement orders to clear.", selection);

        foreach (var (waypointId, _) in orderedEntries)
            DestroyWaypointWithActions(world, waypointId);
        NormalizeFleetWaypointOrderIndices(world, selection.Value.EntityId);

        // Clearing the queue also removes any ActiveSurveyOrderComponent from the fleet; a fleet
        // without one is left as is.
        var fleetEntity = world.GetEntity(selection.Value.EntityId);
        if (fleetEntity is not null && fleetEntity.Has<ActiveSurveyOrderComponent>())
            fleetEntity.Remove<ActiveSurveyOrderComponent>();

        return new NavalOrganizationMutationResult(true, $"Cleared {orderedEntries.Count.ToString(CultureInfo.InvariantCulture)} movement orders.", selection);
    }

    public static NavalOrganizationMutationResult TryRepeatMovementOrders(
        IWorld world,
        NavalOrganizationSelection? selection,
        int repeatCount)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before repeating movement orders.", selection);

        // repeatCount is the total number of copies including the existing list, 1..100. Example:
        // three orders with a count of 3 append six waypoints indexed 3..8; a count of 1 appends
        // nothing yet still reports success.
        if (repeatCount is < 1 or > 100)
            return new NavalOrganizationMutationResult(false, "Repeat count must be between 1 and 100.", selection);

        // The queue is materialised into template records, actions included, before any waypoint
        // is created, so the copies do not feed back into what is being copied.
        var orderedEntries = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
            .Where(entry => entry.Item2.OrderIndex >= 0)
            .OrderBy(entry => entry.Item2.OrderIndex)
            .ThenBy(entry => entry.Item1.Id)
            .Select(entry => new FleetWaypointTemplateEntry(
                entry.Item2.SystemBodyEntityId,
                entry.Item2.X,
                entry.Item2.Y,
                entry.Item2.MinDistance,
                entry.Item2.OrderDelay,
                entry.Item2.FollowTargetEntityId,
                NavalOrganizationWaypoint.GetWaypointActions(world, entry.Item1)))
            .ToList();
        if (orderedEntries.Count == 0)
            return new NavalOrganizationMutationResult(false, "The selected fleet has no movement orders to repeat.", selection);

        // With two or more orders, the first and last destinations must lie in the same system
        // whenever both resolve to one; if either fails to resolve the check is skipped.
        if (orderedEntries.Count > 1)
        {
            var startSystemEntityId = orderedEntries[0].SystemBodyEntityId;
            var endSystemEntityId = orderedEntries[^1].SystemBodyEntityId;
            var resolvedStartSystemId = NavalOrganizationQueries.ResolveSystemForBody(world, NormalizeLongId(startSystemEntityId));
            var resolvedEndSystemId = NavalOrganizationQueries.ResolveSystemForBody(world, NormalizeLongId(endSystemEntityId));
            if (resolvedStartSystemId != EntityId.Invalid
                && resolvedEndSystemId != EntityId.Invalid
                && resolvedStartSystemId != resolvedEndSystemId)
            {
                return new NavalOrganizationMutationResult(false, "Start and end systems must match for repeat orders.", selection);
            }
        }

        // New indices continue from the count of current orders, which is the next free slot when
        // the queue is already numbered 0..n-1.
        var nextSequenceIndex = orderedEntries.Count;
        for (var repeatIndex = 1; repeatIndex < repeatCount; repeatIndex++)
        {
            foreach (var orderedEntry in orderedEntries)
            {
                var waypointId = NavalOrganizationWaypoint.CreateWaypoint(
                    world,
                    selection.Value.EntityId,
                    nextSequenceIndex,
                    NormalizeLongId(orderedEntry.SystemBodyEntityId),
                    orderedEntry.X,
                    orderedEntry.Y,
                    orderedEntry.MinDistance,
                    orderedEntry.OrderDelay);
                // CreateWaypoint takes no follow target, so it is copied onto the new waypoint
                // afterwards; the lookup is of the entity created on the line above.
                world.GetEntity(waypointId)!.Get<FleetWaypoint>().FollowTargetEntityId = orderedEntry.FollowTargetEntityId;

                // Each copied action keeps its type, item name, item id, quantity and minimum
                // quantity.
                foreach (var action in orderedEntry.Actions)
                    NavalOrganizationWaypoint.AddWaypointAction(world, waypointId, action.ActionType, action.GetItemName(), action.GetItemId(), action.Quantity, action.MinQuantity);

                nextSequenceIndex++;
            }
        }

        return new NavalOrganizationMutationResult(
            true,
            $"Repeated the current movement order list to {repeatCount.ToString(CultureInfo.InvariantCulture)} total copies.",
            selection);
    }

    public static NavalOrganizationMutationResult TryReorderWaypoint(
        IWorld world,
        NavalOrganizationSelection? selection,
        long waypointId,
        int newSequenceIndex)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before reordering waypoints.", selection);

        var fleetId = selection!.Value.EntityId;
        // The waypoint id arrives as a raw long and is rebuilt with generation 0.
        var wpEntityId = new EntityId(waypointId, 0);
        var wpEntity = world.GetEntity(wpEntityId);

        if (wpEntity is null || !wpEntity.Has<FleetWaypoint>())
            return new NavalOrganizationMutationResult(false, "Waypoint not found.", selection);

        ref var wp = ref wpEntity.Get<FleetWaypoint>();
        // A waypoint owned by another fleet is refused, so one fleet's queue cannot be edited
        // through another fleet's selection.
        if (wp.FleetEntityId != fleetId.Id)
            return new NavalOrganizationMutationResult(false, "Waypoint does not belong to the selected fleet.", selection);

        // Get the fleet's queued orders sorted by current index; free waypoints (negative index)
        // are no orders and keep their index.
        var orderedEntries = NavalOrganizationWaypoint
            .GetFleetWaypointEntries(world, fleetId)
            .Where(e => e.Item2.OrderIndex >= 0)
            .OrderBy(e => e.Item2.OrderIndex)
            .ThenBy(e => e.Item1.Id)
            .ToList();

        var currentIndex = orderedEntries.FindIndex(e => e.Item1 == wpEntityId);
        if (currentIndex < 0)
            return new NavalOrganizationMutationResult(false, "Waypoint not found in queue.", selection);

        // newSequenceIndex is a position in the sorted queue, 0..Count-1, not a stored index
        // value.
        if (newSequenceIndex < 0 || newSequenceIndex >= orderedEntries.Count)
            return new NavalOrganizationMutationResult(false, $"Sequence index must be between 0 and {orderedEntries.Count - 1}.", selection);

        // Remove and re-insert at new position
        orderedEntries.RemoveAt(currentIndex);
        // Only Item1 of each tuple is read in the loop below, so the component value stored
        // alongside it is never written back.
        orderedEntries.Insert(newSequenceIndex, (wpEntityId, wp));

        // Normalize order indices
        for (var i = 0; i < orderedEntries.Count; i++)
        {
            // Every queued order is rewritten with its list position. Example: queue A, B, C, D
            // with A moved to position 2 becomes B=0, C=1, A=2, D=3.
            var entry = world.GetEntity(orderedEntries[i].Item1);
            if (entry is not null && entry.Has<FleetWaypoint>())
                entry.Get<FleetWaypoint>().OrderIndex = i;
        }

        return new NavalOrganizationMutationResult(true, "Waypoint reordered.", selection);
    }

    public static NavalOrganizationMutationResult TryCreateFleetWaypoint(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet first.", selection);

        // The default name is built from the fleet id and name, and the standalone waypoint is
        // placed at the fleet's current position.
        var defaultName = NavalOrganizationWaypoint.BuildWaypointName(world, fleetEntity.Id.Id, (string)fleet.Name);

        return NavalOrganizationWaypoint.CreateFleetWaypointEntity(
            world,
            fleetEntity.Id.Id,
            fleet.RaceEntityId,
            defaultName,
            fleet.X,
            fleet.Y);
    }

    public static NavalOrganizationMutationResult TryCreateFleetWaypointAt(IWorld world, long fleetId, double x, double y)
    {
        // Takes a raw fleet id, rebuilt with generation 0, and places the waypoint at the given
        // coordinates instead of the fleet's.
        var fleetEntity = world.GetEntity(new Torlavan.Api.EntityId(fleetId, 0));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return new NavalOrganizationMutationResult(false, "Fleet not found.");

        var fleet = fleetEntity.Get<FleetComponent>();
        var defaultName = NavalOrganizationWaypoint.BuildWaypointName(world, fleetId, (string)fleet.Name);

        return NavalOrganizationWaypoint.CreateFleetWaypointEntity(
            world,
            fleetId,
            fleet.RaceEntityId,
            defaultName,
            x,
            y);
    }

    public static NavalOrganizationMutationResult TryRenameFleetWaypoint(IWorld world, EntityId waypointId, string newName)
    {
        var wpEntity = world.GetEntity(waypointId);
        // Both the waypoint and its details component are required, since the name is stored in
        // the details.
        if (wpEntity is null || !wpEntity.Has<FleetWaypoint>() || !wpEntity.Has<FleetWaypointDetails>())
            return new NavalOrganizationMutationResult(false, "Waypoint not found.");

        // Names are trimmed and a blank result is refused; no uniqueness check is made.
        var trimmed = newName.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return new NavalOrganizationMutationResult(false, "Name cannot be empty.");

        ref var details = ref wpEntity.Get<FleetWaypointDetails>();
        details.Name = trimmed;

        SyncMetadataName(wpEntity, trimmed);

        return new NavalOrganizationMutationResult(true, $"Waypoint renamed to {trimmed}.");
    }

    public static NavalOrganizationMutationResult TryMoveFleetWaypoint(IWorld world, EntityId waypointId, double x, double y)
    {
        var wpEntity = world.GetEntity(waypointId);
        if (wpEntity is null || !wpEntity.Has<FleetWaypoint>())
            return new NavalOrganizationMutationResult(false, "Waypoint not found.");

        // Coordinates are written through the ref before deciding which kind of waypoint this is,
        // so both branches start from the new position.
        ref var wp = ref wpEntity.Get<FleetWaypoint>();
        wp.X = x;
        wp.Y = y;

        // A non-negative OrderIndex marks a queued order; a negative one marks a standalone
        // waypoint.
        if (wp.OrderIndex >= 0)
        {
            // Fleet order waypoint — set coordinates, clear body binding, bump revision.
            wp.SystemBodyEntityId = 0;
            WaypointCreationSupport.BumpFleetOrderRevision(world, new EntityId(wp.FleetEntityId, 0));
        }
        else
        {
            // Standalone waypoint — update any linked move-order coordinates.
            var movedId = waypointId.Id;
            // Queued move orders point at a standalone waypoint through SystemBodyEntityId, so
            // every order holding this waypoint's id gets the new coordinates; the HashSet makes
            // each affected fleet's revision bump happen once.
            var affectedFleetIds = new HashSet<long>();

            world.ForEach<FleetWaypoint>((EntityId _, ref FleetWaypoint orderWp) =>
            {
                if (orderWp.OrderIndex >= 0 && orderWp.SystemBodyEntityId == movedId)
                {
                    orderWp.X = x;
                    orderWp.Y = y;
                    affectedFleetIds.Add(orderWp.FleetEntityId);
                }
            });

            foreach (var fleetId in affectedFleetIds)
                WaypointCreationSupport.BumpFleetOrderRevision(world, new EntityId(fleetId, 0));
        }

        return new NavalOrganizationMutationResult(true, "Waypoint moved.");
    }

    public static NavalOrganizationMutationResult TryRemoveMovementWaypoint(IWorld world, EntityId waypointId)
    {
        var wpEntity = world.GetEntity(waypointId);
        if (wpEntity is null || !wpEntity.Has<FleetWaypoint>())
            return new NavalOrganizationMutationResult(false, "Waypoint not found.");

        var wp = wpEntity.Get<FleetWaypoint>();
        // Standalone waypoints are refused here and must go through TryRemoveFleetWaypoint
        // instead.
        if (wp.OrderIndex < 0)
            return new NavalOrganizationMutationResult(false, "Use remove_fleet_waypoint for standalone waypoints.");

        // The fleet id is read before destruction, since the component is gone afterwards.
        var fleetId = new EntityId(wp.FleetEntityId, 0);
        DestroyWaypointWithActions(world, waypointId);
        NormalizeFleetWaypointOrderIndices(world, fleetId);
        return new NavalOrganizationMutationResult(true, "Movement order removed.");
    }

    public static NavalOrganizationMutationResult TryRemoveFleetWaypoint(IWorld world, EntityId waypointId)
    {
        var wpEntity = world.GetEntity(waypointId);
        if (wpEntity is null || !wpEntity.Has<FleetWaypoint>())
            return new NavalOrganizationMutationResult(false, "Waypoint not found.");

        var wp = wpEntity.Get<FleetWaypoint>();
        // Only an index of exactly -1 counts as standalone here; any other value is refused.
        if (wp.OrderIndex != -1)
            return new NavalOrganizationMutationResult(false, "Only standalone waypoints can be removed from the map.");

        var affectedFleetIds = new HashSet<long>();
        var moveOrderIds = new List<EntityId>();
        // Queued orders that target this waypoint through SystemBodyEntityId are collected first
        // and then destroyed with their actions, so no order is left pointing at a missing
        // waypoint.
        world.ForEach<FleetWaypoint>((EntityId moveWpId, ref FleetWaypoint moveWp) =>
        {
            if (moveWp.OrderIndex >= 0 && moveWp.SystemBodyEntityId == waypointId.Id)
            {
                affectedFleetIds.Add(moveWp.FleetEntityId);
                moveOrderIds.Add(moveWpId);
            }
        });

        foreach (var wpId in moveOrderIds)
            DestroyWaypointWithActions(world, wpId);

        // Each fleet that lost orders is renumbered once.
        foreach (var fleetEntityId in affectedFleetIds)
            NormalizeFleetWaypointOrderIndices(world, new EntityId(fleetEntityId, 0));

        // The standalone waypoint itself is destroyed last, after the orders that referenced it.
        world.DestroyEntity(waypointId);
        return new NavalOrganizationMutationResult(true, "Waypoint removed.");
    }

    public static NavalOrganizationMutationResult TryAddStandingOrder(IWorld world, NavalOrganizationSelection? selection, AuroraStandingOrder orderType)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a standing order.", selection);

        if (!NavalOrganizationQueries.IsValidStandingOrder(orderType))
            return new NavalOrganizationMutationResult(false, "Select a valid standing order type.", selection);

        // Standing and conditional orders share one index sequence, so a new order goes one past
        // the highest of either kind. Example: a standing order at 0 and a conditional at 1 give
        // index 2.
        var orderIndex = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;
        // Each order is its own entity, tied to the fleet only by the raw fleet id it stores.
        var entity = world.CreateEntity();
        entity.Set(new FleetStandingOrder
        {
            FleetEntityId = selection!.Value.EntityId.Id,
            OrderIndex = orderIndex,
            StandingOrderType = (int)orderType
        });

        return new NavalOrganizationMutationResult(
            true,
            $"Added standing order '{FleetOrderRegistry.GetDisplayName(orderType)}'.",
            selection);
    }

    public static NavalOrganizationMutationResult TryAddConditionalStandingOrder(
        IWorld world,
        NavalOrganizationSelection? selection,
        AuroraStandingOrder orderType,
        AuroraFleetCondition conditionType,
        bool createFleetWaypoint)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a conditional order.", selection);

        if (!NavalOrganizationQueries.IsValidStandingOrder(orderType))
            return new NavalOrganizationMutationResult(false, "Select a valid standing order type.", selection);

        // Checks run fleet, order type, then condition, and nothing is created until all three
        // pass.
        if (!NavalOrganizationQueries.IsValidStandingCondition(conditionType))
            return new NavalOrganizationMutationResult(false, "Select a valid fleet condition.", selection);

        var orderIndex = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId)
            .Select(entry => entry.OrderIndex)
            .DefaultIfEmpty(-1)
            .Max() + 1;

        var entity = world.CreateEntity();
        entity.Set(new FleetConditionalOrder
        {
            FleetEntityId = selection!.Value.EntityId.Id,
            OrderIndex = orderIndex,
            StandingOrderType = (int)orderType,
            ConditionType = (int)conditionType,
            CreateFleetWaypoint = createFleetWaypoint
        });

        return new NavalOrganizationMutationResult(
            true,
            $"Added conditional order '{FleetOrderRegistry.GetDisplayName(orderType)}' with condition '{FleetOrderRegistry.GetDisplayName(conditionType)}'.",
            selection);
    }

    public static NavalOrganizationMutationResult TryMoveStandingOrderUp(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId orderEntityId)
        => TryReorderStandingOrder(world, selection, orderEntityId, moveUp: true);

    public static NavalOrganizationMutationResult TryMoveStandingOrderDown(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId orderEntityId)
        => TryReorderStandingOrder(world, selection, orderEntityId, moveUp: false);

    public static NavalOrganizationMutationResult TryDeleteStandingOrder(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId orderEntityId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before deleting a standing order.", selection);

        // The list is materialised before searching, and the target id is normalised so a
        // generation mismatch does not hide the order. An entry whose Id is EntityId.Invalid is
        // treated as not found.
        var entry = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId)
            .ToList()
            .FirstOrDefault(order => order.Id == NormalizeEntityId(orderEntityId));
        if (entry.Id == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "Select an assigned standing order first.", selection);

        world.DestroyEntity(entry.Id);
        // Remaining orders of both kinds are renumbered so indices stay contiguous.
        NormalizeStandingOrderIndices(world, selection.Value.EntityId);

        return new NavalOrganizationMutationResult(
            true,
            $"Deleted standing order '{FleetOrderRegistry.GetDisplayName((AuroraStandingOrder)entry.StandingOrderType)}'.",
            selection);
    }

    public static NavalOrganizationMutationResult TryDeleteAllStandingOrders(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before clearing standing orders.", selection);

        var entries = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId).ToList();
        if (entries.Count == 0)
            return new NavalOrganizationMutationResult(false, "The selected fleet has no standing orders to clear.", selection);

        // No renumbering is needed afterwards, since no orders remain.
        foreach (var entry in entries)
            world.DestroyEntity(entry.Id);

        return new NavalOrganizationMutationResult(
            true,
            $"Cleared {entries.Count.ToString(CultureInfo.InvariantCulture)} standing orders.",
            selection);
    }

    public static NavalOrganizationMutationResult TryCreateStandingOrderTemplate(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection,
        string? templateName)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before saving a standing-order template.", selection);

        var normalizedRaceId = NormalizeEntityId(raceId);
        if (normalizedRaceId == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "Select a player-controlled race before saving a template.", selection);

        var trimmedName = templateName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            return new NavalOrganizationMutationResult(false, "Enter a template name before saving.", selection);

        // Orders are saved in display order: by index, then by entity id for ties.
        var orderedEntries = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId)
            .OrderBy(entry => entry.OrderIndex)
            .ThenBy(entry => entry.Id.Id)
            .ToList();
        if (orderedEntries.Count == 0)
            return new NavalOrganizationMutationResult(false, "The selected fleet has no standing orders to save.", selection);

        var duplicateExists = false;
        // Template names must be unique per race, compared trimmed and case-insensitively; once
        // the flag is set, later matches change nothing.
        world.ForEach<Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate>((EntityId _, ref Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate template) =>
        {
            if (!duplicateExists
                && template.RaceEntityId == normalizedRaceId.Id
                && string.Equals(template.Name.ToString().Trim(), trimmedName, StringComparison.OrdinalIgnoreCase))
                duplicateExists = true;
        });
        if (duplicateExists)
            return new NavalOrganizationMutationResult(false, $"A standing-order template named '{trimmedName}' already exists.", selection);

        // The serialised form is a '|'-separated token list in the shape
        // TryParseStandingOrderTemplate reads; more than 512 characters is refused before anything
        // is created.
        var serialized = NavalOrganizationQueries.SerializeStandingOrderTemplate(orderedEntries);
        if (serialized.Length > 512)
            return new NavalOrganizationMutationResult(false, "The current standing-order set is too large to store in a single template.", selection);

        var templateEntity = world.CreateEntity();
        // The name is stored trimmed, matching how the duplicate check compares names.
        templateEntity.Set(new Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate
        {
            RaceEntityId = normalizedRaceId.Id,
            Name = trimmedName,
            OrderData = serialized
        });

        return new NavalOrganizationMutationResult(true, $"Saved standing-order template '{trimmedName}'.", selection);
    }

    public static NavalOrganizationMutationResult TryLoadStandingOrderTemplate(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId templateId)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before loading a standing-order template.", selection);

        var normalizedTemplateId = NormalizeEntityId(templateId);
        var template = NavalOrganizationQueries.ResolveEntity(world, normalizedTemplateId);
        // An invalid id, a missing entity and a missing component all give the same message.
        if (normalizedTemplateId == EntityId.Invalid
            || template is null
            || !template.Has<Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate>())
        {
            return new NavalOrganizationMutationResult(false, "Select a valid standing-order template.", selection);
        }

        var templateComponent = template.Get<Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate>();
        // Parsed before the fleet's orders are deleted, so an invalid template leaves the existing
        // orders in place.
        if (!TryParseStandingOrderTemplate(templateComponent.OrderData.ToString(), out var entries))
            return new NavalOrganizationMutationResult(false, "The selected standing-order template is invalid.", selection);

        // All current standing and conditional orders are destroyed; the template then replaces
        // them in its stored order. An empty template clears the fleet's orders and still
        // succeeds.
        foreach (var orderEntry in NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId))
            world.DestroyEntity(orderEntry.Id);

        // Numbering restarts at 0 and is shared across both kinds, matching the shared sequence
        // used when orders are added one at a time.
        var orderIndex = 0;
        foreach (var entry in entries)
        {
            if (entry.IsConditional)
            {
                var conditionalEntity = world.CreateEntity();
                conditionalEntity.Set(new FleetConditionalOrder
                {
                    FleetEntityId = selection!.Value.EntityId.Id,
                    OrderIndex = orderIndex,
                    StandingOrderType = entry.StandingOrderType,
                    ConditionType = entry.ConditionType,
                    CreateFleetWaypoint = entry.CreateFleetWaypoint
                });
            }
            else
            {
                var standardEntity = world.CreateEntity();
                standardEntity.Set(new FleetStandingOrder
                {
                    FleetEntityId = selection!.Value.EntityId.Id,
                    OrderIndex = orderIndex,
                    StandingOrderType = entry.StandingOrderType
                });
            }

            orderIndex++;
        }

        var loadedName = templateComponent.Name.ToString().Trim();
        return new NavalOrganizationMutationResult(true, $"Loaded standing-order template '{loadedName}'.", selection);
    }

    public static NavalOrganizationMutationResult TryDeleteStandingOrderTemplate(
        IWorld world,
        EntityId raceId,
        EntityId templateId,
        NavalOrganizationSelection? selection)
    {
        var normalizedRaceId = NormalizeEntityId(raceId);
        var normalizedTemplateId = NormalizeEntityId(templateId);
        var template = NavalOrganizationQueries.ResolveEntity(world, normalizedTemplateId);
        if (normalizedTemplateId == EntityId.Invalid
            || template is null
            || !template.Has<Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate>())
        {
            return new NavalOrganizationMutationResult(false, "Select a valid standing-order template.", selection);
        }

        var templateComponent = template.Get<Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate>();
        // Race ownership is checked only when a valid race id is supplied.
        if (normalizedRaceId != EntityId.Invalid && templateComponent.RaceEntityId != normalizedRaceId.Id)
            return new NavalOrganizationMutationResult(false, "The selected template belongs to a different race.", selection);

        // The name is captured before destruction, falling back to 'Template <id>'.
        var templateName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(templateComponent.Name.ToString(), $"Template {normalizedTemplateId.Id}");
        world.DestroyEntity(normalizedTemplateId);
        return new NavalOrganizationMutationResult(true, $"Deleted standing-order template '{templateName}'.", selection);
    }

    public static NavalOrganizationMutationResult TryAssignBestAdminCommander(IWorld world, EntityId raceId, NavalOrganizationSelection? selection)
    {
        if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.AdminCommand)
            return new NavalOrganizationMutationResult(false, "Select an admin command before assigning a commander.", selection);

        var adminEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (adminEntity is null || !adminEntity.Has<NavalAdminCommand>())
            return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

        ref var admin = ref adminEntity.Get<NavalAdminCommand>();
        // The leader target is rebuilt first so the command carries its current requirement when
        // the assignment helper runs.
        EnsureAdminLeaderTarget(adminEntity, admin);
        // The current commander is unassigned before the search, so when no match is found the
        // command is left empty.
        ClearLeaderAssignmentFromTarget(world, selection.Value.EntityId);

        // The selected command is filled whether or not it is marked for auto-assignment. A false
        // result and zero assignments are both reported as no match.
        if (!NavalOrganizationQueries.TryAssignAvailableNavalLeaders(world, NormalizeEntityId(raceId), new[] { selection.Value.EntityId }, vacanciesOnly: false, autoAssignOnly: false, out var assignedCount, out _) || assignedCount == 0)
            return new NavalOrganizationMutationResult(false, "No available naval commander matched the selected admin command.", selection);

        return new NavalOrganizationMutationResult(true, "Assigned the best available naval commander.", selection);
    }

    public static NavalOrganizationMutationResult TryAssignAdminVacancies(IWorld world, EntityId raceId, NavalOrganizationSelection? selection)
    {
        var normalizedRaceId = NormalizeEntityId(raceId);
        if (normalizedRaceId == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "Select a player-controlled race first.", selection);

        // Vacancy filling looks at all of the race's admin commands but fills only those without a
        // commander.
        if (!NavalOrganizationQueries.TryAssignAvailableNavalLeaders(
                world,
                normalizedRaceId,
                NavalOrganizationQueries.GetAdminIdsForRace(world, normalizedRaceId),
                vacanciesOnly: true,
                autoAssignOnly: false,
                out var assignedCount,
                out var remainingMismatches))
        {
            return new NavalOrganizationMutationResult(false, "No naval admin commands were available for vacancy assignment.", selection);
        }

        // A helper failure and zero filled vacancies give different messages, so the user can tell
        // no commands from no candidates.
        if (assignedCount == 0)
            return new NavalOrganizationMutationResult(false, "No vacant admin commands could be filled from the available naval commanders.", selection);

        // Example: three filled and two still open gives 'Assigned commanders to 3 vacant admin
        // commands; 2 remain vacant.'
        var detail = remainingMismatches > 0
            ? $"Assigned commanders to {assignedCount} vacant admin commands; {remainingMismatches} remain vacant."
            : $"Assigned commanders to {assignedCount} vacant admin commands.";
        return new NavalOrganizationMutationResult(true, detail, selection);
    }
    public static NavalOrganizationMutationResult TryReassignAllAdminCommanders(IWorld world, EntityId raceId, NavalOrganizationSelection? selection)
    {
        var normalizedRaceId = NormalizeEntityId(raceId);
        if (normalizedRaceId == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "Select a player-controlled race first.", selection);

        // Materialised because the list is used twice, once to clear and once to assign.
        var adminIds = NavalOrganizationQueries.GetAdminIdsForRace(world, normalizedRaceId).ToList();
        if (adminIds.Count == 0)
            return new NavalOrganizationMutationResult(false, "No naval admin commands are available for reassignment.", selection);

        // Every admin of the race is emptied first, so the assignment pass sees all commands as
        // vacancies; if it then fails, all of them are left empty.
        foreach (var adminId in adminIds)
            ClearLeaderAssignmentFromTarget(world, adminId);

        if (!NavalOrganizationQueries.TryAssignAvailableNavalLeaders(world, normalizedRaceId, adminIds, vacanciesOnly: false, autoAssignOnly: false, out var assignedCount, out var remainingMismatches) || assignedCount == 0)
            return new NavalOrganizationMutationResult(false, "No available naval commanders could be assigned after clearing current admin assignments.", selection);

        var detail = remainingMismatches > 0
            ? $"Reassigned {assignedCount} admin commanders; {remainingMismatches} commands remain vacant."
            : $"Reassigned {assignedCount} admin commanders.";
        return new NavalOrganizationMutationResult(true, detail, selection);
    }

    public static NavalOrganizationMutationResult TryCreateNode(
        IWorld world,
        EntityId raceId,
        NavalOrganizationCreateType createType,
        NavalOrganizationSelection? selection,
        string? requestedName)
    {
        var normalizedRaceId = NormalizeEntityId(raceId);
        if (normalizedRaceId == EntityId.Invalid)
            return new NavalOrganizationMutationResult(false, "Select a player-controlled race first.");

        // Trimmed once; each branch falls back to its default or suggested name when the result is
        // blank.
        var trimmedName = requestedName?.Trim();

        switch (createType)
        {
            case NavalOrganizationCreateType.Fleet:
                {
                    if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.AdminCommand)
                        return new NavalOrganizationMutationResult(false, "Select an admin command before creating a fleet.", selection);

                    var adminEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                    if (adminEntity is null || !adminEntity.Has<NavalAdminCommand>())
                        return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

                    // A stored home colony of 0 falls back to the race's home colony from
                    // AdminCommandSeedingSystem.
                    var homeColonyId = NormalizeLongId(adminEntity.Get<NavalAdminCommand>().HomeColonyEntityId);
                    if (homeColonyId == EntityId.Invalid)
                        homeColonyId = AdminCommandSeedingSystem.FindHomeColonyId(world, normalizedRaceId);

                    // The parent admin is expanded so the new fleet is visible in the tree.
                    adminEntity.Get<NavalAdminCommand>().ExpandedInTree = true;

                    var fleetName = NavalOrganizationQueries.MakeUniqueName(
                        world,
                        normalizedRaceId,
                        NavalOrganizationNodeType.Fleet,
                        string.IsNullOrWhiteSpace(trimmedName) ? DefaultFleetName : trimmedName!);
                    // The result selects the new fleet, so the view moves to it.
                    var fleetEntityId = FleetFactory.CreateFleet(world, fleetName, normalizedRaceId, selection.Value.EntityId, homeColonyId);
                    return new NavalOrganizationMutationResult(
                        true,
                        $"Created fleet '{fleetName}'.",
                        new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetEntityId));
                }

            case NavalOrganizationCreateType.SubFleet:
                {
                    // Sub-fleets can be created directly under a fleet or nested under another
                    // sub-fleet.
                    if (selection is null || selection.Value.NodeType is not (NavalOrganizationNodeType.Fleet or NavalOrganizationNodeType.SubFleet))
                        return new NavalOrganizationMutationResult(false, "Select a fleet or sub-fleet before creating a sub-fleet.", selection);

                    var subFleetName = NavalOrganizationQueries.MakeUniqueName(
                        world,
                        normalizedRaceId,
                        NavalOrganizationNodeType.SubFleet,
                        string.IsNullOrWhiteSpace(trimmedName) ? DefaultSubFleetName : trimmedName!);

                    EntityId parentFleetId;
                    long parentSubFleetId;
                    long anchorFleetId;

                    // Under a fleet, parent and anchor are both that fleet and there is no parent
                    // sub-fleet.
                    if (selection.Value.NodeType == NavalOrganizationNodeType.Fleet)
                    {
                        parentFleetId = selection.Value.EntityId;
                        parentSubFleetId = 0;
                        anchorFleetId = selection.Value.EntityId.Id;
                    }
                    else
                    {
                        var parentSubEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                        if (parentSubEntity is null || !parentSubEntity.Has<SubFleet>())
                            return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");

                        var parentSub = parentSubEntity.Get<SubFleet>();
                        // Under a sub-fleet, the parent fleet is the sub's parent fleet, or its
                        // anchor when that is 0, and the anchor is inherited. Example: fleet 10,
                        // sub 20 (parent 10, anchor 10), then a sub under 20 gets parent fleet 10,
                        // parent sub 20, anchor 10.
                        parentFleetId = NormalizeLongId(parentSub.ParentFleetEntityId != 0
                            ? parentSub.ParentFleetEntityId
                            : parentSub.AnchorFleetEntityId);
                        parentSubFleetId = selection.Value.EntityId.Id;
                        anchorFleetId = parentSub.AnchorFleetEntityId != 0
                            ? parentSub.AnchorFleetEntityId
                            : parentFleetId.Id;
                    }

                    var subEntity = world.CreateEntity();
                    subEntity.Set(new SubFleet
                    {
                        ParentFleetEntityId = parentFleetId.Id,
                        ParentSubFleetEntityId = parentSubFleetId,
                        AnchorFleetEntityId = anchorFleetId,
                        Name = subFleetName
                    });
                    // Metadata is set so lists reading MetadataComponent show the new sub-fleet's
                    // name.
                    SyncMetadataName(subEntity, subFleetName);

                    return new NavalOrganizationMutationResult(
                        true,
                        $"Created sub-fleet '{subFleetName}'.",
                        new NavalOrganizationSelection(NavalOrganizationNodeType.SubFleet, NormalizeEntityId(subEntity.Id)));
                }

            case NavalOrganizationCreateType.Squadron:
                {
                    // A squadron hangs off the selected ship through ParentShipEntityId; no ships
                    // are moved into it here.
                    if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.Ship)
                        return new NavalOrganizationMutationResult(false, "Select a ship before creating a squadron.", selection);

                    var shipEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                    if (shipEntity is null || !shipEntity.Has<ShipInstance>())
                        return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");

                    // The suggestion is computed even when the user typed a name, then whichever
                    // name is chosen is made unique for the race.
                    var suggestedName = NavalOrganizationQueries.BuildSuggestedSquadronName(world, selection);
                    var squadronName = NavalOrganizationQueries.MakeUniqueName(
                        world,
                        normalizedRaceId,
                        NavalOrganizationNodeType.Squadron,
                        string.IsNullOrWhiteSpace(trimmedName) ? suggestedName : trimmedName!);
                    var squadronEntity = world.CreateEntity();
                    squadronEntity.Set(new Squadron { ParentShipEntityId = selection.Value.EntityId.Id, Name = squadronName });
                    SyncMetadataName(squadronEntity, squadronName);

                    return new NavalOrganizationMutationResult(
                        true,
                        $"Created squadron '{squadronName}'.",
                        new NavalOrganizationSelection(NavalOrganizationNodeType.Squadron, NormalizeEntityId(squadronEntity.Id)));
                }

            case NavalOrganizationCreateType.AdminCommand:
                {
                    if (selection is null || selection.Value.NodeType != NavalOrganizationNodeType.AdminCommand)
                        return new NavalOrganizationMutationResult(false, "Select an admin command before creating a child command.", selection);

                    var parentAdminEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
                    if (parentAdminEntity is null || !parentAdminEntity.Has<NavalAdminCommand>())
                        return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");

                    // Copied by value and only read, for defaults.
                    var parentAdmin = parentAdminEntity.Get<NavalAdminCommand>();
                    var adminName = NavalOrganizationQueries.MakeUniqueName(
                        world,
                        normalizedRaceId,
                        NavalOrganizationNodeType.AdminCommand,
                        string.IsNullOrWhiteSpace(trimmedName) ? DefaultAdminName : trimmedName!);
                    var adminEntity = world.CreateEntity();
                    // The child inherits type, race, home colony and priority from its parent; the
                    // three bonus ids are fixed defaults rather than copied.
                    adminEntity.Set(new NavalAdminCommand
                    {
                        Name = adminName,
                        AdminTypeId = parentAdmin.AdminTypeId,
                        RaceEntityId = parentAdmin.RaceEntityId,
                        ParentAdminEntityId = selection.Value.EntityId.Id,
                        HomeColonyEntityId = parentAdmin.HomeColonyEntityId,
                        CommandPriority = parentAdmin.CommandPriority,
                        RequiredBonusId = (int)AdminBonusType.Combat_Bombardment,
                        SecondaryBonusId = (int)AdminBonusType.Naval_Command,
                        TertiaryBonusId = (int)AdminBonusType.Ship_Maintenance,
                        ExpandedInTree = true
                    });
                    // The leader target is built from the freshly stored component, so its
                    // assignment name matches the new admin.
                    EnsureAdminLeaderTarget(adminEntity, adminEntity.Get<NavalAdminCommand>());
                    SyncMetadataName(adminEntity, adminName);
                    // The parent is expanded through a fresh Get so the new child shows in the
                    // tree.
                    parentAdminEntity.Get<NavalAdminCommand>().ExpandedInTree = true;

                    return new NavalOrganizationMutationResult(
                        true,
                        $"Created admin command '{adminName}'.",
                        new NavalOrganizationSelection(NavalOrganizationNodeType.AdminCommand, NormalizeEntityId(adminEntity.Id)));
                }

            default:
                return new NavalOrganizationMutationResult(false, "Unsupported create action.", selection);
        }
    }

    public static NavalOrganizationMutationResult TryRenameNode(
        IWorld world,
        NavalOrganizationSelection? selection,
        string? requestedName)
    {
        if (selection is null)
            return new NavalOrganizationMutationResult(false, "Select a node before renaming.");

        var trimmedName = requestedName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            return new NavalOrganizationMutationResult(false, "Name cannot be empty.", selection);

        var entity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (entity is null)
            return new NavalOrganizationMutationResult(false, "The selected node no longer exists.");

        // Each case checks the component matching the node type before writing and mirrors the
        // name into metadata. Names are not made unique on rename.
        switch (selection.Value.NodeType)
        {
            case NavalOrganizationNodeType.AdminCommand:
                if (!entity.Has<NavalAdminCommand>())
                    return new NavalOrganizationMutationResult(false, "The selected admin command no longer exists.");
                entity.Get<NavalAdminCommand>().Name = trimmedName;
                SyncMetadataName(entity, trimmedName);
                break;
            case NavalOrganizationNodeType.Fleet:
                if (!entity.Has<FleetComponent>())
                    return new NavalOrganizationMutationResult(false, "The selected fleet no longer exists.");
                entity.Get<FleetComponent>().Name = trimmedName;
                SyncMetadataName(entity, trimmedName);
                break;
            case NavalOrganizationNodeType.SubFleet:
                if (!entity.Has<SubFleet>())
                    return new NavalOrganizationMutationResult(false, "The selected sub-fleet no longer exists.");
                entity.Get<SubFleet>().Name = trimmedName;
                SyncMetadataName(entity, trimmedName);
                break;
            case NavalOrganizationNodeType.Squadron:
                if (!entity.Has<Squadron>())
                    return new NavalOrganizationMutationResult(false, "The selected squadron no longer exists.");
                entity.Get<Squadron>().Name = trimmedName;
                SyncMetadataName(entity, trimmedName);
                break;
            case NavalOrganizationNodeType.Ship:
                if (!entity.Has<ShipInstance>())
                    return new NavalOrganizationMutationResult(false, "The selected ship no longer exists.");
                entity.Get<ShipInstance>().ShipName = trimmedName;
                SyncMetadataName(entity, trimmedName);
                break;
            default:
                return new NavalOrganizationMutationResult(false, "Unsupported rename target.", selection);
        }

        return new NavalOrganizationMutationResult(true, $"Renamed to '{trimmedName}'.", selection);
    }

    public static NavalOrganizationMutationResult TryDeleteNode(
        IWorld world,
        EntityId raceId,
        NavalOrganizationSelection? selection)
    {
        if (selection is null)
            return new NavalOrganizationMutationResult(false, "Select a node before deleting.");

        var normalizedRaceId = NormalizeEntityId(raceId);
        // The snapshot is built for the caller's race, not the selection's, and handed to the
        // delete helper for that node type.
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, null, normalizedRaceId);

        return selection.Value.NodeType switch
        {
            NavalOrganizationNodeType.Ship => NavalOrganizationHierarchy.DeleteShip(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.Squadron => NavalOrganizationHierarchy.DeleteSquadron(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.SubFleet => NavalOrganizationHierarchy.DeleteSubFleet(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.Fleet => NavalOrganizationHierarchy.DeleteFleet(world, snapshot, selection.Value.EntityId),
            NavalOrganizationNodeType.AdminCommand => NavalOrganizationHierarchy.DeleteAdmin(world, snapshot, selection.Value.EntityId),
            _ => new NavalOrganizationMutationResult(false, "Unsupported delete target.", selection)
        };
    }

    public static bool TryResolveFleetHistoryContext(IWorld world, NavalOrganizationSelection? selection, out NavalOrganizationFleetHistoryContext historyContext)
    {
        // The out value is default on every false path.
        historyContext = default;
        if (!NavalOrganizationQueries.TryResolveSelectionFleetId(world, selection, out var fleetId))
            return false;

        var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return false;

        var fleet = fleetEntity.Get<FleetComponent>();
        // A fleet without a leader target reports EntityId.Invalid as its leader.
        var leaderId = fleetEntity.Has<LeaderAssignmentTargetComponent>()
            ? NormalizeEntityId(fleetEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader)
            : EntityId.Invalid;

        historyContext = new NavalOrganizationFleetHistoryContext(
            fleetId,
            NormalizeLongId(fleet.RaceEntityId),
            NormalizeLongId(fleet.SystemEntityId),
            leaderId,
            fleet.X,
            fleet.Y);
        return true;
    }

    public static double GetCurrentGameTime(IWorld world)
    {
        // Returns 0.0 when no GameTimeComponent exists; with several, the last one visited wins.
        var gameTime = 0.0;
        world.ForEach<GameTimeComponent>((_, ref component) => gameTime = component.TotalTime);
        return gameTime;
    }

    /// <summary>
    /// Walks the projected tree nodes and sets <see cref="Torlavan.Api.UI.Serialization.TreeNodeDefinition.DataContext"/> on every node
    /// that resolves to a drop location, so the native DragHandler system knows where items
    /// may be dropped. Ship nodes with hangar capacity are additionally flagged as carriers.
    /// </summary>
    internal static void StampDropLocations(
        NavalOrganizationSnapshot snapshot,
        List<Torlavan.Api.UI.Serialization.TreeNodeDefinition> nodes)
    {
        // Null or empty input is a no-op.
        if (snapshot is null || nodes is null || nodes.Count == 0)
            return;

        // The ship-to-fleet map is built once and reused through the whole recursive walk.
        var shipToFleet = NavalOrganizationHierarchyProjection.BuildShipToFleetMap(snapshot);
        StampDropLocationsCore(snapshot, nodes, shipToFleet);
    }

    private static void StampDropLocationsCore(
        NavalOrganizationSnapshot snapshot,
        List<Torlavan.Api.UI.Serialization.TreeNodeDefinition> nodes,
        Dictionary<long, long> shipFleet)
    {
        foreach (var nd in nodes)
        {
            // A null node id is passed as an empty string.
            var dropLoc = NavalOrganizationHierarchyProjection.ResolveNodeDropLoc(snapshot, shipFleet, nd.Id ?? string.Empty);
            // Nodes with no drop location keep whatever DataContext they already had.
            if (dropLoc is not null)
            {
                var dataContext = new Dictionary<string, object?> { ["dropLoc"] = dropLoc };

                // Stamp carrier flag for ship nodes with hangar capacity (for unique drag effects)
                if (NavalOrganizationHierarchyProjection.TryParseNavalEntityId(nd.Id ?? string.Empty, "naval:Ship:", out var shipIdDrag))
                {
                    // Only node ids with the 'naval:Ship:' prefix are checked; missing stats or a
                    // hangar capacity of 0 leave the carrier flag off.
                    var stats = NavalOrganizationQueries.ResolveShipStats(snapshot, shipIdDrag);
                    if (stats is { HangarCapacity: > 0 })
                        dataContext["isCarrier"] = true;
                }

                nd.DataContext = dataContext;
            }
            // Children are walked whether or not their parent had a drop location.
            if (nd.Children?.Count > 0)
                StampDropLocationsCore(snapshot, nd.Children, shipFleet);
        }
    }

    public static List<Dictionary<string, object?>> BuildLoadableItemRows(
        IWorld world,
        EntityId fleetId,
        EntityId destinationId,
        int actionType,
        Torlavan.Api.Data.IGameRegistry? registry = null)
    {
        // Load rows read the destination, unload rows read the fleet, and the registry is used
        // only by the mineral rows. Any other code returns an empty list.
        return actionType switch
        {
            94 => NavalOrganizationDetailBuilder.BuildInstallationLoadRows(world, destinationId),
            95 => NavalOrganizationDetailBuilder.BuildInstallationUnloadRows(world, fleetId),
            92 => NavalOrganizationDetailBuilder.BuildMineralLoadRows(world, destinationId, registry),
            93 => NavalOrganizationDetailBuilder.BuildMineralUnloadRows(world, fleetId, registry),
            110 => NavalOrganizationDetailBuilder.BuildOrdnanceLoadRows(world, destinationId),
            111 => NavalOrganizationDetailBuilder.BuildOrdnanceUnloadRows(world, fleetId),
            155 => NavalOrganizationDetailBuilder.BuildComponentLoadRows(world, destinationId),
            156 => NavalOrganizationDetailBuilder.BuildComponentUnloadRows(world, fleetId),
            _ => new List<Dictionary<string, object?>>()
        };
    }

    public static DestinationType? ResolveDestinationType(IWorld world, EntityId entityId)
    {
        // Checks run in a fixed order and the first match wins. Example: an entity with both
        // CelestialBodyComponent and ColonyComponent is a SystemBody. Either waypoint component
        // maps to Waypoint; an entity with none of these gives null.
        var entity = world.GetEntity(entityId);
        if (entity is null)
            return null;

        if (entity.Has<CelestialBodyComponent>())
            return DestinationType.SystemBody;
        if (entity.Has<ColonyComponent>())
            return DestinationType.Population;
        if (entity.Has<JumpPointComponent>())
            return DestinationType.JumpPoint;
        if (entity.Has<LagrangePointComponent>())
            return DestinationType.LagrangePoint;
        if (entity.Has<SurveyLocationComponent>())
            return DestinationType.SurveyLocation;
        if (entity.Has<MineralDepositComponent>())
            return DestinationType.MineralSite;
        if (entity.Has<SensorContact>())
            return DestinationType.Contact;
        if (entity.Has<FleetComponent>())
            return DestinationType.Fleet;
        if (entity.Has<FleetWaypointDetails>())
            return DestinationType.Waypoint;
        if (entity.Has<FleetWaypoint>())
            return DestinationType.Waypoint;

        return null;
    }

    internal static bool TryParseLogisticsSort(string? value, out NavalOrganizationLogisticsSortType logisticsSort)
    {
        // Input is trimmed and lowercased. Example: ' MSP_MAX ' gives MSPMax and true; 'abc' gives
        // FuelAvailable and true; null or blank gives FuelAvailable and false.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "fuel_available":
                logisticsSort = NavalOrganizationLogisticsSortType.FuelAvailable;
                break;
            case "msp_max":
                logisticsSort = NavalOrganizationLogisticsSortType.MSPMax;
                break;
            case "deployment_time":
                logisticsSort = NavalOrganizationLogisticsSortType.DeploymentTime;
                break;
            case "ordnance_magazine":
                logisticsSort = NavalOrganizationLogisticsSortType.OrdnanceMagazine;
                break;
            case "time_since_overhaul":
                logisticsSort = NavalOrganizationLogisticsSortType.TimeSinceOverhaul;
                break;
            default:
                logisticsSort = NavalOrganizationLogisticsSortType.FuelAvailable;
                break;
        }

        // The return value only says whether text was supplied, not whether it named a known sort.
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Toggles the active sensors setting on a single ship entity.
    /// </summary>
    public static void ToggleActiveSensors(IWorld world, EntityId shipId)
    {
        var entity = NavalOrganizationQueries.ResolveEntity(world, shipId);
        if (entity is null) return;

        // A ship with no SensorSettings first gets a default one, then its flag is inverted from
        // that value.
        if (!entity.Has<SensorSettings>())
            entity.Set(new SensorSettings());

        // var takes a copy of the component, so the change is stored back with Set.
        var settings = entity.Get<SensorSettings>();
        settings.ActiveSensorsOn = !settings.ActiveSensorsOn;
        entity.Set(settings);
    }

    /// <summary>
    /// Toggles the active sensors setting on all ships in a fleet.
    /// </summary>
    public static int ToggleActiveSensorsFleet(IWorld world, EntityId fleetId)
    {
        var resolvedFleetId = NormalizeEntityId(fleetId);
        if (resolvedFleetId == EntityId.Invalid) return 0;

        var shipIds = new List<EntityId>();
        // Membership is by the ShipFleetRef on the ship, regardless of sub-fleet or squadron.
        world.ForEach<ShipFleetRef>((id, ref fleetRef) =>
        {
            if (fleetRef.FleetEntityId == resolvedFleetId.Id)
                shipIds.Add(id);
        });

        if (shipIds.Count == 0) return 0;

        // Determine current state: if any ship has active sensors on, toggle all to off; otherwise toggle all to on.
        var anyActive = false;
        foreach (var shipId in shipIds)
        {
            var entity = NavalOrganizationQueries.ResolveEntity(world, shipId);
            if (entity is not null && entity.Has<SensorSettings>() && entity.Get<SensorSettings>().ActiveSensorsOn)
            {
                anyActive = true;
                break;
            }
        }

        // Example: three ships with one active turns all three off; with none active all three
        // turn on.
        var newState = !anyActive;

        foreach (var shipId in shipIds)
        {
            var entity = NavalOrganizationQueries.ResolveEntity(world, shipId);
            if (entity is null) continue;
            if (!entity.Has<SensorSettings>())
                entity.Set(new SensorSettings());
            var settings = entity.Get<SensorSettings>();
            settings.ActiveSensorsOn = newState;
            entity.Set(settings);
        }

        // Returns how many ships referenced the fleet, including any that failed to resolve in the
        // write loop.
        return shipIds.Count;
    }


    public static int ResolveFleetMaxSpeed(IWorld world, EntityId fleetId)
    {
        return NavalOrganizationQueries.ResolveFleetMaximumSpeed(world, fleetId);
    }

    internal static void RestoreFleetSpeedIfStopped(IWorld world, IEntityRef fleetEntity, FleetComponent fleet)
    {
        // A positive speed is left alone. The fleet argument is the caller's copy, so the write
        // goes through the entity instead.
        if (fleet.Speed > 0)
            return;

        // A maximum of 0 or less leaves the speed unchanged.
        var maximumSpeed = NavalOrganizationQueries.ResolveFleetMaximumSpeed(world, fleetEntity.Id);
        if (maximumSpeed > 0)
            fleetEntity.Get<FleetComponent>().Speed = maximumSpeed;
    }

    internal static void AddAdminAncestors(NavalOrganizationSnapshot snapshot, long adminId, HashSet<string> expanded)
    {
        var currentAdminId = adminId;
        // Walks parent admin ids upward, adding a node id for each, and stops at 0 or at an id
        // missing from the snapshot.
        while (currentAdminId != 0 && snapshot.Admins.TryGetValue(currentAdminId, out var admin))
        {
            expanded.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.AdminCommand, currentAdminId));
            currentAdminId = admin.ParentAdminEntityId;
        }
    }

    internal static void AddFleetAncestors(NavalOrganizationSnapshot snapshot, long fleetId, HashSet<string> expanded)
    {
        if (!snapshot.Fleets.TryGetValue(fleetId, out var fleet))
            return;

        // Civilian fleets also expand the shipping line that lists them; only the first matching
        // line is added.
        if (NavalOrganizationHierarchyProjection.IsCivilianFleet(snapshot, new EntityId((int)fleetId, 0)))
        {
            foreach (var (lineId, fleetIds) in snapshot.FleetIdsByShippingLine)
            {
                if (fleetIds.Any(f => f.Id == fleetId))
                {
                    expanded.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.ShippingLine, lineId));
                    break;
                }
            }
        }

        // Admin ancestors are added for every fleet, civilian or not.
        AddAdminAncestors(snapshot, fleet.AdminCommandEntityId, expanded);
    }

    internal static void AddSubFleetAncestors(NavalOrganizationSnapshot snapshot, long subFleetId, HashSet<string> expanded)
    {
        var currentSubId = subFleetId;
        // Walks up through parent sub-fleets, adding each one.
        while (currentSubId != 0 && snapshot.SubFleets.TryGetValue(currentSubId, out var subFleet))
        {
            expanded.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.SubFleet, currentSubId));
            currentSubId = subFleet.ParentSubFleetEntityId;

            // At the root it adds the anchor fleet, or the parent fleet when the anchor is 0, plus
            // that fleet's own ancestors.
            if (currentSubId == 0)
            {
                // Root — expand the anchor fleet chain
                expanded.Add(NavalOrganizationHierarchyProjection.BuildNodeId(
                    NavalOrganizationNodeType.Fleet,
                    subFleet.AnchorFleetEntityId != 0 ? subFleet.AnchorFleetEntityId : subFleet.ParentFleetEntityId));
                AddFleetAncestors(snapshot, subFleet.AnchorFleetEntityId != 0 ? subFleet.AnchorFleetEntityId : subFleet.ParentFleetEntityId, expanded);
            }
        }
    }

    internal static void AddShipAncestors(NavalOrganizationSnapshot snapshot, long shipId, HashSet<string> expanded)
    {
        // The ship's own node is not added, only the nodes that contain it.
        var shipEntity = NavalOrganizationQueries.ResolveEntity(snapshot.World, new EntityId((int)shipId, 0));
        if (shipEntity is null || !shipEntity.Has<ShipFleetRef>())
            return;

        // Check squadron membership first
        if (shipEntity.Has<ShipSquadronRef>())
        {
            // A squadron adds itself and its parent ship node, and the walk continues so the
            // containers above are added too.
            var squadronId = shipEntity.Get<ShipSquadronRef>().SquadronEntityId;
            if (squadronId != 0 && snapshot.Squadrons.TryGetValue(squadronId, out var squadron))
            {
                expanded.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.Squadron, squadronId));
                expanded.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.Ship, squadron.ParentShipEntityId));
            }
        }

        // Check sub-fleet membership
        if (shipEntity.Has<ShipSubFleetRef>())
        {
            // A ship in a sub-fleet returns after the sub-fleet chain, which already reaches the
            // fleet and its admins.
            var subFleetId = shipEntity.Get<ShipSubFleetRef>().SubFleetEntityId;
            if (subFleetId != 0)
            {
                AddSubFleetAncestors(snapshot, subFleetId, expanded);
                return;
            }
        }

        var fleetId = shipEntity.Get<ShipFleetRef>().FleetEntityId;
        expanded.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.Fleet, fleetId));
        AddFleetAncestors(snapshot, fleetId, expanded);
    }

    internal static void EnsureAdminLeaderTarget(IEntityRef adminEntity, NavalAdminCommand admin)
    {
        // Any existing leader is carried over; the rest of the component is rebuilt from the admin
        // on each call.
        var currentLeader = adminEntity.Has<LeaderAssignmentTargetComponent>()
            ? adminEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader
            : default;

        // A minimum rank of 0 or below means no rank floor. A stored leader is kept only when its
        // id is positive. The assignment name comes from the admin's current name, so a rename
        // needs another call to update it.
        adminEntity.Set(new LeaderAssignmentTargetComponent
        {
            Requirement = new LeaderAssignmentRequirement
            {
                RequiredType = LeaderType.NavalCommander,
                MinRank = admin.MinimumRankPriority > 0 ? admin.MinimumRankPriority : 0
            },
            CurrentLeader = currentLeader.Id > 0 ? currentLeader : default,
            AssignmentName = NavalOrganizationQueries.ToAssignmentName(admin.Name.ToString()),
            AssignmentCategory = "Admin"
        });
    }

    internal static void ClearLeaderAssignmentFromTarget(IWorld world, EntityId targetId)
    {
        var target = NavalOrganizationQueries.ResolveEntity(world, targetId);
        if (target is null || !target.Has<LeaderAssignmentTargetComponent>())
            return;

        ref var targetComponent = ref target.Get<LeaderAssignmentTargetComponent>();
        // The leader system is told only about positive ids, and any non-zero id is then reset to
        // default on the target.
        if (targetComponent.CurrentLeader.Id > 0)
            LeaderAssignmentSystem.UnassignLeader(world, targetComponent.CurrentLeader);
        if (targetComponent.CurrentLeader.Id != 0)
            targetComponent.CurrentLeader = default;
    }

    internal static void RemoveEmptyFleet(IWorld world, EntityId fleetId)
    {
        // Destroys the fleet together with every ship still referencing it and the squadrons those
        // ships parent, its sub-fleets, waypoints, colony fighter destinations and leader link;
        // the fleet entity itself goes last.
        var fleet = NavalOrganizationQueries.ResolveEntity(world, fleetId);
        if (fleet is null || !fleet.Has<FleetComponent>())
            return;

        var shipsToRemove = new List<EntityId>();
        // Ids are collected first and destroyed after the ForEach, so no entity is removed during
        // the walk.
        world.ForEach<ShipFleetRef>((shipId, ref fleetRef) =>
        {
            if (NormalizeLongId(fleetRef.FleetEntityId) == fleetId)
                shipsToRemove.Add(shipId);
        });
        foreach (var shipId in shipsToRemove)
        {
            DestroyShipSquadrons(world, shipId.Id);
            world.DestroyEntity(shipId);
        }

        var subFleetsToRemove = new List<EntityId>();
        world.ForEach<SubFleet>((subFleetId, ref subFleet) =>
        {
            // Sub-fleets are matched on their anchor fleet, or on their parent fleet when no
            // anchor is set.
            if (NormalizeLongId(subFleet.AnchorFleetEntityId != 0 ? subFleet.AnchorFleetEntityId : subFleet.ParentFleetEntityId) == fleetId)
                subFleetsToRemove.Add(subFleetId);
        });
        foreach (var subFleetId in subFleetsToRemove)
            world.DestroyEntity(subFleetId);

        NavalOrganizationWaypoint.CleanupFleetWaypoints(world, fleetId);
        // Colonies sending fighters to this fleet are reset to EntityId.Invalid.
        ClearFighterDestinations(world, fleetId);
        ClearLeaderAssignmentFromTarget(world, fleetId);
        world.DestroyEntity(fleetId);
    }

    /// <summary>
    /// Destroys all squadrons that are parented to the specified ship entity.
    /// Called when a ship is being destroyed.
    /// </summary>
    internal static void DestroyShipSquadrons(IWorld world, long shipId)
    {
        var squadronsToRemove = new List<EntityId>();
        // Works from the live world, not a snapshot. Member ships keep their ShipSquadronRef with
        // the id set to 0, unlike DestroyChildSquadronsForShip, which removes the component.
        world.ForEach<Squadron>((squadronId, ref squadron) =>
        {
            if (squadron.ParentShipEntityId == shipId)
                squadronsToRemove.Add(squadronId);
        });

        foreach (var squadronId in squadronsToRemove)
        {
            // One pass over every ShipSquadronRef in the world per squadron destroyed.
            world.ForEach<ShipSquadronRef>((_, ref squadRef) =>
            {
                if (squadRef.SquadronEntityId == squadronId.Id)
                    squadRef.SquadronEntityId = 0;
            });
            world.DestroyEntity(squadronId);
        }
    }

    /// <summary>
    /// Destroys all squadrons that are parented to the specified ship entity and clears
    /// the squadron reference on their member ships.
    /// </summary>
    internal static void DestroyChildSquadronsForShip(IWorld world, NavalOrganizationSnapshot snapshot, long shipId)
    {
        // Uses the snapshot's maps, so squadrons or members added after the snapshot was built are
        // not seen. A ship with no squadrons in the snapshot returns at once.
        if (!snapshot.SquadronIdsByShip.TryGetValue(shipId, out var squadronIds))
            return;

        foreach (var squadronId in squadronIds)
        {
            // Clear ShipSquadronRef pointing to this squadron
            if (snapshot.ShipIdsBySquadron.TryGetValue(squadronId.Id, out var memberIds))
            {
                foreach (var memberId in memberIds)
                {
                    var member = NavalOrganizationQueries.ResolveEntity(world, memberId);
                    if (member is not null && member.Has<ShipSquadronRef>())
                        member.Remove<ShipSquadronRef>();
                }
            }

            world.DestroyEntity(squadronId);
        }
    }

    internal static NavalOrganizationMutationResult LandAllOnMothership(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection selection)
    {
        // Only ship, fleet and sub-fleet selections can land.
        switch (selection.NodeType)
        {
            case NavalOrganizationNodeType.Ship:
            case NavalOrganizationNodeType.Fleet:
            case NavalOrganizationNodeType.SubFleet:
                break;
            default:
                return new NavalOrganizationMutationResult(false, "Land requires a ship, fleet, or sub-fleet.", selection);
        }

        // A fleet or sub-fleet lands every ship the snapshot lists for it.
        var selectedShipIds = selection.NodeType switch
        {
            NavalOrganizationNodeType.Ship => new List<EntityId> { selection.EntityId },
            NavalOrganizationNodeType.Fleet => NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, selection.EntityId.Id).ToList(),
            NavalOrganizationNodeType.SubFleet => NavalOrganizationHierarchyProjection.EnumerateShipIdsForSubFleet(snapshot, selection.EntityId.Id).ToList(),
            _ => new List<EntityId>()
        };

        var shipToFleet = NavalOrganizationHierarchyProjection.BuildShipToFleetMap(snapshot);
        var targetedBySelectedMothership = new Dictionary<long, List<EntityId>>();
        var notCoLocatedCount = 0;
        var notAssignedCount = 0;

        // Each ship ends up in one of three places: counted as unassigned, counted as not
        // co-located, or grouped under its mothership id for landing.
        foreach (var shipId in selectedShipIds)
        {
            // A missing ref or a mothership id of 0 counts as not assigned, as does a mothership
            // that is no longer a ship.
            if (!snapshot.ShipMothershipRefs.TryGetValue(shipId.Id, out var mothershipId) || mothershipId == 0)
            {
                notAssignedCount++;
                continue;
            }

            var mothershipEntity = NavalOrganizationQueries.ResolveEntity(world, NormalizeLongId(mothershipId));
            if (mothershipEntity is null || !mothershipEntity.Has<ShipInstance>())
            {
                notAssignedCount++;
                continue;
            }

            var coLocated = NavalOrganizationQueries.IsCoLocatedMothership(snapshot, shipToFleet, shipId.Id, mothershipId);
            if (!coLocated)
            {
                notCoLocatedCount++;
                continue;
            }

            if (!targetedBySelectedMothership.ContainsKey(mothershipId))
                targetedBySelectedMothership[mothershipId] = new List<EntityId>();
            targetedBySelectedMothership[mothershipId].Add(shipId);
        }

        // When nothing can land, a co-location failure takes priority in the message over missing
        // assignments.
        if (targetedBySelectedMothership.Count == 0)
        {
            var failDetail = notCoLocatedCount > 0 ? "Assigned mothership is not co-located." : "No assigned mothership to land on.";
            return new NavalOrganizationMutationResult(false, failDetail, selection);
        }

        var landedCount = 0;
        var insufficientHangarCount = 0;
        EntityId? landedOnShipId = null;

        // Per mothership: its fleet must resolve, and its hangar must hold the whole group. The
        // group then moves into the carrier's squadron and loses its mothership refs; a group that
        // does not fit is skipped entirely, not landed in part.
        foreach (var (mothershipIdLong, shipIds) in targetedBySelectedMothership)
        {
            var mothershipSelection = new NavalOrganizationSelection(
                NavalOrganizationNodeType.Ship,
                NormalizeLongId(mothershipIdLong));

            // A mothership whose fleet cannot be resolved is skipped without being counted
            // anywhere.
            if (!NavalOrganizationHierarchy.TryResolveShipFleetId(world, mothershipSelection.EntityId, out var mothershipFleetId))
                continue;

            if (!NavalOrganizationHierarchy.HasSufficientHangarCapacity(snapshot, mothershipSelection.EntityId, shipIds))
            {
                insufficientHangarCount += shipIds.Count;
                continue;
            }

            var squadronId = FindOrCreateSquadronForCarrier(world, snapshot, mothershipSelection);
            NavalOrganizationHierarchy.MoveShipsToContainer(
                world,
                shipIds,
                mothershipFleetId,
                targetSubFleetId: EntityId.Invalid,
                targetSquadronId: squadronId,
                preserveExistingSquadronRef: false);

            foreach (var shipId in shipIds)
            {
                var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
                if (shipEntity is not null && shipEntity.Has<ShipMothershipRef>())
                    shipEntity.Remove<ShipMothershipRef>();
                landedCount++;
            }

            // Counts are recomputed for the mothership's fleet; the source fleet is left to
            // DeleteSourceFleetIfEmpty below.
            NavalOrganizationHierarchy.RecomputeFleetShipCounts(world, mothershipFleetId, mothershipFleetId);
            landedOnShipId = mothershipSelection.EntityId;
        }

        // Runs once after all groups, so an emptied source fleet is handled a single time.
        NavalOrganizationHierarchy.DeleteSourceFleetIfEmpty(world, selection);

        // Example: four landed and two without room gives 'Landed 4 carried craft on assigned
        // mothership(s). 2 craft could not land (insufficient hangar capacity).'
        var detail = landedCount == 1
            ? "Landed 1 carried craft on its assigned mothership."
            : $"Landed {landedCount} carried craft on assigned mothership(s).";
        if (insufficientHangarCount > 0)
            detail += $" {insufficientHangarCount} craft could not land (insufficient hangar capacity).";

        // The selection moves to the last mothership landed on, or stays put when none landed.
        return new NavalOrganizationMutationResult(
            true,
            detail,
            landedOnShipId.HasValue
                ? new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, landedOnShipId.Value)
                : selection);
    }

    internal static EntityId FindOrCreateSquadronForCarrier(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection carrierSelection)
    {
        var carrierId = carrierSelection.EntityId.Id;

        // Reuse an existing carrier squadron
        foreach (var (squadronId, squadron) in snapshot.Squadrons)
        {
            // The first squadron in the snapshot whose parent is this carrier is reused.
            if (squadron.ParentShipEntityId == carrierId)
                return NormalizeLongId(squadronId);
        }

        // The race lookup's success flag is ignored; the name is made unique for whatever race id
        // comes back.
        NavalOrganizationQueries.TryResolveSelectionRaceId(world, carrierSelection, out var raceId);
        var squadronName = NavalOrganizationQueries.MakeUniqueName(
            world,
            raceId,
            NavalOrganizationNodeType.Squadron,
            NavalOrganizationQueries.BuildSuggestedSquadronName(world, carrierSelection));

        var squadronEntity = world.CreateEntity();
        squadronEntity.Set(new Squadron { ParentShipEntityId = carrierId, Name = squadronName });
        SyncMetadataName(squadronEntity, squadronName);
        return NormalizeEntityId(squadronEntity.Id);
    }

    internal static NavalOrganizationMutationResult DockOnCarrier(
        IWorld world,
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection source,
        NavalOrganizationSelection targetCarrier)
    {
        // The target must be a ship with positive hangar capacity in the snapshot.
        if (targetCarrier.NodeType != NavalOrganizationNodeType.Ship)
            return new NavalOrganizationMutationResult(false, "Parasites can only dock onto a ship.", source);

        var targetStats = NavalOrganizationQueries.ResolveShipStats(snapshot, targetCarrier.EntityId.Id);
        if (!targetStats.HasValue || targetStats.Value.HangarCapacity <= 0)
            return new NavalOrganizationMutationResult(false, "Only carrier ships (with hangar capacity) can host parasites.", source);

        List<EntityId> parasiteIds;
        switch (source.NodeType)
        {
            case NavalOrganizationNodeType.Ship:
                parasiteIds = new List<EntityId> { source.EntityId };
                break;
            case NavalOrganizationNodeType.Fleet:
                parasiteIds = NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, source.EntityId.Id).ToList();
                break;
            case NavalOrganizationNodeType.SubFleet:
                parasiteIds = NavalOrganizationHierarchyProjection.EnumerateShipIdsForSubFleet(snapshot, source.EntityId.Id).ToList();
                break;
            default:
                parasiteIds = new List<EntityId>();
                break;
        }

        // Filter to parasites (non-carrier ships)
        parasiteIds = parasiteIds.Where(id =>
        {
            // Ships with hangar capacity of their own are dropped, so docking a fleet leaves its
            // carriers behind; ships with no stats count as parasites.
            var stats = NavalOrganizationQueries.ResolveShipStats(snapshot, id.Id);
            return (stats?.HangarCapacity ?? 0) <= 0;
        }).ToList();

        if (parasiteIds.Count == 0)
            return new NavalOrganizationMutationResult(false, "No parasites to dock.", source);

        // Race and location are compared on the two selections, after the parasite list is known
        // to be non-empty.
        if (!NavalOrganizationHierarchy.HasSameRaceAndLocation(world, source, targetCarrier))
            return new NavalOrganizationMutationResult(false, "The carrier must be in the same location to receive parasites.", source);

        // Capacity is checked for the whole list, so there is no partial dock.
        if (!NavalOrganizationHierarchy.HasSufficientHangarCapacity(snapshot, targetCarrier.EntityId, parasiteIds))
            return new NavalOrganizationMutationResult(false, "The target carrier does not have enough free hangar capacity.", source);

        if (!NavalOrganizationHierarchy.TryResolveShipFleetId(world, targetCarrier.EntityId, out var targetFleetId))
            return new NavalOrganizationMutationResult(false, "The selected carrier no longer exists.");

        var squadronId = FindOrCreateSquadronForCarrier(world, snapshot, targetCarrier);

        NavalOrganizationHierarchy.MoveShipsToContainer(
            world,
            parasiteIds,
            targetFleetId,
            targetSubFleetId: EntityId.Invalid,
            targetSquadronId: squadronId,
            preserveExistingSquadronRef: false);

        // Landing removes ShipMothershipRef; docking sets it to the carrier.
        foreach (var shipId in parasiteIds)
        {
            var shipEntity = NavalOrganizationQueries.ResolveEntity(world, shipId);
            if (shipEntity is not null)
                shipEntity.Set(new ShipMothershipRef { MothershipEntityId = targetCarrier.EntityId.Id });
        }

        NavalOrganizationHierarchy.RecomputeFleetShipCounts(world, targetFleetId, targetFleetId);
        NavalOrganizationHierarchy.DeleteSourceFleetIfEmpty(world, source);

        var detail = parasiteIds.Count == 1
            ? "Docked 1 parasite on the carrier."
            : $"Docked {parasiteIds.Count} parasites on the carrier.";

        // The result selects the carrier rather than the source.
        return new NavalOrganizationMutationResult(
            true,
            detail,
            targetCarrier);
    }

    internal static EntityId CreateFleetAtFleetLocation(IWorld world, FleetComponent templateFleet, string name, EntityId parentFleetId)
    {
        var fleetEntity = world.CreateEntity();
        // The new fleet copies the template's race, admin, system, position, orbit body and speed,
        // starts at ShipCount 0, and gets a PositionComponent with its coordinates narrowed to
        // float.
        fleetEntity.Set(new FleetComponent
        {
            Name = name,
            RaceEntityId = templateFleet.RaceEntityId,
            AdminCommandEntityId = templateFleet.AdminCommandEntityId,
            SystemEntityId = templateFleet.SystemEntityId,
            X = templateFleet.X,
            Y = templateFleet.Y,
            OrbitBodyId = templateFleet.OrbitBodyId,
            Speed = templateFleet.Speed,
            ShipCount = 0
        });
        fleetEntity.Set(new PositionComponent
        {
            X = (float)templateFleet.X,
            Y = (float)templateFleet.Y
        });
        fleetEntity.Set(new ReplicationGroup { GroupId = 0 });
        SyncMetadataName(fleetEntity, name);
        var newFleetId = NormalizeEntityId(fleetEntity.Id);

        // Copy flagged standing and conditional orders from the parent fleet
        if (parentFleetId != Torlavan.Api.EntityId.Invalid)
        {
            // Orders are copied only when the parent still exists and has the matching copy flag
            // set; an Invalid parentFleetId skips copying.
            var parentEntity = world.GetEntity(parentFleetId);
            if (parentEntity is not null && parentEntity.Has<FleetComponent>())
            {
                var parentFleetData = parentEntity.Get<FleetComponent>();
                if (parentFleetData.CopyStandingOnDetach)
                    CopyStandingOrdersOnDetach(world, parentFleetId, newFleetId);
                if (parentFleetData.CopyConditionalOnDetach)
                    CopyConditionalOrdersOnDetach(world, parentFleetId, newFleetId);
            }
        }

        return newFleetId;
    }

    private static void CopyStandingOrdersOnDetach(IWorld world, Torlavan.Api.EntityId parentFleetId, Torlavan.Api.EntityId newFleetId)
    {
        var normalizedParentId = NormalizeEntityId(parentFleetId);
        // Parent orders are gathered, sorted by stored index and recreated for the new fleet
        // numbered 0..n-1. Example: parent indices 2, 5 and 7 become 0, 1 and 2.
        var orders = new List<FleetStandingOrder>();
        world.ForEach<FleetStandingOrder>((_, ref order) =>
        {
            if (order.FleetEntityId == normalizedParentId.Id)
                orders.Add(order);
        });

        if (orders.Count == 0) return;
        // List.Sort is not stable, so orders sharing an index may come out in either order.
        orders.Sort((a, b) => a.OrderIndex.CompareTo(b.OrderIndex));

        for (int i = 0; i < orders.Count; i++)
        {
            var e = world.CreateEntity();
            e.Set(new FleetStandingOrder
            {
                FleetEntityId = newFleetId.Id,
                OrderIndex = i,
                StandingOrderType = orders[i].StandingOrderType
            });
        }
    }

    private static void CopyConditionalOrdersOnDetach(IWorld world, Torlavan.Api.EntityId parentFleetId, Torlavan.Api.EntityId newFleetId)
    {
        var normalizedParentId = NormalizeEntityId(parentFleetId);
        // Same as the standing copy, with the condition and waypoint flag carried over; each kind
        // is numbered from 0 separately.
        var orders = new List<FleetConditionalOrder>();
        world.ForEach<FleetConditionalOrder>((_, ref order) =>
        {
            if (order.FleetEntityId == normalizedParentId.Id)
                orders.Add(order);
        });

        if (orders.Count == 0) return;
        orders.Sort((a, b) => a.OrderIndex.CompareTo(b.OrderIndex));

        for (int i = 0; i < orders.Count; i++)
        {
            var e = world.CreateEntity();
            e.Set(new FleetConditionalOrder
            {
                FleetEntityId = newFleetId.Id,
                OrderIndex = i,
                StandingOrderType = orders[i].StandingOrderType,
                ConditionType = orders[i].ConditionType,
                CreateFleetWaypoint = orders[i].CreateFleetWaypoint
            });
        }
    }

    internal static void ClearFighterDestinations(IWorld world, EntityId fleetId)
    {
        world.ForEach<ColonyComponent>((_, ref colony) =>
        {
            // Compared as normalised ids, so fleetId must carry generation 0 to match.
            if (NormalizeEntityId(colony.FighterDestFleetEntityId) == fleetId)
            {
                colony.FighterDestFleetEntityId = EntityId.Invalid;
            }
        });
    }

    internal static void AddEntityId(Dictionary<long, List<EntityId>> map, long key, EntityId entityId)
    {
        // Creates the bucket on first use; ids are stored normalised to generation 0.
        if (!map.TryGetValue(key, out var bucket))
        {
            bucket = new List<EntityId>();
            map[key] = bucket;
        }

        bucket.Add(NormalizeEntityId(entityId));
    }

    public static NavalOrganizationMutationResult TryAddAutorouteOrders(
        IWorld world,
        NavalOrganizationSelection? selection,
        List<TransitOrderData> transitOrders)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out var fleetEntity, out var fleet))
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding an autoroute order.", selection);

        if (transitOrders.Count == 0)
            return new NavalOrganizationMutationResult(false, "No transit orders to create.", selection);

        // Entries whose jump point is missing or lacks JumpPointComponent are skipped.
        foreach (var transit in transitOrders)
        {
            var jpEntity = world.GetEntity(transit.JumpPointId);
            if (jpEntity is null || !jpEntity.Has<JumpPointComponent>())
                continue;

            var jpComponent = jpEntity.Get<JumpPointComponent>();

            // The index is recomputed each pass, so each transit waypoint lands after the one
            // created before it.
            var targetIndex = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, selection!.Value.EntityId)
                .Select(entry => entry.Item2.OrderIndex)
                .DefaultIfEmpty(-1)
                .Max() + 1;
            // Each waypoint sits at the jump point's coordinates with action code 70, the code
            // TryAddTransitOrder uses for a standard transit.
            var transitWpId = NavalOrganizationWaypoint.CreateWaypoint(world, selection.Value.EntityId, targetIndex,
                transit.JumpPointId, jpComponent.X, jpComponent.Y, 0.0, 0);
            NavalOrganizationWaypoint.AddWaypointAction(world, transitWpId, 70);
        }

        RestoreFleetSpeedIfStopped(world, fleetEntity, fleet);

        // The count in the message is the length of the input list.
        return new NavalOrganizationMutationResult(true, $"Queued {transitOrders.Count} transit orders.", selection);
    }

    /// <summary>
    /// Resolves the system the fleet will be in after executing its last Transit waypoint.
    /// Returns null if the fleet has no Transit orders.
    /// </summary>
    public static long? ResolveLastTransitDestinationSystem(IWorld world, EntityId fleetId)
    {
        // Sorted by index ascending, standalone waypoints included, then walked from the end.
        var waypoints = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, fleetId)
            .OrderBy(w => w.Item2.OrderIndex)
            .ToList();

        // Walk backwards to find the last Transit waypoint action
        for (var i = waypoints.Count - 1; i >= 0; i--)
        {
            if (world.GetEntity(waypoints[i].Item1) is null)
                continue;

            var hasTransit = false;
            // Scans every waypoint action for each candidate, looking for code 70 or 71 on this
            // waypoint.
            world.ForEach<FleetWaypointAction>((_, ref action) =>
            {
                if (action.WaypointEntityId == waypoints[i].Item1.Id
                    && (action.ActionType == 70
                        || action.ActionType == 71))
                {
                    hasTransit = true;
                }
            });

            if (hasTransit)
            {
                // The waypoint's SystemBodyEntityId must name a jump point, whose linked system is
                // returned for the first match from the end; a transit waypoint not on a jump
                // point is passed over.
                var jpEntity = world.GetEntity(new EntityId(waypoints[i].Item2.SystemBodyEntityId, 0));
                if (jpEntity is not null && jpEntity.Has<JumpPointComponent>())
                    return jpEntity.Get<JumpPointComponent>().LinkedSystemEntityId;
            }
        }

        return null;
    }

    private static void DestroyWaypointWithActions(IWorld world, EntityId waypointId)
    {
        var actionIds = new List<EntityId>();
        // Actions are found by their WaypointEntityId, collected, then destroyed before the
        // waypoint itself.
        world.ForEach<FleetWaypointAction>((actionId, ref action) =>
        {
            if (action.WaypointEntityId == waypointId.Id)
                actionIds.Add(actionId);
        });

        foreach (var actionId in actionIds)
            world.DestroyEntity(actionId);

        world.DestroyEntity(waypointId);
    }

    private static void NormalizeFleetWaypointOrderIndices(IWorld world, EntityId fleetId)
    {
        // Compacts queued indices to 0..n-1, keeping their order with ties by entity id. Example:
        // 0, 2, 5 become 0, 1, 2. Negative indices are left alone.
        var orderedEntries = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, fleetId)
            .Where(entry => entry.Item2.OrderIndex >= 0)
            .OrderBy(entry => entry.Item2.OrderIndex)
            .ThenBy(entry => entry.Item1.Id)
            .ToList();

        for (var index = 0; index < orderedEntries.Count; index++)
        {
            var entity = NavalOrganizationQueries.ResolveEntity(world, orderedEntries[index].Item1);
            if (entity is not null && entity.Has<FleetWaypoint>())
                entity.Get<FleetWaypoint>().OrderIndex = index;
        }
    }

    private static NavalOrganizationMutationResult TryReorderStandingOrder(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId orderEntityId,
        bool moveUp)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before reordering standing orders.", selection);

        var orderedEntries = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId)
            .OrderBy(entry => entry.OrderIndex)
            .ThenBy(entry => entry.Id.Id)
            .ToList();
        // The order id is normalised so a generation difference does not hide it.
        var currentIndex = orderedEntries.FindIndex(entry => entry.Id == NormalizeEntityId(orderEntityId));
        if (currentIndex < 0)
            return new NavalOrganizationMutationResult(false, "Select an assigned standing order first.", selection);

        // Moving up swaps with the previous entry and moving down with the next; the first cannot
        // move up and the last cannot move down.
        var swapIndex = moveUp ? currentIndex - 1 : currentIndex + 1;
        if (swapIndex < 0 || swapIndex >= orderedEntries.Count)
            return new NavalOrganizationMutationResult(false, moveUp ? "The selected order is already at the top." : "The selected order is already at the bottom.", selection);

        var entry = orderedEntries[currentIndex];
        orderedEntries.RemoveAt(currentIndex);
        orderedEntries.Insert(swapIndex, entry);

        // Every entry is rewritten with its new list position, which also closes any gaps.
        NormalizeStandingOrderIndices(world, orderedEntries);

        return new NavalOrganizationMutationResult(
            true,
            moveUp ? "Moved standing order up." : "Moved standing order down.",
            selection);
    }

    public static NavalOrganizationMutationResult TryReorderStandingOrderByIndex(
        IWorld world,
        NavalOrganizationSelection? selection,
        int sourceIndex,
        int targetIndex)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(world, selection, out _, out _))
            return new NavalOrganizationMutationResult(false, "Select a fleet before reordering standing orders.", selection);

        var orderedEntries = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, selection!.Value.EntityId)
            .OrderBy(entry => entry.OrderIndex)
            .ThenBy(entry => entry.Id.Id)
            .ToList();

        // sourceIndex and targetIndex are positions in the sorted list, each in 0..Count-1.
        if (sourceIndex < 0 || sourceIndex >= orderedEntries.Count)
            return new NavalOrganizationMutationResult(false, "Invalid source position.", selection);

        if (targetIndex < 0 || targetIndex >= orderedEntries.Count)
            return new NavalOrganizationMutationResult(false, "Invalid target position.", selection);

        var entry = orderedEntries[sourceIndex];
        orderedEntries.RemoveAt(sourceIndex);
        orderedEntries.Insert(targetIndex, entry);

        NormalizeStandingOrderIndices(world, orderedEntries);

        return new NavalOrganizationMutationResult(
            true,
            "Standing order reordered.",
            selection);
    }

    private static void NormalizeStandingOrderIndices(IWorld world, EntityId fleetId)
    {
        var orderedEntries = NavalOrganizationQueries.GetFleetStandingOrderEntries(world, fleetId)
            .OrderBy(entry => entry.OrderIndex)
            .ThenBy(entry => entry.Id.Id)
            .ToList();

        NormalizeStandingOrderIndices(world, orderedEntries);
    }

    private static void NormalizeStandingOrderIndices(IWorld world, IReadOnlyList<StandingOrderEntry> orderedEntries)
    {
        for (var index = 0; index < orderedEntries.Count; index++)
        {
            var entity = NavalOrganizationQueries.ResolveEntity(world, orderedEntries[index].Id);
            if (entity is null)
                continue;

            // Each entry writes only to the component of its own kind; an entity whose component
            // does not match the entry's flag is skipped.
            if (orderedEntries[index].IsConditional && entity.Has<FleetConditionalOrder>())
            {
                ref var conditionalOrder = ref entity.Get<FleetConditionalOrder>();
                conditionalOrder.OrderIndex = index;
            }
            else if (!orderedEntries[index].IsConditional && entity.Has<FleetStandingOrder>())
            {
                ref var standing = ref entity.Get<FleetStandingOrder>();
                standing.OrderIndex = index;
            }
        }
    }

    private static bool TryParseStandingOrderTemplate(
        string? serialized,
        out List<StandingOrderTemplateEntry> entries)
    {
        // Starts empty, so every false return leaves an empty list. Blank input is a valid empty
        // template.
        entries = new List<StandingOrderTemplateEntry>();
        if (string.IsNullOrWhiteSpace(serialized))
            return true;

        // Tokens split on '|' with blanks dropped, then on ':'. 'S:<type>' adds a standing order
        // and ignores extra fields; 'C:<type>:<condition>:<flag>' adds a conditional one, a
        // non-zero flag meaning create waypoint. Example: 'S:3|C:5:2:1' gives two entries; 'C:5:2'
        // fails the whole parse.
        foreach (var rawToken in serialized.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = rawToken.Split(':', StringSplitOptions.TrimEntries);
            // Every token needs an integer second field, parsed with the invariant culture.
            if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var standingType))
            {
                entries.Clear();
                return false;
            }

            if (string.Equals(parts[0], "S", StringComparison.OrdinalIgnoreCase))
            {
                entries.Add(new StandingOrderTemplateEntry(
                    IsConditional: false,
                    StandingOrderType: standingType,
                    ConditionType: 0,
                    CreateFleetWaypoint: false));
                continue;
            }

            if (string.Equals(parts[0], "C", StringComparison.OrdinalIgnoreCase)
                && parts.Length == 4
                && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var conditionType)
                && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var createWaypointValue))
            {
                entries.Add(new StandingOrderTemplateEntry(
                    IsConditional: true,
                    StandingOrderType: standingType,
                    ConditionType: conditionType,
                    CreateFleetWaypoint: createWaypointValue != 0));
                continue;
            }

            entries.Clear();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drops the generation and returns Invalid for Invalid or any id of 0 or below. Example: id 42
    /// with generation 3 becomes 42 with generation 0.
    /// </summary>
    internal static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid || entityId.Id <= 0 ? EntityId.Invalid : new EntityId(entityId.Id, 0);

    /// <summary>
    /// Raw stored ids of 0 or below become Invalid; positive ones get generation 0.
    /// </summary>
    internal static EntityId NormalizeLongId(long entityId)
        => entityId > 0 ? new EntityId((int)entityId, 0) : EntityId.Invalid;

    /// <summary>
    /// The raw id as components store it; 0 for an invalid id.
    /// </summary>
    internal static long NormalizeLongId(EntityId entityId)
        => NormalizeEntityId(entityId).Id;

    /// <summary>
    /// Returns an empty string when the entity or the component is missing, otherwise whatever the
    /// selector produces.
    /// </summary>
    internal static string TryGetComponentName<T>(IWorld world, EntityId entityId, Func<T, string> selector)
        where T : unmanaged, IComponent
    {
        var entity = NavalOrganizationQueries.ResolveEntity(world, entityId);
        return entity is not null && entity.Has<T>() ? selector(entity.Get<T>()) : string.Empty;
    }

    internal static void SyncMetadataName(IEntityRef entity, string name)
    {
        // Creates MetadataComponent when absent, so every entity renamed through here ends up with
        // one.
        if (entity.Has<MetadataComponent>())
            entity.Get<MetadataComponent>().Name = NavalOrganizationQueries.ToMetadataName(name);
        else
            entity.Set(new MetadataComponent { Name = NavalOrganizationQueries.ToMetadataName(name) });
        // A ship's custom name, which the shipyard lists and warnings read first, stays in step.
        if (entity.Has<CustomNameComponent>())
            entity.Get<CustomNameComponent>().CustomName = NavalOrganizationQueries.ToMetadataName(name);
    }

    /// <summary>
    /// Copy of one queued waypoint and its actions, taken before TryRepeatMovementOrders creates
    /// new waypoints.
    /// </summary>
    private readonly record struct FleetWaypointTemplateEntry(
        long SystemBodyEntityId,
        double X,
        double Y,
        double MinDistance,
        int OrderDelay,
        long FollowTargetEntityId,
        IReadOnlyList<FleetWaypointAction> Actions);

    /// <summary>
    /// One parsed template token; ConditionType and CreateFleetWaypoint stay 0 and false for plain
    /// standing orders.
    /// </summary>
    private readonly record struct StandingOrderTemplateEntry(
        bool IsConditional,
        int StandingOrderType,
        int ConditionType,
        bool CreateFleetWaypoint);
}
