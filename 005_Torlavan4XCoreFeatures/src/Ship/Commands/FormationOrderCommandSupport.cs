/*
 * Validates and applies formation orders for a fleet entity, each public method returning a
 * success flag and a player-facing message instead of throwing. Each method resolves the fleet id
 * through the world and fails when no entity comes back or it lacks FleetComponent. Setters and
 * toggles then get the fleet's FormationOrdersComponent by reference through
 * GetOrAddFormationOrders, which creates it on first use, so their writes land in the stored
 * component. The clear methods never create the component: with none present they report success
 * and change nothing.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Commands;

internal static class FormationOrderCommandSupport
{
    /// <summary>
    /// Set the anchor (leader) fleet for a follower fleet.
    /// </summary>
    public static (bool Success, string Message) SetFormationAnchor(IWorld world, long fleetEntityId, long anchorFleetEntityId)
    {
        // Ids of zero or below are refused up front; zero is also the value ClearFormationAnchor
        // writes to mean no anchor.
        if (anchorFleetEntityId <= 0)
        {
            return (false, "Invalid anchor fleet.");
        }

        // Checked before any lookup, so a self-anchor is refused even when the id names no entity.
        if (fleetEntityId == anchorFleetEntityId)
        {
            return (false, "A fleet cannot anchor to itself.");
        }

        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        IEntityRef anchorEntity = world.GetEntity(new EntityId(anchorFleetEntityId));
        if (anchorEntity is null || !anchorEntity.Has<FleetComponent>())
        {
            return (false, "Anchor entity is not a fleet.");
        }

        // Validate anchor is owned by same race
        long followerRace = fleetEntity.Get<FleetComponent>().RaceEntityId;
        long anchorRace = anchorEntity.Get<FleetComponent>().RaceEntityId;

        // Both fleets must carry the same RaceEntityId; for example a follower of race 7 and an
        // anchor of race 9 fail here before any orders are written.
        if (followerRace != anchorRace)
        {
            return (false, "Anchor fleet must belong to the same race.");
        }

        // Only the anchor id is written; distance, bearing and the other order fields keep their
        // earlier values, or the values of a newly created component.
        ref FormationOrdersComponent orders = ref GetOrAddFormationOrders(world, fleetEntity);
        orders.AnchorFleetEntityId = anchorFleetEntityId;

        string anchorName = anchorEntity.Get<FleetComponent>().Name.ToString();
        return (true, $"Anchor fleet set to '{anchorName}'.");
    }

    /// <summary>
    /// Clear the anchor fleet, reverting to independent behavior.
    /// </summary>
    public static (bool Success, string Message) ClearFormationAnchor(IWorld world, long fleetEntityId)
    {
        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        // No component means there is nothing to clear, which counts as success rather than
        // failure.
        if (!fleetEntity.Has<FormationOrdersComponent>())
        {
            return (true, "No formation orders to clear.");
        }

        ref FormationOrdersComponent orders = ref fleetEntity.Get<FormationOrdersComponent>();
        // Clearing the anchor also zeroes distance and bearing, but leaves the threat and the
        // three behavior flags untouched.
        orders.AnchorFleetEntityId = 0;
        orders.FormationDistance = 0;
        orders.FormationBearingOffset = 0;

        return (true, "Anchor fleet cleared.");
    }

    /// <summary>
    /// Set a specific threat entity to prioritize in combat.
    /// </summary>
    public static (bool Success, string Message) SetFormationThreat(IWorld world, long fleetEntityId, long threatEntityId)
    {
        // Same zero-or-below rule as the anchor id; zero is the cleared value written by
        // ClearFormationThreat.
        if (threatEntityId <= 0)
        {
            return (false, "Invalid threat entity.");
        }

        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        // Verify threat entity exists and is valid (contact or fleet)
        IEntityRef threatEntity = world.GetEntity(new EntityId(threatEntityId));
        if (threatEntity is null)
        {
            return (false, "Threat entity does not exist.");
        }

        // An existing entity qualifies as a threat only if it is a sensor contact or a fleet;
        // anything else is refused.
        if (!threatEntity.Has<SensorContact>() && !threatEntity.Has<FleetComponent>())
        {
            return (false, "Threat entity is not a valid target.");
        }

        // Only SpecificThreatEntityId changes; the anchor and other fields stay as they were.
        ref FormationOrdersComponent orders = ref GetOrAddFormationOrders(world, fleetEntity);
        orders.SpecificThreatEntityId = threatEntityId;

        return (true, $"Specific threat set.");
    }

    /// <summary>
    /// Clear the specific threat entity.
    /// </summary>
    public static (bool Success, string Message) ClearFormationThreat(IWorld world, long fleetEntityId)
    {
        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        if (!fleetEntity.Has<FormationOrdersComponent>())
        {
            return (true, "No formation orders to clear.");
        }

        ref FormationOrdersComponent orders = ref fleetEntity.Get<FormationOrdersComponent>();
        orders.SpecificThreatEntityId = 0;

        return (true, "Specific threat cleared.");
    }

    /// <summary>
    /// Set the formation distance in kilometers.
    /// </summary>
    public static (bool Success, string Message) SetFormationDistance(IWorld world, long fleetEntityId, int distanceKm)
    {
        // Zero is accepted; only negative values are refused, and no upper bound is applied.
        if (distanceKm < 0)
        {
            return (false, "Distance must be non-negative.");
        }

        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        ref FormationOrdersComponent orders = ref GetOrAddFormationOrders(world, fleetEntity);
        orders.FormationDistance = distanceKm;

        return (true, $"Formation distance set to {distanceKm} km.");
    }

    /// <summary>
    /// Set the bearing offset in degrees relative to anchor course.
    /// </summary>
    public static (bool Success, string Message) SetFormationBearing(IWorld world, long fleetEntityId, int bearingDegrees)
    {
        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        // Normalize to 0-359
        int normalizedBearing = ((bearingDegrees % 360) + 360) % 360;

        // The stored value is the normalized bearing computed above: the double modulo brings
        // negatives into 0 to 359, e.g. -90 % 360 = -90, plus 360 = 270, % 360 = 270, and 725
        // gives 5.
        ref FormationOrdersComponent orders = ref GetOrAddFormationOrders(world, fleetEntity);
        orders.FormationBearingOffset = normalizedBearing;

        return (true, $"Bearing offset set to {normalizedBearing}°.");
    }

    /// <summary>
    /// Toggle guard-nearest-hostile-warship behavior.
    /// </summary>
    public static (bool Success, string Message) ToggleGuardWarship(IWorld world, long fleetEntityId)
    {
        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        ref FormationOrdersComponent orders = ref GetOrAddFormationOrders(world, fleetEntity);
        // Flips whatever value is stored, so two calls restore the original state; the message
        // reports the state after the flip.
        orders.GuardNearestHostileWarship = !orders.GuardNearestHostileWarship;
        string state = orders.GuardNearestHostileWarship ? "enabled" : "disabled";

        return (true, $"Guard vs hostile warship {state}.");
    }

    /// <summary>
    /// Toggle guard-nearest-hostile-contact behavior.
    /// </summary>
    public static (bool Success, string Message) ToggleGuardContact(IWorld world, long fleetEntityId)
    {
        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        ref FormationOrdersComponent orders = ref GetOrAddFormationOrders(world, fleetEntity);
        // Same flip-and-report pattern as ToggleGuardWarship, applied to the contact flag.
        orders.GuardNearestHostileContact = !orders.GuardNearestHostileContact;
        string state = orders.GuardNearestHostileContact ? "enabled" : "disabled";

        return (true, $"Guard vs hostile contact {state}.");
    }

    /// <summary>
    /// Toggle whether follower fleets use the anchor's destination.
    /// </summary>
    public static (bool Success, string Message) ToggleAnchorDestination(IWorld world, long fleetEntityId)
    {
        IEntityRef fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return (false, "Selected entity is not a fleet.");
        }

        ref FormationOrdersComponent orders = ref GetOrAddFormationOrders(world, fleetEntity);
        // Same pattern again; the flag lives on this fleet's own orders, not on its anchor's.
        orders.UseAnchorDestination = !orders.UseAnchorDestination;
        string state = orders.UseAnchorDestination ? "enabled" : "disabled";

        return (true, $"Use anchor destination {state}.");
    }

    /// <summary>
    /// Adds the component seeded with this fleet's own id when it is absent, then returns a
    /// reference to the stored copy so callers change it in place; a by-value copy would leave the
    /// entity unchanged.
    /// </summary>
    private static ref FormationOrdersComponent GetOrAddFormationOrders(IWorld world, IEntityRef fleetEntity)
    {
        if (!fleetEntity.Has<FormationOrdersComponent>())
        {
            fleetEntity.Set(new FormationOrdersComponent { FleetEntityId = fleetEntity.Id.Id });
        }

        return ref fleetEntity.Get<FormationOrdersComponent>();
    }
}
