/*
 * Keeps the in-memory event log as a list of buckets, each holding the entries recorded while one
 * increment id was current. AddEntry files an entry into the newest bucket or appends a new one,
 * then drops whole buckets from the front while the running count exceeds MaxEvents.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.EventLog.Components;

/// <summary>
/// Game-wide state for the event log.
/// </summary>
public class EventLogState
{
    public List<EventBucket> Buckets { get; } = new();
    public int CurrentIncrementId { get; set; }
    public int MaxEvents { get; set; } = 10_000;
    private int _totalEntryCount;
    public int TotalEntryCount => _totalEntryCount;

    public void AddEntry(EventEntry entry, double gameTime)
    {
        var bucket = GetOrCreateBucket(gameTime);
        bucket.Entries.Add(entry);
        _totalEntryCount++;
        TrimOldest();
    }

    private EventBucket GetOrCreateBucket(double gameTime)
    {
        if (Buckets.Count > 0)
        {
            var last = Buckets[^1];

            // Only the last bucket is reused, so if CurrentIncrementId returns to an earlier
            // value, a second bucket with that id is appended.
            if (last.IncrementId == CurrentIncrementId)
            {
                return last;
            }
        }

        var bucket = new EventBucket
        {
            IncrementId = CurrentIncrementId,
            GameTime = gameTime,
            Entries = new List<EventEntry>()
        };

        Buckets.Add(bucket);
        return bucket;
    }

    /// <summary>
    /// Saves do not hold the log, so a new game or a loaded save starts with it empty.
    /// </summary>
    public void Clear()
    {
        Buckets.Clear();
        _totalEntryCount = 0;
    }

    private void TrimOldest()
    {
        // The newest bucket is never removed, so the count can stay above MaxEvents: with
        // MaxEvents 10 and a single bucket of 12 entries, nothing is trimmed.
        while (_totalEntryCount > MaxEvents && Buckets.Count > 1)
        {
            var oldest = Buckets[0];
            _totalEntryCount -= oldest.Entries.Count;
            Buckets.RemoveAt(0);
        }
    }
}
