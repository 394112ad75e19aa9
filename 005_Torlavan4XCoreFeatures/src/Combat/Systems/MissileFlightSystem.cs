/*
 * Advances every missile salvo one step per tick. Each salvo is given a point to fly to by
 * TryResolveTarget, moved in a straight line toward it, then checked for detonation and then for
 * endurance. The salvo prefers its live target, then the nearest enemy ship in its system, then
 * its last known target position if it has onboard sensors; with none of these it is destroyed. A
 * detonation creates a separate entity holding a MissileImpactEvent, and each lost-target case is
 * published on the event bus.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Moves missile salvos toward their targets each tick and detonates on impact.
/// Salvos that run out of endurance expire; salvos that lose their target without onboard sensors self-destruct.
/// </summary>
[RunOrder(-20)]
public sealed class MissileFlightSystem : ISystem
{
    /// <summary>
    /// Used only to publish the lost-target log messages.
    /// </summary>
    private readonly IEventBus _events;

    public MissileFlightSystem(IEventBus events)
    {
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        double timestamp = time.TotalTime;
        // Salvos are copied into a list first so the loop below can destroy salvos and create
        // impact entities outside the ForEach callback.
        var salvos = new System.Collections.Generic.List<(EntityId id, MissileSalvo salvo)>();

        world.ForEach<MissileSalvo>((entityId, ref salvo) =>
        {
            salvos.Add((entityId, salvo));
        });

        foreach ((EntityId id, MissileSalvo salvo) salvo in salvos)
        {
            EntityId entityId = salvo.id;
            // Changes to this local value, including those TryResolveTarget makes through ref,
            // reach the world only through the Set at the end of the loop body, so a salvo that
            // detonates, expires or self-destructs is never written back.
            MissileSalvo missile = salvo.salvo;
            TargetResolution resolution = TryResolveTarget(world, ref missile, out double targetX, out double targetY);
            // NoTarget means no live target, no retarget and no coasting option, so the salvo is
            // removed this tick without moving.
            if (resolution == TargetResolution.NoTarget)
            {
                PublishSalvoLostTargetLog(world, ref missile, timestamp, BuildSalvoName(missile) + " has no target and no onboard sensors and will therefore self-destruct");
                world.DestroyEntity(entityId);
                continue;
            }

            // Nothing in this class clears the flag, so this message is published at most once
            // while the flag stays set.
            if (resolution == TargetResolution.CoastingToLastKnown && !missile.LoggedCannotLocateTarget)
            {
                missile.LoggedCannotLocateTarget = true;
                PublishSalvoLostTargetLog(world, ref missile, timestamp, BuildSalvoName(missile) + " cannot locate its target. it will continue to the last known target location and use onboard sensors to search for a new target");
            }

            double dx = targetX - missile.PositionX;
            double dy = targetY - missile.PositionY;
            double distanceToTarget = Math.Sqrt((dx * dx) + (dy * dy));
            // A negative speed or time step is clamped to zero, which leaves the salvo in place
            // but still lets it detonate if it is already in range.
            double travelDistance = Math.Max(0.0, missile.MissileSpeed * time.DeltaTime);

            if (distanceToTarget > 0.0 && travelDistance > 0.0)
            {
                // The fraction is capped at 1 so the salvo never overshoots: speed 5000 over a 5 s
                // tick gives 25000 of travel, which lands exactly on a point 10000 away or covers
                // a quarter of the way to one 100000 away.
                double moveFraction = Math.Min(1.0, travelDistance / distanceToTarget);
                missile.PositionX += dx * moveFraction;
                missile.PositionY += dy * moveFraction;
            }

            // Endurance is checked after moving and after the impact check, so a salvo still
            // moves on its last tick and can detonate on that tick.
            missile.EnduranceRemaining = Math.Max(0.0, missile.EnduranceRemaining - time.DeltaTime);

            double remainingX = targetX - missile.PositionX;
            double remainingY = targetY - missile.PositionY;
            double remainingDistance = Math.Sqrt(remainingX * remainingX + remainingY * remainingY);
            // Distance is measured again after the move, so a salvo that reached its aim point
            // this tick is always within range, because the range is always above zero.
            double detonationRange = ResolveDetonationRange(missile, travelDistance);
            if (remainingDistance <= detonationRange)
            {
                CreateImpactEvent(world, entityId, missile, detonationRange);
                world.DestroyEntity(entityId);
                continue;
            }

            // Reached only when there was no detonation; the salvo disappears with no event and no
            // log.
            if (missile.EnduranceRemaining <= 0.0)
            {
                world.DestroyEntity(entityId);
                continue;
            }

            // If GetEntity returns null, this tick's changes are dropped.
            IEntityRef? writableSalvo = world.GetEntity(entityId);
            if (writableSalvo is not null)
            {
                writableSalvo.Set(missile);
            }
        }
    }

    /// <summary>
    /// Produces names such as "4x Name", using "Missile Salvo" when the design name converts to an
    /// empty string.
    /// </summary>
    private static string BuildSalvoName(MissileSalvo salvo)
    {
        string designName = salvo.OrdnanceDesignName.ToString();
        string displayName = string.IsNullOrEmpty(designName) ? "Missile Salvo" : designName;
        return $"{salvo.MissileCount}x {displayName}";
    }

    private void PublishSalvoLostTargetLog(IWorld world, ref MissileSalvo salvo, double timestamp, string message)
    {
        _events.Publish(new GameEventOccurred
        {
            EventTypeId = 234,
            Message = message,
            Category = EventCategory.MissileSalvo,
            RaceId = new EntityId(salvo.LaunchRaceEntityId, 0),
            SystemId = new EntityId(salvo.SystemEntityId, 0),
            X = salvo.PositionX,
            Y = salvo.PositionY,
            Timestamp = timestamp,
            EventDescription = "Missile Salvo Lost Target"
        });
    }

    private enum TargetResolution
    {
        LiveTarget,
        CoastingToLastKnown,
        NoTarget
    }

    /// <summary>
    /// Each live outcome also stores the coordinates as the last known target, which is the point
    /// later coasting uses. A target that still exists but is neither a locatable ship nor a fleet
    /// is handled like a lost one.
    /// </summary>
    private static TargetResolution TryResolveTarget(IWorld world, ref MissileSalvo salvo, out double x, out double y)
    {
        x = 0.0;
        y = 0.0;

        IEntityRef? targetEntity = world.GetEntity(salvo.TargetEntityId);
        // A target is gone when its entity no longer exists or is a ship flagged Destroyed; a
        // destroyed ship never reaches the fleet check below.
        bool targetGone = targetEntity is null || (targetEntity.Has<ShipInstance>() && targetEntity.Get<ShipInstance>().Destroyed);
        if (!targetGone)
        {
            if (targetEntity!.Has<ShipInstance>() && TryResolveShipPosition(world, salvo.TargetEntityId, out x, out y))
            {
                salvo.LastKnownTargetX = x;
                salvo.LastKnownTargetY = y;
                salvo.HasLastKnownTarget = true;
                return TargetResolution.LiveTarget;
            }

            // Also reached for a ship whose fleet cannot be found; that case succeeds only if the
            // ship entity itself carries a FleetComponent.
            if (targetEntity.Has<FleetComponent>())
            {
                FleetComponent fleet = targetEntity.Get<FleetComponent>();
                x = fleet.X;
                y = fleet.Y;
                salvo.LastKnownTargetX = x;
                salvo.LastKnownTargetY = y;
                salvo.HasLastKnownTarget = true;
                return TargetResolution.LiveTarget;
            }
        }

        if (TryRetarget(world, ref salvo, out x, out y))
        {
            salvo.LastKnownTargetX = x;
            salvo.LastKnownTargetY = y;
            salvo.HasLastKnownTarget = true;
            return TargetResolution.LiveTarget;
        }

        // Coasting needs both onboard sensors and an earlier recorded position, so a salvo that
        // never located its target has nothing to coast to.
        if (salvo.HasOnboardSensors && salvo.HasLastKnownTarget)
        {
            x = salvo.LastKnownTargetX;
            y = salvo.LastKnownTargetY;
            return TargetResolution.CoastingToLastKnown;
        }

        return TargetResolution.NoTarget;
    }

    /// <summary>
    /// Picks the ship nearest to the salvo, measured as squared distance to the ship's fleet
    /// position. A candidate must not be destroyed, must not belong to the launching race, must not
    /// be the launching ship, and must sit in a fleet in the salvo's system. Ships in one fleet
    /// share a position, so the strict comparison keeps the first one visited. On success the
    /// salvo's target and TargetType are overwritten through ref.
    /// </summary>
    private static bool TryRetarget(IWorld world, ref MissileSalvo salvo, out double x, out double y)
    {
        x = 0.0;
        y = 0.0;

        if (!salvo.CanRetarget)
        {
            return false;
        }

        EntityId replacementTargetId = EntityId.Invalid;
        double bestDistanceSquared = double.MaxValue;
        double bestX = 0.0;
        double bestY = 0.0;
        long launchRaceId = salvo.LaunchRaceEntityId;
        EntityId launchShipId = salvo.LaunchShipEntityId;
        long systemEntityId = salvo.SystemEntityId;
        double salvoX = salvo.PositionX;
        // The salvo's fields are copied into locals because a lambda cannot capture a ref
        // parameter.
        double salvoY = salvo.PositionY;

        world.ForEach<ShipInstance, ShipFleetRef>((shipId, ref ship, ref fleetRef) =>
        {
            if (replacementTargetId != EntityId.Invalid && ship.Destroyed)
            {
                return;
            }

            if (ship.Destroyed || ship.RaceEntityId == launchRaceId)
            {
                return;
            }

            if (shipId == launchShipId)
            {
                return;
            }

            IEntityRef? fleetEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            {
                return;
            }

            FleetComponent fleet = fleetEntity.Get<FleetComponent>();
            if (fleet.SystemEntityId != systemEntityId)
            {
                return;
            }

            double dx = fleet.X - salvoX;
            double dy = fleet.Y - salvoY;
            double distanceSquared = (dx * dx) + (dy * dy);
            if (distanceSquared < bestDistanceSquared)
            {
                replacementTargetId = shipId;
                bestDistanceSquared = distanceSquared;
                bestX = fleet.X;
                bestY = fleet.Y;
            }
        });

        if (replacementTargetId == EntityId.Invalid)
        {
            return false;
        }

        salvo.TargetEntityId = replacementTargetId;
        salvo.TargetType = 1;
        x = bestX;
        y = bestY;
        return true;
    }

    /// <summary>
    /// A ship's position is its fleet's position; the method returns false when the ship lacks
    /// ShipFleetRef or its fleet entity is missing or lacks a FleetComponent.
    /// </summary>
    private static bool TryResolveShipPosition(IWorld world, EntityId shipId, out double x, out double y)
    {
        x = 0.0;
        y = 0.0;

        IEntityRef? shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipFleetRef>())
        {
            return false;
        }

        IEntityRef? fleetEntity = world.GetEntity(new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId, 0));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return false;
        }

        FleetComponent fleet = fleetEntity.Get<FleetComponent>();
        x = fleet.X;
        y = fleet.Y;
        return true;
    }

    /// <summary>
    /// Any positive CurrentDetonationRange is used as is, and zero or negative values fall back to
    /// 1.
    /// </summary>
    private static double ResolveDetonationRange(MissileSalvo salvo, double travelDistance)
    {
        if (salvo.CurrentDetonationRange > 0)
        {
            return salvo.CurrentDetonationRange;
        }

        // Fallback: missiles detonate within 1 km of target.
        return 1.0;
    }

    /// <summary>
    /// Records the hit as a new entity that carries the salvo's fields together with the warhead
    /// values of its design.
    /// </summary>
    private static void CreateImpactEvent(IWorld world, EntityId salvoId, MissileSalvo salvo, double detonationRange)
    {
        IEntityRef impactEvent = world.CreateEntity();

        // The design is used only when the id is valid and resolves to an entity with an
        // OrdnanceDesign; otherwise default stands in for it.
        OrdnanceDesign design = salvo.OrdnanceDesignEntityId != EntityId.Invalid
            && world.GetEntity(salvo.OrdnanceDesignEntityId) is { } designEntity
            && designEntity.Has<OrdnanceDesign>()
                ? designEntity.Get<OrdnanceDesign>()
                : default;

        impactEvent.Set(new MissileImpactEvent
        {
            SalvoEntityId = salvoId,
            LaunchShipEntityId = salvo.LaunchShipEntityId,
            TargetEntityId = salvo.TargetEntityId,
            OrdnanceDesignEntityId = salvo.OrdnanceDesignEntityId,
            MissileCount = salvo.MissileCount,
            DecoyCount = salvo.DecoyCount,
            MissileSpeed = salvo.MissileSpeed,
            HitModifier = salvo.HitModifier,
            DetonationRangeKm = detonationRange,
            WarheadStrength = design.WarheadStrength,
            LaserWarheadStrength = design.LaserWarheadStrength,
            IsLaserWarhead = design.HasLaserWarhead,
        });
    }
}
