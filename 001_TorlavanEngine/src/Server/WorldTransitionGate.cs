using System;
using System.Diagnostics;
using System.Threading;
using Torlavan.Api;
using Torlavan.Api.Server;

namespace Torlavan.Engine.Server;

/// <summary>
/// Marks the spans in which the world is cleared, loaded or generated. Spans from different
/// threads run one after another; a thread may nest spans. Each span is logged with its reason,
/// the connection that asked for it and how long it took.
/// </summary>
public sealed class WorldTransitionGate : IWorldTransitionGate
{
    private readonly object _gate = new();
    private readonly IGameLogger _logger;

    public WorldTransitionGate(IGameLogger logger)
    {
        _logger = logger;
    }

    /// <summary>Waits until no other thread is inside a span, then opens one; disposing the result closes it.</summary>
    public IDisposable Begin(string reason, string? connectionId = null)
    {
        Monitor.Enter(_gate);
        _logger.Info("WorldTransition", $"Begin '{reason}'" + (connectionId is null ? "" : $" for {connectionId}"));
        return new Scope(this, reason, Stopwatch.StartNew());
    }

    private void End(string reason, Stopwatch watch)
    {
        _logger.Info("WorldTransition", $"End '{reason}' after {watch.ElapsedMilliseconds} ms");
        Monitor.Exit(_gate);
    }

    private sealed class Scope : IDisposable
    {
        private WorldTransitionGate? _owner;
        private readonly string _reason;
        private readonly Stopwatch _watch;

        public Scope(WorldTransitionGate owner, string reason, Stopwatch watch)
        {
            _owner = owner;
            _reason = reason;
            _watch = watch;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the gate is released once.
            Interlocked.Exchange(ref _owner, null)?.End(_reason, _watch);
        }
    }
}
