/*
 * Every half second of wall-clock time, rebuilds the ships-in-class rows for each session that has
 * the class design window open on that tab with a class selected. It pushes the rows to that
 * session's connection as a UI.Patch. A single timer is shared by all sessions.
 */
using System.Diagnostics;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ClassDesign.UI;

namespace Torlavan4X.Core.Features.ClassDesign;

[ModSystem(SystemGroup.Presentation)]
internal sealed class ClassDesignShipsInClassAutoRefreshSystem : ISystem
{
    private const double RefreshIntervalSeconds = 0.5;
    private const int ShipsInClassTabIndex = 1;

    private readonly IFeatureContext _featureContext;
    private long _lastRefreshTicks;

    public ClassDesignShipsInClassAutoRefreshSystem(IFeatureContext featureContext)
    {
        _featureContext = featureContext;
        // The timer starts at construction, so the first refresh comes at least half a second
        // later.
        _lastRefreshTicks = Stopwatch.GetTimestamp();
    }

    public void Update(IWorld world, GameTime time)
    {
        var states = ClassDesignUiFeature.SessionStates;
        if (states.Count == 0)
            return;

        long now = Stopwatch.GetTimestamp();
        long elapsedTicks = now - _lastRefreshTicks;
        // Converts timer ticks to seconds. With a Frequency of 10,000,000, an elapsed count of
        // 6,000,000 gives 0.6 s, which passes the 0.5 s check.
        double elapsedSeconds = (double)elapsedTicks / Stopwatch.Frequency;

        if (elapsedSeconds < RefreshIntervalSeconds)
            return;

        // The timestamp is updated before the loop, so each interval yields one pass over all
        // sessions.
        _lastRefreshTicks = now;

        foreach (var (connectionId, state) in states)
        {
            if (!state.IsOpen || state.SelectedTab != ShipsInClassTabIndex || state.SelectedClassId == EntityId.Invalid)
                continue;

            var rows = ClassDesignShipsInClassBuilder.Instance.BuildRows(
                _featureContext.World,
                _featureContext.Registry,
                state.SelectedClassId);

            // The patch replaces the grid's Rows items with the newly built rows.
            _featureContext.Network.SendToConnection(connectionId, "UI.Patch", new
            {
                ops = new object[]
                {
                    new
                    {
                        container = "class_design_ships_in_class_grid",
                        itemsPath = "Rows",
                        items = rows
                    }
                }
            });
        }
    }
}
