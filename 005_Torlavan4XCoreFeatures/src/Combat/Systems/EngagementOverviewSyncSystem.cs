/*
 * Refreshes the open engagement overview panels through the controller on every run. World and
 * time go unused, and RunOrder 20 sets its place among the systems.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Combat.UI;

namespace Torlavan4X.Core.Features.Combat.Systems;

[RunOrder(20)]
internal sealed class EngagementOverviewSyncSystem : ISystem
{
    private readonly IFeatureContext _context;
    private readonly EngagementOverviewController _controller;

    public EngagementOverviewSyncSystem(IFeatureContext context, EngagementOverviewController controller)
    {
        _context = context;
        _controller = controller;
    }

    public void Update(IWorld world, GameTime time)
    {
        _controller.RefreshOpenPanels(_context);
    }
}
