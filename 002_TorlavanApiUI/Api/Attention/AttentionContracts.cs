namespace Torlavan.Api.Attention;

/// <summary>
/// Raises and resolves the items that call for the player's attention, one open item per key.
/// </summary>
public interface IAttentionBus
{
    /// <summary>Opens the item, or replaces the open item with the same key.</summary>
    void Emit(IWorld world, AttentionItemData item);

    void Resolve(IWorld world, string key);
}

/// <summary>
/// Reads the open attention items.
/// </summary>
public interface IAttentionQuery
{
    IReadOnlyList<AttentionItemData> GetOpen(IWorld world);
}

/// <summary>
/// How urgent an attention item is.
/// </summary>
public enum AttentionSeverity : byte
{
    Info = 0,
    Warning = 1,
    Critical = 2,
}

/// <summary>
/// An item calling for the player's attention: its key, where it comes from, how urgent it is and
/// the entity it concerns.
/// </summary>
public sealed class AttentionItemData
{
    public string Key { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public AttentionSeverity Severity { get; init; }

    public string Message { get; init; } = string.Empty;

    public EntityId TargetId { get; init; }
}
