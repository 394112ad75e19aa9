namespace Torlavan.Api.Data;

/// <summary>
/// Represents a resource type in the game (e.g. Money, Livestock, Crops, Food, etc.) as defined by data files.
/// This is the actual resource ID, name, and properties that the player interacts with in the game.
/// These are separate from the physical/strategic/financial components that represent the amount of a resource in an entity.
/// </summary>
public class GameResource : IRegistryItem
{
    public string Id { get; set; } = String.Empty;
    public string Name { get; set; } = String.Empty;
    public string Icon { get; set; } = String.Empty;
    public string[] Aliases { get; set; } = [];
    public string Color { get; set; } = String.Empty;
    /// <summary>
    /// Settable properties let the JSON loader and the registry's Id rewrite assign values.
    /// </summary>
    public bool IsStrategic { get; set; }
}
