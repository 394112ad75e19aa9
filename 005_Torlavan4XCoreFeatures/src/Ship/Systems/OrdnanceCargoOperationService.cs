/*
 * Moves ordnance between ship magazines and colony stockpiles, for one ship or for a whole fleet,
 * and measures magazine space in MSP per unit. Each explicit load or unload goes through
 * ValidateOrExecute. It resolves the ship, fleet and colony into a transfer context, checks
 * transfer access, and builds a plan of design and quantity entries without changing anything.
 * Only when changes are requested is that plan applied through ref access to the components.
 * Validation and execution share the same planning code, so a validation result reports the
 * quantity the plan would move, but validation skips the orbit requirement. The fleet variants
 * repeat the per-ship call for each ship whose fleet reference matches and combine the results.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;
using System.Globalization;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Holds no state. Every method reads or writes components through the IWorld passed in, so each
/// result reflects the world as it stands at the time of the call.
/// </summary>
internal static class OrdnanceCargoOperationService
{
    /// <summary>
    /// True when at least one ship in the fleet has more than zero free magazine space. A fleet
    /// with no matching ships gives false, as Any does on an empty list.
    /// </summary>
    public static bool FleetHasOrdnanceCapacity(IWorld world, EntityId fleetId)
    {
        return CollectFleetShips(world, fleetId).Any(shipId => GetFreeMagazineCapacityMsp(world, shipId) > 0);
    }

    /// <summary>
    /// True when any ship in the fleet has a positive summed cargo quantity. Ships without a
    /// ShipOrdnanceCargo component count as zero.
    /// </summary>
    public static bool FleetHasLoadedOrdnance(IWorld world, EntityId fleetId)
    {
        return CollectFleetShips(world, fleetId).Any(shipId => GetLoadedOrdnanceQuantity(world, shipId) > 0);
    }

    public static double GetMagazineCapacityMsp(IWorld world, EntityId shipId)
    {
        return GetMagazineCapacity(world, shipId);
    }

    public static double GetLoadedMagazineMsp(IWorld world, EntityId shipId)
    {
        return GetLoadedMagazineMspInternal(world, shipId);
    }

    /// <summary>
    /// Free space is capacity minus the MSP of what is aboard, clamped at zero: capacity 20 with 24
    /// MSP loaded gives 0, not -4. A ship whose class stats cannot be found has capacity 0 and
    /// returns 0 before its cargo is read.
    /// </summary>
    public static double GetFreeMagazineCapacityMsp(IWorld world, EntityId shipId)
    {
        var capacity = GetMagazineCapacity(world, shipId);
        if (capacity <= 0)
        {
            return 0d;
        }

        return Math.Max(0d, capacity - GetLoadedMagazineMspInternal(world, shipId));
    }

    /// <summary>
    /// Lists each cargo slot that has a positive quantity together with its MSP footprint; a design
    /// costing 3 MSP held 4 times reports TotalMsp 12. A missing ship or cargo component gives an
    /// empty list rather than null.
    /// </summary>
    public static IReadOnlyList<LoadedOrdnanceEntry> GetLoadedOrdnanceEntries(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipOrdnanceCargo>())
        {
            return Array.Empty<LoadedOrdnanceEntry>();
        }

        var cargo = shipEntity.Get<ShipOrdnanceCargo>();
        var entries = new List<LoadedOrdnanceEntry>();
        for (var index = 0; index < cargo.Count; index++)
        {
            if (!cargo.TryGetEntry(index, out var designHandle, out var quantity) || quantity <= 0)
            {
                continue;
            }

            var msp = ResolveOrdnanceMsp(world, designHandle);
            entries.Add(new LoadedOrdnanceEntry(designHandle, quantity, msp * quantity));
        }

        return entries;
    }

    /// <summary>
    /// Fills the ship from a colony stockpile according to its class ordnance template. The full
    /// transfer context is then resolved with the default orbit requirement, so the fleet must be
    /// orbiting the chosen colony. This path always applies its plan; it has no validate-only form.
    /// </summary>
    public static OrdnanceTransferResult TryLoadDefaultOrdnance(IWorld world, EntityId shipId, EntityId colonyId = default)
    {
        if (!TryResolveShipTransferWorldState(world, shipId, out var shipEntity, out var fleetEntity, out var shipClassEntity, out var error))
        {
            return OrdnanceTransferResult.Fail(error);
        }

        if (!shipClassEntity.Has<ShipClassOrdnanceTemplate>())
        {
            return OrdnanceTransferResult.Fail("Ship class has no ordnance template.");
        }

        // A colony supplied by the caller with a positive Id is used as given; otherwise
        // FindNearestColony chooses one, and a non-positive result is rejected below.
        var resolvedColonyId = colonyId.Id > 0
            ? colonyId
            : FindNearestColony(world, fleetEntity.Get<FleetComponent>(), shipEntity.Id);
        if (resolvedColonyId.Id <= 0)
        {
            return OrdnanceTransferResult.Fail("No friendly colony stockpile is available for default ordnance loading.");
        }

        if (!TryResolveShipTransferContext(world, shipId, resolvedColonyId, out var context, out error))
        {
            return OrdnanceTransferResult.Fail(error);
        }

        if (!CargoShuttleCheck.HasOrdnanceTransferAccess(world, context.ShipId, context.ColonyId))
        {
            return OrdnanceTransferResult.Fail("Ship needs ordnance transfer capability or the colony needs ordnance infrastructure.");
        }

        var colonyEntity = world.GetEntity(context.ColonyId);
        if (colonyEntity is null || !colonyEntity.Has<ColonyOrdnanceStockpile>())
        {
            return OrdnanceTransferResult.Fail("Colony has no ordnance stockpile.");
        }

        var template = shipClassEntity.Get<ShipClassOrdnanceTemplate>();
        // The stockpile is read for planning here and fetched again by ref below. Planning
        // therefore changes nothing, and the later mutation goes to the stored component.
        var plan = BuildDefaultLoadPlan(world, context.ShipId, colonyEntity.Get<ColonyOrdnanceStockpile>(), template);
        if (plan.TotalQuantity <= 0)
        {
            return OrdnanceTransferResult.Fail(plan.ErrorMessage ?? "No ordnance from the class template could be loaded.");
        }

        ref var stockpile = ref colonyEntity.Get<ColonyOrdnanceStockpile>();
        ApplyLoadPlan(world, context.ShipId, ref stockpile, plan.Entries);
        return OrdnanceTransferResult.Ok($"Loaded {FormatUnits(plan.TotalQuantity)} of default ordnance.", plan.TotalQuantity);
    }

    /// <summary>
    /// The validate entry points pass applyChanges false, which also turns off the orbit check, so
    /// callers can learn whether a transfer would work before the fleet arrives. A null
    /// designHandle means any design. A null requestedQuantity means as much as fits or as much as
    /// is carried.
    /// </summary>
    public static OrdnanceTransferResult ValidateLoadOrdnance(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        int? designHandle = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: true, applyChanges: false);
    }

    public static OrdnanceTransferResult TryLoadOrdnance(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        int? designHandle = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: true, applyChanges: true);
    }

    public static OrdnanceTransferResult ValidateUnloadOrdnance(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        int? designHandle = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: false, applyChanges: false);
    }

    public static OrdnanceTransferResult TryUnloadOrdnance(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        int? designHandle = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(world, shipId, colonyId, designHandle, requestedQuantity, isLoad: false, applyChanges: true);
    }

    /// <summary>
    /// Reports how many ships would succeed, not how much ordnance. Each ship is planned against
    /// the stockpile as it currently stands, independently of the other ships.
    /// </summary>
    public static OrdnanceTransferResult ValidateLoadFleetOrdnance(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ValidateFleetOperation(world, fleetId, shipId => ValidateLoadOrdnance(world, shipId, colonyId));
    }

    /// <summary>
    /// Ships are loaded one after another through TryLoadOrdnance, so each later ship plans against
    /// the stockpile the earlier ships left behind. The result sums the quantities moved.
    /// </summary>
    public static OrdnanceTransferResult TryLoadFleetOrdnance(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ExecuteFleetOperation(world, fleetId, shipId => TryLoadOrdnance(world, shipId, colonyId), "Loaded");
    }

    public static OrdnanceTransferResult ValidateUnloadFleetOrdnance(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ValidateFleetOperation(world, fleetId, shipId => ValidateUnloadOrdnance(world, shipId, colonyId));
    }

    public static OrdnanceTransferResult TryUnloadFleetOrdnance(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ExecuteFleetOperation(world, fleetId, shipId => TryUnloadOrdnance(world, shipId, colonyId), "Unloaded");
    }

    /// <summary>
    /// Shared path for all four single-ship operations. requireOrbit follows applyChanges, so only
    /// an actual transfer insists that the fleet orbits the colony. Access is checked before any
    /// planning, and the chosen branch returns the planned quantity whether or not the plan was
    /// applied.
    /// </summary>
    private static OrdnanceTransferResult ValidateOrExecute(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        int? designHandle,
        int? requestedQuantity,
        bool isLoad,
        bool applyChanges)
    {
        if (!TryResolveShipTransferContext(world, shipId, colonyId, out var context, out var error, requireOrbit: applyChanges))
        {
            return OrdnanceTransferResult.Fail(error);
        }

        if (!CargoShuttleCheck.HasOrdnanceTransferAccess(world, context.ShipId, context.ColonyId))
        {
            return OrdnanceTransferResult.Fail("Ship needs ordnance transfer capability or the colony needs ordnance infrastructure.");
        }

        return isLoad
            ? ValidateOrApplyLoad(world, context, designHandle, requestedQuantity, applyChanges)
            : ValidateOrApplyUnload(world, context, designHandle, requestedQuantity, applyChanges);
    }

    /// <summary>
    /// Load planning draws from the colony stockpile, so a colony without one fails here even
    /// during validation.
    /// </summary>
    private static OrdnanceTransferResult ValidateOrApplyLoad(
        IWorld world,
        in ShipTransferContext context,
        int? designHandle,
        int? requestedQuantity,
        bool applyChanges)
    {
        var colonyEntity = world.GetEntity(context.ColonyId);
        if (colonyEntity is null || !colonyEntity.Has<ColonyOrdnanceStockpile>())
        {
            return OrdnanceTransferResult.Fail("Colony has no ordnance stockpile.");
        }

        var plan = BuildLoadPlan(
            world,
            context.ShipId,
            colonyEntity.Get<ColonyOrdnanceStockpile>(),
            designHandle,
            requestedQuantity);
        if (plan.TotalQuantity <= 0)
        {
            return OrdnanceTransferResult.Fail(plan.ErrorMessage ?? "No ordnance is available to load.");
        }

        // Only this branch touches components; the validate path returns the same Ok result with
        // the planned quantity.
        if (applyChanges)
        {
            ref var stockpile = ref colonyEntity.Get<ColonyOrdnanceStockpile>();
            ApplyLoadPlan(world, context.ShipId, ref stockpile, plan.Entries);
        }

        return OrdnanceTransferResult.Ok($"Loaded {FormatUnits(plan.TotalQuantity)} of ordnance.", plan.TotalQuantity);
    }

    /// <summary>
    /// Unload planning needs only the ship's cargo, so the colony is looked at only when changes
    /// are applied.
    /// </summary>
    private static OrdnanceTransferResult ValidateOrApplyUnload(
        IWorld world,
        in ShipTransferContext context,
        int? designHandle,
        int? requestedQuantity,
        bool applyChanges)
    {
        var shipEntity = world.GetEntity(context.ShipId);
        if (shipEntity is null || !shipEntity.Has<ShipOrdnanceCargo>())
        {
            return OrdnanceTransferResult.Fail("Ship is not carrying any ordnance.");
        }

        var cargo = shipEntity.Get<ShipOrdnanceCargo>();
        var plan = BuildUnloadPlan(cargo, designHandle, requestedQuantity);
        if (plan.TotalQuantity <= 0)
        {
            return OrdnanceTransferResult.Fail(plan.ErrorMessage ?? "Ship is not carrying the requested ordnance.");
        }

        if (applyChanges)
        {
            var colonyEntity = world.GetEntity(context.ColonyId);
            if (colonyEntity is null)
            {
                return OrdnanceTransferResult.Fail("Colony was not found.");
            }

            // A colony without a stockpile is given a default one so that unloaded ordnance has
            // somewhere to go; the load path fails in the same situation.
            if (!colonyEntity.Has<ColonyOrdnanceStockpile>())
            {
                colonyEntity.Set(ColonyOrdnanceStockpile.CreateDefault());
            }

            // Fresh ref lookups are taken here because the cargo read above is a local copy used
            // only for planning.
            ref var mutableCargo = ref shipEntity.Get<ShipOrdnanceCargo>();
            ref var stockpile = ref colonyEntity.Get<ColonyOrdnanceStockpile>();
            ApplyUnloadPlan(ref mutableCargo, ref stockpile, plan.Entries);
        }

        return OrdnanceTransferResult.Ok($"Unloaded {FormatUnits(plan.TotalQuantity)} of ordnance.", plan.TotalQuantity);
    }

    /// <summary>
    /// Walks the stockpile slots in order, taking from each as many whole units as fit in both the
    /// remaining MSP and the remaining requested quantity. Example: with 10 MSP free, a 3 MSP
    /// design with 5 in stock and no quantity limit gives floor(10/3) = 3 units and leaves 1 MSP. A
    /// later 1 MSP design could then add one more unit. When designHandle is set, only matching
    /// slots are used.
    /// </summary>
    private static OrdnanceLoadPlan BuildLoadPlan(
        IWorld world,
        EntityId shipId,
        in ColonyOrdnanceStockpile stockpile,
        int? designHandle,
        int? requestedQuantity)
    {
        var freeMsp = GetFreeMagazineCapacityMsp(world, shipId);
        if (freeMsp <= 0)
        {
            return OrdnanceLoadPlan.Fail("Ship magazines are already full.");
        }

        // This check runs after the full-magazine test, so a full ship reports that failure even
        // when the quantity is also invalid.
        if (requestedQuantity.HasValue && requestedQuantity.Value <= 0)
        {
            return OrdnanceLoadPlan.Fail("Requested ordnance quantity must be greater than zero.");
        }

        var remainingMsp = freeMsp;
        // No requested quantity means there is no count limit, only the MSP limit.
        var remainingQuantity = requestedQuantity ?? int.MaxValue;
        var entries = new List<OrdnanceTransferEntry>();

        for (var index = 0; index < stockpile.Count && remainingMsp > 0 && remainingQuantity > 0; index++)
        {
            if (!stockpile.TryGetEntry(index, out var availableDesignHandle, out var availableQuantity) || availableQuantity <= 0)
            {
                continue;
            }

            if (designHandle.HasValue && designHandle.Value != availableDesignHandle)
            {
                continue;
            }

            var ordnanceMsp = ResolveOrdnanceMsp(world, availableDesignHandle);
            // ResolveOrdnanceMsp returns at least 1, so the divisor is never zero, and the floor
            // keeps loading to whole units.
            var maxPerMsp = Math.Max(0, (int)Math.Floor(remainingMsp / ordnanceMsp));
            var amountToLoad = Math.Min(availableQuantity, Math.Min(maxPerMsp, remainingQuantity));
            if (amountToLoad <= 0)
            {
                continue;
            }

            entries.Add(new OrdnanceTransferEntry(availableDesignHandle, amountToLoad));
            remainingMsp -= amountToLoad * ordnanceMsp;
            remainingQuantity -= amountToLoad;
        }

        // When no entries were built, the failure message names the design if one was requested.
        if (entries.Count == 0)
        {
            return OrdnanceLoadPlan.Fail(designHandle.HasValue
                ? $"Colony has no available ordnance for design {designHandle.Value} that fits the ship magazines."
                : "No ordnance is available to load.");
        }

        return OrdnanceLoadPlan.Success(entries);
    }

    /// <summary>
    /// Works from the class template rather than the stockpile order. For each template entry with
    /// a positive target, it loads the smallest of the target, the colony's stock of that design
    /// and the number of units that fit. Ordnance already aboard affects this only by reducing free
    /// MSP. Entries are processed in template order, so earlier designs claim space first.
    /// </summary>
    private static OrdnanceLoadPlan BuildDefaultLoadPlan(
        IWorld world,
        EntityId shipId,
        in ColonyOrdnanceStockpile stockpile,
        in ShipClassOrdnanceTemplate template)
    {
        var freeMsp = GetFreeMagazineCapacityMsp(world, shipId);
        if (freeMsp <= 0)
        {
            return OrdnanceLoadPlan.Fail("Ship magazines are already full.");
        }

        var remainingMsp = freeMsp;
        var entries = new List<OrdnanceTransferEntry>();

        for (var index = 0; index < template.Count && remainingMsp > 0; index++)
        {
            if (!template.TryGetEntry(index, out var designHandle, out var targetQuantity) || targetQuantity <= 0)
            {
                continue;
            }

            var availableQuantity = stockpile.GetQuantity(designHandle);
            if (availableQuantity <= 0)
            {
                continue;
            }

            var ordnanceMsp = ResolveOrdnanceMsp(world, designHandle);
            var maxPerMsp = Math.Max(0, (int)Math.Floor(remainingMsp / ordnanceMsp));
            var amountToLoad = Math.Min(targetQuantity, Math.Min(availableQuantity, maxPerMsp));
            if (amountToLoad <= 0)
            {
                continue;
            }

            entries.Add(new OrdnanceTransferEntry(designHandle, amountToLoad));
            remainingMsp -= amountToLoad * ordnanceMsp;
        }

        if (entries.Count == 0)
        {
            return OrdnanceLoadPlan.Fail("No ordnance from the class template could be loaded.");
        }

        return OrdnanceLoadPlan.Success(entries);
    }

    /// <summary>
    /// Walks the cargo slots in order and takes each matching slot's whole quantity until the
    /// requested count is used up; magazine space plays no part. Example: a request for 5 with
    /// slots of 3 and 4 gives entries of 3 and 2.
    /// </summary>
    private static OrdnanceLoadPlan BuildUnloadPlan(
        in ShipOrdnanceCargo cargo,
        int? designHandle,
        int? requestedQuantity)
    {
        if (requestedQuantity.HasValue && requestedQuantity.Value <= 0)
        {
            return OrdnanceLoadPlan.Fail("Requested ordnance quantity must be greater than zero.");
        }

        var remainingQuantity = requestedQuantity ?? int.MaxValue;
        var entries = new List<OrdnanceTransferEntry>();

        for (var index = 0; index < cargo.Count && remainingQuantity > 0; index++)
        {
            if (!cargo.TryGetEntry(index, out var availableDesignHandle, out var availableQuantity) || availableQuantity <= 0)
            {
                continue;
            }

            if (designHandle.HasValue && designHandle.Value != availableDesignHandle)
            {
                continue;
            }

            var amountToUnload = Math.Min(availableQuantity, remainingQuantity);
            if (amountToUnload <= 0)
            {
                continue;
            }

            entries.Add(new OrdnanceTransferEntry(availableDesignHandle, amountToUnload));
            remainingQuantity -= amountToUnload;
        }

        if (entries.Count == 0)
        {
            return OrdnanceLoadPlan.Fail(designHandle.HasValue
                ? $"Ship is not carrying ordnance for design {designHandle.Value}."
                : "Ship is not carrying any ordnance.");
        }

        return OrdnanceLoadPlan.Success(entries);
    }

    /// <summary>
    /// Moves each planned entry out of the stockpile and into the cargo. The cargo receives the
    /// amount RemoveOrdnance reports rather than the planned amount. A ship with no cargo component
    /// is given a default one first. A missing ship entity ends the call without any change.
    /// </summary>
    private static void ApplyLoadPlan(
        IWorld world,
        EntityId shipId,
        ref ColonyOrdnanceStockpile stockpile,
        IReadOnlyList<OrdnanceTransferEntry> entries)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null)
        {
            return;
        }

        if (!shipEntity.Has<ShipOrdnanceCargo>())
        {
            shipEntity.Set(default(ShipOrdnanceCargo));
        }

        ref var cargo = ref shipEntity.Get<ShipOrdnanceCargo>();
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var removed = stockpile.RemoveOrdnance(entry.DesignHandle, entry.Quantity);
            if (removed <= 0)
            {
                continue;
            }

            cargo.AddOrdnance(entry.DesignHandle, removed);
        }
    }

    /// <summary>
    /// Works like ApplyLoadPlan in the other direction: the cargo is reduced first, and the
    /// stockpile receives the amount that removal reports.
    /// </summary>
    private static void ApplyUnloadPlan(
        ref ShipOrdnanceCargo cargo,
        ref ColonyOrdnanceStockpile stockpile,
        IReadOnlyList<OrdnanceTransferEntry> entries)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var removed = cargo.RemoveOrdnance(entry.DesignHandle, entry.Quantity);
            if (removed <= 0)
            {
                continue;
            }

            stockpile.AddOrdnance(entry.DesignHandle, removed);
        }
    }

    /// <summary>
    /// Sums the quantity of every slot for which TryGetEntry succeeds, without skipping
    /// non-positive quantities. FleetHasLoadedOrdnance uses this total.
    /// </summary>
    private static int GetLoadedOrdnanceQuantity(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipOrdnanceCargo>())
        {
            return 0;
        }

        var cargo = shipEntity.Get<ShipOrdnanceCargo>();
        var total = 0;
        for (var index = 0; index < cargo.Count; index++)
        {
            if (cargo.TryGetEntry(index, out _, out var quantity))
            {
                total += quantity;
            }
        }

        return total;
    }

    /// <summary>
    /// Weights each positive slot by its design's MSP: 4 units at 3 MSP plus 2 units at 1 MSP gives
    /// 14.
    /// </summary>
    private static double GetLoadedMagazineMspInternal(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipOrdnanceCargo>())
        {
            return 0d;
        }

        var cargo = shipEntity.Get<ShipOrdnanceCargo>();
        var total = 0d;
        for (var index = 0; index < cargo.Count; index++)
        {
            if (!cargo.TryGetEntry(index, out var designHandle, out var quantity) || quantity <= 0)
            {
                continue;
            }

            total += ResolveOrdnanceMsp(world, designHandle) * quantity;
        }

        return total;
    }

    /// <summary>
    /// Capacity comes from the ship's class stats, not from the ship itself. Negative stats are
    /// clamped to 0, and any missing link gives 0, which leaves the ship no room to load.
    /// </summary>
    private static double GetMagazineCapacity(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipClassRef>())
        {
            return 0d;
        }

        var classId = NormalizeEntityId(shipEntity.Get<ShipClassRef>().ClassEntityId);
        var classEntity = classId == EntityId.Invalid ? null : world.GetEntity(classId);
        if (classEntity is null || !classEntity.Has<ShipClassStats>())
        {
            return 0d;
        }

        return Math.Max(0d, classEntity.Get<ShipClassStats>().MagazineCapacity);
    }

    /// <summary>
    /// Returns the per-unit MSP of a design, found by building an entity id from the handle.
    /// Non-positive handles, missing designs and designs with TotalMsp below 1 all count as 1, so
    /// every divisor and weight is at least 1.
    /// </summary>
    private static double ResolveOrdnanceMsp(IWorld world, int designHandle)
    {
        if (designHandle <= 0)
        {
            return 1d;
        }

        var designEntity = world.GetEntity(new EntityId(designHandle, 0));
        if (designEntity is not null && designEntity.Has<OrdnanceDesign>())
        {
            return Math.Max(1d, designEntity.Get<OrdnanceDesign>().TotalMsp);
        }

        return 1d;
    }

    /// <summary>
    /// Makes the same ship and fleet checks as TryResolveShipTransferContext and adds a check of
    /// the class entity. It returns the entities themselves for the default-load path. The out
    /// values are preset so that every early return leaves them assigned.
    /// </summary>
    private static bool TryResolveShipTransferWorldState(
        IWorld world,
        EntityId shipId,
        out IEntityRef shipEntity,
        out IEntityRef fleetEntity,
        out IEntityRef shipClassEntity,
        out string errorMessage)
    {
        shipEntity = null!;
        fleetEntity = null!;
        shipClassEntity = null!;
        errorMessage = string.Empty;

        shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipFleetRef>() || !shipEntity.Has<ShipClassRef>())
        {
            errorMessage = $"Ship {shipId.Id} was not found.";
            return false;
        }

        var fleetId = NormalizeEntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId);
        fleetEntity = fleetId == EntityId.Invalid ? null! : world.GetEntity(fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            errorMessage = "Ship is not assigned to a valid fleet.";
            return false;
        }

        var classId = NormalizeEntityId(shipEntity.Get<ShipClassRef>().ClassEntityId);
        shipClassEntity = classId == EntityId.Invalid ? null! : world.GetEntity(classId);
        if (shipClassEntity is null || !shipClassEntity.Has<ShipClassStats>())
        {
            errorMessage = "Ship class was not found.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prefers the body the fleet is orbiting when that body has a colony component. Otherwise it
    /// picks the colony of the fleet's race with the smallest squared distance from the fleet
    /// position, which ranks colonies the same way as true distance but needs no square root. On a
    /// tie the first colony visited is kept, because only a strictly smaller distance replaces it.
    /// Returns EntityId.Invalid when no colony qualifies.
    /// </summary>
    private static EntityId FindNearestColony(IWorld world, in FleetComponent fleet, EntityId shipId)
    {
        var orbitBodyId = fleet.OrbitBodyId;
        if (orbitBodyId > 0)
        {
            var orbitBody = world.GetEntity(new EntityId(orbitBodyId, 0));
            // Ownership is not checked on this branch; TryResolveShipTransferContext later
            // requires the fleet and the colony to share a race.
            if (orbitBody is not null && orbitBody.Has<ColonyComponent>())
            {
                return orbitBody.Id;
            }
        }

        var raceEntityId = fleet.RaceEntityId;
        var nearest = EntityId.Invalid;
        var nearestDistance = double.MaxValue;
        // The fleet fields are copied into locals because a lambda cannot capture an in parameter.
        var fleetX = fleet.X;
        var fleetY = fleet.Y;
        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (colony.OwnerRaceId.Id != raceEntityId)
            {
                return;
            }

            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity is null || !colonyEntity.Has<PositionComponent>())
            {
                return;
            }

            var pos = colonyEntity.Get<PositionComponent>();
            var dx = fleetX - pos.X;
            var dy = fleetY - pos.Y;
            var distance = (dx * dx) + (dy * dy);
            if (distance >= nearestDistance)
            {
                return;
            }

            nearestDistance = distance;
            nearest = colonyId;
        });

        return nearest;
    }

    /// <summary>
    /// Builds the ids used by every transfer. It first checks that the ship has fleet and class
    /// references, that the fleet exists, that the colony has colony and orbit components, and that
    /// both belong to the same race. requireOrbit adds the check that the fleet's orbit body is the
    /// colony, which validation skips.
    /// </summary>
    private static bool TryResolveShipTransferContext(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        out ShipTransferContext context,
        out string errorMessage,
        bool requireOrbit = true)
    {
        context = default;
        errorMessage = string.Empty;

        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipFleetRef>() || !shipEntity.Has<ShipClassRef>())
        {
            errorMessage = $"Ship {shipId.Id} was not found.";
            return false;
        }

        var fleetId = NormalizeEntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId);
        var fleetEntity = fleetId == EntityId.Invalid ? null : world.GetEntity(fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            errorMessage = "Ship is not assigned to a valid fleet.";
            return false;
        }

        var colonyEntity = world.GetEntity(colonyId);
        if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>() || !colonyEntity.Has<OrbitComponent>())
        {
            errorMessage = $"Colony body {colonyId.Id} was not found.";
            return false;
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        var colony = colonyEntity.Get<ColonyComponent>();
        if (fleet.RaceEntityId != colony.OwnerRaceId.Id)
        {
            errorMessage = "Fleet and colony must belong to the same race.";
            return false;
        }

        if (requireOrbit && fleet.OrbitBodyId != colonyId.Id)
        {
            errorMessage = "Fleet must be in orbit of the colony to transfer ordnance.";
            return false;
        }

        context = new ShipTransferContext(shipId, fleetId, colonyId);
        return true;
    }

    /// <summary>
    /// The eligible count becomes the result's transfer amount. An empty fleet fails before any
    /// validator runs.
    /// </summary>
    private static OrdnanceTransferResult ValidateFleetOperation(
        IWorld world,
        EntityId fleetId,
        Func<EntityId, OrdnanceTransferResult> validator)
    {
        var shipIds = CollectFleetShips(world, fleetId);
        if (shipIds.Count == 0)
        {
            return OrdnanceTransferResult.Fail("Fleet has no ships.");
        }

        var eligibleCount = 0;
        for (var index = 0; index < shipIds.Count; index++)
        {
            if (validator(shipIds[index]).Success)
            {
                eligibleCount++;
            }
        }

        return eligibleCount > 0
            ? OrdnanceTransferResult.Ok($"{eligibleCount.ToString(CultureInfo.InvariantCulture)} ship(s) can transfer ordnance.", eligibleCount)
            : OrdnanceTransferResult.Fail("No ship in the fleet can complete the requested ordnance transfer.");
    }

    /// <summary>
    /// Ships that fail are skipped without being reported, and the whole call fails only when no
    /// ship succeeds. actionVerb is used only in the message.
    /// </summary>
    private static OrdnanceTransferResult ExecuteFleetOperation(
        IWorld world,
        EntityId fleetId,
        Func<EntityId, OrdnanceTransferResult> executor,
        string actionVerb)
    {
        var shipIds = CollectFleetShips(world, fleetId);
        if (shipIds.Count == 0)
        {
            return OrdnanceTransferResult.Fail("Fleet has no ships.");
        }

        var totalTransferred = 0;
        var successfulShips = 0;
        for (var index = 0; index < shipIds.Count; index++)
        {
            var result = executor(shipIds[index]);
            if (!result.Success)
            {
                continue;
            }

            successfulShips++;
            totalTransferred += result.TransferAmount;
        }

        if (successfulShips <= 0)
        {
            return OrdnanceTransferResult.Fail("No ship in the fleet could complete the requested ordnance transfer.");
        }

        return OrdnanceTransferResult.Ok(
            $"{actionVerb} {FormatUnits(totalTransferred)} of ordnance across {successfulShips.ToString(CultureInfo.InvariantCulture)} ship(s).",
            totalTransferred);
    }

    /// <summary>
    /// Scans every entity with a ShipFleetRef and compares its raw fleet id with fleetId.Id, so the
    /// second part of fleetId plays no part in the match.
    /// </summary>
    private static List<EntityId> CollectFleetShips(IWorld world, EntityId fleetId)
    {
        var shipIds = new List<EntityId>();
        var fleetEntityId = fleetId.Id;
        world.ForEach<ShipFleetRef>((shipId, ref shipFleetRef) =>
        {
            if (shipFleetRef.FleetEntityId == fleetEntityId)
            {
                shipIds.Add(shipId);
            }
        });
        return shipIds;
    }

    /// <summary>
    /// N0 with the invariant culture prints 1234 as 1,234 regardless of the player's locale.
    /// </summary>
    private static string FormatUnits(int value)
    {
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rebuilds a valid id with 0 as its second argument, the same form used for the design and
    /// orbit-body lookups. Invalid passes through unchanged.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Treats any non-positive raw id as Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId)
    {
        return entityId > 0 ? new EntityId(entityId, 0) : EntityId.Invalid;
    }

    /// <summary>
    /// Returned by GetLoadedOrdnanceEntries; TotalMsp is the quantity times the per-unit MSP.
    /// </summary>
    internal readonly record struct LoadedOrdnanceEntry(int DesignHandle, int Quantity, double TotalMsp);

    /// <summary>
    /// Carries the resolved ids from context resolution to the load or unload branch.
    /// </summary>
    private readonly record struct ShipTransferContext(EntityId ShipId, EntityId FleetId, EntityId ColonyId);

    private readonly record struct OrdnanceTransferEntry(int DesignHandle, int Quantity);

    /// <summary>
    /// The result of planning. A successful plan has at least one entry, and its TotalQuantity is
    /// their sum. A failed plan has no entries, a zero total and a message, so callers only need to
    /// test TotalQuantity.
    /// </summary>
    private sealed record OrdnanceLoadPlan(
        IReadOnlyList<OrdnanceTransferEntry> Entries,
        int TotalQuantity,
        string? ErrorMessage)
    {
        public static OrdnanceLoadPlan Fail(string message)
        {
            return new OrdnanceLoadPlan(Array.Empty<OrdnanceTransferEntry>(), 0, message);
        }

        public static OrdnanceLoadPlan Success(IReadOnlyList<OrdnanceTransferEntry> entries)
        {
            var total = entries.Sum(entry => entry.Quantity);
            return new OrdnanceLoadPlan(entries, total, null);
        }
    }
}
