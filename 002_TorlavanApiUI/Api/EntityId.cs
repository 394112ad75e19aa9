namespace Torlavan.Api;

/// <summary>
/// Identifies an entity of an <see cref="IWorld"/>. Ids start at 1; <see cref="Invalid"/> (id 0) is
/// the value of an unset id.
/// </summary>
public readonly record struct EntityId(long Id, int Generation = 0)
{
    /// <summary>The unset id, equal to <c>default(EntityId)</c>.</summary>
    public static readonly EntityId Invalid = default;

    /// <summary>The raw id, the same as <see cref="Id"/>.</summary>
    public long Value => Id;

    /// <summary>True for an id of an entity (above 0).</summary>
    public bool IsValid => Id > 0;
}
