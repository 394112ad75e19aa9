using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ruins.Components;

namespace Torlavan4X.Core.Features.Ruins.Systems;

/// <summary>
/// RunOrder -1 makes this run ahead of other systems with the default order in the sim tick, so
/// they see this tick's bonuses.
/// </summary>
[ModSystem(SystemGroup.WorldSimulation)]
[RunPhase(SystemRunPhase.SimTick)]
[RunOrder(-1)]
public sealed class ResearchTickFieldBonusSystem : ISystem
{
    /// <summary>
    /// Recomputes every faction's field bonuses from scratch each tick. Only populated colonies
    /// with a valid owner count.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        // Group colonies by faction to compute total field bonus per faction
        Dictionary<long, List<EntityId>> coloniesByFaction = new Dictionary<long, List<EntityId>>();
        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (colony.OwnerRaceId == EntityId.Invalid)
                return;
            if (!HasPopulation(world, colonyId))
                return;

            if (!coloniesByFaction.TryGetValue(colony.OwnerRaceId.Id, out List<EntityId>? colonies))
            {
                colonies = new List<EntityId>();
                coloniesByFaction[colony.OwnerRaceId.Id] = colonies;
            }

            colonies.Add(colonyId);
        });

        // Clear every faction's bonuses first, so factions without populated colonies drop to zero
        world.ForEach<FactionFieldBonusComponent>((factionId, ref factionBonus) => factionBonus.Reset());

        foreach (KeyValuePair<long, List<EntityId>> pair in coloniesByFaction)
        {
            IEntityRef? factionEntity = world.GetEntity(
                new EntityId(pair.Key, 0));
            if (factionEntity == null)
                continue;

            if (!factionEntity.Has<FactionFieldBonusComponent>())
                factionEntity.Set<FactionFieldBonusComponent>(default);

            ref FactionFieldBonusComponent bonus = ref factionEntity.Get<FactionFieldBonusComponent>();
            // Bonuses are reset before summing, so they do not build up across ticks. Factions
            // with no populated colonies are not visited here but were already reset above.
            bonus.Reset();

            // Sum field bonuses from all colonies on bodies with active ancient constructs
            for (int i = 0; i < pair.Value.Count; i++)
            {
                IEntityRef? colonyBody = RuinQueries.GetColonyBody(world, pair.Value[i]);
                if (colonyBody == null)
                    continue;

                if (!colonyBody.Has<AncientConstructComponent>())
                    continue;

                AncientConstructComponent ruin = colonyBody.Get<AncientConstructComponent>();
                if (!ruin.IsActive)
                    continue;

                // Convert the multiplier (1.1) into an offset (0.1), scaled down by 10
                double currentFieldBonus = bonus.GetFieldBonus(ruin.ResearchField);
                double additionalOffset = ruin.ResearchBonus - 1.0;
                bonus.SetFieldBonus(ruin.ResearchField,
                    currentFieldBonus + (additionalOffset / 10.0));
            }
        }
    }

    private static bool HasPopulation(IWorld world, EntityId colonyId)
    {
        IEntityRef? entity = world.GetEntity(colonyId);
        return entity != null
            && entity.Has<PopulationComponent>()
            && PopulationStatus.HasPopulation(in entity.Get<PopulationComponent>());
    }
}
