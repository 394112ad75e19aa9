using System.Text.Json.Serialization;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Mining.Components;

/// <summary>
/// Per-fleet-per-system mass driver configuration. Destination is a colony (cargo delivery).
/// </summary>
[ModComponent("torlavan4x.core.mass_driver_config")]
public struct MassDriverConfig : IComponent
{
    /// <summary>
    /// The pending fields track the packet not yet launched. Fire-time credit example: with a 5 s
    /// fire time, a credit of 7.5 s launches one packet and carries 2.5 s forward.
    /// </summary>
    public EntityId DestinationColonyId;
    public EntityId PendingPacketEntityId;
    public double PendingTotalTons;

    /// <summary>
    /// Accumulated fire-time credit in seconds. A packet launches once the credit
    /// reaches its fire time; the remainder is carried over.
    /// </summary>
    public double AccumulatedFireTimeSeconds;
}

/// <summary>
/// A mass driver packet in transit between colonies of a system.
/// </summary>
[ModComponent("torlavan4x.core.mass_driver_packet")]
public struct MassDriverPacket : IComponent
{
    /// <summary>
    /// Source and destination are colonies of the same system, SystemEntityId.
    /// </summary>
    public EntityId SourceColonyId;
    public EntityId DestinationColonyId;
    public EntityId SystemEntityId;
    public double Speed;

    /// <summary>
    /// Owning race.
    /// </summary>
    public EntityId OwnerRaceId;
}

/// <summary>
/// Marks a packet that has delivered its cargo and is waiting to despawn.
/// </summary>
[ModComponent("torlavan4x.core.packet_delivered")]
public struct PacketDeliveredTag : IComponent
{
    /// <summary>Ticks until despawn.</summary>
    public int RemainingTicks;
    /// <summary>Original despawn delay in ticks.</summary>
    public int TotalTicks;
    /// <summary>Source colony world position.</summary>
    public float SourceX;
    /// <summary>
    /// These positions are copies on the tag, so they do not follow the colonies afterwards.
    /// RemainingTicks / TotalTicks runs from 1 toward 0; 15 of 30 is 0.5.
    /// </summary>
    public float SourceY;
    /// <summary>Destination colony world position.</summary>
    public float DestX;
    public float DestY;
}

/// <summary>
/// A mineral cargo payload loaded onto a mass driver packet at launch.
/// ResourceHandle matches the integer handle from ResourceHandleRegistry.
/// Multiple resource types can be on one packet (multiple PacketMineral entries).
/// </summary>
[ModComponent("torlavan4x.core.packet_mineral")]
public struct PacketMineral : IComponent
{
    /// <summary>
    /// Each entry points to its packet by id. Find a packet's cargo by matching PacketEntityId; one
    /// packet may have several entries.
    /// </summary>
    public EntityId PacketEntityId;
    public int ResourceHandle;   // numeric handle from ResourceHandleRegistry
    public double Amount;
}
