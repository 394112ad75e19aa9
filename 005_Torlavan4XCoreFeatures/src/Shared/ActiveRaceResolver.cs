/*
 * Works out which race a connection currently acts as, which races it may pick, and which owners
 * it may see. GetActiveRaceId walks a fallback chain: the race stored for the connection in
 * ActiveRaceSessionState, then the matched player's default race, then that player's first owned
 * race, then the first race of the first human player. ActiveRaceOptions and ValidateSelectable
 * share one rule: a race is selectable when its owner is the player matched to the connection, or
 * when the connection is in space-master mode. ResolveViewerScope pairs the active race with the
 * connection's show-all flag so callers can filter by owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Shared;

internal static class ActiveRaceResolver
{
    internal static EntityId GetActiveRaceId(IWorld world, string connectionId)
    {
        // The stored id is used only while it still names an entity carrying RaceComponent; a
        // stale id falls through to the player-based fallbacks.
        if (ActiveRaceSessionState.HasActiveRace(connectionId))
        {
            var registryRaceId = new EntityId(ActiveRaceSessionState.GetActiveRaceId(connectionId));
            if (RaceExists(world, registryRaceId))
                return registryRaceId;
        }

        // A connection whose id matches no player's LastConnectionId skips straight to the
        // first-human-player fallback.
        var playerId = ResolvePlayerIdForConnection(world, connectionId);
        if (playerId != EntityId.Invalid)
        {
            var player = world.GetEntity(playerId);
            if (player != null && player.Has<PlayerComponent>())
            {
                var defaultRace = player.Get<PlayerComponent>().DefaultActiveRaceId;
                if (defaultRace != EntityId.Invalid)
                {
                    // Ids pass through Normalize before they are compared or returned, here and
                    // across the resolver, so values from components and from iteration are built
                    // the same way.
                    var normalizedDefaultRace = Normalize(defaultRace);
                    if (RaceExists(world, normalizedDefaultRace))
                        return normalizedDefaultRace;
                }
            }

            var firstOwnedRace = FirstOwnedRace(world, playerId);
            if (firstOwnedRace != EntityId.Invalid)
                return firstOwnedRace;
        }

        // Invalid is returned only when no player is flagged IsHuman or that player owns no race.
        var firstHumanRace = FirstHumanPlayerRace(world);
        if (firstHumanRace != EntityId.Invalid)
            return firstHumanRace;

        return EntityId.Invalid;
    }

    internal static List<SelectOptionDefinition> ActiveRaceOptions(IWorld world, string connectionId)
    {
        var effectivePlayerId = ResolvePlayerIdForConnection(world, connectionId);
        var isSm = SpaceMasterModeState.IsSpaceMasterMode(connectionId);
        // Unlike ValidateSelectable, an unmatched connection borrows the first human player, so
        // that player's races are listed and marked as owned.
        if (effectivePlayerId == EntityId.Invalid)
            effectivePlayerId = FirstHumanPlayerId(world);
        var entries = new List<(long RaceId, string Label, bool IsHuman)>();
        world.ForEach<RaceComponent>((EntityId raceId, ref RaceComponent race) =>
        {
            // Without space-master mode only owned races are collected; with it every race is
            // listed, owned or not.
            var isHuman = effectivePlayerId != EntityId.Invalid && Normalize(race.OwnerPlayerId) == effectivePlayerId;
            if (!isHuman && !isSm)
                return;

            var label = race.Name.ToString().Trim();
            if (string.IsNullOrWhiteSpace(label))
                label = $"Race {raceId.Id}";

            entries.Add((raceId.Id, label, isHuman));
        });

        entries.Sort((left, right) =>
        {
            // Reversed operands put owned races first because true compares greater than false;
            // ties sort by label ignoring case, so owned "beta" precedes unowned "Alpha".
            var halfASpecies = right.IsHuman.CompareTo(left.IsHuman);
            if (halfASpecies != 0)
                return halfASpecies;
            return StringComparer.OrdinalIgnoreCase.Compare(left.Label, right.Label);
        });

        var options = new List<SelectOptionDefinition>(entries.Count);
        foreach (var (RaceId, Label, _) in entries)
        {
            options.Add(new SelectOptionDefinition
            {
                Label = Label,
                Value = RaceId.ToString(CultureInfo.InvariantCulture)
            });
        }

        return options;
    }

    /// <summary>
    /// No first-human fallback here, so a connection matching no player can select a race only in
    /// space-master mode.
    /// </summary>
    internal static bool ValidateSelectable(IWorld world, string connectionId, EntityId raceId)
    {
        var normalized = Normalize(raceId);
        if (normalized == EntityId.Invalid || !RaceExists(world, normalized))
        {
            return false;
        }

        var race = world.GetEntity(normalized);
        if (race == null)
        {
            return false;
        }

        var effectivePlayer = ResolvePlayerIdForConnection(world, connectionId);
        var isHuman = effectivePlayer != EntityId.Invalid &&
                      Normalize(race.Get<RaceComponent>().OwnerPlayerId) == effectivePlayer;
        return isHuman || SpaceMasterModeState.IsSpaceMasterMode(connectionId);
    }

    internal static EntityId ResolvePlayerIdForConnection(IWorld world, string connectionId)
    {
        // Null or blank ids return Invalid without scanning players.
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            return EntityId.Invalid;
        }

        var resolvedPlayerId = EntityId.Invalid;
        var target = connectionId.Trim();
        world.ForEach<PlayerComponent, ConnectionStatusComponent>((EntityId playerId, ref PlayerComponent _, ref ConnectionStatusComponent status) =>
        {
            // ForEach cannot stop early, so later players are skipped once a match is found; the
            // first match in iteration order wins.
            if (resolvedPlayerId != EntityId.Invalid)
                return;

            // The input is trimmed but the stored LastConnectionId is not, and the comparison
            // ignores case.
            if (string.Equals(status.LastConnectionId.ToString(), target, StringComparison.OrdinalIgnoreCase))
            {
                resolvedPlayerId = Normalize(playerId);
            }
        });

        return resolvedPlayerId;
    }

    private static bool RaceExists(IWorld world, EntityId raceId)
    {
        // Ids of zero or below are rejected without a lookup.
        if (raceId == EntityId.Invalid || raceId.Id <= 0)
            return false;

        try
        {
            var race = world.GetEntity(raceId);
            return race != null && race.Has<RaceComponent>();
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static EntityId FirstOwnedRace(IWorld world, EntityId playerId)
    {
        var found = EntityId.Invalid;
        world.ForEach<RaceComponent>((EntityId raceId, ref RaceComponent race) =>
        {
            // playerId is compared with normalized owner ids, so callers pass it already
            // normalized.
            if (found == EntityId.Invalid && Normalize(race.OwnerPlayerId) == playerId)
            {
                found = Normalize(raceId);
            }
        });

        return found;
    }

    private static EntityId FirstHumanPlayerRace(IWorld world)
    {
        var humanPlayerId = FirstHumanPlayerId(world);
        if (humanPlayerId == EntityId.Invalid)
            return EntityId.Invalid;

        return FirstOwnedRace(world, humanPlayerId);
    }

    private static EntityId FirstHumanPlayerId(IWorld world)
    {
        var humanPlayerId = EntityId.Invalid;
        world.ForEach<PlayerComponent>((EntityId playerId, ref PlayerComponent player) =>
        {
            // The first player with IsHuman set in iteration order is chosen; Invalid when there
            // is none.
            if (humanPlayerId == EntityId.Invalid && player.IsHuman)
                humanPlayerId = Normalize(playerId);
        });

        return humanPlayerId;
    }

    internal static EntityId Normalize(EntityId entityId) =>
        entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id);

    internal static ViewerScope ResolveViewerScope(IWorld world, string connectionId) =>
        new(GetActiveRaceId(world, connectionId), ShowAllRacesState.IsShowAllRaces(connectionId));

    /// <summary>
    /// Immutable snapshot of what one connection may see, taken when ResolveViewerScope runs.
    /// </summary>
    internal readonly struct ViewerScope
    {
        internal EntityId ActiveRaceId { get; }

        internal bool ShowAllRaces { get; }

        internal ViewerScope(EntityId activeRaceId, bool showAllRaces)
        {
            ActiveRaceId = activeRaceId;
            ShowAllRaces = showAllRaces;
        }

        /// <summary>
        /// Show-all sees every owner; otherwise only the active race's own entities pass, and an
        /// Invalid active race sees nothing. With active race 7: owner 7 is visible, owner 8 is
        /// not.
        /// </summary>
        internal bool CanSee(EntityId ownerRaceId) =>
            ShowAllRaces ||
            (ActiveRaceId != EntityId.Invalid &&
             ActiveRaceResolver.Normalize(ownerRaceId) == ActiveRaceId);
    }
}
