/*
 * Builds the component designer window for one connection out of the "component_designer" widget
 * asset. The asset is cloned, and then a fixed series of steps fills in the category selector, the
 * technology dropdowns, the radio panel, the design specs, the action buttons and the notes. Every
 * per-player value lives in static dictionaries on ComponentDesignerUiFeature, keyed by connection
 * id. Those steps both read those dictionaries and write defaults back into them, so their order
 * matters: the default category and the default tech handles are stored before the specs, the
 * design name and the create checks read them. ReloadDesigner sends the whole rebuilt tree, while
 * PatchDesigner sends only selected properties that differ from the asset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.UI;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.ComponentDesigner;

/// <summary>
/// The class has no fields of its own. Everything it remembers between calls is kept in the static
/// per-connection dictionaries of ComponentDesignerUiFeature, and it also mutates the cloned widget
/// tree it is handed.
/// </summary>
internal sealed class ComponentDesignerUiController
{
    /// <summary>
    /// Rebuilds the same tree as ReloadDesigner, but does not navigate. It compares chosen widgets
    /// of the rebuilt tree against the unmodified asset and sends all differences as one "UI.Patch"
    /// message of widgetId, property and value entries. If the asset is missing, it returns without
    /// logging.
    /// </summary>
    internal void PatchDesigner(IFeatureContext context, string connectionId)
    {
        var baseline = context.Assets.Get<WidgetDefinition>("component_designer");
        if (baseline is null)
            return;

        // The Populate steps write into this copy; baseline is only read afterwards, as the
        // reference for the comparisons below.
        var root = WidgetUtils.CloneWidget(baseline);

        // This step runs first because it may pick the first sorted category as the default and
        // store it, and every following step reads that stored category.
        PopulateCategorySelector(root, context.Registry, connectionId);
        // This step stores default tech handles and virtual values for unfilled slots, so it must
        // run before the specs, naming and create-button steps that read them.
        PopulateDropdowns(root, context, connectionId);
        PopulateDesignSpecs(root, context, connectionId);
        PopulateActionButtons(root, context, connectionId);
        PopulateNotes(root, context.Registry, connectionId);

        // Each entry is an anonymous object with widgetId, property and value, which is how the
        // receiving UI addresses a single property of one widget.
        var changes = new List<object>();

        // Children lists are sent whenever the widget exists in both trees, without any
        // comparison, because every Populate call assigns a newly built list.
        if (WidgetUtils.FindById(root, "designer_dropdowns_panel") is StackDefinition ddp &&
            WidgetUtils.FindById(baseline, "designer_dropdowns_panel") is StackDefinition bddp)
        {
            // This sends the whole list of dropdown rows, including a placeholder label when no
            // rows were built.
            changes.Add(new { widgetId = "designer_dropdowns_panel", property = "Children", value = (object)ddp.Children });
        }

        if (WidgetUtils.FindById(root, "designer_specs_glass") is PanelDefinition dsg &&
            WidgetUtils.FindById(baseline, "designer_specs_glass") is PanelDefinition bsg)
        {
            changes.Add(new { widgetId = "designer_specs_glass", property = "Children", value = (object)dsg.Children });
        }

        if (WidgetUtils.FindById(root, "designer_company_name_input") is InputDefinition dcn &&
            WidgetUtils.FindById(baseline, "designer_company_name_input") is InputDefinition bcn)
        {
            // Input values are compared as strings, so a stored name equal to the asset's value is
            // not resent.
            if (dcn.Value != bcn.Value)
                changes.Add(new { widgetId = "designer_company_name_input", property = "Value", value = dcn.Value });
        }

        if (WidgetUtils.FindById(root, "designer_design_name_input") is InputDefinition dhn &&
            WidgetUtils.FindById(baseline, "designer_design_name_input") is InputDefinition bhn)
        {
            if (dhn.Value != bhn.Value)
                changes.Add(new { widgetId = "designer_design_name_input", property = "Value", value = dhn.Value });
        }

        if (WidgetUtils.FindById(root, "designer_create_button") is ButtonDefinition dcb &&
            WidgetUtils.FindById(baseline, "designer_create_button") is ButtonDefinition bcb)
        {
            // Always sent: a state equal to the asset's may still differ from an earlier patch.
            changes.Add(new { widgetId = "designer_create_button", property = "IsEnabled", value = (object)dcb.IsEnabled });
        }

        if (WidgetUtils.FindById(root, "designer_create_status_label") is LabelDefinition dcs &&
            WidgetUtils.FindById(baseline, "designer_create_status_label") is LabelDefinition bcs)
        {
            if (dcs.Text != bcs.Text)
                changes.Add(new { widgetId = "designer_create_status_label", property = "Text", value = dcs.Text });
            // This is a reference comparison. PopulateActionButtons assigns either null or a new
            // array, so the warning classes always count as changed, and null counts as changed
            // unless the asset's Classes is also null.
            if (!ReferenceEquals(dcs.Classes, bcs.Classes))
                changes.Add(new { widgetId = "designer_create_status_label", property = "Classes", value = (object)dcs.Classes });
        }

        if (WidgetUtils.FindById(root, "designer_radio_panel") is PanelDefinition drp &&
            WidgetUtils.FindById(baseline, "designer_radio_panel") is PanelDefinition brp)
        {
            changes.Add(new { widgetId = "designer_radio_panel", property = "Children", value = (object)drp.Children });
            // Visibility is sent only when it differs from the asset, whereas the children above
            // are always sent.
            if (drp.IsVisible != brp.IsVisible)
                changes.Add(new { widgetId = "designer_radio_panel", property = "IsVisible", value = (object)drp.IsVisible });
        }

        if (WidgetUtils.FindById(root, "designer_notes_label") is LabelDefinition dnl &&
            WidgetUtils.FindById(baseline, "designer_notes_label") is LabelDefinition bnl)
        {
            if (dnl.Text != bnl.Text)
                changes.Add(new { widgetId = "designer_notes_label", property = "Text", value = dnl.Text });
            if (dnl.IsVisible != bnl.IsVisible)
                changes.Add(new { widgetId = "designer_notes_label", property = "IsVisible", value = (object)dnl.IsVisible });
        }

        if (WidgetUtils.FindById(root, "designer_notes_glass") is PanelDefinition dng &&
            WidgetUtils.FindById(baseline, "designer_notes_glass") is PanelDefinition bng)
        {
            if (dng.IsVisible != bng.IsVisible)
                changes.Add(new { widgetId = "designer_notes_glass", property = "IsVisible", value = (object)dng.IsVisible });
        }

        if (WidgetUtils.FindById(root, "designer_sm_instant_button") is ButtonDefinition dsi)
        {
            // Always patch SM button state so toggling is reflected.
            changes.Add(new { widgetId = "designer_sm_instant_button", property = "IsVisible", value = (object)dsi.IsVisible });
            // Enabled follows the same CanCreateDesign result as the create button, set in
            // PopulateActionButtons.
            changes.Add(new { widgetId = "designer_sm_instant_button", property = "IsEnabled", value = (object)dsi.IsEnabled });
        }

        if (WidgetUtils.FindById(root, "designer_show_next_tech") is CheckboxDefinition dst)
        {
            // Always patch checkbox state so toggling is immediately reflected in the UI.
            changes.Add(new { widgetId = "designer_show_next_tech", property = "IsChecked", value = (object)dst.IsChecked });
        }

        if (WidgetUtils.FindById(root, "designer_no_name_update") is CheckboxDefinition dnn)
        {
            // Like the show-next-tech checkbox, this state is sent unconditionally. Only the
            // rebuilt tree needs to contain the checkbox.
            changes.Add(new { widgetId = "designer_no_name_update", property = "IsChecked", value = (object)dnn.IsChecked });
        }

        // Nothing is sent if no widget qualified. In practice any asset that has the
        // children-bearing panels always produces entries.
        if (changes.Count > 0)
            context.Network.SendToConnection(connectionId, "UI.Patch", new { changes = changes.ToArray() });
    }

    /// <summary>
    /// Performs the full rebuild and replaces the current window with the new tree through
    /// NavMode.Replace. Unlike PatchDesigner, a missing asset is logged as an error.
    /// </summary>
    public void ReloadDesigner(IFeatureContext context, string connectionId, NavMode navMode = NavMode.Forward)
    {
        var baseline = context.Assets.Get<WidgetDefinition>("component_designer");
        if (baseline is null)
        {
            context.Logger.Error("ComponentDesigner", "Missing UI asset: component_designer");
            return;
        }

        // This clone is the copy handed to navigation, so the asset itself is not modified by the
        // Populate steps.
        var root = WidgetUtils.CloneWidget(baseline);

        PopulateCategorySelector(root, context.Registry, connectionId, context.Logger);
        PopulateDropdowns(root, context, connectionId);
        PopulateDesignSpecs(root, context, connectionId);
        PopulateActionButtons(root, context, connectionId);
        PopulateNotes(root, context.Registry, connectionId);

        // NavMode.Replace swaps the open designer window for the rebuilt one rather than stacking
        // a new one on top.
        context.Navigation.NavigateTo(connectionId, "component_designer", ViewType.Window, root, NavMode.Replace);
    }

    /// <summary>
    /// Fills the category select from the registry's component categories, sorted by label, and
    /// makes sure the connection has a stored category whenever at least one option exists.
    /// </summary>
    internal void PopulateCategorySelector(WidgetDefinition root, IGameRegistry registry, string connectionId, IGameLogger? logger = null)
    {
        var selector = WidgetUtils.FindById(root, "designer_category_select") as SelectDefinition;
        if (selector is null)
            return;

        var categories = ResearchRegistry.GetComponentCategories(registry);
        var builder = new SelectOptionBuilder(categories.Length);
        for (var i = 0; i < categories.Length; i++)
        {
            var entry = categories[i];
            var name = ResearchRegistry.GetCategoryName(registry, entry);
            var id = ResearchRegistry.GetCategoryId(registry, entry);

            // The id is the option value and the stored selection, so an entry without one cannot
            // be selected and is dropped.
            if (string.IsNullOrWhiteSpace(id))
                continue;

            // The label falls back to the id. For example, a category with a blank name and the id
            // "Core:Lasers" is shown as "Core:Lasers".
            builder.Add(string.IsNullOrWhiteSpace(name) ? id : name, id);
        }
        var options = builder.Build();
        // Sorting happens after Build and ignores case, so the displayed order does not depend on
        // registry order. For example, "beam" sorts before "Cannon".
        options.Sort(delegate(SelectOptionDefinition a, SelectOptionDefinition b) { return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase); });
        selector.Options = options;
        selector.Size = "Large";

        var current = ComponentDesignerUiFeature.SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);
        // A default is chosen only when nothing is stored. An id that is stored but no longer
        // valid is kept and later shows "Category not found." in the dropdown and specs panels.
        if (string.IsNullOrWhiteSpace(current) && options.Count > 0)
        {
            current = options[0].Value?.ToString() ?? string.Empty;
            ComponentDesignerUiFeature.SelectedCategoryByConnection[connectionId] = current;
        }

        selector.Value = current;
    }

    /// <summary>
    /// Builds up to eight rows, one per source tech type slot of the selected category. Each row is
    /// either a virtual slot (a number input or a generated select) or a regular tech select
    /// filtered by the prerequisite resolver. Defaults are written back into the per-connection
    /// handle and virtual-value state. Without a usable category, it shows a placeholder and
    /// returns before the radio panel is touched.
    /// </summary>
    internal void PopulateDropdowns(WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        var dropdownsPanel = WidgetUtils.FindById(root, "designer_dropdowns_panel") as StackDefinition;
        if (dropdownsPanel is null)
            return;

        var registry = context.Registry;
        var categoryId = ComponentDesignerUiFeature.SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);
        // With no category stored (for example, when the registry had no categories), this single
        // placeholder replaces every row.
        if (string.IsNullOrWhiteSpace(categoryId))
        {
            dropdownsPanel.Children = new List<WidgetDefinition>
            {
                new LabelDefinition
                {
                    Id = "designer_dropdowns_placeholder",
                    Text = "Select a category to configure the component.",
                    Classes = ["ps-text-secondary"]
                }
            };
            return;
        }

        // A negative handle means the stored category id is unknown to the registry.
        var category = ResearchRegistry.GetCategoryHandle(registry, categoryId);
        if (category < 0)
        {
            dropdownsPanel.Children = new List<WidgetDefinition>
            {
                new LabelDefinition
                {
                    Id = "designer_dropdowns_placeholder",
                    Text = "Category not found.",
                    Classes = ["ps-text-secondary"]
                }
            };
            return;
        }

        // If reading the unlock state fails, this is an empty set, and the options are then built
        // as though nothing were unlocked.
        var unlocked = GetUnlockedTechHandles(context, registry);
        var sourceTechTypes = ResearchRegistry.GetSourceTechTypes(registry, category);

        var sortValues = ResearchRegistry.GetSortValues(registry, category);
        var dropdownLabels = ResearchRegistry.GetDropdownLabels(registry, category);
        var showNextTech = ComponentDesignerUiFeature.ShowNextTechByConnection.GetValueOrDefault(connectionId, false);

        // Eight slots, each -1 meaning nothing selected. The array is created once per connection
        // and then mutated in place.
        if (!ComponentDesignerUiFeature.SelectedTechHandlesByConnection.ContainsKey(connectionId))
        {
            ComponentDesignerUiFeature.SelectedTechHandlesByConnection[connectionId] = new[] { -1, -1, -1, -1, -1, -1, -1, -1 };
        }

        if (!ComponentDesignerUiFeature.SelectedVirtualValuesByConnection.ContainsKey(connectionId))
        {
            ComponentDesignerUiFeature.SelectedVirtualValuesByConnection[connectionId] = new Dictionary<int, double>();
        }

        var selectedTechHandles = ComponentDesignerUiFeature.SelectedTechHandlesByConnection[connectionId];
        var selectedVirtualValues = ComponentDesignerUiFeature.SelectedVirtualValuesByConnection[connectionId];
        var virtualDropdowns = ResearchRegistry.GetVirtualDropdowns(registry, category);
        var rows = new List<WidgetDefinition>();

        // The loop is capped at eight to match the handle array, and it also stops at the end of
        // the category's source tech types.
        for (var ddIndex = 0; ddIndex < 8; ddIndex++)
        {
            if (ddIndex >= sourceTechTypes.Length)
                break;

            // The virtual definition for the slot, looked up by the slot index as a string such as
            // "0", is checked before techTypeId. A virtual slot is therefore shown even when its
            // tech type id is zero or negative.
            var techTypeId = sourceTechTypes[ddIndex];

            // Check for virtual dropdown definition
            if (virtualDropdowns is not null && virtualDropdowns.TryGetValue(ddIndex.ToString(), out var virtualDef))
            {
                // A number slot shows the stored value if there is one, and otherwise the
                // definition's default. The default is also stored at once, so the specs
                // calculation sees a value before the player edits the field.
                if (virtualDef.InputType == "number")
                {
                    // Number input for virtual dropdown
                    var label = !string.IsNullOrWhiteSpace(virtualDef.Label) ? virtualDef.Label : $"Tech Type {ddIndex + 1}";
                    // The displayed text comes from the stored double. For example, a stored 2.5
                    // is shown as the input's value "2.5".
                    string currentNum = selectedVirtualValues.TryGetValue(ddIndex, out var ddNum)
                        ? ddNum.ToString()
                        : virtualDef.DefaultValue.ToString();
                    if (!selectedVirtualValues.ContainsKey(ddIndex))
                        selectedVirtualValues[ddIndex] = virtualDef.DefaultValue;

                    // Every row id and field id ends in the slot index. Number inputs and selects
                    // alike send "core.designer_select_dropdown", so the id is what tells the
                    // slots apart.
                    rows.Add(new GridDefinition
                    {
                        Id = $"designer_dropdown_row_{ddIndex}",
                        ColumnDefinitions = ["140px", "1fr"],
                        Gap = 8,
                        VerticalAlignment = "Center",
                        Children = new List<WidgetDefinition>
                        {
                            new LabelDefinition
                            {
                                Text = label,
                                GridColumn = 0,
                                HorizontalAlignment = "Left",
                                VerticalAlignment = "Center",
                                Classes = ["ps-text-secondary"]
                            },
                            new InputDefinition
                            {
                                Id = $"designer_dropdown_{ddIndex}",
                                GridColumn = 1,
                                Value = currentNum,
                                InputType = "number",
                                Min = virtualDef.Min,
                                Max = virtualDef.Max,
                                Step = virtualDef.Step,
                                Placeholder = $"{virtualDef.DefaultValue}",
                                Command = "core.designer_select_dropdown",
                                Width = "100%"
                            }
                        }
                    });
                }
                else
                {
                    // Computed virtual dropdown (select from generated options)
                    var virtualOptions = ResearchRegistry.GenerateVirtualDropdownOptions(virtualDef, registry, unlocked);
                    // A generated slot with no options gets no row and no stored value. The specs
                    // check below then treats the slot as unfilled.
                    if (virtualOptions.Count == 0)
                        continue;

                    var label = !string.IsNullOrWhiteSpace(virtualDef.Label) ? virtualDef.Label : $"Tech Type {ddIndex + 1}";
                    var fieldId = $"designer_dropdown_{ddIndex}";

                    var selectOptionsVirtual = new SelectOptionBuilder(virtualOptions.Count);
                    foreach (var option in virtualOptions)
                    {
                        var (vLabel, vValue) = option;
                        selectOptionsVirtual.Add(vLabel, vValue);
                    }
                    var optionsVirtual = selectOptionsVirtual.Build();

                    // Generated option values carry a "virtual:" prefix. A stored value is shown
                    // as "virtual:" followed by the number. With nothing stored, a non-negative
                    // DefaultValue is used and stored. Otherwise the last option is taken, and its
                    // number is parsed and stored.
                    string? selValue = null;
                    if (selectedVirtualValues.TryGetValue(ddIndex, out var virtVal))
                    {
                        selValue = $"virtual:{virtVal}";
                    }
                    else if (optionsVirtual.Count > 0)
                    {
                        // Default to tech type's default value
                        if (virtualDef.DefaultValue >= 0)
                        {
                            selValue = $"virtual:{virtualDef.DefaultValue}";
                            selectedVirtualValues[ddIndex] = virtualDef.DefaultValue;
                        }
                        else
                        {
                            selValue = optionsVirtual[optionsVirtual.Count - 1].Value?.ToString();
                            // Parsing uses the invariant culture. For example, a last option of
                            // "virtual:2.5" stores 2.5, while a value without the prefix stores
                            // nothing.
                            if (selValue?.StartsWith("virtual:", StringComparison.OrdinalIgnoreCase) == true &&
                                double.TryParse(selValue.AsSpan("virtual:".Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var pv))
                            {
                                selectedVirtualValues[ddIndex] = pv;
                            }
                        }
                    }

                    rows.Add(new GridDefinition
                    {
                        Id = $"designer_dropdown_row_{ddIndex}",
                        ColumnDefinitions = ["140px", "1fr"],
                        Gap = 8,
                        VerticalAlignment = "Center",
                        Children = new List<WidgetDefinition>
                        {
                            new LabelDefinition
                            {
                                Text = label,
                                GridColumn = 0,
                                HorizontalAlignment = "Left",
                                VerticalAlignment = "Center",
                                Classes = ["ps-text-secondary"]
                            },
                            new SelectDefinition
                            {
                                Id = fieldId,
                                GridColumn = 1,
                                Width = "100%",
                                Value = selValue,
                                Options = optionsVirtual,
                                Command = "core.designer_select_dropdown"
                            }
                        }
                    });
                }
                // This skips the regular handling below, because virtual slots never use tech
                // handles.
                continue;
            }

            // Regular dropdown (no virtual definition)
            if (techTypeId <= 0)
                continue;

            // Check if there are enumerated technologies for this tech type
            bool hasEnumeratedTechs = techTypeId > 0 && TechnologyRegistry.GetTechsByTechTypeId(registry, techTypeId).Length > 0;

            // Find parent tech from the previous dropdown
            int parentTech = -1;
            // For an enumerated tech type, the parent is the selection of the previous slot, and
            // only when that slot has the same tech type id. This chains same-type dropdowns. For
            // example, if slots 2 and 3 both have type 17 and slot 2 holds handle 40, slot 3 is
            // filtered by parent 40.
            int? parentTechNullable = null;

            // Only one of the two parents is set. For enumerated types, parentTech stays -1 and
            // the nullable parent carries the chain. For other types, parentTech is a handle found
            // from the tech type id.
            if (hasEnumeratedTechs)
            {
                // Previous dropdown index (ddIndex - 1)
                if (ddIndex > 0 && ddIndex - 1 < sourceTechTypes.Length && sourceTechTypes[ddIndex - 1] == techTypeId)
                {
                    // Get the selected tech handle from the previous dropdown
                    if (ddIndex - 1 < selectedTechHandles.Length)
                    {
                        var parentHandle = selectedTechHandles[ddIndex - 1];
                        // A previous slot with nothing selected (-1) leaves the nullable parent
                        // null, so the resolver gets no chained parent.
                        if (parentHandle >= 0)
                        {
                            parentTechNullable = parentHandle;
                        }
                    }
                }
            }
            else
            {
                // If no enumerated techs, use the category as parent
                parentTech = ResearchRegistry.GetHandleByCategoryIdInt(registry, techTypeId);
                // If the tech type id does not resolve to a category handle, the selected
                // category's own handle becomes the parent.
                if (parentTech < 0)
                {
                    // Fallback to using the category node itself
                    parentTech = category;
                }
            }

            // A slot is a common field only when the category's sort value at the same index
            // equals 1. Missing entries count as not common.
            var isCommonField = ddIndex < sortValues.Length && sortValues[ddIndex] == 1;

            // The tech type id is passed only for enumerated types, and 0 otherwise, matching the
            // choice of parent made above.
            var optionEntries = ComponentDesignerPrerequisiteResolver.GetOptionsForDropdown(
                registry, parentTech, hasEnumeratedTechs ? techTypeId : 0,
                parentTechNullable, showNextTech, unlocked, isCommonField);

            // If the resolver returns nothing, the slot gets no row.
            if (optionEntries.Count == 0)
                continue;

            // The row label comes from the category's dropdown labels by slot index, and otherwise
            // is "Tech Type" with the slot number counted from 1.
            var rowLabel = ddIndex < dropdownLabels.Length && !string.IsNullOrWhiteSpace(dropdownLabels[ddIndex])
                ? dropdownLabels[ddIndex]
                : $"Tech Type {ddIndex + 1}";

            var fieldIdStr = $"designer_dropdown_{ddIndex}";

            var selectOptions = new SelectOptionBuilder(optionEntries.Count);
            foreach (var option in optionEntries)
            {
                // Locked entries are never listed, and available ones only when highlighted.
                // Researched and highlighted entries remain, as do entries in any other state,
                // which get a null status.
                if (option.State == Calculations.TechState.Locked)
                    continue;

                if (option.State == Calculations.TechState.Available && !option.Highlight)
                    continue;

                // Highlight takes priority over state when setting the status string that the
                // select shows for the option.
                string? status = option.Highlight ? "highlighted" : option.State switch
                {
                    Calculations.TechState.Researched => "researched",
                    Calculations.TechState.Available => "available",
                    _ => null
                };

                // The option value is the tech handle as a decimal string. The handler stores it
                // back as an int in the slot array.
                selectOptions.Add(option.TechName, option.TechHandle.ToString(), status);
            }

            // Build happens after filtering, so this count only covers entries that passed the
            // state checks above.
            var options = selectOptions.Build();
            // A slot whose options are all unresearched gets no row, as one with no options at all;
            // an empty select would be refilled with the previous screen's options of that id.
            if (options.Count == 0)
                continue;

            // Resolve selected value — restore from per-connection state, or default to
            // the researched entry, falling back to the first available one.
            string? selectedValueStr = ddIndex < selectedTechHandles.Length && selectedTechHandles[ddIndex] >= 0
                ? selectedTechHandles[ddIndex].ToString()
                : null;

            if (selectedValueStr is null && options.Count > 0)
            {
                // With no stored handle, the default is the first option whose status is
                // "researched", then the first whose status is "available".
                var bestOption = options.Find(o => o.Status == "researched")
                            ?? options.Find(o => o.Status == "available");
                if (bestOption is not null)
                {
                    // The chosen option's value is parsed back to a handle and written into the
                    // slot, so the specs, naming and create checks in this same rebuild see it.
                    selectedValueStr = bestOption.Value?.ToString();
                    if (int.TryParse(selectedValueStr, out var parsed))
                    {
                        selectedTechHandles[ddIndex] = parsed;
                        ComponentDesignerUiFeature.SelectedTechHandlesByConnection[connectionId] = selectedTechHandles;
                    }
                }
            }

            // The row layout is the same as the virtual rows: a 140px label column and a select
            // that fills the rest.
            rows.Add(new GridDefinition
            {
                Id = $"designer_dropdown_row_{ddIndex}",
                ColumnDefinitions = ["140px", "1fr"],
                Gap = 8,
                VerticalAlignment = "Center",
                Children = new List<WidgetDefinition>
                {
                    new LabelDefinition
                    {
                        Text = rowLabel,
                        GridColumn = 0,
                        HorizontalAlignment = "Left",
                        VerticalAlignment = "Center",
                        Classes = ["ps-text-secondary"]
                    },
                    new SelectDefinition
                    {
                        Id = fieldIdStr,
                        GridColumn = 1,
                        Width = "100%",
                        Value = selectedValueStr,
                        Options = options,
                        Command = "core.designer_select_dropdown"
                    }
                }
            });
        }

        // The rows replace the asset's children. If no slot produced a row, the placeholder below
        // replaces them instead.
        dropdownsPanel.Children = rows;

        if (rows.Count == 0)
        {
            dropdownsPanel.Children = new List<WidgetDefinition>
            {
                new LabelDefinition
                {
                    Id = "designer_dropdowns_placeholder",
                    Text = "No technologies available for this category.",
                    Classes = ["ps-text-secondary"]
                }
            };
        }

        // This is reached only with a resolved category. The placeholder returns above leave the
        // radio panel exactly as it is in the asset.
        PopulateRadioPanel(root, registry, category, connectionId);
    }

    /// <summary>
    /// Writes the stored company and design names into their inputs, then fills the specs panel.
    /// Missing category, unknown category, no calculation data and unfilled required slots each
    /// show a message. Otherwise it calculates stats and development cost, regenerates the design
    /// name, and renders either a stat card or classic HTML text.
    /// </summary>
    internal void PopulateDesignSpecs(WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        var registry = context.Registry;
        var categoryId = ComponentDesignerUiFeature.SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);

        // Company and design name inputs
        if (WidgetUtils.FindById(root, "designer_company_name_input") is InputDefinition companyInput)
        {
            // A connection with no stored name gets an empty value. The design name may be
            // overwritten below by GenerateDesignation.
            companyInput.Value = ComponentDesignerUiFeature.CompanyNameByConnection.GetValueOrDefault(connectionId, string.Empty);
        }

        if (WidgetUtils.FindById(root, "designer_design_name_input") is InputDefinition designInput)
        {
            designInput.Value = ComponentDesignerUiFeature.DesignNameByConnection.GetValueOrDefault(connectionId, string.Empty);
        }

        // Find the specs content container inside the styled glass panel
        var specsPanel = WidgetUtils.FindById(root, "designer_specs_glass") as PanelDefinition;
        // Without the specs panel, nothing below runs, including name generation.
        if (specsPanel is null)
            return;

        // Read the preferred SPECS display mode
        var specDisplay = ResolveSpecDisplay(context, connectionId);

        // The display mode is resolved before this check, but the message paths below ignore it
        // and always use the classic label.
        if (string.IsNullOrWhiteSpace(categoryId))
        {
            SetSpecsContent(specsPanel, ClassicSpecsLabel("Select a category to view design specs."));
            return;
        }

        var category = ResearchRegistry.GetCategoryHandle(registry, categoryId);
        if (category < 0)
        {
            SetSpecsContent(specsPanel, ClassicSpecsLabel("Category not found."));
            return;
        }

        // A calculator counts only when the category names a calculation id and the calculation
        // registry has it. Stat groups alone are enough to get past the no-data message.
        var calculationId = ResearchRegistry.GetCalculationId(registry, category);
        var statGroups = ResearchRegistry.GetStatGroups(registry, category);
        var template = ResearchRegistry.GetSpecsTemplate(calculationId);
        var categoryName = ResearchRegistry.GetCategoryName(registry, category);
        var hasCalculator = !string.IsNullOrWhiteSpace(calculationId) && ComponentCalculationRegistry.HasCalculator(calculationId);
        var hasStats = statGroups is not null && statGroups.Count > 0;

        // GenerateDesignation still runs on this path, so the design name follows the tech
        // selection even without any stats.
        if (!hasCalculator && !hasStats)
        {
            SetSpecsContent(specsPanel, ClassicSpecsLabel("No calculation data available for this category."));
            GenerateDesignation(root, registry, category, connectionId);
            return;
        }

        // Check that all required tech types have selected techs.
        // Virtual dropdowns count as satisfied once they hold a value.
        var sourceTechTypes = ResearchRegistry.GetSourceTechTypes(registry, category);
        // A connection that has never built dropdowns gets an all-unselected default here, so any
        // required regular slot counts as unfilled.
        var techHandles = ComponentDesignerUiFeature.SelectedTechHandlesByConnection.GetValueOrDefault(connectionId, new[] { -1, -1, -1, -1, -1, -1, -1, -1 });
        var virtualDropdowns = ResearchRegistry.GetVirtualDropdowns(registry, category);
        var virtualValues = ComponentDesignerUiFeature.SelectedVirtualValuesByConnection.GetValueOrDefault(connectionId, new Dictionary<int, double>());
        // Despite its name, this flag becomes true when a required slot is unfilled, and then
        // blocks the calculation.
        bool allTechSelected = false;

        // Slots with a non-positive tech type are skipped here even if they have a virtual
        // definition. PopulateDropdowns shows such slots, but they never block the calculation.
        // For example, with types [5, 0, 8] and handles [12, -1, -1], slot 1 is skipped and slot 2
        // blocks.
        for (int i = 0; i < 8; i++)
        {
            if (i >= sourceTechTypes.Length)
                break;

            if (sourceTechTypes[i] <= 0)
                continue;

            // Check if this dropdown has a virtual definition
            if (virtualDropdowns is not null && virtualDropdowns.TryGetValue(i.ToString(), out _))
            {
                // A virtual slot is satisfied by any stored value, whatever its tech handle holds.
                if (virtualValues.ContainsKey(i))
                    continue;
                allTechSelected = true;
                break;
            }

            // A regular slot needs a handle of zero or more. A handle array shorter than the slot
            // index also counts as unfilled.
            if (i >= techHandles.Length || techHandles[i] < 0)
            {
                allTechSelected = true;
                break;
            }
        }

        if (allTechSelected)
        {
            SetSpecsContent(specsPanel, ClassicSpecsLabel("Cannot design component without all required technology."));
            GenerateDesignation(root, registry, category, connectionId);
            return;
        }

        var handles = ComponentDesignerUiFeature.SelectedTechHandlesByConnection.GetValueOrDefault(connectionId, new[] { -1, -1, -1, -1, -1, -1, -1, -1 });
        var radioSelection = ComponentDesignerUiFeature.RadioSelectionByConnection.GetValueOrDefault(connectionId, 0);
        var showNextTech = ComponentDesignerUiFeature.ShowNextTechByConnection.GetValueOrDefault(connectionId, false);
        var noNameUpdate = ComponentDesignerUiFeature.NoNameUpdateByConnection.GetValueOrDefault(connectionId, false);
        // The calculation input receives the toggles in this fixed order: show next tech first,
        // then no name update.
        var toggles = new[] { showNextTech, noNameUpdate };
        var virtualValuesInput = ComponentDesignerUiFeature.SelectedVirtualValuesByConnection.GetValueOrDefault(connectionId, new Dictionary<int, double>());

        var calculation = new CalculationInput(categoryId, handles, radioSelection, toggles, virtualValuesInput);
        ComponentStats? stats = null;
        double developmentCost = 0;
        // Any exception from the calculator is swallowed. If Calculate throws, stats stays null
        // and the classic text asks the player to configure the component. If only the cost
        // throws, the stats are kept and the cost stays 0.
        try
        {
            if (hasCalculator)
            {
                stats = ComponentCalculationRegistry.Calculate(calculationId!, calculation, registry);
                developmentCost = ComponentCalculationRegistry.CalculateDevelopmentCost(calculationId!, calculation, registry);
            }
        }
        catch
        {
            // ignored
        }

        // The stats and input are passed on so that a calculator-generated name can take priority
        // over one joined from tech names.
        GenerateDesignation(root, registry, category, connectionId, calculationId, stats, calculation);

        // === Card display branch ===
        if (specDisplay == "card" && stats is not null && hasStats)
        {
            // The card title is the stored design name, as possibly just regenerated above, and
            // falls back to the feature's designation from the selected handles.
            var designName = ComponentDesignerUiFeature.DesignNameByConnection.GetValueOrDefault(connectionId, string.Empty);
            if (string.IsNullOrWhiteSpace(designName))
                designName = ComponentDesignerUiFeature.GenerateDesignation(registry, category, handles);

            // The card needs the "card" setting, calculated stats and stat groups. If any is
            // missing, it falls through to the classic text below.
            var cardChildren = ComponentSpecCardBuilder.Build(designName, categoryName, stats, statGroups!);
            SetSpecsContent(specsPanel, new List<WidgetDefinition>
            {
                new StackDefinition
                {
                    Orientation = "Vertical",
                    Width = "100%",
                    Classes = ["ps-spec-panel"],
                    Children = cardChildren
                }
            });
            return;
        }

        // === Classic text display ===
        var sb = new StringBuilder();

        // The classic text is chosen by priority: the no-stats message, then the category's specs
        // template, then one line per stat. Development cost and materials appear only in the
        // stat-line form.
        if (stats is null)
        {
            sb.AppendLine("Configure the component to see stats.");
        }
        else if (!string.IsNullOrWhiteSpace(template))
        {
            // Template output is colourised afterwards, so mineral names written in the template
            // text itself also get their CSS span.
            var rendered = RenderSpecsTemplate(template, stats);
            sb.Append(ColorizeMineralNames(rendered));
        }
        else if (hasStats)
        {
            foreach (var group in statGroups!)
            {
                foreach (var stat in group.Stats)
                {
                    // Each value is formatted with the stat's .NET format string. An invalid
                    // format falls back to "G" instead of failing.
                    var value = FormatStatValue(stats.Get(stat.Key), stat.Format);
                    var unit = string.IsNullOrWhiteSpace(stat.Unit) ? string.Empty : " " + stat.Unit;
                    // Val HTML-encodes the value and wraps it in the accent span. For example, a
                    // label "Mass", the value 12 and the unit "t" give "Mass <accent
                    // span>12</accent span> t".
                    sb.AppendLine($"{stat.Label} {Val(value)}{unit}");
                }
            }

            if (developmentCost > 0)
            {
                // For example, a cost of 2,500,000 is shown as "2.5M RP", and a cost of 8000 goes
                // through FormatHelper.FormatInteger.
                sb.AppendLine($"Development Cost {Val(FormatLargeNumber(developmentCost))} RP");
            }

            RenderMaterialsSection(sb, stats);
        }

        // TrimEnd removes the final newline left by AppendLine. The label's AllowHtml lets the
        // spans render.
        SetSpecsContent(specsPanel, ClassicSpecsLabel(sb.ToString().TrimEnd()));
    }

    /// <summary>
    /// Resolves the preferred SPECS display mode from the player's user settings.
    /// Falls back to "classic" when no settings are available; an empty setting means "card".
    /// </summary>
    private static string ResolveSpecDisplay(IFeatureContext context, string connectionId)
    {
        try
        {
            // The user-settings service is found only when the context is also an
            // IFeatureServiceContext that exposes services. Any exception while reading settings
            // also yields "classic".
            var settingsService = (context as IFeatureServiceContext)?.Services?
                .GetService(typeof(IUserSettingsService)) as IUserSettingsService;
            if (settingsService is null)
                return "classic";
            // Without a network service, the settings are looked up with an empty player id.
            var playerId = context.Network?.GetPlayerId(connectionId) ?? string.Empty;
            var settings = settingsService.GetInterfaceSettings(playerId);
            return string.IsNullOrWhiteSpace(settings.SpecDisplay) ? "card" : settings.SpecDisplay;
        }
        catch
        {
            return "classic";
        }
    }

    /// <summary>
    /// Every message and all classic text share the id "designer_specs_text" and allow HTML, so
    /// markup produced by Val and the mineral colouring renders rather than showing as text.
    /// </summary>
    private static LabelDefinition ClassicSpecsLabel(string text) =>
        new LabelDefinition
        {
            Id = "designer_specs_text",
            Text = text,
            AllowHtml = true,
            Classes = ["designer-specs"],
            Width = "100%"
        };

    /// <summary>
    /// Both overloads replace the panel's children entirely, so content from the asset or from an
    /// earlier mode never stays next to the new content.
    /// </summary>
    private static void SetSpecsContent(PanelDefinition container, List<WidgetDefinition> children)
    {
        container.Children = children;
    }

    private static void SetSpecsContent(PanelDefinition container, WidgetDefinition single)
    {
        container.Children = [single];
    }

    /// <summary>
    /// Sets the create button's enabled state and status text from CanCreateDesign. It also shows
    /// category-specific extra buttons and mirrors the two stored checkbox toggles into their
    /// checkboxes.
    /// </summary>
    internal void PopulateActionButtons(WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        // This single result drives the create button, the status label and the instant button, so
        // they always agree.
        var canCreate = CanCreateDesign(context, connectionId);

        if (WidgetUtils.FindById(root, "designer_create_button") is ButtonDefinition createButton)
        {
            createButton.IsEnabled = canCreate;
        }

        if (WidgetUtils.FindById(root, "designer_create_status_label") is LabelDefinition statusLabel)
        {
            // Clearing Classes to null here makes PatchDesigner report a class change unless the
            // asset's label also has null classes.
            if (canCreate)
            {
                statusLabel.Text = string.Empty;
                statusLabel.Classes = null;
            }
            else
            {
                var categoryId = ComponentDesignerUiFeature.SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);
                if (string.IsNullOrWhiteSpace(categoryId))
                {
                    statusLabel.Text = "Select a category to create a design.";
                }
                else
                {
                    // This message covers every non-creatable state once a category is stored,
                    // including the case where no slot is selected at all.
                    statusLabel.Text = "Prerequisites not met: all selected technologies must be researched.";
                }
                statusLabel.Classes = ["ps-text-warning"];
            }
        }

        // The buttons below are shown by exact, case-sensitive comparison with fixed category ids.
        var categoryId2 = ComponentDesignerUiFeature.SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);
        if (WidgetUtils.FindById(root, "designer_missile_button") is ButtonDefinition missileButton)
        {
            missileButton.IsVisible = categoryId2 == "Core:MissileLaunchers";
        }
        if (WidgetUtils.FindById(root, "designer_turret_button") is ButtonDefinition turretButton)
        {
            turretButton.IsVisible = IsWeaponCategory(categoryId2);
        }
        if (WidgetUtils.FindById(root, "designer_gu_button") is ButtonDefinition guButton)
        {
            guButton.IsVisible = categoryId2 == "Core:NewSpecies";
        }
        if (WidgetUtils.FindById(root, "designer_sm_instant_button") is ButtonDefinition smInstantButton)
        {
            // Visibility follows the connection's space master mode, while enabled uses the same
            // check as the create button.
            smInstantButton.IsVisible = SpaceMasterModeState.IsSpaceMasterMode(connectionId);
            smInstantButton.IsEnabled = canCreate;
        }

        if (WidgetUtils.FindById(root, "designer_show_next_tech") is CheckboxDefinition nextTechCheckbox)
        {
            nextTechCheckbox.IsChecked = ComponentDesignerUiFeature.ShowNextTechByConnection.GetValueOrDefault(connectionId, false);
        }

        if (WidgetUtils.FindById(root, "designer_no_name_update") is CheckboxDefinition noNameUpdateCheckbox)
        {
            noNameUpdateCheckbox.IsChecked = ComponentDesignerUiFeature.NoNameUpdateByConnection.GetValueOrDefault(connectionId, false);
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against a fixed list that includes both plural and singular
    /// spellings. Any other id, including an empty one, is false.
    /// </summary>
    private static bool IsWeaponCategory(string categoryId) => categoryId switch
    {
        "Core:Lasers" => true,
        "Core:RailGuns" => true,
        "Core:MissileLaunchers" => true,
        "Core:PlasmaCartridges" => true,
        "Core:ParticleBeams" => true,
        "Core:Railgun" or "Core:ParticleBeam" or "Core:PlasmaCarronade" => true,
        "Core:FireControl" => true,
        "Core:CIWS" => true,
        _ => false
    };

    /// <summary>
    /// A design can be created only if a category is stored, HasAnySelection accepts the handles,
    /// and the world reports those handles' prerequisites as researched. The checks stop at the
    /// first failure.
    /// </summary>
    internal static bool CanCreateDesign(IFeatureContext context, string connectionId)
    {
        // The all-unselected default means a connection with no stored handles fails the selection
        // check rather than throwing.
        var categoryId = ComponentDesignerUiFeature.SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);
        var techHandles = ComponentDesignerUiFeature.SelectedTechHandlesByConnection.GetValueOrDefault(connectionId, new[] { -1, -1, -1, -1, -1, -1, -1, -1 });

        if (string.IsNullOrWhiteSpace(categoryId))
            return false;

        if (!ComponentDesignerUiFeature.HasAnySelection(connectionId, techHandles))
            return false;

        return ComponentDesignerUiFeature.ArePrerequisitesResearched(context.World, context.Registry, techHandles);
    }

    /// <summary>
    /// Shows "Notes: " followed by the category's note field. A missing category, an unknown
    /// category or a blank note hides both the label and its glass panel and clears the text.
    /// </summary>
    internal void PopulateNotes(WidgetDefinition root, IGameRegistry registry, string connectionId)
    {
        var notesLabel = WidgetUtils.FindById(root, "designer_notes_label") as LabelDefinition;
        if (notesLabel is null)
            return;

        var notesPanel = WidgetUtils.FindById(root, "designer_notes_glass") as PanelDefinition;
        var categoryId = ComponentDesignerUiFeature.SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);

        if (string.IsNullOrWhiteSpace(categoryId))
        {
            notesLabel.Text = string.Empty;
            notesLabel.IsVisible = false;
            if (notesPanel is not null)
                notesPanel.IsVisible = false;
            return;
        }

        var category = ResearchRegistry.GetCategoryHandle(registry, categoryId);
        if (category < 0)
        {
            notesLabel.Text = string.Empty;
            notesLabel.IsVisible = false;
            if (notesPanel is not null)
                notesPanel.IsVisible = false;
            return;
        }

        var noteField = ResearchRegistry.GetNoteField(registry, category);
        if (string.IsNullOrWhiteSpace(noteField))
        {
            notesLabel.Text = string.Empty;
            notesLabel.IsVisible = false;
            if (notesPanel is not null)
                notesPanel.IsVisible = false;
            return;
        }

        // The glass panel is optional; the label alone is enough for the note to be shown.
        notesLabel.Text = $"Notes: {noteField}";
        notesLabel.IsVisible = true;
        if (notesPanel is not null)
            notesPanel.IsVisible = true;
    }

    /// <summary>
    /// Builds a horizontal radio group from the category's semicolon-separated flags. Each choice's
    /// value is its position, and "core.designer_set_radio" is sent on change. The count from the
    /// config only needs to be positive; the number of items comes from the split.
    /// </summary>
    private void PopulateRadioPanel(WidgetDefinition root, IGameRegistry registry, int categoryHandle, string connectionId)
    {
        var radioPanel = WidgetUtils.FindById(root, "designer_radio_panel") as PanelDefinition;
        if (radioPanel is null)
            return;

        var (selectCount, flags) = ResearchRegistry.GetRadioConfig(registry, categoryHandle);
        if (selectCount <= 0 || string.IsNullOrWhiteSpace(flags))
        {
            radioPanel.Children = [];
            radioPanel.IsVisible = false;
            return;
        }

        // Splitting trims entries and drops empty ones. For example, "Small; Large;" gives two
        // items, with the values "0" and "1".
        var choices = flags.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (choices.Length == 0)
        {
            radioPanel.Children = [];
            radioPanel.IsVisible = false;
            return;
        }

        var radioSelection = ComponentDesignerUiFeature.RadioSelectionByConnection.GetValueOrDefault(connectionId, 0);
        var items = new List<RadioGroupItemDefinition>();
        for (var i = 0; i < choices.Length; i++)
        {
            items.Add(new RadioGroupItemDefinition
            {
                Label = choices[i],
                Value = i.ToString()
            });
        }

        // An out-of-range stored selection is shown as "0", but the stored value itself is not
        // changed, so the calculation still receives the old number.
        string? selectedValue = radioSelection >= 0 && radioSelection < choices.Length
            ? radioSelection.ToString()
            : "0";

        radioPanel.Children =
        [
            new RadioGroupDefinition
            {
                Label = "Configuration",
                Items = items,
                SelectedValue = selectedValue,
                Command = "core.designer_set_radio",
                Orientation = "Horizontal"
            }
        ];
        // Visibility is set explicitly on both paths, which PatchDesigner sends whenever it
        // differs from the asset.
        radioPanel.IsVisible = true;
    }

    /// <summary>
    /// Writes a design name into the input and into stored state, unless the no-name-update toggle
    /// is on. A name from DesignNameGenerator is preferred when a calculation id, stats and input
    /// are all present and the result is not blank. Otherwise the name is built from the names of
    /// the selected techs.
    /// </summary>
    private void GenerateDesignation(WidgetDefinition root, IGameRegistry registry, int categoryHandle, string connectionId, string? calculationId = null, ComponentStats? stats = null, CalculationInput? calcInput = null)
    {
        var designInput = WidgetUtils.FindById(root, "designer_design_name_input");

        // With the toggle on, both the input value set from stored state and the stored name are
        // left untouched.
        var noNameUpdate = ComponentDesignerUiFeature.NoNameUpdateByConnection.GetValueOrDefault(connectionId, false);
        if (noNameUpdate)
            return;

        // Prefer a calculator-generated name when calculated stats are available
        if (!string.IsNullOrWhiteSpace(calculationId) && stats is not null && calcInput is not null)
        {
            var generatedName = DesignNameGenerator.Generate(calculationId, stats, registry, calcInput);
            if (!string.IsNullOrWhiteSpace(generatedName))
            {
                if (designInput is InputDefinition didg)
                    didg.Value = generatedName;
                ComponentDesignerUiFeature.DesignNameByConnection[connectionId] = generatedName;
                return;
            }
        }

        // Handles are taken in slot order and unselected slots are skipped, so the order of the
        // names follows the dropdown order.
        var handles = ComponentDesignerUiFeature.SelectedTechHandlesByConnection.GetValueOrDefault(connectionId, new[] { -1, -1, -1, -1, -1, -1, -1, -1 });
        var techNames = new List<string>();
        foreach (var handle in handles)
        {
            if (handle >= 0)
            {
                var name = TechnologyRegistry.GetTechName(registry, handle);
                if (!string.IsNullOrWhiteSpace(name))
                    techNames.Add(name);
            }
        }

        // With no resolvable tech names, only the input is cleared. The stored design name keeps
        // its previous value.
        if (techNames.Count == 0)
        {
            if (designInput is InputDefinition din)
                din.Value = string.Empty;
            return;
        }

        // The naming type selects how names are joined. With the names [A, B, C, D]: 1 gives "A B
        // C D", 2 gives "A-B-C-D", 3 gives "A", and 4 gives "A B (C, D)". Any other value joins
        // with spaces.
        var namingCategory = ResearchRegistry.GetCompanyNameType(registry, categoryHandle);
        var modifier = namingCategory switch
        {
            1 => string.Join(" ", techNames),
            2 => string.Join("-", techNames),
            3 => techNames[0],
            4 => techNames.Count <= 2
                ? string.Join(" ", techNames)
                : $"{techNames[0]} {techNames[1]} ({string.Join(", ", techNames.Skip(2))})",
            _ => string.Join(" ", techNames)
        };

        var designName = $"{modifier}";
        if (designInput is InputDefinition did3)
            did3.Value = designName;
        ComponentDesignerUiFeature.DesignNameByConnection[connectionId] = designName;
    }

    private HashSet<int> GetUnlockedTechHandles(IFeatureContext context, IGameRegistry registry)
    {
        try
        {
            // This returns the effective unlocked set for the current world. Any exception yields
            // an empty set instead.
            return TechnologyUnlockState.GetEffectiveUnlockedTechnologies(context.World, registry);
        }
        catch
        {
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// Wraps an HTML-encoded value in the accent-coloured span used for every number in the specs
    /// text.
    /// </summary>
    private static string Val(string value) => $"<span class=\"ps-text-accent\">{Encode(value)}</span>";

    /// <summary>
    /// The ampersand is replaced first, so the entities added for the angle brackets are not
    /// escaped a second time. A null value becomes an empty string.
    /// </summary>
    private static string Encode(string value) =>
        value?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") ?? "";

    /// <summary>
    /// Formats with the invariant culture. A blank format gives "G", and a format string that
    /// throws falls back to "G". For example, 3.14159 with "F1" gives "3.1".
    /// </summary>
    private static string FormatStatValue(double value, string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return value.ToString("G", CultureInfo.InvariantCulture);

        try
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
        catch
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Abbreviates large values to three significant digits: 1,234,567,890 gives "1.23B", 1,500,000
    /// gives "1.5M" and 12,345 gives "12.3K". Values below 10,000, and negative values, go to
    /// FormatHelper.FormatInteger.
    /// </summary>
    private static string FormatLargeNumber(double value)
    {
        if (value >= 1_000_000_000)
            return $"{value / 1_000_000_000:G3}B";
        if (value >= 1_000_000)
            return $"{value / 1_000_000:G3}M";
        if (value >= 10_000)
            return $"{value / 1_000:G3}K";
        return FormatHelper.FormatInteger(value);
    }

    /// <summary>
    /// Copies the template character by character and replaces each balanced {token} with
    /// ResolveTemplateToken's result. A null result removes the token. An unmatched opening brace
    /// is copied literally, and a lone closing brace is copied as normal text.
    /// </summary>
    internal static string RenderSpecsTemplate(string template, ComponentStats stats)
    {
        var sb = new StringBuilder(template.Length);
        var i = 0;
        while (i < template.Length)
        {
            if (template[i] == '{')
            {
                // Matching counts nesting, so a conditional token can contain its own tokens. For
                // example, in "{heat?Heat {heat}}" the outer token ends at the last brace.
                var end = FindMatchingBrace(template, i + 1);
                if (end < 0)
                {
                    sb.Append(template[i]);
                    i++;
                    continue;
                }

                // The content excludes both braces. For example, "{power:large}" passes
                // "power:large".
                var content = template[(i + 1)..end];
                var result = ResolveTemplateToken(content, stats);
                if (result is not null)
                    sb.Append(result);

                // Scanning resumes after the closing brace, so the token's inner text is never
                // copied as literal text.
                i = end + 1;
            }
            else
            {
                sb.Append(template[i]);
                i++;
            }
        }

        // The trailing whitespace is trimmed here too, so conditional inner templates also lose
        // their trailing whitespace.
        return sb.ToString().TrimEnd();
    }

    private static int FindMatchingBrace(string template, int start)
    {
        // The scan starts just after the opening brace, with that brace already counted, and
        // returns -1 if the depth never reaches zero.
        var depth = 1;
        for (var i = start; i < template.Length; i++)
        {
            if (template[i] == '{') depth++;
            else if (template[i] == '}')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Resolves one token's content. The first question mark makes it conditional: if the stat
    /// before it is zero or less, nothing is shown; otherwise the rest is rendered as a nested
    /// template. Without a question mark, the token is a stat key with an optional format after the
    /// first colon.
    /// </summary>
    private static string? ResolveTemplateToken(string token, ComponentStats stats)
    {
        // Conditional: prop?inner-template
        var q = token.IndexOf('?');
        if (q >= 0)
        {
            // Example: "armor?Armor {armor}" with armor 0 returns null. With armor 3, it renders
            // "Armor " followed by the accent-wrapped 3.
            if (stats.Get(token[..q]) <= 0)
                return null;
            return RenderSpecsTemplate(token[(q + 1)..], stats);
        }

        // {prop:format}
        var colon = token.IndexOf(':');
        // Only the first colon splits the token, so a format such as "0:00" stays intact after the
        // key.
        var key = colon >= 0 ? token[..colon] : token;
        var format = colon >= 0 ? token[(colon + 1)..] : null;
        var value = stats.Get(key);

        // "large" is a custom format handled by FormatLargeNumber. Any other text is passed to
        // double.ToString as a .NET format string.
        if (format == "large")
            return Val(FormatLargeNumber(value));

        if (format is not null)
            return Val(value.ToString(format, CultureInfo.InvariantCulture));

        // Without a format, whole values print as integers and others in full. For example, 3.0
        // becomes "3" and 2.75 becomes "2.75".
        var str = value == Math.Floor(value)
            ? ((int)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);
        return Val(str);
    }

    /// <summary>
    /// Wraps known mineral names in a span with a mineral-specific CSS class.
    /// </summary>
    private static string ColorizeMineralNames(string text)
    {
        // This is a plain, case-sensitive substring replacement in list order, so any text
        // containing a mineral name, including a longer word, gets the span.
        string[] minerals = ["Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide", "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"];
        foreach (var mineral in minerals)
        {
            var cssClass = $"ps-mineral--{mineral.ToLowerInvariant()}";
            // The CSS class is the lower-cased name, so "Sorium" becomes "ps-mineral--sorium".
            text = text.Replace(mineral, $"<span class=\"{cssClass}\">{mineral}</span>");
        }
        return text;
    }

    /// <summary>
    /// Appends a "Materials Required" section with one line per material whose quantity is
    /// positive, each name in its mineral span and each amount in the accent span. The section is
    /// left out entirely when every quantity is zero or less.
    /// </summary>
    private static void RenderMaterialsSection(StringBuilder sb, ComponentStats stats)
    {
        // The keys and names are parallel arrays matched by index, so both must keep the same
        // length and order.
        string[] keys = ["mat_duranium", "mat_neutronium", "mat_corbomite", "mat_tritanium", "mat_boronide",
                         "mat_mercassium", "mat_vendarite", "mat_sorium", "mat_uridium", "mat_corundium", "mat_gallicite"];
        string[] names = ["Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide",
                          "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"];

        // The first pass only decides whether the heading is needed, so an all-zero stat set adds
        // no blank line.
        var hasAny = false;
        for (var i = 0; i < keys.Length; i++)
        {
            if (stats.Get(keys[i]) > 0)
            {
                hasAny = true;
                break;
            }
        }
        if (!hasAny) return;

        sb.AppendLine();
        sb.AppendLine("Materials Required");
        for (var i = 0; i < keys.Length; i++)
        {
            var qty = stats.Get(keys[i]);
            if (qty <= 0) continue;
            // For example, 12,000 Duranium is written as "12K", while 800 goes through
            // FormatHelper.FormatInteger.
            var formatted = qty >= 10_000 ? FormatLargeNumber(qty) : FormatHelper.FormatInteger(qty);
            var cssClass = $"ps-mineral--{names[i].ToLowerInvariant()}";
            sb.AppendLine($"<span class=\"{cssClass}\">{Encode(names[i])}</span> {Val(formatted)}");
        }
    }
}
