/*
 * Accrues training points on ships each tick according to the naval administrative command their
 * fleet is attached to. Elapsed game seconds are converted to years. Each fleet linked to an
 * entity carrying NavalAdminCommand gets a multiplier from the command's type and a leader bonus.
 * Every ship whose ShipFleetRef points at that fleet then receives the scaled gain. The inner scan
 * over all ShipFleetRef entities runs once for each qualifying fleet.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Leaders;

namespace Torlavan4X.Core.Features.Ship.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Pre)]
[RunOrder(2)]
public sealed class FleetTrainingSystem : ISystem
{
    private const double SecondsPerYear = 365.0 * 24 * 60 * 60;
    private const double PassiveTrainingRatePerYear = 30.0;
    private const double ActiveTrainingRatePerYear = 1000.0;

    public void Update(IWorld world, GameTime time)
    {
        var deltaYears = time.DeltaTime / SecondsPerYear;
        if (deltaYears <= 0)
            return;

        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            var adminCommandEntityId = fleet.AdminCommandEntityId;
            // An ID of zero or less means the fleet has no admin command link, so it earns
            // nothing.
            if (adminCommandEntityId <= 0)
                return;

            var adminEntity = world.GetEntity(new EntityId(adminCommandEntityId));
            if (adminEntity is null || !adminEntity.Has<NavalAdminCommand>())
                return;

            var admin = adminEntity.Get<NavalAdminCommand>();
            var isTrainingAdmin = admin.AdminTypeId == 5;
            var fleetTrainingMultiplier = ResolveFleetTrainingMultiplier(admin.AdminTypeId);
            if (fleetTrainingMultiplier <= 0)
                return;

            var leaderBonus = ResolveLeaderBonus(world, adminEntity);

            world.ForEach<ShipFleetRef>((shipId, ref shipFleet) =>
            {
                if (shipFleet.FleetEntityId != fleetId.Id)
                    return;

                var shipEntity = world.GetEntity(shipId);
                if (shipEntity is null || !shipEntity.Has<ShipTrainingState>())
                    return;

                ref var training = ref shipEntity.Get<ShipTrainingState>();
                var gain = PassiveTrainingRatePerYear;
                if (isTrainingAdmin)
                    gain += ActiveTrainingRatePerYear;

                // The yearly rate is scaled by elapsed time. With type 5, a leader bonus of 1 and
                // one day elapsed, deltaYears is 86400 / 31536000 ≈ 0.00274, so gain is (30 +
                // 1000) × 1 × 1 × 0.00274 ≈ 2.82 points. Type 0 earns only 30 × 0.10 = 3 points
                // per year.
                gain *= fleetTrainingMultiplier * leaderBonus * deltaYears;
                // Capped at 500. Math.Min also pulls any value already above 500 down to 500.
                training.TFPoints = Math.Min(500.0, training.TFPoints + gain);
            });
        });
    }

    /// <summary>
    /// Only types 0 and 5 earn training. Any other type yields 0, which makes Update skip the
    /// fleet.
    /// </summary>
    private static double ResolveFleetTrainingMultiplier(int adminTypeId)
        => adminTypeId switch
        {
            0 => 0.10,
            5 => 1.00,
            _ => 0.0
        };

    /// <summary>
    /// Returns the neutral factor 1.0 when there is no assignment component, no valid leader, or
    /// the lookup gives zero or less, so a missing leader never blocks training.
    /// </summary>
    private static double ResolveLeaderBonus(IWorld world, IEntityRef adminEntity)
    {
        if (!adminEntity.Has<LeaderAssignmentTargetComponent>())
            return 1.0;

        var leaderId = adminEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader;
        if (leaderId == Torlavan.Api.EntityId.Invalid)
            return 1.0;

        var bonus = LeaderBonusLookup.GetBonus(world, leaderId, 37);
        return bonus > 0 ? bonus : 1.0;
    }
}
