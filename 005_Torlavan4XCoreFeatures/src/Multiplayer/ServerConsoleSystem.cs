using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Multiplayer
{
    /// <summary>
    /// System for background server console operations.
    /// </summary>
    [ModSystem(SystemGroup.SimulationPreDiscovery)]
    public sealed class ServerConsoleSystem : ISystem
    {
        /// <summary>
        /// Held for later use; Update does nothing each tick.
        /// </summary>
        private readonly INetworkService _networkService;
        private readonly IGameLogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerConsoleSystem"/> class.
        /// </summary>
        public ServerConsoleSystem(INetworkService networkService, IGameLogger logger)
        {
            _networkService = networkService;
            _logger = logger;
        }

        /// <inheritdoc/>
        public void Update(IWorld world, GameTime time)
        {
        }
    }
}
