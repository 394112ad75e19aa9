/*
 * On enable, looks up the replication manager through the optional service context and registers
 * two fog-of-war rules that share one viewer resolver. One rule covers galaxy systems and jump
 * points, the other fleets and colonies. Without the manager it only logs a warning and registers
 * nothing. Disabling does nothing.
 */
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan.Api.Network;

namespace Torlavan4X.Core.Features.GalaxyVisibility;

/// <summary>
/// Per-player galaxy-map fog-of-war (discovered stars via charted jump points).
/// </summary>
[Feature("torlavan4x.core.galaxy_visibility")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class GalaxyVisibilityFeature : IFeature
{
    public void OnEnable(IFeatureContext context)
    {
        IReplicationManager? replication = (context as IFeatureServiceContext)?.Services?
            .GetService(typeof(IReplicationManager)) as IReplicationManager;

        if (replication is null)
        {
            context.Logger.Warn("GalaxyVisibility",
                "IReplicationManager unavailable — galaxy fog-of-war rule NOT registered; star systems will leak to all clients.");
            return;
        }

        INetworkService network = context.Network;
        DefaultFogOfWarViewerResolver resolver = new DefaultFogOfWarViewerResolver(context.World, network);
        replication.RegisterRule(new GalaxyFogOfWarRule(context.World, resolver));
        replication.RegisterRule(new SystemSensorFogOfWarRule(context.World, resolver));
    }

    public void OnDisable() { }
}
