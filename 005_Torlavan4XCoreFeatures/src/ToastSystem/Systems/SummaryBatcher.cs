/*
 * Groups events by event type, race and SM-only flag, and once a group passes Threshold, a timer
 * sends it as one summary toast through the send callback. TryBatch counts each event and tells
 * the caller whether that group is now being summarised. Flush only runs after Start, every 500
 * ms. A flushed group is removed, so its counting starts over.
 */
using Torlavan.Api;
using Torlavan.Api.Network;

namespace Torlavan4X.Core.Features.ToastSystem.Systems;

public sealed class SummaryBatcher : IDisposable
{
    private readonly IGameLogger _logger;
    private readonly Action<ToastDto, long, bool, int?> _sendToRecipients;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<BatchKey, BatchState> _batches = new();
    private System.Threading.Timer? _flushTimer;
    private bool _disposed;

    public int Threshold { get; set; } = 3;

    public SummaryBatcher(IGameLogger logger, Action<ToastDto, long, bool, int?> sendToRecipients)
    {
        _logger = logger;
        _sendToRecipients = sendToRecipients;
    }

    public void Start()
    {
        _flushTimer = new System.Threading.Timer(Flush, null, 500, 500);
    }

    /// <summary>
    /// With the default Threshold of 3, the first three events of a group return false and the
    /// fourth onward return true. Title, message and severity are overwritten each call, so the
    /// summary shows the latest ones.
    /// </summary>
    public bool TryBatch(int eventTypeId, long raceId, bool isSmOnly, string title, string message, string severity)
    {
        var key = new BatchKey(eventTypeId, raceId, isSmOnly);
        var state = _batches.GetOrAdd(key, _ => new BatchState { FirstSeen = DateTime.UtcNow, RaceId = raceId, IsSmOnly = isSmOnly });
        state.Count++;
        state.LastMessage = message;
        state.LastTitle = title;
        state.Severity = severity;

        return state.Count > Threshold;
    }

    private void Flush(object? _)
    {
        var now = DateTime.UtcNow;
        var threshold = TimeSpan.FromMilliseconds(400);

        foreach (var kvp in _batches)
        {
            var b = kvp.Value;
            // Groups still at or below Threshold are left in place, and their counts keep growing
            // across ticks.
            if (b.Count <= Threshold) continue;

            // The group must be at least 400 ms old. For example, a group first seen 300 ms ago
            // waits for a later tick.
            if ((now - b.FirstSeen) < threshold) continue;

            var toast = new ToastDto
            {
                Id = $"summary_{kvp.Key.EventTypeId}_{kvp.Key.RaceId}_{now.Ticks}",
                Severity = b.Severity,
                Title = b.LastTitle,
                Message = $"{b.Count} events: {b.LastMessage}",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            try
            {
                _sendToRecipients(toast, b.RaceId, b.IsSmOnly, kvp.Key.EventTypeId);
            }
            catch (Exception ex)
            {
                _logger.Warn("SummaryBatcher", $"Failed to send summary toast: {ex.Message}");
            }

            // The group is removed after the send attempt even if the send threw, so a failed
            // summary is dropped rather than retried.
            _batches.TryRemove(kvp.Key, out var _);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _flushTimer?.Dispose();
    }

    private readonly struct BatchKey : IEquatable<BatchKey>
    {
        public readonly int EventTypeId;
        public readonly long RaceId;
        public readonly bool IsSmOnly;

        public BatchKey(int eventTypeId, long raceId, bool isSmOnly)
        {
            EventTypeId = eventTypeId;
            RaceId = raceId;
            IsSmOnly = isSmOnly;
        }

        public bool Equals(BatchKey other) => EventTypeId == other.EventTypeId && RaceId == other.RaceId && IsSmOnly == other.IsSmOnly;
        public override bool Equals(object? obj) => obj is BatchKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(EventTypeId, RaceId, IsSmOnly);
    }

    private sealed class BatchState
    {
        public int Count;
        public long RaceId;
        public bool IsSmOnly;
        public DateTime FirstSeen;
        public string LastMessage = "";
        public string LastTitle = "";
        public string Severity = "info";
    }
}
