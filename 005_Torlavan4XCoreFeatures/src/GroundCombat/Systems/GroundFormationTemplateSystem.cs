/*
 * Keeps formation templates as entities: a template entity holds a MetadataComponent name and a
 * GroundFormationTemplate, and each element is its own entity whose GroundFormationTemplateElement
 * points back to the template id and names a unit class and a count. Creation checks the name, the
 * abbreviation and each element in turn, and on any failure destroys the entities it has made so
 * far. Element edits then call GroundUnitDesignSupport.ResolveTemplate and report its TotalBp as
 * the cost. Copy and copy-with-upgrade collect the source's elements by scanning every element
 * entity and feed them back through CreateTemplate. The upgrade path also marks the source
 * obsolete and moves formations over to the new template.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.CoreGameplay)]
[RunPhase(SystemRunPhase.OnPlayerInput)]
public sealed class GroundFormationTemplateSystem : ISystem
{
	/// <summary>
	/// Empty on purpose for this system; nothing happens per tick, and all work runs only when
	/// callers invoke the internal methods below.
	/// </summary>
	public void Update(IWorld world, GameTime time) { }

	/// <summary>
	/// Creates a new formation template definition.
	/// </summary>
	internal GroundUnitDesignResult CreateTemplate(IWorld world, GroundFormationTemplateRequest request)
	{
		// Null or whitespace-only input becomes an empty string and is rejected below before any
		// entity exists, so these early returns leave the world unchanged.
		string templateName = request.Name?.Trim() ?? string.Empty;
		string abbreviation = request.Abbreviation?.Trim() ?? string.Empty;
		if (templateName.Length == 0)
		{
			return GroundUnitDesignResult.Invalid("Formation template creation aborted: name is required.");
		}

		if (abbreviation.Length == 0)
		{
			return GroundUnitDesignResult.Invalid("Formation template creation aborted: abbreviation is required.");
		}

		// The template entity is created first so that each element can store its id; from here
		// on, every failure path must call DestroyPartialTemplate.
		IEntityRef templateEntity = world.CreateEntity();
		templateEntity.Set(new MetadataComponent
		{
			Name = templateName
		});

		// A new template starts untrained, not obsolete and with no automated id, whatever the
		// request holds.
		templateEntity.Set(new GroundFormationTemplate
		{
			RaceEntityId = request.RaceEntityId,
			Abbreviation = abbreviation,
			RequiredRank = request.RequiredRank,
			FormationsTrained = 0,
			Obsolete = false,
			AutomatedTemplateId = 0,
			ReplacementTemplateEntityId = request.ReplacementTemplateEntityId,
			ReplacementPriority = request.ReplacementPriority
		});

		// Records only the element entities made by this call, so a later failure removes exactly
		// these and nothing else.
		List<EntityId> createdElementIds = new();
		for (int index = 0; index < request.Elements.Count; index++)
		{
			GroundFormationTemplateElementRequest elementRequest = request.Elements[index];
			IEntityRef? unitClassEntity = world.GetEntity(elementRequest.UnitClassDefEntityId);
			// One bad element aborts the whole template: a missing entity, an entity without
			// GroundUnitClassDef, or a count of zero or less.
			if (unitClassEntity == null || !unitClassEntity.Has<GroundUnitClassDef>() || elementRequest.Units <= 0)
			{
				DestroyPartialTemplate(world, templateEntity.Id, createdElementIds);
				return GroundUnitDesignResult.Invalid("Formation template creation aborted: template elements must reference valid unit classes with positive quantities.");
			}

			GroundUnitClassDef unitClass = unitClassEntity.Get<GroundUnitClassDef>();
			// EntityId.Invalid on either side acts as a wildcard. For example, a request with race
			// Invalid accepts unit classes of any race, and a unit class with race Invalid fits
			// any template; only two set, different races fail.
			if (request.RaceEntityId != EntityId.Invalid &&
			    unitClass.RaceEntityId != EntityId.Invalid &&
			    unitClass.RaceEntityId != request.RaceEntityId)
			{
				DestroyPartialTemplate(world, templateEntity.Id, createdElementIds);
				return GroundUnitDesignResult.Invalid("Formation template creation aborted: all template elements must belong to the same race.");
			}

			IEntityRef elementEntity = world.CreateEntity();
			createdElementIds.Add(elementEntity.Id);
			elementEntity.Set(new GroundFormationTemplateElement
			{
				FormationTemplateEntityId = templateEntity.Id,
				UnitClassDefEntityId = elementRequest.UnitClassDefEntityId,
				Units = elementRequest.Units
			});
		}

		// A template with no elements skips resolution and the organization tree and reports a
		// cost of 0; AddOrMergeElement adds it to the tree once it gains its first element.
		if (request.Elements.Count > 0)
		{
			// ResolveTemplate receives only the template id, so it must find the elements in the
			// world, which is why it runs after all of them are created.
			GroundTrainingTemplateResolution templateResolution = GroundUnitDesignSupport.ResolveTemplate(world, templateEntity.Id);
			if (!templateResolution.IsValid)
			{
				DestroyPartialTemplate(world, templateEntity.Id, createdElementIds);
				return GroundUnitDesignResult.Invalid(templateResolution.FailureReason);
			}

			UI.GroundOrganizationSupport.EnsureTemplateRootNode(world, request.RaceEntityId, templateEntity.Id, templateName);
			return GroundUnitDesignResult.Valid(templateEntity.Id, templateResolution.TotalBp);
		}

		return GroundUnitDesignResult.Valid(templateEntity.Id, 0f);
	}

	/// <summary>
	/// A blank abbreviation keeps the old one, but a blank name is rejected. The result carries a
	/// cost of 0 because the template is not resolved here.
	/// </summary>
	internal GroundUnitDesignResult RenameTemplate(IWorld world, EntityId templateEntityId, string name, string abbreviation)
	{
		IEntityRef? templateEntity = world.GetEntity(templateEntityId);
		if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>() || !templateEntity.Has<MetadataComponent>())
		{
			return GroundUnitDesignResult.Invalid("Formation template rename aborted: select a valid formation template.");
		}

		string normalizedName = name?.Trim() ?? string.Empty;
		if (normalizedName.Length == 0)
		{
			return GroundUnitDesignResult.Invalid("Formation template rename aborted: name is required.");
		}

		templateEntity.Get<MetadataComponent>().Name = normalizedName;
		if (!string.IsNullOrWhiteSpace(abbreviation))
		{
			templateEntity.Get<GroundFormationTemplate>().Abbreviation = abbreviation.Trim();
		}

		return GroundUnitDesignResult.Valid(templateEntityId, 0f);
	}

	/// <summary>
	/// The copy takes its race, required rank and replacement settings from the source, while the
	/// trained count and obsolete flag start fresh in CreateTemplate. A source element whose unit
	/// class no longer exists makes the whole copy fail there.
	/// </summary>
	internal GroundUnitDesignResult CopyTemplate(IWorld world, EntityId sourceTemplateEntityId, string name, string abbreviation)
	{
		IEntityRef? sourceTemplate = world.GetEntity(sourceTemplateEntityId);
		if (sourceTemplate == null || !sourceTemplate.Has<GroundFormationTemplate>())
		{
			return GroundUnitDesignResult.Invalid("Formation template copy aborted: select a valid formation template.");
		}

		List<GroundFormationTemplateElementRequest> requests = new();
		// Scans every element entity in the world and keeps those that belong to the source;
		// element order follows the ForEach order.
		world.ForEach<GroundFormationTemplateElement>((EntityId _, ref GroundFormationTemplateElement element) =>
		{
			if (element.FormationTemplateEntityId == sourceTemplateEntityId)
			{
				requests.Add(new GroundFormationTemplateElementRequest(element.UnitClassDefEntityId, element.Units));
			}
		});

		GroundFormationTemplate templateData = sourceTemplate.Get<GroundFormationTemplate>();
		return CreateTemplate(
			world,
			new GroundFormationTemplateRequest(
				RaceEntityId: templateData.RaceEntityId,
				Name: name,
				Abbreviation: abbreviation,
				RequiredRank: templateData.RequiredRank,
				ReplacementTemplateEntityId: templateData.ReplacementTemplateEntityId,
				ReplacementPriority: templateData.ReplacementPriority,
				Elements: requests));
	}

	/// <summary>
	/// Only flips the flag; the cost is not recomputed, so the result reports 0.
	/// </summary>
	internal GroundUnitDesignResult SetObsolete(IWorld world, EntityId templateEntityId, bool obsolete)
	{
		IEntityRef? templateEntity = world.GetEntity(templateEntityId);
		if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>())
		{
			return GroundUnitDesignResult.Invalid("Formation template update aborted: select a valid formation template.");
		}

		templateEntity.Get<GroundFormationTemplate>().Obsolete = obsolete;
		return GroundUnitDesignResult.Valid(templateEntityId, 0f);
	}

	/// <summary>
	/// When the template already has an element of this unit class, the counts are added, for
	/// example 3 existing plus 2 requested gives 5; otherwise a new element entity is created.
	/// Unlike CreateTemplate, there is no race check here.
	/// </summary>
	internal GroundUnitDesignResult AddOrMergeElement(IWorld world, EntityId templateEntityId, GroundFormationTemplateElementRequest request)
	{
		if (!TryGetTemplateEntity(world, templateEntityId, out IEntityRef? templateEntity, out string failure))
		{
			return GroundUnitDesignResult.Invalid(failure);
		}

		if (request.Units <= 0)
		{
			return GroundUnitDesignResult.Invalid("Formation template update aborted: units must be greater than zero.");
		}

		IEntityRef? unitClassEntity = world.GetEntity(request.UnitClassDefEntityId);
		if (unitClassEntity == null || !unitClassEntity.Has<GroundUnitClassDef>())
		{
			return GroundUnitDesignResult.Invalid("Formation template update aborted: select a valid ground unit class.");
		}

		EntityId existingElementEntityId = FindElementEntity(world, templateEntityId, request.UnitClassDefEntityId);
		if (existingElementEntityId != EntityId.Invalid)
		{
			IEntityRef? existingElementEntity = world.GetEntity(existingElementEntityId);
			existingElementEntity!.Get<GroundFormationTemplateElement>().Units += request.Units;
		}
		else
		{
			IEntityRef newElementEntity = world.CreateEntity();
			newElementEntity.Set(new GroundFormationTemplateElement
			{
				FormationTemplateEntityId = templateEntityId,
				UnitClassDefEntityId = request.UnitClassDefEntityId,
				Units = request.Units
			});
		}

		GroundTrainingTemplateResolution resolution = GroundUnitDesignSupport.ResolveTemplate(world, templateEntityId);
		if (!resolution.IsValid)
		{
			return GroundUnitDesignResult.Invalid(resolution.FailureReason);
		}

		// A template given its first element here joins the organization tree, as one created
		// with elements does.
		UI.GroundOrganizationSupport.EnsureTemplateRootNode(world, templateEntity!.Get<GroundFormationTemplate>().RaceEntityId, templateEntity.Id, templateEntity.Get<MetadataComponent>().Name.ToString());
		return GroundUnitDesignResult.Valid(templateEntity!.Id, resolution.TotalBp);
	}

	/// <summary>
	/// Sets an absolute count, unlike AddOrMergeElement, which adds. A missing template needs no
	/// separate check, because no element then matches and FindElementEntity returns Invalid.
	/// </summary>
	internal GroundUnitDesignResult EditElement(IWorld world, EntityId templateEntityId, EntityId unitClassDefEntityId, int units)
	{
		if (units <= 0)
		{
			return GroundUnitDesignResult.Invalid("Formation template update aborted: units must be greater than zero.");
		}

		EntityId elementEntityId = FindElementEntity(world, templateEntityId, unitClassDefEntityId);
		if (elementEntityId == EntityId.Invalid)
		{
			return GroundUnitDesignResult.Invalid("Formation template update aborted: select a valid template element.");
		}

		IEntityRef? elementEntity = world.GetEntity(elementEntityId);
		elementEntity!.Get<GroundFormationTemplateElement>().Units = units;

		GroundTrainingTemplateResolution resolution = GroundUnitDesignSupport.ResolveTemplate(world, templateEntityId);
		if (!resolution.IsValid)
		{
			return GroundUnitDesignResult.Invalid(resolution.FailureReason);
		}

		return GroundUnitDesignResult.Valid(templateEntityId, resolution.TotalBp);
	}

	/// <summary>
	/// The element entity is destroyed before the template is resolved again, so the returned cost
	/// excludes it.
	/// </summary>
	internal GroundUnitDesignResult RemoveElement(IWorld world, EntityId templateEntityId, EntityId unitClassDefEntityId)
	{
		EntityId elementEntityId = FindElementEntity(world, templateEntityId, unitClassDefEntityId);
		if (elementEntityId == EntityId.Invalid)
		{
			return GroundUnitDesignResult.Invalid("Formation template update aborted: select a valid template element.");
		}

		world.DestroyEntity(elementEntityId);
		GroundTrainingTemplateResolution resolution = GroundUnitDesignSupport.ResolveTemplate(world, templateEntityId);
		if (!resolution.IsValid)
		{
			return GroundUnitDesignResult.Invalid(resolution.FailureReason);
		}

		return GroundUnitDesignResult.Valid(templateEntityId, resolution.TotalBp);
	}

	/// <summary>
	/// Destroys the elements first and the template last.
	/// </summary>
	private static void DestroyPartialTemplate(IWorld world, EntityId templateEntityId, List<EntityId> elementEntityIds)
	{
		foreach (EntityId elementEntityId in elementEntityIds)
		{
			world.DestroyEntity(elementEntityId);
		}

		world.DestroyEntity(templateEntityId);
	}

	/// <summary>
	/// On success, failure is set to an empty string, so both out values are always assigned.
	/// </summary>
	private static bool TryGetTemplateEntity(IWorld world, EntityId templateEntityId, out IEntityRef? templateEntity, out string failure)
	{
		templateEntity = world.GetEntity(templateEntityId);
		if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>())
		{
			failure = "Formation template update aborted: select a valid formation template.";
			return false;
		}

		failure = string.Empty;
		return true;
	}

	/// <summary>
	/// A linear scan over all element entities. It returns Invalid when none match, and the last
	/// match visited when several do, which can happen because CreateTemplate does not merge
	/// repeated unit classes in a request.
	/// </summary>
	private static EntityId FindElementEntity(IWorld world, EntityId templateEntityId, EntityId unitClassDefEntityId)
	{
		EntityId match = EntityId.Invalid;
		world.ForEach<GroundFormationTemplateElement>((EntityId elementEntityId, ref GroundFormationTemplateElement element) =>
		{
			if (element.FormationTemplateEntityId == templateEntityId && element.UnitClassDefEntityId == unitClassDefEntityId)
			{
				match = elementEntityId;
			}
		});

		return match;
	}
	/// <summary>
	/// For each source element, it keeps the original unit class when that class is missing or not
	/// upgradeable. Otherwise it builds a new unit class with the best available components and
	/// armour and uses that, falling back to the original if the build fails. The new template
	/// drops the replacement settings. Only if it is valid is the source marked obsolete, pointed
	/// at the new template, and are formations moved to it.
	/// </summary>
	internal GroundUnitDesignResult CopyUpgradeTemplate(
	    IWorld world,
	    IGameRegistry? registry,
	    GroundUnitDesignSystem unitDesignSystem,
	    EntityId sourceTemplateEntityId,
	    string name,
	    string abbreviation)
	{
	    IEntityRef? sourceTemplateEntity = world.GetEntity(sourceTemplateEntityId);
	    if (sourceTemplateEntity == null || !sourceTemplateEntity.Has<GroundFormationTemplate>())
	    {
	        return GroundUnitDesignResult.Invalid("Copy + Upgrade aborted: select a valid formation template.");
	    }

	    GroundFormationTemplate sourceTemplate = sourceTemplateEntity.Get<GroundFormationTemplate>();
	    List<GroundFormationTemplateElementRequest> upgradedElements = new();

	    world.ForEach<GroundFormationTemplateElement>((EntityId _, ref GroundFormationTemplateElement element) =>
	    {
	        if (element.FormationTemplateEntityId != sourceTemplateEntityId)
	        {
	            return;
	        }

	        IEntityRef? unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
	        if (unitClassEntity == null || !unitClassEntity.Has<GroundUnitClassDef>())
	        {
	            upgradedElements.Add(new GroundFormationTemplateElementRequest(element.UnitClassDefEntityId, element.Units));
	            return;
	        }

	        GroundUnitClassDef unitClass = unitClassEntity.Get<GroundUnitClassDef>();
	        if (!GroundUnitDesignSupport.IsUnitClassUpgradeable(world, registry, sourceTemplate.RaceEntityId, ref unitClass))
	        {
	            upgradedElements.Add(new GroundFormationTemplateElementRequest(element.UnitClassDefEntityId, element.Units));
	            return;
	        }

	        List<int> components = new();
	        // Only slots with an id above zero are carried over, each swapped for the best
	        // available component for that slot. For example, A=12, B=0, C=7, D=0 yields a list of
	        // two entries.
	        int[] componentIds = { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD };
	        for (int i = 0; i < componentIds.Length; i++)
	        {
	            if (componentIds[i] > 0)
	            {
	                components.Add(GroundUnitDesignSupport.GetBestAvailableComponent(
	                    world,
	                    registry,
	                    sourceTemplate.RaceEntityId,
	                    unitClass.BaseType,
	                    componentIds[i]));
	            }
	        }

	        int[] capabilities = GroundUnitDesignSupport.GetCapabilitiesForUnitClass(world, element.UnitClassDefEntityId);
	        int armourId = GroundUnitDesignSupport.GetBestAvailableArmour(
	            world,
	            registry,
	            sourceTemplate.RaceEntityId,
	            unitClass.BaseType,
	            unitClass.ArmourType);

	        // Without metadata, the name falls back to the numeric Id of the unit class entity.
	        string baseName = world.GetEntity(element.UnitClassDefEntityId)?.Has<MetadataComponent>() == true
	            ? world.GetEntity(element.UnitClassDefEntityId)!.Get<MetadataComponent>().Name.ToString().Trim()
	            : $"Unit Class {element.UnitClassDefEntityId.Id}";

	        GroundUnitDesignResult upgradedUnitClass = unitDesignSystem.CreateUnitClass(
	            world,
	            registry,
	            new GroundUnitDesignRequest(
	                RaceEntityId: sourceTemplate.RaceEntityId,
	                Name: baseName + " (Upgraded)",
	                BaseType: unitClass.BaseType,
	                ArmourType: armourId,
	                ComponentIds: components,
	                CapabilityIds: capabilities,
	                NonCombat: unitClass.NonCombat,
	                PointDefence: unitClass.PointDefence,
	                GuClassType: unitClass.GUClassType,
	                StoWeaponDesignEntityId: unitClass.StoWeaponDesignEntityId));

	        // A failed unit class build does not fail the template; the element simply keeps its
	        // original class.
	        EntityId replacementEntityId = upgradedUnitClass.IsValid ? upgradedUnitClass.EntityId : element.UnitClassDefEntityId;
	        upgradedElements.Add(new GroundFormationTemplateElementRequest(replacementEntityId, element.Units));
	    });

	    GroundUnitDesignResult upgradedTemplate = CreateTemplate(
	        world,
	        new GroundFormationTemplateRequest(
	            RaceEntityId: sourceTemplate.RaceEntityId,
	            Name: name,
	            Abbreviation: abbreviation,
	            RequiredRank: sourceTemplate.RequiredRank,
	            ReplacementTemplateEntityId: EntityId.Invalid,
	            ReplacementPriority: 0,
	            Elements: upgradedElements));
	    // On failure it returns before touching the source, so the source keeps its flags and
	    // formations keep their template.
	    if (!upgradedTemplate.IsValid)
	    {
	        return upgradedTemplate;
	    }

	    // The ref local writes straight into the stored component, so the obsolete flag and
	    // replacement id persist on the source entity.
	    ref GroundFormationTemplate markObsolete = ref sourceTemplateEntity.Get<GroundFormationTemplate>();
	    markObsolete.Obsolete = true;
	    markObsolete.ReplacementTemplateEntityId = upgradedTemplate.EntityId;

	    // Formations store the template as an int taken from EntityId.Id, so only that part is
	    // compared when they are repointed.
	    int oldTemplateId = (int)sourceTemplateEntityId.Id;
	    int newTemplateId = (int)upgradedTemplate.EntityId.Id;
	    world.ForEach<GroundFormation>((EntityId _, ref GroundFormation formation) =>
	    {
	        if (formation.FormationTemplateId == oldTemplateId)
	        {
	            formation.FormationTemplateId = newTemplateId;
	        }
	    });

	    return upgradedTemplate;
	}

}
