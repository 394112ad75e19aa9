/*
 * Turns the colony-management UI selection into a new research project entity. CreateProject reads
 * the shared UI state component, checks in turn that a colony, a project, a free scientist and a
 * usable lab count are present, and then dispatches on the components the selected entity carries:
 * ordnance, turret, component design, ground unit class, or otherwise a registry technology. Each
 * creator fills a ResearchProjectAssignment, computes its annual RP from that filled record,
 * stores it on a fresh entity and subtracts its labs from the colony's AvailableLabs. The design
 * creators also write the new project's id back onto the design status, which blocks a second
 * link. ResolveEntityName and ResolveSelectedProjectName supply display names for logs and the UI.
 */
using Torlavan4X.Core.Components;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.TurretDesigner.Components;
using System;

namespace Torlavan4X.Core.Features.Research;

/// <summary>
/// Stateless helpers; every call reads what it needs from the world, the registry and the UI state
/// component.
/// </summary>
internal static class ResearchProjectFactory
{
    /// <summary>
    /// Each failed precondition logs a debug message under "Research" and returns before any entity
    /// or lab count is changed. The checks run in a fixed order: UI entity, colony selection,
    /// project selection, colony research component, scientist availability, lab allocation.
    /// </summary>
    internal static void CreateProject(IFeatureContext featureContext, CommandContext ctx)
    {
        IWorld world = featureContext.World;
        IGameRegistry registry = featureContext.Registry;

        // The id is resolved to an entity before use, and a null result ends the command with
        // nothing changed.
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity is null)
        {
            ctx.Logger.Debug("Research", "CreateProject aborted: UI state entity missing.");
            return;
        }

        // Taken by ref so the fields read below come straight from the stored component.
        ref ColonyManagementUiStateComponent state = ref uiEntity.Get<ColonyManagementUiStateComponent>();

        if (state.SelectedColonyId == EntityId.Invalid)
        {
            ctx.Logger.Debug("Research", "CreateProject aborted: no colony selected.");
            return;
        }

        // SelectedAvailableProjectId may hold either a design entity id or a registry technology
        // handle; the dispatch below tells them apart.
        if (state.SelectedAvailableProjectId == EntityId.Invalid)
        {
            ctx.Logger.Debug("Research", "CreateProject aborted: no technology selected.");
            return;
        }

        IEntityRef? colonyEntity = world.GetEntity(state.SelectedColonyId);
        // The creators later call Get<ColonyResearchComponent> on this colony without checking
        // Has, so this check is what makes that call valid.
        if (colonyEntity is null || !colonyEntity.Has<ColonyResearchComponent>())
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: colony {state.SelectedColonyId} missing research component.");
            return;
        }

        // A scientist is optional: EntityId.Invalid skips the busy check and is passed through
        // unchanged to the assignment.
        EntityId scientistId = state.SelectedAvailableScientistId;
        if (scientistId != EntityId.Invalid)
        {
            bool scientistBusy = false;
            // ForEach visits every ResearchProjectAssignment in the world and cannot stop early,
            // so the !scientistBusy guard turns later matches into no-ops. Only the Id member is
            // compared, and only active assignments count, so a scientist on an inactive project
            // is treated as free.
            world.ForEach((EntityId _, ref ResearchProjectAssignment rpa) =>
            {
                if (!scientistBusy && rpa.IsActive && rpa.AssignedScientist.Id == scientistId.Id)
                {
                    scientistBusy = true;
                }
            });

            if (scientistBusy)
            {
                ctx.Logger.Debug("Research", $"CreateProject aborted: scientist {scientistId} already has an active project.");
                return;
            }
        }

        ref ColonyResearchComponent colonyResearch = ref colonyEntity.Get<ColonyResearchComponent>();
        // The requested count (AssignResearchFacilities) is adjusted against the colony's
        // AvailableLabs and the chosen scientist; the creators subtract exactly this returned
        // value from AvailableLabs.
        int labCount = ResearchLabAssignmentService.ClampRequestedLabCount(
            world,
            scientistId,
            state.AssignResearchFacilities,
            colonyResearch.AvailableLabs);

        // Zero or a negative value means no allocation is possible, for example when the colony
        // has 0 available labs.
        if (labCount <= 0)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: requested labs={state.AssignResearchFacilities} available={colonyResearch.AvailableLabs} scientist={scientistId} could not produce a valid allocation.");
            return;
        }

        // Rebuilt with 0 as the second constructor argument; this form is written into ColonyId
        // and used for the duplicate-technology check, while the colony entity itself is still
        // fetched with the unmodified SelectedColonyId.
        EntityId normalizedColonyId = new EntityId(state.SelectedColonyId.Id, 0);
        IEntityRef? selectedProjectEntity = world.GetEntity(state.SelectedAvailableProjectId);
        // The first matching pair of components wins, so an entity carrying several design types
        // is treated as an ordnance design before a turret design, and so on down the chain. A
        // null entity falls through to the technology branch, because a technology selection holds
        // a registry handle rather than a live entity.
        if (selectedProjectEntity is not null
            && selectedProjectEntity.Has<OrdnanceDesign>()
            && selectedProjectEntity.Has<OrdnanceDesignStatus>())
        {
            CreateOrdnanceDesignResearchProject(world, registry, state, normalizedColonyId, labCount, scientistId, ctx);
        }
        else if (selectedProjectEntity is not null
            && selectedProjectEntity.Has<TurretDesign>()
            && selectedProjectEntity.Has<TurretDesignStatus>())
        {
            CreateTurretDesignResearchProject(world, registry, state, normalizedColonyId, labCount, scientistId, ctx);
        }
        else if (selectedProjectEntity is not null
            && selectedProjectEntity.Has<ComponentDesign>()
            && selectedProjectEntity.Has<ComponentDesignStatus>())
        {
            CreateComponentDesignResearchProject(world, registry, state, normalizedColonyId, labCount, scientistId, ctx);
        }
        else if (selectedProjectEntity is not null
            && selectedProjectEntity.Has<GroundUnitClassDef>()
            && selectedProjectEntity.Has<GroundUnitClassDesignStatus>())
        {
            CreateGroundUnitClassResearchProject(world, registry, state, normalizedColonyId, labCount, scientistId, ctx);
        }
        else
        {
            CreateTechnologyResearchProject(world, registry, state, normalizedColonyId, labCount, scientistId, ctx);
        }

        // Runs after whichever creator was called, including when that creator returned early.
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Creates a project for a technology defined in the game registry rather than for a design
    /// entity.
    /// </summary>
    internal static void CreateTechnologyResearchProject(
        IWorld world,
        IGameRegistry registry,
        ColonyManagementUiStateComponent state,
        EntityId normalizedColonyId,
        int labCount,
        EntityId scientistId,
        CommandContext ctx)
    {
        // The Id member of the selection is treated as the technology's registry handle and cast
        // to int for the registry lookups.
        int selectedTechnologyEntityHandle = (int)state.SelectedAvailableProjectId.Id;

        // Resolve technology data from the game registry.
        string techId = TechnologyRegistry.GetTechId(registry, selectedTechnologyEntityHandle);
        // A null or empty id means the handle matched no technology, and nothing is created.
        if (string.IsNullOrEmpty(techId))
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: invalid technology handle {selectedTechnologyEntityHandle}.");
            return;
        }

        // A technology can be assigned to a given colony only once; the check uses the normalized
        // colony id, the same form stored in ColonyId below.
        if (ResearchLabAssignmentService.ColonyAlreadyHasTechnologyAssigned(
            world,
            normalizedColonyId,
            techId))
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: technology '{techId}' is already assigned for colony {normalizedColonyId}.");
            return;
        }

        // The development cost becomes TotalCostRP, and the field handle is mapped to the field id
        // string stored in Field.
        int techCost = TechnologyRegistry.GetTechDevelopCost(registry, selectedTechnologyEntityHandle);
        int fieldHandle = TechnologyRegistry.GetTechFieldHandle(registry, selectedTechnologyEntityHandle);
        string fieldId = ResearchRegistry.GetFieldId(registry, fieldHandle);

        // Fetched again because only the state is passed in; this return is silent because
        // CreateProject has already checked the colony exists.
        IEntityRef? colonyEntity = world.GetEntity(state.SelectedColonyId);
        if (colonyEntity is null)
        {
            return;
        }

        // Held by ref so that the AvailableLabs subtraction below changes the stored component.
        ref ColonyResearchComponent colonyResearch = ref colonyEntity.Get<ColonyResearchComponent>();

        // Create research project entity.
        ResearchProjectAssignment assignment = new()
        {
            TechnologyId = techId,
            Field = fieldId,
            ProgressRP = 0,
            TotalCostRP = techCost,
            AnnualRP = 0,
            LabCount = labCount,
            AssignedScientist = scientistId,
            ColonyId = normalizedColonyId,
            RaceId = ResearchInstantResearchService.ResolveColonyRaceId(world, normalizedColonyId),
            GameId = 0,
            IsPaused = false,
            IsActive = true,
            AssignNew = false,
            QueueIndex = 0
        };

        // Compute annual RP using the calculation system utility.
        assignment.AnnualRP = ResearchCalculationSystem.CalculateAnnualRP(world, registry, in assignment);

        // The annual RP is computed before the entity exists, so the stored copy already carries
        // its final value.
        IEntityRef projectEntity = world.CreateEntity();
        projectEntity.Set(assignment);

        // The caller adjusted labCount against this same AvailableLabs value, so these labs leave
        // the colony's free pool while the project holds them.
        colonyResearch.AvailableLabs -= labCount;

        ctx.Logger.Debug("Research", $"Created project tech='{techId}' labs={labCount} annualRP={assignment.AnnualRP} cost={techCost} field='{fieldId}' colony={normalizedColonyId} scientist={scientistId}");
    }

    /// <summary>
    /// Creates a project for a component design entity that is in the Researching state and has no
    /// project linked yet.
    /// </summary>
    internal static void CreateComponentDesignResearchProject(
        IWorld world,
        IGameRegistry registry,
        ColonyManagementUiStateComponent state,
        EntityId normalizedColonyId,
        int labCount,
        EntityId scientistId,
        CommandContext ctx)
    {
        // The selection's Id is rebuilt with 0 as the second argument before lookup, and the
        // components are checked again because this method is internal and can be called without
        // CreateProject's dispatch.
        EntityId designEntityId = new EntityId(state.SelectedAvailableProjectId.Id, 0);
        IEntityRef? designEntity = world.GetEntity(designEntityId);
        if (designEntity is null || !designEntity.Has<ComponentDesign>() || !designEntity.Has<ComponentDesignStatus>())
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: invalid component design entity {designEntityId}.");
            return;
        }

        ref ComponentDesign design = ref designEntity.Get<ComponentDesign>();
        ref ComponentDesignStatus designStatus = ref designEntity.Get<ComponentDesignStatus>();

        if (designStatus.State != DesignState.Researching)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: design {designEntityId} is not in Researching state.");
            return;
        }

        // A value above zero means a project is already linked; zero means none.
        if (designStatus.LinkedResearchProjectEntityId > 0)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: design {designEntityId} already has a linked research project.");
            return;
        }

        // Used only for the log line; a blank component name falls back to the auto designation.
        string displayName = design.ComponentName.ToString();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = design.AutoDesignation.ToString();
        }

        // A synthetic id unique to this design, e.g. a category "Sensors" and entity Id 42 give
        // "component_design:Sensors:42"; the category also becomes the project's Field.
        string techId = $"component_design:{design.CategoryId}:{designEntityId.Id}";
        // Rounded up so a fractional cost is never under-charged: 120.2 becomes 121.
        int techCost = (int)Math.Ceiling(design.DevelopmentCost);
        string categoryId = design.CategoryId.ToString();

        IEntityRef? colonyEntity = world.GetEntity(state.SelectedColonyId);
        if (colonyEntity is null)
        {
            return;
        }

        ref ColonyResearchComponent colonyResearch = ref colonyEntity.Get<ColonyResearchComponent>();

        ResearchProjectAssignment assignment = new()
        {
            TechnologyId = techId,
            Field = categoryId,
            ProgressRP = 0,
            TotalCostRP = techCost,
            AnnualRP = 0,
            LabCount = labCount,
            AssignedScientist = scientistId,
            ColonyId = normalizedColonyId,
            RaceId = ResearchInstantResearchService.ResolveColonyRaceId(world, normalizedColonyId),
            GameId = 0,
            IsPaused = false,
            IsActive = true,
            AssignNew = false,
            QueueIndex = 0
        };

        // Must run after every field above is set, because the calculation reads the assignment it
        // is given.
        assignment.AnnualRP = ResearchCalculationSystem.CalculateAnnualRP(world, registry, in assignment);

        IEntityRef projectEntity = world.CreateEntity();
        projectEntity.Set(assignment);

        colonyResearch.AvailableLabs -= labCount;
        // Written after the entity exists; this is the value the LinkedResearchProjectEntityId
        // guard above reads on later calls, so a design can hold only one project.
        designStatus.LinkedResearchProjectEntityId = projectEntity.Id.Id;

        ctx.Logger.Debug(
            "Research",
            $"Created project for design '{displayName}' labs={labCount} annualRP={assignment.AnnualRP} cost={techCost} colony={normalizedColonyId} scientist={scientistId}");
    }

    /// <summary>
    /// Same flow as the component design creator, but for ordnance designs with a fixed "Missiles"
    /// field.
    /// </summary>
    internal static void CreateOrdnanceDesignResearchProject(
        IWorld world,
        IGameRegistry registry,
        ColonyManagementUiStateComponent state,
        EntityId normalizedColonyId,
        int labCount,
        EntityId scientistId,
        CommandContext ctx)
    {
        EntityId designEntityId = new EntityId(state.SelectedAvailableProjectId.Id, 0);
        IEntityRef? designEntity = world.GetEntity(designEntityId);
        if (designEntity is null || !designEntity.Has<OrdnanceDesign>() || !designEntity.Has<OrdnanceDesignStatus>())
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: invalid ordnance design entity {designEntityId}.");
            return;
        }

        ref OrdnanceDesign design = ref designEntity.Get<OrdnanceDesign>();
        ref OrdnanceDesignStatus designStatus = ref designEntity.Get<OrdnanceDesignStatus>();

        if (designStatus.State != DesignState.Researching)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: ordnance design {designEntityId} is not in Researching state.");
            return;
        }

        if (designStatus.LinkedResearchProjectEntityId > 0)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: ordnance design {designEntityId} already has a linked research project.");
            return;
        }

        // Used only for the log line; a blank design name falls back to the auto designation.
        string displayName = design.DesignName.ToString();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = design.AutoDesignation.ToString();
        }

        // Contains only the entity Id, e.g. Id 42 gives "ordnance_design:42".
        string techId = $"ordnance_design:{designEntityId.Id}";
        int techCost = (int)Math.Ceiling(design.DevelopmentCost);

        IEntityRef? colonyEntity = world.GetEntity(state.SelectedColonyId);
        if (colonyEntity is null)
        {
            return;
        }

        ref ColonyResearchComponent colonyResearch = ref colonyEntity.Get<ColonyResearchComponent>();

        ResearchProjectAssignment assignment = new()
        {
            TechnologyId = techId,
            Field = "Missiles",
            ProgressRP = 0,
            TotalCostRP = techCost,
            AnnualRP = 0,
            LabCount = labCount,
            AssignedScientist = scientistId,
            ColonyId = normalizedColonyId,
            RaceId = ResearchInstantResearchService.ResolveColonyRaceId(world, normalizedColonyId),
            GameId = 0,
            IsPaused = false,
            IsActive = true,
            AssignNew = false,
            QueueIndex = 0
        };

        assignment.AnnualRP = ResearchCalculationSystem.CalculateAnnualRP(world, registry, in assignment);

        IEntityRef projectEntity = world.CreateEntity();
        projectEntity.Set(assignment);

        colonyResearch.AvailableLabs -= labCount;
        // Links the design to its project so a repeated command stops at the already-linked check.
        designStatus.LinkedResearchProjectEntityId = projectEntity.Id.Id;

        ctx.Logger.Debug(
            "Research",
            $"Created project for ordnance design '{displayName}' labs={labCount} annualRP={assignment.AnnualRP} cost={techCost} colony={normalizedColonyId} scientist={scientistId}");
    }

    /// <summary>
    /// Same flow as the ordnance creator, but for turret designs with a fixed "Weapons" field.
    /// </summary>
    internal static void CreateTurretDesignResearchProject(
        IWorld world,
        IGameRegistry registry,
        ColonyManagementUiStateComponent state,
        EntityId normalizedColonyId,
        int labCount,
        EntityId scientistId,
        CommandContext ctx)
    {
        EntityId designEntityId = new EntityId(state.SelectedAvailableProjectId.Id, 0);
        IEntityRef? designEntity = world.GetEntity(designEntityId);
        if (designEntity is null || !designEntity.Has<TurretDesign>() || !designEntity.Has<TurretDesignStatus>())
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: invalid turret design entity {designEntityId}.");
            return;
        }

        ref TurretDesign design = ref designEntity.Get<TurretDesign>();
        ref TurretDesignStatus designStatus = ref designEntity.Get<TurretDesignStatus>();

        if (designStatus.State != DesignState.Researching)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: turret design {designEntityId} is not in Researching state.");
            return;
        }

        if (designStatus.LinkedResearchProjectEntityId > 0)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: turret design {designEntityId} already has a linked research project.");
            return;
        }

        string displayName = design.DesignName.ToString();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = design.AutoDesignation.ToString();
        }

        // Contains only the entity Id, e.g. Id 7 gives "turret_design:7".
        string techId = $"turret_design:{designEntityId.Id}";
        int techCost = (int)Math.Ceiling(design.DevelopmentCost);

        IEntityRef? colonyEntity = world.GetEntity(state.SelectedColonyId);
        if (colonyEntity is null)
        {
            return;
        }

        ref ColonyResearchComponent colonyResearch = ref colonyEntity.Get<ColonyResearchComponent>();

        ResearchProjectAssignment assignment = new()
        {
            TechnologyId = techId,
            Field = "Weapons",
            ProgressRP = 0,
            TotalCostRP = techCost,
            AnnualRP = 0,
            LabCount = labCount,
            AssignedScientist = scientistId,
            ColonyId = normalizedColonyId,
            RaceId = ResearchInstantResearchService.ResolveColonyRaceId(world, normalizedColonyId),
            GameId = 0,
            IsPaused = false,
            IsActive = true,
            AssignNew = false,
            QueueIndex = 0
        };

        assignment.AnnualRP = ResearchCalculationSystem.CalculateAnnualRP(world, registry, in assignment);

        IEntityRef projectEntity = world.CreateEntity();
        projectEntity.Set(assignment);

        colonyResearch.AvailableLabs -= labCount;
        // Links the turret design to its project so a repeated command stops at the already-linked
        // check.
        designStatus.LinkedResearchProjectEntityId = projectEntity.Id.Id;

        ctx.Logger.Debug(
            "Research",
            $"Created project for turret design '{displayName}' labs={labCount} annualRP={assignment.AnnualRP} cost={techCost} colony={normalizedColonyId} scientist={scientistId}");
    }

    /// <summary>
    /// Same flow as the design creators, but for ground unit classes, which take their name from
    /// metadata and their cost from Cost.
    /// </summary>
    internal static void CreateGroundUnitClassResearchProject(
        IWorld world,
        IGameRegistry registry,
        ColonyManagementUiStateComponent state,
        EntityId normalizedColonyId,
        int labCount,
        EntityId scientistId,
        CommandContext ctx)
    {
        EntityId classEntityId = new EntityId(state.SelectedAvailableProjectId.Id, 0);
        IEntityRef? classEntity = world.GetEntity(classEntityId);
        if (classEntity is null || !classEntity.Has<GroundUnitClassDef>() || !classEntity.Has<GroundUnitClassDesignStatus>())
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: invalid ground unit class entity {classEntityId}.");
            return;
        }

        ref GroundUnitClassDef classDef = ref classEntity.Get<GroundUnitClassDef>();
        ref GroundUnitClassDesignStatus classStatus = ref classEntity.Get<GroundUnitClassDesignStatus>();

        if (classStatus.State != DesignState.Researching)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: ground unit class {classEntityId} is not in Researching state.");
            return;
        }

        if (classStatus.LinkedResearchProjectEntityId > 0)
        {
            ctx.Logger.Debug("Research", $"CreateProject aborted: ground unit class {classEntityId} already has a linked research project.");
            return;
        }

        // Ground unit classes carry no design name here, so the name comes from MetadataComponent
        // or the "Entity N" fallback.
        string displayName = ResolveEntityName(world, classEntityId);
        string techId = $"ground_unit_design:{classEntityId.Id}";
        // Uses the class definition's Cost, rounded up: 49.5 becomes 50.
        int techCost = (int)Math.Ceiling(classDef.Cost);

        IEntityRef? colonyEntity = world.GetEntity(state.SelectedColonyId);
        if (colonyEntity is null)
        {
            return;
        }

        ref ColonyResearchComponent colonyResearch = ref colonyEntity.Get<ColonyResearchComponent>();

        // The Field is fixed to "Core:GroundCombat" for every ground unit class project.
        ResearchProjectAssignment assignment = new()
        {
            TechnologyId = techId,
            Field = "Core:GroundCombat",
            ProgressRP = 0,
            TotalCostRP = techCost,
            AnnualRP = 0,
            LabCount = labCount,
            AssignedScientist = scientistId,
            ColonyId = normalizedColonyId,
            RaceId = ResearchInstantResearchService.ResolveColonyRaceId(world, normalizedColonyId),
            GameId = 0,
            IsPaused = false,
            IsActive = true,
            AssignNew = false,
            QueueIndex = 0
        };

        assignment.AnnualRP = ResearchCalculationSystem.CalculateAnnualRP(world, registry, in assignment);

        IEntityRef projectEntity = world.CreateEntity();
        projectEntity.Set(assignment);

        colonyResearch.AvailableLabs -= labCount;
        // Links the class to its project so a repeated command stops at the already-linked check.
        classStatus.LinkedResearchProjectEntityId = projectEntity.Id.Id;

        ctx.Logger.Debug(
            "Research",
            $"Created project for ground unit class '{displayName}' labs={labCount} annualRP={assignment.AnnualRP} cost={techCost} colony={normalizedColonyId} scientist={scientistId}");
    }

    /// <summary>
    /// Returns the trimmed metadata name when it is non-empty; otherwise, including when the entity
    /// is missing, it returns a label built from the Id, e.g. "Entity 42".
    /// </summary>
    internal static string ResolveEntityName(IWorld world, EntityId entityId)
    {
        IEntityRef? entity = world.GetEntity(entityId);
        if (entity is not null && entity.Has<MetadataComponent>())
        {
            string name = entity.Get<MetadataComponent>().Name.ToString().Trim();
            if (name.Length > 0)
            {
                return name;
            }
        }

        return $"Entity {entityId.Id}";
    }

    /// <summary>
    /// Checks run in a fixed order: turret, ordnance, component design, ground unit class, then the
    /// registry. A turret with both names blank falls through to the later checks rather than
    /// returning an empty string. Ordnance and component designs return their name even when it is
    /// blank. An invalid selection returns an empty string.
    /// </summary>
    internal static string ResolveSelectedProjectName(IWorld world, IGameRegistry registry, in ColonyManagementUiStateComponent state)
    {
        if (state.SelectedAvailableProjectId == EntityId.Invalid)
        {
            return string.Empty;
        }

        IEntityRef? selectedProjectEntity = world.GetEntity(state.SelectedAvailableProjectId);
        if (selectedProjectEntity is not null && selectedProjectEntity.Has<TurretDesign>())
        {
            string name = selectedProjectEntity.Get<TurretDesign>().DesignName.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            name = selectedProjectEntity.Get<TurretDesign>().AutoDesignation.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        if (selectedProjectEntity is not null && selectedProjectEntity.Has<OrdnanceDesign>())
        {
            return selectedProjectEntity.Get<OrdnanceDesign>().DesignName.ToString();
        }

        if (selectedProjectEntity is not null && selectedProjectEntity.Has<ComponentDesign>())
        {
            return selectedProjectEntity.Get<ComponentDesign>().ComponentName.ToString();
        }

        if (selectedProjectEntity is not null && selectedProjectEntity.Has<GroundUnitClassDef>())
        {
            return ResolveEntityName(world, state.SelectedAvailableProjectId);
        }

        // Reached for registry technologies and for any entity matching none of the checks above;
        // a null registry name becomes an empty string.
        int selectedTechnologyEntityHandle = (int)state.SelectedAvailableProjectId.Id;
        return TechnologyRegistry.GetTechName(registry, selectedTechnologyEntityHandle) ?? string.Empty;
    }
}
