/*
 * Turns jammer strength and ECCM level into a hit-chance multiplier for beam and missile fire.
 * Jammer strength comes from the target ship's class stats, reached through ShipClassRef. The
 * ordnance ECCM level comes from the design's stats JSON. Both values then feed ResolveFactor,
 * which the beam and missile paths share unchanged.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

internal static class ElectronicWarfareResolver
{
    internal static double ResolveBeamEccmFactor(double targetJammerStrength, double eccmLevel)
    {
        return ResolveFactor(targetJammerStrength, eccmLevel);
    }

    internal static double ResolveMissileEccmFactor(double targetJammerStrength, double eccmLevel)
    {
        return ResolveFactor(targetJammerStrength, eccmLevel);
    }

    internal static double ResolveTargetBeamJammerStrength(IWorld world, EntityId targetId)
    {
        return ResolveTargetJammerStrength(world, targetId, beam: true);
    }

    internal static double ResolveTargetMissileJammerStrength(IWorld world, EntityId targetId)
    {
        return ResolveTargetJammerStrength(world, targetId, beam: false);
    }

    /// <summary>
    /// Reads the missile jammer of the launching ship itself, through the same class lookup used
    /// for targets.
    /// </summary>
    internal static double ResolveSalvoMissileJammerStrength(IWorld world, EntityId launchingShipId)
    {
        return ResolveTargetMissileJammerStrength(world, launchingShipId);
    }

    internal static double ResolveOrdnanceEccmLevel(
        in Torlavan4X.Core.Features.OrdnanceDesigner.Components.OrdnanceDesign design)
    {
        // A design without the ECCM flag counts as level 0, as does one whose stats have no
        // eccm_level key.
        if (!design.HasEccm)
            return 0.0;

        var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
        return stats.TryGetValue("eccm_level", out var value) ? value : 0.0;
    }

    private static double ResolveFactor(double targetJammerStrength, double eccmLevel)
    {
        // No jamming means no penalty; the target lookups below clamp strength at 0, so they land
        // here when nothing is found.
        if (targetJammerStrength <= 0.0)
            return 1.0;

        // ECCM cancels jamming only when it matches or exceeds it, and gives no partial reduction
        // otherwise. Example: jammer 2 with ECCM 1 gives 0.75^2 = 0.5625, while ECCM 2 gives 1.0.
        if (targetJammerStrength <= eccmLevel)
            return 1.0;

        return Math.Pow(0.75, targetJammerStrength);
    }

    private static double ResolveTargetJammerStrength(IWorld world, EntityId targetId, bool beam)
    {
        // Any missing link (no entity, no ShipClassRef, no class entity or no stats) yields 0,
        // which ResolveFactor treats as unjammed.
        var targetEntity = world.GetEntity(targetId);
        if (targetEntity is null)
            return 0.0;

        if (!targetEntity.Has<ShipClassRef>())
            return 0.0;

        var classRef = targetEntity.Get<ShipClassRef>();
        var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId));
        if (classEntity is null || !classEntity.Has<ShipClassStats>())
            return 0.0;

        var stats = classEntity.Get<ShipClassStats>();
        return beam
            ? Math.Max(0.0, stats.FireControlJammerStrength)
            : Math.Max(0.0, stats.MissileJammerStrength);
    }
}
