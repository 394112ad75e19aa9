using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.ComponentDesigner.Data;

/// <summary>
/// Helper methods for querying component design entities.
/// </summary>
public static class ComponentDesignRegistry
{
    /// <summary>
    /// Gets all component designs with status in the specified category.
    /// </summary>
    public static List<(EntityId Entity, ComponentDesign Design)> GetDesignsByCategory(IWorld world, string categoryId)
    {
        var results = new List<(EntityId, ComponentDesign)>();
        // A null or empty category returns an empty list at once, so no design matches a blank id.
        if (string.IsNullOrEmpty(categoryId)) return results;

        // Only entities carrying both ComponentDesign and ComponentDesignStatus are visited; a
        // design without a status entity never appears here.
        world.ForEach<ComponentDesign, ComponentDesignStatus>((EntityId id, ref ComponentDesign design, ref ComponentDesignStatus _) =>
        {
            // The category is compared as a string with ordinal, case-sensitive equality.
            if (design.CategoryId.ToString() == categoryId)
            {
                results.Add((id, design));
            }
        });

        return results;
    }

    /// <summary>
    /// Gets all designs currently available for production.
    /// </summary>
    public static List<(EntityId Entity, ComponentDesign Design)> GetAvailableDesigns(IWorld world)
    {
        var results = new List<(EntityId, ComponentDesign)>();

        world.ForEach<ComponentDesign, ComponentDesignStatus>((EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
        {
            if (status.State == DesignState.Available)
            {
                results.Add((id, design));
            }
        });

        return results;
    }

    /// <summary>
    /// Gets designs available for industry factory building — excludes pod bays.
    /// </summary>
    public static List<(EntityId Entity, ComponentDesign Design)> GetAvailableForIndustry(IWorld world)
    {
        var results = new List<(EntityId, ComponentDesign)>();

        world.ForEach<ComponentDesign, ComponentDesignStatus>((EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
        {
            if (status.State != DesignState.Available) return;
            // Prototype designs are skipped even when available, so they never reach factory
            // production lists.
            if (design.IsPrototype) return; // Pod bay — not factory-buildable
            results.Add((id, design));
        });

        return results;
    }

    /// <summary>
    /// Gets a specific design by entity ID.
    /// </summary>
    public static ComponentDesign? GetDesign(IWorld world, EntityId entityId)
    {
        // Returns null both for an unknown entity and for an entity with no ComponentDesign.
        var entity = world.GetEntity(entityId);
        return entity is not null && entity.Has<ComponentDesign>()
            ? entity.Get<ComponentDesign>()
            : null;
    }
}
