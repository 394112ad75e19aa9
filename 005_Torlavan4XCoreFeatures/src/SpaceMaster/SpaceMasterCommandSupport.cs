/*
 * Helpers for Space Master console commands. They gate commands on the caller's role and active
 * mode, parse and normalize entity ids, re-send every player's current view, broadcast an
 * `entity_changed` event and read the simulation clock. Async service calls are waited on
 * synchronously with `GetAwaiter().GetResult()`. Errors are returned as strings, logged, or
 * reported through a false or zero result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.SpaceMaster;

internal static class SpaceMasterCommandSupport
{
    /// <summary>
    /// Checks run in order: persistence service, player id, profile, `SpaceMaster` role flag, then
    /// `IsSmModeActive`. The first failure sets `error` and returns false. Per
    /// `NotNullWhen(false)`, `error` is non-null on every false return and stays null on true.
    /// </summary>
    public static bool ValidateSpaceMasterMode(ConsoleCommandContext ctx, [NotNullWhen(false)] out string? error)
    {
        error = null;

        var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (persistence is null)
        {
            error = "Error: PlayerPersistence service not available.";
            return false;
        }

        var playerId = ctx.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            error = "Error: Player ID not found in context.";
            return false;
        }

        try
        {
            // Blocks on the async profile load. Any exception from it, or from the checks after
            // it, is turned into an error message by the catch below.
            var profile = persistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile is null)
            {
                error = "Error: Player profile not found.";
                return false;
            }

            if (!profile.Roles.HasFlag(PlayerRole.SpaceMaster))
            {
                error = "Error: You must have the SpaceMaster role to use this command.";
                return false;
            }

            if (!profile.IsSmModeActive)
            {
                error = "Error: Space Master mode is not active. Use 'sm.toggle' to activate it.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"Error: Failed to validate Space Master mode - {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Accepts "id" or "id,generation" after trimming the whole string. For example, "42" gives
    /// (42,0) and "42,3" gives (42,3). Inputs such as "0", "-5", "42,-1" and "1,2,3" return false
    /// with `entityId` left as Invalid.
    /// </summary>
    public static bool TryParseEntityId(string? entityIdArg, out EntityId entityId)
    {
        entityId = EntityId.Invalid;
        if (string.IsNullOrWhiteSpace(entityIdArg))
            return false;

        var parts = entityIdArg.Trim().Split(',');

        if (parts.Length == 1)
        {
            if (!long.TryParse(parts[0], out long idOnly) || idOnly <= 0)
                return false;

            entityId = new EntityId(idOnly, 0);
            return true;
        }

        if (parts.Length != 2)
            return false;

        if (!long.TryParse(parts[0], out long id) || id <= 0)
            return false;

        if (!int.TryParse(parts[1], out int generation) || generation < 0)
            return false;

        entityId = new EntityId(id, generation);
        return true;
    }

    /// <summary>
    /// Drops the generation so ids can be compared by Id alone, for example (42,3) becomes (42,0).
    /// Invalid is passed through unchanged.
    /// </summary>
    public static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Returns 0 if either navigation service is unavailable. Otherwise it re-navigates each player
    /// in the snapshots to the same view, type and mode, passing null for the fourth argument, and
    /// returns how many players were navigated.
    /// </summary>
    public static int RefreshAllViews(IServiceProvider services)
    {
        var nav = services.GetService(typeof(INavigationService)) as INavigationService;
        var navState = services.GetService(typeof(INavigationState)) as INavigationState;

        if (nav is null || navState is null)
        {
            return 0;
        }

        int count = 0;
        foreach (var (playerId, snapshot) in navState.GetSnapshots())
        {
            nav.NavigateTo(playerId, snapshot.ViewId, snapshot.Type, null, snapshot.Mode);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Does nothing when there is no network service. Ids are formatted as "id,generation", the
    /// same two-part form `TryParseEntityId` accepts. A failed broadcast is logged under
    /// "SpaceMaster" and not rethrown, so the calling command still completes.
    /// </summary>
    public static void BroadcastMutation(INetworkService? network, ConsoleCommandContext ctx, string changeType, IReadOnlyList<EntityId> affectedEntityIds)
    {
        if (network is null)
            return;

        try
        {
            var payload = new
            {
                changeType,
                entityIds = affectedEntityIds.Select(FormatEntityId).ToArray(),
                actorPlayerId = ctx.PlayerId,
                timestampUtc = DateTime.UtcNow,
            };

            network.BroadcastEventAsync("entity_changed", payload).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("SpaceMaster", $"Failed to broadcast mutation '{changeType}': {ex.Message}");
        }
    }

    private static string FormatEntityId(EntityId entityId)
    {
        return $"{entityId.Id},{entityId.Generation}";
    }

    /// <summary>
    /// Visits every entity with a `GameTimeComponent`. If several exist, the last one visited wins,
    /// and if none exist the result is 0.0.
    /// </summary>
    public static double GetCurrentSimulationTime(IWorld world)
    {
        var currentTime = 0.0;
        world.ForEach((EntityId _, ref GameTimeComponent gameTime) =>
        {
            currentTime = gameTime.TotalTime;
        });

        return currentTime;
    }
}
