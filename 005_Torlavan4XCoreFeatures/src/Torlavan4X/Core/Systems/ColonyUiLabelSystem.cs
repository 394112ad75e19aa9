/*
 * Each presentation-phase update rewrites the UI labels of colonies and of the stars they belong
 * to. A colony's label is its name followed by its formatted population, and that same figure is
 * summed per star after climbing the colony's orbit chain to the first star. Colony labels are
 * collected during the query and written after it ends. Star labels follow, showing the summed
 * population in parentheses, including stars that already carry a label but now total zero.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
namespace Torlavan4X.Core.Systems;
[ModSystem(SystemGroup.Presentation)]
[RunPhase(SystemRunPhase.Presentation)]
public sealed class ColonyUiLabelSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // starId → total developed pop for that star
        var totals = new Dictionary<EntityId, double>();
        var colonyLabelUpdates = new System.Collections.Generic.List<(EntityId Id, UiLabelComponent Label)>();

        world.ForEach(
            (EntityId colonyId, ref ColonyComponent _, ref PopulationComponent pop, ref MetadataComponent meta) =>
            {
                var name = meta.Name.ToString();
                // Adds the fractional growth accumulator to the whole count, e.g. 1000 plus 0.4
                // gives 1000.4, and uses this sum for both the colony label and the star total.
                var popTotal = pop.Count + pop.GrowthAccumulator;
                colonyLabelUpdates.Add((colonyId, new UiLabelComponent
                {
                    Text = name + " " + PopulationFormatter.Format(popTotal)
                }));

                var starId = ResolveSystemStarId(world, colonyId);
                // Colonies whose orbit chain reaches no star still get their own label but add to
                // no star total.
                if (starId != EntityId.Invalid)
                {
                    totals.TryGetValue(starId, out var prev);
                    totals[starId] = prev + popTotal;
                }
            });

        foreach (var (id, label) in colonyLabelUpdates)
        {
            var entityRef = world.GetEntity(id);
            entityRef?.Set(label);
        }

        // A star that already carries a label but has no colony left is recomputed to zero.
        world.ForEach((EntityId starId, ref CelestialBodyComponent body, ref UiLabelComponent _) =>
        {
            // TryAdd keeps any total already summed from colonies and adds 0 only for stars that
            // have none.
            if (body.Type == CelestialType.Star) totals.TryAdd(starId, 0);
        });

        foreach (var kvp in totals)
        {
            var starRef = world.GetEntity(kvp.Key);
            // A star without MetadataComponent has no name to show, so its label is left
            // unchanged.
            if (starRef == null || !starRef.Has<MetadataComponent>()) continue;
            var name  = starRef.Get<MetadataComponent>().Name.ToString();
            var label = name + " (" + PopulationFormatter.Format(kvp.Value) + ")";
            starRef.Set(new UiLabelComponent { Text = label });
        }
    }

    /// <summary>
    /// Follows OrbitComponent parents for up to 16 steps, starting with the colony's own parent,
    /// and returns the first parent whose celestial type is Star; a missing entity, missing orbit,
    /// invalid parent, or a chain longer than 16 steps yields Invalid.
    /// </summary>
    private static EntityId ResolveSystemStarId(IWorld world, EntityId colonyId)
    {
        // Walk the orbital hierarchy to find the parent star
        // Establishing our Colony is on a  Planet and the Planet is in Orbit of a star.
        var current = colonyId;
        for (int depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity == null) return EntityId.Invalid;
            if (!entity.Has<OrbitComponent>()) return EntityId.Invalid;

            var parentId = entity.Get<OrbitComponent>().Parent;
            if (parentId == EntityId.Invalid) return EntityId.Invalid;

            var parent = world.GetEntity(parentId);
            if (parent == null) return EntityId.Invalid;

            if (parent.Has<CelestialBodyComponent>() &&
                parent.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return parent.Id;
            }

            current = parent.Id;
        }

        return EntityId.Invalid;
    }
}
