/*
 * Splits game time into five-second buckets, tells whether the latest time step crossed a bucket
 * boundary, and stretches recharge delays so readiness falls on a boundary.
 */
namespace Torlavan4X.Core.Features.Combat.Systems;

internal static class CombatSubPulse
{
    public const double SubPulseSeconds = 5.0;

    public static bool ShouldProcessSubPulse(in Torlavan.Api.GameTime time)
    {
        if (time.DeltaTime <= 0.0 || time.TotalTime <= 0.0)
        {
            return false;
        }

        long afterBucket = GetSubPulseBucket(time.TotalTime);
        // A step from 9.5 to 10.2 gives buckets 1 and 2, so it returns true.
        long previousBucket = GetSubPulseBucket(Math.Max(0.0, time.TotalTime - time.DeltaTime));
        return afterBucket > previousBucket;
    }

    private static long GetSubPulseBucket(double totalTime)
        => (long)Math.Floor((totalTime + 0.0001) / SubPulseSeconds);

    public static double AlignRechargeToSubPulse(double totalTime, double rechargeSeconds)
    {
        long currentBucket = GetSubPulseBucket(totalTime);
        // At least one bucket: at time 12 a 7-second recharge takes two buckets, so it is ready at
        // 20 and returns 8.
        long rechargeBuckets = Math.Max(1L, (long)Math.Ceiling(rechargeSeconds / SubPulseSeconds - 0.0001));
        double alignedReadyAt = (currentBucket + rechargeBuckets) * SubPulseSeconds;
        return Math.Max(0.0, alignedReadyAt - totalTime);
    }
}
