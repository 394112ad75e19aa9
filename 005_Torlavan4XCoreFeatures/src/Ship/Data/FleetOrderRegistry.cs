/*
 * Sorts standing orders into five fixed groups held in static tables, and answers which group an
 * order is in, which orders count as fuel or cargo orders, and which fleet conditions exist.
 * GetOrders hands out a group's table, and GetGroup searches the tables in the order Survey,
 * Logistics, MoveTo, LoadAndUnload, InstantOrder. IsConditionalActionOrder builds on GetGroup, so
 * adding an order to a table changes all three at once. The group lists returned by GetGroups,
 * GetStandingCatalogGroups and GetConditionalActionGroups are written out separately and must be
 * kept in step with the tables by hand. GetDisplayName turns any enum value into its Description
 * text.
 */
namespace Torlavan4X.Core.Features.Ship.Data;

public static class FleetOrderRegistry
{
    /// <summary>
    /// Ten survey orders. Any order not listed in one of the five tables gets the Other group and
    /// is not a conditional action order.
    /// </summary>
    private static readonly AuroraStandingOrder[] SurveyOrders =
    {
        AuroraStandingOrder.SurveyNearestAsteroid,
        AuroraStandingOrder.SurveyNearestBody,
        AuroraStandingOrder.SurveyNextFiveSystemBodies,
        AuroraStandingOrder.SurveyNearestMoon,
        AuroraStandingOrder.SurveyNearestPlanet,
        AuroraStandingOrder.SurveyNearestPlanetorMoon,
        AuroraStandingOrder.SurveyNearestSurveyLocation,
        AuroraStandingOrder.SurveyNextThirtySystemBodies,
        AuroraStandingOrder.SurveyNextThreeSystemLocations,
        AuroraStandingOrder.SurveyNextThreeSystemBodiesOrLocations
    };

    /// <summary>
    /// Nine logistics orders. IsFuelOrder also treats ReplenishFromShip as a fuel order, but not
    /// ReplenishAtColony.
    /// </summary>
    private static readonly AuroraStandingOrder[] LogisticsOrders =
    {
        AuroraStandingOrder.OverhaulatColony,
        AuroraStandingOrder.ReplenishAtColony,
        AuroraStandingOrder.ReplenishFromShip,
        AuroraStandingOrder.ReplenishOverhaul,
        AuroraStandingOrder.RefuelatColony,
        AuroraStandingOrder.RefuelFromTanker,
        AuroraStandingOrder.ResupplyatColony,
        AuroraStandingOrder.TransferFuelToColony,
        AuroraStandingOrder.UnloadFuelatColonyandReturn
    };

    /// <summary>
    /// Fifteen orders that GetGroup reports as MoveTo, including some whose names do not start with
    /// Move.
    /// </summary>
    private static readonly AuroraStandingOrder[] MoveToOrders =
    {
        AuroraStandingOrder.MovetoEntryJumpPoint,
        AuroraStandingOrder.MoveToFleetWaypoint,
        AuroraStandingOrder.MoveToSystemRequiringGeosurvey,
        AuroraStandingOrder.MoveToSystemRequiringGravsurvey,
        AuroraStandingOrder.JoinOperationalGroup,
        AuroraStandingOrder.InvestigatePOI,
        AuroraStandingOrder.MoveToRendezvousPoint,
        AuroraStandingOrder.PickupNearestLifepod,
        AuroraStandingOrder.SalvageNearestWreck,
        AuroraStandingOrder.MovetoGasGiantwithSorium,
        AuroraStandingOrder.MovetoGasGiantwithSorium10mPop,
        AuroraStandingOrder.StabiliseNearestJumpPoint,
        AuroraStandingOrder.TerraformColony,
        AuroraStandingOrder.MovetoNearestTradeLocation,
        AuroraStandingOrder.LandOnMothership
    };

    /// <summary>
    /// Sixteen orders. IsCargoStandingOrder matches all of them except the two automated-mine
    /// orders, so a new cargo order has to be added in both places.
    /// </summary>
    private static readonly AuroraStandingOrder[] LoadAndUnloadOrders =
    {
        AuroraStandingOrder.LoadAutomatedMineFromPopulatedColony,
        AuroraStandingOrder.DeliverAutomatedMineToMiningColony,
        AuroraStandingOrder.LoadColonistsFromColonistSource,
        AuroraStandingOrder.UnloadColonists,
        AuroraStandingOrder.LoadColonistsatCapital,
        AuroraStandingOrder.LoadComponentsAtColony,
        AuroraStandingOrder.UnloadComponentsAtColony,
        AuroraStandingOrder.LoadInstallationsAtColony,
        AuroraStandingOrder.UnloadInstallationsAtColony,
        AuroraStandingOrder.LoadMineralsAtColony,
        AuroraStandingOrder.UnloadMineralsAtColony,
        AuroraStandingOrder.LoadOrdnanceAtColony,
        AuroraStandingOrder.UnloadOrdnanceAtColony,
        AuroraStandingOrder.LoadPassengers,
        AuroraStandingOrder.UnloadPassengers,
        AuroraStandingOrder.LoadToReserveLevelAtColony
    };

    /// <summary>
    /// InstantOrder group. GetStandingCatalogGroups leaves this group out, while GetGroups and
    /// GetConditionalActionGroups include it.
    /// </summary>
    private static readonly AuroraStandingOrder[] InstantOrderOrders =
    {
        AuroraStandingOrder.ActivateShields,
        AuroraStandingOrder.ActiveSensorsOn,
        AuroraStandingOrder.ClearOrderList,
        AuroraStandingOrder.DeactivateShields,
        AuroraStandingOrder.ChangetoMaximumSpeed
    };

    /// <summary>
    /// Thirteen fleet conditions with NoCondition first. GetConditions returns this array itself,
    /// in this order.
    /// </summary>
    private static readonly AuroraFleetCondition[] FleetConditions =
    {
        AuroraFleetCondition.NoCondition,
        AuroraFleetCondition.FuelTanksFull,
        AuroraFleetCondition.FuelLessThan50,
        AuroraFleetCondition.FuelLessThan40,
        AuroraFleetCondition.FuelLessThan30,
        AuroraFleetCondition.FuelLessThan20,
        AuroraFleetCondition.FuelLessThan10,
        AuroraFleetCondition.SupplyPointsLessThan30,
        AuroraFleetCondition.SupplyPointsLessThan20,
        AuroraFleetCondition.SupplyPointsLessThan10,
        AuroraFleetCondition.CurrentSpeedNotEqualtoMax,
        AuroraFleetCondition.DeploymentExceeded,
        AuroraFleetCondition.HostileActiveShipContactinSystem
    };

    /// <summary>
    /// Extension method that is true for exactly three orders: the two refuel orders and
    /// ReplenishFromShip. It does not consult the tables above.
    /// </summary>
    public static bool IsFuelOrder(this AuroraStandingOrder order) =>
        order is AuroraStandingOrder.RefuelatColony or AuroraStandingOrder.RefuelFromTanker
            or AuroraStandingOrder.ReplenishFromShip;

    /// <summary>
    /// Tests a raw integer action code against a fixed set of twelve values. It works on ints
    /// rather than AuroraStandingOrder and does not read the tables in this class.
    /// </summary>
    public static bool IsFuelOrderAction(int actionType) =>
        actionType is 32 or 33 or 55 or 43 or 53 or 100 or 104 or 102 or 105 or 143 or 144 or 106;

    /// <summary>
    /// Lists its fourteen orders explicitly rather than checking membership in LoadAndUnloadOrders.
    /// </summary>
    public static bool IsCargoStandingOrder(AuroraStandingOrder order) =>
        order is AuroraStandingOrder.LoadColonistsFromColonistSource
            or AuroraStandingOrder.UnloadColonists
            or AuroraStandingOrder.LoadColonistsatCapital
            or AuroraStandingOrder.LoadPassengers
            or AuroraStandingOrder.UnloadPassengers
            or AuroraStandingOrder.LoadMineralsAtColony
            or AuroraStandingOrder.UnloadMineralsAtColony
            or AuroraStandingOrder.LoadComponentsAtColony
            or AuroraStandingOrder.UnloadComponentsAtColony
            or AuroraStandingOrder.LoadInstallationsAtColony
            or AuroraStandingOrder.UnloadInstallationsAtColony
            or AuroraStandingOrder.LoadOrdnanceAtColony
            or AuroraStandingOrder.UnloadOrdnanceAtColony
            or AuroraStandingOrder.LoadToReserveLevelAtColony;

    /// <summary>
    /// Builds a new array on each call, listing the five groups in table order and never Other.
    /// </summary>
    public static IReadOnlyList<AuroraStandingOrderGroup> GetGroups()
    {
        return new[]
        {
            AuroraStandingOrderGroup.Survey,
            AuroraStandingOrderGroup.Logistics,
            AuroraStandingOrderGroup.MoveTo,
            AuroraStandingOrderGroup.LoadAndUnload,
            AuroraStandingOrderGroup.InstantOrder
        };
    }

    /// <summary>
    /// Returns the same groups as GetGroups minus InstantOrder, so four groups in all.
    /// </summary>
    public static IReadOnlyList<AuroraStandingOrderGroup> GetStandingCatalogGroups()
    {
        return new[]
        {
            AuroraStandingOrderGroup.Survey,
            AuroraStandingOrderGroup.Logistics,
            AuroraStandingOrderGroup.MoveTo,
            AuroraStandingOrderGroup.LoadAndUnload
        };
    }

    /// <summary>
    /// Returns the same five groups as GetGroups, matching IsConditionalActionOrder, which accepts
    /// an order from any of the five tables.
    /// </summary>
    public static IReadOnlyList<AuroraStandingOrderGroup> GetConditionalActionGroups()
    {
        return new[]
        {
            AuroraStandingOrderGroup.Survey,
            AuroraStandingOrderGroup.Logistics,
            AuroraStandingOrderGroup.MoveTo,
            AuroraStandingOrderGroup.LoadAndUnload,
            AuroraStandingOrderGroup.InstantOrder
        };
    }

    /// <summary>
    /// Example: ClearOrderList maps to InstantOrder, so it counts as a conditional action order. An
    /// order absent from every table maps to Other, so it does not.
    /// </summary>
    public static bool IsConditionalActionOrder(AuroraStandingOrder order) =>
        GetGroup(order) != AuroraStandingOrderGroup.Other;

    public static IReadOnlyList<AuroraStandingOrder> GetOrders(AuroraStandingOrderGroup group)
    {
        // Returns the shared static array for the group, not a copy. Other or any unlisted group
        // value yields an empty array.
        return group switch
        {
            AuroraStandingOrderGroup.Survey => SurveyOrders,
            AuroraStandingOrderGroup.Logistics => LogisticsOrders,
            AuroraStandingOrderGroup.MoveTo => MoveToOrders,
            AuroraStandingOrderGroup.LoadAndUnload => LoadAndUnloadOrders,
            AuroraStandingOrderGroup.InstantOrder => InstantOrderOrders,
            _ => Array.Empty<AuroraStandingOrder>()
        };
    }

    /// <summary>
    /// Concatenates the five tables in group order into a new 55-element array on each call. Orders
    /// of the Other group never appear.
    /// </summary>
    public static IReadOnlyList<AuroraStandingOrder> GetAllOrders() =>
        SurveyOrders
            .Concat(LogisticsOrders)
            .Concat(MoveToOrders)
            .Concat(LoadAndUnloadOrders)
            .Concat(InstantOrderOrders)
            .ToArray();

    public static IReadOnlyList<AuroraFleetCondition> GetConditions() => FleetConditions;

    /// <summary>
    /// Scans the tables linearly in a fixed order, so an order listed in two tables would take the
    /// earlier group. A lookup makes at most 55 comparisons.
    /// </summary>
    public static AuroraStandingOrderGroup GetGroup(AuroraStandingOrder order)
    {
        if (Array.IndexOf(SurveyOrders, order) >= 0)
            return AuroraStandingOrderGroup.Survey;

        if (Array.IndexOf(LogisticsOrders, order) >= 0)
            return AuroraStandingOrderGroup.Logistics;

        if (Array.IndexOf(MoveToOrders, order) >= 0)
            return AuroraStandingOrderGroup.MoveTo;

        if (Array.IndexOf(LoadAndUnloadOrders, order) >= 0)
            return AuroraStandingOrderGroup.LoadAndUnload;

        if (Array.IndexOf(InstantOrderOrders, order) >= 0)
            return AuroraStandingOrderGroup.InstantOrder;

        // Reached for any order that is in none of the five tables.
        return AuroraStandingOrderGroup.Other;
    }

    /// <summary>
    /// Reads the DescriptionAttribute on the enum member named by value.ToString(), falling back to
    /// that text when the member has none.
    /// </summary>
    public static string GetDisplayName(Enum value)
    {
        // For a value with no single named member, such as an undefined number like 99 or a
        // combined flags value, ToString gives text that no field has. GetField then returns null,
        // and the method returns that text.
        var fieldInfo = value.GetType().GetField(value.ToString());
        var description = fieldInfo?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
            .Cast<System.ComponentModel.DescriptionAttribute>()
            .FirstOrDefault();

        return description?.Description ?? value.ToString();
    }
}
