/*
 * Decides whether a race may found a colony on a body, and supplies the entity lookup and naming
 * helpers that the rename command also uses. ValidateColonyCreation runs its checks in a fixed
 * order and returns the first failure: body found, body is a celestial body, race found, type
 * colonizable, no colony yet, gravity within tolerance unless skipped, and survey complete when
 * required. Ids are resolved through ResolveEntityId, which accepts the exact id or else the same
 * index at generation 0. Survey state comes either from a caller-supplied set of body ids or from
 * scanning survey components in the world.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Colony;

internal static class ColonyValidation
{
    /// <summary>
    /// Every type except gas giants and superjovians counts as colonizable.
    /// </summary>
    public static bool IsColonizableType(CelestialType type) =>
        type != CelestialType.GasGiant && type != CelestialType.Superjovian;

    /// <summary>
    /// Only an upper bound is tested. With IdealGravity 1.0 and GravityTolerance 0.5, a surface
    /// gravity of 1.5 passes and 1.6 fails, and a body with no environment component always fails.
    /// </summary>
    public static bool IsGravityTolerable(IEntityRef bodyEntity, in SpeciesComponent species)
    {
        if (!bodyEntity.Has<BodyEnvironmentComponent>())
            return false;

        var gravity = bodyEntity.Get<BodyEnvironmentComponent>();
        return gravity.SurfaceGravity <= species.IdealGravity + species.GravityTolerance;
    }

    public static bool IsSurveyComplete(IWorld world, EntityId bodyId, EntityId raceId)
    {
        var normalizedBodyId = ResolveEntityId(world, bodyId);
        var normalizedRaceId = ResolveEntityId(world, raceId);

        if (normalizedBodyId == EntityId.Invalid || normalizedRaceId == EntityId.Invalid)
            return false;

        // Rebuilding both ids from their numeric part lets them compare equal to ids built from
        // the long fields stored in survey records.
        normalizedBodyId = NormalizeEntityId(normalizedBodyId.Id);
        normalizedRaceId = NormalizeEntityId(normalizedRaceId.Id);

        bool surveyed = false;

        world.ForEach(
            (EntityId _, ref SurveyedBodyRecordComponent record) =>
            {
                // ForEach cannot be stopped early, so once a match is found the remaining
                // callbacks return at once.
                if (surveyed)
                    return;

                var recordBody = NormalizeEntityId(record.BodyEntityId);
                var recordFaction = NormalizeEntityId(record.FactionEntityId);

                if (recordBody == normalizedBodyId &&
                    recordFaction == normalizedRaceId)
                {
                    surveyed = true;
                }
            });

        if (surveyed)
            return true;

        // Falls back to survey progress entries, counting only those marked completed for the same
        // body and race.
        world.ForEach(
            (EntityId _, ref GeoSurveyProgressComponent progress) =>
            {
                if (surveyed)
                    return;

                if (!progress.Completed)
                    return;

                var progressBody = NormalizeEntityId(progress.BodyEntityId);
                var progressFaction = NormalizeEntityId(progress.FactionEntityId);

                if (progressBody == normalizedBodyId &&
                    progressFaction == normalizedRaceId)
                {
                    surveyed = true;
                }
            });

        return surveyed;
    }

    /// <summary>
    /// This overload ignores the race and only checks whether the body's numeric id is in the set.
    /// A null set or an invalid id gives false.
    /// </summary>
    public static bool IsSurveyComplete(
        IReadOnlySet<long> surveyedBodies,
        EntityId bodyId)
        => surveyedBodies != null && bodyId != EntityId.Invalid && surveyedBodies.Contains(bodyId.Id);

    public static bool HasExistingColony(IEntityRef bodyEntity) =>
        bodyEntity.Has<Core.Components.ColonyComponent>();

    public static ColonyValidationResult ValidateColonyCreation(
        IWorld world,
        EntityId bodyId,
        EntityId raceId,
        bool requireSurvey,
        IReadOnlySet<long>? surveyedBodies = null,
        bool skipGravityCheck = false)
    {
        var bodyEntity = ResolveEntity(world, bodyId);

        if (bodyEntity is null)
            return ColonyValidationResult.Fail($"Body {bodyId.Id} was not found.");

        if (!bodyEntity.Has<CelestialBodyComponent>())
            return ColonyValidationResult.Fail($"Entity {bodyId.Id} is not a colonizable body.");

        var raceEntity = ResolveEntity(world, raceId);

        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
            return ColonyValidationResult.Fail($"Race {raceId.Id} was not found.");

        var body = bodyEntity.Get<CelestialBodyComponent>();

        if (!IsColonizableType(body.Type))
        {
            var bodyName = GetEntityName(bodyEntity, $"Body {bodyId.Id}");
            return ColonyValidationResult.Fail($"{bodyName} cannot be colonized.");
        }

        if (HasExistingColony(bodyEntity))
        {
            var bodyName = GetEntityName(bodyEntity, $"Body {bodyId.Id}");
            return ColonyValidationResult.Fail($"{bodyName} already has a colony.");
        }

        if (!skipGravityCheck)
        {
            var species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, raceEntity, out _);

            if (!IsGravityTolerable(bodyEntity, species))
            {
                var bodyName = GetEntityName(bodyEntity, $"Body {bodyId.Id}");
                return ColonyValidationResult.Fail($"{bodyName} exceeds the species gravity tolerance.");
            }
        }

        if (requireSurvey)
        {
            // The survey-state component must be present even when the caller's set already lists
            // the body.
            if (!bodyEntity.Has<GeoSurveyStateComponent>())
            {
                var bodyName = GetEntityName(bodyEntity, $"Body {bodyId.Id}");
                return ColonyValidationResult.Fail($"{bodyName} has no geological survey data.");
            }

            // A supplied set replaces the world scan, so per-race survey records are not consulted
            // in that case.
            var surveySatisfied = surveyedBodies is null
                ? IsSurveyComplete(world, bodyEntity.Id, raceEntity.Id)
                : IsSurveyComplete(surveyedBodies, bodyEntity.Id);

            if (!surveySatisfied)
            {
                var bodyName = GetEntityName(bodyEntity, $"Body {bodyId.Id}");
                return ColonyValidationResult.Fail($"Geological survey required for {bodyName}.");
            }
        }

        return ColonyValidationResult.Ok();
    }

    internal static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        var normalizedId = ResolveEntityId(world, entityId);
        return normalizedId == EntityId.Invalid ? null : world.GetEntity(normalizedId);
    }

    internal static EntityId ResolveEntityId(IWorld world, EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
            return EntityId.Invalid;

        // The exact id is tried first. If a non-zero generation finds nothing, the lookup is
        // retried at generation 0, so an id with a stale generation still resolves to the
        // generation-0 entity with the same index.
        var exactEntity = world.GetEntity(entityId);

        if (exactEntity != null)
            return exactEntity.Id;

        if (entityId.Generation != 0)
        {
            var gen0Id = new EntityId(entityId.Id, 0);
            if (world.GetEntity(gen0Id) != null)
                return gen0Id;
        }

        return EntityId.Invalid;
    }

    internal static string GetEntityName(IEntityRef entity, string fallback)
    {
        if (!entity.Has<MetadataComponent>())
            return fallback;

        var text = entity.Get<MetadataComponent>().Name.ToString();
        // A blank stored name also falls back, so callers get the fallback text instead of an
        // empty name.
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Non-positive ids map to Invalid, so records with unset body or faction fields never match a
    /// resolved id.
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId)
        => entityId > 0 ? new EntityId(entityId) : EntityId.Invalid;
}
