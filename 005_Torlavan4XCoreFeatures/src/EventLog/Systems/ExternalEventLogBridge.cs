using Torlavan.Api;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features._Shared;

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
    private readonly IWorld _world;

    public ExternalEventLogBridge(IEventBus eventBus, IExternalEventIngress? ingress, IGameLogger logger, IWorld world)
    {
        _eventBus = eventBus;
        _ingress = ingress;
        _logger = logger;
        _world = world;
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

        // The game's date starts on 1 January of its starting year, as the HUD does, and adds
        // Timestamp, the float32 time.TotalSeconds carried by the event. Reconstructing an
        // id-DateTime here keeps external matching downstream from coupling to our internals. The
        // year overload leaves the kind unspecified, as the envelope's timestamp always was.
        var ts = GameTimeHelper.SecondsToDateTime(GameTimeHelper.GetSimulationStartDate(_world).Year, e.Timestamp);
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
}
