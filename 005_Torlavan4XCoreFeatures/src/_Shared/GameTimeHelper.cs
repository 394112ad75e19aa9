/*
 * Turns simulation seconds into calendar values measured from the first of January of the world's
 * starting year, using a fallback year when the settings give none or a non-positive year.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features._Shared;

internal static class GameTimeHelper
{
    private const int FallbackYear = 2050;

    public static DateTime GetSimulationStartDate(IWorld world)
    {
        var year = 0;
        // If several settings components exist, the last one visited wins.
        world.ForEach<GameSettingsComponent>((_, ref gs) => year = gs.StartingYear);
        return new DateTime(year > 0 ? year : FallbackYear, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    public static long GetCurrentTicks(IWorld world)
    {
        var ticks = 0L;
        world.ForEach<GameTimeComponent>((_, ref gt) => ticks = gt.Ticks);
        if (ticks <= 0)
            return new DateTime(FallbackYear, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        return ticks;
    }

    public static DateTime SecondsToDateTime(IWorld world, double seconds) =>
        GetSimulationStartDate(world).AddSeconds(seconds);

    /// <summary>
    /// Same arithmetic without a world: 86400 seconds is one day after the start date.
    /// </summary>
    public static DateTime SecondsToDateTime(int startingYear, double seconds) =>
        new DateTime(startingYear > 0 ? startingYear : FallbackYear, 1, 1).AddSeconds(seconds);

    public static string SecondsToDateString(IWorld world, double seconds, string format = "d MMM yyyy") =>
        SecondsToDateTime(world, seconds).ToString(format);

    public static string SecondsToDateTimeString(IWorld world, double seconds, string format = "yyyy-MM-dd") =>
        SecondsToDateTime(world, seconds).ToString(format);

    public static int SecondsToYear(IWorld world, double seconds) =>
        SecondsToDateTime(world, seconds).Year;
}
