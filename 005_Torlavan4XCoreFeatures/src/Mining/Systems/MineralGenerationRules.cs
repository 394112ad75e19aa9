using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// Rolls the mineral deposits of bodies that have none yet, and the geological survey work a body
/// needs. Each mineral of the resource registry is present with a 30% chance; its amount is the
/// square of a random share of the body's radius (at least 100 km) times 10, and its accessibility
/// lies between 0.1 and 1.0. Deposits start hidden until the body is surveyed.
/// </summary>
public static class MineralGenerationRules
{
    private const double PresenceChance = 0.3;
    private const double MinimumRadiusKm = 100.0;

    /// <summary>
    /// Geological survey points a body needs: one per 10 km of radius, one per 100 km for gas
    /// giants and superjovians, and at least 1.
    /// </summary>
    public static double CalculateGeoSurveyPointsRequired(in CelestialBodyComponent body)
    {
        double divisor = body.Type is CelestialType.GasGiant or CelestialType.Superjovian ? 100.0 : 10.0;
        return Math.Max(1.0, body.Radius / divisor);
    }

    /// <summary>
    /// Gives every body (stars aside) that is not yet marked its deposits, its survey state and the
    /// generated marker. A body that already holds deposits, from a scenario or a Space Master, is
    /// only marked.
    /// </summary>
    public static void GenerateAllPendingDeposits(IWorld world, IGameRegistry registry)
    {
        var random = Random.Shared;
        var pending = new List<EntityId>();
        world.ForEach((EntityId id, ref CelestialBodyComponent body) =>
        {
            if (body.Type is CelestialType.Star or CelestialType.None)
                return;
            var entity = world.GetEntity(id);
            if (entity is not null && !entity.Has<MineralDepositsGeneratedComponent>())
                pending.Add(id);
        });
        if (pending.Count == 0)
            return;

        var bodiesWithDeposits = new HashSet<long>();
        world.ForEach((EntityId _, ref MineralDepositComponent deposit) => bodiesWithDeposits.Add(deposit.BodyId.Id));

        var resources = registry.Get<GameResource>();
        var mineralHandles = new List<int>();
        foreach (var resource in resources.GetAll())
        {
            if (string.IsNullOrWhiteSpace(resource.Id))
                continue;
            var handle = resources.GetIndex(resource.Id);
            if (handle >= 0)
                mineralHandles.Add(handle);
        }

        // Deposits are created after the walks, so no entity is added while the world is
        // enumerated.
        foreach (var bodyId in pending)
        {
            var bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity is null)
                continue;

            var body = bodyEntity.Get<CelestialBodyComponent>();
            // Deposits key their body with generation 0.
            var depositBodyId = new EntityId(bodyId.Id, 0);
            if (!bodiesWithDeposits.Contains(bodyId.Id))
            {
                var maxRadius = Math.Max(MinimumRadiusKm, body.Radius);
                foreach (var handle in mineralHandles)
                {
                    if (random.NextDouble() >= PresenceChance)
                        continue;

                    var amount = Math.Pow(random.NextDouble() * maxRadius, 2.0) * 10.0;
                    var accessibility = Math.Round(0.1 + random.NextDouble() * 0.9, 2);
                    var deposit = world.CreateEntity();
                    deposit.Set(new MineralDepositComponent
                    {
                        BodyId = depositBodyId,
                        MineralId = handle,
                        OriginalAmount = amount,
                        CurrentAmount = amount,
                        Accessibility = accessibility,
                        OriginalAccessibility = accessibility,
                    });
                    deposit.Set(new MineralHiddenComponent());
                }
            }

            if (!bodyEntity.Has<GeoSurveyStateComponent>())
                bodyEntity.Set(new GeoSurveyStateComponent { PointsRequired = CalculateGeoSurveyPointsRequired(in body) });

            bodyEntity.Set(new MineralDepositsGeneratedComponent());
        }
    }
}
