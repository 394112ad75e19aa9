using System.Numerics;

namespace Torlavan.Api.Input;

/// <summary>
/// The input actions a client offers and their default bindings, merged with a player's overrides.
/// </summary>
public interface IInputDefinitionsService
{
    InputDefinitionsPayload GetDefinitions(string? playerId);
}

/// <summary>
/// The input actions and their categories, as sent to a client ("Input.Definitions").
/// </summary>
public class InputDefinitionsPayload
{
    public List<InputCategoryDefinition> Categories { get; set; } = new();

    public List<InputActionDefinition> Actions { get; set; } = new();
}

/// <summary>
/// A group of input actions in the key binding settings.
/// </summary>
public class InputCategoryDefinition
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}

/// <summary>
/// One input action and its binding.
/// </summary>
public class InputActionDefinition
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>The id of its <see cref="InputCategoryDefinition"/>.</summary>
    public string? Category { get; set; }

    public int SortOrder { get; set; }

    public InputActionBinding Binding { get; set; } = new();
}

/// <summary>
/// A key and/or mouse button with modifier keys (e.g. "Ctrl").
/// </summary>
public class InputActionBinding
{
    public string? Key { get; set; }

    public string? Mouse { get; set; }

    public List<string>? Modifiers { get; set; }
}

/// <summary>
/// Reads the local keyboard and mouse.
/// </summary>
public interface IInputProvider
{
    bool IsKeyDown(KeyCode key);

    bool IsMouseButtonDown(MouseButton button);

    Vector2 GetMousePosition();

    /// <summary>The input events since the last poll.</summary>
    IEnumerable<RawInputEvent> PollEvents();
}

/// <summary>
/// A keyboard key.
/// </summary>
public enum KeyCode
{
    None = 0,
}

/// <summary>
/// A mouse button.
/// </summary>
public enum MouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

/// <summary>
/// One keyboard or mouse event.
/// </summary>
public readonly record struct RawInputEvent(KeyCode Key, MouseButton Button, bool Pressed);
