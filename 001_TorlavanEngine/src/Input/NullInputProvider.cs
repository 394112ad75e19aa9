/*
 * Answers every input query with a constant: no key or button is down, the pointer is at
 * Vector2.Zero, and polling yields no events.
 */
using Torlavan.Api.Input;
using System.Numerics;
using System.Collections.Generic;

namespace Torlavan.Engine.Input
{
    /// <summary>
    /// A no-op input provider.
    /// </summary>
    public sealed class NullInputProvider : IInputProvider
    {
        public bool IsKeyDown(KeyCode key) => false;

        public bool IsMouseButtonDown(MouseButton button) => false;

        public Vector2 GetMousePosition() => Vector2.Zero;

        /// <summary>
        /// An iterator containing only yield break, so each call returns an empty sequence without
        /// building a collection.
        /// </summary>
        public IEnumerable<RawInputEvent> PollEvents()
        {
            yield break;
        }
    }
}
