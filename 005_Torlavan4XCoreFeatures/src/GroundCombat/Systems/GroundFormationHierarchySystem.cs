/*
 * Edits ground formations on request: parent and support links, field position, name, and removal
 * with an optional partial refund into a colony stockpile. Update is empty, so nothing happens
 * during turn processing; every change comes through the internal methods. Each editing method
 * checks that the entities exist and carry GroundFormation, then returns
 * GroundUnitDesignResult.Invalid with a message or Valid with the formation id. Links are stored
 * as int ids on GroundFormation, with -1 meaning none. DeleteCore keeps links consistent by
 * clearing any that point at a removed formation.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.TurnProcessing)]
public sealed class GroundFormationHierarchySystem : ISystem
{
    /// <summary>
    /// Fraction of a formation's total unit size that scrapping returns to the resource given by
    /// vendariteHandle.
    /// </summary>
    private const double ScrapRefundFactor = 0.25;

    public void Update(IWorld world, GameTime time)
    {
    }

    internal GroundUnitDesignResult AssignParent(IWorld world, EntityId formationEntityId, EntityId parentFormationEntityId)
    {
        IEntityRef? formationRef = world.GetEntity(formationEntityId);
        IEntityRef? parentRef = world.GetEntity(parentFormationEntityId);
        if (formationRef is null || parentRef is null ||
            !formationRef.Has<GroundFormation>() || !parentRef.Has<GroundFormation>())
        {
            return GroundUnitDesignResult.Invalid("Formation hierarchy update aborted: select valid formations.");
        }

        if (formationEntityId == parentFormationEntityId)
            return GroundUnitDesignResult.Invalid("Formation hierarchy update aborted: a formation cannot be its own parent.");

        // Walks up the chain from the proposed parent with the set seeded with the formation
        // itself, so reaching the formation or any repeated id means a cycle. Example: B's parent
        // is A and C's parent is B. Setting A's parent to C visits C, then B, then A, which is
        // already in the set, so the call fails.
        HashSet<long> ancestry = new() { formationEntityId.Id };
        EntityId nextParentId = parentFormationEntityId;
        while (nextParentId != EntityId.Invalid)
        {
            if (!ancestry.Add(nextParentId.Id))
                return GroundUnitDesignResult.Invalid("Formation hierarchy update aborted: circular parentage is not allowed.");

            IEntityRef? ancestorRef = world.GetEntity(nextParentId);
            // A missing ancestor, or one without GroundFormation, ends the walk as if the chain
            // stopped there.
            if (ancestorRef is null || !ancestorRef.Has<GroundFormation>())
                break;

            GroundFormation ancestorFormation = ancestorRef.Get<GroundFormation>();
            // A parent id of zero or less means no parent; ClearParent stores -1 for this.
            nextParentId = ancestorFormation.ParentFormationId > 0
                ? new EntityId(ancestorFormation.ParentFormationId)
                : EntityId.Invalid;
        }

        ref GroundFormation formation = ref formationRef.Get<GroundFormation>();
        formation.ParentFormationId = (int)parentFormationEntityId.Id;
        return GroundUnitDesignResult.Valid(formationEntityId);
    }

    internal GroundUnitDesignResult ClearParent(IWorld world, EntityId formationEntityId)
    {
        IEntityRef? formationRef = world.GetEntity(formationEntityId);
        if (formationRef is null || !formationRef.Has<GroundFormation>())
            return GroundUnitDesignResult.Invalid("Formation hierarchy update aborted: select a valid formation.");

        ref GroundFormation formation = ref formationRef.Get<GroundFormation>();
        formation.ParentFormationId = -1;
        return GroundUnitDesignResult.Valid(formationEntityId);
    }

    internal GroundUnitDesignResult AssignSupport(IWorld world, EntityId formationEntityId, EntityId assignedFormationEntityId)
    {
        IEntityRef? formationRef = world.GetEntity(formationEntityId);
        IEntityRef? assignedRef = world.GetEntity(assignedFormationEntityId);
        if (formationRef is null || assignedRef is null ||
            !formationRef.Has<GroundFormation>() || !assignedRef.Has<GroundFormation>())
        {
            return GroundUnitDesignResult.Invalid("Formation support update aborted: select valid formations.");
        }

        // Only self-support is refused here; there is no ancestry walk like the one in
        // AssignParent.
        if (formationEntityId == assignedFormationEntityId)
            return GroundUnitDesignResult.Invalid("Formation support update aborted: a formation cannot support itself.");

        ref GroundFormation formation = ref formationRef.Get<GroundFormation>();
        formation.AssignedFormationId = (int)assignedFormationEntityId.Id;
        return GroundUnitDesignResult.Valid(formationEntityId);
    }

    internal GroundUnitDesignResult ClearSupport(IWorld world, EntityId formationEntityId)
    {
        IEntityRef? formationRef = world.GetEntity(formationEntityId);
        if (formationRef is null || !formationRef.Has<GroundFormation>())
            return GroundUnitDesignResult.Invalid("Formation support update aborted: select a valid formation.");

        ref GroundFormation formation = ref formationRef.Get<GroundFormation>();
        formation.AssignedFormationId = -1;
        return GroundUnitDesignResult.Valid(formationEntityId);
    }

    internal GroundUnitDesignResult SetFieldPosition(IWorld world, EntityId formationEntityId, GroundFieldPosition fieldPosition)
    {
        IEntityRef? formationRef = world.GetEntity(formationEntityId);
        if (formationRef is null || !formationRef.Has<GroundFormation>())
            return GroundUnitDesignResult.Invalid("Formation position update aborted: select a valid formation.");

        ref GroundFormation formation = ref formationRef.Get<GroundFormation>();
        formation.FieldPosition = fieldPosition;
        // Moving to FrontlineAttack resets every element of this formation to fortification level
        // 1. Other positions leave fortification as it is.
        if (fieldPosition == GroundFieldPosition.FrontlineAttack)
        {
            world.ForEach<GroundFormationElement>((EntityId _, ref GroundFormationElement element) =>
            {
                if (element.FormationEntityId == formationEntityId)
                    element.FortificationLevel = 1f;
            });
        }

        return GroundUnitDesignResult.Valid(formationEntityId);
    }

    internal GroundUnitDesignResult Rename(IWorld world, EntityId formationEntityId, string name)
    {
        IEntityRef? formationRef = world.GetEntity(formationEntityId);
        if (formationRef is null || !formationRef.Has<GroundFormation>() || !formationRef.Has<MetadataComponent>())
            return GroundUnitDesignResult.Invalid("Formation rename aborted: select a valid formation.");

        // Null or whitespace-only names trim to empty and are refused. The stored name is the
        // trimmed text.
        string normalized = name?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
            return GroundUnitDesignResult.Invalid("Formation rename aborted: name is required.");

        formationRef.Get<MetadataComponent>().Name = normalized;
        return GroundUnitDesignResult.Valid(formationEntityId);
    }

    internal GroundUnitDesignResult Delete(IWorld world, EntityId formationEntityId)
    {
        return DeleteCore(world, formationEntityId, refund: false);
    }

    /// <summary>
    /// Delete never refunds. Scrap passes the resource handle, and DeleteCore refunds only when the
    /// handle is non-negative and the formation's PopulationId is positive; that id is the colony
    /// credited.
    /// </summary>
    internal GroundUnitDesignResult Scrap(IWorld world, EntityId formationEntityId, int vendariteHandle)
    {
        return DeleteCore(world, formationEntityId, refund: true, vendariteHandle);
    }

    private static GroundUnitDesignResult DeleteCore(IWorld world, EntityId formationEntityId, bool refund, int vendariteHandle = -1)
    {
        IEntityRef? formationRef = world.GetEntity(formationEntityId);
        if (formationRef is null || !formationRef.Has<GroundFormation>())
            return GroundUnitDesignResult.Invalid("Formation deletion aborted: select a valid formation.");

        // The formation is read before anything is destroyed, because the refund needs its
        // PopulationId.
        GroundFormation formation = formationRef.Get<GroundFormation>();

        // The size must be measured here, before the elements it sums are destroyed below.
        if (refund && formation.PopulationId > 0 && vendariteHandle >= 0)
            RefundScrap(world, formation, vendariteHandle, CalculateFormationSize(world, formationEntityId));

        // Element ids are collected first and destroyed only after the ForEach has finished.
        List<EntityId> childIds = new();
        world.ForEach<GroundFormationElement>((EntityId elementId, ref GroundFormationElement element) =>
        {
            if (element.FormationEntityId == formationEntityId)
                childIds.Add(elementId);
        });

        for (int i = 0; i < childIds.Count; i++)
            world.DestroyEntity(childIds[i]);

        // Other formations that use this one as their parent or support target are reset to -1, so
        // no link refers to the destroyed entity.
        world.ForEach<GroundFormation>((EntityId otherFormationId, ref GroundFormation otherFormation) =>
        {
            if (otherFormationId == formationEntityId)
                return;

            if (otherFormation.ParentFormationId == formationEntityId.Id)
                otherFormation.ParentFormationId = -1;
            if (otherFormation.AssignedFormationId == formationEntityId.Id)
                otherFormation.AssignedFormationId = -1;
        });
        world.DestroyEntity(formationEntityId);

        return GroundUnitDesignResult.Valid(formationEntityId);
    }

    /// <summary>
    /// Sums UnitCount times the class Size over this formation's elements, skipping empty elements
    /// and elements whose class def is gone. Example: 4 units of size 5 plus 2 units of size 10
    /// give 40, and scrapping that formation returns 40 × 0.25 = 10.
    /// </summary>
    internal static double CalculateFormationSize(IWorld world, EntityId formationEntityId)
    {
        double total = 0d;
        world.ForEach<GroundFormationElement>((EntityId _, ref GroundFormationElement element) =>
        {
            if (element.FormationEntityId != formationEntityId || element.UnitCount <= 0)
                return;

            IEntityRef? classRef = world.GetEntity(element.UnitClassDefEntityId);
            if (classRef is null || !classRef.Has<GroundUnitClassDef>())
                return;

            total += element.UnitCount * classRef.Get<GroundUnitClassDef>().Size;
        });
        return total;
    }

    private static void RefundScrap(IWorld world, GroundFormation formation, int vendariteHandle, double formationSize)
    {
        EntityId colonyId = new(formation.PopulationId);
        // A zero size gives a zero refund, which returns before any stockpile is touched.
        double refundAmount = formationSize * ScrapRefundFactor;
        if (refundAmount <= 0d)
            return;

        EntityId stockpileEntityId = EntityId.Invalid;
        // Adds the refund to each of this colony's stockpiles for the handle and remembers a
        // matching id.
        world.ForEach<Mining.Components.ColonyStockpileComponent>((EntityId stockpileId, ref Mining.Components.ColonyStockpileComponent stockpile) =>
        {
            if (stockpile.ColonyId == colonyId && stockpile.ResourceHandle == vendariteHandle)
            {
                stockpileEntityId = stockpileId;
                stockpile.Amount += refundAmount;
            }
        });

        // A new stockpile holding just the refund is created only when no existing one matched.
        if (stockpileEntityId == EntityId.Invalid)
        {
            IEntityRef newStockpile = world.CreateEntity();
            newStockpile.Set(new Mining.Components.ColonyStockpileComponent
            {
                ColonyId = colonyId,
                ResourceHandle = vendariteHandle,
                Amount = refundAmount
            });
        }
    }
}
