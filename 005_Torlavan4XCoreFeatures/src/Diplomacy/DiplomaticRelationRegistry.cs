/*
 * Creates and looks up directed relations between two races. Each relation is an entity carrying a
 * DiplomaticRelation plus a DiplomaticRelationTag with the same viewer and other race ids. Every
 * pair is created as two mirrored entities, one per direction, and lookups match on the tag, so
 * (A, B) and (B, A) are distinct. Each lookup scans all tagged relations, since no index is kept.
 */
namespace Torlavan4X.Core.Features.Diplomacy;

using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Diplomacy.Components;

public static class DiplomaticRelationRegistry
{
    /// <summary>
    /// Does not check for an existing pair, so callers first look it up with GetRelationEntity; a
    /// second call would add a second pair. Both sides start Neutral, with no communication and
    /// zero points.
    /// </summary>
    public static void CreateRelation(
        IWorld world,
        EntityId viewerRaceId,
        EntityId otherRaceId,
        bool isFixed,
        double currentGameTime)
    {
        // A race never gets a relation with itself, so nothing is created.
        if (viewerRaceId == otherRaceId)
            return;

        var entity = world.CreateEntity();
        entity.Set(new Components.DiplomaticRelation
        {
            ViewerRaceId = viewerRaceId,
            OtherRaceId = otherRaceId,
            CommStatus = CommStatus.None,
            DiplomaticStatus = DiplomaticStatus.Neutral,
            DiplomaticPoints = 0.0,
            CommModifier = 0.0,
            TradeTreaty = false,
            GeoTreaty = false,
            GravTreaty = false,
            TechTreaty = false,
            IsFixedRelation = isFixed,
            DisplayName = "Unknown Race",
            FirstDetectedTime = currentGameTime,
            CommEstablishedTime = 0.0,
            CommImpossibleTime = 0.0,
            DamageCausedByOtherRace = 0.0
        });
        entity.Set(new DiplomaticRelationTag
        {
            ViewerRaceId = viewerRaceId,
            OtherRaceId = otherRaceId
        });

        // The mirror entity swaps the two ids and otherwise starts identical, including the fixed
        // flag and first-detected time.
        var entity2 = world.CreateEntity();
        entity2.Set(new Components.DiplomaticRelation
        {
            ViewerRaceId = otherRaceId,
            OtherRaceId = viewerRaceId,
            CommStatus = CommStatus.None,
            DiplomaticStatus = DiplomaticStatus.Neutral,
            DiplomaticPoints = 0.0,
            CommModifier = 0.0,
            TradeTreaty = false,
            GeoTreaty = false,
            GravTreaty = false,
            TechTreaty = false,
            IsFixedRelation = isFixed,
            DisplayName = "Unknown Race",
            FirstDetectedTime = currentGameTime,
            CommEstablishedTime = 0.0,
            CommImpossibleTime = 0.0,
            DamageCausedByOtherRace = 0.0
        });
        entity2.Set(new DiplomaticRelationTag
        {
            ViewerRaceId = otherRaceId,
            OtherRaceId = viewerRaceId
        });
    }

    /// <summary>
    /// Only entities with both components are seen. Returns the last matching entity the scan
    /// visits, or null when no tag matches.
    /// </summary>
    public static IEntityRef GetRelationEntity(IWorld world, EntityId viewerRaceId, EntityId otherRaceId)
    {
        var found = (IEntityRef)null;

        world.ForEach<Components.DiplomaticRelation, DiplomaticRelationTag>((id, ref relation, ref tag) =>
        {
            if (tag.ViewerRaceId == viewerRaceId && tag.OtherRaceId == otherRaceId)
            {
                found = world.GetEntity(id);
            }
        });

        return found;
    }

    /// <summary>
    /// Yields a copy of the component, which is a value type, so changes must be written back with
    /// Set on the entity.
    /// </summary>
    public static Components.DiplomaticRelation? GetRelation(IWorld world, EntityId viewerRaceId, EntityId otherRaceId)
    {
        var entity = GetRelationEntity(world, viewerRaceId, otherRaceId);
        if (entity is not null && entity.Has<Components.DiplomaticRelation>())
        {
            return entity.Get<Components.DiplomaticRelation>();
        }
        return null;
    }

    /// <summary>
    /// Collects only relations in which the race is the viewer. They are copied into a list at call
    /// time, so later world changes do not show in it.
    /// </summary>
    public static IEnumerable<(EntityId EntityId, Components.DiplomaticRelation Relation)> GetAllRelationsForRace(
        IWorld world,
        EntityId raceId)
    {
        var results = new List<(EntityId, Components.DiplomaticRelation)>();
        world.ForEach<Components.DiplomaticRelation, DiplomaticRelationTag>((id, ref relation, ref tag) =>
        {
            if (tag.ViewerRaceId == raceId)
            {
                results.Add((id, relation));
            }
        });
        return results;
    }
}
