/*
 * Keeps the event subscriptions of external tool connections, keyed by connection id plus a
 * generated subscription id, and fans each forwarded envelope out to the subscriptions that match
 * it. Subscriptions are added and removed one id at a time, or all at once for a closed
 * connection. Forward walks the dictionary and starts one push per match without awaiting it, so a
 * slow client does not hold up the caller.
 */
using System.Collections.Concurrent;
using Torlavan.Api;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan.Api.Network;

namespace Torlavan.Server.Services;

/// <summary>
/// Holds the external tools' event subscriptions and pushes each game event forwarded to it to
/// every subscription whose filter it matches. An event marked SpaceMaster-only reaches only
/// SpaceMaster principals.
/// </summary>
public sealed class ExternalEventBroker : IExternalEventIngress
{
    private readonly IExternalEventPusher _pusher;
    private readonly IGameLogger _logger;
    private readonly ConcurrentDictionary<(string ConnectionId, string SubscriptionId), Subscription> _subscriptions = new();

    private sealed record Subscription(ConnectionPrincipal Principal, ExternalEventFilter Filter);

    public ExternalEventBroker(IExternalEventPusher pusher, IGameLogger logger)
    {
        _pusher = pusher;
        _logger = logger;
    }

    /// <summary>Returns the new subscription's id.</summary>
    public string AddSubscription(string connectionId, ConnectionPrincipal principal, ExternalEventFilter filter)
    {
        var subscriptionId = Guid.NewGuid().ToString("N");
        // A null filter is stored as a default filter, so Matches never has to handle a missing
        // filter.
        _subscriptions[(connectionId, subscriptionId)] = new Subscription(principal, filter ?? new ExternalEventFilter());
        return subscriptionId;
    }

    public bool RemoveSubscription(string connectionId, string subscriptionId)
        => _subscriptions.TryRemove((connectionId, subscriptionId), out _);

    public void RemoveConnection(string connectionId)
    {
        // ToList snapshots the matching keys before any removal, so the removals do not run inside
        // the key query.
        foreach (var key in _subscriptions.Keys.Where(k => k.ConnectionId == connectionId).ToList())
            _subscriptions.TryRemove(key, out _);
    }

    /// <summary>Pushes without waiting; a failed push is logged.</summary>
    public void Forward(ExternalEventEnvelope envelope)
    {
        // Enumerating a ConcurrentDictionary does not lock it, so a subscription added or removed
        // during a forward may or may not receive this envelope.
        foreach (var ((connectionId, subscriptionId), subscription) in _subscriptions)
        {
            if (!Matches(subscription, envelope)) continue;

            _ = _pusher.PushAsync(connectionId, subscriptionId, envelope).ContinueWith(
                t => _logger.Warn("ExternalEvents", $"Push to {connectionId} failed: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    private static bool Matches(Subscription subscription, ExternalEventEnvelope envelope)
    {
        // The SpaceMaster gate comes first, then the type list, then the system id. A null or
        // empty type list accepts every type, while Types of ["a"] rejects an envelope of type
        // "b".
        if (envelope.IsSmOnly && !subscription.Principal.HasRole(PlayerRole.SpaceMaster))
            return false;

        var filter = subscription.Filter;
        if (filter.Types is { Length: > 0 } types && !types.Contains(envelope.Type, StringComparer.Ordinal))
            return false;

        // A null SystemId accepts any system; otherwise the ids must match exactly, case included.
        return filter.SystemId is null || string.Equals(filter.SystemId, envelope.SystemId, StringComparison.Ordinal);
    }
}
