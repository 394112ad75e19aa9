/*
 * Moves designed components between ships and colonies, for one ship or for every ship in a fleet.
 * Each single-ship request goes through ValidateOrExecute, which checks the ship, fleet and colony
 * and the shuttle access, then builds a transfer plan. The plan is applied only when changes are
 * requested, so a Validate call and its matching Try call take the same path and give the same
 * failures. Fleet requests find member ships by scanning every ShipFleetRef. Validation stops at
 * the first ship that passes, while execution runs every ship and adds up what moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    /// <summary>
    /// Performs explicit ship/colony component cargo transfers.
    /// </summary>
    internal static class ComponentCargoOperationService
    {
        /// <summary>
        /// True when at least one ship has 2500 or more free cargo space, which is the amount
        /// BuildLoadPlan needs to fit one whole unit.
        /// </summary>
        public static bool FleetHasComponentCargoCapacity(IWorld world, EntityId fleetId)
        {
            return CollectFleetShips(world, fleetId)
                .Any(shipId => CargoCapacityCalculator.FreeSpace(world, shipId) >= 2500d);
        }

        /// <summary>
        /// This counts cargo entries, not quantities, so it is true for any ship whose cargo holds
        /// at least one entry.
        /// </summary>
        public static bool FleetHasLoadedComponents(IWorld world, EntityId fleetId)
        {
            return CollectFleetShips(world, fleetId)
                .Any(shipId =>
                {
                    var cargo = GetShipComponentCargo(world, shipId);
                    return cargo != null && cargo.Value.Count > 0;
                });
        }

        /// <summary>
        /// The four single-ship entry points differ only in the two flags. A null designHandle
        /// matches every design, and a null requestedQuantity takes as much as the plan allows.
        /// </summary>
        public static ComponentTransferResult ValidateLoadComponents(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? designHandle = null,
            double? requestedQuantity = null)
        {
            return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: true, applyChanges: false);
        }

        public static ComponentTransferResult TryLoadComponents(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? designHandle = null,
            double? requestedQuantity = null)
        {
            return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: true, applyChanges: true);
        }

        public static ComponentTransferResult ValidateUnloadComponents(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? designHandle = null,
            double? requestedQuantity = null)
        {
            return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: false, applyChanges: false);
        }

        public static ComponentTransferResult TryUnloadComponents(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? designHandle = null,
            double? requestedQuantity = null)
        {
            return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: false, applyChanges: true);
        }

        /// <summary>
        /// Fleet validation passes no design or quantity filter, so it asks whether any ship could
        /// move anything at all.
        /// </summary>
        public static ComponentTransferResult ValidateLoadFleetComponents(IWorld world, EntityId fleetId, EntityId colonyId)
        {
            return ValidateFleetOperation(world, fleetId, shipId => ValidateLoadComponents(world, shipId, colonyId));
        }

        public static ComponentTransferResult TryLoadFleetComponents(IWorld world, EntityId fleetId, EntityId colonyId)
        {
            return ExecuteFleetOperation(world, fleetId, shipId => TryLoadComponents(world, shipId, colonyId), "Loaded");
        }

        /// <summary>
        /// This overload filters by design but not by quantity, so each ship still moves as much of
        /// that design as it can.
        /// </summary>
        public static ComponentTransferResult TryLoadFleetComponents(IWorld world, EntityId fleetId, EntityId colonyId, int? designHandle)
        {
            return ExecuteFleetOperation(world, fleetId, shipId => TryLoadComponents(world, shipId, colonyId, designHandle), "Loaded");
        }

        public static ComponentTransferResult ValidateUnloadFleetComponents(IWorld world, EntityId fleetId, EntityId colonyId)
        {
            return ValidateFleetOperation(world, fleetId, shipId => ValidateUnloadComponents(world, shipId, colonyId));
        }

        public static ComponentTransferResult TryUnloadFleetComponents(IWorld world, EntityId fleetId, EntityId colonyId)
        {
            return ExecuteFleetOperation(world, fleetId, shipId => TryUnloadComponents(world, shipId, colonyId), "Unloaded");
        }

        public static ComponentTransferResult TryUnloadFleetComponents(IWorld world, EntityId fleetId, EntityId colonyId, int? designHandle)
        {
            return ExecuteFleetOperation(world, fleetId, shipId => TryUnloadComponents(world, shipId, colonyId, designHandle), "Unloaded");
        }

        private static ComponentTransferResult ValidateOrExecute(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? designHandle,
            double? requestedQuantity,
            bool isLoad,
            bool applyChanges)
        {
            // The context checks run before the shuttle check, so a missing ship, fleet or colony
            // is reported instead of a shuttle failure.
            if (!TryResolveShipTransferContext(world, shipId, colonyId, out var context, out var error))
            {
                return ComponentTransferResult.Fail(error);
            }

            if (!CargoShuttleCheck.HasShuttleAccess(world, context.ShipId, context.ColonyId))
            {
                return ComponentTransferResult.Fail("Ship needs cargo transfer capability or the colony needs shuttle infrastructure.");
            }

            return isLoad
                ? ValidateOrApplyLoad(world, context, designHandle, requestedQuantity, applyChanges)
                : ValidateOrApplyUnload(world, context, designHandle, requestedQuantity, applyChanges);
        }

        private static ComponentTransferResult ValidateOrApplyLoad(
            IWorld world,
            in ShipTransferContext context,
            int? designHandle,
            double? requestedQuantity,
            bool applyChanges)
        {
            var colonyEntity = world.GetEntity(context.ColonyId);
            if (colonyEntity is null || !colonyEntity.Has<ColonyComponentStockpile>())
            {
                return ComponentTransferResult.Fail("Colony has no component stockpile.");
            }

            // The plan reads the stockpile but does not change it. A failed plan always has a
            // total of 0, so the check below catches it.
            var plan = BuildLoadPlan(world, context.ShipId, colonyEntity.Get<ColonyComponentStockpile>(), designHandle, requestedQuantity);
            if (plan.TotalQuantity <= 0d)
            {
                return ComponentTransferResult.Fail(plan.ErrorMessage ?? "No components are available to load.");
            }

            if (applyChanges)
            {
                // The stockpile is fetched again by reference so that ApplyLoadPlan's removals act
                // on the component that Get returns.
                ref var stockpile = ref colonyEntity.Get<ColonyComponentStockpile>();
                ApplyLoadPlan(world, context.ShipId, ref stockpile, plan.Entries);
            }

            // The message and amount report the planned total, not the sums that RemoveComponent
            // returns during the apply step.
            return ComponentTransferResult.Ok($"Loaded {FormatUnits(plan.TotalQuantity)} of components.", plan.TotalQuantity);
        }

        private static ComponentTransferResult ValidateOrApplyUnload(
            IWorld world,
            in ShipTransferContext context,
            int? designHandle,
            double? requestedQuantity,
            bool applyChanges)
        {
            var shipEntity = world.GetEntity(context.ShipId);
            // Unload validation checks only the ship's cargo. The colony's stockpile is needed
            // only once changes are applied, and it is created then if it is missing.
            if (shipEntity is null || !shipEntity.Has<ShipComponentCargo>())
            {
                return ComponentTransferResult.Fail("Ship is not carrying any components.");
            }

            var shipCargo = shipEntity.Get<ShipComponentCargo>();
            var plan = BuildUnloadPlan(shipCargo, designHandle, requestedQuantity);
            if (plan.TotalQuantity <= 0d)
            {
                return ComponentTransferResult.Fail(plan.ErrorMessage ?? "Ship is not carrying the requested components.");
            }

            if (applyChanges)
            {
                var colonyEntity = world.GetEntity(context.ColonyId);
                if (colonyEntity is null)
                {
                    return ComponentTransferResult.Fail("Colony was not found.");
                }

                if (!colonyEntity.Has<ColonyComponentStockpile>())
                {
                    // A colony with no stockpile gets a default one before the reference below is
                    // taken, so unloading to a fresh colony works.
                    colonyEntity.Set(ColonyComponentStockpile.CreateDefault());
                }

                ref var cargo = ref shipEntity.Get<ShipComponentCargo>();
                ref var stockpile = ref colonyEntity.Get<ColonyComponentStockpile>();
                ApplyUnloadPlan(ref cargo, ref stockpile, plan.Entries);
            }

            return ComponentTransferResult.Ok($"Unloaded {FormatUnits(plan.TotalQuantity)} of components.", plan.TotalQuantity);
        }

        private static ComponentLoadPlan BuildLoadPlan(
            IWorld world,
            EntityId shipId,
            in ColonyComponentStockpile stockpile,
            int? designHandle,
            double? requestedQuantity)
        {
            // Free space converts to whole units at 2500 each. For example, 7600 free gives
            // Floor(3.04) = 3 units, and 2400 free gives 0 units, which fails as full.
            var freeSpace = CargoCapacityCalculator.FreeSpace(world, shipId);
            var availableUnits = Math.Floor(freeSpace / 2500d);
            if (availableUnits <= 0d)
            {
                return ComponentLoadPlan.Fail("Ship cargo is already full.");
            }

            // The capacity check comes before the quantity check, so a full ship reports that it
            // is full even when the requested amount is invalid.
            if (requestedQuantity.HasValue && requestedQuantity.Value <= 0d)
            {
                return ComponentLoadPlan.Fail("Requested component quantity must be greater than zero.");
            }

            // The capacity cap applies whether or not a quantity is given. With 3 units of room
            // and a request for 5, remaining becomes 3. A fractional request such as 1.5 is kept
            // as is.
            var remaining = Math.Min(availableUnits, requestedQuantity ?? availableUnits);
            var entries = new List<ComponentTransferEntry>();
            // Entries are taken in stockpile index order until remaining reaches 0. With room for
            // 3 and a stockpile of [A:2, B:4], the plan is A:2 then B:1.
            for (var index = 0; index < stockpile.Count && remaining > 0d; index++)
            {
                // An index that TryGetEntry rejects, or an empty entry, is skipped instead of
                // ending the loop.
                if (!stockpile.TryGetEntry(index, out var itemDesignHandle, out var quantity) || quantity <= 0d)
                {
                    continue;
                }

                if (designHandle.HasValue && designHandle.Value != itemDesignHandle)
                {
                    continue;
                }

                var transferQuantity = Math.Min(quantity, remaining);
                if (transferQuantity <= 0d)
                {
                    continue;
                }

                entries.Add(new ComponentTransferEntry(itemDesignHandle, transferQuantity));
                remaining -= transferQuantity;
            }

            // An empty plan becomes a failure whose message names the design when a filter was
            // used.
            return entries.Count == 0
                ? ComponentLoadPlan.Fail(designHandle.HasValue
                    ? $"Colony has no available components for design {designHandle.Value}."
                    : "No components are available to load.")
                : ComponentLoadPlan.Success(entries);
        }

        private static ComponentLoadPlan BuildUnloadPlan(
            in ShipComponentCargo cargo,
            int? designHandle,
            double? requestedQuantity)
        {
            if (requestedQuantity.HasValue && requestedQuantity.Value <= 0d)
            {
                return ComponentLoadPlan.Fail("Requested component quantity must be greater than zero.");
            }

            // Unloading has no capacity limit. With no quantity given, double.MaxValue lets every
            // matching entry go in full.
            var remaining = requestedQuantity ?? double.MaxValue;
            var entries = new List<ComponentTransferEntry>();
            // Same walk as loading, over the ship's cargo. For cargo [A:3, B:2] and a request for
            // 4, the plan is A:3 then B:1.
            for (var index = 0; index < cargo.Count && remaining > 0d; index++)
            {
                if (!cargo.TryGetEntry(index, out var itemDesignHandle, out var quantity) || quantity <= 0d)
                {
                    continue;
                }

                if (designHandle.HasValue && designHandle.Value != itemDesignHandle)
                {
                    continue;
                }

                var transferQuantity = Math.Min(quantity, remaining);
                if (transferQuantity <= 0d)
                {
                    continue;
                }

                entries.Add(new ComponentTransferEntry(itemDesignHandle, transferQuantity));
                remaining -= transferQuantity;
            }

            return entries.Count == 0
                ? ComponentLoadPlan.Fail(designHandle.HasValue
                    ? $"Ship is not carrying components for design {designHandle.Value}."
                    : "Ship is not carrying any components.")
                : ComponentLoadPlan.Success(entries);
        }

        private static void ApplyLoadPlan(
            IWorld world,
            EntityId shipId,
            ref ColonyComponentStockpile stockpile,
            IReadOnlyList<ComponentTransferEntry> entries)
        {
            // If the ship disappears between planning and applying, nothing moves and the
            // stockpile is left as it was.
            var shipEntity = world.GetEntity(shipId);
            if (shipEntity is null)
            {
                return;
            }

            if (!shipEntity.Has<ShipComponentCargo>())
            {
                // A ship with no cargo component gets an empty default one, so the reference below
                // always has a target.
                shipEntity.Set(default(ShipComponentCargo));
            }

            ref var cargo = ref shipEntity.Get<ShipComponentCargo>();
            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                // The ship receives only what the stockpile actually gave up. If RemoveComponent
                // returns less than planned, the difference stays in the colony.
                var removed = stockpile.RemoveComponent(entry.DesignHandle, entry.Quantity);
                if (removed > 0d)
                {
                    cargo.AddComponent(entry.DesignHandle, removed);
                }
            }
        }

        private static void ApplyUnloadPlan(
            ref ShipComponentCargo cargo,
            ref ColonyComponentStockpile stockpile,
            IReadOnlyList<ComponentTransferEntry> entries)
        {
            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                // Mirror of the load step: the stockpile receives only the amount that
                // RemoveComponent took from the cargo.
                var removed = cargo.RemoveComponent(entry.DesignHandle, entry.Quantity);
                if (removed > 0d)
                {
                    stockpile.AddComponent(entry.DesignHandle, removed);
                }
            }
        }

        private static ShipComponentCargo? GetShipComponentCargo(IWorld world, EntityId shipId)
        {
            // Returns null when the entity is missing or has no cargo component, so callers can
            // tell "no cargo" apart from "empty cargo".
            var entity = world.GetEntity(shipId);
            return entity is null || !entity.Has<ShipComponentCargo>()
                ? null
                : entity.Get<ShipComponentCargo>();
        }

        private static bool TryResolveShipTransferContext(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            out ShipTransferContext context,
            out string errorMessage)
        {
            // The out values are set first so that every early return leaves a default context and
            // an error message.
            context = default;
            errorMessage = string.Empty;

            var shipEntity = world.GetEntity(shipId);
            // A ship must have both a fleet reference and a class reference to be found. Having
            // only one of them is reported as not found.
            if (shipEntity is null || !shipEntity.Has<ShipFleetRef>() || !shipEntity.Has<ShipClassRef>())
            {
                errorMessage = $"Ship {shipId.Id} was not found.";
                return false;
            }

            var fleetRef = shipEntity.Get<ShipFleetRef>();
            // The fleet reference holds a raw id. Values of 0 or less become EntityId.Invalid and
            // skip the lookup.
            var fleetId = NormalizeEntityId(fleetRef.FleetEntityId);
            var fleetEntity = fleetId == EntityId.Invalid
                ? null
                : world.GetEntity(fleetId);
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            {
                errorMessage = "Ship is not assigned to a valid fleet.";
                return false;
            }

            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>())
            {
                errorMessage = $"Colony body {colonyId.Id} was not found.";
                return false;
            }

            var fleet = fleetEntity.Get<FleetComponent>();
            var colony = colonyEntity.Get<ColonyComponent>();
            // The fleet's race id is compared with the raw Id of the colony owner, and the fleet's
            // orbit body id with the raw Id of colonyId.
            if (fleet.RaceEntityId != colony.OwnerRaceId.Id)
            {
                errorMessage = "Fleet and colony must belong to the same race.";
                return false;
            }

            if (fleet.OrbitBodyId != colonyId.Id)
            {
                errorMessage = "Fleet must be in orbit of the colony to transfer components.";
                return false;
            }

            context = new ShipTransferContext(shipId, fleetId, colonyId);
            return true;
        }

        private static ComponentTransferResult ValidateFleetOperation(
            IWorld world,
            EntityId fleetId,
            Func<EntityId, ComponentTransferResult> validator)
        {
            // An empty fleet fails here, before any validator runs.
            var ships = CollectFleetShips(world, fleetId);
            if (ships.Count == 0)
            {
                return ComponentTransferResult.Fail("Fleet has no ships.");
            }

            ComponentTransferResult? lastError = null;
            for (var index = 0; index < ships.Count; index++)
            {
                // The first ship that passes returns its result right away. Only when every ship
                // fails is the last failure returned, so earlier failure messages are dropped.
                var result = validator(ships[index]);
                if (result.Success)
                {
                    return result;
                }

                lastError = result;
            }

            // The fallback message is reached only if lastError stays null, but a non-empty ship
            // list always sets it or returns early.
            return lastError ?? ComponentTransferResult.Fail("Fleet has no ships that can perform the component cargo operation.");
        }

        private static ComponentTransferResult ExecuteFleetOperation(
            IWorld world,
            EntityId fleetId,
            Func<EntityId, ComponentTransferResult> executor,
            string verb)
        {
            var ships = CollectFleetShips(world, fleetId);
            if (ships.Count == 0)
            {
                return ComponentTransferResult.Fail("Fleet has no ships.");
            }

            var totalQuantity = 0d;
            ComponentTransferResult? lastError = null;
            // Ships run one after another on the same world. Earlier ships drain the colony
            // stockpile before later ships plan. For example, with 5 units in stock and ships with
            // room for 3 and 4, the ships take 3 and then 2.
            for (var index = 0; index < ships.Count; index++)
            {
                var result = executor(ships[index]);
                if (result.Success)
                {
                    totalQuantity += result.TransferAmount;
                    continue;
                }

                // One ship's failure does not stop the others. A failure is reported only when no
                // ship moved anything.
                lastError = result;
            }

            // Partial success counts as success. The message uses the verb passed in and the
            // fleet's raw Id, for example "Loaded 5 of components for fleet 12."
            return totalQuantity <= 0d
                ? lastError ?? ComponentTransferResult.Fail("Fleet has no ships that can perform the component cargo operation.")
                : ComponentTransferResult.Ok($"{verb} {FormatUnits(totalQuantity)} of components for fleet {fleetId.Id}.", totalQuantity);
        }

        private static List<EntityId> CollectFleetShips(IWorld world, EntityId fleetId)
        {
            var ships = new List<EntityId>();
            var fleetEntityId = fleetId.Id;
            // Every entity with a ShipFleetRef is visited, and only the raw Id is compared. The
            // fleet entity itself is never looked up, so a fleet that does not exist just yields
            // an empty list.
            world.ForEach<ShipFleetRef>((EntityId shipId, ref ShipFleetRef fleetRef) =>
            {
                if (fleetRef.FleetEntityId == fleetEntityId)
                {
                    ships.Add(shipId);
                }
            });

            return ships;
        }

        /// <summary>
        /// Gives at most two decimals with an invariant decimal point, for example 3 becomes "3"
        /// and 1.239 becomes "1.24".
        /// </summary>
        private static string FormatUnits(double quantity) =>
            quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        private static EntityId NormalizeEntityId(long entityId)
        {
            // Positive ids are rebuilt with 0 as the second constructor argument. Anything else
            // becomes Invalid.
            return entityId > 0
                ? new EntityId(entityId, 0)
                : EntityId.Invalid;
        }

        private readonly record struct ShipTransferContext(EntityId ShipId, EntityId FleetId, EntityId ColonyId);

        private readonly record struct ComponentTransferEntry(int DesignHandle, double Quantity);

        /// <summary>
        /// A failed plan has no entries, a total of 0 and a message. A successful plan sums its
        /// entry quantities and carries a null message, which the callers replace with their
        /// default text.
        /// </summary>
        private sealed record ComponentLoadPlan(IReadOnlyList<ComponentTransferEntry> Entries, double TotalQuantity, string? ErrorMessage)
        {
            public static ComponentLoadPlan Fail(string message) =>
                new(Array.Empty<ComponentTransferEntry>(), 0d, message);

            public static ComponentLoadPlan Success(IReadOnlyList<ComponentTransferEntry> entries) =>
                new(entries, entries.Sum(entry => entry.Quantity), null);
        }
    }
}
