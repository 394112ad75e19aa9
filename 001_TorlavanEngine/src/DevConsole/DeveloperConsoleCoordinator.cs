/*
 * Connects the console service to the UI by registering two UI commands with the dispatcher and
 * listening for player connections. While safe mode is on, a connecting player or console.toggle
 * gets a console view built from the session's output buffer, with an input field that sends
 * console.execute. console.execute runs the entered text through the console service whatever the
 * safe-mode flag is, but redraws the view only while safe mode is on.
 */
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using System.Text.Json;

namespace Torlavan.Engine.DevConsole;

public sealed class DeveloperConsoleCoordinator
{
    private readonly INetworkService _network;
    private readonly INavigationService _navigation;
    private readonly IConsoleService _console;
    private readonly SafeModeState _safeMode;

    public DeveloperConsoleCoordinator(INetworkService network, INavigationService navigation, IConsoleService console, ICommandDispatcher commandDispatcher, SafeModeState safeMode)
    {
        _network = network;
        _navigation = navigation;
        _console = console;
        _safeMode = safeMode;

        commandDispatcher.Register("console.toggle", (ctx, payload) =>
        {
            if (!_safeMode.IsSafeMode) return;
            ShowConsole(ctx.ConnectionId);
        });

        commandDispatcher.Register("console.execute", (ctx, payload) =>
        {
            ExecuteAndRefresh(ctx, payload);
        });

        _network.PlayerConnected += OnPlayerConnected;
    }

    private void OnPlayerConnected(string playerId, string connectionId)
    {
        if (!_safeMode.IsSafeMode) return;
        ShowConsole(connectionId);
    }

    private void ExecuteAndRefresh(CommandContext ctx, object? payload)
    {
        // Empty or unreadable input skips execution but still redraws the view.
        var value = ExtractInputValue(payload);
        if (!string.IsNullOrWhiteSpace(value))
        {
            // The result of Execute is not used here; output reaches the user only through the
            // session buffer shown on redraw.
            _console.Execute(ConsoleCommandContext.FromUiCommand(ctx), value!);
        }

        if (_safeMode.IsSafeMode)
        {
            ShowConsole(ctx.ConnectionId);
        }
    }

    /// <summary>
    /// Accepts a JSON object with a string "value" or "Value" property, or a plain string payload;
    /// any other JSON element gives null because it is not a string.
    /// </summary>
    private static string? ExtractInputValue(object? payload)
    {
        if (payload == null) return null;
        if (payload is JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.Object)
            {
                if (el.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String)
                    return v.GetString();
                if (el.TryGetProperty("Value", out var v2) && v2.ValueKind == JsonValueKind.String)
                    return v2.GetString();
            }
        }

        return payload as string;
    }

    private void ShowConsole(string connectionId)
    {
        var root = BuildConsoleLayout(connectionId);
        // The view id matches the id of the root stack.
        _navigation.NavigateTo(connectionId, "safe_console", ViewType.Pie, root, NavMode.Replace);
    }

    private WidgetDefinition BuildConsoleLayout(string connectionId)
    {
        // Output
        var lines = _console.GetBuffer(connectionId);
        // Reads the buffer stored under the connection id and joins it with newlines; an empty
        // buffer gives an empty output label.
        var output = lines.Count == 0 ? "" : string.Join("\n", lines);

        return new StackDefinition
        {
            Id = "safe_console",
            Orientation = "Vertical",
            HorizontalAlignment = "Stretch",
            VerticalAlignment = "Stretch",
            Gap = 8,
            Margin = "12",
            Children = new List<WidgetDefinition>
            {
                new LabelDefinition
                {
                    // The title follows the safe-mode flag at the moment the view is built.
                    Id = "safe_console_title",
                    Text = _safeMode.IsSafeMode ? "Safe Mode Console" : "Developer Console",
                    Style = "Label.Mono"
                },
                new LabelDefinition
                {
                    Id = "safe_console_output",
                    Text = output,
                    Style = "Label.Mono"
                },
                new InputDefinition
                {
                    Id = "safe_console_input",
                    Placeholder = "Enter command (e.g. /help)",
                    Command = "console.execute",
                    CommitOnInput = false,
                    ShowClearButton = true
                },
                new LabelDefinition
                {
                    Id = "safe_console_hint",
                    Text = "Tip: type /help for available commands.",
                    Style = "Label.Mono"
                }
            }
        };
    }
}
