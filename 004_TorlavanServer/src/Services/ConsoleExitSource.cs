using System.Threading;

namespace Torlavan.Server.Services;

/// <summary>
/// Allows <see cref="ConsoleStdinService"/> (stdin closed, or EOF on Unix from terminal Ctrl+C) to request a graceful
/// host shutdown so <see cref="HotReloadService"/> can unload the module.
/// </summary>
public sealed class ConsoleExitSource
{
    private readonly CancellationTokenSource _cts = new();

    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// Calls after the first have no further effect, and a disposed source is ignored.
    /// </summary>
    public void Cancel()
    {
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
