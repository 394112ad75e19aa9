/*
 * Server console commands that kick, ban and unban players, add or remove a player's role flags
 * and list current bans, each registered with PlayerRole.ServerAdmin. Each command looks up the
 * services it needs from ctx.Services on every call, checks its arguments where it takes any, and
 * returns a text result; failures inside the try blocks are caught, logged and returned as text
 * starting with "Error:". Async service calls are waited on synchronously with
 * GetAwaiter().GetResult(). Kick and ban share one disconnect path: a player-level notice through
 * SendToPlayer, then a ForceDisconnect message to every connection id. The class holds no fields.
 */
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan4X.Core.Features.Driver;

namespace Torlavan4X.Core.Features.PlayerManagement;

/// <summary>
/// Player management feature - provides console commands for kicking and banning players.
/// </summary>
[Feature("torlavan4x.core.player.management")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class PlayerManagementFeature : IFeature
{
    /// <summary>
    /// Empty, since the commands keep no fields and fetch their services on each call, so there is
    /// nothing to set up.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
    }

    /// <summary>
    /// Nothing to release, as no state is held between calls.
    /// </summary>
    public void OnDisable()
    {
    }

    /// <summary>
    /// Kicks a player from the server (temporary - they can rejoin).
    /// </summary>
    [ConsoleCommand("core.kick_player", "Kicks a player from the server", "core.kick_player <playerId> [reason]", PlayerRole.ServerAdmin)]
    public string KickPlayer(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // args[0] is read below, so an empty argument list must be turned away first; the reason
        // is optional.
        if (args.Count < 1)
        {
            return "Error: Usage: core.kick_player <playerId> [reason]";
        }

        var playerId = args[0];
        // Every argument after the id is joined back with single spaces, so "core.kick_player p1
        // too much spam" gives the reason "too much spam".
        var reason = args.Count > 1 ? string.Join(" ", args.Skip(1)) : "No reason provided";

        // An id made only of whitespace passes the count check but is stopped here.
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return "Error: Player ID is required.";
        }

        // Get the network service
        var networkService = ctx.Services.GetService(typeof(INetworkService)) as INetworkService;
        // The as-cast turns a missing service, or one of another type, into null, so both end in
        // this error.
        if (networkService == null)
        {
            return "Error: Network service not available.";
        }

        // Check if player is connected
        var connections = networkService.GetConnections(playerId);
        // An offline player is reported as an error, not a success, because a kick only acts on
        // live connections and stores nothing.
        if (connections.Length == 0)
        {
            return $"Error: Player {playerId} is not online.";
        }

        // If a send throws partway, some connections may already have been told to disconnect
        // while the method still returns the error text.
        try
        {
            // Send kick notification to the player
            networkService.SendToPlayer(playerId, "player.kicked", new
            {
                Reason = reason,
                Kicker = ctx.PlayerId,
                KickedAt = DateTime.UtcNow
            });

            // Force disconnect all their connections
            foreach (var connId in connections)
            {
                // Each connection gets its own ForceDisconnect, so a player with several
                // connections loses all of them, while the notice above goes to the player once.
                networkService.SendToConnection(connId, "Connection.ForceDisconnect", new
                {
                    Reason = $"You have been kicked: {reason}"
                });
            }

            // Log the action
            ctx.Logger.Info("PlayerManagement", $"Player {playerId} kicked by {ctx.PlayerId}. Reason: {reason}");

            // Nothing is recorded, so the kicked player can connect again.
            return $"Player {playerId} has been kicked. Reason: {reason}";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerManagement", $"Failed to kick player {playerId}: {ex.Message}");
            return $"Error: Failed to kick player - {ex.Message}";
        }
    }

    /// <summary>
    /// Bans a player from the server.
    /// </summary>
    [ConsoleCommand("core.ban_player", "Bans a player from the server", "core.ban_player <playerId> [reason]", PlayerRole.ServerAdmin)]
    public string BanPlayer(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (args.Count < 1)
        {
            return "Error: Usage: core.ban_player <playerId> [reason]";
        }

        var playerId = args[0];
        var reason = args.Count > 1 ? string.Join(" ", args.Skip(1)) : "No reason provided";

        if (string.IsNullOrWhiteSpace(playerId))
        {
            return "Error: Player ID is required.";
        }

        // Get the required services
        var banListService = ctx.Services.GetService(typeof(IBanListService)) as IBanListService;
        // Only the ban list is required; without persistence the existence check is skipped, and
        // without networking the ban is stored but no one is disconnected.
        var networkService = ctx.Services.GetService(typeof(INetworkService)) as INetworkService;
        var playerPersistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        
        if (banListService == null)
        {
            return "Error: Ban list service not available.";
        }

        try
        {
            // Verify player exists: GetProfile hands back a new profile for anyone, so ask for a stored one
            if (playerPersistence != null)
            {
                // An unknown id is refused before anything is written, but only when persistence
                // is present; otherwise any id can be banned.
                if (!playerPersistence.HasProfile(playerId).GetAwaiter().GetResult())
                {
                    return $"Error: Player {playerId} not found.";
                }
            }

            // Ban the player
            var success = banListService.BanPlayerAsync(playerId, reason, ctx.PlayerId).GetAwaiter().GetResult();
            // A false result is read as an existing ban, and in that case no notice or disconnect
            // is sent.
            if (!success)
            {
                return $"Error: Player {playerId} is already banned.";
            }

            // Kick them if they're online
            if (networkService != null)
            {
                // The ban is already stored at this point, so if a send below throws, the ban
                // stays in place even though the command returns an error text.
                var connections = networkService.GetConnections(playerId);
                if (connections.Length > 0)
                {
                    // Send ban notification
                    networkService.SendToPlayer(playerId, "player.banned", new
                    {
                        Reason = reason,
                        Banner = ctx.PlayerId,
                        BannedAt = DateTime.UtcNow
                    });

                    // Force disconnect
                    foreach (var connId in connections)
                    {
                        networkService.SendToConnection(connId, "Connection.ForceDisconnect", new
                        {
                            Reason = $"You have been banned: {reason}"
                        });
                    }
                }
            }

            // Log the action
            ctx.Logger.Info("PlayerManagement", $"Player {playerId} banned by {ctx.PlayerId}. Reason: {reason}");

            // The reply and log use the same reason text that was stored with the ban.
            return $"Player {playerId} has been banned. Reason: {reason}";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerManagement", $"Failed to ban player {playerId}: {ex.Message}");
            return $"Error: Failed to ban player - {ex.Message}";
        }
    }

    /// <summary>
    /// Unbans a player from the server.
    /// </summary>
    [ConsoleCommand("core.unban_player", "Unbans a player from the server", "core.unban_player <playerId>", PlayerRole.ServerAdmin)]
    public string UnbanPlayer(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (args.Count < 1)
        {
            return "Error: Usage: core.unban_player <playerId>";
        }

        var playerId = args[0];

        if (string.IsNullOrWhiteSpace(playerId))
        {
            return "Error: Player ID is required.";
        }

        var banListService = ctx.Services.GetService(typeof(IBanListService)) as IBanListService;
        
        if (banListService == null)
        {
            return "Error: Ban list service not available.";
        }

        try
        {
            // A false result is reported as the player not being banned.
            var success = banListService.UnbanPlayerAsync(playerId).GetAwaiter().GetResult();
            if (!success)
            {
                return $"Error: Player {playerId} is not banned.";
            }

            ctx.Logger.Info("PlayerManagement", $"Player {playerId} unbanned by {ctx.PlayerId}");

            return $"Player {playerId} has been unbanned.";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerManagement", $"Failed to unban player {playerId}: {ex.Message}");
            return $"Error: Failed to unban player - {ex.Message}";
        }
    }

    /// <summary>
    /// Assigns or removes a role from a player.
    /// </summary>
    [ConsoleCommand("core.assign_role", "Assigns or removes a role from a player", "core.assign_role <playerId> <role> [add|remove]", PlayerRole.ServerAdmin)]
    public string AssignRole(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (args.Count < 2)
        {
            return "Error: Usage: core.assign_role <playerId> <role> [add|remove]";
        }

        var playerId = args[0];
        // Only the role name is trimmed; the player id is used exactly as given.
        var roleName = args[1].Trim();
        // The action is lowercased, so "ADD" or "Remove" are accepted, and it defaults to add when
        // left out.
        var action = args.Count > 2 ? args[2].ToLowerInvariant() : "add"; // Default to add

        if (string.IsNullOrWhiteSpace(playerId))
        {
            return "Error: Player ID is required.";
        }

        // Enum.TryParse ignores case here and also accepts numeric text and comma-separated names
        // such as "Player, Spectator"; a result of None is refused.
        if (!Enum.TryParse<PlayerRole>(roleName, ignoreCase: true, out var requestedRole) || requestedRole == PlayerRole.None)
        {
            // The error lists every role name except None.
            var validRoles = string.Join(", ", Enum.GetNames<PlayerRole>().Where(r => r != "None"));
            return $"Error: Invalid role '{roleName}'. Valid roles: {validRoles}";
        }

        if (action != "add" && action != "remove")
        {
            return $"Error: Action must be 'add' or 'remove'.";
        }

        var playerAuth = ctx.Services.GetService(typeof(IPlayerAuthentication)) as IPlayerAuthentication;
        var playerPersistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        var networkService = ctx.Services.GetService(typeof(INetworkService)) as INetworkService;

        // Network is optional, but both authentication and persistence are required; a missing one
        // of either gives the same message.
        if (playerAuth == null || playerPersistence == null)
        {
            return "Error: Player authentication service not available.";
        }

        try
        {
            // Get the player
            var player = playerAuth.GetPlayerAsync(playerId).GetAwaiter().GetResult();
            // A null player means not found; a KeyNotFoundException from any service call below is
            // answered the same way.
            if (player == null)
            {
                return $"Error: Player {playerId} not found.";
            }

            // The stored profile is loaded first so its Roles can be overwritten and saved below.
            var profile = playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();

            PlayerRole newRoles;
            
            if (action == "add")
            {
                // The new flag set comes from the player's current roles with the requested role
                // added.
                newRoles = player.Roles.AddRole(requestedRole);
            }
            else
            {
                var result = player.Roles.RemoveRole(requestedRole);
                // A removal that would leave None is refused, so this command never strips a
                // player of every role.
                if (result == PlayerRole.None)
                {
                    return "Error: Cannot remove the last role from a player.";
                }
                newRoles = result;
            }

            // Update the player roles
            playerAuth.UpdatePlayerRolesAsync(playerId, newRoles).GetAwaiter().GetResult();
            
            // Update the persistent profile
            profile.Roles = newRoles;
            // The authentication roles are already updated at this point; if the save below
            // throws, the two stores can disagree while the method returns an error text.
            profile.UpdatedAt = DateTime.UtcNow;
            playerPersistence.SaveProfile(playerId, profile).GetAwaiter().GetResult();

            // Notify the player if they're online
            if (networkService != null)
            {
                // The notice goes out only when the player has at least one open connection, and
                // PreviousRoles is read from the player fetched before the change.
                var connections = networkService.GetConnections(playerId);
                if (connections.Length > 0)
                {
                    networkService.SendToPlayer(playerId, "player.role_updated", new
                    {
                        PlayerId = playerId,
                        PreviousRoles = GetRoleNames(player.Roles),
                        NewRoles = GetRoleNames(newRoles),
                        AssignedBy = ctx.PlayerId,
                        Action = action,
                        Role = roleName,
                        UpdatedAt = DateTime.UtcNow
                    });
                }
            }

            // Gives wording like "Role Spectator has been added to player p1".
            var actionText = action == "add" ? "added to" : "removed from";
            // The role is named as it was asked for: a flag value prints under any of its synonyms.
            ctx.Logger.Info("PlayerManagement", $"Role {roleName} {actionText} player {playerId} by {ctx.PlayerId}");

            // Current roles are listed through GetRoleNames, so Player plus ServerAdmin prints
            // "Player, ServerAdmin".
            return $"Role {roleName} has been {actionText} player {playerId}. Current roles: {GetRoleNames(newRoles)}";
        }
        catch (KeyNotFoundException)
        {
            // This case returns without logging, unlike other exceptions.
            return $"Error: Player {playerId} not found.";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerManagement", $"Failed to assign role to player {playerId}: {ex.Message}");
            return $"Error: Failed to assign role - {ex.Message}";
        }
    }

    /// <summary>
    /// Lists all banned players.
    /// </summary>
    [ConsoleCommand("core.ban_list", "Lists all banned players", "core.ban_list", PlayerRole.ServerAdmin)]
    public string ListBannedPlayers(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        var banListService = ctx.Services.GetService(typeof(IBanListService)) as IBanListService;
        
        if (banListService == null)
        {
            return "Error: Ban list service not available.";
        }

        try
        {
            // This command reads no arguments, so anything passed after the command name is
            // ignored.
            var bans = banListService.GetAllBansAsync().GetAwaiter().GetResult();
            
            // An empty list gets its own message instead of a header with a count of zero.
            if (bans.Count == 0)
            {
                return "No players are currently banned.";
            }

            // The header shows the ban count, followed by a dashed separator line.
            var lines = new List<string>
            {
                $"Banned Players ({bans.Count}):",
                "------------------------"
            };

            foreach (var ban in bans)
            {
                // Each ban adds four lines plus a blank one; with two bans the output has 2 + 2 ×
                // 5 = 12 parts.
                lines.Add($"Player: {ban.PlayerId}");
                lines.Add($"  Reason: {ban.Reason}");
                lines.Add($"  Banned By: {ban.BannedBy}");
                // "UTC" is printed as literal text after the time; the value itself is not
                // converted.
                lines.Add($"  Banned At: {ban.BannedAt:yyyy-MM-dd HH:mm:ss UTC}");
                lines.Add("");
            }

            // Joined with "\n"; the blank entry after the last ban makes the text end in a
            // newline.
            return string.Join("\n", lines);
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerManagement", $"Failed to list banned players: {ex.Message}");
            return $"Error: Failed to list banned players - {ex.Message}";
        }
    }

    /// <summary>
    /// Names four role flags in a fixed order (Player, Spectator, ServerAdmin, SpaceMaster) and
    /// checks each with HasFlag, so a combined value lists several names.
    /// </summary>
    private static string GetRoleNames(PlayerRole roles)
    {
        var names = new List<string>();
        
        if (roles.HasFlag(PlayerRole.Player))
        {
            names.Add("Player");
        }
        if (roles.HasFlag(PlayerRole.Spectator))
        {
            names.Add("Spectator");
        }
        if (roles.HasFlag(PlayerRole.ServerAdmin))
        {
            names.Add("ServerAdmin");
        }
        if (roles.HasFlag(PlayerRole.SpaceMaster))
        {
            names.Add("SpaceMaster");
        }
        
        // When none of the four flags is set the result is the text "None", never an empty string.
        return names.Count > 0 ? string.Join(", ", names) : "None";
    }
}
