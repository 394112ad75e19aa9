/*
 * Copies the class-design session state onto the modal widgets of an already built layout, so that
 * each refresh shows which dialogs are open and what they contain. Populate runs one populator per
 * modal in turn. Each populator finds its widgets by id and sets visibility, text, input values
 * and whether the confirm button is enabled; any widget that is missing or has another type is
 * skipped. The state is only read, except that the select-name populator writes back the theme
 * handle it settles on. That populator also rebuilds the theme and name trees from the naming
 * service and the selected entity.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Naming;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Populates modal dialog widgets in the ClassDesign layout based on session state.
/// </summary>
internal sealed class ClassDesignModalBuilder
{
    public void Populate(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        // Each populator works on its own widgets, and every one of them runs on every call, so
        // modals that are closed get their visibility reset as well.
        PopulateRenameModal(layout, state, selectedClassId);
        PopulateSelectNameModal(layout, context, state, selectedClassId);
        PopulateAddAmountModal(layout, state, selectedClassId);
        PopulateNewHullModal(layout, state);
        PopulateNamesTextModal(layout, state);
        PopulateWarnModal(layout, state);
        PopulateDeleteConfirmModal(layout, state, selectedClassId);
        PopulateRenameCompModal(layout, state);
        PopulateDeploymentModal(layout, state, selectedClassId);
    }

    private static void PopulateRenameModal(
        WidgetDefinition layout,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "class_design_rename_modal") is ModalDefinition modal)
        {
            // The modal opens only when a class is selected and the flag is set, so a stale open
            // flag with no selection keeps it hidden.
            modal.IsVisible = selectedClassId != EntityId.Invalid && state.RenameModalOpen;
        }

        if (WidgetUtils.FindById(layout, "class_design_rename_input") is InputDefinition input)
        {
            // The input is filled even when the modal is hidden, so it shows the current text as
            // soon as the modal opens.
            input.Value = state.RenameText;
        }

        if (WidgetUtils.FindById(layout, "class_design_rename_confirm") is ButtonDefinition button)
        {
            button.IsEnabled = selectedClassId != EntityId.Invalid &&
                               !string.IsNullOrWhiteSpace(state.RenameText);
        }
    }

    private static void PopulateSelectNameModal(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        var namingService = ClassDesignUiFeature.Naming;
        var isVisible = selectedClassId != EntityId.Invalid && state.SelectNameModalOpen;
        var selectedName = state.SelectNameValue;

        if (WidgetUtils.FindById(layout, "class_design_select_name_modal") is ModalDefinition modal)
        {
            modal.IsVisible = isVisible;
        }

        // This is the default prompt. It is replaced further down once a theme is resolved, but
        // only if both trees exist and the modal is visible.
        if (WidgetUtils.FindById(layout, "class_design_select_name_context") is LabelDefinition context_lbl)
        {
            context_lbl.Text = "Select a naming theme and a class name.";
        }

        if (WidgetUtils.FindById(layout, "class_design_select_name_confirm") is ButtonDefinition confirmButton)
        {
            confirmButton.IsEnabled = isVisible && !string.IsNullOrWhiteSpace(selectedName);
        }

        if (WidgetUtils.FindById(layout, "class_design_select_name_theme_tree") is not TreeDefinition themeTree ||
            WidgetUtils.FindById(layout, "class_design_select_name_name_tree") is not TreeDefinition nameTree)
        {
            return;
        }

        // The trees are cleared before the visibility check, so a hidden modal never keeps nodes
        // from an earlier refresh.
        themeTree.Nodes.Clear();
        nameTree.Nodes.Clear();

        var themes = namingService.GetAvailableThemes(context.Registry);
        if (!isVisible)
        {
            return;
        }

        var selectedThemeHandle = state.SelectNameThemeHandle;
        var shipClass = default(ShipClass);
        // The label falls back to the numeric id, for example "Class #12", when the entity is
        // missing, has no ShipClass, or has a blank class name.
        var entityLabel = $"Class #{selectedClassId.Id}";
        var entity = context.World.GetEntity(selectedClassId);
        if (entity is not null && entity.Has<ShipClass>())
        {
            shipClass = entity.Get<ShipClass>();
            entityLabel = string.IsNullOrWhiteSpace(shipClass.ClassName.ToString())
                ? entityLabel
                : shipClass.ClassName.ToString();
        }

        // The theme is resolved in three steps: the handle stored in the session if it still
        // exists as a ship-class theme, then the class's own name theme, then the first available
        // theme. If none of these exist, the last handle tried is kept.
        if (!namingService.ThemeExists(
                context.Registry,
                selectedThemeHandle,
                NamingThemeCategory.ShipClass))
        {
            selectedThemeHandle = shipClass.NameThemeHandle;
        }

        if (!namingService.ThemeExists(
                context.Registry,
                selectedThemeHandle,
                NamingThemeCategory.ShipClass) &&
            themes.Count > 0)
        {
            selectedThemeHandle = themes[0].Handle;
        }

        // The resolved handle is written back so that later commands and refreshes use the same
        // theme the tree shows as selected.
        state.SelectNameThemeHandle = selectedThemeHandle;

        var selectedTheme = themes.Find(t => t.Handle == selectedThemeHandle);
        var selectedThemeName = selectedTheme.Description;
        // A blank theme description falls back to the name stored in the registry; if that is also
        // blank, the prompt leaves out the "from" clause.
        if (string.IsNullOrWhiteSpace(selectedThemeName))
        {
            selectedThemeName = NamingThemeRegistry.GetThemeName(context.Registry, selectedThemeHandle);
        }

        if (WidgetUtils.FindById(layout, "class_design_select_name_context") is LabelDefinition ctxLabel)
        {
            ctxLabel.Text = string.IsNullOrWhiteSpace(selectedThemeName)
                ? $"Selecting a name for {entityLabel}."
                : $"Selecting a name for {entityLabel} from {selectedThemeName}.";
        }

        for (var themeIndex = 0; themeIndex < themes.Count; themeIndex++)
        {
            var names = namingService.GetThemeNames(context.Registry, themes[themeIndex].Handle);
            themeTree.Nodes.Add(new TreeNodeDefinition
            {
                Id = $"class_name_theme_{themes[themeIndex].Handle}",
                Text = themes[themeIndex].Description,
                MetaText = names.Count == 1 ? "1 name" : $"{names.Count} names",
                IsSelected = themes[themeIndex].Handle == selectedThemeHandle,
                Command = "core.class_design.select_name_theme",
                CommandPayload = themes[themeIndex].Handle
            });
        }

        // Only the names of the resolved theme are listed; each node id comes from its position in
        // the list rather than from the name.
        var names1 = namingService.GetThemeNames(context.Registry, selectedThemeHandle);
        for (var nameIndex = 0; nameIndex < names1.Count; nameIndex++)
        {
            nameTree.Nodes.Add(new TreeNodeDefinition
            {
                Id = $"class_name_choice_{nameIndex}",
                Text = names1[nameIndex],
                IsSelected = string.Equals(
                    names1[nameIndex],
                    selectedName,
                    StringComparison.OrdinalIgnoreCase),
                Command = "core.class_design.pick_name",
                CommandPayload = names1[nameIndex],
                DoubleClickCommand = "core.class_design.select_name",
                DoubleClickPayload = names1[nameIndex]
            });
        }
    }

    private static void PopulateAddAmountModal(
        WidgetDefinition layout,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        var isOpen = selectedClassId != EntityId.Invalid && state.AddAmountModalOpen;
        // Any action other than "remove_amount", in any casing, is treated as add; this switches
        // the title, button text and button style together.
        var isRemove = string.Equals(state.AddAmountAction, "remove_amount", StringComparison.OrdinalIgnoreCase);

        if (WidgetUtils.FindById(layout, "class_design_add_amount_modal") is ModalDefinition modal)
        {
            modal.IsVisible = isOpen;
            modal.Title = isRemove ? "Remove Amount" : "Add Amount";
        }

        if (WidgetUtils.FindById(layout, "class_design_add_amount_input") is InputDefinition input)
        {
            input.Value = state.AddAmountInput;
        }

        if (WidgetUtils.FindById(layout, "class_design_add_amount_confirm") is ButtonDefinition confirmButton)
        {
            confirmButton.Text = isRemove ? "Remove" : "Add";
            confirmButton.Style = isRemove ? "Warning" : "Primary";
            // The amount must parse as an int and be positive. "5" enables the button, while "0",
            // "-3", "abc", a blank value, or a number too large for an int keep it disabled.
            confirmButton.IsEnabled = isOpen &&
                                      int.TryParse(state.AddAmountInput, out var parsedAmount) &&
                                      parsedAmount > 0;
        }
    }

    /// <summary>
    /// This modal is not tied to the selected class, so it can open with no selection.
    /// </summary>
    private static void PopulateNewHullModal(WidgetDefinition layout, ClassDesignSessionState state)
    {
        var isOpen = state.NewHullModalOpen;
        var step = state.NewHullModalStep;
        var currentValue = state.NewHullInput;

        if (WidgetUtils.FindById(layout, "class_design_new_hull_modal") is ModalDefinition modal)
        {
            modal.IsVisible = isOpen;
            // A step of 1 or less, including 0, is treated as the name step, and any higher step
            // as the abbreviation step; the title, placeholder and button text all follow this
            // same test.
            modal.Title = step <= 1
                ? "Enter New Hull Name"
                : "Enter New Hull Abbreviation";
        }

        if (WidgetUtils.FindById(layout, "class_design_new_hull_input") is InputDefinition input)
        {
            input.Value = currentValue;
            input.Placeholder = step <= 1 ? "Hull Name" : "Hull Abbreviation";
        }

        if (WidgetUtils.FindById(layout, "class_design_new_hull_confirm") is ButtonDefinition confirmButton)
        {
            confirmButton.Text = step <= 1 ? "Next" : "Create";
            // The button is enabled only for non-blank input, and this applies at either step.
            confirmButton.IsEnabled = !string.IsNullOrWhiteSpace(currentValue);
        }
    }

    private static void PopulateNamesTextModal(WidgetDefinition layout, ClassDesignSessionState state)
    {
        if (WidgetUtils.FindById(layout, "class_design_names_text_modal") is ModalDefinition modal)
        {
            modal.IsVisible = state.NamesTextModalOpen;
        }

        // The text is copied only while the modal is open, so a closed modal keeps whatever
        // content it last had.
        if (!state.NamesTextModalOpen)
        {
            return;
        }

        if (WidgetUtils.FindById(layout, "class_design_names_text_area") is TextAreaDefinition textArea)
        {
            textArea.Value = state.NamesTextContent;
        }
    }

    private static void PopulateWarnModal(WidgetDefinition layout, ClassDesignSessionState state)
    {
        if (WidgetUtils.FindById(layout, "class_design_warn_modal") is ModalDefinition modal)
        {
            modal.IsVisible = state.WarnModalOpen;
        }

        // As with the names modal, the message is refreshed only while the warning is open.
        if (!state.WarnModalOpen)
        {
            return;
        }

        if (WidgetUtils.FindById(layout, "class_design_warn_message") is LabelDefinition message)
        {
            message.Text = state.WarnModalMessage;
        }
    }

    /// <summary>
    /// Renaming a component is not tied to the selected class; only non-blank text is needed to
    /// confirm.
    /// </summary>
    private static void PopulateRenameCompModal(WidgetDefinition layout, ClassDesignSessionState state)
    {
        if (WidgetUtils.FindById(layout, "class_design_rename_comp_modal") is ModalDefinition modal)
        {
            modal.IsVisible = state.RenameCompModalOpen;
        }

        if (WidgetUtils.FindById(layout, "class_design_rename_comp_input") is InputDefinition input)
        {
            input.Value = state.RenameCompText;
        }

        if (WidgetUtils.FindById(layout, "class_design_rename_comp_confirm") is ButtonDefinition button)
        {
            button.IsEnabled = !string.IsNullOrWhiteSpace(state.RenameCompText);
        }
    }

    private static void PopulateDeleteConfirmModal(
        WidgetDefinition layout,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "class_design_delete_confirm_modal") is ModalDefinition modal)
        {
            // Visibility here depends only on the flag, not on whether a class is selected.
            modal.IsVisible = state.DeleteConfirmModalOpen;
        }

        if (!state.DeleteConfirmModalOpen)
        {
            return;
        }

        if (WidgetUtils.FindById(layout, "class_design_delete_confirm_message") is LabelDefinition message)
        {
            // A blank stored name falls back to the wording "this class" in the confirmation
            // prompt.
            var className = string.IsNullOrWhiteSpace(state.DeleteConfirmClassName)
                ? "this class"
                : state.DeleteConfirmClassName;
            message.Text = $"Are you sure you want to delete \"{className}\"? This action cannot be undone.";
        }
    }

    private static void PopulateDeploymentModal(
        WidgetDefinition layout,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        // Like the rename and amount modals, this one needs both a selected class and the open
        // flag.
        var isOpen = selectedClassId != EntityId.Invalid && state.DeploymentModalOpen;
        if (WidgetUtils.FindById(layout, "class_design_deployment_modal") is ModalDefinition modal)
        {
            modal.IsVisible = isOpen;
        }

        if (!isOpen)
        {
            return;
        }

        if (WidgetUtils.FindById(layout, "deployment_unit_select") is SelectDefinition selectWidget)
        {
            selectWidget.Value = state.DeploymentModalUnit;
        }

        if (WidgetUtils.FindById(layout, "deployment_value_input") is InputDefinition valueInput)
        {
            valueInput.Value = state.DeploymentModalValue;
        }

        if (WidgetUtils.FindById(layout, "deployment_apply_btn") is ButtonDefinition applyBtn)
        {
            // The value must parse as a double greater than zero, so "2.5" enables Apply while
            // "0", "-1" or text that does not parse do not; parsing uses the current culture's
            // number format.
            var hasValidValue = double.TryParse(state.DeploymentModalValue, out var val) && val > 0;
            applyBtn.IsEnabled = hasValidValue;
        }
    }
}
