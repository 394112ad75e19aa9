using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI;

/// <summary>
/// The floating windows open on the server, keyed by window id. Writes are allowed while
/// <see cref="Windows"/> is being enumerated.
/// </summary>
public sealed class WindowRegistry
{
    private readonly ConcurrentDictionary<string, WindowEntry> _windows = new();

    public IReadOnlyDictionary<string, WindowEntry> Windows => _windows;

    /// <summary>Adds the window, or replaces the entry with the same id.</summary>
    public void Register(WindowEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _windows[entry.Id] = entry;
    }

    /// <summary>Removes the window; false when no window has the id.</summary>
    public bool Unregister(string id) => _windows.TryRemove(id, out _);

    public bool TryGet(string id, [MaybeNullWhen(false)] out WindowEntry entry) => _windows.TryGetValue(id, out entry);
}
