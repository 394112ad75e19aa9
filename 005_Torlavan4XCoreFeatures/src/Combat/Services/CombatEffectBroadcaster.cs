/*
 * Listens on the event bus for GameEventOccurred events and keeps only those whose type id is in a
 * fixed set and whose system id is positive. It copies each kept event into a CombatEffectDto and
 * broadcasts it to clients under the "Combat.Effect" name. Nothing is sent until Start subscribes
 * the handler, and Stop or Dispose removes it. A failed broadcast is logged as a warning and not
 * rethrown.
 */
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.EventLog.Components;

namespace Torlavan4X.Core.Features.Combat.Services;

/// <summary>DTO broadcast to clients for combat visual effects.</summary>
public sealed class CombatEffectDto
{
    public int EventTypeId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public long SystemId { get; set; }
    public BeamWeaponType WeaponType { get; set; }
    public double AttackerX { get; set; }
    public double AttackerY { get; set; }
    public bool Hit { get; set; }
    public double RangeKm { get; set; }
}

/// <summary>Subscribes to combat GameEventOccurred and broadcasts to all clients via Combat.Effect.</summary>
public sealed class CombatEffectBroadcaster : IDisposable
{
    /// <summary>
    /// The six event type ids treated as combat effects. OnGameEvent ignores any event whose id is
    /// not in this set.
    /// </summary>
    private static readonly HashSet<int> CombatEffectTypeIds = new()
    {
        231,
        233,
        232,
        5,
        6,
        7
    };

    private readonly IEventBus _eventBus;
    private readonly INetworkService _network;
    private readonly IGameLogger _logger;
    /// <summary>
    /// Set by the first Dispose call, so later calls return early and do not unsubscribe a second
    /// time.
    /// </summary>
    private bool _disposed;

    public CombatEffectBroadcaster(IEventBus eventBus, INetworkService network, IGameLogger logger)
    {
        _eventBus = eventBus;
        _network = network;
        _logger = logger;
    }

    public void Start()
    {
        _eventBus.Subscribe<GameEventOccurred>(OnGameEvent);
    }

    public void Stop()
    {
        _eventBus.Unsubscribe<GameEventOccurred>(OnGameEvent);
    }

    private void OnGameEvent(GameEventOccurred evt)
    {
        if (!CombatEffectTypeIds.Contains(evt.EventTypeId))
        {
            return;
        }

        // Events with a zero or negative system id are dropped, so every broadcast DTO carries a
        // positive SystemId.
        if (evt.SystemId.Id <= 0)
        {
            return;
        }

        // Hit comes only from the type id. It is true for 6 and false for the other five ids in
        // the set.
        var dto = new CombatEffectDto
        {
            EventTypeId = evt.EventTypeId,
            X = evt.X,
            Y = evt.Y,
            SystemId = evt.SystemId.Id,
            WeaponType = evt.WeaponType,
            AttackerX = evt.AttackerX,
            AttackerY = evt.AttackerY,
            Hit = evt.EventTypeId == 6,
            RangeKm = evt.RangeKm
        };

        // The catch keeps a network failure inside this handler, so it does not propagate out of
        // the event bus callback.
        try
        {
            _network.BroadcastEvent("Combat.Effect", dto);
        }
        catch (Exception ex)
        {
            _logger.Warn("CombatEffect", "Failed to broadcast combat effect: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
    }
}
