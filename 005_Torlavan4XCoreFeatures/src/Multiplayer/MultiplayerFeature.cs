/*
 * Runs the "core.logout" command. It first checks the caller's player id, then starts an
 * asynchronous teardown without awaiting it. The teardown fetches the network and session-token
 * services, records the player's connections, revokes the player's session tokens, and then sends
 * "Auth.Logout" to each recorded connection.
 */
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Multiplayer
{
    [Feature("torlavan4x.core.multiplayer")]
    [FeatureDependency(typeof(CoreFeature))]
    public sealed class MultiplayerFeature : IFeature
    {
        public void OnEnable(IFeatureContext context)
        {
            context.Logger.Debug("Multiplayer", "MultiplayerFeature enabled.");
        }

        public void OnDisable()
        {
        }

        [ModCommand("core.logout", PlayerRole.Player)]
        private void HandleLogout(IFeatureContext featureContext, Torlavan.Api.UI.CommandContext ctx, object? _)
        {
            var playerId = ctx.PlayerId;
            if (string.IsNullOrWhiteSpace(playerId))
            {
                featureContext.Logger.Warn("Multiplayer", "Logout attempted without player ID");
                return;
            }

            // The task is discarded, so the command returns before revocation and notifications
            // finish.
            _ = HandleLogoutAsync(featureContext, ctx, playerId!);
        }

        private async Task HandleLogoutAsync(IFeatureContext featureContext, Torlavan.Api.UI.CommandContext ctx, string playerId)
        {
            var networkService = ctx.Services.GetService(typeof(INetworkService)) as INetworkService;
            var tokenService = ctx.Services.GetService(typeof(ISessionTokenService)) as ISessionTokenService;
            var logger = featureContext.Logger;

            // If either service is missing, nothing is revoked and no connection is notified.
            if (networkService == null || tokenService == null)
            {
                logger.Error("Multiplayer", "Required services unavailable for logout");
                return;
            }

            // The connections are taken before revocation is awaited, and this one array feeds
            // both the notification loop and the final logged count.
            var connections = networkService.GetConnections(playerId);
            logger.Info("Multiplayer", $"Processing logout for player {playerId} with {connections.Length} connection(s)");

            try
            {
                await tokenService.RevokeSessionTokensForPlayerAsync(playerId);
                logger.Info("Multiplayer", $"Revoked session tokens for player {playerId}");
            }
            catch (System.Exception ex)
            {
                logger.Error("Multiplayer", $"Failed to revoke session tokens for player {playerId}: {ex.Message}");
                // Continue with session teardown even if token revocation fails
            }

            // This loop is reached even when revocation threw, so the recorded connections are
            // still told to log out.
            foreach (var connectionId in connections)
            {
                networkService.SendToConnection(connectionId, "Auth.Logout", new { reason = "logout" });
            }

            logger.Info("Multiplayer", $"Sent logout notification to {connections.Length} connection(s) for player {playerId}");
        }
    }
}
