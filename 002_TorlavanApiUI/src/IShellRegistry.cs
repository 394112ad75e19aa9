using System.Diagnostics.CodeAnalysis;

namespace Torlavan.Api.UI;

/// <summary>
/// The shell entries registered by features, read by surface or by id.
/// </summary>
public interface IShellRegistry
{
    IReadOnlyList<ShellEntry> GetEntries(ShellSurface surface);

    bool TryGetEntry(string id, [NotNullWhen(true)] out ShellEntry? entry);
}
