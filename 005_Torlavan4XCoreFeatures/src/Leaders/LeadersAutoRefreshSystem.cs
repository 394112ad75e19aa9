using System.Diagnostics;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Redraws the leaders window's tree and details at most every second of real time while a
/// connection has it open, so ages, posts, bonuses and deaths stay current.
/// </summary>
[ModSystem(SystemGroup.UI)]
public sealed class LeadersAutoRefreshSystem : ISystem
{
    private const double RefreshIntervalSeconds = 1.0;

    private readonly IFeatureContext _featureContext;
    private long _lastRefreshTicks;

    public LeadersAutoRefreshSystem(IFeatureContext featureContext)
    {
        _featureContext = featureContext;
        _lastRefreshTicks = Stopwatch.GetTimestamp();
    }

    public void Update(IWorld world, GameTime time)
    {
        var ui = LeadersUiFeature.Ui;
        if (ui is null)
        {
            return;
        }

        var openConnections = LeadersUiFeature.OpenByConnection
            .Where(entry => entry.Value)
            .Select(entry => entry.Key)
            .ToList();
        if (openConnections.Count == 0)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        if ((double)(now - _lastRefreshTicks) / Stopwatch.Frequency < RefreshIntervalSeconds)
        {
            return;
        }

        _lastRefreshTicks = now;
        foreach (var connectionId in openConnections)
        {
            ui.ReloadLeaders(_featureContext, connectionId, NavMode.Replace,
                LeadersUiFeature.ReloadFlags.Tree | LeadersUiFeature.ReloadFlags.Details);
        }
    }
}
