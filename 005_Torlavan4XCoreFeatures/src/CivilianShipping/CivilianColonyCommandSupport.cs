/*
 * Applies Civilian Management commands to whichever colony the colony management UI state has
 * selected. Each entry point first resolves that colony through TryGetSelectedColony and does
 * nothing if there is no UI state component, no selection, or no matching entity. Destination
 * commands write a ColonistDestination that carries a manual override flag, and the toggles add or
 * remove marker components. Turning military restriction on also cancels the orders of every
 * civilian ship whose source or destination is that colony and sets those ships to Idle.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Systems;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.CivilianShipping
{
    /// <summary>
    /// Handles command button interactions in the Civilian Management UI.
    /// </summary>
    internal static class CivilianColonyCommandSupport
    {
        internal static void SetColonistDestination(IWorld world, object payload)
        {
            var colonyEntity = TryGetSelectedColony(world);
            if (colonyEntity == null) return;

            var value = UiPayloadParser.TryParseSelectValue(payload);
            if (!int.TryParse(value, out var destinationIndex)) return;

            // Only indexes 0 to 2 are accepted. A parsed value such as -1 or 3 is dropped before
            // it can be cast to ColonistDestinationType.
            if (destinationIndex < 0 || destinationIndex > 2) return;

            if (colonyEntity.Has<ColonistDestination>())
            {
                // The existing component is changed and then written back with Set, so any other
                // fields it holds are kept.
                var dest = colonyEntity.Get<ColonistDestination>();
                dest.Value = (ColonistDestinationType)destinationIndex;
                dest.ManualOverride = true;
                colonyEntity.Set(dest);
            }
            else
            {
                colonyEntity.Set(new ColonistDestination
                {
                    Value = (ColonistDestinationType)destinationIndex,
                    ManualOverride = true
                });
            }
        }

        internal static void ClearColonistDestinationOverride(IWorld world)
        {
            var colonyEntity = TryGetSelectedColony(world);
            if (colonyEntity == null) return;

            if (colonyEntity.Has<ColonistDestination>())
            {
                var dest = colonyEntity.Get<ColonistDestination>();
                // Only the override flag is cleared. Value keeps the last chosen destination.
                dest.ManualOverride = false;
                colonyEntity.Set(dest);
            }
        }

        internal static void ToggleMilitaryRestricted(IWorld world, bool isChecked)
        {
            var colonyEntity = TryGetSelectedColony(world);
            if (colonyEntity == null) return;

            if (isChecked)
            {
                // Ships are diverted only when the marker is first added. Checking a colony that
                // is already restricted does not scan the ships again.
                if (!colonyEntity.Has<MilitaryRestrictedColony>())
                {
                    colonyEntity.Set(new MilitaryRestrictedColony());
                    DivertCivilianShipsFromColony(world, colonyEntity.Id);
                }
            }
            else
            {
                if (colonyEntity.Has<MilitaryRestrictedColony>())
                {
                    // Removing the marker does not restore orders that were cancelled while the
                    // colony was restricted.
                    colonyEntity.Remove<MilitaryRestrictedColony>();
                }
            }
        }

        private static void DivertCivilianShipsFromColony(IWorld world, EntityId colonyId)
        {
            world.ForEach((EntityId shipId, ref CivilianShip ship, ref CivilianShipOrder order, ref ShipFleetRef fleetRef) =>
            {
                var src = order.SourceColonyEntityId;
                var dst = order.DestinationColonyEntityId;

                // Orders store bare numeric colony ids, so the check compares against colonyId.Id.
                // A ship matches if either end of its route is this colony.
                if (src != colonyId.Id && dst != colonyId.Id) return;

                var shipEntity = world.GetEntity(shipId);
                if (shipEntity == null) return;

                // A fleet id of zero or below means the ship has no fleet. Any other id is rebuilt
                // with generation 0, and its waypoints are cleared so none from the cancelled
                // route remain.
                var fleetId = fleetRef.FleetEntityId <= 0 ? EntityId.Invalid : new EntityId(fleetRef.FleetEntityId, 0);
                if (fleetId != EntityId.Invalid)
                {
                    CivilianWaypointSupport.ClearFleetWaypoints(world, fleetId);
                }

                // The order and the source claim are removed and the state is set to Idle
                // together, so the ship is left with no trip in progress.
                shipEntity.Remove<CivilianShipOrder>();
                shipEntity.Remove<CivilianSourceClaim>();
                shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.Idle });
            });
        }

        internal static void ToggleColonyAutoRefuel(IWorld world, bool isChecked)
        {
            var colonyEntity = TryGetSelectedColony(world);
            if (colonyEntity == null) return;

            if (isChecked)
            {
                if (!colonyEntity.Has<ColonyAutoRefuelDestination>())
                {
                    colonyEntity.Set(new ColonyAutoRefuelDestination());
                }
            }
            else if (colonyEntity.Has<ColonyAutoRefuelDestination>())
            {
                colonyEntity.Remove<ColonyAutoRefuelDestination>();
            }
        }

        private static IEntityRef? TryGetSelectedColony(IWorld world)
        {
            var uiStateEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
            var uiEntity = world.GetEntity(uiStateEntityId);
            if (uiEntity == null || !uiEntity.Has<ColonyManagementUiStateComponent>()) return null;

            var selectedColonyId = uiEntity.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
            if (selectedColonyId == EntityId.Invalid) return null;

            // Only the numeric part of the selected id is kept, and it is paired with generation 0
            // for the lookup, as the fleet id is above.
            var entityId = new EntityId(selectedColonyId.Id, 0);
            return world.GetEntity(entityId);
        }
    }
}
