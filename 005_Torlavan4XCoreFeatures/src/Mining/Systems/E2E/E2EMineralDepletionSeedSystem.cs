using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan4X.Core.Features.Mining.Systems.E2E;

/// <summary>
/// Drains one <see cref="MineralDepositComponent"/> deposit directly to a configured
/// fraction of its <see cref="MineralDepositComponent.OriginalAmount"/> and empties a
/// second one, simulating mined-down deposits without running any real mining-yield
/// arithmetic. Scoped to a specific <c>BodyId</c> when one is given, otherwise the
/// first matching deposit on any body is used.
///
/// One-shot by design: runs once on the first tick the seeder component is visible,
/// then removes the component. Identified as an E2E system (<see cref="SystemGroup.OnDemand"/>
/// because the harness runs paired core-only and core+E2E boot passes). See spec
/// <c>2026-05-18-on-demand-e2e-seams</c> for the seam taxonomy (Bucket-4 harness seam).
/// </summary>
[ModSystem(SystemGroup.OnDemand)]
public sealed class E2EMineralDepletionSeedSystem : ISystem
{
    // Spec default: drain to 4 % of OriginalAmount, well under the default 0.10
    // warning ratio, well above 0 (avoids depleted-state edge cases in the
    // in-transit depletion check at BddSurveyJourneySystem.cs).
    public const double DefaultWarningRatio = 0.04;

    public void Update(IWorld world, GameTime time)
    {
        // One-shot: Seeder present on first tick, removed after seeding.
        var found = false;
        // Only the first seeder component is used in a tick. Any others wait for later ticks.
        var seederId = default(EntityId);
        var seed = default(E2EMineralDepletionSeedComponent);
        world.ForEach<E2EMineralDepletionSeedComponent>(
            (EntityId id, ref E2EMineralDepletionSeedComponent c) =>
            {
                if (found)
                {
                    return;
                }

                found = true;
                seederId = id;
                seed = c;
            });

        if (!found)
        {
            return;
        }

        // A ratio of zero or below falls back to the default, so a seed left unset still drains to
        // 4%.
        var warningRatio = seed.WarningRatio <= 0 ? DefaultWarningRatio : seed.WarningRatio;
        ApplyWarning(world, seed.BodyId, seed.WarningMineralHandle, warningRatio);
        ApplyDanger(world, seed.BodyId, seed.DangerMineralHandle);

        // Removing the seeder makes this a one-shot, because later ticks find no seeder and return
        // early.
        var seederRef = world.GetEntity(seederId);
        seederRef?.Remove<E2EMineralDepletionSeedComponent>();
    }

    private static void ApplyWarning(IWorld world, EntityId bodyId, int mineralHandle, double warningRatio)
    {
        // A negative handle means this half of the seed is not used.
        if (mineralHandle < 0)
        {
            return;
        }

        // A NaN or infinite ratio would produce a meaningless amount, so nothing is changed.
        if (!double.IsFinite(warningRatio))
        {
            return;
        }

        if (warningRatio < 0)
        {
            warningRatio = 0;
        }

        var targetId = EntityId.Invalid;
        var target = default(MineralDepositComponent);
        var found = false;

        world.ForEach<MineralDepositComponent>(
            (EntityId id, ref MineralDepositComponent dep) =>
            {
                if (found)
                {
                    return;
                }

                // An Invalid bodyId matches deposits on any body. Otherwise only the given body's
                // deposits are checked.
                if (bodyId != EntityId.Invalid && dep.BodyId != bodyId)
                {
                    return;
                }

                if (dep.MineralId != mineralHandle)
                {
                    return;
                }

                // Deposits with no original amount are skipped, since any ratio of them would be
                // zero.
                if (dep.OriginalAmount <= 0)
                {
                    return;
                }

                found = true;
                targetId = id;
                target = dep;
            });

        if (!found)
        {
            return;
        }

        // Example: OriginalAmount 1000 at ratio 0.04 drains to 40. Ratios above 1 are capped at
        // the original amount.
        var drainTo = target.OriginalAmount * warningRatio;
        if (drainTo < 0)
        {
            drainTo = 0;
        }

        if (drainTo > target.OriginalAmount)
        {
            drainTo = target.OriginalAmount;
        }

        var targetRef = world.GetEntity(targetId);
        if (targetRef is null || !targetRef.Has<MineralDepositComponent>())
        {
            return;
        }

        ref var depositMut = ref targetRef.Get<MineralDepositComponent>();
        depositMut.CurrentAmount = drainTo;
    }

    private static void ApplyDanger(IWorld world, EntityId bodyId, int mineralHandle)
    {
        if (mineralHandle < 0)
        {
            return;
        }

        var targetId = EntityId.Invalid;
        var found = false;

        world.ForEach<MineralDepositComponent>(
            (EntityId id, ref MineralDepositComponent dep) =>
            {
                if (found)
                {
                    return;
                }

                if (bodyId != EntityId.Invalid && dep.BodyId != bodyId)
                {
                    return;
                }

                if (dep.MineralId != mineralHandle)
                {
                    return;
                }

                // Unlike ApplyWarning, this accepts deposits whose OriginalAmount is zero.
                found = true;
                targetId = id;
            });

        if (!found)
        {
            return;
        }

        var targetRef = world.GetEntity(targetId);
        if (targetRef is null || !targetRef.Has<MineralDepositComponent>())
        {
            return;
        }

        ref var depositMut = ref targetRef.Get<MineralDepositComponent>();
        depositMut.CurrentAmount = 0;
    }
}
