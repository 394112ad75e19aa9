/*
 * Creates, renames and deletes a race's unit series, and adds, moves and removes their members.
 * Each call checks its ids first and returns GroundUnitDesignResult.Invalid with a message on bad
 * input. Series are GroundUnitSeries entities named through a MetadataComponent; members are
 * separate link entities that point at one series and one class. Every membership change ends by
 * passing the affected series' links in list order to Renumber, which rewrites all of their
 * priorities. Member lists are rebuilt by scanning the world on each call; nothing is cached
 * between calls.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

/// <summary>
/// Unit series: named, ordered groups of a race's ground unit classes. A series member is a
/// GroundUnitSeriesClassLink whose Priority is its 1-based place in the series, kept without gaps.
/// Every operation is an on-demand call from player input and returns a result instead of
/// throwing, so the per-frame update has nothing to do.
/// </summary>
[ModSystem(SystemGroup.CoreGameplay)]
[RunPhase(SystemRunPhase.OnPlayerInput)]
public sealed class UnitSeriesSystem : ISystem
{
    /// <summary>
    /// Nothing runs per frame; the system exists only to host the calls below.
    /// </summary>
    public void Update(IWorld world, GameTime time) { }

    /// <summary>The race's series in creation order.</summary>
    internal List<(EntityId EntityId, GroundUnitSeries Series)> GetSeriesForRace(IWorld world, EntityId raceEntityId)
    {
        var series = new List<(EntityId EntityId, GroundUnitSeries Series)>();
        world.ForEach<GroundUnitSeries>((EntityId id, ref GroundUnitSeries entry) =>
        {
            if (entry.RaceEntityId == raceEntityId)
                series.Add((id, entry));
        });
        // Sorting by raw entity id makes the result independent of the order in which ForEach
        // visits entities.
        series.Sort((a, b) => a.EntityId.Id.CompareTo(b.EntityId.Id));
        return series;
    }

    /// <summary>The members of a series in priority order.</summary>
    internal List<(EntityId EntityId, GroundUnitSeriesClassLink Link)> GetLinksForSeries(IWorld world, EntityId seriesEntityId)
    {
        var links = new List<(EntityId EntityId, GroundUnitSeriesClassLink Link)>();
        world.ForEach<GroundUnitSeriesClassLink>((EntityId id, ref GroundUnitSeriesClassLink link) =>
        {
            if (link.SeriesEntityId == seriesEntityId)
                links.Add((id, link));
        });
        // Ties on Priority fall back to entity id, so the order is stable even when two links
        // share a number; two links at priority 2 with ids 7 and 9 list 7 first.
        links.Sort((a, b) => a.Link.Priority != b.Link.Priority
            ? a.Link.Priority.CompareTo(b.Link.Priority)
            : a.EntityId.Id.CompareTo(b.EntityId.Id));
        return links;
    }

    internal GroundUnitDesignResult CreateSeries(IWorld world, EntityId raceEntityId, string name)
    {
        // A null name becomes empty and a whitespace-only name trims to empty, so both are
        // refused.
        string seriesName = name?.Trim() ?? string.Empty;
        if (seriesName.Length == 0)
            return GroundUnitDesignResult.Invalid("Unit series creation aborted: name is required.");

        IEntityRef entity = world.CreateEntity();
        // The race id is stored as given, with no check that it names a race; GetSeriesForRace
        // finds the series by plain equality on it.
        entity.Set(new MetadataComponent { Name = (FixedString32)seriesName });
        entity.Set(new GroundUnitSeries { RaceEntityId = raceEntityId });
        return GroundUnitDesignResult.Valid(entity.Id);
    }

    internal GroundUnitDesignResult RenameSeries(IWorld world, EntityId seriesEntityId, string name)
    {
        IEntityRef? series = ResolveSeries(world, seriesEntityId);
        if (series is null)
            return GroundUnitDesignResult.Invalid("Unit series rename aborted: select a unit series.");

        string seriesName = name?.Trim() ?? string.Empty;
        if (seriesName.Length == 0)
            return GroundUnitDesignResult.Invalid("Unit series rename aborted: name is required.");

        series.Set(new MetadataComponent { Name = (FixedString32)seriesName });
        return GroundUnitDesignResult.Valid(seriesEntityId);
    }

    /// <summary>
    /// Deletes the series and its member links; the unit classes stay.
    /// </summary>
    internal GroundUnitDesignResult DeleteSeries(IWorld world, EntityId seriesEntityId)
    {
        if (ResolveSeries(world, seriesEntityId) is null)
            return GroundUnitDesignResult.Invalid("Unit series deletion aborted: select a unit series.");

        // The links are collected into a new list before any entity is destroyed, so the loop
        // never walks a live world query. They are destroyed before the series so that no link is
        // left pointing at a missing series.
        foreach (var (linkId, _) in GetLinksForSeries(world, seriesEntityId))
            world.DestroyEntity(linkId);

        world.DestroyEntity(seriesEntityId);
        return GroundUnitDesignResult.Valid(seriesEntityId);
    }

    /// <summary>Adds the class at the end of the series.</summary>
    internal GroundUnitDesignResult AssignClass(IWorld world, EntityId seriesEntityId, EntityId classDefEntityId)
        => AssignClassAtSlot(world, seriesEntityId, classDefEntityId, int.MaxValue);

    /// <summary>
    /// Adds the class at the given priority; members from that place on move down one. A slot
    /// beyond the end appends.
    /// </summary>
    internal GroundUnitDesignResult AssignClassAtSlot(IWorld world, EntityId seriesEntityId, EntityId classDefEntityId, int slotIndex)
    {
        if (ResolveSeries(world, seriesEntityId) is null)
            return GroundUnitDesignResult.Invalid("Unit series update aborted: select a unit series.");

        IEntityRef? unitClass = classDefEntityId == EntityId.Invalid ? null : world.GetEntity(classDefEntityId);
        // The id must resolve to an entity that carries GroundUnitClassDef; a missing entity or
        // another kind of entity is refused.
        if (unitClass is null || !unitClass.Has<GroundUnitClassDef>())
            return GroundUnitDesignResult.Invalid("Unit series update aborted: select a ground unit class.");

        // Current members in priority order; the new link is spliced into this list so that
        // Renumber can write every priority in one pass.
        List<EntityId> order = GetLinksForSeries(world, seriesEntityId).Select(entry => entry.EntityId).ToList();
        foreach (EntityId linkId in order)
        {
            // A class appears at most once per series, and a duplicate is refused before any
            // entity is created.
            if (world.GetEntity(linkId)!.Get<GroundUnitSeriesClassLink>().ClassDefEntityId == classDefEntityId)
                return GroundUnitDesignResult.Invalid("Unit series update aborted: the class is already in this series.");
        }

        IEntityRef link = world.CreateEntity();
        // Priority is left at its default here and is set by Renumber below.
        link.Set(new GroundUnitSeriesClassLink { SeriesEntityId = seriesEntityId, ClassDefEntityId = classDefEntityId });
        // With three members, slot 2 maps to index 1: the new link becomes priority 2 and the old
        // 2 and 3 become 3 and 4. AssignClass passes int.MaxValue, which maps to index 3, the end.
        order.Insert(ToInsertIndex(slotIndex, order.Count), link.Id);
        Renumber(world, seriesEntityId, order);
        return GroundUnitDesignResult.Valid(link.Id);
    }

    /// <summary>
    /// Moves a member to the given priority of the same or another series.
    /// </summary>
    internal GroundUnitDesignResult MoveLink(IWorld world, EntityId linkEntityId, EntityId targetSeriesEntityId, int slotIndex)
    {
        IEntityRef? link = linkEntityId == EntityId.Invalid ? null : world.GetEntity(linkEntityId);
        if (link is null || !link.Has<GroundUnitSeriesClassLink>())
            return GroundUnitDesignResult.Invalid("Unit series update aborted: select a series member.");

        if (ResolveSeries(world, targetSeriesEntityId) is null)
            return GroundUnitDesignResult.Invalid("Unit series update aborted: select a unit series.");

        GroundUnitSeriesClassLink moved = link.Get<GroundUnitSeriesClassLink>();
        EntityId sourceSeriesEntityId = moved.SeriesEntityId;
        // The moved link is left out so that it is placed only once. Moving A out of A,B,C to slot
        // 3 gives [B,C]; ToInsertIndex(3, 2) returns 2, so the new order is B,C,A.
        List<EntityId> target = GetLinksForSeries(world, targetSeriesEntityId)
            .Where(entry => entry.EntityId != linkEntityId)
            .Select(entry => entry.EntityId)
            .ToList();
        // The duplicate check applies only across series, because within one series the matching
        // class is the moved link itself.
        if (sourceSeriesEntityId != targetSeriesEntityId
            && target.Any(id => world.GetEntity(id)!.Get<GroundUnitSeriesClassLink>().ClassDefEntityId == moved.ClassDefEntityId))
        {
            return GroundUnitDesignResult.Invalid("Unit series update aborted: the class is already in that series.");
        }

        target.Insert(ToInsertIndex(slotIndex, target.Count), linkEntityId);
        // Renumber also writes the target's id into each link, and that write is what moves the
        // link to the other series.
        Renumber(world, targetSeriesEntityId, target);
        if (sourceSeriesEntityId != targetSeriesEntityId)
        {
            // This runs after the target is renumbered: the moved link now names the target, so
            // this scan leaves it out and the source's remaining members close the gap.
            Renumber(world, sourceSeriesEntityId, GetLinksForSeries(world, sourceSeriesEntityId)
                .Select(entry => entry.EntityId)
                .ToList());
        }

        return GroundUnitDesignResult.Valid(linkEntityId);
    }

    internal GroundUnitDesignResult RemoveLink(IWorld world, EntityId linkEntityId)
    {
        IEntityRef? link = linkEntityId == EntityId.Invalid ? null : world.GetEntity(linkEntityId);
        if (link is null || !link.Has<GroundUnitSeriesClassLink>())
            return GroundUnitDesignResult.Invalid("Unit series update aborted: select a series member.");

        // Read before the destroy, because the link's component is gone afterwards.
        EntityId seriesEntityId = link.Get<GroundUnitSeriesClassLink>().SeriesEntityId;
        world.DestroyEntity(linkEntityId);
        Renumber(world, seriesEntityId, GetLinksForSeries(world, seriesEntityId).Select(entry => entry.EntityId).ToList());
        return GroundUnitDesignResult.Valid(linkEntityId);
    }

    private static IEntityRef? ResolveSeries(IWorld world, EntityId seriesEntityId)
    {
        IEntityRef? series = seriesEntityId == EntityId.Invalid ? null : world.GetEntity(seriesEntityId);
        // Only an entity that carries GroundUnitSeries counts, so a link or class id passed as a
        // series is refused.
        return series is not null && series.Has<GroundUnitSeries>() ? series : null;
    }

    /// <summary>
    /// Slots are the 1-based priorities; anything below 1 inserts first.
    /// </summary>
    private static int ToInsertIndex(int slotIndex, int count)
        => slotIndex >= count + 1 ? count : Math.Max(0, slotIndex - 1);

    /// <summary>
    /// Writes through a ref so that the stored component itself changes. Position i becomes
    /// priority i + 1, and each link's SeriesEntityId is set to the given series.
    /// </summary>
    private static void Renumber(IWorld world, EntityId seriesEntityId, List<EntityId> order)
    {
        for (int i = 0; i < order.Count; i++)
        {
            ref GroundUnitSeriesClassLink link = ref world.GetEntity(order[i])!.Get<GroundUnitSeriesClassLink>();
            link.SeriesEntityId = seriesEntityId;
            link.Priority = i + 1;
        }
    }
}
