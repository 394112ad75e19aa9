using Torlavan.Api;
using Torlavan4X.Core.Features.Driver;

namespace Torlavan4X.Core.Features.Lobby
{
    /// <summary>
    /// Feature for multiplayer lobby management and connection lifecycle.
    /// </summary>
    [Feature("torlavan4x.core.lobby")]
    [FeatureDependency(typeof(CoreDriverFeature))]
    public sealed class LobbyFeature : IFeature
    {
        public void OnEnable(IFeatureContext context)
        {
            // Pull the host's service provider out of the IFeatureServiceContext
            // so the system can resolve optional services during connect.
            var services = (context as IFeatureServiceContext)?.Services;

            // The constructor subscribes to network events and nothing shown ever unsubscribes.
            // OnDisable leaves those handlers attached.
            var connectionSystem = new ConnectionLifecycleSystem(
                context.Network,
                context.Logger,
                context.Config,
                context.World,
                services);
            context.RegisterSystem(connectionSystem);
            context.RegisterSystem(new LobbyManagerSystem(
                context.Network,
                context.Logger,
                context.Navigation,
                context.Config,
                context.World));
        }

        public void OnDisable()
        {
        }
    }
}
