/*
 * Fills the civilian tab of the colony management layout for the colony that the shared UI state
 * marks as selected. The entry point reads that state, resolves the colony entity and hands the
 * layout to helpers. Each helper looks up its widget by id and does nothing if the widget is
 * missing or of another type. The helpers set the colonist destination radio, two checkboxes that
 * mirror marker components, an installations grid with amount, demand and supply per type, and the
 * default texts of the scrap and add modals. Only the layout objects are changed; nothing is
 * written to the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.CivilianShipping.UI;

internal static class CivilianTabUiController
{
    /// <summary>
    /// This overload only takes the world out of the feature context.
    /// </summary>
    internal static void PopulateCivilianTab(WidgetDefinition layout, IFeatureContext featureContext, string connectionId)
    {
        PopulateCivilianTab(layout, featureContext.World, connectionId);
    }

    internal static void PopulateCivilianTab(WidgetDefinition layout, IWorld world, string connectionId)
    {
        // Without UI state or a selected colony there is nothing to show, so the layout is left as
        // it came.
        if (!Features.Shared.UI.ColonyManagementUiStateAccessor.TryGetState(world, out var uiState))
            return;

        if (uiState.SelectedColonyId == EntityId.Invalid)
            return;

        // The colony id is rebuilt from the Id of the selected id with 0 as the second argument,
        // the same way the modal helper rebuilds it later.
        var colonyId = new EntityId(uiState.SelectedColonyId.Id, 0);
        var colony = world.GetEntity(colonyId);
        if (colony == null)
            return;

        PopulateColonistDestinationRadio(layout, colony);
        PopulateMilitaryRestrictedCheckbox(layout, colony);
        PopulateAutoRefuelCheckbox(layout, colony);
        PopulateUnifiedInstallationsGrid(layout, world, colonyId, connectionId);
        PopulateModalInputValues(layout, world);
    }

    private static void PopulateColonistDestinationRadio(WidgetDefinition layout, IEntityRef colony)
    {
        if (WidgetUtils.FindById(layout, "radio_colonist_destination") is not RadioGroupDefinition radio)
            return;

        // Items are replaced on every call, so the radio always offers exactly these three values.
        // The selected value is the integer of the stored enum, written as a string.
        radio.Items = new List<RadioGroupItemDefinition>
        {
            new() { Label = "Source", Value = "0" },
            new() { Label = "Destination", Value = "1" },
            new() { Label = "Stable", Value = "2" },
        };

        if (colony.Has<ColonistDestination>())
        {
            var dest = colony.Get<ColonistDestination>();
            radio.SelectedValue = ((int)dest.Value).ToString();
        }
        else
        {
            // A colony that has not yet been given a ColonistDestination shows "1" as selected.
            radio.SelectedValue = "1";
        }
    }

    private static void PopulateMilitaryRestrictedCheckbox(WidgetDefinition layout, IEntityRef colony)
    {
        if (WidgetUtils.FindById(layout, "checkbox_military_restricted") is not CheckboxDefinition checkbox)
            return;

        // The checkbox depends only on whether the marker component is present; no data on the
        // component is read.
        checkbox.IsChecked = colony.Has<MilitaryRestrictedColony>();
    }

    private static void PopulateAutoRefuelCheckbox(WidgetDefinition layout, IEntityRef colony)
    {
        if (WidgetUtils.FindById(layout, "checkbox_auto_refuel") is not CheckboxDefinition checkbox)
            return;

        checkbox.IsChecked = colony.Has<ColonyAutoRefuelDestination>();
    }

    /// <summary>
    /// Populates the unified installations grid showing all installation types with:
    /// amount (from IndustryInstallationCounter), demand (from ColonyDemandEntries),
    /// and supply (from ColonySupplyEntries). The Scrap context menu item is always
    /// included; the Add item only when the player is in Space Master mode.
    /// </summary>
    private static void PopulateUnifiedInstallationsGrid(
        WidgetDefinition layout,
        IWorld world,
        EntityId colonyId,
        string connectionId)
    {
        if (WidgetUtils.FindById(layout, "datagrid_sm_unified_installations") is not DataGridDefinition datagrid)
            return;

        // Rows are created if null and cleared before refilling, so populating again does not
        // stack duplicate rows.
        datagrid.Rows ??= new List<Dictionary<string, object?>>();
        datagrid.Rows.Clear();

        var colony = world.GetEntity(colonyId);
        ColonyIndustryCapacityComponent capacity = default;
        ColonyDemandEntries demandEntries = default;
        ColonySupplyEntries supplyEntries = default;

        // Each component is read only when it is present; an absent one leaves its column at 0 for
        // every row.
        var hasCapacity = colony != null && colony.Has<ColonyIndustryCapacityComponent>();
        if (hasCapacity)
            capacity = colony.Get<ColonyIndustryCapacityComponent>();

        var hasDemand = colony != null && colony.Has<ColonyDemandEntries>();
        if (hasDemand)
            demandEntries = colony.Get<ColonyDemandEntries>();

        var hasSupply = colony != null && colony.Has<ColonySupplyEntries>();
        if (hasSupply)
            supplyEntries = colony.Get<ColonySupplyEntries>();

        var isSpaceMaster = Features.Shared.SpaceMasterModeState.IsSpaceMasterMode(connectionId);

        // Collect inspectable installation types and sort alphabetically by display name.
        var rows = new List<(InstallationType type, string name, int cargo)>();
        // Type values 1 through 25 are enumerated by cast, skipping Infrastructure and Clarketech.
        // Every other type in that range is listed, whether or not the colony has any.
        for (var i = 1; i <= 25; i++)
        {
            var type = (InstallationType)i;
            if (type is InstallationType.Infrastructure or InstallationType.Clarketech)
                continue;

            var displayName = InstallationCargoPointRegistry.GetDisplayName(type);
            var cargo = InstallationCargoPointRegistry.GetCargoPoints(type);
            rows.Add(new ValueTuple<InstallationType, string, int>(type, displayName, cargo));
        }

        // Sorting is by display name, ordinal and case-insensitive, so the row order does not
        // follow the enum values.
        rows.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));

        foreach (var (type, displayName, cargo) in rows)
        {
            // Cargo points above zero are appended with group separators. For example, a display
            // name "Name" with 1200 points becomes "Name (1,200)" under a culture that groups with
            // commas. Zero or less shows the name alone.
            var label = cargo > 0
                ? $"{displayName} ({cargo:N0})"
                : displayName;

            var total = hasCapacity
                ? IndustryInstallationCounter.GetInstallationCount(capacity, type)
                : 0;

            var demand = hasDemand
                ? demandEntries.GetDemand(type)
                : 0;

            var supply = hasSupply
                ? supplyEntries.GetSupply(type)
                : 0;

            // The id column holds the integer value of the type, the same value sent as
            // installation_type in the context menu payloads.
            var row = new Dictionary<string, object?>
            {
                ["installation_type"] = label,
                ["amount"] = total.ToString(),
                ["demand"] = demand.ToString(),
                ["supply"] = supply.ToString(),
                ["id"] = ((int)type).ToString(),
            };

            // Build context menu items. Scrap is always available;
            // Add is only shown in Space Master mode.
            var contextMenuItems = new List<MenuItemDefinition>
            {
                new()
                {
                    // Scrap is disabled when the counted amount is 0. That includes every row when
                    // the colony lacks the capacity component.
                    Text = "Scrap Installation...",
                    Command = "sm.civilian_context_scrap",
                    CommandPayload = new { installation_type = (int)type },
                    Style = "warning",
                    IsDisabled = total == 0,
                },
            };

            if (isSpaceMaster)
            {
                contextMenuItems.Add(MenuItemDefinition.Separator());
                contextMenuItems.Add(new MenuItemDefinition
                {
                    Text = "Add Installation...",
                    Command = "sm.civilian_context_add_install",
                    CommandPayload = new { installation_type = (int)type },
                    Style = "accent",
                });
            }

            Torlavan.Api.UI.Serialization.DataGridRowHelper.AddContextMenuItems(
                row, contextMenuItems);

            datagrid.Rows.Add(row);
        }
    }

    private static void PopulateModalInputValues(WidgetDefinition layout, IWorld world)
    {
        if (!Features.Shared.UI.ColonyManagementUiStateAccessor.TryGetState(world, out var uiState))
            return;

        // The selected installation type is stored as a number and cast back here; both modals
        // show this one type.
        var installType = (InstallationType)uiState.SmCivilianSelectedInstallationType;
        var name = InstallationCargoPointRegistry.GetDisplayName(installType);

        var colonyId = new EntityId(uiState.SelectedColonyId.Id, 0);
        var colony = world.GetEntity(colonyId);
        // The current amount stays 0 when the colony is missing or has no capacity component.
        var currentAmount = 0;
        if (colony != null && colony.Has<ColonyIndustryCapacityComponent>())
        {
            var capacity = colony.Get<ColonyIndustryCapacityComponent>();
            currentAmount = IndustryInstallationCounter.GetInstallationCount(capacity, installType);
        }

        // Scrap modal default text
        if (WidgetUtils.FindById(layout, "lbl_sm_scrap_installation_name") is LabelDefinition scrapLabel)
            scrapLabel.Text = $"{name}  ·  Current: {currentAmount:N0}";

        // The input fields are filled from separate amounts held in the UI state, not from the
        // current installation count.
        if (WidgetUtils.FindById(layout, "input_sm_scrap_amount") is InputDefinition scrapInput)
            scrapInput.Value = uiState.SmCivilianScrapModalInput.ToString();

        // Add modal default text
        if (WidgetUtils.FindById(layout, "lbl_sm_add_installation_name") is LabelDefinition addLabel)
            addLabel.Text = $"{name}  ·  Current: {currentAmount:N0}";

        if (WidgetUtils.FindById(layout, "input_sm_add_install_amount") is InputDefinition addInput)
            addInput.Value = uiState.SmCivilianAddInstallInput.ToString();
    }
}
