/*
 * Runs the ship class design screen's commands for one connection. Each public method reads the
 * per-connection runtime state and an optional client payload, edits the selected ship class,
 * component design or modal fields, and ends every path with runtime.Reload(NavMode.Upsert), so
 * the client view is rebuilt even when the input is rejected. Class edits fetch a ShipClass value
 * through ClassDesignFeatureSupport, change it, store it back with Set, and usually call
 * RecalculateClass before the reload. Modal flows (renaming, new hull, deployment) span several
 * commands that share fields in runtime.State: Show, then Set text, then Confirm or Cancel. The
 * Spacemaster section ends in SmInstantBuild, which names and creates ships, charges build points
 * and sends a toast.
 */
using System.Collections.Generic;

using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ClassDesign.UI;
using Torlavan4X.Core.Features.ClassDesign.Workflows;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;

using Torlavan.Api;
using Torlavan.Api.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Torlavan4X.Core.Features.ClassDesign.Workflows;

/// <summary>
/// Holds no fields of its own. All data that lasts between commands lives in runtime.State or in
/// world entities, so calls never share state through an instance of this class.
/// </summary>
internal sealed class ClassDesignClassWorkflow
{
    /// <summary>
    /// Needs an editable selected class and a valid entity id in the payload. It passes
    /// state.AddQuantity through unchanged, while RemoveComponent and DragComponent raise the
    /// quantity to at least 1 first.
    /// </summary>
    public void AddComponent(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;

        // A refused edit still reloads, so the client goes back to showing the stored class.
        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, connectionId, out var classId, out _))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var componentId = ClassDesignPayloadReader.ReadEntityId(payload);
        if (componentId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var state = runtime.State;

        ClassComponentRegistry.AddComponent(runtime.FeatureContext.World, classId, componentId.Id, state.AddQuantity);
        // The added design becomes the selected component, so the reloaded view points at what
        // just changed.
        state.SelectedComponentId = componentId;

        // Recalculation follows the registry change and comes before the reload, so the reloaded
        // view reads values that include the new components.
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        runtime.Reload(NavMode.Upsert);
    }

    public void RemoveComponent(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;

        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, connectionId, out var classId, out _))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var componentId = ClassDesignPayloadReader.ReadEntityId(payload);
        if (componentId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var state = runtime.State;
        // The quantity is raised to at least 1, so an AddQuantity of 0 or -3 still removes one
        // copy.
        ClassComponentRegistry.RemoveComponent(runtime.FeatureContext.World, classId, componentId.Id, Math.Max(1, state.AddQuantity));
        state.SelectedComponentId = componentId;

        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Chooses the direction from the tree the drag started in. A node dragged out of
    /// "class_component_tree" (any case) is removed from the class; a node from any other tree, or
    /// with no sourceTreeId at all, is added.
    /// </summary>
    public void DragComponent(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;

        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, connectionId, out var classId, out _))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        // A missing nodeId becomes an empty string, which the parser below turns into
        // EntityId.Invalid.
        var nodeId = ClassDesignPayloadReader.ReadString(payload, "nodeId") ?? string.Empty;
        var sourceTreeId = ClassDesignPayloadReader.ReadString(payload, "sourceTreeId") ?? string.Empty;
        var componentId = ParseDesignIdFromNodeId(nodeId);
        if (componentId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var state = runtime.State;
        // Both directions use the same quantity, floored at 1.
        var quantity = Math.Max(1, state.AddQuantity);
        if (string.Equals(sourceTreeId, "class_component_tree", StringComparison.OrdinalIgnoreCase))
        {
            ClassComponentRegistry.RemoveComponent(runtime.FeatureContext.World, classId, componentId.Id, quantity);
        }
        else
        {
            ClassComponentRegistry.AddComponent(runtime.FeatureContext.World, classId, componentId.Id, quantity);
        }

        state.SelectedComponentId = componentId;
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Pulls the design id out of a tree node id. For example, "cd_component_42" gives 42 and
    /// "CD_TURRET_7" gives 7, because the prefix match ignores case. "cd_component_0",
    /// "cd_component_x" and an unknown prefix all give EntityId.Invalid.
    /// </summary>
    private static EntityId ParseDesignIdFromNodeId(string nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
            return EntityId.Invalid;

        // The two prefixes cannot both match, so the order of the checks only decides which one
        // gets tested first.
        var prefix = nodeId.StartsWith("cd_turret_", StringComparison.OrdinalIgnoreCase)
            ? "cd_turret_"
            : nodeId.StartsWith("cd_component_", StringComparison.OrdinalIgnoreCase)
                ? "cd_component_"
                : null;
        if (prefix == null)
            return EntityId.Invalid;

        // Everything after the prefix must parse as a whole number. A value like "12_a" fails
        // long.TryParse.
        var valueText = nodeId[prefix.Length..];
        // Only positive values become ids. Zero and negative numbers are treated the same as
        // unparsable text.
        return long.TryParse(valueText, out var parsed) && parsed > 0
            ? new EntityId(parsed)
            : EntityId.Invalid;
    }

    /// <summary>
    /// Sets up the connection defaults and basic designs before choosing a hull. If no hull id
    /// above 0 resolves, it logs a warning and creates nothing. The new class gets an auto name,
    /// default components and a recalculation, and then becomes the selection.
    /// </summary>
    public void NewClass(ClassDesignCommandRuntime runtime)
    {
        ClassDesignUiController.EnsureConnectionDefaults(runtime.ConnectionId);
        ClassDesignUiController.EnsureBasicSystemDesigns(runtime.FeatureContext, true);

        var hullDescriptionId = ClassDesignFeatureSupport.ResolveSelectedHullId(runtime.FeatureContext, runtime.ConnectionId);
        if (hullDescriptionId <= 0)
        {
            runtime.FeatureContext.Logger.Warn("ClassDesign", "Cannot create class: no hull descriptions are available.");
            runtime.Reload(NavMode.Upsert);
            return;
        }

        // The race defaults supply the naming theme handles and the starting planned deployment
        // for the new class.
        var (autoNameThemeHandle, nameThemeHandle, plannedDeploymentPeriods) = ClassDesignFeatureSupport.ResolveRaceDefaults(runtime.FeatureContext);
        var generatedName = ClassDesignFeatureSupport.ResolveNamingService(runtime.CommandContext).GenerateAutoName(
            runtime.FeatureContext.Registry,
            runtime.FeatureContext.World,
            autoNameThemeHandle);
        var ownerRaceId = ActiveRaceResolver.GetActiveRaceId(runtime.FeatureContext.World, runtime.ConnectionId);
        // "New Class" stands in only when the naming service returns null, and it is replaced just
        // below.
        var classId = ClassComponentRegistry.CreateClass(runtime.FeatureContext.World, hullDescriptionId, generatedName ?? "New Class", nameThemeHandle, plannedDeploymentPeriods, ownerRaceId, runtime.FeatureContext.Registry);

        // The fallback name needs the id that CreateClass returned, which is why the rename
        // happens after creation. For example, an id of 57 gives "Class #57".
        if (generatedName == null)
        {
            var themeEntity = runtime.FeatureContext.World.GetEntity(classId);
            if (themeEntity != null && themeEntity.Has<ShipClass>())
            {
                var shipClass = themeEntity.Get<ShipClass>();
                shipClass.ClassName = $"Class #{classId.Id}";
                themeEntity.Set(shipClass);
            }
        }

        // Default components go in before the recalculation, so the first calculated values
        // already include them.
        ClassDesignFeatureSupport.AddDefaultComponents(runtime.FeatureContext, classId);
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);

        // The new class becomes the selection, any component selection is cleared, and both name
        // modals are closed so the new class doesn't open with an earlier dialog.
        var state = runtime.State;
        state.SelectedClassId = classId;
        state.SelectedComponentId = EntityId.Invalid;
        state.RenameModalOpen = false;
        state.SelectNameModalOpen = false;
        state.SelectNameThemeHandle = nameThemeHandle;
        state.SelectNameValue = string.Empty;
        // A new 32-character hex GUID is made on each creation, so anything keyed on this token
        // sees a changed value.
        state.TreeExpansionToken = Guid.NewGuid().ToString("N");

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Copies the selected class and selects the copy. There is no lock check here, and the
    /// component selection is cleared because it belonged to the source view.
    /// </summary>
    public void CopyClass(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;
        if (state.SelectedClassId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var newId = ClassComponentRegistry.CopyClass(runtime.FeatureContext.World, state.SelectedClassId);
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, newId);
        state.SelectedClassId = newId;
        state.SelectedComponentId = EntityId.Invalid;

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Clears the selection only after DeleteClass returns. If it throws, the message is logged as
    /// a warning and the class stays selected.
    /// </summary>
    public void DeleteClass(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;
        if (state.SelectedClassId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        try
        {
            ClassComponentRegistry.DeleteClass(runtime.FeatureContext.World, state.SelectedClassId);
            state.SelectedClassId = EntityId.Invalid;
            state.SelectedComponentId = EntityId.Invalid;
        }
        catch (Exception ex)
        {
            runtime.FeatureContext.Logger.Warn("ClassDesign", ex.Message);
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Toggles the lock on the selected class. Locking is always allowed. Unlocking works only in
    /// Spacemaster Mode; otherwise a warning modal opens and the class is left as it was.
    /// </summary>
    public void LockClass(ClassDesignCommandRuntime runtime)
    {
        var classId = runtime.State.SelectedClassId;
        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        // If no ShipClass entity is found for the selection, including when nothing is selected,
        // nothing changes.
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var shipClass = classEntity.Get<ShipClass>();
        if (shipClass.Locked)
        {
            // The early return skips the Set below, so the stored class stays locked.
            if (!ClassDesignFeatureSupport.IsSpaceMasterModeActive(runtime.CommandContext))
            {
                runtime.State.WarnModalOpen = true;
                runtime.State.WarnModalMessage = "Classes can only be unlocked in Spacemaster Mode.";
                runtime.Reload(NavMode.Upsert);
                return;
            }

            shipClass.Locked = false;
        }
        else
        {
            shipClass.Locked = true;
        }

        // Set stores the changed lock state on the entity. No recalculation follows, because only
        // the flag changed.
        classEntity.Set(shipClass);
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Flips Obsolete with no lock check and no recalculation, the same way the "obsolete" case of
    /// ToggleFlag does.
    /// </summary>
    public void ToggleObsoleteClass(ClassDesignCommandRuntime runtime)
    {
        var classId = runtime.State.SelectedClassId;
        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var shipClass = classEntity.Get<ShipClass>();
        shipClass.Obsolete = !shipClass.Obsolete;
        classEntity.Set(shipClass);

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Stores the parsed hull id in the connection state before any class check. The choice is kept
    /// even when no class is selected or the locked-class guard refuses the edit.
    /// </summary>
    public void SelectHull(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (!ClassDesignPayloadReader.TryParseLong(payload, out var hullDescriptionId))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        runtime.State.SelectedHullId = hullDescriptionId;
        if (ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out var classId, out var shipClass))
        {
            // A locked class keeps its hull unless Spacemaster Mode is active, in which case the
            // change goes through.
            if (shipClass.Locked && !ClassDesignFeatureSupport.IsSpaceMasterModeActive(runtime.CommandContext))
            {
                runtime.FeatureContext.Logger.Warn("ClassDesign", "Class cannot be modified while locked");
                runtime.Reload(NavMode.Upsert);
                return;
            }

            var classEntity = runtime.FeatureContext.World.GetEntity(classId);
            if (classEntity != null)
            {
                shipClass.HullDescriptionId = hullDescriptionId;
                classEntity.Set(shipClass);
                ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
            }
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Sets the class's MainFunction from an integer payload clamped to 0..27. For example, 35
    /// becomes 27 and -3 becomes 0. An unparsable payload changes nothing. There is no lock check
    /// and no recalculation.
    /// </summary>
    public void SetClassification(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        if (ClassDesignPayloadReader.TryParseInt(payload, out var classificationIndex))
        {
            var classEntity = runtime.FeatureContext.World.GetEntity(classId);
            if (classEntity != null)
            {
                shipClass.MainFunction = Math.Clamp(classificationIndex, 0, 27);
                classEntity.Set(shipClass);
            }
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Needs an editable class. A parsed thickness is floored at zero, so -2.5 is stored as 0.0. An
    /// unparsable payload changes nothing.
    /// </summary>
    public void SetArmour(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        if (ClassDesignPayloadReader.TryParseDouble(payload, out var thickness))
        {
            var classEntity = runtime.FeatureContext.World.GetEntity(classId);
            if (classEntity != null)
            {
                shipClass.ArmourThickness = Math.Max(0.0, thickness);
                classEntity.Set(shipClass);
                ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
            }
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Uses TryGetSelectedClass plus its own lock test, so a locked class can still be edited in
    /// Spacemaster Mode.
    /// </summary>
    public void SetDeployment(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        if (shipClass.Locked && !ClassDesignFeatureSupport.IsSpaceMasterModeActive(runtime.CommandContext))
        {
            runtime.FeatureContext.Logger.Warn("ClassDesign", "Class cannot be modified while locked");
            runtime.Reload(NavMode.Upsert);
            return;
        }

        if (ClassDesignPayloadReader.TryParseDouble(payload, out var plannedDeploymentPeriods))
        {
            var classEntity = runtime.FeatureContext.World.GetEntity(classId);
            if (classEntity != null)
            {
                // A negative number of periods is stored as 0.0.
                shipClass.PlannedDeployment = Math.Max(0.0, plannedDeploymentPeriods);
                classEntity.Set(shipClass);
                ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
            }
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Toggles one boolean on the class, chosen by the payload's "flagId". A missing or unknown id
    /// reloads without a change. Most flags ignore the lock, but "no_armour" and "station_class"
    /// refuse on any locked class, with no Spacemaster exception.
    /// </summary>
    public void ToggleFlag(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var flagId = ClassDesignPayloadReader.ReadString(payload, "flagId");
        if (string.IsNullOrWhiteSpace(flagId))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        switch (flagId)
        {
            case "collier":
                shipClass.Collier = !shipClass.Collier;
                break;
            case "supply_ship":
                shipClass.SupplyShip = !shipClass.SupplyShip;
                break;
            case "tanker":
                shipClass.Tanker = !shipClass.Tanker;
                break;
            case "senior_co":
                shipClass.SeniorCO = !shipClass.SeniorCO;
                break;
            case "conscript":
                shipClass.Conscript = !shipClass.Conscript;
                break;
            case "no_armour":
                if (shipClass.Locked)
                {
                    runtime.FeatureContext.Logger.Warn("ClassDesign", "Class cannot be modified while locked");
                    runtime.Reload(NavMode.Upsert);
                    return;
                }
                shipClass.NoArmour = !shipClass.NoArmour;
                // Turning NoArmour on forces the thickness to 1.0. Turning it off keeps the
                // thickness at least 1.0, so 0.4 becomes 1.0 and 3.0 stays 3.0.
                shipClass.ArmourThickness = shipClass.NoArmour ? 1.0 : Math.Max(shipClass.ArmourThickness, 1.0);
                break;  
            case "station_class":
                if (shipClass.Locked)
                {
                    runtime.FeatureContext.Logger.Warn("ClassDesign", "Class cannot be modified while locked");
                    runtime.Reload(NavMode.Upsert);
                    return;
                }
                // Turning StationClass on also forces NoArmour on with a thickness of 1.0. Turning
                // it off leaves NoArmour as it is.
                shipClass.StationClass = !shipClass.StationClass;
                if (shipClass.StationClass)
                {
                    shipClass.NoArmour = true;
                    shipClass.ArmourThickness = 1.0;    
                }
                break;
            case "hull_numbers":
                shipClass.HullNumbers = !shipClass.HullNumbers;
                break;
            case "obsolete":
                shipClass.Obsolete = !shipClass.Obsolete;
                break;
            case "no_officers":
                shipClass.NoOfficers = !shipClass.NoOfficers;
                break;
            default:
                runtime.Reload(NavMode.Upsert);
                return;
        }

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            // Strips components only when one of the two armour-related flags was toggled and
            // NoArmour ends up set. Switching a station off while NoArmour stays true therefore
            // strips them again. A stat of 1 passes the 0.5 tests and 0 does not, and any positive
            // engine power matches.
            if ((flagId == "no_armour" || flagId == "station_class") && shipClass.NoArmour)
            {
                ClassDesignFeatureSupport.RemoveComponentsMatching(runtime.FeatureContext.World, classId,
                    stats => ClassDesignFeatureSupport.GetStat(stats, "is_armour") > 0.5
                          || ClassDesignFeatureSupport.GetStat(stats, "engine_power") > 0.0
                          || ClassDesignFeatureSupport.GetStat(stats, "is_military") > 0.5);
            }
            // The changed flags are stored after the stripping and before the recalculation, so
            // the new values include both changes.
            classEntity.Set(shipClass);
            ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        }

        runtime.Reload(NavMode.Upsert);
    }

    public void UpdateArmour(ClassDesignCommandRuntime runtime)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        // Uses the class owner's race when its id is above 0, and otherwise falls back to the race
        // active on this connection.
        var owner = shipClass.OwnerRaceId.Id > 0
            ? shipClass.OwnerRaceId
            : ActiveRaceResolver.GetActiveRaceId(runtime.FeatureContext.World, connectionId);
        var armourTechInfo = ClassDesignArmourTechResolver.Resolve(runtime.FeatureContext, owner);
        // The pattern matches only a non-null result. When nothing resolves, ArmourTechId keeps
        // its old value.
        if (armourTechInfo is { } resolvedArmour)
        {
            shipClass.ArmourTechId = resolvedArmour.TechId;
            runtime.FeatureContext.World.GetEntity(classId)?.Set(shipClass);
        }

        // Armour components are removed even when no armour tech resolved, and the recalculation
        // then runs on the class without them.
        ClassDesignFeatureSupport.RemoveComponentsMatching(runtime.FeatureContext.World, classId,
            stats => ClassDesignFeatureSupport.GetStat(stats, "is_armour") > 0.5);
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Sets CrewDesignEfficiency to the fixed value 1.0 on an editable class, whatever it was
    /// before, and then recalculates.
    /// </summary>
    public void UpdateCrewDesignEfficiency(ClassDesignCommandRuntime runtime)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            shipClass.CrewDesignEfficiency = 1.0;
            classEntity.Set(shipClass);
            ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Acts on the selected component design, whatever class is selected. Obsolete becomes
    /// Researched, and any other state becomes Obsolete.
    /// </summary>
    public void ToggleObsoleteComponent(ClassDesignCommandRuntime runtime)
    {
        var componentId = runtime.State.SelectedComponentId;
        var design = runtime.FeatureContext.World.GetEntity(componentId);
        if (design == null || !design.Has<ComponentDesignStatus>())
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var status = design.Get<ComponentDesignStatus>();
        status.State = status.State == DesignState.Obsolete
            ? DesignState.Researched
            : DesignState.Obsolete;
        design.Set(status);

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Opens the rename modal with the design's current name as the starting text. It needs a
    /// selected entity that has a ComponentDesign.
    /// </summary>
    public void RenameComponent(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;

        if (state.SelectedComponentId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var design = runtime.FeatureContext.World.GetEntity(state.SelectedComponentId);
        if (design == null || !design.Has<ComponentDesign>())
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        state.RenameCompModalOpen = true;
        state.RenameCompText = design.Get<ComponentDesign>().ComponentName.ToString();

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// A null input value keeps the previous text, while an empty string is stored and later counts
    /// as blank when confirming.
    /// </summary>
    public void SetRenameCompText(ClassDesignCommandRuntime runtime, object? payload)
    {
        var text = ClassDesignPayloadReader.ReadInputValue(payload);
        if (text != null)
        {
            runtime.State.RenameCompText = text;
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Closes the modal first, so every path ends with it closed. Blank text or no selection
    /// discards the rename. The stored name is trimmed, so "  Laser Mk2 " becomes "Laser Mk2". The
    /// buffer is emptied on every path.
    /// </summary>
    public void ConfirmRenameComponent(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;

        state.RenameCompModalOpen = false;

        if (state.SelectedComponentId == EntityId.Invalid || string.IsNullOrWhiteSpace(state.RenameCompText))
        {
            state.RenameCompText = string.Empty;
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var design = runtime.FeatureContext.World.GetEntity(state.SelectedComponentId);
        if (design != null && design.Has<ComponentDesign>())
        {
            design.Get<ComponentDesign>().ComponentName = state.RenameCompText.Trim();
        }

        state.RenameCompText = string.Empty;

        runtime.Reload(NavMode.Upsert);
    }

    public void CancelRenameComponent(ClassDesignCommandRuntime runtime)
    {
        runtime.State.RenameCompModalOpen = false;
        runtime.State.RenameCompText = string.Empty;
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Starts a two-step flow at step 1 with the literal "Hull Name" as the prompt text, which
    /// ConfirmNewHull treats the same as no input.
    /// </summary>
    public void ShowNewHullDialog(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;
        state.NewHullModalOpen = true;
        state.NewHullModalStep = 1;
        state.NewHullName = string.Empty;
        state.NewHullInput = "Hull Name";
        runtime.Reload(NavMode.Upsert);
    }

    public void CancelNewHull(ClassDesignCommandRuntime runtime)
    {
        // Uses the shared helper, so cancelling resets the same new-hull fields that
        // ConfirmNewHull resets.
        ClassDesignFeatureSupport.ClearNewHullState(runtime.ConnectionId);
        runtime.Reload(NavMode.Upsert);
    }

    public void SetNewHullText(ClassDesignCommandRuntime runtime, object? payload)
    {
        // Stores the raw input, even null. Checks happen only when confirming.
        runtime.State.NewHullInput = ClassDesignPayloadReader.ReadInputValue(payload);
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Step 1 takes the hull name and step 2 takes a short code. Both steps go through this one
    /// handler, told apart by state.NewHullModalStep.
    /// </summary>
    public void ConfirmNewHull(ClassDesignCommandRuntime runtime, object? payload)
    {
        var state = runtime.State;

        var text = ClassDesignPayloadReader.ReadTrimmedInputValue(payload, state.NewHullInput);

        if (state.NewHullModalStep <= 1)
        {
            // A blank entry or the untouched "Hull Name" prompt (any case) cancels the whole flow
            // instead of creating a hull by that name.
            if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "Hull Name", StringComparison.OrdinalIgnoreCase))
            {
                ClassDesignFeatureSupport.ClearNewHullState(runtime.ConnectionId);
                runtime.Reload(NavMode.Upsert);
                return;
            }

            state.NewHullName = text;
            state.NewHullModalStep = 2;
            // Step 2 starts with the first three characters of the name, so "Valiant" gives "Val",
            // while "Ox" stays "Ox".
            state.NewHullInput = text.Length <= 3 ? text : text[..3];
            runtime.Reload(NavMode.Upsert);
            return;
        }

        // At step 2, blank text cancels. Otherwise the hull is created from the step-1 name and
        // this text, and the flow's state is then cleared.
        if (string.IsNullOrWhiteSpace(text))
        {
            ClassDesignFeatureSupport.ClearNewHullState(runtime.ConnectionId);
            runtime.Reload(NavMode.Upsert);
            return;
        }

        ClassDesignFeatureSupport.CreateNewHull(runtime.FeatureContext, runtime.ConnectionId, state.NewHullName, text);
        ClassDesignFeatureSupport.ClearNewHullState(runtime.ConnectionId);
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Needs both an "id" string and an integer "value" in the payload. Each known id maps to one
    /// ShipClass field, with negative values stored as 0, so -4 becomes 0. Unknown ids change
    /// nothing. There is no lock check and no recalculation.
    /// </summary>
    public void SetPriority(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var priorityId = ClassDesignPayloadReader.ReadString(payload, "id");
        if (string.IsNullOrWhiteSpace(priorityId) || !ClassDesignPayloadReader.TryParseInt(payload, "value", out var priorityValue))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        switch (priorityId)
        {
            case "priority_commander_input":
                shipClass.CommanderPriority = Math.Max(0, priorityValue);
                break;
            case "priority_pd_protection_input":
                shipClass.PDProtectionPriority = Math.Max(0, priorityValue);
                break;
            case "priority_maint_input":
                shipClass.MaintPriority = Math.Max(0, priorityValue);
                break;
            case "priority_refuel_input":
                shipClass.RefuelPriority = Math.Max(0, priorityValue);
                break;
            case "priority_resupply_input":
                shipClass.ResupplyPriority = Math.Max(0, priorityValue);
                break;
            case "priority_min_fuel_input":
                shipClass.MinimumFuel = Math.Max(0, priorityValue);
                break;
            case "priority_min_supplies_input":
                shipClass.MinimumSupplies = Math.Max(0, priorityValue);
                break;
            default:
                runtime.Reload(NavMode.Upsert);
                return;
        }

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            classEntity.Set(shipClass);
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Stores the trimmed input as the class prefix, and empty input clears it. SmInstantBuild
    /// places this text before every built ship's name.
    /// </summary>
    public void SetPrefix(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var prefix = ClassDesignPayloadReader.ReadTrimmedInputValue(payload, string.Empty);
        shipClass.Prefix = prefix;

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            classEntity.Set(shipClass);
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Stores the trimmed input as the class suffix. SmInstantBuild places it after every built
    /// ship's name.
    /// </summary>
    public void SetSuffix(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var suffix = ClassDesignPayloadReader.ReadTrimmedInputValue(payload, string.Empty);
        shipClass.Suffix = suffix;

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            classEntity.Set(shipClass);
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Chooses how SmInstantBuild draws theme names: a shuffled pick when set, or an in-order walk
    /// through the theme list when not.
    /// </summary>
    public void ToggleRandomName(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        shipClass.RandomShipNameFromTheme = !shipClass.RandomShipNameFromTheme;

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            classEntity.Set(shipClass);
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Flips UseAlienTech with no lock check and no recalculation. The payload is not read.
    /// </summary>
    public void ToggleAlienTech(ClassDesignCommandRuntime runtime, object? payload)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        shipClass.UseAlienTech = !shipClass.UseAlienTech;

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            classEntity.Set(shipClass);
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Opens the deployment modal showing the current planned deployment in the unit that
    /// BestUnitForDeployment picks. Formatting with "0.##" keeps at most two decimals, so 1.234
    /// shows as "1.23" and 2.0 as "2".
    /// </summary>
    public void ShowDeploymentModal(ClassDesignCommandRuntime runtime)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, connectionId, out _, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var state = runtime.State;
        var (bestUnit, bestValue) = ClassDesignUiSupport.BestUnitForDeployment(shipClass.PlannedDeployment);
        state.DeploymentModalOpen = true;
        state.DeploymentModalUnit = bestUnit;
        state.DeploymentModalValue = bestValue.ToString("0.##");
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Changes the unit while keeping the amount: the current text is converted to months and then
    /// into the new unit. If the text doesn't parse, the text stays as it is and only the unit
    /// changes.
    /// </summary>
    public void SetDeploymentUnit(ClassDesignCommandRuntime runtime, object? payload)
    {
        var state = runtime.State;
        var value = ClassDesignPayloadReader.ReadString(payload, "value");
        if (string.IsNullOrWhiteSpace(value))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        if (double.TryParse(state.DeploymentModalValue, out var current))
        {
            var months = ClassDesignUiSupport.ConvertToMonths(state.DeploymentModalUnit, current);
            var newValue = ClassDesignUiSupport.ConvertFromMonths(value, months);
            state.DeploymentModalValue = newValue.ToString("0.##");
        }

        state.DeploymentModalUnit = value;
        runtime.Reload(NavMode.Upsert);
    }

    public void SetDeploymentValue(ClassDesignCommandRuntime runtime, object? payload)
    {
        // Stores raw text. It is parsed only by SetDeploymentUnit and ApplyDeployment.
        runtime.State.DeploymentModalValue = ClassDesignPayloadReader.ReadInputValue(payload);
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Needs an editable class. Text that doesn't parse, zero or a negative value leaves the modal
    /// open with its text intact. A valid value is converted to months, stored, recalculated, and
    /// the modal closes.
    /// </summary>
    public void ApplyDeployment(ClassDesignCommandRuntime runtime)
    {
        var connectionId = runtime.ConnectionId;
        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, connectionId, out var classId, out var shipClass))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var state = runtime.State;
        if (!double.TryParse(state.DeploymentModalValue, out var value))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        if (value <= 0)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var months = ClassDesignUiSupport.ConvertToMonths(state.DeploymentModalUnit, value);
        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity != null)
        {
            // Guards against a negative result from the unit conversion.
            shipClass.PlannedDeployment = Math.Max(0.0, months);
            classEntity.Set(shipClass);
            ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        }

        state.DeploymentModalOpen = false;
        state.DeploymentModalValue = string.Empty;
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Closes the modal and empties its text without touching the class.
    /// </summary>
    public void CancelDeployment(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;
        state.DeploymentModalOpen = false;
        state.DeploymentModalValue = string.Empty;
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Floors the parsed count at 1, so 0 and -5 both become 1. Unparsable input keeps the previous
    /// count.
    /// </summary>
    public void SmSetShipCount(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseInt(payload, out var count))
            runtime.State.SmShipCount = Math.Max(1, count);
        runtime.Reload(NavMode.Upsert);
    }

    public void SmToggleParasites(ClassDesignCommandRuntime runtime)
    {
        runtime.State.SmIncludeParasites = !runtime.State.SmIncludeParasites;
        runtime.Reload(NavMode.Upsert);
    }

    public void SmToggleTemplates(ClassDesignCommandRuntime runtime)
    {
        runtime.State.SmIncludeTemplates = !runtime.State.SmIncludeTemplates;
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// When on, SmInstantBuild reads ship names from the comma-separated SmShipNamesText.
    /// </summary>
    public void SmToggleEnterNames(ClassDesignCommandRuntime runtime)
    {
        runtime.State.SmEnterShipNames = !runtime.State.SmEnterShipNames;
        runtime.Reload(NavMode.Upsert);
    }

    public void SmSetShipName(ClassDesignCommandRuntime runtime, object? payload)
    {
        // A null input value leaves the stored names text unchanged.
        var text = ClassDesignPayloadReader.ReadInputValue(payload);
        if (text != null)
        {
            runtime.State.SmShipNamesText = text;
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Mothership and squadron assignment exclude each other. Turning the mothership on clears the
    /// squadron option. Turning it off clears both mothership ids in state and
    /// MothershipClassEntityId on the class, but only when the selected class is editable.
    /// </summary>
    public void SmToggleMothership(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;
        state.SmAssignMothership = !state.SmAssignMothership;
        if (state.SmAssignMothership)
        {
            state.SmAssignSquadron = false;
        }
        else
        {
            if (ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out var classId, out var shipClass))
            {
                state.SmMothershipClassId = 0;
                state.SmMothershipId = 0;
                shipClass.MothershipClassEntityId = 0;
                runtime.FeatureContext.World.GetEntity(classId)?.Set(shipClass);
            }
        }

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Turning the squadron on clears only the mothership flag. The stored mothership ids and the
    /// class's MothershipClassEntityId stay as they are.
    /// </summary>
    public void SmToggleSquadron(ClassDesignCommandRuntime runtime)
    {
        var state = runtime.State;
        state.SmAssignSquadron = !state.SmAssignSquadron;
        if (state.SmAssignSquadron)
            state.SmAssignMothership = false;
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Choosing a mothership class resets SmMothershipId to 0, so a mothership picked under the
    /// previous class choice isn't kept. The class field is written only when the selected class is
    /// editable.
    /// </summary>
    public void SmSelectMothershipClass(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseLong(payload, out var mcId))
        {
            runtime.State.SmMothershipClassId = mcId;
            runtime.State.SmMothershipId = 0;
            if (ClassDesignFeatureSupport.TryGetEditableSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out var classId, out var shipClass))
            {
                shipClass.MothershipClassEntityId = mcId;
                runtime.FeatureContext.World.GetEntity(classId)?.Set(shipClass);
            }
        }
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// These selectors only store the parsed id, and unparsable input keeps the old one.
    /// </summary>
    public void SmSelectMothership(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseLong(payload, out var id))
            runtime.State.SmMothershipId = id;
        runtime.Reload(NavMode.Upsert);
    }

    public void SmSelectSquadron(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseLong(payload, out var id))
            runtime.State.SmSquadronId = id;
        runtime.Reload(NavMode.Upsert);
    }

    public void SmSelectFleet(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseLong(payload, out var id))
            runtime.State.SmFleetId = id;
        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Builds SmShipCount ships of the selected class at once. Spacemaster Mode is read once and
    /// decides whether affordability is checked. A missing class or owner race ends the command
    /// before any ship is made.
    /// </summary>
    public void SmInstantBuild(ClassDesignCommandRuntime runtime)
    {
        var isSmMode = ClassDesignFeatureSupport.IsSpaceMasterModeActive(runtime.CommandContext);
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out var classId, out var cls))
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        var state = runtime.State;
        var shipCount = Math.Max(1, state.SmShipCount);

        var classStatsEntity = runtime.FeatureContext.World.GetEntity(classId);
        var totalCost = 0.0;
        // Without ShipClassStats the cost stays 0, so the build is free and DeductBuildPoints
        // returns early.
        if (classStatsEntity != null && classStatsEntity.Has<ClassDesign.Components.ShipClassStats>())
        {
            var stats = classStatsEntity.Get<ClassDesign.Components.ShipClassStats>();
            totalCost = stats.TotalBuildCost;
        }

        // The ships are the class owner's, built at its first colony from its build points. The
        // colony may stay Invalid and is still passed to the factory.
        EntityId raceEntityId = cls.OwnerRaceId == EntityId.Invalid ? EntityId.Invalid : new EntityId(cls.OwnerRaceId.Id);
        EntityId colonyEntityId = EntityId.Invalid;
        runtime.FeatureContext.World.ForEach<Torlavan4X.Core.Components.ColonyComponent>((EntityId eid, ref Torlavan4X.Core.Components.ColonyComponent colony) =>
        {
            if (colonyEntityId == EntityId.Invalid && colony.OwnerRaceId.Id == raceEntityId.Id) colonyEntityId = eid;
        });

        // The colony search above has already run, but nothing is built without an owner race.
        if (raceEntityId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Upsert);
            return;
        }

        if (!isSmMode)
        {
            var bp = GetCurrentBuildPoints(runtime.FeatureContext.World, raceEntityId);
            // The whole batch must be affordable. With a per-ship cost of 150.5 and 3 ships, at
            // least 451.5 build points are needed, or no ships are built at all.
            if (bp < totalCost * shipCount)
            {
                runtime.Reload(NavMode.Upsert);
                return;
            }
        }

        // A fleet id of 0 or less means no fleet was chosen: the first ship gets a new fleet and
        // the others join it.
        var fleetEntityId = state.SmFleetId > 0 ? new EntityId(state.SmFleetId) : EntityId.Invalid;

        string[]? shipNames = null;
        if (state.SmEnterShipNames && !string.IsNullOrWhiteSpace(state.SmShipNamesText))
        {
            // Blank entries are dropped after trimming, so "Ajax, , Hector" gives ["Ajax",
            // "Hector"], and names shift down to fill the gaps.
            shipNames = state.SmShipNamesText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        string[] themeNames = [];
        var themeIndex = 0;
        // A negative theme handle means no theme list, so names come from the entered list or the
        // class-name fallback.
        if (cls.NameThemeHandle >= 0)
        {
            themeNames = NamingThemeRegistry.GetThemeNames(runtime.FeatureContext.Registry, cls.NameThemeHandle);
        }

        var prefix = cls.Prefix.ToString() ?? string.Empty;
        var suffix = cls.Suffix.ToString() ?? string.Empty;
        var randomName = cls.RandomShipNameFromTheme;
        var world = runtime.FeatureContext.World;
        var currentGameTime = GetCurrentGameTime(world);
        var createdNames = new List<string>(shipCount);
        EntityId lastFleetId = EntityId.Invalid;

        // Each ship's name comes from the first source that yields one: the entered name at the
        // same position, then a theme name, then the class name with a padded count.
        for (var i = 0; i < shipCount; i++)
        {
            string name;
            // With 2 entered names and 4 ships, ships 3 and 4 fall through to the theme or the
            // fallback.
            if (shipNames != null && i < shipNames.Length && !string.IsNullOrWhiteSpace(shipNames[i]))
            {
                name = shipNames[i];
            }
            else if (themeNames.Length > 0)
            {
                if (randomName)
                {
                    name = PickRandomThemeName(world, raceEntityId, themeNames, prefix, suffix);
                }
                else
                {
                    // themeIndex is passed by ref, so each ship's walk continues where the
                    // previous one stopped and cannot offer a theme entry already used in this
                    // batch.
                    name = GenerateUniqueShipName(world, raceEntityId, themeNames, ref themeIndex, prefix, suffix);
                }

                if (string.IsNullOrWhiteSpace(name))
                {
                    // Numbering continues from the class's TotalBuilt, padded to at least three
                    // digits. For example, "Alpha" with TotalBuilt 4 gives "Alpha 005" for the
                    // first ship and "Alpha 006" for the second.
                    name = $"{cls.ClassName} {cls.TotalBuilt + i + 1:D3}";
                }
            }
            else
            {
                name = $"{cls.ClassName} {cls.TotalBuilt + i + 1:D3}";
            }

            // The affixes are joined with no separator and apply to entered and fallback names
            // too. For example, prefix "HMS " and name "Ajax" give "HMS Ajax".
            if (!string.IsNullOrWhiteSpace(prefix) || !string.IsNullOrWhiteSpace(suffix))
            {
                name = prefix + name + suffix;
            }

            createdNames.Add(name);

            var shipEntityId = ShipFactory.CreateShip(
                world, runtime.FeatureContext.Registry,
                raceEntityId, classId, colonyEntityId,
                name, currentGameTime, fleetEntityId: fleetEntityId);

            // Only the first ship's fleet is read. The later ships join it, and it drives the
            // toast's "Open Fleet" link.
            if (i == 0)
            {
                var shipEntity = world.GetEntity(shipEntityId);
                if (shipEntity != null && shipEntity.Has<ShipFleetRef>())
                {
                    // The fleet id from the first ship's ShipFleetRef becomes fleetEntityId for
                    // the loop's later ships and is passed on to the toast.
                    lastFleetId = new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId);
                    fleetEntityId = lastFleetId;
                }
            }
        }

        // The cost is truncated to an int, so 150.5 × 3 = 451.5 deducts 451. It is also charged in
        // Spacemaster Mode, where the balance may go negative.
        DeductBuildPoints(runtime, raceEntityId, (int)(totalCost * shipCount));

        // lastFleetId stays Invalid when the first ship has no ShipFleetRef, and the toast then
        // reports new fleets instead of offering a link.
        SendInstantBuildToast(runtime, createdNames, lastFleetId, world, cls);

        runtime.Reload(NavMode.Upsert);
    }

    /// <summary>
    /// Returns the TotalTime of the last GameTimeComponent visited, or 0.0 when there is none. New
    /// ships receive it as their creation time.
    /// </summary>
    private static double GetCurrentGameTime(IWorld world)
    {
        var gameTime = 0.0;
        world.ForEach<Torlavan.Api.GameTimeComponent>((EntityId _, ref Torlavan.Api.GameTimeComponent g) => gameTime = g.TotalTime);
        return gameTime;
    }

    /// <summary>
    /// Returns the next usable theme name, without affixes, starting at themeIndex. It skips blank
    /// entries and names this race already uses, either bare or with prefix and suffix. For
    /// example, with themes ["Ajax", "Hector"], prefix "HMS " and an existing "HMS Ajax", it
    /// returns "Hector" and leaves themeIndex at 2. When the list runs out it returns an empty
    /// string.
    /// </summary>
    private static string GenerateUniqueShipName(IWorld world, EntityId raceEntityId, string[] themeNames, ref int themeIndex, string prefix, string suffix)
    {
        while (themeIndex < themeNames.Length)
        {
            var candidate = themeNames[themeIndex]?.Trim();
            // The index advances before the checks, so a skipped entry is never looked at again in
            // this batch.
            themeIndex++;

            if (string.IsNullOrWhiteSpace(candidate))
                continue;
            if (IsShipNameInUse(world, raceEntityId, candidate))
                continue;
            if (IsShipNameInUse(world, raceEntityId, prefix + candidate + suffix))
                continue;

            return candidate;
        }

        return string.Empty;
    }

    /// <summary>
    /// Shuffles the list positions with a Fisher–Yates pass and then returns the first candidate
    /// that passes the same blank and in-use checks as GenerateUniqueShipName. Each entry is tried
    /// at most once, and an empty string means none is free.
    /// </summary>
    private static string PickRandomThemeName(IWorld world, EntityId raceEntityId, string[] themeNames, string prefix, string suffix)
    {
        var indices = new int[themeNames.Length];
        for (int j = 0; j < indices.Length; j++)
            indices[j] = j;

        for (int i = indices.Length - 1; i > 0; i--)
        {
            // k falls in 0..i, so each position swaps with itself or an earlier one. For example,
            // i = 4 gives k in 0..4.
            var k = SimpleRandom(i + 1);
            (indices[i], indices[k]) = (indices[k], indices[i]);
        }

        foreach (var idx in indices)
        {
            var candidate = themeNames[idx]?.Trim();
            if (string.IsNullOrWhiteSpace(candidate))
                continue;
            if (IsShipNameInUse(world, raceEntityId, candidate))
                continue;
            if (IsShipNameInUse(world, raceEntityId, prefix + candidate + suffix))
                continue;

            return candidate;
        }

        return string.Empty;
    }

    /// <summary>
    /// Masks the current tick count to its low 31 bits, which keeps it non-negative, and then takes
    /// the remainder. For example, masked ticks of 1234567 with a bound of 5 give 2. A bound of 1
    /// or less always gives 0.
    /// </summary>
    private static int SimpleRandom(int exclusiveUpperBound)
    {
        if (exclusiveUpperBound <= 1) return 0;
        return (int)(DateTime.UtcNow.Ticks & 0x7FFFFFFF) % exclusiveUpperBound;
    }

    /// <summary>
    /// A name counts as taken when any ship of the same race has it, ignoring case, so "ajax"
    /// matches "Ajax". Ships of other races are ignored. Once a match is found the flag stays set,
    /// though ForEach still visits the remaining ships.
    /// </summary>
    private static bool IsShipNameInUse(IWorld world, EntityId raceEntityId, string candidate)
    {
        var inUse = false;
        world.ForEach<ShipInstance>((EntityId _, ref ShipInstance ship) =>
        {
            if (inUse || ship.RaceEntityId != raceEntityId.Id)
                return;
            if (string.Equals(ship.ShipName.ToString(), candidate, StringComparison.OrdinalIgnoreCase))
                inUse = true;
        });
        return inUse;
    }

    /// <summary>
    /// SmInstantBuild compares this balance with the batch cost before anything is built.
    /// </summary>
    private static double GetCurrentBuildPoints(IWorld world, EntityId raceEntityId)
    {
        var bp = 0.0;
        // The race's own resources; 0 when it has none.
        world.ForEach<Torlavan4X.Core.Components.RaceStartingResourcesComponent>((EntityId eid, ref Torlavan4X.Core.Components.RaceStartingResourcesComponent res) =>
        {
            if (eid.Id == raceEntityId.Id) bp = res.ShipBuildPoints;
        });
        return bp;
    }

    /// <summary>
    /// A cost of zero or less changes nothing. With a balance of 400 and a cost of 451, the balance
    /// becomes -51 in Spacemaster Mode and 0 otherwise.
    /// </summary>
    private static void DeductBuildPoints(ClassDesignCommandRuntime runtime, EntityId raceEntityId, int totalCost)
    {
        if (totalCost <= 0) return;

        var isSmMode = ClassDesignFeatureSupport.IsSpaceMasterModeActive(runtime.CommandContext);
        runtime.FeatureContext.World.ForEach<Torlavan4X.Core.Components.RaceStartingResourcesComponent>((EntityId eid, ref Torlavan4X.Core.Components.RaceStartingResourcesComponent res) =>
        {
            // Only the building race pays. Outside Spacemaster Mode the balance is clamped at zero.
            if (eid.Id != raceEntityId.Id) return;
            res.ShipBuildPoints -= totalCost;
            if (!isSmMode && res.ShipBuildPoints < 0)
                res.ShipBuildPoints = 0;

            // The changed resources are also stored on the race entity with Set.
            var entity = runtime.FeatureContext.World.GetEntity(eid);
            entity?.Set(res);
        });
    }

    /// <summary>
    /// The toast lists the created ship names, followed by a fleet line when one applies. The "Open
    /// Fleet" action is added only when the fleet entity exists and has a FleetComponent. The title
    /// pluralizes by count: "1 ship created" or "3 ships created".
    /// </summary>
    private static void SendInstantBuildToast(ClassDesignCommandRuntime runtime, List<string> shipNames, EntityId fleetEntityId, IWorld world, ClassDesign.Components.ShipClass cls)
    {
        var toastLines = new List<string>(shipNames.Count + 1);
        toastLines.AddRange(shipNames);

        string? actionCommand = null;
        object? actionPayload = null;
        string? actionText = null;

        if (fleetEntityId != EntityId.Invalid)
        {
            var fleetEntity = world.GetEntity(fleetEntityId);
            if (fleetEntity != null && fleetEntity.Has<Torlavan4X.Core.Components.FleetComponent>())
            {
                var fleetName = fleetEntity.Get<Torlavan4X.Core.Components.FleetComponent>().Name.ToString();
                // A fleet with a blank name still gets the action link, just without the "Assigned
                // to fleet" line.
                if (!string.IsNullOrWhiteSpace(fleetName))
                    toastLines.Add($"Assigned to fleet: {fleetName}");
                actionCommand = "core.open_fleet";
                actionPayload = new { entityId = fleetEntityId.Id, page = 0 };
                actionText = "Open Fleet";
            }
        }
        else
        {
            // Reached when the first ship reported no fleet id.
            toastLines.Add($"Each ship assigned to a new fleet");
        }

        // The toast goes only to the connection that issued the command. Its id is unique through
        // a new GUID, and its timestamp is in Unix milliseconds.
        runtime.FeatureContext.Network.SendToConnection(runtime.CommandContext.ConnectionId, "Toast.Show", new Torlavan.Api.Network.ToastDto
        {
            Id = $"sm_build_{Guid.NewGuid():N}",
            Title = $"Instant Build — {shipNames.Count} ship{(shipNames.Count > 1 ? "s" : "")} created",
            Message = string.Join("\n", toastLines),
            Severity = "success",
            ActionCommand = actionCommand,
            ActionPayload = actionPayload,
            ActionText = actionText,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }
}
