namespace Torlavan.Api.UI.CommandPalette;

/// <summary>
/// One searchable thing in the palette index (a system, fleet, colony, ...); ParentName and
/// ParentType name what it belongs to.
/// </summary>
public class CommandPaletteIndexEntry
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? IconKey { get; set; }
    public string? ParentName { get; set; }
    public string? ParentType { get; set; }
}

/// <summary>
/// A change to the palette index, broadcast to every player.
/// </summary>
public class CommandPaletteIndexPatch
{
}

/// <summary>
/// A command the palette can build: its trigger, the commands that queue it or replace the current
/// orders, and the parameters the player fills in.
/// </summary>
public class CommandPaletteSchemaPayload
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? TriggerType { get; set; }
    public string? QueueCommand { get; set; }
    public string? ReplaceCommand { get; set; }
    public List<SchemaParameterPayload> Parameters { get; set; } = new();
}

/// <summary>
/// A parameter of a palette command. Source names where its options come from, FilterType narrows
/// them and Condition states when the parameter applies.
/// </summary>
public class SchemaParameterPayload
{
    public string? Key { get; set; }
    public string? Label { get; set; }
    public string? Source { get; set; }
    public string? FilterType { get; set; }
    public string? Condition { get; set; }
    public bool Required { get; set; }
}

/// <summary>
/// The options offered for one parameter.
/// </summary>
public class CommandPaletteOptionsPayload
{
    public string? ParameterKey { get; set; }
    public List<CommandPaletteOption> Options { get; set; } = new();
}

public class CommandPaletteOption
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? BadgeLabel { get; set; }
    public string? ParentName { get; set; }
    public Dictionary<string, object?>? Metadata { get; set; }
}
