/*
 * Keeps attention items as AttentionItem components on world entities and marks an item resolved
 * by setting its severity to 255 instead of removing the entity. Emit overwrites the first open
 * item with the same key or creates a new entity, Resolve switches the first open match to the
 * resolved severity, and GetOpen turns the remaining open components back into AttentionItemData.
 * All three work from EnumerateOpen, which copies the unresolved items into a list before anything
 * is written.
 */
using Torlavan4X.Core.Components;
using Torlavan.Api;
using Torlavan.Api.Attention;

namespace Torlavan4X.Core.Features.Programs.Components;

public sealed class AttentionBus : IAttentionBus, IAttentionQuery
{
    /// <summary>
    /// An item whose stored severity is 255 counts as resolved, so an item emitted with a severity
    /// that casts to 255 is hidden from Emit, Resolve and GetOpen straight away.
    /// </summary>
    private const byte ResolvedSeverity = 255;

    public void Emit(IWorld world, AttentionItemData item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A null key becomes empty, so the check below rejects both a missing key and an empty
        // one.
        var key = item.Key ?? string.Empty;
        if (key.Length == 0)
            throw new ArgumentException("Attention item requires a non-empty Key.", nameof(item));

        var message = item.Message ?? string.Empty;
        // Keys compare ordinally, so "Fuel" and "fuel" are separate items. Resolved items are
        // skipped, so emitting a key again after Resolve creates a new entity instead of reopening
        // the old one.
        foreach ((EntityId entityId, AttentionItem existing) in EnumerateOpen(world))
        {
            if (!string.Equals((string)existing.Key, key, StringComparison.Ordinal))
            {
                continue;
            }

            IEntityRef? replaceEntity = world.GetEntity(entityId);
            if (replaceEntity is not null)
            {
                replaceEntity.Set(new AttentionItem
                {
                    Key = key,
                    Source = item.Source,
                    Severity = (byte)item.Severity,
                    Message = message,
                    TargetId = item.TargetId
                });
            }

            // Only the first open match is overwritten; any later open items with the same key
            // stay as they were.
            return;
        }

        IEntityRef newEntity = world.CreateEntity();
        newEntity.Set(new AttentionItem
        {
            Key = key,
            Source = item.Source,
            Severity = (byte)item.Severity,
            Message = message,
            TargetId = item.TargetId
        });
    }

    public void Resolve(IWorld world, string key)
    {
        // EntityId.Invalid marks "not found". A null key compares as empty, which no item created
        // by Emit can have.
        EntityId resolveId = EntityId.Invalid;
        AttentionItem resolveItem = default;

        foreach ((EntityId entityId, AttentionItem existing) in EnumerateOpen(world))
        {
            if (!string.Equals((string)existing.Key, key ?? string.Empty, StringComparison.Ordinal))
            {
                continue;
            }

            resolveId = entityId;
            resolveItem = existing;
            break;
        }

        if (resolveId == EntityId.Invalid)
        {
            return;
        }

        // Only Severity changes; writing the component back keeps the entity and its other fields
        // but drops it from the open set.
        resolveItem.Severity = ResolvedSeverity;
        IEntityRef? entity = world.GetEntity(resolveId);
        entity?.Set(resolveItem);
    }

    public IReadOnlyList<AttentionItemData> GetOpen(IWorld world)
    {
        var result = new List<AttentionItemData>();
        foreach ((_, AttentionItem item) in EnumerateOpen(world))
        {
            result.Add(new AttentionItemData
            {
                Key = (string)item.Key,
                Source = (string)item.Source,
                Severity = (AttentionSeverity)item.Severity,
                Message = (string)item.Message,
                TargetId = item.TargetId
            });
        }

        return result;
    }

    private static IEnumerable<(EntityId, AttentionItem)> EnumerateOpen(IWorld world)
    {
        // The items are collected inside the ForEach callback, so callers only write to entities
        // after iteration has finished.
        var buffer = new List<(EntityId, AttentionItem)>();
        world.ForEach<AttentionItem>((EntityId id, ref AttentionItem item) =>
        {
            if (item.Severity == ResolvedSeverity)
            {
                return;
            }

            buffer.Add((id, item));
        });
        return buffer;
    }
}
