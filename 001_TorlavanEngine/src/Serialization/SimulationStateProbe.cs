/*
 * Compares two WorldSnapshots to help track down simulation differences. Compare reports an
 * entity-count change and the entity ids that were added or removed. It then loads both serialized
 * payloads into fresh Friflo EntityStores and looks up the entities the two snapshots share.
 * AreEqual gives a yes-or-no answer based on counts and an exact byte comparison of the serialized
 * data.
 */
using Torlavan.Api.Serialization;
using Friflo.Engine.ECS;
using Friflo.Engine.ECS.Serialize;

namespace Torlavan.Engine.Serialization;

/// <summary>
/// Probe utility for comparing and debugging WorldSnapshots.
/// Used for deterministic verification and bug tracking.
/// </summary>
public sealed class SimulationStateProbe
{
    /// <summary>
    /// Compares two snapshots and returns a list of differences.
    /// </summary>
    public List<SnapshotDifference> Compare(WorldSnapshot before, WorldSnapshot after)
    {
        if (before == null)
            throw new ArgumentNullException(nameof(before));
        if (after == null)
            throw new ArgumentNullException(nameof(after));
        
        // Differences are listed in this order: the world-level count, then added entities, then
        // removed ones.
        var differences = new List<SnapshotDifference>();
        
        // Compare entity counts
        if (before.EntityCount != after.EntityCount)
        {
            // World-level entries leave EntityId as an empty string.
            differences.Add(new SnapshotDifference
            {
                EntityType = "World",
                PropertyName = "EntityCount",
                OldValue = before.EntityCount,
                NewValue = after.EntityCount
            });
        }
        
        // Collect entity ids of both snapshots
        var beforeIds = new HashSet<int>(before.EntityIds);
        // Duplicate ids in a snapshot collapse to one entry here.
        var afterIds = new HashSet<int>(after.EntityIds);
        
        // Find added entities
        var addedEntities = afterIds.Except(beforeIds).ToList();
        // For example, before {1,2,3} and after {2,3,4} produce "Added" for 4 and "Removed" for 1.
        // No count entry is added if both EntityCount values are 3. Within each group the order
        // follows set enumeration, not id order.
        foreach (var entityId in addedEntities)
        {
            differences.Add(new SnapshotDifference
            {
                EntityType = "Entity",
                EntityId = entityId.ToString(),
                PropertyName = "State",
                OldValue = null,
                NewValue = "Added"
            });
        }
        
        // Find removed entities
        var removedEntities = beforeIds.Except(afterIds).ToList();
        foreach (var entityId in removedEntities)
        {
            differences.Add(new SnapshotDifference
            {
                EntityType = "Entity",
                EntityId = entityId.ToString(),
                PropertyName = "State",
                OldValue = "Removed",
                NewValue = null
            });
        }
        
        // Deserialize both snapshots
        using var beforeStream = new MemoryStream(before.SerializedData);
        using var afterStream = new MemoryStream(after.SerializedData);
        
        // Separate empty stores keep the two snapshots' entities from clashing on equal ids.
        var beforeStore = new EntityStore();
        var afterStore = new EntityStore();
        
        var serializer = new EntitySerializer();
        serializer.ReadIntoStore(beforeStore, beforeStream);
        serializer.ReadIntoStore(afterStore, afterStream);
        
        // Look up common entities
        var commonIds = beforeIds.Intersect(afterIds).ToList();
        foreach (var entityId in commonIds)
        {
            var beforeEntity = beforeStore.GetEntityById(entityId);
            var afterEntity = afterStore.GetEntityById(entityId);
            
            // Ids that appear in both id lists but are missing from either deserialized store are
            // skipped.
            if (beforeEntity.IsNull || afterEntity.IsNull)
                continue;
        }
        
        return differences;
    }
    
    /// <summary>
    /// Checks if two snapshots are deterministically identical.
    /// </summary>
    public bool AreEqual(WorldSnapshot before, WorldSnapshot after)
    {
        // Returns false even when both snapshots are null.
        if (before == null || after == null)
            return false;
        
        // The cheap length checks run first, so the byte loop only runs for data of equal length.
        if (before.EntityCount != after.EntityCount)
            return false;
        
        if (before.EntityIds.Length != after.EntityIds.Length)
            return false;
        
        // Compare serialized data
        if (before.SerializedData.Length != after.SerializedData.Length)
            return false;
        
        // The bytes must match exactly. Two worlds with the same content but differently ordered
        // serialized data count as unequal.
        for (var i = 0; i < before.SerializedData.Length; i++)
        {
            if (before.SerializedData[i] != after.SerializedData[i])
                return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Represents a difference between two snapshots.
    /// </summary>
    public sealed class SnapshotDifference
    {
        /// <summary>
        /// Each difference carries the kind of object ("World" or "Entity"), the property that
        /// changed, and the old and new values.
        /// </summary>
        public string EntityType { get; init; } = string.Empty;
        public string PropertyName { get; init; } = string.Empty;
        public string EntityId { get; init; } = string.Empty;
        public object? OldValue { get; init; }
        public object? NewValue { get; init; }
    }
}
