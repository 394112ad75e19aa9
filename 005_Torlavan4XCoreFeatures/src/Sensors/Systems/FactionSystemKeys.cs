/*
 * Defines two immutable value-type keys, each pairing two long ids with value equality and a
 * matching combined hash, so they can serve as dictionary or set keys. One pairs a faction with a
 * system; the other pairs a detecting faction with a target entity.
 */
namespace Torlavan4X.Core.Features.Sensors.Systems;

/// <summary>
/// The ids are not interchangeable: (1, 2) and (2, 1) are different keys.
/// </summary>
internal readonly struct FactionSystemKey : IEquatable<FactionSystemKey>
{
    public FactionSystemKey(long factionId, long systemId)
    {
        FactionId = factionId;
        SystemId = systemId;
    }

    public long FactionId { get; }
    public long SystemId { get; }

    public bool Equals(FactionSystemKey other)
        => FactionId == other.FactionId && SystemId == other.SystemId;

    /// <summary>
    /// A null or non-FactionSystemKey object compares false.
    /// </summary>
    public override bool Equals(object? obj)
        => obj is FactionSystemKey key && Equals(key);

    /// <summary>
    /// HashCode.Combine is seeded per process, so these hashes must not be persisted.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(FactionId, SystemId);
}

/// <summary>
/// The same target detected by two factions gives two distinct keys.
/// </summary>
internal readonly struct ContactKey : IEquatable<ContactKey>
{
    public ContactKey(long detectingFactionId, long targetEntityId)
    {
        DetectingFactionId = detectingFactionId;
        TargetEntityId = targetEntityId;
    }

    public long DetectingFactionId { get; }
    public long TargetEntityId { get; }

    public bool Equals(ContactKey other)
        => DetectingFactionId == other.DetectingFactionId && TargetEntityId == other.TargetEntityId;

    public override bool Equals(object? obj)
        => obj is ContactKey key && Equals(key);

    public override int GetHashCode()
        => HashCode.Combine(DetectingFactionId, TargetEntityId);
}
