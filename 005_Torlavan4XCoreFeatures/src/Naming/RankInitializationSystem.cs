/*
 * Keeps one set of rank-definition entities per race in step with that race's chosen rank theme.
 * Each update groups existing RankDefinitionEntityComponent entities by owner race id. It then
 * picks each race that has a FactionRankProfileComponent and a non-empty rank list, and that
 * either has no rank entities yet or whose theme handle differs from the last one this instance
 * recorded. For the picked races it destroys the old entities when the theme changed and creates
 * two entities per rank entry, one for each leader type.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Naming
{
    [ModSystem(group: SystemGroup.Initialization)]
    public sealed class RankInitializationSystem : ISystem
    {
        private readonly Torlavan.Api.Data.IGameRegistry _registry;
        /// <summary>
        /// Last rank theme handle applied per race entity id. It lives only in this instance, so a
        /// fresh instance treats every race as changed and replaces its existing rank entities.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, int> _lastThemeHandleByRace
            = new System.Collections.Generic.Dictionary<long, int>();

        public RankInitializationSystem(Torlavan.Api.Data.IGameRegistry registry)
        {
            _registry = registry;
        }

        public void Update(IWorld world, GameTime time)
        {
            var rankEntitiesByRace = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<EntityId>>();
            world.ForEach<RankDefinitionEntityComponent>((id, ref def) =>
            {
                if (!rankEntitiesByRace.TryGetValue(def.OwnerRaceId.Id, out var list))
                {
                    list = new System.Collections.Generic.List<EntityId>();
                    rankEntitiesByRace[def.OwnerRaceId.Id] = list;
                }

                list.Add(id);
            });

            var toCreate = new System.Collections.Generic.List<(EntityId raceId, int handle, RankEntry[] rankEntries, bool themeChanged)>();
            world.ForEach<RaceComponent>((raceId, ref _) =>
            {
                var race = world.GetEntity(raceId);
                if (race == null || !race.Has<FactionRankProfileComponent>())
                {
                    return;
                }

                ref var profile = ref race.Get<FactionRankProfileComponent>();
                var ranks = NamingThemeRegistry.GetRankEntries(_registry, profile.RankThemeHandle);
                // A race whose theme yields no ranks, including a negative or unknown handle, is
                // skipped and keeps any rank entities it already has.
                if (ranks.Length == 0)
                {
                    return;
                }

                bool themeChanged = !_lastThemeHandleByRace.TryGetValue(raceId.Id, out var lastHandle)
                                    || lastHandle != profile.RankThemeHandle;

                // Example: if handle 3 is recorded and entities exist, the race is skipped. With
                // the same handle but no entities, it is rebuilt without destroying anything. If
                // the handle is now 5, the handle-3 entities are destroyed and rebuilt.
                if (!themeChanged && rankEntitiesByRace.ContainsKey(raceId.Id))
                {
                    return;
                }

                // Work is queued and applied after the ForEach, so no entity is created or
                // destroyed while races are being iterated.
                toCreate.Add((raceId, profile.RankThemeHandle, ranks, themeChanged));
            });

            for (int i = 0; i < toCreate.Count; i++)
            {
                var (raceId, handle, rankEntries, themeChanged) = toCreate[i];

                if (themeChanged && rankEntitiesByRace.TryGetValue(raceId.Id, out var old))
                {
                    for (int j = 0; j < old.Count; j++)
                    {
                        world.DestroyEntity(old[j]);
                    }
                }

                _lastThemeHandleByRace[raceId.Id] = handle;

                for (int j = 0; j < rankEntries.Length; j++)
                {
                    var entry = rankEntries[j];

                    // For a theme with 4 ranks, this loop creates 8 entities: a NavalCommander and
                    // a GroundForceCommander copy of each entry, carrying the same names and
                    // abbreviations.
                    world.CreateEntity()
                        .Set(new RankDefinitionEntityComponent
                        {
                            OwnerRaceId = raceId,
                            Level = entry.Level,
                            NavalName = entry.Naval,
                            GroundName = entry.Ground,
                            NavalAbbrev = entry.NavalAbbrev,
                            GroundAbbrev = entry.GroundAbbrev,
                            LeaderType = LeaderType.NavalCommander
                        });

                    world.CreateEntity()
                        .Set(new RankDefinitionEntityComponent
                        {
                            OwnerRaceId = raceId,
                            Level = entry.Level,
                            NavalName = entry.Naval,
                            GroundName = entry.Ground,
                            NavalAbbrev = entry.NavalAbbrev,
                            GroundAbbrev = entry.GroundAbbrev,
                            LeaderType = LeaderType.GroundForceCommander
                        });
                }
            }
        }
    }
}
