using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.Events;

namespace Torlavan.Engine.UI;

/// <summary>
/// Update is a no-op; the dispatcher works from bus events, not per frame.
/// </summary>
[RunPhase(SystemRunPhase.Default)]
public class CommandDispatcher : ICommandDispatcher, ISystem
{
    private readonly IEventBus _eventBus;
    private readonly IGameLogger _logger;
    private readonly IServiceProvider _services;
    private readonly Dictionary<string, Action<CommandContext, object?>> _handlers 
        = new();

    public CommandDispatcher(IEventBus eventBus, IGameLogger logger, IServiceProvider services)
    {
        _eventBus = eventBus;
        _logger = logger;
        _services = services;
        // Subscribes in the constructor and never unsubscribes, so the bus holds this instance for
        // its own lifetime.
        _eventBus.Subscribe<UiCommandEvent>(OnUiCommand);
    }

    public void Register(string commandId, Action<CommandContext, object?> handler)
    {
        // Last registration wins; the warning is the only sign that an earlier handler was
        // dropped.
        if (_handlers.ContainsKey(commandId))
        {
            _logger.Log("CommandDispatcher", LogLevel.Warning, $"Overwriting handler for command: {commandId}");
        }
        _handlers[commandId] = handler;
    }

    public void Unregister(string commandId)
    {
        // Removing an unknown id is a silent no-op.
        _handlers.Remove(commandId);
    }

    /// <summary>
    /// Performs the dispatcher's per-frame update logic for the ECS world.
    /// </summary>
    /// <remarks>
    /// This implementation is a no-op: it does not modify the supplied <paramref name="world"/> or <paramref name="time"/>.
    /// </remarks>
    public void Update(IWorld world, GameTime time) { }

    /// <summary>
    /// Dispatches an incoming UI command event to its registered handler and constructs the command context.
    /// </summary>
    /// <remarks>
    /// If no handler exists for the event's Command, the event is ignored and a warning is logged.
    /// Exceptions thrown by the handler are caught and logged.
    /// </remarks>
    private void OnUiCommand(UiCommandEvent evt)
    {
        // Command ids match exactly, including case, because the dictionary uses the default
        // comparer.
        if (_handlers.TryGetValue(evt.Command, out var handler))
        {
            try 
            {
                // A fresh context per event carries the sender's connection and player ids to the
                // handler.
                var context = new CommandContext(evt.ConnectionId, evt.PlayerId, _services, _logger);
                handler(context, evt.Payload);
            }
            catch (Exception ex)
            {
                // Handler exceptions are contained here so one failing command cannot break the
                // event bus delivery.
                _logger.LogException("CommandDispatcher", ex);
            }
        }
        else
        {
            _logger.Log("CommandDispatcher", LogLevel.Warning, $"No handler for command: {evt.Command}");
        }
    }
}
