/*
 * Records completed technologies as standalone entities keyed by technology id, race id and game
 * id. From these records it derives the set of technology handles a race effectively holds. That
 * set merges matching completions with an initial set chosen by the race's starting level. It then
 * keeps adding available automatic-research technologies until none are left. Every query rescans
 * the world with ForEach, so results are recomputed on each call.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Research.Data;

/// <summary>
/// Shared completed/effective technology helpers used by research, UI, and diagnostics.
/// </summary>
public static class TechnologyUnlockState
{
    /// <summary>
    /// Blank ids are ignored, and an existing record with the same id, race and game stops a
    /// duplicate, so repeated calls do no further work.
    /// </summary>
    public static void RecordCompletedTechnology(IWorld world, string technologyId, int raceId = 0, int gameId = 0)
    {
        if (string.IsNullOrWhiteSpace(technologyId))
        {
            return;
        }

        var exists = false;
        world.ForEach((EntityId _, ref CompletedTechnologyComponent completed) =>
        {
            if (exists)
            {
                return;
            }

            // The comparison is ordinal, so ids that differ only in case produce separate records.
            if (completed.RaceId == raceId &&
                completed.GameId == gameId &&
                string.Equals(completed.TechnologyId.ToString(), technologyId, System.StringComparison.Ordinal))
            {
                exists = true;
            }
        });

        if (exists)
        {
            return;
        }

        // The id is stored as a FixedString128.
        world.CreateEntity().Set(new CompletedTechnologyComponent
        {
            TechnologyId = (FixedString128)technologyId,
            RaceId = raceId,
            GameId = gameId,
        });
    }

    /// <summary>
    /// Effective = completed techs + starting starter tree + automatic co-requisite closure.
    /// </summary>
    public static HashSet<int> GetEffectiveUnlockedTechnologies(
        IWorld world, IGameRegistry registry, int raceId = 0, int gameId = 0)
    {
        var unlocked = new HashSet<int>();

        world.ForEach((EntityId _, ref CompletedTechnologyComponent completed) =>
        {
            // A record with race or game id 0 works as a wildcard. For example, a RaceId 0 record
            // also counts for race 7, while a RaceId 3 record is skipped for race 7.
            if (completed.RaceId != 0 && completed.RaceId != raceId)
            {
                return;
            }

            if (completed.GameId != 0 && completed.GameId != gameId)
            {
                return;
            }

            // Ids the registry cannot resolve return a negative handle and are skipped.
            var handle = TechnologyRegistry.GetTechHandle(registry, completed.TechnologyId.ToString());
            if (handle >= 0)
            {
                unlocked.Add(handle);
            }
        });

        var startingLevel = ResolveStartingLevel(world, raceId);
        // Conventional and Nuclear both receive the conventional set. PreIndustrial receives
        // nothing. Every other level receives the general starting set.
        var initial = startingLevel is
            RaceStartingLevel.Conventional or RaceStartingLevel.Nuclear
            ? TechnologyRegistry.GetConventionalTechnologies(registry, raceId, gameId)
            : startingLevel == RaceStartingLevel.PreIndustrial
                ? System.Array.Empty<int>()
                : TechnologyRegistry.GetStartingTechnologies(registry, raceId, gameId);

        foreach (var techId in initial)
        {
            unlocked.Add(techId);
        }

        // This runs to a fixed point, because unlocking an automatic technology can make others
        // available. Add returns false for handles already present, so the loop stops once a full
        // pass adds nothing.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var available in TechnologyRegistry.GetAvailableTechnologies(
                         registry,
                         unlocked,
                         raceId,
                         gameId))
            {
                if (TechnologyRegistry.IsAutomaticResearch(registry, available) && unlocked.Add(available))
                {
                    changed = true;
                }
            }
        }

        return unlocked;
    }

    /// <summary>
    /// Player-view unlocked techs: same computation as
    /// <see cref="GetEffectiveUnlockedTechnologies"/> but scoped to the first race
    /// owned by the human player, falling back to the first race found.
    /// </summary>
    public static HashSet<int> GetPlayerViewUnlockedTechnologies(
        IWorld world, IGameRegistry registry, int gameId = 0)
    {
        var raceId = ResolvePlayerViewRaceId(world);
        return GetEffectiveUnlockedTechnologies(world, registry, raceId, gameId);
    }

    internal static int ResolvePlayerViewRaceId(IWorld world)
    {
        // A value of 0 stands for "no human player found"; only the first human player is kept.
        long humanPlayerId = 0;
        world.ForEach((EntityId id, ref PlayerComponent player) =>
        {
            if (humanPlayerId == 0 && player.IsHuman)
            {
                humanPlayerId = id.Id;
            }
        });

        int? owned = null;
        int? any = null;
        world.ForEach((EntityId id, ref RaceComponent race) =>
        {
            // The first race owned by that player wins. The first race seen overall is also
            // remembered as a fallback.
            if (!owned.HasValue && humanPlayerId != 0 && race.OwnerPlayerId.Id == humanPlayerId)
            {
                owned = (int)id.Id;
            }

            if (!any.HasValue)
            {
                any = (int)id.Id;
            }
        });

        // With no races at all, the result is 0. GetEffectiveUnlockedTechnologies then counts only
        // wildcard records, and the starting level falls back to the player-view lookup.
        return owned ?? any ?? 0;
    }

    private static RaceStartingLevel ResolveStartingLevel(IWorld world, int raceId)
    {
        // A specific race id matches only that entity, and an unknown id yields the default
        // starting level.
        if (raceId != 0)
        {
            RaceStartingLevel? scoped = null;
            world.ForEach((EntityId id, ref RaceComponent race) =>
            {
                if (!scoped.HasValue && id.Id == raceId)
                {
                    scoped = race.StartingLevel;
                }
            });

            return scoped ?? default(RaceStartingLevel);
        }

        // Race id 0 repeats the player-view choice: the human player's first race, else the first
        // race, else the default level.
        long humanPlayerId = 0;
        world.ForEach((EntityId id, ref PlayerComponent player) =>
        {
            if (humanPlayerId == 0 && player.IsHuman)
            {
                humanPlayerId = id.Id;
            }
        });

        RaceStartingLevel? owned = null;
        RaceStartingLevel? any = null;
        world.ForEach((EntityId id, ref RaceComponent race) =>
        {
            if (!owned.HasValue && humanPlayerId != 0 && race.OwnerPlayerId.Id == humanPlayerId)
            {
                owned = race.StartingLevel;
            }

            if (!any.HasValue)
            {
                any = race.StartingLevel;
            }
        });

        return owned ?? any ?? default(RaceStartingLevel);
    }
}
