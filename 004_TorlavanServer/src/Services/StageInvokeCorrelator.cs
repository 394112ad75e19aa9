/*
 * Pairs results raised by StagecraftRuntime.ResultEmitted with callers waiting on the same request
 * id. Call Start once to subscribe, then call Register before triggering the work, then
 * AwaitResultAsync. A result emitted for an id that is not pending is dropped, so registering late
 * loses it. The handler completes a TaskCompletionSource kept in a concurrent map.
 * AwaitResultAsync removes the entry when the result arrives, when the wait times out or when the
 * wait fails. An id that is registered but never awaited stays in the map.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Torlavan.Api.World;
namespace Torlavan.Server.Services;
public sealed class StageInvokeCorrelator : IDisposable
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Pending waits, keyed by request id. Registering an id again replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _pending = new();
    private readonly ILogger<StageInvokeCorrelator> _logger;
    /// <summary>
    /// Guards against adding the handler twice. Start and Dispose both toggle this flag.
    /// </summary>
    private bool _subscribed;

    public StageInvokeCorrelator(ILogger<StageInvokeCorrelator> logger) => _logger = logger;

    public void Start()
    {
        if (_subscribed) return;
        StagecraftRuntime.ResultEmitted += OnResultEmitted;
        _subscribed = true;
    }

    public string Register(string requestId)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises ResultEmitted.
        var tcs = new TaskCompletionSource<StageResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = new Entry(tcs, DateTime.UtcNow);
        return requestId;
    }

    public async Task<StageResultPayload?> AwaitResultAsync(string requestId, TimeSpan? timeout = null)
    {
        // An id that was never registered, or was already awaited or timed out, yields null at
        // once.
        if (!_pending.TryGetValue(requestId, out var entry))
            return null;

        // With no timeout given, DefaultTimeout applies, so the caller gets null after 10 seconds.
        using var cts = new CancellationTokenSource(timeout ?? DefaultTimeout);
        try
        {
            var ct = cts.Token;
            using var reg = ct.Register(() =>
            {
                // Cancelling the source makes the await below throw OperationCanceledException. If
                // the result was already set, TrySetCanceled does nothing.
                entry.Tcs.TrySetCanceled();
            });
            var result = await entry.Tcs.Task.ConfigureAwait(false);
            _pending.TryRemove(requestId, out _);
            return result;
        }
        catch (OperationCanceledException)
        {
            // On timeout the entry is removed here. On success it is removed after the await above.
            _pending.TryRemove(requestId, out _);
            return null;
        }
        catch (Exception ex)
        {
            _pending.TryRemove(requestId, out _);
            _logger.LogWarning(ex, "Stage correlator await failed for request {RequestId}", requestId);
            return null;
        }
    }

    private void OnResultEmitted(string requestId, StageResultPayload payload)
    {
        // Ids with no pending entry are ignored. TrySetResult also does nothing on an entry that
        // already completed or timed out.
        if (_pending.TryGetValue(requestId, out var entry))
            entry.Tcs.TrySetResult(payload);
    }

    public int PendingCount => _pending.Count;

    public void Dispose()
    {
        if (_subscribed)
        {
            // The event is static, so it keeps this instance reachable until the handler is
            // removed here.
            StagecraftRuntime.ResultEmitted -= OnResultEmitted;
            _subscribed = false;
        }
    }

    private readonly struct Entry
    {
        public readonly TaskCompletionSource<StageResultPayload> Tcs;
        public readonly DateTime RegisteredAt;
        public Entry(TaskCompletionSource<StageResultPayload> tcs, DateTime registeredAt)
        {
            Tcs = tcs;
            RegisteredAt = registeredAt;
        }
    }
}
