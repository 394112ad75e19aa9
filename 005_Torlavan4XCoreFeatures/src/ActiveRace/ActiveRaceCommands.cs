/*
 * Handles a connection's choice of active race. It parses the requested id from a command payload,
 * checks that the race is selectable, and keeps three pieces of shared state in step: the
 * per-connection session state, the race-to-viewer index and the static SystemViewContext viewer
 * id. SetActiveRace moves the connection's view registration from its old race to the new one, and
 * stores the race as the player's default when the player owns it. EnforceSmGateOnDisable moves a
 * connection back to a race its player owns, and ClearConnection drops the connection's state.
 * BroadcastActiveRaceChanged tells the player's connections about a change.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.ActiveRace;

internal static class ActiveRaceCommands
{
    /// <summary>
    /// This is the result of SetActiveRace. RaceId is filled only on success, and Error only on
    /// failure.
    /// </summary>
    internal readonly struct Outcome
    {
        public bool IsValid { get; init; }
        public EntityId RaceId { get; init; }
        public string? Error { get; init; }

        public static Outcome Success(EntityId raceId) => new() { IsValid = true, RaceId = raceId };
        public static Outcome Failure(string error) => new() { IsValid = false, Error = error };
    }

    internal static Outcome SetActiveRace(IWorld world, string connectionId, object? payload, IGameLogger? logger = null)
    {
        // Zero and negative ids are rejected, as well as payloads that cannot be parsed. For
        // example, an object with value "42" parses to 42, while "abc" or -1 fail.
        if (!TryParseRaceId(payload, out long raceIdRaw) || raceIdRaw <= 0)
        {
            logger?.Warn("ActiveRace", $"Invalid race id payload from connection {connectionId}.");
            return Outcome.Failure("Invalid race id.");
        }

        var raceId = new EntityId(raceIdRaw);
        if (!ActiveRaceResolver.ValidateSelectable(world, connectionId, raceId))
        {
            logger?.Warn("ActiveRace", $"Connection {connectionId} attempted to select non-selectable race {raceIdRaw}.");
            return Outcome.Failure("Race is not selectable (not owned and SpaceMaster is inactive).");
        }

        // The old race's viewer registration is removed only when it is a different race.
        // Selecting the same race again leaves the index as it is, and it is registered again
        // below.
        long previousRaceId = ActiveRaceSessionState.GetActiveRaceId(connectionId);
        if (previousRaceId > 0 && previousRaceId != raceIdRaw)
        {
            ActiveRaceViewerIndex.UnregisterView(previousRaceId, connectionId);
        }

        ActiveRaceSessionState.Set(connectionId, raceIdRaw);
        // The viewer id is set through the type, so it holds one value shared by all connections,
        // and the latest selection replaces it.
        SystemViewContext.CurrentViewerRaceId = raceIdRaw;
        ActiveRaceViewerIndex.RegisterView(raceIdRaw, connectionId);
        // Selection still succeeds when nothing is saved here. A race that is selectable but not
        // owned by the player never becomes the stored default.
        PersistDefaultIfOwned(world, connectionId, raceId);

        return Outcome.Success(raceId);
    }

    internal static void ClearConnection(string connectionId)
    {
        ActiveRaceViewerIndex.ClearConnection(connectionId);
        ActiveRaceSessionState.Remove(connectionId);
    }

    /// <summary>
    /// If the connection's active race is not owned by its resolved player, it is replaced by the
    /// player's first owned race. When the player owns no race or cannot be resolved, it is
    /// replaced by the invalid id. The viewer index and SystemViewContext follow the replacement.
    /// </summary>
    internal static void EnforceSmGateOnDisable(IWorld world, string connectionId)
    {
        if (!ActiveRaceSessionState.HasActiveRace(connectionId))
            return;

        var activeRaceId = new EntityId(ActiveRaceSessionState.GetActiveRaceId(connectionId));
        if (activeRaceId == EntityId.Invalid)
            return;

        EntityId playerId = ActiveRaceResolver.ResolvePlayerIdForConnection(world, connectionId);
        IEntityRef? raceRef = world.GetEntity(activeRaceId);
        // A player that cannot be resolved counts as owning nothing, so in that case the active
        // race is always replaced.
        bool owned = raceRef is not null &&
                     raceRef.Has<RaceComponent>() &&
                     playerId != EntityId.Invalid &&
                     ActiveRaceResolver.Normalize(raceRef.Get<RaceComponent>().OwnerPlayerId) == playerId;

        if (owned)
            return;

        ActiveRaceViewerIndex.UnregisterView(activeRaceId.Id, connectionId);
        EntityId fallback = FirstOwnedRaceId(world, playerId);
        long fallbackRaw = fallback == EntityId.Invalid ? EntityId.Invalid.Id : fallback.Id;
        ActiveRaceSessionState.Set(connectionId, fallbackRaw);
        if (fallback != EntityId.Invalid)
        {
            ActiveRaceViewerIndex.RegisterView(fallback.Id, connectionId);
        }
        SystemViewContext.CurrentViewerRaceId = fallbackRaw;
    }

    internal static void BroadcastActiveRaceChanged(
        INetworkService network,
        string playerId,
        string originConnectionId,
        EntityId raceId)
    {
        // Nothing is sent when there is no network service or the player id is blank.
        if (network is null || string.IsNullOrWhiteSpace(playerId))
            return;

        var payload = new
        {
            raceId = raceId.Id,
            originConnectionId
        };

        try
        {
            string[] recipients = network.GetConnections(playerId);
            // When the player has live connections, the event goes to all of them through
            // SendToPlayer. Otherwise only the origin connection receives it. The payload also
            // carries originConnectionId.
            if (recipients is { Length: > 0 })
            {
                network.SendToPlayer(playerId, "Player.ActiveRaceChanged", payload);
            }
            else
            {
                network.SendToConnection(originConnectionId, "Player.ActiveRaceChanged", payload);
            }
        }
        catch (Exception)
        {
            // Downstream subscribers should not break the selection command flow.
        }
    }

    /// <summary>
    /// DefaultActiveRaceId is written only when the player entity exists and the race's normalized
    /// owner equals that player. Any failed check returns without a message.
    /// </summary>
    private static void PersistDefaultIfOwned(IWorld world, string connectionId, EntityId raceId)
    {
        EntityId playerId = ActiveRaceResolver.ResolvePlayerIdForConnection(world, connectionId);
        if (playerId == EntityId.Invalid)
            return;

        IEntityRef? playerRef = world.GetEntity(playerId);
        if (playerRef is null || !playerRef.Has<PlayerComponent>())
            return;

        IEntityRef? raceRef = world.GetEntity(raceId);
        if (raceRef is null || !raceRef.Has<RaceComponent>())
            return;

        if (ActiveRaceResolver.Normalize(raceRef.Get<RaceComponent>().OwnerPlayerId) != playerId)
            return;

        ref var player = ref playerRef.Get<PlayerComponent>();
        player.DefaultActiveRaceId = raceId;
        playerRef.Set(player);
    }

    private static EntityId FirstOwnedRaceId(IWorld world, EntityId playerId)
    {
        if (playerId == EntityId.Invalid)
            return EntityId.Invalid;

        // ForEach cannot stop early, so found keeps the first match and ignores later ones. Which
        // race counts as first depends on the world's iteration order.
        EntityId found = EntityId.Invalid;
        world.ForEach<RaceComponent>((EntityId raceId, ref RaceComponent race) =>
        {
            if (found == EntityId.Invalid &&
                ActiveRaceResolver.Normalize(race.OwnerPlayerId) == playerId)
            {
                found = ActiveRaceResolver.Normalize(raceId);
            }
        });
        return found;
    }

    private static bool TryParseRaceId(object? payload, out long value)
    {
        value = 0;
        string? raw = TryGetPayloadValue(payload);
        return !string.IsNullOrWhiteSpace(raw) &&
               long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Accepts a JsonElement that is a number or string, or an object with a value or Value
    /// property. Anything else, including other JSON kinds and non-JSON payloads, falls through to
    /// ToString. For example, JSON 7 gives "7", and an object with Value 7 also gives "7".
    /// </summary>
    private static string? TryGetPayloadValue(object? payload)
    {
        if (payload is JsonElement element)
        {
            if (element.ValueKind is JsonValueKind.Number or JsonValueKind.String)
            {
                return element.ToString();
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                if (element.TryGetProperty("value", out JsonElement valueProp) ||
                    element.TryGetProperty("Value", out valueProp))
                {
                    return valueProp.ToString();
                }
            }
        }

        return payload?.ToString();
    }
}
