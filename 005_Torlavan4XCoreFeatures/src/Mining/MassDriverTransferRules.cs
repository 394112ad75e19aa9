/*
 * Pure arithmetic for mass-driver transfers each tick. It converts seconds to years and sets
 * capacity at 5000 per driver per year. It finds surplus above a reserve, a scale that keeps total
 * shipments within capacity, and packet speed.
 */
using System;

namespace Torlavan4X.Core.Features.Mining;

internal static class MassDriverTransferRules
{
    internal const double SecondsPerYear = 31536000d;
    internal const double PacketBaseSpeed = 1000d;
    internal const double PacketAmountPerDriver = 5000d;

    internal static double ComputeTimeSliceYears(double deltaTimeSeconds)
    {
        // A negative delta counts as zero; 86400 seconds gives about 0.00274 years.
        return Math.Max(0d, deltaTimeSeconds) / SecondsPerYear;
    }

    internal static double ComputeThroughput(int massDriverCount, double timeSliceYears)
    {
        // Two drivers over half a year give 5000; a negative count or slice gives 0.
        return Math.Max(0d, massDriverCount) * PacketAmountPerDriver * Math.Max(0d, timeSliceYears);
    }

    internal static double ComputeAnnualThroughput(int massDriverCount)
    {
        return ComputeThroughput(massDriverCount, 1d);
    }

    internal static double ComputeSurplus(double amount, double reserve)
    {
        return Math.Max(0d, amount - reserve);
    }

    internal static double ComputeTransferScale(double totalSurplus, double throughput)
    {
        if (totalSurplus <= 0d || throughput <= 0d)
        {
            return 0d;
        }

        // If surplus is 12000 and throughput is 5000, the scale is about 0.4167, so scaled
        // shipments add up to exactly the throughput. Any smaller surplus is sent whole.
        return totalSurplus > throughput ? throughput / totalSurplus : 1d;
    }

    internal static double ComputePacketSpeed(double throughput, double totalTransferred)
    {
        if (throughput <= 0d || totalTransferred <= 0d)
        {
            return PacketBaseSpeed;
        }

        // Speed rises as the amount moved falls below throughput; throughput 10000 and transferred
        // 2500 give 4000.
        return PacketBaseSpeed * (throughput / totalTransferred);
    }

    internal static double ComputePacketSpeed(double totalTransferred)
    {
        return PacketBaseSpeed;
    }
}
