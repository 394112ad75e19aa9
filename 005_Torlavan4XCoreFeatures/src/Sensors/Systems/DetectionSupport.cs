using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

/// <summary>
/// Shared detection helpers: five-second increment bucketing, the detection clock stamp, sensor
/// range formulas and earliest-contact geometry.
/// </summary>
internal static class DetectionSupport
{
    public const double IncrementDurationSeconds = 5.0;
    /// <summary>
    /// One 365-day year expressed in seconds.
    /// </summary>
    public const double ContactExpirySeconds = 365.0 * 24.0 * 3600.0;

    /// <summary>
    /// True only on the frame whose time step crosses into a new five-second bucket, so detection
    /// runs once per increment whatever the frame rate. A zero or negative step, or a zero total
    /// time, never triggers.
    /// </summary>
    public static bool ShouldProcessIncrement(in GameTime time)
    {
        if (time.DeltaTime <= 0.0 || time.TotalTime <= 0.0)
        {
            return false;
        }

        var currentBucket = GetIncrementBucket(time.TotalTime);
        // Clamped at zero so the first frame after start compares against bucket 0.
        var previousBucket = GetIncrementBucket(Math.Max(0.0, time.TotalTime - time.DeltaTime));
        return currentBucket > previousBucket;
    }

    public static long GetIncrementBucket(double totalTime)
    {
        // The small epsilon keeps a time such as 14.99999 from rounding down a bucket; 10.0 gives
        // bucket 2 and 14.9999 gives bucket 3.
        return (long)Math.Floor((totalTime + 0.0001) / IncrementDurationSeconds);
    }

    public static double GetCurrentSimTime(IWorld world)
    {
        var totalTime = 0.0;
        // Takes the largest total time over all clock components and returns 0 when none exist.
        world.ForEach<GameTimeComponent>((EntityId _, ref GameTimeComponent gameTime) =>
        {
            totalTime = Math.Max(totalTime, gameTime.TotalTime);
        });

        return totalTime;
    }

    public static bool IsContactCurrent(double lastUpdateTime, double currentSimTime)
    {
        // A contact stays current only while it is less than one increment old, so 4.9 seconds
        // counts and 5.0 does not.
        return currentSimTime - lastUpdateTime < IncrementDurationSeconds;
    }

    /// <summary>
    /// Prefers the last stamped increment time so all consumers agree on one reference even between
    /// increments.
    /// </summary>
    public static double GetDetectionReferenceTime(IWorld world)
    {
        var stamped = 0.0;
        world.ForEach<DetectionClockState>((EntityId _, ref DetectionClockState clock) =>
        {
            if (clock.LastIncrementSimTime > stamped)
                stamped = clock.LastIncrementSimTime;
        });
        if (stamped > 0.0)
            return stamped;

        // Fall back to game clock if no stamp exists.
        return GetCurrentSimTime(world);
    }

    public static double GetLastIncrementSimTime(IWorld world)
    {
        var stamped = 0.0;
        world.ForEach<DetectionClockState>((EntityId _, ref DetectionClockState clock) =>
        {
            if (clock.LastIncrementSimTime > stamped)
                stamped = clock.LastIncrementSimTime;
        });
        return stamped;
    }

    public static void StampDetectionClock(IWorld world, double lastIncrementSimTime)
    {
        var existing = EntityId.Invalid;
        // Keeps the last clock entity enumerated, and the stamp overwrites it in place so the
        // world holds one clock instead of gaining another each increment.
        world.ForEach<DetectionClockState>((EntityId id, ref DetectionClockState _) => existing = id);

        var entity = existing != EntityId.Invalid ? world.GetEntity(existing) : null;
        if (entity is not null)
        {
            entity.Set(new DetectionClockState { LastIncrementSimTime = lastIncrementSimTime });
        }
        else
        {
            world.CreateEntity().Set(new DetectionClockState { LastIncrementSimTime = lastIncrementSimTime });
        }
    }

    public static double CalculateActiveRange(
        double maxRangeKm,
        float crossSection,
        float resolution,
        int sensorEccmLevel,
        int targetJammerStrength,
        bool jammerActive)
    {
        if (maxRangeKm <= 0)
        {
            return 0;
        }

        var effectiveRange = maxRangeKm;
        // A target smaller than the sensor resolution shrinks the range by the square of the
        // ratio: a cross-section of half the resolution gives a quarter of the range.
        if (resolution > 0f && crossSection < resolution)
        {
            var ratio = crossSection / resolution;
            effectiveRange *= ratio * ratio;
        }

        // Each jammer level above the sensor's ECCM cuts the range by 25%; two levels over leave
        // 0.5625 of it. Equal or lower jammer strength has no effect.
        if (jammerActive && targetJammerStrength > sensorEccmLevel)
        {
            effectiveRange *= Math.Pow(0.75, targetJammerStrength - sensorEccmLevel);
        }

        return Math.Max(0, effectiveRange);
    }

    /// <summary>
    /// Range grows with the geometric mean of sensitivity and signature; both at 1 give 250,000 km.
    /// A zero or negative input gives no range.
    /// </summary>
    public static double CalculatePassiveRange(float sensitivity, float signature)
    {
        if (sensitivity <= 0f || signature <= 0f)
        {
            return 0;
        }

        return Math.Sqrt(sensitivity * signature) * 250000.0;
    }

    /// <summary>
    /// Squared distance, so callers can compare it against a squared range without a square root.
    /// </summary>
    public static double CalculateDistanceSquared(double sourceX, double sourceY, double targetX, double targetY)
    {
        var dx = sourceX - targetX;
        var dy = sourceY - targetY;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Computes the fraction t* ∈ [0,1] along the target's straight-line path at which it first
    /// comes within <paramref name="effectiveRange"/> of the sensor source, using closed-form
    /// segment-vs-circle intersection.
    ///   - Returns <c>false</c> when the target never enters range this increment (no detection).
    ///   - Returns <c>true, tStar = 0</c> when the target already starts within range.
    ///   - Returns <c>true, tStar ∈ (0,1]</c> when the target first crosses the range boundary
    ///     during its increment-long transit.
    /// </summary>
    public static bool TryFindEarliestContact(
        double sensorX, double sensorY,
        double targetX0, double targetY0,
        double targetX1, double targetY1,
        double effectiveRange,
        out double tStar)
    {
        tStar = 0.0;
        if (effectiveRange <= 0.0)
            return false;

        // Relative position at t=0: r0 = target0 - sensor.
        // Relative motion over the increment: v = (target1 - sensor) - r0; the sensor is
        // treated as stationary.
        // t* satisfies |r0 + t*·v|² = R²  →  a·t² + b·t + c = 0  with:
        //   a = |v|²,  b = 2·(r0·v),  c = |r0|² − R²
        double r0x = targetX0 - sensorX;
        double r0y = targetY0 - sensorY;
        double vx  = (targetX1 - sensorX) - r0x;
        double vy  = (targetY1 - sensorY) - r0y;

        double a = vx * vx + vy * vy;
        double b = 2.0 * (r0x * vx + r0y * vy);
        double c = r0x * r0x + r0y * r0y - effectiveRange * effectiveRange;

        // If already inside at t=0 the tightest crossing is at t=0.
        if (c <= 0.0)
        {
            tStar = 0.0;
            return true;
        }

        // Degenerate: (nearly) zero motion, solve the linear equation b·t + c = 0.
        if (a < 1e-12)
        {
            // With b ≥ 0 the distance is not shrinking, and c > 0 already means outside, so range
            // is never reached.
            if (b >= 0.0) return false; // moving away — no approach
            double t2 = -c / b;
            if (t2 > 1.0) return false;
            tStar = Math.Max(0.0, t2);
            return true;
        }

        double disc = b * b - 4.0 * a * c;
        if (disc < 0.0)
            return false; // path never comes within effectiveRange

        double sqrtDisc = Math.Sqrt(disc);
        // The smaller root is the first boundary crossing (entering range).
        double t1 = (-b - sqrtDisc) / (2.0 * a);
        double t2root = (-b + sqrtDisc) / (2.0 * a);

        // t2root < 0 means the path lies wholly after the exit, and t1 > 1 means entry comes after
        // the increment ends.
        if (t2root < 0.0 || t1 > 1.0)
        {
            // Both crossings are outside [0,1]: no contact during this increment.
            return false;
        }

        // tStar is the first time the target is inside the circle, clamped to [0,1].
        tStar = Math.Clamp(t1, 0.0, 1.0);
        return true;
    }

    /// <summary>
    /// Walks up orbit parents until it reaches a star-system body and returns its id, or 0 on a
    /// missing entity, an orbitless body or no parent. The depth cap of 16 also ends a cyclic
    /// parent chain.
    /// </summary>
    public static long ResolveBodySystemId(IWorld world, EntityId bodyId)
    {
        var currentId = bodyId;
        for (var depth = 0; depth < 16; depth++)
        {
            var body = world.GetEntity(currentId);
            if (body is null)
            {
                return 0;
            }

            if (body.Has<CelestialBodyComponent>()
                && body.Get<CelestialBodyComponent>().Type == CelestialType.StarSystem)
            {
                return body.Id.Id;
            }

            if (!body.Has<OrbitComponent>())
            {
                return 0;
            }

            var parent = body.Get<OrbitComponent>().Parent;
            if (parent == EntityId.Invalid)
            {
                return 0;
            }

            currentId = parent;
        }

        return 0;
    }
}
