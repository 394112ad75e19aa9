/*
 * Decides whether a fleet parked at a jump point may start a jump transit. On success it returns
 * the destination, whether a link or first transit results, the ships that move, and either an
 * escort ship or squadron plans. Ship data is read once into TransitShipProfile values, and the
 * escort and squadron rules work only on those profiles. A standard transit needs a gate, or an
 * escort ship from this fleet or from a same-race fleet at the point; a squadron transit splits
 * the fleet among its own military jump ships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Validates whether a fleet is eligible to begin a jump transit.
/// </summary>
internal sealed class JumpTransitValidationService
{
    /// <summary>
    /// Validate runs its checks in a fixed order and returns at the first failure. The jump-shock
    /// check comes before the destination lookup, so a blocked fleet never triggers the jump point
    /// search. Most failures carry a fixed message; the profile and squadron failures take their
    /// text from the helpers.
    /// </summary>
    public JumpTransitValidationResult Validate(IWorld world, EntityId fleetId, EntityId sourceJumpPointId, TransitType transitType)
    {
        var fleetRef = world.GetEntity(fleetId);
        if (fleetRef == null || !fleetRef.Has<FleetComponent>())
        {
            return JumpTransitValidationResult.Failure("Fleet no longer exists");
        }

        var sourceJumpPointRef = world.GetEntity(sourceJumpPointId);
        if (sourceJumpPointRef == null || !sourceJumpPointRef.Has<JumpPointComponent>())
        {
            return JumpTransitValidationResult.Failure("Waypoint is not a jump point");
        }

        var fleet = fleetRef.Get<FleetComponent>();
        var sourceJumpPoint = sourceJumpPointRef.Get<JumpPointComponent>();
        // Both sides are normalized so only the id number decides equality, and an invalid id or a
        // raw value of 0 or less becomes Invalid.
        if (NormalizeEntityId(fleet.SystemEntityId) != NormalizeEntityId(sourceJumpPoint.SystemEntityId))
        {
            return JumpTransitValidationResult.Failure("Fleet and jump point are in different systems");
        }

        // The fleet must be within a Euclidean distance of 1.0 of the point. A fleet at (0, 1)
        // with the point at (0, 0) is exactly 1.0 away and passes, while (1, 1) is about 1.41 away
        // and fails.
        if (CalculateDistance(fleet.X, fleet.Y, sourceJumpPoint.X, sourceJumpPoint.Y) > 1.0)
        {
            return JumpTransitValidationResult.Failure("Fleet must be at the jump point to transit");
        }

        // A single ship without fleet or class data fails the whole fleet rather than being left
        // behind.
        if (!TryCollectFleetShipProfiles(world, fleetId, out var fleetShipProfiles, out var fleetProfileFailure))
        {
            return JumpTransitValidationResult.Failure(fleetProfileFailure);
        }

        // The collector returns success with an empty list, so emptiness is checked here.
        if (fleetShipProfiles.Count == 0)
        {
            return JumpTransitValidationResult.Failure("Fleet has no ships to transit");
        }

        // One ship with any transit block left stops the entire fleet.
        if (fleetShipProfiles.Any(profile => profile.TransitBlockDuration > 0.0))
        {
            return JumpTransitValidationResult.Failure("Jump shock prevents another transit");
        }

        if (!TryResolveDestinationJumpPoint(world, sourceJumpPointId, in sourceJumpPoint, out var destinationJumpPointId, out var linkEstablished))
        {
            return JumpTransitValidationResult.Failure("Destination jump point is unknown");
        }

        var raceId = NormalizeEntityId(fleet.RaceEntityId);
        // A transit counts as first when it establishes a link, or when the fleet's race has no
        // explored survey record for the destination point.
        var firstTransit = linkEstablished || !HasExploredSurveyState(world, raceId, destinationJumpPointId);
        // All fleet ships move in both transit types, in the order the world enumerated them.
        var transitShipIds = fleetShipProfiles.Select(profile => profile.ShipId).ToList();

        switch (transitType)
        {
            case TransitType.Standard:
                // A strong enough gate or the auto gate setting lets the fleet through with no
                // escort, so both escort ids are Invalid and no squadron plans are made.
                if (IsGateBypassEnabled(world, in sourceJumpPoint))
                {
                    return JumpTransitValidationResult.CreateSuccess(
                        destinationJumpPointId,
                        linkEstablished,
                        firstTransit,
                        EntityId.Invalid,
                        EntityId.Invalid,
                        transitShipIds,
                        new List<JumpTransitSquadronPlan>());
                }

                if (TryFindStandardEscortCandidate(world, fleetId, raceId, in sourceJumpPoint, fleetShipProfiles, out var escortCandidate))
                {
                    return JumpTransitValidationResult.CreateSuccess(
                        destinationJumpPointId,
                        linkEstablished,
                        firstTransit,
                        escortCandidate.FleetId,
                        escortCandidate.ShipId,
                        transitShipIds,
                        new List<JumpTransitSquadronPlan>());
                }

                return JumpTransitValidationResult.Failure("No same-race jump ship at the jump point can escort this fleet");
            case TransitType.Squadron:
                // The squadron branch does not look at gates or outside escorts; it relies only on
                // the fleet's own jump ships.
                if (TryBuildSquadronPlans(fleetShipProfiles, out var squadronPlans, out var squadronFailure))
                {
                    return JumpTransitValidationResult.CreateSuccess(
                        destinationJumpPointId,
                        linkEstablished,
                        firstTransit,
                        EntityId.Invalid,
                        EntityId.Invalid,
                        transitShipIds,
                        squadronPlans);
                }

                return JumpTransitValidationResult.Failure(squadronFailure);
            default:
                return JumpTransitValidationResult.Failure("Unsupported transit type");
        }
    }

    /// <summary>
    /// Builds the per-ship data that every escort and squadron rule uses. It fails when the ship
    /// lacks a fleet or class reference, when its fleet id normalizes to Invalid, or when its class
    /// entity lacks ShipClass or ShipClassStats. A ship without JumpShock gets a transit block of
    /// 0, and a negative block is raised to 0.
    /// </summary>
    internal static bool TryResolveShipProfile(IWorld world, EntityId shipId, out TransitShipProfile profile)
    {
        profile = default;
        var shipRef = world.GetEntity(shipId);
        if (shipRef == null || !shipRef.Has<ShipFleetRef>() || !shipRef.Has<ShipClassRef>())
        {
            return false;
        }

        var fleetRef = shipRef.Get<ShipFleetRef>();
        var shipClassRef = shipRef.Get<ShipClassRef>();
        var fleetEntityId = NormalizeEntityId(fleetRef.FleetEntityId);
        var classRef = world.GetEntity(NormalizeEntityId(shipClassRef.ClassEntityId));
        if (fleetEntityId == EntityId.Invalid
            || classRef == null
            || !classRef.Has<ShipClass>()
            || !classRef.Has<ShipClassStats>())
        {
            return false;
        }

        var shipClass = classRef.Get<ShipClass>();
        var shipStats = classRef.Get<ShipClassStats>();
        var transitBlockDuration = shipRef.Has<JumpShock>()
            ? Math.Max(0.0, shipRef.Get<JumpShock>().TransitBlockDuration)
            : 0.0;

        // Class TotalSize is scaled by 50 for the profile size; a TotalSize of 20 gives 1000.
        profile = new TransitShipProfile(
            shipId,
            fleetEntityId,
            shipClass.TotalSize * 50.0,
            shipClass.Commercial,
            shipStats.HasJumpDrive,
            shipStats.JumpDriveCapacity,
            shipStats.JumpSquadronCount,
            shipStats.CommercialJumpDrive,
            shipStats.CrewTotal,
            transitBlockDuration);
        return true;
    }

    /// <summary>
    /// Scans every ShipFleetRef in the world and keeps ships whose raw fleet id equals the fleet's
    /// Id. The scan runs to the end even after a bad ship, but any bad ship discards all profiles
    /// and returns false. A fleet with no ships returns true with an empty list.
    /// </summary>
    private static bool TryCollectFleetShipProfiles(
        IWorld world,
        EntityId fleetId,
        out List<TransitShipProfile> fleetShipProfiles,
        out string failureReason)
    {
        var profiles = new List<TransitShipProfile>();
        var invalidProfileFound = false;
        failureReason = string.Empty;
        world.ForEach<ShipFleetRef>((EntityId shipId, ref ShipFleetRef fleetRef) =>
        {
            if (fleetRef.FleetEntityId != fleetId.Id)
            {
                return;
            }

            if (!TryResolveShipProfile(world, shipId, out var profile))
            {
                invalidProfileFound = true;
                return;
            }

            profiles.Add(profile);
        });

        if (invalidProfileFound)
        {
            failureReason = "Fleet contains ships without jump transit class data";
            fleetShipProfiles = new List<TransitShipProfile>();
            return false;
        }

        fleetShipProfiles = profiles;
        return true;
    }

    /// <summary>
    /// An existing linked jump point is used directly, and linkEstablished is set only when that
    /// point does not link back, meaning its own link is 0. If the link is unset or its entity is
    /// gone, the jump points of the linked system are searched instead, and any match there counts
    /// as a newly established link. The method fails when the source names no linked system or that
    /// system has no jump points.
    /// </summary>
    private static bool TryResolveDestinationJumpPoint(
        IWorld world,
        EntityId sourceJumpPointId,
        in JumpPointComponent sourceJumpPoint,
        out EntityId destinationJumpPointId,
        out bool linkEstablished)
    {
        destinationJumpPointId = NormalizeEntityId(sourceJumpPoint.LinkedJumpPointEntityId);
        linkEstablished = false;

        if (destinationJumpPointId != EntityId.Invalid)
        {
            var linkedJumpPointRef = world.GetEntity(destinationJumpPointId);
            if (linkedJumpPointRef != null && linkedJumpPointRef.Has<JumpPointComponent>())
            {
                var linkedJumpPoint = linkedJumpPointRef.Get<JumpPointComponent>();
                linkEstablished = linkedJumpPoint.LinkedJumpPointEntityId == 0;
                return true;
            }
        }

        var linkedSystemId = NormalizeEntityId(sourceJumpPoint.LinkedSystemEntityId);
        if (linkedSystemId == EntityId.Invalid)
        {
            destinationJumpPointId = EntityId.Invalid;
            return false;
        }

        var sourceSystemId = NormalizeEntityId(sourceJumpPoint.SystemEntityId);
        var sourceJumpPointIdValue = sourceJumpPointId.Id;
        var linkedSystemIdValue = linkedSystemId.Id;
        var sourceSystemIdValue = sourceSystemId;
        var reciprocalCandidate = EntityId.Invalid;
        var bestCandidate = EntityId.Invalid;
        world.ForEach<JumpPointComponent>((EntityId candidateId, ref JumpPointComponent candidate) =>
        {
            if (candidate.SystemEntityId != linkedSystemIdValue)
            {
                return;
            }

            var normalizedCandidateId = NormalizeEntityId(candidateId.Id);
            // A candidate that links back to the source point or to the source's system is
            // preferred. When several do, the last one enumerated wins; among the others, only the
            // first one seen is kept.
            if (candidate.LinkedJumpPointEntityId == sourceJumpPointIdValue
                || NormalizeEntityId(candidate.LinkedSystemEntityId) == sourceSystemIdValue)
            {
                reciprocalCandidate = normalizedCandidateId;
                return;
            }

            if (bestCandidate == EntityId.Invalid)
            {
                bestCandidate = normalizedCandidateId;
            }
        });

        destinationJumpPointId = reciprocalCandidate != EntityId.Invalid ? reciprocalCandidate : bestCandidate;

        if (destinationJumpPointId == EntityId.Invalid)
        {
            return false;
        }

        linkEstablished = true;
        return true;
    }

    /// <summary>
    /// Returns true when any survey record for this race and jump point, compared by raw Id, is
    /// marked explored; the walk always visits every record.
    /// </summary>
    private static bool HasExploredSurveyState(IWorld world, EntityId raceId, EntityId jumpPointId)
    {
        var explored = false;
        world.ForEach<JumpPointSurveyState>((EntityId _, ref JumpPointSurveyState state) =>
        {
            if (!explored
                && state.FactionEntityId == raceId.Id
                && state.JumpPointEntityId == jumpPointId.Id
                && state.Explored)
            {
                explored = true;
            }
        });

        return explored;
    }

    /// <summary>
    /// A gate strength of 1000 or more bypasses escorts on its own; otherwise the setting counts as
    /// on if any GameSettingsComponent in the world has AutoJumpGates set.
    /// </summary>
    private static bool IsGateBypassEnabled(IWorld world, in JumpPointComponent sourceJumpPoint)
    {
        if (sourceJumpPoint.JumpGateStrength >= 1000)
        {
            return true;
        }

        var autoJumpGates = false;
        world.ForEach<GameSettingsComponent>((EntityId _, ref GameSettingsComponent settings) =>
        {
            if (!autoJumpGates && settings.AutoJumpGates)
            {
                autoJumpGates = true;
            }
        });

        return autoJumpGates;
    }

    /// <summary>
    /// Tries four pools in a fixed order and returns the first match: this fleet's military drives,
    /// this fleet's commercial drives, then the same two for other same-race fleets at the point.
    /// Every candidate must still be able to carry every ship of the transiting fleet, including
    /// itself when it belongs to that fleet.
    /// </summary>
    private static bool TryFindStandardEscortCandidate(
        IWorld world,
        EntityId currentFleetId,
        EntityId raceId,
        in JumpPointComponent sourceJumpPoint,
        IReadOnlyCollection<TransitShipProfile> fleetShipProfiles,
        out TransitShipProfile escortCandidate)
    {
        if (TryFindEscortCandidate(fleetShipProfiles.Where(profile => profile.FleetId.Id == currentFleetId.Id && !profile.CommercialJumpDrive).ToList(), fleetShipProfiles, out escortCandidate))
        {
            return true;
        }

        if (TryFindEscortCandidate(fleetShipProfiles.Where(profile => profile.FleetId.Id == currentFleetId.Id && profile.CommercialJumpDrive).ToList(), fleetShipProfiles, out escortCandidate))
        {
            return true;
        }

        var colocatedCandidates = CollectColocatedEscortCandidates(world, currentFleetId, raceId, in sourceJumpPoint);
        if (TryFindEscortCandidate(colocatedCandidates.Where(profile => !profile.CommercialJumpDrive).ToList(), fleetShipProfiles, out escortCandidate))
        {
            return true;
        }

        return TryFindEscortCandidate(colocatedCandidates.Where(profile => profile.CommercialJumpDrive).ToList(), fleetShipProfiles, out escortCandidate);
    }

    /// <summary>
    /// Gathers ships from other fleets of the same race in the same system within 1.0 of the jump
    /// point. Unlike the fleet's own ships, a colocated ship with missing class data is skipped
    /// without failing.
    /// </summary>
    private static List<TransitShipProfile> CollectColocatedEscortCandidates(
        IWorld world,
        EntityId currentFleetId,
        EntityId raceId,
        in JumpPointComponent sourceJumpPoint)
    {
        var candidates = new List<TransitShipProfile>();
        var raceIdValue = raceId.Id;
        var sourceSystemEntityId = sourceJumpPoint.SystemEntityId;
        var sourceX = sourceJumpPoint.X;
        var sourceY = sourceJumpPoint.Y;
        var colocatedFleetIds = new HashSet<long>();
        world.ForEach<FleetComponent>((EntityId fleetId, ref FleetComponent fleet) =>
        {
            if (fleetId == currentFleetId
                || fleet.RaceEntityId != raceIdValue
                || fleet.SystemEntityId != sourceSystemEntityId)
            {
                return;
            }

            if (CalculateDistance(fleet.X, fleet.Y, sourceX, sourceY) <= 1.0)
            {
                colocatedFleetIds.Add(fleetId.Id);
            }
        });

        // With no nearby fleet, the ship scan is skipped.
        if (colocatedFleetIds.Count == 0)
        {
            return new List<TransitShipProfile>();
        }

        world.ForEach<ShipFleetRef>((EntityId shipId, ref ShipFleetRef fleetRef) =>
        {
            if (!colocatedFleetIds.Contains(fleetRef.FleetEntityId))
            {
                return;
            }

            if (TryResolveShipProfile(world, shipId, out var profile))
            {
                candidates.Add(profile);
            }
        });

        return candidates;
    }

    /// <summary>
    /// Candidates are tried from the largest jump drive capacity down, with ties broken by more
    /// squadron slots, so the first ship to pass both checks has the most capacity.
    /// </summary>
    private static bool TryFindEscortCandidate(
        IReadOnlyCollection<TransitShipProfile> candidates,
        IReadOnlyCollection<TransitShipProfile> fleetShipProfiles,
        out TransitShipProfile escortCandidate)
    {
        foreach (var candidate in candidates
                     .OrderByDescending(profile => profile.JumpDriveCapacity)
                     .ThenByDescending(profile => profile.JumpSquadronCount))
        {
            if (!IsStandardEscortCandidate(in candidate))
            {
                continue;
            }

            if (!CanEscortFleet(in candidate, fleetShipProfiles))
            {
                continue;
            }

            escortCandidate = candidate;
            return true;
        }

        escortCandidate = default;
        return false;
    }

    /// <summary>
    /// A candidate needs a jump drive large enough for its own size and no transit block left, so a
    /// colocated escort must also fit its own drive.
    /// </summary>
    private static bool IsStandardEscortCandidate(in TransitShipProfile candidate)
    {
        return candidate.HasJumpDrive
               && candidate.JumpDriveCapacity >= candidate.SizeTons
               && candidate.TransitBlockDuration <= 0.0;
    }

    private static bool CanEscortFleet(in TransitShipProfile candidate, IReadOnlyCollection<TransitShipProfile> targetShips)
    {
        foreach (var targetShip in targetShips)
        {
            if (!CanEscortShip(in candidate, in targetShip))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A drive carries a ship when its capacity is at least the ship's size. A commercial drive
    /// carries only commercial ships, while a military drive carries either kind.
    /// </summary>
    private static bool CanEscortShip(in TransitShipProfile candidate, in TransitShipProfile target)
    {
        if (!candidate.HasJumpDrive || candidate.JumpDriveCapacity < target.SizeTons)
        {
            return false;
        }

        if (candidate.CommercialJumpDrive && !target.IsCommercial)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Makes one squadron per usable military jump ship, and each jump ship takes the first slot of
    /// its own squadron. The remaining ships are placed largest first into the squadron with the
    /// biggest drive that can carry them and still has free slots, with ties going to more free
    /// slots. Placement is greedy and never revisited, so one ship that fits nowhere fails the
    /// whole plan.
    /// </summary>
    private static bool TryBuildSquadronPlans(
        IReadOnlyCollection<TransitShipProfile> fleetShipProfiles,
        out List<JumpTransitSquadronPlan> squadronPlans,
        out string failureReason)
    {
        var jumpShips = fleetShipProfiles
            .Where(profile => profile.HasJumpDrive
                              && !profile.CommercialJumpDrive
                              && profile.JumpDriveCapacity >= profile.SizeTons
                              && profile.JumpSquadronCount > 0
                              && profile.TransitBlockDuration <= 0.0)
            .OrderByDescending(profile => profile.JumpDriveCapacity)
            .ThenByDescending(profile => profile.JumpSquadronCount)
            .ToList();

        if (jumpShips.Count == 0)
        {
            squadronPlans = new List<JumpTransitSquadronPlan>();
            failureReason = "Squadron transit requires a military jump drive";
            return false;
        }

        // Total slots are the sum of the squadron counts, and every ship, jump ships included,
        // needs one. Jump ships with counts 3 and 2 give 5 slots, so a 6-ship fleet fails here.
        var totalCapacity = jumpShips.Sum(profile => Math.Max(1, profile.JumpSquadronCount));
        if (fleetShipProfiles.Count > totalCapacity)
        {
            squadronPlans = new List<JumpTransitSquadronPlan>();
            failureReason = "The fleet is too large for squadron transit";
            return false;
        }

        var squadronPlanBuilders = jumpShips
            .Select(profile => new SquadronPlanBuilder(profile))
            .ToList();
        var assignedShipIds = new HashSet<long>();
        foreach (var builder in squadronPlanBuilders)
        {
            // Jump ships are placed first, so each uses a slot in its own squadron and is left out
            // of the pass below.
            builder.ShipIds.Add(builder.JumpShip.ShipId);
            assignedShipIds.Add(builder.JumpShip.ShipId.Id);
        }

        foreach (var ship in fleetShipProfiles
                     .Where(profile => !assignedShipIds.Contains(profile.ShipId.Id))
                     .OrderByDescending(profile => profile.SizeTons)
                     .ToList())
        {
            var assignedBuilder = squadronPlanBuilders
                .Where(builder => builder.RemainingSlots > 0 && CanEscortShip(builder.JumpShip, ship))
                .OrderByDescending(builder => builder.JumpShip.JumpDriveCapacity)
                .ThenByDescending(builder => builder.RemainingSlots)
                .FirstOrDefault();

            if (assignedBuilder == null)
            {
                squadronPlans = new List<JumpTransitSquadronPlan>();
                failureReason = $"Ship {ship.ShipId.Id} cannot be assigned to a squadron jump ship";
                return false;
            }

            assignedBuilder.ShipIds.Add(ship.ShipId);
        }

        squadronPlans = squadronPlanBuilders
            .Select(builder => new JumpTransitSquadronPlan(builder.JumpShip.ShipId, builder.JumpShip.JumpSquadronCount, builder.ShipIds))
            .ToList();
        failureReason = string.Empty;
        return true;
    }

    private static double CalculateDistance(double leftX, double leftY, double rightX, double rightY)
    {
        var x = rightX - leftX;
        var y = rightY - leftY;
        return Math.Sqrt((x * x) + (y * y));
    }

    /// <summary>
    /// Both overloads keep only the id number, with 0 as the second field, and map Invalid or raw
    /// values of 0 or less to Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    private static EntityId NormalizeEntityId(long rawEntityId)
    {
        return rawEntityId <= 0 ? EntityId.Invalid : new EntityId(rawEntityId, 0);
    }
}
