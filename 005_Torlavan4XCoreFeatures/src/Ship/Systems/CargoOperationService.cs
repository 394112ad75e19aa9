/*
 * Moves mineral cargo between ship cargo entries and colony stockpiles in an entity world, for
 * single ships and for whole fleets. Every public transfer first checks that the ship, its fleet
 * and the colony exist, share a race and a system, and that shuttle access exists. The Try methods
 * also require the fleet to orbit the colony and then apply the changes, while the Validate
 * methods run the same checks without the orbit rule and never call the apply steps. Loading plans
 * an even split across the colony stockpiles that sit above their reserves, capped by the ship's
 * free space, while unloading returns all of the cargo or one handle's cargo. Fleet methods run
 * the per-ship method on each ship in ascending id order, and all state lives in world components
 * found by scanning them and matching on normalized ids.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    /// <summary>
    /// Handles all cargo-transfer business logic for mineral load/unload operations.
    /// </summary>
    internal static class CargoOperationService
    {
        /// <summary>
        /// True when at least one ship in the fleet has a class cargo capacity above zero; a fleet
        /// with no ships yields false.
        /// </summary>
        public static bool FleetHasMineralCargoCapacity(IWorld world, EntityId fleetId)
            => CollectFleetShips(world, fleetId).Any(shipId => ResolveShipCargoCapacity(world, shipId) > 0);

        /// <summary>
        /// True when any ship in the fleet has a cargo entry of any handle with a positive amount.
        /// </summary>
        public static bool FleetHasLoadedMinerals(IWorld world, EntityId fleetId)
            => CollectFleetShips(world, fleetId)
                .Any(shipId => GetShipCargoEntries(world, shipId).Any(entry => entry.Item2.Amount > 0));

        /// <summary>
        /// Dry run of TryLoadMinerals: the same checks, plan, success text and amount, but with no
        /// orbit requirement and no ApplyLoadPlan, so it reports what a load would move without
        /// moving it.
        /// </summary>
        public static CargoTransferResult ValidateLoadMinerals(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? resourceHandle = null,
            double? requestedAmount = null)
        {
            if (!TryResolveShipTransferContext(world, shipId, colonyId, out var context, out var errorMessage))
                return CargoTransferResult.Fail(errorMessage);

            // Capacity comes from the ship class stats, not from current free space; a full hold
            // passes here and fails later in BuildLoadPlan with "Ship cargo is already full."
            if (ResolveShipCargoCapacity(world, context.ShipId) <= 0)
                return CargoTransferResult.Fail("Ship has no cargo capacity.");

            if (!CargoShuttleCheck.HasShuttleAccess(world, context.ShipId, context.ColonyId))
                return CargoTransferResult.Fail("Ship needs cargo transfer capability or the colony needs shuttle infrastructure.");

            var plan = BuildLoadPlan(world, context.ColonyId, context.ShipId, resourceHandle, requestedAmount);
            // A failed plan carries its own message; the fallback text only covers a plan with a
            // non-positive total and no message.
            if (plan.TotalAmount <= 0)
                return CargoTransferResult.Fail(plan.ErrorMessage ?? "No minerals are available to load.");

            return CargoTransferResult.Ok($"Loaded {FormatTons(plan.TotalAmount)} of minerals.", plan.TotalAmount);
        }

        /// <summary>
        /// Loads colony minerals onto one ship. The checks run in a fixed order: context with
        /// orbit, class capacity, shuttle access, then the plan. Only a plan with a positive total
        /// is applied, so every earlier failure leaves both ship and colony untouched.
        /// </summary>
        public static CargoTransferResult TryLoadMinerals(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? resourceHandle = null,
            double? requestedAmount = null)
        {
            if (!TryResolveShipTransferContext(world, shipId, colonyId, out var context, out var errorMessage, requireOrbit: true))
                return CargoTransferResult.Fail(errorMessage);

            if (ResolveShipCargoCapacity(world, context.ShipId) <= 0)
                return CargoTransferResult.Fail("Ship has no cargo capacity.");

            if (!CargoShuttleCheck.HasShuttleAccess(world, context.ShipId, context.ColonyId))
                return CargoTransferResult.Fail("Ship needs cargo transfer capability or the colony needs shuttle infrastructure.");

            var plan = BuildLoadPlan(world, context.ColonyId, context.ShipId, resourceHandle, requestedAmount);
            if (plan.TotalAmount <= 0)
                return CargoTransferResult.Fail(plan.ErrorMessage ?? "No minerals are available to load.");

            // Applies exactly the planned transfers; the reported total is the plan's sum, not a
            // fresh read of the world.
            ApplyLoadPlan(world, context.ColonyId, context.ShipId, plan.Transfers);
            return CargoTransferResult.Ok($"Loaded {FormatTons(plan.TotalAmount)} of minerals.", plan.TotalAmount);
        }

        /// <summary>
        /// Dry run of TryUnloadMinerals without the orbit requirement. Unloading makes no cargo
        /// capacity check, unlike loading.
        /// </summary>
        public static CargoTransferResult ValidateUnloadMinerals(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? resourceHandle = null)
        {
            if (!TryResolveShipTransferContext(world, shipId, colonyId, out var context, out var errorMessage))
                return CargoTransferResult.Fail(errorMessage);

            if (!CargoShuttleCheck.HasShuttleAccess(world, context.ShipId, context.ColonyId))
                return CargoTransferResult.Fail("Ship needs cargo transfer capability or the colony needs shuttle infrastructure.");

            var unloadEntries = BuildUnloadEntries(world, context.ShipId, resourceHandle);
            // The failure text names the handle only when the caller asked for one.
            if (unloadEntries.Count == 0)
                return CargoTransferResult.Fail(resourceHandle == null
                    ? "Ship is not carrying any minerals."
                    : $"Ship is not carrying mineral handle {resourceHandle.Value}.");

            var totalAmount = unloadEntries.Sum(entry => entry.Amount);
            return CargoTransferResult.Ok($"Unloaded {FormatTons(totalAmount)} of minerals.", totalAmount);
        }

        /// <summary>
        /// Unloads one ship's cargo into the colony. The entries are read before anything is
        /// applied, so the reported total is what each entry held at that moment.
        /// </summary>
        public static CargoTransferResult TryUnloadMinerals(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            int? resourceHandle = null)
        {
            if (!TryResolveShipTransferContext(world, shipId, colonyId, out var context, out var errorMessage, requireOrbit: true))
                return CargoTransferResult.Fail(errorMessage);

            if (!CargoShuttleCheck.HasShuttleAccess(world, context.ShipId, context.ColonyId))
                return CargoTransferResult.Fail("Ship needs cargo transfer capability or the colony needs shuttle infrastructure.");

            var unloadEntries = BuildUnloadEntries(world, context.ShipId, resourceHandle);
            if (unloadEntries.Count == 0)
                return CargoTransferResult.Fail(resourceHandle == null
                    ? "Ship is not carrying any minerals."
                    : $"Ship is not carrying mineral handle {resourceHandle.Value}.");

            // Each entry is credited to the colony before the same amount is debited from the
            // ship.
            ApplyUnloadEntries(world, context.ShipId, context.ColonyId, unloadEntries);
            var totalAmount = unloadEntries.Sum(entry => entry.Amount);
            return CargoTransferResult.Ok($"Unloaded {FormatTons(totalAmount)} of minerals.", totalAmount);
        }

        /// <summary>
        /// Succeeds as soon as any one ship would pass ValidateLoadMinerals and returns that ship's
        /// result, not a fleet total.
        /// </summary>
        public static CargoTransferResult ValidateLoadFleetMinerals(IWorld world, EntityId fleetId, EntityId colonyId)
            => ValidateFleetOperation(world, fleetId, shipId => ValidateLoadMinerals(world, shipId, colonyId));
        /// <summary>
        /// Runs TryLoadMinerals on every ship. Lower-id ships draw first from the shared colony
        /// stockpiles, so later ships may find nothing left above reserve.
        /// </summary>
        public static CargoTransferResult TryLoadFleetMinerals(IWorld world, EntityId fleetId, EntityId colonyId)
            => ExecuteFleetOperation(world, fleetId, shipId => TryLoadMinerals(world, shipId, colonyId), "Loaded");
        public static CargoTransferResult TryLoadFleetMinerals(IWorld world, EntityId fleetId, EntityId colonyId, int? resourceHandle)
            => ExecuteFleetOperation(world, fleetId, shipId => TryLoadMinerals(world, shipId, colonyId, resourceHandle), "Loaded");
        /// <summary>
        /// requestedAmount applies to each ship separately: a request of 100 across three ships can
        /// move up to 300 in total.
        /// </summary>
        public static CargoTransferResult TryLoadFleetMinerals(IWorld world, EntityId fleetId, EntityId colonyId, int? resourceHandle, double? requestedAmount)
            => ExecuteFleetOperation(world, fleetId, shipId => TryLoadMinerals(world, shipId, colonyId, resourceHandle, requestedAmount), "Loaded");

        /// <summary>
        /// Same first-success rule as ValidateLoadFleetMinerals, using the unload checks.
        /// </summary>
        public static CargoTransferResult ValidateUnloadFleetMinerals(IWorld world, EntityId fleetId, EntityId colonyId)
            => ValidateFleetOperation(world, fleetId, shipId => ValidateUnloadMinerals(world, shipId, colonyId));
        /// <summary>
        /// Unloads every ship in turn and reports the fleet total when it is positive.
        /// </summary>
        public static CargoTransferResult TryUnloadFleetMinerals(IWorld world, EntityId fleetId, EntityId colonyId)
            => ExecuteFleetOperation(world, fleetId, shipId => TryUnloadMinerals(world, shipId, colonyId), "Unloaded");
        public static CargoTransferResult TryUnloadFleetMinerals(IWorld world, EntityId fleetId, EntityId colonyId, int? resourceHandle)
            => ExecuteFleetOperation(world, fleetId, shipId => TryUnloadMinerals(world, shipId, colonyId, resourceHandle), "Unloaded");

        /// <summary>
        /// Empties the ship into the colony and then reloads from whatever now sits above each
        /// stockpile's reserve. Example: the ship holds 30 of handle 1 and the colony holds 50 with
        /// reserve 40; after the unload the colony has 80, and the reload can take back up to 40,
        /// within the ship's free space.
        /// </summary>
        public static CargoTransferResult TryLoadMineralsToReserveLevel(
            IWorld world,
            EntityId shipId,
            EntityId colonyId)
        {
            // An unload failure, such as an empty hold, does not stop the load step from running.
            var unloadResult = TryUnloadMinerals(world, shipId, colonyId);
            var loadResult = TryLoadMinerals(world, shipId, colonyId);

            // A successful load reports only the loaded amount; the unloaded amount is not added
            // to the message or the total.
            if (loadResult.Success)
            {
                return CargoTransferResult.Ok(
                    $"Equalized ship cargo to colony reserve thresholds: {FormatTons(loadResult.TransferAmount)} loaded.",
                    loadResult.TransferAmount);
            }

            // When nothing could be loaded, a successful unload is still reported; otherwise the
            // load failure explains why.
            return unloadResult.Success ? unloadResult : loadResult;
        }

        /// <summary>
        /// Applies the unload-then-reload step to each ship in id order, using the verb "Equalized"
        /// in the fleet message.
        /// </summary>
        public static CargoTransferResult TryLoadFleetMineralsToReserveLevel(IWorld world, EntityId fleetId, EntityId colonyId)
            => ExecuteFleetOperation(world, fleetId, shipId => TryLoadMineralsToReserveLevel(world, shipId, colonyId), "Equalized");

        /// <summary>
        /// Tries each ship in ascending id order and stops at the first success. With no success it
        /// returns the last failure, so the message reflects the highest-id ship that was tried.
        /// </summary>
        private static CargoTransferResult ValidateFleetOperation(
            IWorld world,
            EntityId fleetId,
            Func<EntityId, CargoTransferResult> validator)
        {
            var ships = CollectFleetShips(world, fleetId);
            if (ships.Count == 0)
                return CargoTransferResult.Fail($"Fleet {fleetId.Id} has no ships.");

            CargoTransferResult? lastFailure = null;
            foreach (var shipId in ships)
            {
                var validation = validator(shipId);
                if (validation.Success)
                    return validation;

                lastFailure = validation;
            }

            return lastFailure ?? CargoTransferResult.Fail("Fleet has no ships that can perform the mineral cargo operation.");
        }

        /// <summary>
        /// Runs the executor on every ship with no early exit and sums the amounts of the
        /// successful ones. The fleet succeeds when that sum is positive, with a message such as
        /// "Loaded 12.5 tons of minerals for fleet 7."; otherwise it returns the last failure. A
        /// partial success counts as success, and the other ships' failure messages are dropped.
        /// </summary>
        private static CargoTransferResult ExecuteFleetOperation(
            IWorld world,
            EntityId fleetId,
            Func<EntityId, CargoTransferResult> executor,
            string verb)
        {
            var ships = CollectFleetShips(world, fleetId);
            if (ships.Count == 0)
                return CargoTransferResult.Fail($"Fleet {fleetId.Id} has no ships.");

            var totalAmount = 0.0;
            CargoTransferResult? lastFailure = null;
            foreach (var shipId in ships)
            {
                var result = executor(shipId);
                if (result.Success)
                {
                    totalAmount += result.TransferAmount;
                    continue;
                }

                lastFailure = result;
            }

            if (totalAmount > 0)
                return CargoTransferResult.Ok($"{verb} {FormatTons(totalAmount)} of minerals for fleet {fleetId.Id}.", totalAmount);

            return lastFailure ?? CargoTransferResult.Fail("Fleet has no ships that can perform the mineral cargo operation.");
        }

        /// <summary>
        /// Plans a load without writing to the world. The ship can take floor(free space / 2)
        /// units, further capped by requestedAmount. Only stockpiles above their reserve count, and
        /// only the amount above the reserve is available. A chosen handle takes everything it can
        /// from that one stockpile; otherwise the amount is spread in rounds across stockpiles in
        /// handle order.
        /// </summary>
        private static LoadPlan BuildLoadPlan(
            IWorld world,
            EntityId colonyId,
            EntityId shipId,
            int? resourceHandle,
            double? requestedAmount)
        {
            var freeSpace = CargoCapacityCalculator.FreeSpace(world, shipId);
            // Each unit needs two units of free space: free space 7 gives 3 units, and free space
            // 1 gives 0, which fails as full.
            var maximumMineralUnits = Math.Max(0, Math.Floor(freeSpace / 2d));
            if (maximumMineralUnits <= 0)
                return LoadPlan.Fail("Ship cargo is already full.");

            // A null request means filling up to the free-space limit; an explicit request of zero
            // or less fails.
            var effectiveRequestedAmount = requestedAmount ?? maximumMineralUnits;
            if (effectiveRequestedAmount <= 0)
                return LoadPlan.Fail("Requested mineral load amount must be greater than zero.");

            var remainingNeeded = Math.Min(effectiveRequestedAmount, maximumMineralUnits);
            // Sorting by handle fixes which stockpiles receive the single-unit shares when fewer
            // units remain than there are stockpiles.
            var stockpiles = GetColonyStockpiles(world, colonyId)
                .Where(entry => entry.Item2.Amount > entry.Item2.Reserve)
                .OrderBy(entry => entry.Item2.ResourceHandle)
                .ToList();

            if (resourceHandle != null)
            {
                var selected = stockpiles.FirstOrDefault(entry => entry.Item2.ResourceHandle == resourceHandle.Value);
                // FirstOrDefault yields a default tuple when the handle is absent or not above
                // reserve; a non-positive entity id is taken to mean that case.
                if (selected.Item1.Id <= 0)
                    return LoadPlan.Fail($"Colony has no mineral stockpile for handle {resourceHandle.Value} above reserve.");

                // Example: Amount 80, Reserve 50, 100 still needed gives a transfer of 30.
                var amount = Math.Min(Math.Max(0, selected.Item2.Amount - selected.Item2.Reserve), remainingNeeded);
                if (amount <= 0)
                    return LoadPlan.Fail($"Colony has no mineral stockpile for handle {resourceHandle.Value} above reserve.");

                return LoadPlan.Success([
                    new MineralTransferEntry(selected.Item2.ResourceHandle, amount)
                ]);
            }

            var workingStockpiles = stockpiles
                .Select(entry => new WorkingStockpile(
                    entry.Item2.ResourceHandle,
                    Math.Max(0, entry.Item2.Amount - entry.Item2.Reserve)))
                .Where(entry => entry.Available > 0)
                .ToList();

            if (workingStockpiles.Count == 0)
                return LoadPlan.Fail("Colony has no mineral stockpiles above reserve.");

            var selectedByHandle = new Dictionary<int, double>();
            // Each round gives every stockpile that still has stock an equal share of what is
            // still needed. Example: 10 needed from available 2, 50, 50; round one uses a share of
            // 3 and takes 2, 3, 3, leaving 2; round two uses a share of 1 over the two stockpiles
            // still stocked, for final amounts of 2, 4, 4.
            while (remainingNeeded > 0)
            {
                var remainingTonnage = remainingNeeded;
                var stockpilesRemaining = workingStockpiles.Count(entry => entry.Available > 0);
                if (stockpilesRemaining == 0)
                    break;

                // The share never falls below 1, so when 2 units remain over 3 stockpiles the two
                // lowest handles take 1 each instead of everyone sharing 0.
                var evenIndividualShare = Math.Max(1, Math.Floor(remainingTonnage / stockpilesRemaining));
                var amountTransferredThisRound = 0.0;

                for (var index = 0; index < workingStockpiles.Count && remainingNeeded > 0; index++)
                {
                    var stockpile = workingStockpiles[index];
                    if (stockpile.Available <= 0)
                        continue;

                    // The cap by remainingNeeded also trims a fractional tail; with 2.5 still
                    // needed, the last share taken is 0.5.
                    var individualShare = Math.Min(stockpile.Available, Math.Min(evenIndividualShare, remainingNeeded));
                    if (individualShare <= 0)
                        continue;

                    // Amounts for the same handle accumulate across rounds into a single total.
                    selectedByHandle[stockpile.ResourceHandle] = selectedByHandle.TryGetValue(stockpile.ResourceHandle, out var currentAmount)
                        ? currentAmount + individualShare
                        : individualShare;

                    // WorkingStockpile is a readonly record struct, so the list slot is replaced
                    // with an updated copy.
                    workingStockpiles[index] = stockpile with { Available = stockpile.Available - individualShare };
                    remainingNeeded -= individualShare;
                    amountTransferredThisRound += individualShare;
                }

                // Stops the loop if a round moved nothing, so it cannot spin forever.
                if (amountTransferredThisRound <= 0)
                    break;
            }

            // Produces one transfer per handle in ascending handle order.
            var transfers = selectedByHandle
                .OrderBy(entry => entry.Key)
                .Select(entry => new MineralTransferEntry(entry.Key, entry.Value))
                .ToList();

            return transfers.Count == 0
                ? LoadPlan.Fail("Colony has no mineral stockpiles above reserve.")
                : LoadPlan.Success(transfers);
        }

        /// <summary>
        /// For each planned transfer, the colony is debited and then the ship is credited with the
        /// same amount.
        /// </summary>
        private static void ApplyLoadPlan(
            IWorld world,
            EntityId colonyId,
            EntityId shipId,
            IReadOnlyList<MineralTransferEntry> transfers)
        {
            for (var index = 0; index < transfers.Count; index++)
            {
                var transfer = transfers[index];
                AdjustColonyStockpile(world, colonyId, transfer.ResourceHandle, transfer.Amount, subtract: true);
                AdjustShipCargo(world, shipId, transfer.ResourceHandle, transfer.Amount, add: true);
            }
        }

        /// <summary>
        /// Lists each cargo entry of the ship with a positive amount, optionally limited to one
        /// handle, in handle order, taking each entry's whole amount.
        /// </summary>
        private static List<MineralTransferEntry> BuildUnloadEntries(
            IWorld world,
            EntityId shipId,
            int? resourceHandle)
            => GetShipCargoEntries(world, shipId)
                .Where(entry => entry.Item2.Amount > 0 && (resourceHandle == null || entry.Item2.ResourceHandle == resourceHandle.Value))
                .OrderBy(entry => entry.Item2.ResourceHandle)
                .Select(entry => new MineralTransferEntry(entry.Item2.ResourceHandle, entry.Item2.Amount))
                .ToList();

        /// <summary>
        /// Credits the colony, creating a stockpile if needed, then debits the ship, whose cargo
        /// entity is destroyed once it reaches zero.
        /// </summary>
        private static void ApplyUnloadEntries(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            IReadOnlyList<MineralTransferEntry> unloadEntries)
        {
            for (var index = 0; index < unloadEntries.Count; index++)
            {
                var entry = unloadEntries[index];
                AdjustColonyStockpile(world, colonyId, entry.ResourceHandle, entry.Amount, subtract: false);
                AdjustShipCargo(world, shipId, entry.ResourceHandle, entry.Amount, add: false);
            }
        }

        /// <summary>
        /// Gives other code in the assembly the same adjustment: add true grows or creates an
        /// entry, and add false shrinks it and may destroy it.
        /// </summary>
        internal static void AdjustShipCargoForTransfer(IWorld world, EntityId shipId, int resourceHandle, double amount, bool add)
            => AdjustShipCargo(world, shipId, resourceHandle, amount, add);

        /// <summary>
        /// Works on the first cargo entry matching the ship and handle. Adding grows that entry or
        /// creates a new entity when none exists; subtracting lowers it with a floor of zero and
        /// destroys the entity at zero. Subtracting from a missing entry does nothing.
        /// </summary>
        private static void AdjustShipCargo(IWorld world, EntityId shipId, int resourceHandle, double amount, bool add)
        {
            var cargoEntry = GetShipCargoEntries(world, shipId)
                .FirstOrDefault(entry => entry.Item2.ResourceHandle == resourceHandle);

            if (add)
            {
                if (cargoEntry.Item1.Id > 0)
                {
                    var entity = world.GetEntity(cargoEntry.Item1);
                    // The += writes into the component through the value returned by Get, so the
                    // stored amount changes.
                    if (entity != null && entity.Has<ShipCargoEntry>())
                        entity.Get<ShipCargoEntry>().Amount += amount;
                    return;
                }

                world.CreateEntity().Set(new ShipCargoEntry
                {
                    ShipEntityId = shipId,
                    ResourceHandle = resourceHandle,
                    Amount = amount
                });
                return;
            }

            if (cargoEntry.Item1.Id <= 0)
                return;

            var targetEntity = world.GetEntity(cargoEntry.Item1);
            if (targetEntity == null || !targetEntity.Has<ShipCargoEntry>())
                return;

            // The ref local makes the assignment below update the stored component rather than a
            // local copy.
            ref var cargo = ref targetEntity.Get<ShipCargoEntry>();
            // Example: holding 30 and removing 45 leaves 0, and the entity is then destroyed.
            cargo.Amount = Math.Max(0, cargo.Amount - amount);
            if (cargo.Amount <= 0)
                world.DestroyEntity(cargoEntry.Item1);
        }

        /// <summary>
        /// Works on the colony's first stockpile for the handle. Subtracting never takes the amount
        /// below that stockpile's Reserve, and adding grows it; with no stockpile present, adding
        /// creates one and subtracting does nothing.
        /// </summary>
        private static void AdjustColonyStockpile(
            IWorld world,
            EntityId colonyId,
            int resourceHandle,
            double amount,
            bool subtract)
        {
            var stockpile = GetColonyStockpiles(world, colonyId)
                .FirstOrDefault(entry => entry.Item2.ResourceHandle == resourceHandle);
            if (stockpile.Item1.Id > 0)
            {
                var entity = world.GetEntity(stockpile.Item1);
                if (entity != null && entity.Has<ColonyStockpileComponent>())
                {
                    ref var stockpileComponent = ref entity.Get<ColonyStockpileComponent>();
                    // Clamped at Reserve: Amount 80, Reserve 50, subtract 40 leaves 50, not 40.
                    if (subtract)
                        stockpileComponent.Amount = Math.Max(stockpileComponent.Reserve, stockpileComponent.Amount - amount);
                    else
                        stockpileComponent.Amount += amount;
                }

                return;
            }

            if (subtract)
                return;

            // A handle the colony did not hold gets a new stockpile with reserve 0, so all of it
            // can be loaded out again.
            world.CreateEntity().Set(new ColonyStockpileComponent
            {
                ColonyId = NormalizeEntityId(colonyId),
                ResourceHandle = resourceHandle,
                Amount = amount,
                Reserve = 0
            });
        }

        /// <summary>
        /// Scans every stockpile component in the world and keeps those whose ColonyId.Id matches.
        /// The adjust methods write through world.GetEntity on the returned id rather than through
        /// the listed component.
        /// </summary>
        private static List<(EntityId, ColonyStockpileComponent)> GetColonyStockpiles(IWorld world, EntityId colonyId)
        {
            var normalizedColonyId = NormalizeEntityId(colonyId);
            var stockpiles = new List<(EntityId, ColonyStockpileComponent)>();
            world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
            {
                if (stockpile.ColonyId.Id == normalizedColonyId.Id)
                    stockpiles.Add((stockpileId, stockpile));
            });

            return stockpiles;
        }

        /// <summary>
        /// Same full scan as GetColonyStockpiles, keeping the cargo entries whose ShipEntityId.Id
        /// matches the ship.
        /// </summary>
        private static List<(EntityId, ShipCargoEntry)> GetShipCargoEntries(IWorld world, EntityId shipId)
        {
            var normalizedShipId = NormalizeEntityId(shipId);
            var entries = new List<(EntityId, ShipCargoEntry)>();
            world.ForEach<ShipCargoEntry>((cargoId, ref cargoEntry) =>
            {
                if (cargoEntry.ShipEntityId.Id == normalizedShipId.Id)
                    entries.Add((cargoId, cargoEntry));
            });

            return entries;
        }

        /// <summary>
        /// Checks in order: ship, its fleet, colony, same race, same system, then orbit if
        /// requested. The first failure sets the message and returns false with a default context;
        /// on success the context holds normalized ids.
        /// </summary>
        private static bool TryResolveShipTransferContext(
            IWorld world,
            EntityId shipId,
            EntityId colonyId,
            out ShipTransferContext context,
            out string errorMessage,
            bool requireOrbit = false)
        {
            context = default;
            errorMessage = string.Empty;

            var shipEntityId = NormalizeEntityId(shipId);
            var shipEntity = shipEntityId == EntityId.Invalid ? null : world.GetEntity(shipEntityId);
            // The ship needs both a fleet ref and a class ref; a ship missing either is reported
            // as not found.
            if (shipEntity == null || !shipEntity.Has<ShipFleetRef>() || !shipEntity.Has<ShipClassRef>())
            {
                errorMessage = $"Ship {shipId.Id} was not found.";
                return false;
            }

            var fleetId = NormalizeEntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId);
            var fleetEntity = fleetId == EntityId.Invalid ? null : world.GetEntity(fleetId);
            if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
            {
                errorMessage = $"Fleet for ship {shipId.Id} was not found.";
                return false;
            }

            var normalizedColonyId = NormalizeEntityId(colonyId);
            var colonyEntity = normalizedColonyId == EntityId.Invalid ? null : world.GetEntity(normalizedColonyId);
            if (colonyEntity == null || !colonyEntity.Has<ColonyComponent>())
            {
                errorMessage = $"Colony {colonyId.Id} was not found.";
                return false;
            }

            var fleet = fleetEntity.Get<FleetComponent>();
            var colony = colonyEntity.Get<ColonyComponent>();
            var shipRaceId = NormalizeEntityId(fleet.RaceEntityId);
            // An invalid fleet race fails even when the colony's owner id is also invalid.
            if (shipRaceId == EntityId.Invalid || shipRaceId.Id != NormalizeEntityId(colony.OwnerRaceId).Id)
            {
                errorMessage = "Fleet and colony must belong to the same race for mineral transfer.";
                return false;
            }

            // The colony's system comes from FleetFactory.ResolveSystemEntityId; an invalid result
            // fails the transfer.
            var colonySystemId = FleetFactory.ResolveSystemEntityId(world, normalizedColonyId);
            if (colonySystemId == EntityId.Invalid || NormalizeEntityId(fleet.SystemEntityId).Id != colonySystemId.Id)
            {
                errorMessage = "Ship fleet and colony must be in the same system for mineral transfer.";
                return false;
            }

            // The fleet's orbit body is compared with the colony id itself. Only the Try methods
            // pass requireOrbit.
            if (requireOrbit && NormalizeEntityId(fleet.OrbitBodyId).Id != normalizedColonyId.Id)
            {
                errorMessage = "Fleet must be orbiting the colony body to transfer minerals.";
                return false;
            }

            context = new ShipTransferContext(shipEntityId, fleetId, normalizedColonyId);
            return true;
        }

        /// <summary>
        /// Reads CargoCapacity from the ship class stats; a missing ship, class ref, class entity
        /// or stats gives 0, and a negative capacity is clamped to 0.
        /// </summary>
        private static double ResolveShipCargoCapacity(IWorld world, EntityId shipId)
        {
            var shipEntity = world.GetEntity(NormalizeEntityId(shipId));
            if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
                return 0;

            var shipClassEntity = world.GetEntity(NormalizeEntityId(shipEntity.Get<ShipClassRef>().ClassEntityId));
            if (shipClassEntity == null || !shipClassEntity.Has<ShipClassStats>())
                return 0;

            return Math.Max(0, shipClassEntity.Get<ShipClassStats>().CargoCapacity);
        }

        /// <summary>
        /// Collects every entity whose fleet ref matches the fleet and sorts them by ascending Id,
        /// which fixes the order used by the fleet operations.
        /// </summary>
        private static List<EntityId> CollectFleetShips(IWorld world, EntityId fleetId)
        {
            var ships = new List<EntityId>();
            var normalizedFleetId = NormalizeEntityId(fleetId);
            world.ForEach<ShipFleetRef>((shipId, ref fleetRef) =>
            {
                if (NormalizeEntityId(fleetRef.FleetEntityId).Id == normalizedFleetId.Id)
                    ships.Add(shipId);
            });
            ships.Sort((left, right) => left.Id.CompareTo(right.Id));
            return ships;
        }

        /// <summary>
        /// The invariant culture keeps '.' as the separator: 12.5 gives "12.5 tons" and 3 gives "3
        /// tons".
        /// </summary>
        private static string FormatTons(double amount)
            => $"{amount.ToString("0.##", CultureInfo.InvariantCulture)} tons";

        /// <summary>
        /// Keeps the Id and passes 0 as the second constructor argument, so ids that differ only in
        /// that part match; Invalid stays Invalid.
        /// </summary>
        private static EntityId NormalizeEntityId(EntityId entityId)
            => entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);

        /// <summary>
        /// A raw id of zero or less maps to Invalid.
        /// </summary>
        private static EntityId NormalizeEntityId(long entityId)
            => entityId <= 0 ? EntityId.Invalid : new EntityId(entityId, 0);

        /// <summary>
        /// Normalized ids produced once the context checks have passed.
        /// </summary>
        private readonly record struct ShipTransferContext(EntityId ShipId, EntityId FleetId, EntityId ColonyId);
        /// <summary>
        /// One handle and the amount of it to move.
        /// </summary>
        private readonly record struct MineralTransferEntry(int ResourceHandle, double Amount);
        /// <summary>
        /// A per-stockpile amount still available above reserve, reduced round by round in
        /// BuildLoadPlan.
        /// </summary>
        private readonly record struct WorkingStockpile(int ResourceHandle, double Available);
        /// <summary>
        /// Result of BuildLoadPlan; callers treat a TotalAmount of zero or less as failure and use
        /// ErrorMessage for its text.
        /// </summary>
        private readonly record struct LoadPlan(
            IReadOnlyList<MineralTransferEntry> Transfers,
            double TotalAmount,
            string? ErrorMessage)
        {
            /// <summary>
            /// The total is the sum of the transfer amounts, with no error message.
            /// </summary>
            public static LoadPlan Success(IReadOnlyList<MineralTransferEntry> transfers)
                => new(transfers, transfers.Sum(entry => entry.Amount), null);

            /// <summary>
            /// An empty plan with a zero total and the given message.
            /// </summary>
            public static LoadPlan Fail(string message) => new(Array.Empty<MineralTransferEntry>(), 0, message);
        }
    }
}
