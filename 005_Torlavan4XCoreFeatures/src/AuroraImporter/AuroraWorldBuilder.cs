using Torlavan.Api;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan.AuroraImporter.IR;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.AuroraImporter;

/// <summary>
/// Maps a parsed <see cref="AuroraGameModel"/> onto a target Torlavan world
/// by writing components directly.
/// Coverage: systems -> bodies -> races -> populations -> minerals -> techs,
/// plus the game clock. Data that cannot be mapped is noted in the
/// <see cref="ImportReport"/> rather than silently dropped.
/// </summary>
public static class AuroraWorldBuilder
{
    /// <summary>
    /// Converts degrees to radians, e.g. 90 degrees * (π/180) ≈ 1.5708.
    /// </summary>
    private const double DegToRad = Math.PI / 180.0;
    /// <summary>
    /// E.g. 2 hours * 3600 = 7200 seconds.
    /// </summary>
    private const double HoursToSeconds = 3600.0;

    /// <param name="world">
    /// Target world — normally a fresh isolated <see cref="Torlavan.Api.World"/>
    /// (see <c>World.Create(...)</c>), so mapping a parse result twice never
    /// appends the same Aurora entities to an already-populated world.
    /// </param>
    /// <param name="registry">
    /// Needed by <see cref="MapMinerals"/> (to resolve mineral type by content
    /// id -> stable Torlavan resource index, never a raw Aurora id) and
    /// <see cref="MapTechs"/> (<see cref="TechnologyRegistry.GetHandleByAuroraTechId"/>/
    /// <see cref="TechnologyRegistry.GetTechId"/>). Has no effect on the rest of
    /// the import — systems/bodies/jump-points/races/populations/the clock
    /// don't touch it (a race's NPR flag comes straight from
    /// <see cref="AuroraRace.IsNpr"/>/<see cref="AuroraRace.IsSpecialNpr"/>, not
    /// a registry lookup).
    /// </param>
    /// <param name="logger">
    /// Optional. Warns when the save's runtime tables look stale (never fails
    /// the import) and logs a summary of the import counts.
    /// </param>
    public static ImportReport Map(IWorld world, AuroraGameModel model, IGameRegistry registry, IGameLogger? logger = null)
    {
        ImportReport report = new ImportReport();
        // Staleness only flags the report and warns; the import still runs in full.
        if (model.Staleness?.IsStale == true)
        {
            report.Stale = true;
            report.StaleReason = model.Staleness.Reason;
            logger?.Warn("AuroraImporter", "STALE DB detected — runtime tables (race_techs/ship_classes) unreliable. " + model.Staleness.Reason);
        }
        // The clock depends on none of the id maps, so it can be set before any entities are
        // mapped.
        SetGameClock(world, model, report);

        // Keyed by Aurora ids, so later steps resolve references through these maps instead of
        // using raw ids as entities.
        Dictionary<int, EntityId> systemToStar = new Dictionary<int, EntityId>();
        Dictionary<int, EntityId> bodyToEntity = new Dictionary<int, EntityId>();
        Dictionary<int, EntityId> raceToEntity = new Dictionary<int, EntityId>();

        // Order matters: each step fills or reads the id maps above, so systems precede orbit
        // linking and jump points, bodies precede orbits, populations and minerals, and races
        // precede populations and techs.
        MapSystems(world, model, report, systemToStar);
        MapBodies(world, model, report, bodyToEntity);
        LinkOrbitPositions(world, model, report, systemToStar, bodyToEntity);
        MapJumpPoints(world, model, report, systemToStar);
        MapRaces(world, model, report, raceToEntity);
        MapPopulations(world, model, report, bodyToEntity, raceToEntity);
        MapMinerals(world, model, registry, report, bodyToEntity);
        MapTechs(world, model, registry, report, raceToEntity);

        logger?.Info("AuroraImporter", $"Imported systems/bodies/jumps/races/pops/minerals/techs; mapped={report.Mapped} approx={report.Approximated} unmapped={report.Unmapped} dropped={report.Dropped}.");
        return report;
    }

    private static void SetGameClock(IWorld world, AuroraGameModel model, ImportReport report)
    {
        EntityId clockId = EntityId.Invalid;
        // Reuses an existing clock entity rather than adding a second one; if several exist, the
        // last one visited wins, and if none exist clockId stays Invalid.
        world.ForEach<GameTimeComponent>((EntityId id, ref GameTimeComponent _) => clockId = id);
        // Falls back to a new entity when the lookup yields null, so the clock is always written.
        IEntityRef clock = world.GetEntity(clockId) ?? world.CreateEntity();
        clock.Set(new GameTimeComponent
        {
            TotalTime = model.Meta.GameTimeSeconds,
            SpeedFactor = 0.0, // imported games always start paused
        });
        // One Dropped count covers all three settings together, not one count for each setting.
        report.Dropped++; // Meta.StartYear/Difficulty/ResearchSpeed have no Torlavan component to land in.
        report.Notes.Add($"game settings (StartYear={model.Meta.StartYear}, Difficulty={model.Meta.DifficultyModifier}, " +
                          $"ResearchSpeed={model.Meta.ResearchSpeed}) deferred (GameSettingsComponent mapping).");
    }

    private static void MapSystems(IWorld world, AuroraGameModel model, IImportReportPlaceholder? unused = null)
    {
    }
}
