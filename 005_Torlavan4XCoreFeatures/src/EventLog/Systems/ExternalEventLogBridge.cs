using Torlavan.Api;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan4X.Core.Features.EventLog.Components;

namespace Torlavan4X.Core.Features.EventLog.Systems;

/// <summary>
/// Forwards core <see cref="GameEventOccurred"/> events to external-bot subscribers, converting
/// each into the stable <see cref="ExternalEventEnvelope"/> V1 shape. Event bus math lives
/// here rather than inlined into <see cref="EventLogSystem"/> so the core still runs
/// unchanged when no external API mod assigned an ingress.
/// </summary>
public sealed class ExternalEventLogBridge : IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly IExternalEventIngress? _ingress; // null => no external API loaded
    private readonly IGameLogger _logger;

    public ExternalEventLogBridge(IEventBus eventBus, IExternalEventIngress? ingress, IGameLogger logger)
    {
        _eventBus = eventBus;
        _ingress = ingress;
        _logger = logger;
    }

    public bool Active => _ingress != null;

    public void Start()
        => _eventBus.Subscribe<GameEventOccurred>(OnGameEventOccurred);

    public void Dispose()
        => _eventBus.Unsubscribe<GameEventOccurred>(OnGameEventOccurred);

    /// <summary>
    /// Builds an envelope per event and forwards it to the external ingress; forwarding errors are
    /// logged, never rethrown to the publisher.
    /// </summary>
    private void OnGameEventOccurred(GameEventOccurred e)
    {
        // Short-circuit: no external API loaded; skip envelope construction entirely.
        if (_ingress == null)
        {
            return;
        }

        // GameState.CurrentDate starts at DateTime(2050,1,1) and AddSeconds(Timestamp), where
        // Timestamp is the float32 time.TotalSeconds carried by the event. Reconstructing an
        // id-DateTime here keeps external matching downstream from coupling to our internals.
        var ts = GameEpoch.AddSeconds(e.Timestamp);
        var envelope = new ExternalEventEnvelope
        {
            Type = $"evt:{e.EventTypeId}",
            Timestamp = ts,
            EntityId = NonZeroId(e.PopulationId.Id, e.CommanderId.Id, e.FleetId.Id),
            SystemId = e.SystemId.Id == 0 ? null : e.SystemId.Id.ToString(),
            IsSmOnly = e.IsSmOnly,
            Payload = new
            {
                eventTypeId = e.EventTypeId,
                message = e.Message,
                category = e.EventDescription,
                eventCategory = e.Category.ToString(),
                raceId = e.RaceId.Id,
                x = e.X,
                y = e.Y
            }
        };

        try
        {
            _ingress.Forward(envelope);
        }
        catch (Exception ex)
        {
            _logger.Warn("External", $"event ingress forward failed: {ex.Message}");
        }
    }

    private static string? NonZeroId(params long[] ids)
    {
        foreach (var id in ids)
        {
            if (id != 0)
            {
                return id.ToString();
            }
        }

        return null;
    }

    // GameState.CurrentDate's initial value; events carry float32 time.TotalSeconds so the
    // receiver reconstructs a DateTime by adding those seconds back onto this epoch.
    private static readonly DateTime GameEpoch = new DateTime(2050, 1, 1);
}
