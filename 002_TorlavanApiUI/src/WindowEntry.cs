using Torlavan.Api.UI.Serialization;

namespace Torlavan.Api.UI;

/// <summary>
/// A floating window as the shell tracks it; the registry replaces the entry (with) whenever its
/// state, Z order or focus changes.
/// </summary>
public sealed record WindowEntry(
    string Id,
    string Title,
    Icon? Icon,
    WindowState State,
    int ZIndex,
    bool IsActive);
