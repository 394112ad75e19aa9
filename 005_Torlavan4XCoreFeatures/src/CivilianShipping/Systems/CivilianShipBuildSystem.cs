/*
 * Each shipping line may build one civilian ship per tick of game time and then retire its oldest
 * ship of the same role. Update first copies every ShippingLine into a list. For each line whose
 * race and home colony are set, it ensures the starter fleet, stamps BuildTick, and applies the
 * wealth, colony-count and hash-based wealth gates. It then picks the scarcer role and the best
 * template tier that passes through CivilianClassDesignService, builds the ship with its cost
 * deducted, and only after a successful build considers retiring an old ship.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.CivilianShipping.Systems;

[ModSystem(Torlavan.Api.Modding.SystemGroup.Operations)]
public sealed class CivilianShipBuildSystem : ISystem
{
    private const double MinimumWealthToBuild = 500.0;
    private const double WealthGateCeiling = 25000.0;
    /// <summary>
    /// Equal to 3650 days of 86400 seconds, measured against ShipInstance.ConstructedGameTime.
    /// </summary>
    private const double RetirementAgeSeconds = 315360000.0;

    private readonly IGameRegistry _registry;

    public CivilianShipBuildSystem(IGameRegistry registry) => _registry = registry;

    public void Update(IWorld world, GameTime time)
    {
        int currentTick = (int)Math.Floor(time.TotalTime);
        // With an empty catalog nothing runs, including the starter-fleet check further down.
        CivilianShipTemplate[] templates = CivilianShipTemplateCatalog.Load().Templates;
        if (templates.Length == 0) return;

        // Copying the lines first means ships and fleets can be created and destroyed later
        // without changing the set that ForEach is walking.
        var shippingLines = new List<(EntityId EntityId, EntityId RaceEntityId, EntityId ColonyEntityId)>();
        world.ForEach<ShippingLine>((EntityId entityId, ref ShippingLine shippingLine) =>
        {
            shippingLines.Add((entityId, new EntityId(shippingLine.RaceEntityId), new EntityId(shippingLine.HomeColonyEntityId)));
        });

        var designService = new CivilianClassDesignService(world, _registry);
        for (int index = 0; index < shippingLines.Count; index++)
        {
            (EntityId lineEntityId, EntityId raceEntityId, EntityId homeColonyId) = shippingLines[index];
            if (raceEntityId == EntityId.Invalid || homeColonyId == EntityId.Invalid) continue;

            IEntityRef? lineEntity = world.GetEntity(lineEntityId);
            if (lineEntity is null || !lineEntity.Has<ShippingLine>()) continue;

            // Taken by ref, so the BuildTick write and the wealth deducted by CreateShip land on
            // the stored component.
            ref ShippingLine shippingLine = ref lineEntity.Get<ShippingLine>();
            CivilianShippingBootstrap.EnsureStarterFleet(world, _registry, raceEntityId, lineEntityId, homeColonyId, time.TotalTime);
            // Floor makes a tick per whole unit of TotalTime. For example, TotalTime 12.7 gives
            // tick 12, and a line stamped 12 waits until 13.0. The stamp is written before the
            // gates, so a line that fails a gate also waits for the next tick.
            if (shippingLine.BuildTick >= currentTick) continue;

            shippingLine.BuildTick = currentTick;

            if (shippingLine.WealthBalance < MinimumWealthToBuild) continue;
            // A race needs at least two owned colonies that still have population.
            if (CountOwnedColonies(world, raceEntityId) < 2) continue;
            // Below the ceiling, building is a deterministic roll keyed on line id and tick, so
            // repeated calls within one tick agree.
            if (!PassWealthGate(lineEntityId, currentTick, shippingLine.WealthBalance)) continue;

            int freighterCount = CountShipsForRole(world, lineEntityId, CivilianShipRole.Freighter);
            int colonyShipCount = CountShipsForRole(world, lineEntityId, CivilianShipRole.ColonyShip);
            CivilianShipRole desiredRole = SelectRole(freighterCount, colonyShipCount, currentTick);
            int roleCount = desiredRole == CivilianShipRole.Freighter ? freighterCount : colonyShipCount;
            int totalShips = freighterCount + colonyShipCount;
            CivilianShipTemplate? template = SelectTemplate(designService, lineEntity, ref shippingLine, templates, desiredRole, roleCount, totalShips);
            if (template is null) continue;

            EntityId shipEntityId = designService.CreateShip(lineEntity, ref shippingLine, template, raceEntityId, homeColonyId, time.TotalTime, deductWealth: true);
            if (shipEntityId == EntityId.Invalid) continue;

            RetireOldShipIfNeeded(world, lineEntityId, desiredRole, time.TotalTime);
        }
    }

    private static int CountOwnedColonies(IWorld world, EntityId raceEntityId)
    {
        int count = 0;
        world.ForEach<ColonyComponent, PopulationComponent>((EntityId _, ref ColonyComponent colony, ref PopulationComponent population) =>
        {
            if (colony.OwnerRaceId == raceEntityId && PopulationStatus.HasPopulation(in population)) count++;
        });
        return count;
    }

    private static int CountShipsForRole(IWorld world, EntityId shippingLineId, CivilianShipRole role)
    {
        int count = 0;
        world.ForEach<CivilianShip>((EntityId _, ref CivilianShip civilianShip) =>
        {
            if (civilianShip.ShippingLineEntityId == shippingLineId.Id && civilianShip.Role == role) count++;
        });
        return count;
    }

    private static bool PassWealthGate(EntityId shippingLineId, int currentTick, double wealthBalance)
    {
        if (wealthBalance >= WealthGateCeiling) return true;

        // The chance rises linearly from 0 at 500 to 1 at 25000. For example, a wealth of 12750
        // gives 12250 / 24500 = 0.5.
        double chance = Math.Clamp((wealthBalance - MinimumWealthToBuild) / (WealthGateCeiling - MinimumWealthToBuild), 0.0, 1.0);
        // The remainder lies in -9999..9999 before Abs, so the hash is 0..9999. At a chance of 0,
        // only a hash of 0 passes.
        int hash = Math.Abs(HashCode.Combine((int)shippingLineId.Id, currentTick) % 10000);
        return hash / 10000.0 <= chance;
    }

    private static CivilianShipRole SelectRole(int freighterCount, int colonyShipCount, int currentTick)
    {
        // The scarcer role wins. On a tie, ticks divisible by 5 pick ColonyShip: counts 3 and 3
        // give ColonyShip at tick 10 and Freighter at tick 11.
        if (freighterCount < colonyShipCount) return CivilianShipRole.Freighter;
        if (colonyShipCount < freighterCount) return CivilianShipRole.ColonyShip;
        return (currentTick % 5) == 0 ? CivilianShipRole.ColonyShip : CivilianShipRole.Freighter;
    }

    private static CivilianShipTemplate? SelectTemplate(
        CivilianClassDesignService designService,
        IEntityRef shippingLineEntity,
        ref ShippingLine shippingLine,
        IReadOnlyList<CivilianShipTemplate> templates,
        CivilianShipRole role,
        int roleCount,
        int totalShips)
    {
        // Tiers are tried from highest to lowest. A roleCount of 6 tries 3, 2, 1; a roleCount of 4
        // tries 2, 1; a roleCount of 3 or less tries only tier 1.
        var preferredTiers = new List<int>();
        if (roleCount > 5) preferredTiers.Add(3);
        if (roleCount > 3) preferredTiers.Add(2);
        preferredTiers.Add(1);

        foreach (int tier in preferredTiers.Distinct())
        {
            CivilianShipTemplate? template = templates.FirstOrDefault(candidate => candidate.Role == role && candidate.Tier == tier);
            if (template is null) continue;

            // EnsureClass runs for every tier that has a template, even if that tier is then
            // rejected.
            EntityId classId = designService.EnsureClass(shippingLineEntity, ref shippingLine, template);
            double buildCost = designService.GetClassTotalBuildCost(classId);
            if (buildCost <= 0) continue;

            // Tier 3 with more than 20 ships, or tier 2 with more than 10, skips the affordability
            // test. For example, with 12 ships a tier-2 cost of 4000 passes at wealth 1500.
            bool passesWealthTierGate = (tier == 3 && totalShips > 20) || (tier == 2 && totalShips > 10) || buildCost <= shippingLine.WealthBalance;
            if (passesWealthTierGate) return template;
        }

        return null;
    }

    private static void RetireOldShipIfNeeded(IWorld world, EntityId shippingLineId, CivilianShipRole role, double currentTime)
    {
        EntityId oldestShipId = EntityId.Invalid;
        EntityId oldestFleetId = EntityId.Invalid;
        double oldestConstructedTime = double.MaxValue;
        int roleCount = 0;

        // Only ships that also carry ShipInstance and ShipFleetRef are counted or considered for
        // retirement.
        world.ForEach<CivilianShip, ShipInstance, ShipFleetRef>((
            EntityId entityId,
            ref CivilianShip civilianShip,
            ref ShipInstance ship,
            ref ShipFleetRef fleetRef) =>
        {
            if (civilianShip.ShippingLineEntityId != shippingLineId.Id || civilianShip.Role != role) return;
            roleCount++;
            // The strict comparison keeps the first ship seen when construction times are equal.
            if (ship.ConstructedGameTime < oldestConstructedTime)
            {
                oldestConstructedTime = ship.ConstructedGameTime;
                oldestShipId = entityId;
                oldestFleetId = new EntityId(fleetRef.FleetEntityId);
            }
        });

        // At least two ships of the role must be seen, and the oldest must have reached
        // RetirementAgeSeconds.
        if (roleCount <= 1 || oldestShipId == EntityId.Invalid || currentTime - oldestConstructedTime < RetirementAgeSeconds) return;
        // The ship's fleet entity is destroyed together with the ship, fleet first.
        if (oldestFleetId != EntityId.Invalid) world.DestroyEntity(oldestFleetId);
        world.DestroyEntity(oldestShipId);
    }
}
