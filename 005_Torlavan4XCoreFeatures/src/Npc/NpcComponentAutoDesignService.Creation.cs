using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.Npc;

public static partial class NpcComponentAutoDesignService
{
    /// <summary>
    /// Creates an available component design under the umbrella category with the given tech
    /// slots, stats and development cost. Material costs come from the "mat_*" stats.
    /// </summary>
    private static unsafe EntityId CreateDesignEntity(
        IWorld world,
        IGameRegistry registry,
        int categoryHandle,
        string umbrellaCategory,
        int[] techHandles,
        ComponentStats stats,
        double developmentCost,
        string designName)
    {
        var design = new ComponentDesign
        {
            CategoryId = (FixedString128)umbrellaCategory,
            ComponentName = (FixedString128)designName,
            AutoDesignation = (FixedString128)designName,
            DevelopmentCost = developmentCost,
            ComponentType = (FixedString128)ResolveComponentType(registry, categoryHandle, techHandles),
            StatsJson = (FixedString512)JsonSerializer.Serialize(stats.Values)
        };

        // Slots beyond the resolved handles stay -1, the layout DesignWithTechHandlesExists
        // compares against.
        for (int i = 0; i < 8; i++)
            design.SelectedTechHandles[i] = i < techHandles.Length ? techHandles[i] : -1;

        for (int i = 0; i < MaterialStatKeys.Length; i++)
            design.MaterialCosts[i] = stats.Get(MaterialStatKeys[i]);

        IEntityRef entity = world.CreateEntity();
        entity.Set(design);
        entity.Set(new MetadataComponent { Name = designName });
        entity.Set(new ComponentDesignStatus
        {
            State = DesignState.Available,
            CreationTimestampTicks = DateTime.UtcNow.Ticks
        });
        return entity.Id;
    }
}
