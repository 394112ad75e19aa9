/*
 * Creates missile designs for an NPC race from its philosophy and attaches them to a ship class.
 * DesignOrdnance returns the ids it created, at most one standard design and one salvo design.
 * LinkOrdnanceToShipClass then writes a load quantity for each of those ids into the class's
 * ordnance template.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.Npc;

public sealed partial class NpcOrdnanceDesigner
{
    private int _ordnanceSerial = 0;

    public List<EntityId> DesignOrdnance(IWorld world, EntityId raceEntity, in NpcDesignPhilosophyComponent philosophy, int missileStrategy)
    {
        NpcOrdnanceTemplateRegistry.Initialize();

        var ordnanceDesignIds = new List<EntityId>();

        // A missile strategy of zero or less, or a launcher size of zero or less, returns an empty
        // list and creates no entities.
        if (missileStrategy <= 0)
            return ordnanceDesignIds;

        int launcherSize = philosophy.LauncherSize;
        if (launcherSize <= 0)
            return ordnanceDesignIds;

        // Type 0 is tried first; the type 2 template is used only when no type 0 template exists
        // for this strategy.
        var standardTemplate = NpcOrdnanceTemplateRegistry.TryGetByStrategyAndType(missileStrategy, 0)
            ?? NpcOrdnanceTemplateRegistry.TryGetByStrategyAndType(missileStrategy, 2);

        if (standardTemplate != null)
        {
            EntityId standardId = CreateOrdnanceEntity(world, raceEntity, standardTemplate, launcherSize);
            // A design that comes back Invalid is left out of the result.
            if (standardId != EntityId.Invalid)
                ordnanceDesignIds.Add(standardId);
        }

        // Only strategies 1 and 2 add a salvo design, taken from the type 1 template.
        if (missileStrategy is 1 or 2)
        {
            var salvoTemplate = NpcOrdnanceTemplateRegistry.TryGetByStrategyAndType(missileStrategy, 1);
            if (salvoTemplate != null)
            {
                // The launcher size is scaled and truncated, but never below 1. For example, size
                // 5 with multiplier 0.4 gives 2, and with multiplier 0.1 the result of 0 is raised
                // to 1.
                int salvoLauncherSize = System.Math.Max(1, (int)(launcherSize * salvoTemplate.LauncherSizeMultiplier));
                EntityId salvoId = CreateOrdnanceEntity(world, raceEntity, salvoTemplate, salvoLauncherSize);
                if (salvoId != EntityId.Invalid)
                    ordnanceDesignIds.Add(salvoId);
            }
        }

        return ordnanceDesignIds;
    }

    /// <summary>
    /// Does nothing for an empty id list or a class entity that can't be found. A class without a
    /// template gets an empty one first.
    /// </summary>
    public static void LinkOrdnanceToShipClass(IWorld world, EntityId classEntityId, List<EntityId> ordnanceDesignIds, in NpcDesignPhilosophyComponent philosophy)
    {
        if (ordnanceDesignIds.Count == 0)
            return;

        var classEntity = world.GetEntity(classEntityId);
        if (classEntity == null)
            return;

        if (!classEntity.Has<ShipClassOrdnanceTemplate>())
            classEntity.Set(default(ShipClassOrdnanceTemplate));

        ref var template = ref classEntity.Get<ShipClassOrdnanceTemplate>();
        // Defaults to 6 when the philosophy sets no positive salvo count, and every design gets
        // the same quantity.
        int quantity = philosophy.NumSalvos > 0 ? philosophy.NumSalvos : 6;

        foreach (EntityId designId in ordnanceDesignIds)
        {
            // Stops adding new designs once the template already holds 32 entries.
            if (template.Count >= 32)
                break;
            template.SetQuantity((int)designId.Id, quantity);
        }

        classEntity.Set(template);
    }

    private static double RoundMsp(double value) => (double)System.Math.Round(value, 2);
}
