using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Network;

namespace Torlavan.Engine.Input;

/// <summary>
/// Drains the input batches that clients queued on the <see cref="INetworkService"/> and publishes one
/// <see cref="UiCommandEvent"/> per command, in arrival order, on the game-loop thread. It only
/// publishes: <c>CommandDispatcher</c> and the other bus subscribers act on the events.
/// </summary>
/// <remarks>
/// A command is a <see cref="CommandPayload"/> (queued in-process), a JSON object with
/// <c>type</c> and an optional <c>payload</c> (names match case-insensitively), or a bare JSON
/// string naming the command. Anything else is logged and skipped.
/// </remarks>
[RunPhase(SystemRunPhase.InputSystems)]
public sealed class InputSystem : ISystem
{
    private readonly INetworkService _network;
    private readonly IEventBus _eventBus;
    private readonly IGameLogger _logger;

    public InputSystem(INetworkService network, IEventBus eventBus, IGameLogger logger)
    {
        _network = network;
        _eventBus = eventBus;
        _logger = logger;
    }

    public void Update(IWorld world, GameTime time)
    {
        while (_network.TryDequeueInput(out var connectionId, out var playerId, out var batch))
        {
            if (batch?.Commands is null) continue;

            foreach (var command in batch.Commands)
            {
                if (TryReadCommand(command, out var type, out var payload))
                    _eventBus.Publish(new UiCommandEvent(connectionId, playerId, type, payload));
                else
                    _logger.Warn("Input", $"Dropped unreadable command from {connectionId}: {command}");
            }
        }
    }

    private static bool TryReadCommand(object? command, out string type, out object? payload)
    {
        type = string.Empty;
        payload = null;

        switch (command)
        {
            case CommandPayload typed when !string.IsNullOrWhiteSpace(typed.Type):
                type = typed.Type;
                payload = typed.Payload.ValueKind == JsonValueKind.Undefined ? null : typed.Payload;
                return true;

            case JsonElement { ValueKind: JsonValueKind.String } name when !string.IsNullOrWhiteSpace(name.GetString()):
                type = name.GetString()!;
                return true;

            case JsonElement { ValueKind: JsonValueKind.Object } element:
                foreach (var property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name, "type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (property.Value.ValueKind == JsonValueKind.String)
                            type = property.Value.GetString() ?? string.Empty;
                    }
                    else if (string.Equals(property.Name, "payload", StringComparison.OrdinalIgnoreCase)
                             && property.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                    {
                        payload = property.Value.Clone();
                    }
                }
                return !string.IsNullOrWhiteSpace(type);

            default:
                return false;
        }
    }
}
