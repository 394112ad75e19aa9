/*
 * This copies the active race's WealthComponent onto the lowest-Id game-time entity. The race
 * comes from the viewer context when its id is positive, or else from the survey visibility
 * index's faction for a null connection. The write is skipped when every compared numeric field
 * matches within 1e-9 and the balance snapshot is equal.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.Economy.Systems;

[ModSystem(SystemGroup.Presentation)]
[RunPhase(SystemRunPhase.PostSimulation)]
public sealed class EmpireWealthProjectionSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        var timeEntity = FindGameTimeEntity(world);
        if (timeEntity is null) return;

        var modActiveRaceId = ResolveActiveRaceId(world);
        // When there is no race, or the race has no wealth component, the time entity keeps
        // whatever wealth it already had.
        if (modActiveRaceId == EntityId.Invalid) return;

        var empireEntity = world.GetEntity(modActiveRaceId);
        if (empireEntity is null || !empireEntity.Has<WealthComponent>()) return;

        var wealth = empireEntity.Get<WealthComponent>();
        var existing = timeEntity.Has<WealthComponent>()
            ? timeEntity.Get<WealthComponent>()
            : default;

        // Five numeric fields are compared with a tolerance of 1e-9, and the snapshot is compared
        // with equality. Any difference causes the whole component to be copied.
        if (System.Math.Abs(existing.Balance - wealth.Balance) < 1e-9 &&
            System.Math.Abs(existing.AnnualIncome - wealth.AnnualIncome) < 1e-9 &&
            System.Math.Abs(existing.AnnualExpense - wealth.AnnualExpense) < 1e-9 &&
            System.Math.Abs(existing.EconomicProdModifier - wealth.EconomicProdModifier) < 1e-9 &&
            System.Math.Abs(existing.WealthCreationRate - wealth.WealthCreationRate) < 1e-9 &&
            existing.BalanceSnapshot == wealth.BalanceSnapshot)
        {
            return;
        }

        timeEntity.Set(wealth);
    }

    private static EntityId ResolveActiveRaceId(IWorld world)
    {
        if (SystemViewContext.CurrentViewerRaceId > 0)
        {
            // The viewer id is used here without normalization, unlike the representative-race
            // lookup in the resource sync.
            return new EntityId(SystemViewContext.CurrentViewerRaceId, 0);
        }

        return SurveyVisibilityIndex.ResolveFactionIdForConnection(world, null);
    }

    private static IEntityRef? FindGameTimeEntity(IWorld world)
    {
        var gameTimeEntityId = EntityId.Invalid;
        world.ForEach((EntityId id, ref GameTimeComponent _) =>
        {
            if (gameTimeEntityId == EntityId.Invalid || id.Id < gameTimeEntityId.Id)
                gameTimeEntityId = id;
        });

        return gameTimeEntityId == EntityId.Invalid ? null : world.GetEntity(gameTimeEntityId);
    }
}
