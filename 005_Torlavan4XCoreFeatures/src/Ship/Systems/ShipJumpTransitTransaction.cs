/*
 * Holds the outcome of checking a jump transit, which is either a failure with a reason or a
 * success carrying the destination, escort, fleet ships and squadron plans, along with per-ship
 * profile data. Results come from the two factory methods, which keep the Success flag and
 * FailureReason consistent.
 */
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Ship.Systems;

    internal readonly record struct JumpTransitValidationResult(
        bool Success,
        string FailureReason,
        EntityId DestinationJumpPointId,
        bool LinkEstablished,
        bool IsUnexploredTransit,
        EntityId EscortFleetId,
        EntityId EscortShipId,
        List<EntityId> FleetShipIds,
        List<JumpTransitSquadronPlan> SquadronPlans)
    {
        /// <summary>
        /// A failure sets every id to EntityId.Invalid, both flags to false and both lists to new
        /// empty lists, so callers should check Success before reading other fields.
        /// </summary>
        public static JumpTransitValidationResult Failure(string reason)
        {
            return new JumpTransitValidationResult(
                false,
                reason,
                EntityId.Invalid,
                false,
                false,
                EntityId.Invalid,
                EntityId.Invalid,
                [],
                []);
        }

        /// <summary>
        /// A success has an empty FailureReason; the given lists are held by reference, so later
        /// changes to them show through the result.
        /// </summary>
        public static JumpTransitValidationResult CreateSuccess(
            EntityId destinationJumpPointId,
            bool linkEstablished,
            bool isUnexploredTransit,
            EntityId escortFleetId,
            EntityId escortShipId,
            List<EntityId> fleetShipIds,
            List<JumpTransitSquadronPlan> squadronPlans)
        {
            return new JumpTransitValidationResult(
                true,
                string.Empty,
                destinationJumpPointId,
                linkEstablished,
                isUnexploredTransit,
                escortFleetId,
                escortShipId,
                fleetShipIds,
                squadronPlans);
        }
    }

    internal readonly record struct JumpTransitSquadronPlan(
        EntityId JumpShipId,
        int MaxSquadronSize,
        List<EntityId> ShipIds);

    internal readonly record struct TransitShipProfile(
        EntityId ShipId,
        EntityId FleetId,
        double SizeTons,
        bool IsCommercial,
        bool HasJumpDrive,
        double JumpDriveCapacity,
        int JumpSquadronCount,
        bool CommercialJumpDrive,
        int CrewTotal,
        double TransitBlockDuration);
