/*
 * Subscribes to the network service's connect and disconnect events in the constructor, and Update
 * does nothing. A connect is logged and, unless configuration turns auto-navigation off, pushes
 * the connection to a core view named in configuration.
 */
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Systems;

/// <summary>Core listener for player login/logout.</summary>
[ModSystem(SystemGroup.PreSimulation)]
public class PlayerJoinSystem : ISystem
{
    private readonly INetworkService _networkService;
    private readonly IGameLogger _logger;
    private readonly INavigationService _navService;
    private readonly IConfiguration _config;

    public PlayerJoinSystem(INetworkService networkService, IGameLogger logger, INavigationService navService, IConfiguration config)
    {
        _networkService = networkService;
        _logger = logger;
        _navService = navService;
        _config = config;
        // Handlers stay attached for the system's lifetime, and nothing here detaches them.
        _networkService.PlayerConnected += OnPlayerConnected;
        _networkService.PlayerDisconnected += OnPlayerDisconnected;
    }

    public void Update(IWorld world, GameTime time) { }
    private void OnPlayerConnected(string playerId, string connectionId)
    {
        _logger.Debug("Core", $"Player {playerId} connected");
        // A connect is logged at debug level here and again at info level in HandleJoin.
        HandleJoin(playerId, connectionId);
    }

    private void OnPlayerDisconnected(string playerId, string connectionId)
    {
        _logger.Info("Core", $"Player {playerId} disconnected");
    }

    private void HandleJoin(string playerId, string connId)
    {
        // A null result defaults to true, so only an explicit false disables navigation.
        var autoNav = _config.Get<bool?>("Core", "AutoNavigateOnConnect") ?? true;
        if (!autoNav)
        {
            _logger.Info("Core", $"Player {playerId} connected");
            return;
        }
        var viewId = _config.Get<string>("Core", "DefaultViewId");
        // Null, empty or whitespace view ids fall back to system_view.
        if (string.IsNullOrWhiteSpace(viewId))
        {
            viewId = "system_view";
        }
        _logger.Info("Core", $"Player {playerId} connected — navigating to {viewId}");
        // Navigation targets the connection id, not the player id.
        _navService.NavigateTo(connId, viewId, ViewType.Core, null, NavMode.Push);
    }
}
