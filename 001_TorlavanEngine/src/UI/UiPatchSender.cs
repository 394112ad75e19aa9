using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Buffers;
using System.Numerics;
using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations;
using System.Resources;
using System.IO.Compression;
using System.Threading.Channels;
using Torlavan.Engine.UI;

namespace Torlavan.Engine.UI
{
    /// <summary>
    /// Coalesces <see cref="UiSystem"/> patch flushes along the broadcast path so the
    /// network send is not awaited by every UI system tick.
    ///
    /// Contract:
    /// <list type="bullet">
    ///   <item>
    ///     <c>Send(IReadOnlyList&lt;UiSystem.UiPatch&gt;)</c> is synchronous and
    ///     returns immediately. It does not block the caller for the duration of
    ///     the broadcast.
    ///   </item>
    ///   <item>
    ///     When a send is already in flight, subsequent patches are coalesced
    ///     into a pending batch — the patches are merged with the previously
    ///     pending batch, with later values winning per (TargetId, Property).
    ///     A single follow-up send is dispatched once the in-flight
    ///     send completes, so back-to-back <c>Send</c> calls don't stampede
    ///     the network.
    ///   </item>
    ///   <item>
    ///     Exceptions thrown by the inner send are captured and
    ///     swallowed by the sender — they must not crash the game loop or
    ///     deadlock the next <c>Send</c> call.
    ///   </item>
    /// </list>
    /// </summary>
    public sealed class UiPatchSender
    {
        /// <summary>
        /// Inner network send. Any exception or faulted task it produces is swallowed by the drain
        /// loop, so it only needs to complete for the loop to move on.
        /// </summary>
        private readonly Func<UiSystem.UiPatchPayload, Task> _sendAsync;
        /// <summary>
        /// True from the moment a dispatch starts until the drain loop finds nothing pending. It is
        /// only read or written under _gate, and while it is true every Send call merges into
        /// _pending.
        /// </summary>
        private bool _sendInFlight;
        private readonly object _gate = new();

        // Pending patches, keyed (TargetId, Property) to coalesce per-property
        // updates. Later values win.
        private readonly Dictionary<string, UiSystem.UiPatch> _pending = new();
        /// <summary>
        /// Keys in first-seen order, because Dictionary enumeration order is not part of its
        /// contract. It holds exactly the keys of _pending, and both are cleared together.
        /// </summary>
        private readonly List<string> _pendingOrder = new();

        public UiPatchSender(Func<UiSystem.UiPatchPayload, Task> sendAsync)
        {
            _sendAsync = sendAsync ?? throw new ArgumentNullException(nameof(sendAsync));
        }

        /// <summary>
        /// Queues a batch of UI patches for dispatch. Returns immediately.
        /// If no send is currently in flight, the batch is dispatched right away
        /// without awaiting it. If a send is already in flight, the patches are
        /// merged into the pending batch and will be flushed once the in-flight
        /// send completes.
        /// </summary>
        public void Send(IReadOnlyList<UiSystem.UiPatch> patches)
        {
            // An empty batch never starts a send. If it did, _sendInFlight would be set and a
            // request would go out carrying no patches.
            if (patches.Count == 0) return;

            lock (_gate)
            {
                if (!_sendInFlight)
                {
                    _sendInFlight = true;
                    // The list is copied because callers reuse their buffer. UiSystem clears
                    // _patchBuffer on the next flush while this send may still be running.
                    var payload = new UiSystem.UiPatchPayload { Patches = new List<UiSystem.UiPatch>(patches) };
                    // Fire-and-forget dispatch; the drain loop flushes anything queued meanwhile.
                    _ = SendAndDrainAsync(payload);
                }
                else
                {
                    // Coalesce into the pending batch (later value wins per
                    // (TargetId,Property)). Order is preserved so the client
                    // applies patches in the same order they were generated.
                    foreach (var p in patches)
                    {
                        // The key joins TargetId and Property with '|'. For example, id
                        // "hud_overlay" and property "FormattedDate" give
                        // "hud_overlay|FormattedDate".
                        var key = CoalesceKey(p);
                        // A key that was already seen keeps its original slot in _pendingOrder,
                        // and only its value is replaced. For example, sending A.Text=1, then
                        // B.Text=2, then A.Text=3 drains as [A.Text=3, B.Text=2].
                        if (!_pending.ContainsKey(key))
                        {
                            _pendingOrder.Add(key);
                        }
                        _pending[key] = p;
                    }
                }
            }
        }

        /// <summary>
        /// This method runs on whatever context _sendAsync resumes on, not on the game loop. Each
        /// loop round sends one payload, then either takes the whole pending batch or ends the
        /// in-flight state. Only one instance runs at a time because Send starts it only while
        /// _sendInFlight is false.
        /// </summary>
        private async Task SendAndDrainAsync(UiSystem.UiPatchPayload initial)
        {
            var current = initial;
            while (true)
            {
                try
                {
                    // If _sendAsync throws synchronously, this catch still handles it, because the
                    // call sits inside the try.
                    await _sendAsync(current);
                }
                catch
                {
                    // Failures are swallowed so a broken connection
                    // cannot stall the game loop.
                }

                // The check for pending work and the reset of _sendInFlight happen inside one
                // lock. Without that, a Send arriving between them could queue patches that no
                // loop would ever drain.
                lock (_gate)
                {
                    if (_pending.Count == 0)
                    {
                        _sendInFlight = false;
                        return;
                    }

                    // Moving the batch out and clearing both collections hands ownership of the
                    // patches to this loop. Sends that arrive later start a fresh pending batch.
                    var nextPatches = new List<UiSystem.UiPatch>(_pending.Count);
                    // Preserve first-seen ordering.
                    foreach (var key in _pendingOrder)
                    {
                        nextPatches.Add(_pending[key]);
                    }
                    _pending.Clear();
                    _pendingOrder.Clear();
                    current = new UiSystem.UiPatchPayload { Patches = nextPatches };
                }
            }
        }

        private static string CoalesceKey(UiSystem.UiPatch patch)
            => $"{patch.TargetId}|{patch.Property}";
    }
}
