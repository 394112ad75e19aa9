using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace Torlavan.Server.Hubs;

/// <summary>
/// Closes hub connections when the host begins to stop, so open clients do not hold the
/// shutdown up.
/// </summary>
internal static class HubShutdownAbort
{
    /// <summary>
    /// Aborts the connection once the application starts stopping. Dispose the registration when
    /// the connection ends.
    /// </summary>
    public static CancellationTokenRegistration RegisterAbortOnShutdown(HubCallerContext context, IHostApplicationLifetime lifetime)
        => lifetime.ApplicationStopping.Register(static state => ((HubCallerContext)state!).Abort(), context);
}
