/*
 * Delivers external event pushes over SignalR: each push goes to one client connection through the
 * typed hub context and calls OnExternalEvent with the subscription id and the envelope.
 */
using Microsoft.AspNetCore.SignalR;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan.Server.Hubs;

namespace Torlavan.Server.Services;

/// <summary>Sends external events to a connection of the external tool hub.</summary>
public sealed class HubContextExternalEventPusher : IExternalEventPusher
{
    private readonly IHubContext<ExternalToolHub, IExternalToolClient> _hub;

    public HubContextExternalEventPusher(IHubContext<ExternalToolHub, IExternalToolClient> hub)
    {
        _hub = hub;
    }

    public Task PushAsync(string connectionId, string subscriptionId, ExternalEventEnvelope envelope)
        => _hub.Clients.Client(connectionId).OnExternalEvent(subscriptionId, envelope);
}
