/*
 * Snapshots, per faction, which bodies and survey locations count as surveyed and which jump
 * points are revealed, so visibility checks become set lookups instead of world scans. Build reads
 * the world once, and the index does not follow later changes, so a fresh Build is needed after
 * survey state moves. The static helpers map a connection or colony to a faction id. They try the
 * active race first, then the connection's player, then the first human player, and, for the
 * colony variant, the colony's owner.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Survey;

internal sealed class SurveyVisibilityIndex
{
    /// <summary>
    /// Shared instance with no entries, so every Has check on it returns false. Add is private and
    /// only Build calls it, on a new index.
    /// </summary>
    public static SurveyVisibilityIndex Empty { get; } = new();

    /// <summary>
    /// Each map is keyed by faction Id and holds target Ids; ids of zero or below are never stored.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _surveyedBodiesByFaction = [];
    private readonly Dictionary<long, HashSet<long>> _surveyedLocationsByFaction = [];
    private readonly Dictionary<long, HashSet<long>> _revealedJumpPointsByFaction = [];

    private SurveyVisibilityIndex()
    {
    }

    /// <summary>
    /// A body counts as surveyed through a record or a completed geo progress entry, and locations
    /// work the same way with grav. A jump point counts once it is charted or explored. Duplicates
    /// from both sources collapse in the sets.
    /// </summary>
    public static SurveyVisibilityIndex Build(IWorld world)
    {
        var index = new SurveyVisibilityIndex();

        world.ForEach((EntityId _, ref SurveyedBodyRecordComponent record) =>
        {
            index.Add(index._surveyedBodiesByFaction, record.FactionEntityId, record.BodyEntityId);
        });

        world.ForEach((EntityId _, ref GeoSurveyProgressComponent progress) =>
        {
            if (progress.Completed)
            {
                index.Add(index._surveyedBodiesByFaction, progress.FactionEntityId, progress.BodyEntityId);
            }
        });

        world.ForEach((EntityId _, ref SurveyedLocationRecordComponent record) =>
        {
            index.Add(index._surveyedLocationsByFaction, record.FactionEntityId, record.LocationEntityId);
        });

        world.ForEach((EntityId _, ref GravSurveyProgressComponent progress) =>
        {
            if (progress.Completed)
            {
                index.Add(index._surveyedLocationsByFaction, progress.FactionEntityId, progress.LocationEntityId);
            }
        });

        world.ForEach((EntityId _, ref Torlavan4X.Core.Features.Survey.Components.JumpPointSurveyState reveal) =>
        {
            if (reveal.Charted || reveal.Explored)
            {
                index.Add(index._revealedJumpPointsByFaction, reveal.FactionEntityId, reveal.JumpPointEntityId);
            }
        });

        return index;
    }

    /// <summary>
    /// Both ids are reduced to their Id, and a non-positive faction or target Id returns false
    /// without a lookup.
    /// </summary>
    public bool HasSurveyedBody(EntityId factionId, EntityId bodyId)
        => Contains(_surveyedBodiesByFaction, NormalizeEntityId(factionId).Id, NormalizeEntityId(bodyId).Id);

    public bool HasSurveyedLocation(EntityId factionId, EntityId locationId)
        => Contains(_surveyedLocationsByFaction, NormalizeEntityId(factionId).Id, NormalizeEntityId(locationId).Id);

    public bool HasRevealedJumpPoint(EntityId factionId, EntityId jumpPointId)
        => Contains(_revealedJumpPointsByFaction, NormalizeEntityId(factionId).Id, NormalizeEntityId(jumpPointId).Id);

    /// <summary>
    /// A blank connection id skips the active-race and connection-player lookups and falls back to
    /// the first human player. The result is Invalid when no player or owning race is found.
    /// </summary>
    public static EntityId ResolveFactionIdForConnection(IWorld world, string connectionId)
    {
        if (!string.IsNullOrWhiteSpace(connectionId))
        {
            var faction = ActiveRaceResolver.GetActiveRaceId(world, connectionId);
            if (faction != EntityId.Invalid)
            {
                return faction;
            }
        }

        var playerId = ResolvePlayerIdForConnection(world, connectionId);
        if (playerId == EntityId.Invalid)
        {
            playerId = ResolveFirstHumanPlayerId(world);
        }

        return ResolveFactionIdForPlayer(world, playerId);
    }

    /// <summary>
    /// The colony owner is used only when no faction resolves from the connection.
    /// </summary>
    public static EntityId ResolveFactionIdForConnectionOrColony(IWorld world, string connectionId, EntityId colonyId)
    {
        var faction = ResolveFactionIdForConnection(world, connectionId);
        return faction != EntityId.Invalid
            ? faction
            : ResolveFactionIdForColony(world, colonyId);
    }

    /// <summary>
    /// Invalid when the colony is missing, has no ColonyComponent, or has a non-positive owner id.
    /// </summary>
    public static EntityId ResolveFactionIdForColony(IWorld world, EntityId colonyId)
    {
        var colony = world.GetEntity(NormalizeEntityId(colonyId));
        if (colony is null || !colony.Has<ColonyComponent>())
        {
            return EntityId.Invalid;
        }

        return NormalizeEntityId(colony.Get<ColonyComponent>().OwnerRaceId);
    }

    /// <summary>
    /// Silently drops non-positive ids, and creates a faction's set on first use.
    /// </summary>
    private void Add(Dictionary<long, HashSet<long>> targetMap, long factionId, long targetId)
    {
        if (factionId <= 0L || targetId <= 0L)
        {
            return;
        }

        if (!targetMap.TryGetValue(factionId, out var values))
        {
            values = [];
            targetMap[factionId] = values;
        }

        values.Add(targetId);
    }

    private static bool Contains(Dictionary<long, HashSet<long>> targetMap, long factionId, long targetId)
        => factionId > 0L
            && targetId > 0L
            && targetMap.TryGetValue(factionId, out var values)
            && values.Contains(targetId);

    /// <summary>
    /// Matches the trimmed connection id against each player's last connection id, ignoring case.
    /// After the first match, later players are skipped, though the scan still visits them.
    /// </summary>
    private static EntityId ResolvePlayerIdForConnection(IWorld world, string connectionId)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            return EntityId.Invalid;
        }

        var resolvedPlayerId = EntityId.Invalid;

        var targetConnectionId = connectionId.Trim();
        world.ForEach((EntityId playerId, ref PlayerComponent _) =>
        {
            if (resolvedPlayerId != EntityId.Invalid)
            {
                return;
            }

            var entity = world.GetEntity(playerId);
            if (entity is null || !entity.Has<ConnectionStatusComponent>())
            {
                return;
            }

            var connectionStatus = entity.Get<ConnectionStatusComponent>();
            if (string.Equals(connectionStatus.LastConnectionId.ToString(), targetConnectionId, StringComparison.OrdinalIgnoreCase))
            {
                resolvedPlayerId = NormalizeEntityId(playerId);
            }
        });

        return resolvedPlayerId;
    }

    /// <summary>
    /// Picks the first human player in the world's iteration order.
    /// </summary>
    private static EntityId ResolveFirstHumanPlayerId(IWorld world)
    {
        var resolvedPlayerId = EntityId.Invalid;

        world.ForEach((EntityId playerId, ref PlayerComponent player) =>
        {
            if (resolvedPlayerId == EntityId.Invalid && player.IsHuman)
            {
                resolvedPlayerId = NormalizeEntityId(playerId);
            }
        });

        return resolvedPlayerId;
    }

    /// <summary>
    /// Picks the first race, in iteration order, whose normalized owner id equals the player id.
    /// </summary>
    private static EntityId ResolveFactionIdForPlayer(IWorld world, EntityId playerId)
    {
        if (playerId == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        var resolvedFactionId = EntityId.Invalid;

        world.ForEach((EntityId raceId, ref RaceComponent race) =>
        {
            if (resolvedFactionId == EntityId.Invalid && NormalizeEntityId(race.OwnerPlayerId) == playerId)
            {
                resolvedFactionId = NormalizeEntityId(raceId);
            }
        });

        return resolvedFactionId;
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);

    private static EntityId NormalizeEntityId(long rawEntityId)
        => rawEntityId > 0L
            ? new EntityId(rawEntityId, 0)
            : EntityId.Invalid;
}
