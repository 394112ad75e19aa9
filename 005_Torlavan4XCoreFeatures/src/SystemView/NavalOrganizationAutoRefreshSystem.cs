using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Periodically refreshes the Naval Organization window so it stays 
/// consistent with live game state (ships lost, destroyed, repaired, etc.).
/// Refreshes at most every 0.5 seconds while at least one connection has the view open.
/// </summary>
[ModSystem(Torlavan.Api.Modding.SystemGroup.UI)]
internal sealed class NavalOrganizationAutoRefreshSystem : ISystem
{
    private const double RefreshIntervalSeconds = 0.5;

    private readonly IFeatureContext _featureContext;
    private long _lastRefreshTicks;

    public NavalOrganizationAutoRefreshSystem(IFeatureContext featureContext)
    {
        _featureContext = featureContext;
        // Starting the clock at construction holds off the first refresh until half a second has
        // passed.
        _lastRefreshTicks = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    public void Update(IWorld world, GameTime time)
    {
        var openConnections = NavalOrganizationController.GetOpenConnectionIds();
        // With no open viewers, the method returns before the timer is read or reset.
        if (openConnections.Count == 0)
        {
            return;
        }

        var currentTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        var elapsed = (double)(currentTicks - _lastRefreshTicks) / System.Diagnostics.Stopwatch.Frequency;
        if (elapsed < RefreshIntervalSeconds)
        {
            return;
        }

        // The timestamp is set once per cycle before refreshing, so all open connections refresh
        // together and the next refresh comes at least 0.5 s later, however long this pass takes.
        _lastRefreshTicks = currentTicks;

        foreach (var connectionId in openConnections)
        {
            NavalOrganizationController.RefreshActiveView(_featureContext, connectionId);
        }
    }
}
