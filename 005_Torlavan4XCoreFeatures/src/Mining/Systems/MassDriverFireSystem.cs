/*
 * Moves surplus minerals from colonies that have mass drivers into packets bound for another
 * colony, in two passes per update. The first pass walks every MassDriverConfig, drains stockpile
 * surplus straight out of the colony's stockpiles, and records a ColonyPlan while zeroing the
 * config's pending fields. The second pass turns each plan into a packet entity with PacketMineral
 * records, then either launches it or writes its id and tonnage back into the config as still
 * pending. The reusable lists are instance state, so both passes of one Update run against the
 * same cleared buffers.
 */
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// Fires configured mass drivers, drains surplus minerals from the origin colony into a pending
/// packet up to the driver's per-year throughput, and launches the packet toward the configured
/// destination once it holds at least the minimum packet mass.
/// </summary>
public sealed class MassDriverFireSystem : ISystem
{
    /// <summary>
    /// Packets lighter than this stay pending across updates: with 3 tons pending and 1.5 added the
    /// 4.5 total waits, and a further 1 ton makes 5.5 and launches.
    /// </summary>
    private const double MinPacketTons = 5.0;

    /// <summary>
    /// Filled by the first pass and consumed by the second, so entity creation happens outside the
    /// MassDriverConfig callback.
    /// </summary>
    private readonly List<ColonyPlan> _colonyPlans = [];
    /// <summary>
    /// Refilled for each colony inside the first pass.
    /// </summary>
    private readonly List<StockpileCandidate> _stockpileCandidates = [];

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative step returns before any draining, so stale plans from a previous
        // update are never used.
        if (time.DeltaTime <= 0.0)
        {
            return;
        }

        _colonyPlans.Clear();

        double timeSliceYears = MassDriverTransferRules.ComputeTimeSliceYears(time.DeltaTime);

        // Colonies skipped by any check below keep their pending packet and tonnage untouched,
        // because the config reset only happens after a plan is recorded.
        world.ForEach<MassDriverConfig>((colonyId, ref config) =>
        {
            if (!MassDriverDestinationRules.IsEligibleDestination(world, colonyId, config.DestinationColonyId))
            {
                return;
            }

            IEntityRef colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity is null ||
                !colonyEntity.Has<ColonyIndustryCapacityComponent>() ||
                !colonyEntity.Has<PositionComponent>())
            {
                return;
            }

            ColonyIndustryCapacityComponent capacity = colonyEntity.Get<ColonyIndustryCapacityComponent>();
            int massDriverCount = IndustryInstallationCounter.GetInstallationCount(in capacity, InstallationType.MassDriver);
            if (massDriverCount <= 0)
            {
                return;
            }

            EntityId systemEntityId = FleetFactory.ResolveSystemEntityId(world, colonyId);
            if (systemEntityId == EntityId.Invalid)
            {
                return;
            }

            // Computed per update slice from the installation count, so a longer DeltaTime allows
            // more tonnage through.
            double throughput = MassDriverTransferRules.ComputeThroughput(massDriverCount, timeSliceYears);

            PositionComponent colonyPosition = colonyEntity.Get<PositionComponent>();
            EntityId ownerRaceId = colonyEntity.Has<ColonyComponent>()
                ? colonyEntity.Get<ColonyComponent>().OwnerRaceId
                : EntityId.Invalid;

            _stockpileCandidates.Clear();
            double totalSurplus = 0.0;
            // Every stockpile in the world is scanned and filtered to this colony by its ColonyId
            // field.
            world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
            {
                if (stockpile.ColonyId != colonyId)
                {
                    return;
                }

                double surplus = MassDriverTransferRules.ComputeSurplus(stockpile.Amount, stockpile.Reserve);
                if (surplus <= 0.0)
                {
                    return;
                }

                _stockpileCandidates.Add(new StockpileCandidate(stockpileId, stockpile.ResourceHandle, surplus));
                totalSurplus += surplus;
            });

            if (totalSurplus <= 0.0)
            {
                return;
            }

            // The scale multiplies every candidate's surplus, so each resource is drained in
            // proportion to its own surplus: surpluses of 30 and 10 with a scale of 0.5 ask for 15
            // and 5.
            double transferScale = MassDriverTransferRules.ComputeTransferScale(totalSurplus, throughput);
            if (transferScale <= 0.0)
            {
                return;
            }

            // Starts from the tons already pending, so a packet still below the minimum keeps its
            // earlier mass in the total.
            double accumulatedTotal = config.PendingTotalTons;
            List<MineralTransfer> transfers = [];
            for (int i = 0; i < _stockpileCandidates.Count; i++)
            {
                StockpileCandidate candidate = _stockpileCandidates[i];
                double desiredTransfer = candidate.Surplus * transferScale;
                if (desiredTransfer <= 0.0)
                {
                    continue;
                }

                IEntityRef stockpileEntity = world.GetEntity(candidate.StockpileId);
                if (stockpileEntity is null || !stockpileEntity.Has<ColonyStockpileComponent>())
                {
                    continue;
                }

                // The stockpile is re-read by reference and the transfer is capped by the surplus
                // recomputed from its live values, so the deduction applies to the stored
                // component.
                ref ColonyStockpileComponent stockpile = ref stockpileEntity.Get<ColonyStockpileComponent>();
                double actualTransfer = Math.Min(
                    desiredTransfer,
                    MassDriverTransferRules.ComputeSurplus(stockpile.Amount, stockpile.Reserve));
                if (actualTransfer <= 0.0)
                {
                    continue;
                }

                // Clamped at Reserve so rounding in the subtraction cannot push Amount below the
                // reserve.
                stockpile.Amount = Math.Max(stockpile.Reserve, stockpile.Amount - actualTransfer);

                accumulatedTotal += actualTransfer;
                // Stockpiles holding the same resource handle are folded into one MineralTransfer,
                // so each resource appears once per plan.
                bool merged = false;
                for (int j = 0; j < transfers.Count; j++)
                {
                    if (transfers[j].ResourceHandle == candidate.ResourceHandle)
                    {
                        transfers[j] = new MineralTransfer(
                            candidate.ResourceHandle,
                            transfers[j].Amount + actualTransfer);
                        merged = true;
                        break;
                    }
                }

                if (!merged)
                {
                    transfers.Add(new MineralTransfer(candidate.ResourceHandle, actualTransfer));
                }
            }

            // This value includes the carried-over pending tons, so a colony with nothing newly
            // drained but an existing pending packet still gets a plan with an empty transfer
            // list.
            if (accumulatedTotal <= 0.0)
            {
                return;
            }

            _colonyPlans.Add(new ColonyPlan(
                colonyId,
                config.DestinationColonyId,
                systemEntityId,
                config.PendingPacketEntityId,
                accumulatedTotal,
                colonyPosition.X,
                colonyPosition.Y,
                ownerRaceId,
                transfers));

            // Cleared here and restored by UpdateConfig in the second pass, which receives either
            // the pending packet or invalid and zero after a launch.
            config.PendingPacketEntityId = EntityId.Invalid;
            config.PendingTotalTons = 0.0;
        });

        for (int i = 0; i < _colonyPlans.Count; i++)
        {
            ColonyPlan plan = _colonyPlans[i];

            IEntityRef packetEntity;
            // The pending packet is reused only if it still exists and has a position; otherwise a
            // fresh packet is created at the colony's coordinates.
            if (plan.PendingPacketId != EntityId.Invalid &&
                world.GetEntity(plan.PendingPacketId) is { } existing &&
                existing.Has<PositionComponent>())
            {
                packetEntity = existing;
            }
            else
            {
                packetEntity = CreatePendingPacket(world, plan.SourceX, plan.SourceY);
            }

            for (int j = 0; j < plan.Transfers.Count; j++)
            {
                MineralTransfer transfer = plan.Transfers[j];
                // Only the numeric Id part is passed, and minerals are matched on that part alone.
                AccumulateMineral(world, packetEntity.Id.Id, transfer.ResourceHandle, transfer.Amount);
            }

            double accumulatedTotal = plan.AccumulatedTotal;
            // Launching attaches the MassDriverPacket component with a fixed speed of 1000.0,
            // moves the packet back to the colony's position, and clears the config so the next
            // surplus starts a new packet.
            if (accumulatedTotal >= MinPacketTons)
            {
                packetEntity.Set(new ReplicationGroup { GroupId = 0 });
                packetEntity.Set(new MassDriverPacket
                {
                    SourceColonyId = plan.ColonyId,
                    DestinationColonyId = plan.DestinationColonyId,
                    SystemEntityId = plan.SystemEntityId,
                    Speed = 1000.0,
                    OwnerRaceId = plan.OwnerRaceId
                });

                ref PositionComponent packetPosition = ref packetEntity.Get<PositionComponent>();
                packetPosition.X = plan.SourceX;
                packetPosition.Y = plan.SourceY;

                UpdateConfig(world, plan.ColonyId, EntityId.Invalid, 0.0);
            }
            else
            {
                // Below the minimum, the packet id and the full accumulated total are stored so
                // the next update adds to the same packet.
                UpdateConfig(world, plan.ColonyId, packetEntity.Id, accumulatedTotal);
            }
        }
    }

    /// <summary>
    /// Creates a packet with only a position; until it reaches the minimum mass it has no
    /// MassDriverPacket component.
    /// </summary>
    private static IEntityRef CreatePendingPacket(IWorld world, float x, float y)
    {
        IEntityRef packetEntity = world.CreateEntity();
        packetEntity.Set(new PositionComponent { X = x, Y = y });
        return packetEntity;
    }

    /// <summary>
    /// Scans every PacketMineral in the world, adds the amount to the first record matching both
    /// packet and resource, and creates a new record when none matches.
    /// </summary>
    private static void AccumulateMineral(IWorld world, long packetEntityId, int resourceHandle, double amount)
    {
        bool merged = false;
        world.ForEach<PacketMineral>((_, ref mineral) =>
        {
            if (merged || mineral.PacketEntityId.Id != packetEntityId || mineral.ResourceHandle != resourceHandle)
            {
                return;
            }

            mineral.Amount += amount;
            merged = true;
        });

        if (!merged)
        {
            IEntityRef mineralEntity = world.CreateEntity();
            mineralEntity.Set(new PacketMineral
            {
                PacketEntityId = new EntityId(packetEntityId, 0),
                ResourceHandle = resourceHandle,
                Amount = amount
            });
        }
    }

    /// <summary>
    /// Re-fetches the config by reference because the first pass's reference is only valid inside
    /// its callback; it does nothing if the colony or its config has gone.
    /// </summary>
    private static void UpdateConfig(IWorld world, EntityId colonyId, EntityId pendingPacketId, double pendingTotalTons)
    {
        if (world.GetEntity(colonyId) is not { } colonyEntity ||
            !colonyEntity.Has<MassDriverConfig>())
        {
            return;
        }

        ref MassDriverConfig config = ref colonyEntity.Get<MassDriverConfig>();
        config.PendingPacketEntityId = pendingPacketId;
        config.PendingTotalTons = pendingTotalTons;
    }

    /// <summary>
    /// Snapshot of one stockpile's surplus, taken before the transfer scale is known.
    /// </summary>
    private readonly record struct StockpileCandidate(EntityId StockpileId, int ResourceHandle, double Surplus);

    private readonly record struct MineralTransfer(int ResourceHandle, double Amount);

    /// <summary>
    /// Everything the second pass needs for one colony, captured so it can run without the config
    /// reference.
    /// </summary>
    private readonly record struct ColonyPlan(
        EntityId ColonyId,
        EntityId DestinationColonyId,
        EntityId SystemEntityId,
        EntityId PendingPacketId,
        double AccumulatedTotal,
        float SourceX,
        float SourceY,
        EntityId OwnerRaceId,
        List<MineralTransfer> Transfers);
}
