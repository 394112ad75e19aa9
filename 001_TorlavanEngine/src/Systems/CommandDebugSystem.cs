/*
 * Logs every UI command published on the event bus and acts on two command names. "core.new_game"
 * only logs a banner, while "debug.test_ui" navigates the sending connection to the
 * "test_ui_framework" screen. The subscription is made in the constructor, so handling starts as
 * soon as the system is created, and Update does nothing.
 */
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.UI;

namespace Torlavan.Engine.Systems
{
    /// <summary>
    /// Handles generic UI commands from any server-driven UI via the engine EventBus.
    /// </summary>
    [RunPhase(SystemRunPhase.EventProcessing)]
    public class CommandDebugSystem : ISystem
    {
        private readonly IEventBus _eventBus;
        private readonly IGameLogger _logger;
        private readonly INavigationService _navigation;

        public CommandDebugSystem(IEventBus eventBus, IGameLogger logger, INavigationService navigation)
        {
            _eventBus = eventBus;
            _logger = logger;
            _navigation = navigation;
            _eventBus.Subscribe<UiCommandEvent>(OnUiCommand);
        }

        public void Update(IWorld world, GameTime time)
        {
            // Event-driven system
        }

        private void OnUiCommand(UiCommandEvent evt)
        {
            _logger.Info("CommandDebug", $"Player {evt.PlayerId} (Conn: {evt.ConnectionId}) executed: {evt.Command}");
            
            // Commands are matched by exact, case-sensitive string comparison, and any other
            // command is only logged.
            if (evt.Command == "core.new_game") 
            {
                _logger.Info("CommandDebug", "!!! STARTING NEW GAME !!!");
            }
            else if (evt.Command == "debug.test_ui")
            {
                _logger.Info("CommandDebug", "Navigating to Test UI...");
                _navigation.NavigateTo(evt.ConnectionId, "test_ui_framework", ViewType.Screen);
            }
        }
    }
}
