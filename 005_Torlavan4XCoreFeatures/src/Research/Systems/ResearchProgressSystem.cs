using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Research.Systems;

/// <summary>
/// Accumulates research progress per in-game tick for all active projects.
/// Debits the owning race's research wealth account and advances the progress counter.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PostSimulate)]
public sealed class ResearchProgressSystem : ISystem
{
    /// <summary>
    /// Seconds in a 365-day year.
    /// </summary>
    private const double SecondsPerYear = 31_536_000.0;

    /// <summary>
    /// Advances each project's progress by the annual RP it has been allocated, scaled to the in-game
    /// time elapsed this tick. On completion, <see cref="ResearchQueueSystem"/> advances the queue next frame.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        // DeltaTime is read as seconds and converted on a 365-day year, while completion dates use
        // 365.25 days, so projected dates drift slightly from actual progress.
        double deltaTimeYears = time.DeltaTime / SecondsPerYear;
        long timestamp = WealthLedger.ToTimestamp(time.TotalTime);

        world.ForEach<ResearchProjectAssignment>((EntityId id, ref ResearchProjectAssignment project) =>
        {
            if (!project.IsActive || project.IsPaused)
            {
                return;
            }

            if (project.ProgressRP >= project.TotalCostRP)
            {
                // Completed — queue system will advance to the next project next frame.
                return;
            }

            if (project.AnnualRP <= 0)
            {
                return;
            }

            // For example 1000 RP a year over a one-hour tick gives about 0.114 RP.
            double rpThisTick = project.AnnualRP * deltaTimeYears;

            // Debit this tick's research cost from the owning race's shared wealth account.
            var raceEntityId = new EntityId(project.RaceId, 0);
            var raceWealth = WealthEntityResolver.EnsureForRace(world, raceEntityId);
            // The expense is charged every tick that progress accrues, whether the points go to
            // the race pool or to the project.
            WealthLedger.ApplyExpense(raceWealth, WealthUseCategory.Research, rpThisTick, timestamp);

            var raceEntity = world.GetEntity(raceEntityId);
            // When the race has an accumulator, this tick's points go to the race pool and the
            // project's own ProgressRP is not advanced here.
            if (raceEntity != null && raceEntity.Has<RaceResearchAccumulator>())
            {
                // Stack-local: read/write the accumulator in place — no copy-out/copy-back.
                ref RaceResearchAccumulator accum = ref raceEntity.Get<RaceResearchAccumulator>();
                accum.AccumulatedRP += rpThisTick;
            }
            else
            {
                project.ProgressRPFraction += rpThisTick;
                // Only whole points move into ProgressRP, and the fraction carries forward, so
                // small per-tick amounts are not lost to truncation.
                int wholeRP = (int)project.ProgressRPFraction;
                if (wholeRP > 0)
                {
                    project.ProgressRP += wholeRP;
                    project.ProgressRPFraction -= wholeRP;
                }
            }
        });
    }
}
