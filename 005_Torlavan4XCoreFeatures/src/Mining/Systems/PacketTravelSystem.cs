/*
 * Moves mass-driver packets toward their destination colony each tick, credits their carried
 * mineral rows to that colony's stockpile on arrival, then holds each packet in a fixed-length
 * delivery window before destroying it with its mineral rows. Update runs in phases: count down
 * and animate packets already in the window, destroy those whose window ended, plan a move or an
 * arrival for every other packet, then apply the moves and start the delivery windows. Planned
 * work lives in reusable instance lists cleared at the start of each tick, so moves, destructions
 * and new tags are applied after the query that found them has finished.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// Tertiary-feature system. Ticks every PacketDeliveredTag for 60 ticks before destroying the packet.
/// During the delivery window, the packet's PositionComponent is interpolated from source
/// position to destination position so the renderer's orbital slot draws show
/// the payload arriving at the colony.
/// During normal travel it interpolates the same PositionComponent toward the
/// destination on a straight line; arrival transitions into the same delivery
/// window. A packet whose destination despawned mid-flight enters the delivery
/// window where it stands and deposits nothing; its PacketMineral rows are
/// destroyed together with the packet.
/// </summary>
public sealed class PacketTravelSystem : ISystem
{
    /// <summary>
    /// Length of the delivery window in ticks; also used as the tag's TotalTicks, so the
    /// interpolation fraction climbs from 1/60 toward 1.
    /// </summary>
    private const int DeliveredGraceTicks = 60;

    /// <summary>
    /// Kept as fields and cleared at the start of each Update, so their contents are only
    /// meaningful within one call.
    /// </summary>
    private readonly List<PendingDelivery> _deliveries = [];
    private readonly List<EntityId> _mineralEntitiesToDestroy = [];
    private readonly List<PendingMove> _moves = [];
    private readonly List<EntityId> _deliveredToDestroy = [];

    /// <summary>
    /// Position a travelling packet should take this tick, computed during the query and written
    /// afterwards.
    /// </summary>
    private readonly record struct PendingMove(
        EntityId PacketId,
        float X,
        float Y);

    /// <summary>
    /// Arrival planned for a packet; DestroyOnly marks a destination that is gone or has no
    /// position, so nothing is deposited and the window stays where the packet stands.
    /// </summary>
    private readonly record struct PendingDelivery(
        EntityId PacketId,
        EntityId DestinationColonyId,
        float SourceX,
        float SourceY,
        bool DestroyOnly);

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative delta skips everything, including the delivery-window countdown, so a
        // paused game neither moves nor expires packets.
        if (time.DeltaTime <= 0)
        {
            return;
        }

        _deliveries.Clear();
        _mineralEntitiesToDestroy.Clear();
        _moves.Clear();
        _deliveredToDestroy.Clear();

        world.ForEach<PacketDeliveredTag, PositionComponent>(
            (EntityId id, ref PacketDeliveredTag tag, ref PositionComponent pos) =>
            {
                // With 60 ticks, the first tick after arrival leaves 59, giving t = 1 - 59/60 ≈
                // 0.017; at 30 remaining t = 0.5; the tick that reaches 0 queues the packet for
                // destruction instead of moving it.
                tag.RemainingTicks--;
                if (tag.RemainingTicks <= 0)
                {
                    _deliveredToDestroy.Add(id);
                    return;
                }

                // Interpolate position from source (at dock) to destination.
                var t = 1.0 - (double)tag.RemainingTicks / tag.TotalTicks;
                pos.X = tag.SourceX + (float)((tag.DestX - tag.SourceX) * t);
                pos.Y = tag.SourceY + (float)((tag.DestY - tag.SourceY) * t);
            });

        // GetEntity filters out ids whose entity no longer exists before destruction.
        for (var i = 0; i < _deliveredToDestroy.Count; i++)
        {
            var packetEntity = world.GetEntity(_deliveredToDestroy[i]);
            if (packetEntity is not null)
            {
                DestroyPacketAndMinerals(world, packetEntity.Id);
            }
        }

        world.ForEach<MassDriverPacket, PositionComponent>(
            (EntityId packetId, ref MassDriverPacket packet, ref PositionComponent position) =>
            {
                // Skip packets in the delivery window.
                var packetEntity = world.GetEntity(packetId);
                // Packets in the window still carry MassDriverPacket and PositionComponent;
                // without this skip they would be moved and deposited again on every tick of the
                // window.
                if (packetEntity is not null && packetEntity.Has<PacketDeliveredTag>())
                {
                    return;
                }

                var destRef = world.GetEntity(packet.DestinationColonyId);
                // A missing destination queues a DestroyOnly delivery at the packet's current
                // position instead of a move.
                if (destRef is null || !destRef.Has<PositionComponent>())
                {
                    _deliveries.Add(new PendingDelivery(
                        packetId,
                        packet.DestinationColonyId,
                        position.X,
                        position.Y,
                        DestroyOnly: true));
                    return;
                }

                var destPos = destRef.Get<PositionComponent>();
                var dx = destPos.X - position.X;
                var dy = destPos.Y - position.Y;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                var step = packet.Speed * time.DeltaTime;
                // Arrival when this tick's step would reach or pass the destination; the 1e-6
                // guard also keeps a packet sitting on the colony from dividing by zero below.
                // Example: speed 10 and delta 0.5 give step 5, which does not reach a destination
                // 20 away.
                if (step >= distance || distance <= 1e-6)
                {
                    _deliveries.Add(new PendingDelivery(
                        packetId,
                        packet.DestinationColonyId,
                        position.X,
                        position.Y,
                        DestroyOnly: false));
                    return;
                }

                // Continuing that example with dx 12 and dy 16: fraction 5/20 = 0.25, so the
                // packet moves by (3, 4), a quarter of the way along the straight line.
                var fraction = step / distance;
                _moves.Add(new PendingMove(
                    packetId,
                    (float)(position.X + dx * fraction),
                    (float)(position.Y + dy * fraction)));
            });

        for (var i = 0; i < _moves.Count; i++)
        {
            var move = _moves[i];
            var packetEntity = world.GetEntity(move.PacketId);
            // The packet may have been destroyed earlier in this tick; its move is then dropped.
            if (packetEntity is null || !packetEntity.Has<PositionComponent>())
            {
                continue;
            }

            ref var pos = ref packetEntity.Get<PositionComponent>();
            pos.X = move.X;
            pos.Y = move.Y;
        }

        for (var i = 0; i < _deliveries.Count; i++)
        {
            var delivery = _deliveries[i];
            var packetEntity = world.GetEntity(delivery.PacketId);
            if (packetEntity is null)
            {
                continue;
            }

            // Resolve destination position for the delivery window.
            var sourceX = delivery.SourceX;
            var sourceY = delivery.SourceY;
            // For a real arrival the window's end point becomes the colony's current position; for
            // DestroyOnly it stays at the packet's own position, so the window animation stands
            // still.
            if (!delivery.DestroyOnly)
            {
                var destRef = world.GetEntity(delivery.DestinationColonyId);
                if (destRef is not null && destRef.Has<PositionComponent>())
                {
                    var destPos = destRef.Get<PositionComponent>();
                    sourceX = destPos.X;
                    sourceY = destPos.Y;
                }
                // Minerals are credited when the window starts; the PacketMineral rows stay
                // attached until DestroyPacketAndMinerals removes them once the window expires.
                DepositPacketMinerals(world, in delivery);
            }

            // Reset position to source (dock) for the viz's orbital slot system.
            ref var pos = ref packetEntity.Get<PositionComponent>();
            // Snaps back to the position recorded when the arrival was planned, which is where the
            // packet stood before this tick's final step.
            pos.X = delivery.SourceX;
            pos.Y = delivery.SourceY;

            // Adding the tag makes the first query animate this packet from next tick on and makes
            // the travel query skip it.
            packetEntity.Set(new PacketDeliveredTag
            {
                RemainingTicks = DeliveredGraceTicks,
                TotalTicks = DeliveredGraceTicks,
                SourceX = delivery.SourceX,
                SourceY = delivery.SourceY,
                DestX = sourceX,
                DestY = sourceY
            });
        }

        for (var i = 0; i < _mineralEntitiesToDestroy.Count; i++)
        {
            world.DestroyEntity(_mineralEntitiesToDestroy[i]);
        }
    }

    private void DestroyPacketAndMinerals(IWorld world, EntityId packetId)
    {
        // Scans every PacketMineral row and collects those owned by this packet before destroying
        // anything.
        world.ForEach<PacketMineral>(
            (EntityId mineralEntityId, ref PacketMineral mineral) =>
            {
                if (mineral.PacketEntityId == packetId)
                {
                    _mineralEntitiesToDestroy.Add(mineralEntityId);
                }
            });

        world.DestroyEntity(packetId);
        for (var i = 0; i < _mineralEntitiesToDestroy.Count; i++)
        {
            world.DestroyEntity(_mineralEntitiesToDestroy[i]);
        }
        // Emptied after each call so the next packet destroys only its own rows.
        _mineralEntitiesToDestroy.Clear();
    }

    private void DepositPacketMinerals(IWorld world, in PendingDelivery delivery)
    {
        var packetId = delivery.PacketId;
        var destinationColonyId = delivery.DestinationColonyId;
        world.ForEach<PacketMineral>(
            (EntityId mineralEntityId, ref PacketMineral mineral) =>
            {
                if (mineral.PacketEntityId != packetId)
                {
                    return;
                }

                DepositMineral(world, destinationColonyId, mineral.ResourceHandle, mineral.Amount);
            });
    }

    private static void DepositMineral(
        IWorld world,
        EntityId colonyId,
        int resourceHandle,
        double amount)
    {
        // Zero or negative amounts are ignored, so no stockpile row is created for an empty
        // amount.
        if (amount <= 0)
        {
            return;
        }

        var found = false;
        world.ForEach<ColonyStockpileComponent>(
            (EntityId _, ref ColonyStockpileComponent stockpile) =>
            {
                // Only the first stockpile matching both colony and resource is credited; the flag
                // stops a second matching row from also receiving the amount.
                if (found || stockpile.ColonyId != colonyId || stockpile.ResourceHandle != resourceHandle)
                {
                    return;
                }

                stockpile.Amount += amount;
                found = true;
            });

        if (found)
        {
            return;
        }

        // No matching stockpile yet: a new entity holds the delivered amount with zero reserve.
        var entity = world.CreateEntity();
        entity.Set(new ColonyStockpileComponent
        {
            ColonyId = colonyId,
            ResourceHandle = resourceHandle,
            Amount = amount,
            Reserve = 0
        });
    }
}
