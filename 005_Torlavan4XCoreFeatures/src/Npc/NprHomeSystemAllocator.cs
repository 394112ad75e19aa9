using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.SpaceMasterSpawn;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemGeneration.Data;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Allocates a home system for an NPR using the same system generation
/// infrastructure as the player has. Each attempt uses its own position offset.
/// Systems are deleted and regenerated if no suitable homeworld is found.
/// </summary>
public static class NprHomeSystemAllocator
{
    /// <summary>
    /// Step outward from the anchor system, scaled by ring number for each NPR index.
    /// </summary>
    private const double SystemSpacingKm = 5.984e10;
    private const int MaxAttempts = 5;

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    /// <summary>
    /// Attempts to generate a system with a suitable Earth-like world.
    /// Deletes and retries if not found, up to MaxAttempts times.
    /// Returns Invalid if all attempts fail.
    /// </summary>
    public static (EntityId SystemId, EntityId? PlanetId) GenerateWithRetry(
        IWorld world,
        IGameRegistry registry,
        GameSettingsComponent settings,
        Random random,
        EntityId playerSystemId,
        int nprIndex)
    {
        if (registry == null)
            return (EntityId.Invalid, null);

        // Each retry passes its attempt number so the position angle shifts by 23 degrees per
        // attempt.
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var (systemId, planetId) = GenerateOnce(world, registry, settings, random,
                playerSystemId, nprIndex, attempt);

            if (planetId.HasValue)
                return (systemId, planetId);

            // No suitable planet - delete and retry
            if (systemId != EntityId.Invalid)
                DeleteSystem(world, systemId);
        }

        return (EntityId.Invalid, null);
    }

    private static (EntityId SystemId, EntityId? PlanetId) GenerateOnce(
        IWorld world,
        IGameRegistry registry,
        GameSettingsComponent settings,
        Random random,
        EntityId playerSystemId,
        int nprIndex,
        int attempt)
    {
        var (sx, sy) = GetSystemPosition(world, playerSystemId);

        // Unique angle and offsets per NPR and per attempt
        double angle = (nprIndex * 137.5 + attempt * 23.0) * Math.PI / 180.0;
        int ring = 1 + nprIndex;
        double x = sx + SystemSpacingKm * ring * Math.Cos(angle);
        double y = sy + SystemSpacingKm * ring * Math.Sin(angle);

        IEntityRef? handle;

        if (settings.UseKnownStars)
        {
            var knownStarRegistry = registry.Get<KnownStarSystemDefinition>();
            var candidates = knownStarRegistry?.GetAll()?.ToList();

            if (candidates == null || candidates.Count == 0)
                return (EntityId.Invalid, null);

            int minDist = settings.MinimumNPRDistance;
            // A maximum of 0 or less falls back to 25; if no known star fits the window the whole
            // list is used instead.
            int maxDist = settings.MaximumNPRDistance > 0 ? settings.MaximumNPRDistance : 25;

            var suitable = candidates
                .Where(c => c.DistanceFromSol >= minDist && c.DistanceFromSol <= maxDist)
                .ToList();

            if (suitable.Count == 0)
                suitable = candidates;

            var template = suitable[random.Next(suitable.Count)];
            handle = ProceduralScenarioGenerator.GenerateKnownSystem(world, registry, template, x, y);
        }
        else
        {
            handle = ProceduralScenarioGenerator.GenerateSingleSystem(world, registry, x, y, null);
        }

        if (handle == null)
            return (EntityId.Invalid, null);

        EntityId systemId = handle.Id;

        // Generate mineral deposits BEFORE checking for planet suitability
        // so compositions are properly populated
        MineralGenerationRules.GenerateAllPendingDeposits(world, registry);

        var planetId = SpaceMasterSpawnFeature.FindBestPlanetInSystem(world, systemId.Id);
        return (systemId, planetId);
    }

    // -------------------------------------------------------------------------
    // System deletion
    // -------------------------------------------------------------------------

    /// <summary>
    /// Deletes a system's star together with its planets and their moons.
    /// Used when no suitable homeworld is found.
    /// </summary>
    public static void DeleteSystem(IWorld world, EntityId starId)
    {
        // Collect all bodies orbiting the star
        var toDelete = new List<EntityId>();
        var planetIds = new HashSet<long>();

        world.ForEach(
            (EntityId id, ref OrbitComponent orbit) =>
            {
                if (orbit.Parent.Id == starId.Id)
                {
                    toDelete.Add(id);
                    planetIds.Add(id.Id);
                }
            });

        // Collect moons (bodies orbiting planets in this system)
        world.ForEach(
            (EntityId id, ref OrbitComponent orbit) =>
            {
                if (planetIds.Contains(orbit.Parent.Id))
                    toDelete.Add(id);
            });

        // The star is destroyed last, after all bodies that reference it as parent.
        toDelete.Add(starId);

        foreach (var id in toDelete)
            world.DestroyEntity(id);
    }

    // -------------------------------------------------------------------------
    // Galaxy link
    // -------------------------------------------------------------------------

    /// <summary>
    /// Links a newly generated system to an anchor system via a jump point link.
    /// </summary>
    public static void LinkSystemToGalaxy(IWorld world, EntityId anchorSystemId, EntityId nprSystemId)
    {
        SpaceMasterSpawnFeature.CreateJumpPointLink(world, anchorSystemId, nprSystemId);
    }

    /// <summary>
    /// Creates the NPR's starting empire within jump-range radius of their home system.
    /// Generated systems are linked to the home system and their jump points are
    /// marked explored for the NPR.
    /// Returns the number of systems created.
    /// </summary>
    public static int SeedEmpireRadius(
        IWorld world,
        IGameRegistry registry,
        GameSettingsComponent settings,
        Random random,
        EntityId nprRaceId,
        EntityId nprHomeStarId,
        string? philosophyId = null)
    {
        if (registry == null || nprHomeStarId == EntityId.Invalid)
            return 0;

        // NPRMaxStartSystems caps the radius only when positive; a result of 0 or less seeds
        // nothing.
        int empireRadius = NpcGameCreationSettings.CalculateEmpireRadius(settings, random, philosophyId);

        // Cap by NPRMaxStartSystems if set
        if (settings.NPRMaxStartSystems > 0)
            empireRadius = Math.Min(empireRadius, settings.NPRMaxStartSystems);

        if (empireRadius <= 0)
            return 0;

        int seeded = 0;

        for (int i = 0; i < empireRadius; i++)
        {
            var (systemId, _) = GenerateWithRetry(world, registry, settings, random,
                nprHomeStarId, nprIndex: i + 100);
            // Systems whose retries all fail are skipped, so the return count can be lower than
            // the radius.
            if (systemId == EntityId.Invalid)
                continue;

            // Link to home system (makes eligible for intelligence gathering)
            LinkSystemToGalaxy(world, nprHomeStarId, systemId);

            // Create JumpPointSurveyState so intelligence gathering can reveal contacts
            MarkJumpPointLinkExplored(world, nprRaceId, nprHomeStarId, systemId);

            seeded++;
        }

        return seeded;
    }

    /// <summary>
    /// Creates JumpPointSurveyState for the jump points connecting two systems
    /// (one per direction), marking them as Explored and Charted for the given faction.
    /// Without this, intelligence gathering cannot reveal contacts in the NPR's space.
    /// </summary>
    private static void MarkJumpPointLinkExplored(
        IWorld world,
        EntityId nprRaceId,
        EntityId systemA,
        EntityId systemB)
    {
        var jumpPointA = EntityId.Invalid;
        var jumpPointB = EntityId.Invalid;
        world.ForEach(
            (EntityId id, ref JumpPointComponent jp) =>
            {
                // Only one jump point per direction is recorded; if several match, the last one
                // seen wins.
                if (jp.SystemEntityId == systemA.Id && jp.LinkedSystemEntityId == systemB.Id)
                {
                    jumpPointA = id;
                    return;
                }
                if (jp.SystemEntityId == systemB.Id && jp.LinkedSystemEntityId == systemA.Id)
                    jumpPointB = id;
            });

        if (jumpPointA != EntityId.Invalid)
            CreateSurveyStateForFaction(world, nprRaceId.Id, jumpPointA.Id);
        if (jumpPointB != EntityId.Invalid)
            CreateSurveyStateForFaction(world, nprRaceId.Id, jumpPointB.Id);
    }

    private static void CreateSurveyStateForFaction(IWorld world, long factionEntityId, long jumpPointEntityId)
    {
        var entity = world.CreateEntity();
        // Survey state is a separate entity keyed by faction and jump point, replicated in group
        // 0.
        entity.Set(new ReplicationGroup { GroupId = 0 });
        entity.Set(new JumpPointSurveyState
        {
            FactionEntityId = factionEntityId,
            JumpPointEntityId = jumpPointEntityId,
            Explored = true,
            Charted = true,
            MilitaryRestricted = false
        });
    }

    /// <summary>Finds the parent star of a body by walking OrbitComponent.Parent chain.</summary>
    public static EntityId FindParentStar(IWorld world, EntityId bodyId)
    {
        var current = bodyId;
        // Walk is bounded to 16 levels so a cyclic orbit chain ends with Invalid instead of
        // looping.
        for (int depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity == null)
                return EntityId.Invalid;

            if (entity.Has<CelestialBodyComponent>() &&
                entity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
                return current;

            if (!entity.Has<OrbitComponent>())
                return EntityId.Invalid;

            var parent = entity.Get<OrbitComponent>().Parent;
            if (parent == EntityId.Invalid)
                return EntityId.Invalid;

            // Parent entity ID; assume generation 0 (standard for generated entities)
            current = new EntityId(parent.Id, 0);
        }
        return EntityId.Invalid;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Finds the system containing the first colony found, falling back to the first star.
    /// </summary>
    public static EntityId FindPlayerSystem(IWorld world)
    {
        var playerSystem = EntityId.Invalid;
        world.ForEach(
            (EntityId colonyId, ref ColonyComponent _) =>
            {
                // Only the first colony with a resolvable star is used; later colonies are
                // ignored.
                if (playerSystem != EntityId.Invalid)
                    return;
                var star = FindParentStar(world, colonyId);
                if (star != EntityId.Invalid)
                    playerSystem = star;
            });
        if (playerSystem != EntityId.Invalid)
            return playerSystem;

        var firstStar = EntityId.Invalid;
        world.ForEach(
            (EntityId id, ref CelestialBodyComponent body) =>
            {
                if (firstStar != EntityId.Invalid)
                    return;
                if (body.Type == CelestialType.Star)
                    firstStar = id;
            });

        return firstStar;
    }

    private static (double X, double Y) GetSystemPosition(IWorld world, EntityId systemId)
    {
        // An invalid anchor places generated systems around the origin.
        if (systemId == EntityId.Invalid)
            return (0, 0);
        var entity = world.GetEntity(systemId);
        return GalacticPosition.Get(entity);
    }
}
