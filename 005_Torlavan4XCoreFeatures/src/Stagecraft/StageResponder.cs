using System;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft;

/// <summary>
/// Delivers one correlated <c>stage.result</c> event to the
/// client that issued a Stagecraft command and, independently,
/// fans it out on <see cref="StagecraftRuntime.ResultEmitted"/> for
/// in-process listeners.
/// Every verb handler ends by calling <see cref="SendResult"/> with
/// the echoed requestId; a null or blank requestId sends nothing,
/// because without an id request/response can't be correlated.
/// </summary>
public static class StageResponder
{
    public const string ResultEventType = "stage.result";

    public static void SendResult(INetworkService? network, string connectionId, string? requestId, StageResult result, IGameLogger? logger = null)
    {
        // A blank id suppresses both the network send and the in-process ResultEmitted event.
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }

        var payload = StageResultPayload.From(requestId, result);

        // In-process listener fan-out, independent of the network
        // transport; a listener that throws must never break command
        // delivery.
        try { StagecraftRuntime.ResultEmitted?.Invoke(requestId, payload); } catch { }

        // Listeners have already run by this point, so they see results even when there is no
        // network or connection to send them on.
        if (network == null || string.IsNullOrWhiteSpace(connectionId))
        {
            return;
        }

        // Send failures are only logged as warnings, so the command handler always returns
        // normally.
        try
        {
            network.SendToConnection(connectionId, ResultEventType, payload);
        }
        catch (Exception ex)
        {
            logger?.Warn("Stagecraft", $"Failed to deliver stage.result for request '{requestId}': {ex.Message}");
        }
    }
}
