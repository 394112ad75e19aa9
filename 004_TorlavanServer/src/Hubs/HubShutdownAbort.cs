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
    /// Aborts the connection once the application starts stopping. The registration is kept in the
    /// connection's items until <see cref="Release"/>, when the connection ends.
    /// </summary>
    public static void RegisterAbortOnShutdown(HubCallerContext context, IHostApplicationLifetime lifetime)
        => context.Items[nameof(HubShutdownAbort)] = lifetime.ApplicationStopping.Register(static state => ((HubCallerContext)state!).Abort(), context);

    public static void Release(HubCallerContext context)
    {
        if (context.Items.TryGetValue(nameof(HubShutdownAbort), out var registration) && registration is CancellationTokenRegistration r)
            r.Dispose();
    }
}
