/*
 * Publish-subscribe bus that keeps one combined multicast delegate per event struct type.
 * Subscribe and Unsubscribe rebuild that delegate under a lock. Publish only fetches it under the
 * lock and then invokes it outside, so handlers may subscribe or unsubscribe while running. A
 * handler that throws is logged through the injected logger and the exception is not rethrown.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan.Engine.Events
{
    public class EventBus : IEventBus
    {
        private readonly IGameLogger _logger;
        /// <summary>
        /// Each value is an Action&lt;T&gt; for the key type T, built with Delegate.Combine, so a
        /// handler added twice runs twice per publish.
        /// </summary>
        private readonly Dictionary<Type, Delegate> _subscriptions = new();
        private readonly object _lock = new object();

        public EventBus(IGameLogger logger)
        {
            _logger = logger;
        }

        public void Publish<T>(T eventData) where T : struct
        {
            Delegate? handler = null;
            lock (_lock)
            {
                _subscriptions.TryGetValue(typeof(T), out handler);
            }

            // Delegates are immutable, so the fetched value is a snapshot that later Subscribe or
            // Unsubscribe calls cannot change during this publish.
            if (handler != null)
            {
                try
                {
                    ((Action<T>)handler)(eventData);
                }
                catch (Exception ex)
                {
                    // An exception stops the rest of the multicast chain, so handlers after the
                    // failing one miss this event.
                    _logger.LogException("EventBus", ex);
                }
            }
        }

        public void Subscribe<T>(Action<T> handler) where T : struct
        {
            lock (_lock)
            {
                var type = typeof(T);
                if (_subscriptions.TryGetValue(type, out var existingHandler))
                {
                    _subscriptions[type] = Delegate.Combine(existingHandler, handler);
                }
                else
                {
                    _subscriptions[type] = handler;
                }
            }
        }

        public void Unsubscribe<T>(Action<T> handler) where T : struct
        {
            lock (_lock)
            {
                var type = typeof(T);
                if (_subscriptions.TryGetValue(type, out var existingHandler))
                {
                    // Delegate.Remove drops the last matching occurrence and returns null once
                    // nothing remains, and the key is then deleted.
                    var newHandler = Delegate.Remove(existingHandler, handler);
                    if (newHandler == null)
                    {
                        _subscriptions.Remove(type);
                    }
                    else
                    {
                        _subscriptions[type] = newHandler;
                    }
                }
            }
        }
    }
}
