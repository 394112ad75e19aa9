/*
 * Each simulation update asks the session registry which colony-management connections are due for
 * auto refresh, passing the current Stopwatch timestamp and a half-second interval in Stopwatch
 * ticks, then refreshes each one through the session coordinator. When TORLAVAN_PERF_UI is "1",
 * each refresh is timed and logged. The constructor also gives the feature logger to
 * ShipyardUiController.PerfLogger.
 */
using System.Diagnostics;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shipyard;

namespace Torlavan4X.Core;

[ModSystem(SystemGroup.Simulation)]
internal sealed class ColonyManagerAutoRefreshSystem : ISystem
{
    private const double RefreshIntervalSeconds = 0.5;

    /// <summary>
    /// Read once for the type, and only the exact value "1" turns timing on.
    /// </summary>
    private static readonly bool _perfUiEnabled =
        System.Environment.GetEnvironmentVariable("TORLAVAN_PERF_UI") == "1";

    private readonly IFeatureContext _featureContext;
    /// <summary>
    /// The interval converted to Stopwatch ticks, e.g. a frequency of 10,000,000 gives 5,000,000
    /// ticks.
    /// </summary>
    private readonly long _refreshIntervalTicks;

    public ColonyManagerAutoRefreshSystem(IFeatureContext featureContext)
    {
        _featureContext = featureContext;
        _refreshIntervalTicks = (long)(RefreshIntervalSeconds * Stopwatch.Frequency);
        ShipyardUiController.PerfLogger = featureContext.Logger;
    }

    public void Update(IWorld world, GameTime time)
    {
        var dueConnectionIds = ColonyManagementSessionRegistry.GetConnectionsReadyForAutoRefresh(
            Stopwatch.GetTimestamp(),
            _refreshIntervalTicks);
        if (dueConnectionIds.Count == 0)
            return;

        foreach (var connectionId in dueConnectionIds)
        {
            if (_perfUiEnabled)
            {
                var start = Stopwatch.GetTimestamp();
                ColonyManagementSessionCoordinator.Refresh(_featureContext, connectionId);
                // Tick difference to milliseconds, e.g. 25,000 ticks at 10,000,000 per second
                // gives 2.5 ms.
                double elapsedMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                _featureContext.Logger?.Info("Core.Perf", $"[ColonyMgmt.Refresh] conn={connectionId} {elapsedMs:F1}ms");
            }
            else
            {
                ColonyManagementSessionCoordinator.Refresh(_featureContext, connectionId);
            }
        }
    }
}
