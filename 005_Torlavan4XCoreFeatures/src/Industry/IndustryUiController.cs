/*
 * Builds the industry screen of colony management from world state each time it is populated. It
 * produces the buildable-project tree, the per-category capacity header and the production queue
 * grid, and it sets the text, enabled state and visibility of the screen's buttons, inputs and
 * modals. PopulateIndustry is the entry point: it works on the shared UI state by reference,
 * clears selections that no longer resolve, then calls the tree, header and queue builders in that
 * order and finishes the remaining widgets. Queue items are gathered per colony, grouped by
 * production category with a summary entry ahead of each group, and given capacity shares in queue
 * order. Mineral costs of templates, component and ordnance designs and ship classes become tuples
 * keyed by resource handle, which are compared with colony stockpiles minus their reserves.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Data;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SpaceMaster;
using Torlavan4X.Core.Features._Shared;
using System.Globalization;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Industry;

public sealed class IndustryUiController
{
    /// <summary>
    /// One row of the grouped queue view. A summary entry (IsSummary true) marks the start of a
    /// category group, has an invalid ItemId and a default Item, and is the only kind that carries
    /// UnusedCapacityPercent. An item entry carries the queue entity id and a copy of its
    /// component, and leaves UnusedCapacityPercent at its default of zero.
    /// </summary>
    internal readonly record struct IndustryQueueDisplayEntry(
        bool IsSummary,
        ProductionCategory GroupCategory,
        EntityId ItemId,
        IndustryQueueItemComponent Item,
        double UnusedCapacityPercent);

    /// <summary>
    /// Supplies templates by id plus resource handles and display names for resource ids. Every
    /// instance method that builds cost lists or tree nodes reads through it.
    /// </summary>
    private readonly IndustryTemplateProvider _templates;
    /// <summary>
    /// The position of each id here is the index used to read a design's MaterialCosts buffer, so
    /// index 0 is read as duranium and index 10 as gallicite. Changing the order changes which
    /// mineral every ordnance and component cost is charged to.
    /// </summary>
    private static readonly string[] MineralResourceIds = new[]
        {
            "p4x.duranium",
            "p4x.neutronium",
            "p4x.corbomite",
            "p4x.tritanium",
            "p4x.boronide",
            "p4x.mercassium",
            "p4x.vendarite",
            "p4x.sorium",
            "p4x.uridium",
            "p4x.corundium",
            "p4x.gallicite"
        };

    /// <summary>
    /// Case-insensitive map from resource id to the lowercase mineral name shown in tooltips. Ids
    /// not listed fall back to the id with its "p4x." prefix removed.
    /// </summary>
    private static readonly Dictionary<string, string> ResourceIdToMineralName =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["p4x.duranium"] = "duranium",
            ["p4x.neutronium"] = "neutronium",
            ["p4x.corbomite"] = "corbomite",
            ["p4x.tritanium"] = "tritanium",
            ["p4x.boronide"] = "boronide",
            ["p4x.mercassium"] = "mercassium",
            ["p4x.vendarite"] = "vendarite",
            ["p4x.sorium"] = "sorium",
            ["p4x.uridium"] = "uridium",
            ["p4x.corundium"] = "corundium",
            ["p4x.gallicite"] = "gallicite"
        };

    /// <summary>
    /// 365 days × 86,400 seconds. It turns per-second production rates into yearly figures: 0.001
    /// BP/s × 31,536,000 = 31,536 BP per year.
    /// </summary>
    internal const double SecondsPerYear = 31_536_000.0;
    /// <summary>
    /// Sets the order of category groups in the queue grid and the keys of the per-category
    /// allocation tables. Conversion is absent because queue items of that category are grouped
    /// under Construction.
    /// </summary>
    internal static readonly ProductionCategory[] QueueDisplayCategoryOrder =
    {
        ProductionCategory.Construction,
        ProductionCategory.Ordnance,
        ProductionCategory.Fighter,
        ProductionCategory.Refinery,
        ProductionCategory.Maintenance
    };
    private const double ColonyLowFuelWarningThresholdLitres = 0.0;
    private const double FuelAutoEnableSoriumThreshold = 5000.0;

    public IndustryUiController(IndustryTemplateProvider templates)
    {
        // A null provider is rejected here, so later calls through _templates need no null check.
        _templates = templates ?? throw new ArgumentNullException(nameof(templates));
    }

    /// <summary>
    /// Rebuilds the whole industry screen for the selected colony. Selections that no longer match
    /// an available design, class or queue item are cleared in the shared state first, so the tree,
    /// header, queue and buttons built afterwards see one consistent selection. Modal bodies such
    /// as the cancel text are written back into the state.
    /// </summary>
    public void PopulateIndustry(WidgetDefinition root, IWorld world)
    {
        // A ref local, so clearing selections and setting flags below changes the stored UI state
        // and not a copy. The tree, header and queue helpers receive it as a parameter and only
        // read from it.
        ref var state = ref ColonyManagementUiStateAccessor.EnsureState(world);
        var selectedColony = state.SelectedColonyId != EntityId.Invalid ? world.GetEntity(state.SelectedColonyId) : null;
        var raceId = selectedColony != null && selectedColony.Has<ColonyComponent>()
            ? selectedColony.Get<ColonyComponent>().OwnerRaceId
            : EntityId.Invalid;
        // With no colony selected these lists are empty, which makes the checks below clear any
        // stored ordnance, component or ship class selection.
        var raceOrdnanceDesigns = state.SelectedColonyId == EntityId.Invalid
            ? Array.Empty<OrdnanceDesignerUiFeature.OrdnanceDesignRecord>()
            : OrdnanceDesignerUiFeature.GetRaceDesigns(world, raceId)
                .Where(static row => row.Status.State == DesignState.Available)
                .ToArray();
        // Unlike the ordnance list, which is filtered by the colony owner's race, the component
        // and class lists come from registry calls that receive only the world.
        var raceComponentDesigns = state.SelectedColonyId == EntityId.Invalid
            ? Array.Empty<(EntityId, ComponentDesign)>()
            : ComponentDesignRegistry.GetAvailableForIndustry(world).ToArray();
        var fighterClasses = state.SelectedColonyId == EntityId.Invalid
            ? Array.Empty<(EntityId Id, ShipClass ShipClass, ClassBuildCost BuildCost)>()
            : ClassComponentRegistry.GetAvailableFighterClassesForIndustry(world).ToArray();
        var stationClasses = state.SelectedColonyId == EntityId.Invalid
            ? Array.Empty<(EntityId Id, ShipClass ShipClass, ClassBuildCost BuildCost)>()
            : ClassComponentRegistry.GetAvailableStationClassesForIndustry(world).ToArray();

        var selectedOrdnanceDesignId = state.SelectedIndustryOrdnanceDesignId.Id;
        var selectedComponentDesignId = state.SelectedIndustryComponentDesignId.Id;
        var selectedShipClassId = state.SelectedIndustryShipClassId.Id;
        // A colony counts as having a spaceport only when its capacity component reports at least
        // one; without the component the answer is false.
        var hasSpaceport = selectedColony != null
                           && selectedColony.Has<ColonyIndustryCapacityComponent>()
                           && selectedColony.Get<ColonyIndustryCapacityComponent>().SpaceportCount > 0;
        // A stored ordnance selection survives only if its id is still among the available designs
        // of the colony's race. The comparison uses the numeric id alone, so generation is
        // ignored.
        if (state.SelectedIndustryOrdnanceDesignId.Id > 0 && !raceOrdnanceDesigns.Any(row => row.Id.Id == selectedOrdnanceDesignId))
        {
            state.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
            selectedOrdnanceDesignId = EntityId.Invalid.Id;
        }
        // Same rule for component designs: a selection not in the current available list is reset
        // to the invalid id.
        if (state.SelectedIndustryComponentDesignId.Id > 0 && !raceComponentDesigns.Any(row => row.Item1.Id == selectedComponentDesignId))
        {
            state.SelectedIndustryComponentDesignId = EntityId.Invalid;
            selectedComponentDesignId = EntityId.Invalid.Id;
        }
        // A ship class selection is kept if it is a fighter class, or if it is a station class and
        // the colony has a spaceport. For example, a selected station class on a colony without a
        // spaceport is cleared here.
        if (state.SelectedIndustryShipClassId.Id > 0 &&
            !fighterClasses.Any(row => row.Item1.Id == selectedShipClassId))
        {
            if (!hasSpaceport || !stationClasses.Any(row => row.Item1.Id == selectedShipClassId))
            {
                state.SelectedIndustryShipClassId = EntityId.Invalid;
                selectedShipClassId = EntityId.Invalid.Id;
            }
        }

        // Recomputed on each pass from the template flag and the three ids after the clearing
        // above, so a cleared design no longer counts as a selected project.
        state.IndustryProjectSelected =
            state.IndustryTemplateSelected ||
            state.SelectedIndustryOrdnanceDesignId.Id > 0 ||
            state.SelectedIndustryComponentDesignId.Id > 0 ||
            state.SelectedIndustryShipClassId.Id > 0;

        // A selected queue item must still exist, still carry a queue component and belong to the
        // selected colony; otherwise the selection and the cancel modal are dropped.
        if (state.SelectedIndustryQueueItemId != EntityId.Invalid)
        {
            var selectedQueueItem = world.GetEntity(state.SelectedIndustryQueueItemId);
            if (selectedQueueItem == null || !selectedQueueItem.Has<IndustryQueueItemComponent>())
            {
                state.SelectedIndustryQueueItemId = EntityId.Invalid;
                state.IndustryQueueItemSelected = false;
                state.IndustryCancelModalVisible = false;
            }
            else
            {
                var queueComponent = selectedQueueItem.Get<IndustryQueueItemComponent>();
                // Switching colonies leaves the old queue item id in state, and this check stops
                // it from driving the buttons of another colony's queue.
                if (queueComponent.ColonyId != state.SelectedColonyId)
                {
                    state.SelectedIndustryQueueItemId = EntityId.Invalid;
                    state.IndustryQueueItemSelected = false;
                    state.IndustryCancelModalVisible = false;
                }
                else
                {
                    state.IndustryQueueItemSelected = true;
                }
            }
        }
        else
        {
            // With no queue item selected, the selected flag mirrors the fuel/MSP production row
            // selection, which enables the pause button for those rows, and both modals are
            // closed.
            state.IndustryQueueItemSelected = state.ProductionRowSelected;
            state.IndustryCancelModalVisible = false;
            state.IndustryModifyModalVisible = false;
        }

        // The header builder adds default fuel and MSP components to the colony when they are
        // missing, so the pause-button reads of those components further down find them on a
        // colony with industry capacity.
        PopulateIndustryTree(root, world, state);
        PopulateIndustryHeader(root, world, state);
        PopulateIndustryQueue(root, world, state);

        // The pause button has two roles. For a selected production row it starts or stops fuel or
        // MSP output; otherwise it pauses or resumes the selected queue item.
        if (WidgetUtils.FindById(root, "btn_industry_queue_pause") is ButtonDefinition pauseButton)
        {
            var selectedRow = state.SelectedProductionRow.ToString();
            // A production row other than "fuel" or "msp" leaves the button enabled and keeps
            // whatever text it already had.
            if (state.ProductionRowSelected && !string.IsNullOrEmpty(selectedRow))
            {
                pauseButton.IsEnabled = true;
                // The label shows the action the toggle would take: "Stop Fuel" while the colony's
                // fuel production flag is set, "Start Fuel" when it is clear or the component is
                // absent.
                if (selectedRow == "fuel")
                {
                    var fuelEntity = world.GetEntity(state.SelectedColonyId);
                    var isActive = fuelEntity != null
                                   && fuelEntity.Has<ColonyFuelReserves>()
                                   && fuelEntity.Get<ColonyFuelReserves>().FuelProductionEnabled;
                    pauseButton.Text = isActive ? "Stop Fuel" : "Start Fuel";
                }
                else if (selectedRow == "msp")
                {
                    var mspEntity = world.GetEntity(state.SelectedColonyId);
                    var isActive = mspEntity != null
                                   && mspEntity.Has<ColonyMSPStockpile>()
                                   && mspEntity.Get<ColonyMSPStockpile>().MSPProductionEnabled;
                    pauseButton.Text = isActive ? "Stop MSP" : "Start MSP";
                }
            }
            else
            {
                // For queue items the text follows the item's paused flag, falling back to "Pause"
                // when the entity cannot be read.
                pauseButton.IsEnabled = state.IndustryQueueItemSelected;
                pauseButton.Text = "Pause";
                if (state.IndustryQueueItemSelected && state.SelectedIndustryQueueItemId != EntityId.Invalid)
                {
                    var selectedQueueItem = world.GetEntity(state.SelectedIndustryQueueItemId);
                    if (selectedQueueItem != null && selectedQueueItem.Has<IndustryQueueItemComponent>())
                    {
                        pauseButton.Text = selectedQueueItem.Get<IndustryQueueItemComponent>().IsPaused ? "Resume" : "Pause";
                    }
                }
            }
        }

        if (WidgetUtils.FindById(root, "btn_industry_queue_modify") is ButtonDefinition modifyButton)
        {
            // Modify and cancel apply to queue items only, so they stay disabled while a fuel or
            // MSP production row is selected.
            modifyButton.IsEnabled = state.IndustryQueueItemSelected && !state.ProductionRowSelected;
        }

        if (WidgetUtils.FindById(root, "btn_industry_queue_cancel") is ButtonDefinition cancelButton)
        {
            cancelButton.IsEnabled = state.IndustryQueueItemSelected && !state.ProductionRowSelected;
        }
        if (WidgetUtils.FindById(root, "btn_sm_fuel_apply") is ButtonDefinition smFuelApplyButton)
        {
            // Apply is enabled only while the typed text parses as an invariant-culture number
            // with optional thousands separators; "12,500" and "1.5e3" parse, while empty text or
            // "abc" does not.
            smFuelApplyButton.IsEnabled = double.TryParse(state.SmFuelEditInput.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture,
                out _);
        }
        if (WidgetUtils.FindById(root, "btn_sm_msp_apply") is ButtonDefinition smMspApplyButton)
        {
            smMspApplyButton.IsEnabled = double.TryParse(state.SmMspEditInput.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture,
                out _);
        }
        if (WidgetUtils.FindById(root, "input_sm_fuel") is InputDefinition smFuelInput)
        {
            // The inputs echo the stored edit text, so a rebuild does not lose what was typed.
            smFuelInput.Value = state.SmFuelEditInput.ToString();
        }
        if (WidgetUtils.FindById(root, "input_sm_msp") is InputDefinition smMspInput)
        {
            smMspInput.Value = state.SmMspEditInput.ToString();
        }

        // Reuses the lists built above, after stale selections were cleared, so the contextual add
        // row sees the same availability as the validation.
        PopulateContextualAddRow(
            root,
            world,
            state,
            ordnanceDesigns: raceOrdnanceDesigns,
            componentDesigns: raceComponentDesigns,
            fighterClasses: fighterClasses,
            stationClasses: stationClasses,
            hasSpaceport: hasSpaceport);

        if (WidgetUtils.FindById(root, "input_industry_modify_amount") is InputDefinition modifyAmountInput)
        {
            // The shown amount is clamped to 0–999,999. The stored value is not changed, so the
            // save check below can still reject an out-of-range amount that displays as 999999.
            modifyAmountInput.Value = Math.Clamp(state.IndustryModifyAmount, 0, 999_999).ToString();
        }

        if (WidgetUtils.FindById(root, "input_industry_modify_cap") is InputDefinition modifyCapInput)
        {
            // The cap is shown clamped to 0–100 percent with two decimals.
            modifyCapInput.Value = Torlavan.Api.UI.FormatHelper.FormatDecimal(
                Math.Clamp(state.IndustryModifyCapPercent, 0f, 100f), 2);
        }

        if (WidgetUtils.FindById(root, "btn_industry_modify_save") is ButtonDefinition modifySaveButton)
        {
            // Save needs an amount from 1 to 999,999 and a cap above 0 and at most 100. A cap of 0
            // or an amount of 1,000,000 disables it even though the inputs show clamped values.
            var modifyAmountValid = state.IndustryModifyAmount > 0 && state.IndustryModifyAmount <= 999_999;
            var modifyCapValid = state.IndustryModifyCapPercent > 0 && state.IndustryModifyCapPercent <= 100f;
            modifySaveButton.IsEnabled = state.IndustryModifyModalVisible &&
                                         state.IndustryQueueItemSelected &&
                                         modifyAmountValid &&
                                         modifyCapValid;
        }

        // The body text is rebuilt only while the modal is visible and a queue item is selected;
        // otherwise the previous body stays in state.
        if (WidgetUtils.FindById(root, "industry_cancel_modal") is ModalDefinition cancelModal)
        {
            cancelModal.IsVisible = state.IndustryCancelModalVisible;
            if (state.IndustryCancelModalVisible && state.SelectedIndustryQueueItemId != EntityId.Invalid)
            {
                var queueItem = world.GetEntity(state.SelectedIndustryQueueItemId);
                if (queueItem != null && queueItem.Has<IndustryQueueItemComponent>())
                {
                    var queued = queueItem.Get<IndustryQueueItemComponent>();
                    // The name is tried in order as a template, an ordnance design, a component
                    // design and a ship class. If none resolves, the raw template id string is
                    // shown.
                    var templateId = queued.TemplateId.ToString();
                    string itemName = templateId;
                    
                    if (_templates.TryGet(templateId, out var template))
                    {
                        itemName = template.Name;
                    }
                    else if (queued.OrdnanceDesignId.Id > 0 &&
                             TryResolveQueueOrdnanceDesign(world, queued.OrdnanceDesignId, out var ordnanceDesign))
                    {
                        itemName = ordnanceDesign.DisplayName;
                    }
                    else if (queued.ComponentDesignId.Id > 0 &&
                             TryResolveQueueComponentDesign(world, queued.ComponentDesignId, out _, out var componentDesign))
                    {
                        itemName = IndustryUiLabels.ResolveComponentDisplayName(componentDesign, queued.ComponentDesignId);
                    }
                    else if (queued.ShipClassId.Id > 0 &&
                             TryResolveQueueIndustryShipClass(
                                 world,
                                 queued.ShipClassId,
                                 out _,
                                 out var queueShipClass,
                                 out _))
                    {
                        itemName = IndustryUiLabels.ResolveShipClassDisplayName(queueShipClass, queued.ShipClassId);
                    }

                    // Written back into the shared state as a FixedString128 rather than set on a
                    // widget here.
                    state.IndustryCancelModalBody = (FixedString128)$"Remove {itemName} (x{queued.Amount}) from the queue?";
                }
                else
                {
                    // Fallback text when the selected queue entity has gone or lost its queue
                    // component.
                    state.IndustryCancelModalBody = (FixedString128)"This will remove the selected project from the queue.";
                }
            }
        }

        if (WidgetUtils.FindById(root, "industry_modify_modal") is ModalDefinition modifyModal)
        {
            modifyModal.IsVisible = state.IndustryModifyModalVisible;
        }

        if (WidgetUtils.FindById(root, "lbl_industry_add_modal_template") is LabelDefinition addModalTemplateLabel)
        {
            // The label shows an em dash for a blank template id, the template name when
            // registered, and the raw id otherwise.
            var addModalTemplateId = state.IndustryAddModalTemplateId.ToString();
            if (string.IsNullOrWhiteSpace(addModalTemplateId))
            {
                addModalTemplateLabel.Text = "Template: —";
            }
            else if (_templates.TryGet(addModalTemplateId, out var addModalTemplate))
            {
                addModalTemplateLabel.Text = $"Template: {addModalTemplate.Name}";
            }
            else
            {
                addModalTemplateLabel.Text = $"Template: {addModalTemplateId}";
            }
        }

        if (WidgetUtils.FindById(root, "input_industry_add_modal_amount") is InputDefinition addModalAmountInput)
        {
            // The add-modal inputs use the same clamping as the modify modal: amount 0–999,999 and
            // cap 0–100 with two decimals.
            addModalAmountInput.Value = Math.Clamp(state.IndustryAddModalAmount, 0, 999_999).ToString();
        }

        if (WidgetUtils.FindById(root, "input_industry_add_modal_cap") is InputDefinition addModalCapInput)
        {
            addModalCapInput.Value = Torlavan.Api.UI.FormatHelper.FormatDecimal(
                Math.Clamp(state.IndustryAddModalCapPercent, 0f, 100f), 2);
        }

        if (WidgetUtils.FindById(root, "industry_add_modal") is ModalDefinition addModal)
        {
            addModal.IsVisible = state.IndustryAddModalVisible;
        }

        if (WidgetUtils.FindById(root, "btn_industry_add_modal_add") is ButtonDefinition addModalAddButton)
        {
            // The modal add button needs a selected colony, a non-blank template id that is
            // registered and available for that colony, an amount of at least 1 after clamping,
            // and the modal to be visible.
            var colonyHasTemplateRequirements = state.SelectedColonyId != EntityId.Invalid;
            var modalColony = colonyHasTemplateRequirements
                ? world.GetEntity(state.SelectedColonyId)
                : null;
            var templateId = state.IndustryAddModalTemplateId.ToString();
            var templateIsAvailable = !string.IsNullOrWhiteSpace(templateId) &&
                                      _templates.TryGet(templateId, out var modalTemplate) &&
                                      IndustryTemplateAvailability.IsAvailableForColony(modalTemplate, modalColony);
            var modalAmountIsValid = Math.Clamp(state.IndustryAddModalAmount, 0, 999_999) >= 1;

            addModalAddButton.IsEnabled =
                state.IndustryAddModalVisible &&
                colonyHasTemplateRequirements &&
                templateIsAvailable &&
                modalAmountIsValid;
        }
    }

    /// <summary>
    /// Rebuilds the project tree from scratch: templates available to the colony, then component,
    /// ordnance, fighter and station entries, grouped into sections in the fixed section order.
    /// Sections left without children are not added, and the stored category filter narrows which
    /// entries appear.
    /// </summary>
    private void PopulateIndustryTree(WidgetDefinition root, IWorld world, ColonyManagementUiStateComponent state)
    {
        if (WidgetUtils.FindById(root, "industry_tree") is not TreeDefinition tree)
        {
            return;
        }

        // Nodes are cleared on each build, so selection and tooltips always reflect the current
        // world state.
        tree.Nodes ??= new List<TreeNodeDefinition>();
        tree.Nodes.Clear();
        // The search box and the tree show the stored filter, as the leaders tree does.
        tree.FilterText = state.IndustryTreeFilterText.ToString();
        if (WidgetUtils.FindById(root, "input_industry_tree_search") is InputDefinition searchInput)
        {
            searchInput.Value = tree.FilterText;
        }

        // The selected ids are read once here, after PopulateIndustry cleared stale ones, and
        // decide each node's IsSelected flag.
        var selectedTemplateId = state.SelectedIndustryTemplateId.ToString();
        var selectedComponentDesignId = state.SelectedIndustryComponentDesignId.Id;
        var selectedOrdnanceDesignId = state.SelectedIndustryOrdnanceDesignId.Id;
        var selectedShipClassId = state.SelectedIndustryShipClassId.Id;

        var selectedColony = state.SelectedColonyId != EntityId.Invalid ? world.GetEntity(state.SelectedColonyId) : null;
        // Templates not available for the selected colony are dropped, and the rest are ordered by
        // category rank and then by name without regard to case.
        var templates = _templates.GetAllTemplates()
            .Where(template => IndustryTemplateAvailability.IsAvailableForColony(template, selectedColony))
            .OrderBy(template => IndustryUiLabels.GetCategoryOrder(template.Category))
            .ThenBy(template => template.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Component designs, and the ordnance and class lists below, are sorted by display name
        // without regard to case so tree order is stable between rebuilds.
        var componentDesigns = ComponentDesignRegistry.GetAvailableForIndustry(world)
            .OrderBy(row => IndustryUiLabels.ResolveComponentDisplayName(row.Item2, row.Item1), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var colony = state.SelectedColonyId != EntityId.Invalid ? world.GetEntity(state.SelectedColonyId) : null;
        var raceId = colony != null && colony.Has<ColonyComponent>()
            ? colony.Get<ColonyComponent>().OwnerRaceId
            : EntityId.Invalid;
        // Ordnance designs are limited to the colony owner's race and to the Available state; with
        // no colony the list is empty.
        var raceOrdnanceDesigns = state.SelectedColonyId == EntityId.Invalid
            ? Array.Empty<OrdnanceDesignerUiFeature.OrdnanceDesignRecord>()
            : OrdnanceDesignerUiFeature.GetRaceDesigns(world, raceId)
                .Where(static row => row.Status.State == DesignState.Available)
                .OrderBy(row => IndustryUiLabels.ResolveOrdnanceDisplayName(row.Design, row.Id), StringComparer.OrdinalIgnoreCase)
                .ToArray();
        (EntityId Id, ShipClass ShipClass, ClassBuildCost BuildCost)[] fighterClasses = ClassComponentRegistry.GetAvailableFighterClassesForIndustry(world)
            .OrderBy(row => IndustryUiLabels.ResolveShipClassDisplayName(row.Item2, row.Item1), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        (EntityId Id, ShipClass ShipClass, ClassBuildCost BuildCost)[] stationClasses = ClassComponentRegistry.GetAvailableStationClassesForIndustry(world)
            .OrderBy(row => IndustryUiLabels.ResolveShipClassDisplayName(row.Item2, row.Item1), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Station classes are listed only when this is true.
        var hasSpaceport = colony != null
                           && colony.Has<ColonyIndustryCapacityComponent>()
                           && colony.Get<ColonyIndustryCapacityComponent>().SpaceportCount > 0;

        // The stored filter is trimmed and parsed as a ProductionCategory. Empty or unparseable
        // text gives null, and null means no filtering.
        var categoryFilter = state.SelectedIndustryCategoryFilter.ToString().Trim();
        var filterCategory = !string.IsNullOrEmpty(categoryFilter) && Enum.TryParse<ProductionCategory>(categoryFilter, out var parsedFilter)
            ? (ProductionCategory?)parsedFilter
            : null;

        foreach (var sectionName in IndustryUiLabels.BuildTreeSectionOrder)
        {
            // Section ids take the form "section:" plus the lowercased name, so they cannot clash
            // with template ids or the prefixed design ids.
            var section = new TreeNodeDefinition
            {
                Id = $"section:{sectionName.ToLowerInvariant()}",
                Text = sectionName,
                IsExpanded = true,
                Children = new List<TreeNodeDefinition>()
            };

            foreach (var template in templates)
            {
                // A template is placed in the section whose name matches its resolved section name
                // without regard to case. A template whose section is not in the order list
                // appears nowhere in the tree.
                if (!string.Equals(IndustryUiLabels.GetBuildTreeSection(template), sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The filter compares against the template's resolved category, so a template can
                // be hidden under a filter even while its section matches.
                if (filterCategory.HasValue && template.GetResolvedProductionCategory() != filterCategory.Value)
                {
                    continue;
                }

                // Available amounts are stock minus reserve for the selected colony, so a template
                // can be marked short while the raw stock looks large enough.
                var templateMinerals = ResolveTemplateMineralData(template.ResourceCosts, state.SelectedColonyId, world);
                var templateWealth = ResolveAvailableWealth(world);
                // Wealth cost is build points times the per-BP wealth rate; 200 BP at 0.5 gives
                // 100.
                var templateWealthCost = template.BpCost * template.WealthCostPerBp;
                // The 0.000001 tolerance keeps rounding noise from flagging a shortfall: 9.9999995
                // available against 10 required is not treated as short.
                var templateHasInsufficient = templateMinerals.Any(m => m.Available + 0.000001 < m.Required);

                // Clicking a template selects it, double-clicking queues it with default settings,
                // and the context menu opens the add modal for it; each command carries the
                // template id as payload.
                section.Children.Add(new TreeNodeDefinition
                {
                    Id = template.Id,
                    Text = template.Name,
                    TooltipChildren = IndustryTooltipBuilder.BuildTemplateTooltip(
                        template.Name,
                        IndustryUiLabels.GetTemplateSecondaryLabel(template),
                        template.BpCost,
                        templateWealthCost,
                        templateWealth,
                        template.Workers,
                        IndustryUiLabels.BuildCapacityText(template),
                        templateMinerals,
                        "Double-click to add project"),
                    TooltipSeverity = IndustryTooltipBuilder.GetSeverity(templateHasInsufficient),
                    IsSelected = string.Equals(template.Id, selectedTemplateId, StringComparison.OrdinalIgnoreCase),
                    ContextMenuItems = new List<MenuItemDefinition>
                    {
                        new()
                        {
                            Text = "Add...",
                            Command = "core.industry_open_add_modal",
                            CommandPayload = template.Id
                        }
                    },
                    Command = "core.industry_select_template",
                    CommandPayload = template.Id,
                    DoubleClickCommand = "core.industry_add_template_default",
                    DoubleClickPayload = template.Id
                });
            }

            // Component designs are added to the Production section under no filter or the
            // Construction filter.
            if (string.Equals(sectionName, "Production", StringComparison.OrdinalIgnoreCase))
            {
                if (!filterCategory.HasValue || filterCategory.Value == ProductionCategory.Construction)
                {
                    foreach (var designRow in componentDesigns)
                    {
                        var componentMaterialCosts = ResolveCostMineralData(
                            BuildComponentResourceCosts(designRow.Item2, designRow.Item1),
                            state.SelectedColonyId,
                            world);
                        var componentBpCost = ResolveComponentBpCost(designRow.Item2);
                        var componentAvailableWealth = ResolveAvailableWealth(world);
                        var componentHasInsufficient = componentMaterialCosts.Any(m => m.Available + 0.000001 < m.Required);
                        var displayName = IndustryUiLabels.ResolveComponentDisplayName(designRow.Item2, designRow.Item1);
                        // The "component:" prefix keeps these node ids apart from template ids and
                        // from ordnance, fighter and station ids that may share the same number.
                        section.Children.Add(new TreeNodeDefinition
                        {
                            Id = $"component:{designRow.Item1.Id}",
                            Text = displayName,
                            TooltipChildren = IndustryTooltipBuilder.BuildComponentTooltip(
                                displayName,
                                componentBpCost,
                                componentBpCost,
                                componentAvailableWealth,
                                componentMaterialCosts,
                                "Double-click to add project",
                                categoryDisplay: "Component"),
                            TooltipSeverity = IndustryTooltipBuilder.GetSeverity(componentHasInsufficient),
                            IsSelected = selectedComponentDesignId > 0 && selectedComponentDesignId == designRow.Item1.Id,
                            Command = "core.industry_select_component_design",
                            CommandPayload = designRow.Item1.Id
                        });
                    }
                }
            }

            // Unified Production: Show ordnance designs
            if (string.Equals(sectionName, "Production", StringComparison.OrdinalIgnoreCase))
            {
                // Ordnance designs appear under no filter, Construction or Ordnance, so the
                // Construction filter shows both components and ordnance.
                if (!filterCategory.HasValue || filterCategory.Value == ProductionCategory.Construction || filterCategory.Value == ProductionCategory.Ordnance)
                {
                    foreach (var designRow in raceOrdnanceDesigns)
                    {
                        var ordnanceMaterialCosts = ResolveCostMineralData(
                            BuildOrdnanceResourceCosts(designRow.Design),
                            state.SelectedColonyId,
                            world);
                        var ordnanceAvailableWealth = ResolveAvailableWealth(world);
                        var ordnanceHasInsufficient = ordnanceMaterialCosts.Any(m => m.Available + 0.000001 < m.Required);
                        section.Children.Add(new TreeNodeDefinition
                        {
                            Id = $"ordnance:{designRow.Id.Id}",
                            Text = IndustryUiLabels.ResolveOrdnanceDisplayName(designRow.Design, designRow.Id),
                            TooltipChildren = IndustryTooltipBuilder.BuildComponentTooltip(
                                $"{IndustryUiLabels.ResolveOrdnanceDisplayName(designRow.Design, designRow.Id)}",
                                designRow.Design.Cost,
                                designRow.Design.Cost,
                                ordnanceAvailableWealth,
                                ordnanceMaterialCosts,
                                "Double-click to add project",
                                categoryDisplay: "Ordnance"),
                            TooltipSeverity = IndustryTooltipBuilder.GetSeverity(ordnanceHasInsufficient),
                            IsSelected = selectedOrdnanceDesignId > 0 && selectedOrdnanceDesignId == designRow.Id.Id,
                            Command = "core.industry_select_ordnance_design",
                            CommandPayload = designRow.Id.Id
                        });
                    }
                }
            }

            // Unified Production: Show fighter classes
            if (string.Equals(sectionName, "Production", StringComparison.OrdinalIgnoreCase))
            {
                // Fighter classes appear only under no filter or the Fighter filter, and their BP
                // cost comes from the class entity's stats rather than the build-cost record.
                if (!filterCategory.HasValue || filterCategory.Value == ProductionCategory.Fighter)
                {
                    if (!filterCategory.HasValue || filterCategory.Value == ProductionCategory.Fighter)
                    {
                        foreach (var fighterRow in fighterClasses)
                        {
                            var fighterMaterialCosts = ResolveCostMineralData(
                                BuildShipClassResourceCosts(fighterRow.BuildCost),
                                state.SelectedColonyId,
                                world);
                            var fighterBpCost = ResolveShipClassBpCost(world, fighterRow.Id);
                            var fighterAvailableWealth = ResolveAvailableWealth(world);
                            var fighterHasInsufficient = fighterMaterialCosts.Any(m => m.Available + 0.000001 < m.Required);
                            section.Children.Add(new TreeNodeDefinition
                            {
                                Id = $"fighter:{fighterRow.Id.Id}",
                                Text = IndustryUiLabels.ResolveShipClassDisplayName(fighterRow.ShipClass, fighterRow.Id),
                                TooltipChildren = IndustryTooltipBuilder.BuildShipClassTooltip(
                                    IndustryUiLabels.ResolveShipClassDisplayName(fighterRow.ShipClass, fighterRow.Id),
                                    "Fighter",
                                    fighterBpCost,
                                    fighterBpCost * 1.0,
                                    fighterAvailableWealth,
                                    fighterRow.ShipClass.TotalSize,
                                    fighterMaterialCosts,
                                    "Double-click to add project"),
                                TooltipSeverity = IndustryTooltipBuilder.GetSeverity(fighterHasInsufficient),
                                IsSelected = selectedShipClassId > 0 && selectedShipClassId == fighterRow.Id.Id,
                                Command = "core.industry_select_ship_class",
                                CommandPayload = fighterRow.Id.Id
                            });
                        }
                    }
                }
            }

            // Support: show station classes when the colony has a spaceport
            if (string.Equals(sectionName, "Support", StringComparison.OrdinalIgnoreCase) && hasSpaceport)
            {
                // Station classes use the Construction filter, matching the Construction category
                // the queue gives them.
                if (!filterCategory.HasValue || filterCategory.Value == ProductionCategory.Construction)
                {
                    // Fighter and station nodes share the select command; the payload id alone
                    // identifies the class.
                    foreach (var stationRow in stationClasses)
                    {
                        var stationMaterialCosts = ResolveCostMineralData(
                            BuildShipClassResourceCosts(stationRow.BuildCost),
                            state.SelectedColonyId,
                            world);
                        var stationBpCost = ResolveShipClassBpCost(world, stationRow.Id);
                        var stationAvailableWealth = ResolveAvailableWealth(world);
                        var stationHasInsufficient = stationMaterialCosts.Any(m => m.Available + 0.000001 < m.Required);
                        section.Children.Add(new TreeNodeDefinition
                        {
                            Id = $"station:{stationRow.Id.Id}",
                            Text = IndustryUiLabels.ResolveShipClassDisplayName(stationRow.ShipClass, stationRow.Id),
                            TooltipChildren = IndustryTooltipBuilder.BuildShipClassTooltip(
                                IndustryUiLabels.ResolveShipClassDisplayName(stationRow.ShipClass, stationRow.Id),
                                "Station",
                                stationBpCost,
                                stationBpCost * 1.0,
                                stationAvailableWealth,
                                stationRow.ShipClass.TotalSize,
                                stationMaterialCosts,
                                "Double-click to add project"),
                            TooltipSeverity = IndustryTooltipBuilder.GetSeverity(stationHasInsufficient),
                            IsSelected = selectedShipClassId > 0 && selectedShipClassId == stationRow.Id.Id,
                            Command = "core.industry_select_ship_class",
                            CommandPayload = stationRow.Id.Id
                        });
                    }
                }
            }

            // Empty sections, such as Support without a spaceport and without matching templates,
            // are left out of the tree.
            if (section.Children.Count > 0)
            {
                tree.Nodes.Add(section);
            }
        }
    }

    /// <summary>
    /// Fills the capacity cards for the selected colony: yearly rate and facility count per
    /// category, a utilization bar from unpaused queue caps, selection highlighting for the active
    /// filter, and start/stop header buttons for refinery and maintenance. With no colony, or no
    /// capacity component, the widgets are left as they were.
    /// </summary>
    private static void PopulateIndustryHeader(WidgetDefinition root, IWorld world, ColonyManagementUiStateComponent state)
    {
        if (state.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colony = world.GetEntity(state.SelectedColonyId);
        if (colony == null || !colony.Has<ColonyIndustryCapacityComponent>())
        {
            return;
        }

        // This writes to the world: a colony without fuel or MSP components gets default ones
        // here, so the reads below and later in the same rebuild find them.
        EnsureBootstrapComponents(colony);

        var capacity = colony.Get<ColonyIndustryCapacityComponent>();
        // Each category's yearly capacity combines the colony's capacity component, its race
        // production rates and the colony industry multiplier through ResolveAnnualCapacity.
        var productionModifiers = ColonyProductionModifiers.FromEntity(colony);
        var raceProductionRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colony);
        var productionMultiplier = productionModifiers.GetIndustryMultiplier();
        var constructionCapacity = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Construction);
        var ordnanceCapacity = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Ordnance);
        var fighterCapacity = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Fighter);
        var refineryCapacity = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Refinery);
        var maintenanceCapacity = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Maintenance);
        // Unused percentages come from the colony's queue items, with paused items ignored.
        var unusedByCategory = ComputeUnusedCapacityByCategory(world, state.SelectedColonyId);

        SetCapacityRate(root, "lbl_industry_construction_rate", constructionCapacity, "/y", "lbl_industry_construction_count", capacity.FactoryCount, "Factories");
        SetCapacityRate(root, "lbl_industry_ordnance_rate", ordnanceCapacity, "/y", "lbl_industry_ordnance_count", capacity.OrdnanceFactoryCount, "Factories");
        SetCapacityRate(root, "lbl_industry_fighter_rate", fighterCapacity, "/y", "lbl_industry_fighter_count", capacity.FighterFactoryCount, "Factories");
        // Refinery capacity is shown in millions per year, so 2,500,000 is passed as 2.5 with the
        // "m/y" suffix.
        SetCapacityRate(root, "lbl_industry_refinery_rate", refineryCapacity / 1_000_000.0, "m/y", "lbl_industry_refinery_count", capacity.FuelRefineryCount, "Refineries");
        SetCapacityRate(root, "lbl_industry_maintenance_rate", maintenanceCapacity, "/y", "lbl_industry_maintenance_count", capacity.MaintenanceFacilityCount, "Facilities");

        SetUtilizationBar(root, "bar_industry_utilization_c", unusedByCategory[ProductionCategory.Construction]);
        SetUtilizationBar(root, "bar_industry_utilization_o", unusedByCategory[ProductionCategory.Ordnance]);
        SetUtilizationBar(root, "bar_industry_utilization_f", unusedByCategory[ProductionCategory.Fighter]);
        // A refinery that is enabled and has capacity shows a full bar, because fuel production
        // uses the whole refinery capacity rather than queue shares.
        var isRefineryActive = colony.Has<ColonyFuelReserves>() && colony.Get<ColonyFuelReserves>().FuelProductionEnabled && refineryCapacity > 0;
        SetUtilizationBar(root, "bar_industry_utilization_r", isRefineryActive ? 0 : unusedByCategory[ProductionCategory.Refinery]);
        // Maintenance follows the same rule: enabled MSP production with capacity above zero
        // forces 0% unused.
        var isMaintenanceActive = colony.Has<ColonyMSPStockpile>() && colony.Get<ColonyMSPStockpile>().MSPProductionEnabled && maintenanceCapacity > 0;
        SetUtilizationBar(root, "bar_industry_utilization_m", isMaintenanceActive ? 0 : unusedByCategory[ProductionCategory.Maintenance]);

        // Cards are highlighted by comparing their category name with the stored filter text,
        // ignoring case.
        ApplyCategoryCardSelection(root, "cap_card_construction", "Construction", state.SelectedIndustryCategoryFilter);
        ApplyCategoryCardSelection(root, "cap_card_ordnance", "Ordnance", state.SelectedIndustryCategoryFilter);
        ApplyCategoryCardSelection(root, "cap_card_fighter", "Fighter", state.SelectedIndustryCategoryFilter);
        ApplyCategoryCardSelection(root, "cap_card_refinery", "Refinery", state.SelectedIndustryCategoryFilter);
        ApplyCategoryCardSelection(root, "cap_card_maintenance", "Maintenance", state.SelectedIndustryCategoryFilter);

        if (WidgetUtils.FindById(root, "cap_card_refinery") is PanelDefinition refineryPanel)
        {
            // The header action is replaced on each build, so the card shows Stop while production
            // is active and Start otherwise.
            refineryPanel.HeaderActions = isRefineryActive
                ? new List<WidgetDefinition>
                {
                    new ButtonDefinition
                    {
                        Id = "btn_refinery_stop",
                        Text = "Stop",
                        Style = "Compact",
                        Command = "core.industry_refinery_stop"
                    }
                }
                : new List<WidgetDefinition>
                {
                    new ButtonDefinition
                    {
                        Id = "btn_refinery_start",
                        Text = "Start",
                        Style = "Compact",
                        Command = "core.industry_refinery_start"
                    }
                };
        }

        if (WidgetUtils.FindById(root, "cap_card_maintenance") is PanelDefinition maintenancePanel)
        {
            maintenancePanel.HeaderActions = isMaintenanceActive
                ? new List<WidgetDefinition>
                {
                    new ButtonDefinition
                    {
                        Id = "btn_maintenance_stop",
                        Text = "Stop",
                        Style = "Compact",
                        Command = "core.industry_maintenance_stop"
                    }
                }
                : new List<WidgetDefinition>
                {
                    new ButtonDefinition
                    {
                        Id = "btn_maintenance_start",
                        Text = "Start",
                        Style = "Compact",
                        Command = "core.industry_maintenance_start"
                    }
                };
        }

    }

    /// <summary>
    /// Shows the amount box and queue button beside the tree when a colony is selected and the
    /// filter is not Refinery or Maintenance. The button is enabled when a template, component
    /// design, ship class or ordnance design is selected and the effective amount is at least 1.
    /// </summary>
    private void PopulateContextualAddRow(
        WidgetDefinition root,
        IWorld world,
        ColonyManagementUiStateComponent state,
        IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> ordnanceDesigns,
        IReadOnlyList<(EntityId Id, ComponentDesign Design)> componentDesigns,
        IReadOnlyList<(EntityId Id, ShipClass ShipClass, ClassBuildCost BuildCost)> fighterClasses,
        IReadOnlyList<(EntityId Id, ShipClass ShipClass, ClassBuildCost BuildCost)> stationClasses,
        bool hasSpaceport)
    {
        if (WidgetUtils.FindById(root, "industry_contextual_add_controls") is not GridDefinition contextualGrid)
        {
            return;
        }

        var hasColony = state.SelectedColonyId != EntityId.Invalid;
        var categoryFilter = state.SelectedIndustryCategoryFilter.ToString().Trim();
        // Refinery and maintenance output are toggled rather than queued, so the add controls are
        // hidden for those filters.
        var suppressedOnRefineryMaintenance = string.Equals(categoryFilter, "Refinery", StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(categoryFilter, "Maintenance", StringComparison.OrdinalIgnoreCase);
        contextualGrid.IsVisible = hasColony && !suppressedOnRefineryMaintenance;

        if (!hasColony || suppressedOnRefineryMaintenance)
        {
            return;
        }

        // A project counts as selected from the stored ids directly, including a non-blank
        // template id.
        var hasSelectableProject =
            !string.IsNullOrWhiteSpace(state.SelectedIndustryTemplateId.ToString()) ||
            state.SelectedIndustryComponentDesignId.Id > 0 ||
            state.SelectedIndustryShipClassId.Id > 0 ||
            state.SelectedIndustryOrdnanceDesignId.Id > 0;

        if (WidgetUtils.FindById(root, "input_industry_contextual_amount") is InputDefinition amountInput)
        {
            // Until the user edits the amount, the box stays empty rather than showing a number.
            amountInput.Value = state.IndustryAddAmountDirty
                ? Math.Clamp(state.IndustryAddAmount, 0, 999_999).ToString()
                : "";
        }

        if (WidgetUtils.FindById(root, "btn_industry_queue_contextual") is ButtonDefinition queueButton)
        {
            // An amount the user never touched counts as 1, so a fresh selection can be queued at
            // once; an edited amount of 0 disables the button.
            var amountForValidation = state.IndustryAddAmountDirty ? state.IndustryAddAmount : 1;
            queueButton.IsEnabled =
                hasSelectableProject &&
                amountForValidation >= 1;
        }
    }

    /// <summary>
    /// Returns a component design's build-point cost: a positive numeric "cost" in the top-level
    /// object of StatsJson wins. Otherwise the positive DevelopmentCost is used, or 0. For example,
    /// {"cost": 0}, a JSON array, blank text or malformed JSON all fall back to DevelopmentCost.
    /// </summary>
    private static double ResolveComponentBpCost(in ComponentDesign design)
    {
        var statsJson = design.StatsJson.ToString();
        if (string.IsNullOrWhiteSpace(statsJson))
        {
            return design.DevelopmentCost > 0 ? design.DevelopmentCost : 0;
        }

        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, which the catch below
            // turns into the fallback.
            using var document = JsonDocument.Parse(statsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return design.DevelopmentCost > 0 ? design.DevelopmentCost : 0;
            }

            if (document.RootElement.TryGetProperty("cost", out var compCostElement)
                && compCostElement.ValueKind == JsonValueKind.Number)
            {
                var compCost = compCostElement.GetDouble();
                if (compCost > 0)
                {
                    return compCost;
                }
            }
        }
        catch (JsonException)
        {
            // Fall through to DevelopmentCost fallback
        }

        return design.DevelopmentCost > 0 ? design.DevelopmentCost : 0;
    }

    /// <summary>
    /// Reads TotalBuildCost from the class entity's stats, floored at 0. An invalid id, a missing
    /// entity or missing stats give 0, which later hides the queue cost cell and skips the
    /// remaining-amount adjustment.
    /// </summary>
    private static double ResolveShipClassBpCost(IWorld world, EntityId shipClassId)
    {
        if (shipClassId == EntityId.Invalid)
        {
            return 0;
        }

        // The lookup uses generation 0 whatever generation the incoming id carries; the TryResolve
        // helpers below do the same.
        var shipClassEntity = world.GetEntity(new EntityId(shipClassId.Id, 0));
        if (shipClassEntity == null || !shipClassEntity.Has<ShipClassStats>())
        {
            return 0;
        }

        return Math.Max(0.0, shipClassEntity.Get<ShipClassStats>().TotalBuildCost);
    }

    /// <summary>
    /// Writes a rate label as the formatted yearly capacity plus suffix, and a count label as the
    /// formatted integer plus noun. Either label is skipped if its id is not found.
    /// </summary>
    private static void SetCapacityRate(WidgetDefinition root, string rateLabelId, double annualCapacity, string rateSuffix, string countLabelId, int count, string countSuffix)
    {
        if (WidgetUtils.FindById(root, rateLabelId) is LabelDefinition rateLabel)
        {
            rateLabel.Text = IndustryUiLabels.FormatAnnualRate(annualCapacity) + rateSuffix;
        }

        if (WidgetUtils.FindById(root, countLabelId) is LabelDefinition countLabel)
        {
            countLabel.Text = FormatHelper.FormatInteger(count) + " " + countSuffix;
        }
    }

    /// <summary>
    /// Adds default fuel reserve and MSP stockpile components to a colony that lacks them; existing
    /// components are not touched.
    /// </summary>
    private static void EnsureBootstrapComponents(IEntityRef colony)
    {
        if (!colony.Has<ColonyFuelReserves>())
        {
            colony.Set(ColonyFuelReserves.CreateDefault());
        }

        if (!colony.Has<ColonyMSPStockpile>())
        {
            colony.Set(ColonyMSPStockpile.CreateDefault());
        }
    }

    /// <summary>
    /// Converts unused capacity into utilization and colours the bar: 25% unused gives 75 and
    /// "Success", 50% gives "Warning", 80% gives 20 and "Danger". Exactly 66 or 33 falls into the
    /// lower band.
    /// </summary>
    private static void SetUtilizationBar(WidgetDefinition root, string id, double unusedPercent)
    {
        if (WidgetUtils.FindById(root, id) is not ProgressBarDefinition bar)
        {
            return;
        }
        var utilization = Math.Clamp(100.0 - unusedPercent, 0, 100);
        bar.Value = utilization;
        bar.Variant = utilization > 66.0
            ? "Success"
            : utilization > 33.0
                ? "Warning"
                : "Danger";
    }

    /// <summary>
    /// Adds or removes the "is-selected" class so the card matching the filter is highlighted. The
    /// Contains check stops repeated rebuilds from adding the class twice.
    /// </summary>
    private static void ApplyCategoryCardSelection(WidgetDefinition root, string cardId, string category, FixedString32 activeFilter)
    {
        if (WidgetUtils.FindById(root, cardId) is not PanelDefinition panel)
        {
            return;
        }

        var isSelected = string.Equals(activeFilter.ToString(), category, StringComparison.OrdinalIgnoreCase);
        panel.Classes ??= new List<string>();
        if (isSelected && !panel.Classes.Contains("is-selected"))
        {
            panel.Classes.Add("is-selected");
            return;
        }

        if (!isSelected)
        {
            panel.Classes.Remove("is-selected");
        }
    }

    /// <summary>
    /// A positive configured capacity for the category is used as is; otherwise the calculator
    /// derives a fallback from the facilities, race rates and multiplier.
    /// </summary>
    private static double ResolveAnnualCapacity(
        in ColonyIndustryCapacityComponent capacity,
        in RaceProductionRates raceRates,
        double productionMultiplier,
        ProductionCategory category)
    {
        var configuredCapacity = IndustryCapacityCalculator.GetConfiguredCapacity(capacity, category);
        if (configuredCapacity > 0)
        {
            return configuredCapacity;
        }

        return IndustryCapacityCalculator.ComputeFallbackCapacity(capacity, raceRates, productionMultiplier, category);
    }

    /// <summary>
    /// Convenience overload that gathers the colony's queue items first.
    /// </summary>
    private static Dictionary<ProductionCategory, double> ComputeUnusedCapacityByCategory(IWorld world, EntityId colonyId)
    {
        return ComputeUnusedCapacityByCategory(GetIndustryQueueItemsForColony(world, colonyId));
    }

    /// <summary>
    /// Sums the cap percentages of unpaused items per category and returns what is left of 100. Two
    /// unpaused construction items at 60% and 70% sum to 130, are capped at 100, and leave 0%
    /// unused; an empty queue leaves 100% in each of the five categories.
    /// </summary>
    private static Dictionary<ProductionCategory, double> ComputeUnusedCapacityByCategory(
        IReadOnlyList<(EntityId ItemId, IndustryQueueItemComponent Item)> queueItems)
    {
        var usedByCategory = new Dictionary<ProductionCategory, double>
        {
            [ProductionCategory.Construction] = 0,
            [ProductionCategory.Ordnance] = 0,
            [ProductionCategory.Fighter] = 0,
            [ProductionCategory.Refinery] = 0,
            [ProductionCategory.Maintenance] = 0
        };

        for (var index = 0; index < queueItems.Count; index++)
        {
            var item = queueItems[index].Item;
            if (item.IsPaused)
            {
                continue;
            }

            // Conversion items count against Construction. Categories outside the five keys are
            // ignored.
            var category = NormalizeQueueGroupCategory(item.ProductionCategory);
            if (usedByCategory.ContainsKey(category))
            {
                // Negative caps count as zero so they cannot raise the unused figure.
                usedByCategory[category] += Math.Max(0.0, item.CapPercent);
            }
        }

        return usedByCategory.ToDictionary(
            kvp => kvp.Key,
            kvp => Math.Clamp(100.0 - Math.Min(kvp.Value, 100.0), 0.0, 100.0));
    }

    /// <summary>
    /// Maps Conversion to Construction for grouping; every other category is returned unchanged.
    /// </summary>
    private static ProductionCategory NormalizeQueueGroupCategory(ProductionCategory category)
    {
        return category == ProductionCategory.Conversion ? ProductionCategory.Construction : category;
    }

    /// <summary>
    /// Rebuilds the queue grid for the selected colony. It computes yearly capacity per category,
    /// shares capacity among unpaused items, then emits rows group by group: fuel and MSP rows for
    /// the Refinery and Maintenance summaries, and one row per queue item with name, remaining
    /// amount, ETA, status, rate and cost. The category filter drops groups that do not match.
    /// </summary>
    private void PopulateIndustryQueue(WidgetDefinition root, IWorld world, ColonyManagementUiStateComponent state)
    {
        if (WidgetUtils.FindById(root, "industry_queue_grid") is not DataGridDefinition grid)
        {
            return;
        }

        grid.Rows ??= new List<Dictionary<string, object>>();
        grid.Rows.Clear();
        // Rows are cleared before this check, so deselecting the colony empties the grid.
        if (state.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var currentTime = SpaceMasterCommandSupport.GetCurrentSimulationTime(world);
        var stockByHandle = GetIndustryResourceStockpiles(world, state.SelectedColonyId);
        var colony = world.GetEntity(state.SelectedColonyId);
        // Capacities stay zero when the colony cannot be read or has no capacity component, which
        // makes head-of-queue items show "No production capacity".
        var annualCapacity = new Dictionary<ProductionCategory, double>
        {
            [ProductionCategory.Construction] = 0,
            [ProductionCategory.Ordnance] = 0,
            [ProductionCategory.Fighter] = 0,
            [ProductionCategory.Refinery] = 0,
            [ProductionCategory.Maintenance] = 0
        };
        if (colony != null && colony.Has<ColonyIndustryCapacityComponent>())
        {
            var capacity = colony.Get<ColonyIndustryCapacityComponent>();
            var productionModifiers = ColonyProductionModifiers.FromEntity(colony);
            var raceProductionRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colony);
            var productionMultiplier = productionModifiers.GetIndustryMultiplier();
            annualCapacity[ProductionCategory.Construction] = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Construction);
            annualCapacity[ProductionCategory.Ordnance] = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Ordnance);
            annualCapacity[ProductionCategory.Fighter] = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Fighter);
            annualCapacity[ProductionCategory.Refinery] = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Refinery);
            annualCapacity[ProductionCategory.Maintenance] = ResolveAnnualCapacity(capacity, raceProductionRates, productionMultiplier, ProductionCategory.Maintenance);
        }

        var entries = GetIndustryQueueDisplayEntries(world, state.SelectedColonyId);
        var selectedQueueItemId = state.SelectedIndustryQueueItemId;
        // Defaults are used when the colony lacks fuel or MSP components, so the production rows
        // can still be built.
        var fuelReserves = colony != null && colony.Has<ColonyFuelReserves>()
            ? colony.Get<ColonyFuelReserves>()
            : ColonyFuelReserves.CreateDefault();
        var mspStockpile = colony != null && colony.Has<ColonyMSPStockpile>()
            ? colony.Get<ColonyMSPStockpile>()
            : ColonyMSPStockpile.CreateDefault();
        var refineryCapacity = annualCapacity.GetValueOrDefault(ProductionCategory.Refinery);
        var maintenanceCapacity = annualCapacity.GetValueOrDefault(ProductionCategory.Maintenance);
        var selectedProductionRow = state.SelectedProductionRow.ToString();
        var categoryFilter = state.SelectedIndustryCategoryFilter.ToString().Trim();
        // Parsed the same way as in the tree; unparseable text shows every group.
        var filterCategory = !string.IsNullOrEmpty(categoryFilter) && Enum.TryParse<ProductionCategory>(categoryFilter, out var parsedFilter)
            ? (ProductionCategory?)parsedFilter
            : null;

        // allocatedByCategory totals the shares handed out per category, and remainingByCategory
        // starts each category at 100% to be handed out.
        var allocatedByCategory = new Dictionary<ProductionCategory, double>();
        foreach (var category in QueueDisplayCategoryOrder)
        {
            allocatedByCategory[category] = 0;
        }

        var remainingByCategory = new Dictionary<ProductionCategory, double>();
        foreach (var category in QueueDisplayCategoryOrder)
        {
            remainingByCategory[category] = 100;
        }

        // Head-of-queue items claim their capacity share first, then the rest share what is left.
        var allocatedByItem = new Dictionary<EntityId, double>();
        foreach (var entry in entries)
        {
            if (entry.IsSummary || entry.Item.IsPaused || entry.Item.QueueIndex != 0)
            {
                continue;
            }

            var category = entry.GroupCategory;
            if (!remainingByCategory.ContainsKey(category))
            {
                continue;
            }

            // The first item of a category takes its cap up to what remains. With two head items
            // capped at 70% and 50%, the first gets 70 and the second the remaining 30.
            var share = Math.Min(Math.Max(0.0, entry.Item.CapPercent), remainingByCategory[category]);
            allocatedByItem[entry.ItemId] = share;
            remainingByCategory[category] -= share;
            allocatedByCategory[category] += share;
        }

        // Later items are served in display order, which is queue index then entity id. Continuing
        // from a head item at 60%, an item at 50% gets 40 and the next gets nothing.
        foreach (var entry in entries)
        {
            if (entry.IsSummary || entry.Item.IsPaused || entry.Item.QueueIndex == 0)
            {
                continue;
            }

            var category = entry.GroupCategory;
            if (!remainingByCategory.ContainsKey(category))
            {
                continue;
            }

            var requested = Math.Max(0.0, entry.Item.CapPercent);
            var remaining = remainingByCategory[category];
            // Once a category is exhausted, later items get no allocation entry and their status
            // shows as pending.
            if (remaining <= 0)
            {
                continue;
            }

            var share = Math.Min(requested, remaining);
            allocatedByItem[entry.ItemId] = share;
            remainingByCategory[category] -= share;
            allocatedByCategory[category] += share;
        }

        foreach (var entry in entries)
        {
            if (filterCategory.HasValue && entry.GroupCategory != filterCategory.Value)
            {
                continue;
            }

            // Summary entries produce rows only for Refinery and Maintenance, where the standing
            // fuel and MSP production is shown; the other summaries emit nothing.
            if (entry.IsSummary)
            {
                if (entry.GroupCategory == ProductionCategory.Refinery)
                {
                    grid.Rows.Add(BuildFuelProductionRow(fuelReserves, refineryCapacity, selectedProductionRow));
                }

                if (entry.GroupCategory == ProductionCategory.Maintenance)
                {
                    grid.Rows.Add(BuildMspProductionRow(mspStockpile, maintenanceCapacity, selectedProductionRow));
                }

                continue;
            }

            // The name, BP cost and type cell are resolved in order: template, ordnance design,
            // component design, ship class. The first match wins and fills the fields used later
            // for halt checks.
            var item = entry.Item;
            var projectName = item.TemplateId.ToString();
            var itemBpCost = 0.0;
            IndustryTemplateDefinition? queueTemplate = null;
            OrdnanceDesignerUiFeature.OrdnanceDesignRecord? queueOrdnance = null;
            ComponentDesign? queueComponent = null;
            var queueComponentId = EntityId.Invalid;
            ShipClass? queueShipClass = null;
            ClassBuildCost queueBuildCost = default;
            object typeCell = IndustryUiLabels.BuildQueueCategoryCell(item.ProductionCategory, null);

            if (_templates.TryGet(projectName, out var queueTemplateDefinition))
            {
                projectName = queueTemplateDefinition.Name;
                itemBpCost = queueTemplateDefinition.BpCost;
                queueTemplate = queueTemplateDefinition;
                typeCell = IndustryUiLabels.BuildQueueCategoryCell(queueTemplateDefinition.GetResolvedProductionCategory(), queueTemplateDefinition);
            }
            else if (item.OrdnanceDesignId.Id > 0 &&
                     TryResolveQueueOrdnanceDesign(world, item.OrdnanceDesignId, out var ordnanceRecord))
            {
                queueOrdnance = ordnanceRecord;
                projectName = ordnanceRecord.DisplayName;
                itemBpCost = ordnanceRecord.Design.Cost;
                typeCell = IndustryUiLabels.BuildQueueCategoryCell(ProductionCategory.Ordnance, null);
            }
            else if (item.ComponentDesignId.Id > 0 &&
                     TryResolveQueueComponentDesign(world, item.ComponentDesignId, out var resolvedComponentId, out var componentDesign))
            {
                queueComponent = componentDesign;
                queueComponentId = resolvedComponentId;
                projectName = IndustryUiLabels.ResolveComponentDisplayName(componentDesign, resolvedComponentId);
                itemBpCost = ResolveComponentBpCost(componentDesign);
                typeCell = IndustryUiLabels.BuildQueueCategoryCell(ProductionCategory.Construction, null);
            }
            else if (item.ShipClassId.Id > 0 &&
                     TryResolveQueueIndustryShipClass(world, item.ShipClassId, out var resolvedShipClassId, out var shipClass, out var shipBuildCost))
            {
                queueShipClass = shipClass;
                queueBuildCost = shipBuildCost;
                projectName = IndustryUiLabels.ResolveShipClassDisplayName(shipClass, resolvedShipClassId);
                itemBpCost = ResolveShipClassBpCost(world, resolvedShipClassId);
                // Station classes are listed as Construction and other classes as Fighter.
                typeCell = IndustryUiLabels.BuildQueueCategoryCell(
                    shipClass.StationClass ? ProductionCategory.Construction : ProductionCategory.Fighter,
                    null);
            }
            else if (item.ProductionCategory != ProductionCategory.Construction)
            {
                // Items that resolve to nothing get a placeholder such as "Design #12" or "Class
                // #7", unless they are Construction items, which keep the raw template id as their
                // name.
                if (item.OrdnanceDesignId.Id > 0)
                {
                    projectName = $"Design #{item.OrdnanceDesignId.Id}";
                }
                else if (item.ComponentDesignId.Id > 0)
                {
                    projectName = $"Design #{item.ComponentDesignId.Id}";
                }
                else if (item.ShipClassId.Id > 0)
                {
                    projectName = $"Class #{item.ShipClassId.Id}";
                }

                typeCell = IndustryUiLabels.BuildQueueCategoryCell(item.ProductionCategory, null);
            }

            var amountRaw = item.Amount;
            var amountRemaining = (float)amountRaw;
            // Partial progress on the current unit is taken off the amount. For 3 units at 100 BP
            // with 50 BP done, 2.5 remains; progress of 150 BP is clamped to 0.9999, giving
            // 2.0001, which rounds to 2.
            if (itemBpCost > 0 && amountRaw > 0)
            {
                var partialProgress = Math.Clamp(item.ProgressBp / itemBpCost, 0.0, 0.9999);
                amountRemaining = (float)Math.Max(0.0, amountRaw - partialProgress);
                amountRemaining = (float)Math.Round(amountRemaining, 2);
            }

            // Paused items show "Paused"; items with a completion time show the countdown and the
            // date; others show "N/A", marked queued when behind the head of the queue.
            object etaCell;
            if (item.IsPaused)
            {
                etaCell = new { Text = "Paused", Subtitle = (string?)null, State = "paused" };
            }
            else if (item.EstimatedCompletionTotalTime > 0)
            {
                var etaText = IndustryUiLabels.FormatEtaDuration(item.EstimatedCompletionTotalTime - currentTime);
                // The ETA subtitle treats the simulation clock as seconds since 1 January of the
                // game's starting year, as the HUD does; the countdown text uses the difference
                // from the current time instead.
                var completionDate = GameTimeHelper.SecondsToDateTimeString(world, item.EstimatedCompletionTotalTime);
                etaCell = new { Text = etaText, Subtitle = (string?)completionDate, State = "progress" };
            }
            else if (item.QueueIndex > 0)
            {
                etaCell = new { Text = "N/A", Subtitle = (string?)null, State = "queued" };
            }
            else
            {
                etaCell = new { Text = "N/A", Subtitle = (string?)null, State = "progress" };
            }

            // Status depends on position: paused items warn, later items are active if the
            // allocation pass gave them an entry and pending otherwise, and head items are checked
            // for reasons to halt.
            var rowClasses = new List<string>();
            Dictionary<string, object> statusCell;
            if (item.IsPaused)
            {
                rowClasses.Add("ps-queue-paused");
                statusCell = new Dictionary<string, object>
                {
                    ["Text"] = "Paused",
                    ["Classes"] = new[] { "ps-text-warning" }
                };
            }
            else if (item.QueueIndex > 0)
            {
                // An entry in allocatedByItem marks the item active even when its share is zero,
                // as with a 0% cap.
                if (allocatedByItem.ContainsKey(entry.ItemId))
                {
                    rowClasses.Add("ps-queue-active");
                    statusCell = new Dictionary<string, object>
                    {
                        ["Text"] = IndustryUiLabels.BuildActiveStatusText(entry, allocatedByCategory, allocatedByItem),
                        ["Classes"] = new[] { "ps-text-success" }
                    };
                }
                else
                {
                    rowClasses.Add("ps-queue-pending");
                    statusCell = new Dictionary<string, object>
                    {
                        ["Text"] = $"Queue #{item.QueueIndex}"
                    };
                }
            }
            else
            {
                // Halt checks run only for head-of-queue items; queued items behind them are not
                // checked for stock.
                rowClasses.Add("ps-queue-active");
                var haltReasons = new List<string>();
                // Zero yearly capacity in the item's group halts it regardless of its resources.
                if (annualCapacity[entry.GroupCategory] <= 0)
                {
                    haltReasons.Add("No production capacity");
                }

                // Template resources are checked only when the template has a positive BP cost. An
                // unregistered resource key is reported by name rather than skipped.
                if (queueTemplate != null && itemBpCost > 0)
                {
                    foreach (var cost in queueTemplate.ResourceCosts)
                    {
                        var resourceHandle = _templates.GetResourceHandle(cost.Key);
                        if (resourceHandle < 0)
                        {
                            haltReasons.Add("Unknown resource: " + cost.Key);
                            continue;
                        }

                        AddStockHaltReason(haltReasons, stockByHandle, resourceHandle, _templates.GetResourceName(cost.Key));
                    }
                }
                else if (queueOrdnance.HasValue)
                {
                    // Design and class costs come from the same builders as the tree tooltips,
                    // which drop unregistered minerals, so only stock and reserve problems are
                    // reported here.
                    foreach (var cost in BuildOrdnanceResourceCosts(queueOrdnance.Value.Design))
                    {
                        AddStockHaltReason(haltReasons, stockByHandle, cost.ResourceHandle, cost.MineralName);
                    }
                }
                else if (queueComponent.HasValue)
                {
                    foreach (var cost in BuildComponentResourceCosts(queueComponent.Value, queueComponentId))
                    {
                        AddStockHaltReason(haltReasons, stockByHandle, cost.ResourceHandle, cost.MineralName);
                    }
                }
                else if (queueShipClass.HasValue)
                {
                    foreach (var cost in BuildShipClassResourceCosts(queueBuildCost))
                    {
                        AddStockHaltReason(haltReasons, stockByHandle, cost.ResourceHandle, cost.MineralName);
                    }
                }
                else if (item.OrdnanceDesignId.Id > 0)
                {
                    haltReasons.Add("Design unavailable");
                }
                else if (item.ComponentDesignId.Id > 0)
                {
                    haltReasons.Add("Design unavailable");
                }
                else if (item.ShipClassId.Id > 0)
                {
                    haltReasons.Add("Class unavailable");
                }

                // Duplicate reasons are dropped and the rest joined with "; " into the hover title
                // of the "Halted" cell.
                if (haltReasons.Count > 0)
                {
                    statusCell = new Dictionary<string, object>
                    {
                        ["Text"] = "Halted",
                        ["Classes"] = new[] { "ps-text-danger" },
                        ["Title"] = string.Join("; ", haltReasons.Distinct())
                    };
                }
                else
                {
                    statusCell = new Dictionary<string, object>
                    {
                        ["Text"] = IndustryUiLabels.BuildActiveStatusText(entry, allocatedByCategory, allocatedByItem),
                        ["Classes"] = new[] { "ps-text-success" }
                    };
                }
            }

            // Only head-of-queue rows show a rate, which is the last per-second rate scaled to a
            // year and rounded to two decimals.
            var rateCell = item.QueueIndex <= 0
                ? new Dictionary<string, object>
                {
                    ["value"] = Math.Round(item.LastProdRate * SecondsPerYear, 2),
                    ["label"] = "BP"
                }
                : null;
            // The cost cell is omitted when the BP cost is unknown or zero.
            var costCell = itemBpCost > 0
                ? new Dictionary<string, object>
                {
                    ["value"] = Math.Round(itemBpCost, 2),
                    ["label"] = "BP"
                }
                : null;
            // The payload carries id and generation for the commands, while the selected flag
            // compares the numeric id only.
            var itemPayload = new { entry.ItemId.Id, entry.ItemId.Generation };

            // Keys such as "type", "project", "amount" and "eta" are the grid's column fields;
            // "cap" and "progressValue" both carry the cap percentage.
            grid.Rows.Add(new Dictionary<string, object>
            {
                ["Id"] = entry.ItemId.Id.ToString(),
                ["IsSelected"] = selectedQueueItemId != EntityId.Invalid && selectedQueueItemId.Id == entry.ItemId.Id,
                ["Classes"] = rowClasses,
                ["ContextMenuItems"] = new List<MenuItemDefinition>
                {
                    new()
                    {
                        Text = item.IsPaused ? "Resume" : "Pause",
                        Command = "core.industry_toggle_pause",
                        CommandPayload = itemPayload
                    },
                    new()
                    {
                        Text = "Modify...",
                        Command = "core.industry_open_modify",
                        CommandPayload = itemPayload
                    },
                    new()
                    {
                        Text = "Cancel",
                        Command = "core.industry_open_cancel",
                        CommandPayload = itemPayload,
                        Style = "Warning"
                    }
                },
                ["Command"] = "core.industry_select_queue_item",
                ["CommandPayload"] = itemPayload,
                ["DoubleClickCommand"] = "core.industry_open_modify",
                ["DoubleClickPayload"] = itemPayload,
                ["type"] = typeCell,
                ["project"] = projectName,
                ["amount"] = amountRemaining,
                ["amount_raw"] = amountRaw,
                ["cap"] = item.CapPercent,
                ["progressValue"] = item.CapPercent,
                ["rate"] = rateCell,
                ["item_cost"] = costCell,
                ["eta"] = etaCell,
                ["status"] = statusCell
            });
        }
    }

    /// <summary>
    /// Adds a halt reason for one resource based on stock minus reserve. A handle absent from the
    /// stockpiles or an amount of zero or less gives "Missing"; 100 in stock with a reserve of 100
    /// gives "Reserve limit"; any positive free amount adds nothing, even if it is below what the
    /// item needs.
    /// </summary>
    private static void AddStockHaltReason(
        List<string> haltReasons,
        Dictionary<int, (double Amount, double Reserve)> stockByHandle,
        int resourceHandle,
        string resourceName)
    {
        if (!stockByHandle.TryGetValue(resourceHandle, out var stock) || stock.Amount <= 0)
        {
            haltReasons.Add("Missing " + resourceName);
            return;
        }

        var reserve = Math.Max(0.0, stock.Reserve);
        var available = Math.Max(0.0, stock.Amount - reserve);
        if (available <= 0 && reserve > 0)
        {
            haltReasons.Add("Reserve limit: " + resourceName);
        }
        else if (available <= 0)
        {
            haltReasons.Add("Missing " + resourceName);
        }
    }

    /// <summary>
    /// Builds the standing fuel row shown at the head of the Refinery group. It is active only when
    /// fuel production is enabled and refinery capacity is above zero; the rate is shown in
    /// millions per year to two decimals and the amount with an "m" suffix. The "fuel" row key ties
    /// the row to the pause button's fuel branch.
    /// </summary>
    private static Dictionary<string, object> BuildFuelProductionRow(ColonyFuelReserves fuelReserves, double refineryCapacity, string selectedProductionRow)
    {
        var isActive = fuelReserves.FuelProductionEnabled && refineryCapacity > 0;
        var fuelAmountText = IndustryUiLabels.FormatFuelMillions(fuelReserves.FuelAmount);
        var rateCell = isActive
            ? new Dictionary<string, object>
            {
                ["value"] = Math.Round(refineryCapacity / 1_000_000.0, 2)
            }
            : null;
        var rowClasses = new List<string> { "ps-queue-production" };
        Dictionary<string, object> statusCell;
        if (isActive)
        {
            rowClasses.Add("ps-queue-active");
            statusCell = new Dictionary<string, object>
            {
                ["Text"] = "Active",
                ["Classes"] = new[] { "ps-text-success" }
            };
        }
        else
        {
            rowClasses.Add("ps-queue-paused");
            statusCell = new Dictionary<string, object>
            {
                ["Text"] = "Inactive",
                ["Classes"] = new[] { "ps-text-muted" }
            };
        }

        return new Dictionary<string, object>
        {
            ["Id"] = "production:fuel",
            ["IsSelected"] = selectedProductionRow == "fuel",
            ["Classes"] = rowClasses,
            ["ContextMenuItems"] = new List<MenuItemDefinition>
            {
                new()
                {
                    Text = isActive ? "Stop Fuel" : "Start Fuel",
                    Command = "core.industry_toggle_fuel_production"
                }
            },
            ["Command"] = "core.industry_select_production_row",
            ["CommandPayload"] = new { Row = "fuel" },
            ["type"] = new Dictionary<string, object>
            {
                ["Text"] = "Refinery",
                ["Title"] = "Refinery"
            },
            ["project"] = "Fuel Reserves",
            ["amount"] = fuelAmountText + "m",
            ["amount_raw"] = 0,
            ["cap"] = isActive ? "100%" : "0%",
            ["progressValue"] = isActive ? 100.0 : 0.0,
            ["rate"] = rateCell,
            ["item_cost"] = null,
            ["status"] = statusCell
        };
    }

    /// <summary>
    /// Builds the MSP row for the Maintenance group by the same rules as the fuel row, except that
    /// the rate is rounded to a whole number and the amount uses the mineral amount formatter. Its
    /// row key is "msp".
    /// </summary>
    private static Dictionary<string, object> BuildMspProductionRow(ColonyMSPStockpile mspStockpile, double mspCapacity, string selectedProductionRow)
    {
        var isActive = mspStockpile.MSPProductionEnabled && mspCapacity > 0;
        var mspAmountText = IndustryUiLabels.FormatMineralAmount(mspStockpile.MSPAmount);
        var rateCell = isActive
            ? new Dictionary<string, object>
            {
                ["value"] = Math.Round(mspCapacity)
            }
            : null;
        var rowClasses = new List<string> { "ps-queue-production" };
        Dictionary<string, object> statusCell;
        if (isActive)
        {
            rowClasses.Add("ps-queue-active");
            statusCell = new Dictionary<string, object>
            {
                ["Text"] = "Active",
                ["Classes"] = new[] { "ps-text-success" }
            };
        }
        else
        {
            rowClasses.Add("ps-queue-paused");
            statusCell = new Dictionary<string, object>
            {
                ["Text"] = "Inactive",
                ["Classes"] = new[] { "ps-text-muted" }
            };
        }

        return new Dictionary<string, object>
        {
            ["Id"] = "production:msp",
            ["IsSelected"] = selectedProductionRow == "msp",
            ["Classes"] = rowClasses,
            ["ContextMenuItems"] = new List<MenuItemDefinition>
            {
                new()
                {
                    Text = isActive ? "Stop MSP" : "Start MSP",
                    Command = "core.industry_toggle_msp_production"
                }
            },
            ["Command"] = "core.industry_select_production_row",
            ["CommandPayload"] = new { Row = "msp" },
            ["type"] = new Dictionary<string, object>
            {
                ["Text"] = "MSP",
                ["Title"] = "Maintenance"
            },
            ["project"] = "MSP Stockpile",
            ["amount"] = mspAmountText,
            ["amount_raw"] = 0,
            ["cap"] = isActive ? "100%" : "0%",
            ["progressValue"] = isActive ? 100.0 : 0.0,
            ["rate"] = rateCell,
            ["item_cost"] = null,
            ["status"] = statusCell
        };
    }

    /// <summary>
    /// Resolves a queued ordnance design by numeric id at generation 0. Any design state is
    /// accepted, so a design that is no longer Available still supplies the queued item's name,
    /// cost and minerals.
    /// </summary>
    private static bool TryResolveQueueOrdnanceDesign(
        IWorld world,
        EntityId designId,
        out OrdnanceDesignerUiFeature.OrdnanceDesignRecord design)
    {
        design = default;
        if (designId.Id <= 0)
        {
            return false;
        }

        var designEntity = world.GetEntity(new EntityId(designId.Id, 0));
        if (designEntity == null ||
            !designEntity.Has<OrdnanceDesign>() ||
            !designEntity.Has<OrdnanceDesignStatus>())
        {
            return false;
        }

        var status = designEntity.Get<OrdnanceDesignStatus>();
        var ordnance = designEntity.Get<OrdnanceDesign>();
        design = new OrdnanceDesignerUiFeature.OrdnanceDesignRecord(
            new EntityId(designId.Id, 0),
            ordnance,
            status);
        return true;
    }

    /// <summary>
    /// Resolves the tree's ordnance selection, and unlike the queue resolver it requires the design
    /// to be in the Available state.
    /// </summary>
    private static bool TryGetSelectedOrdnanceDesign(
        IWorld world,
        ColonyManagementUiStateComponent state,
        out OrdnanceDesignerUiFeature.OrdnanceDesignRecord design)
    {
        design = default;

        if (state.SelectedIndustryOrdnanceDesignId.Id <= 0)
        {
            return false;
        }

        var designEntity = world.GetEntity(new EntityId(state.SelectedIndustryOrdnanceDesignId.Id, 0));
        if (designEntity == null ||
            !designEntity.Has<OrdnanceDesign>() ||
            !designEntity.Has<OrdnanceDesignStatus>())
        {
            return false;
        }

        var status = designEntity.Get<OrdnanceDesignStatus>();
        if (status.State != DesignState.Available)
        {
            return false;
        }

        design = new OrdnanceDesignerUiFeature.OrdnanceDesignRecord(
            new EntityId(state.SelectedIndustryOrdnanceDesignId.Id, 0),
            designEntity.Get<OrdnanceDesign>(),
            status);
        return true;
    }

    /// <summary>
    /// Resolves the selected component design through the queue resolver after checking for a
    /// positive stored id.
    /// </summary>
    private static bool TryGetSelectedComponentDesign(
        IWorld world,
        ColonyManagementUiStateComponent state,
        out EntityId designId,
        out ComponentDesign design)
    {
        designId = EntityId.Invalid;
        design = default;
        if (state.SelectedIndustryComponentDesignId.Id <= 0)
        {
            return false;
        }

        return TryResolveQueueComponentDesign(world, state.SelectedIndustryComponentDesignId, out designId, out design);
    }

    /// <summary>
    /// Resolves the selected ship class through the queue resolver after checking for a positive
    /// stored id.
    /// </summary>
    private static bool TryGetSelectedIndustryShipClass(
        IWorld world,
        ColonyManagementUiStateComponent state,
        out EntityId shipClassId,
        out ShipClass shipClass,
        out ClassBuildCost buildCost)
    {
        shipClassId = EntityId.Invalid;
        shipClass = default!;
        buildCost = default;

        if (state.SelectedIndustryShipClassId.Id <= 0)
        {
            return false;
        }

        return TryResolveQueueIndustryShipClass(world, state.SelectedIndustryShipClassId, out shipClassId, out shipClass, out buildCost);
    }

    /// <summary>
    /// Resolves a component design only when it has both design and status components, is Available
    /// and is not a prototype. Otherwise a head-of-queue item halts with "Design unavailable".
    /// </summary>
    private static bool TryResolveQueueComponentDesign(
        IWorld world,
        EntityId designId,
        out EntityId resolvedId,
        out ComponentDesign design)
    {
        resolvedId = EntityId.Invalid;
        design = default;
        if (designId.Id <= 0)
        {
            return false;
        }

        var designEntity = world.GetEntity(new EntityId(designId.Id, 0));
        if (designEntity == null ||
            !designEntity.Has<ComponentDesign>() ||
            !designEntity.Has<ComponentDesignStatus>())
        {
            return false;
        }

        var status = designEntity.Get<ComponentDesignStatus>();
        var loadedDesign = designEntity.Get<ComponentDesign>();
        if (status.State != DesignState.Available || loadedDesign.IsPrototype)
        {
            return false;
        }

        resolvedId = new EntityId(designId.Id, 0);
        design = loadedDesign;
        return true;
    }

    /// <summary>
    /// Accepts a class only when it has a ShipClass and a build cost, is not obsolete, and is
    /// flagged as a fighter or a station class; other classes cannot be built through industry.
    /// </summary>
    private static bool TryResolveQueueIndustryShipClass(
        IWorld world,
        EntityId shipClassId,
        out EntityId resolvedId,
        out ShipClass shipClass,
        out ClassBuildCost buildCost)
    {
        resolvedId = EntityId.Invalid;
        shipClass = default!;
        buildCost = default;

        if (shipClassId.Id <= 0)
        {
            return false;
        }

        var shipClassEntity = world.GetEntity(new EntityId(shipClassId.Id, 0));
        if (shipClassEntity == null ||
            !shipClassEntity.Has<ShipClass>() ||
            !shipClassEntity.Has<ClassBuildCost>())
        {
            return false;
        }

        var resolvedShipClass = shipClassEntity.Get<ShipClass>();
        if (resolvedShipClass.Obsolete || (!resolvedShipClass.FighterClass && !resolvedShipClass.StationClass))
        {
            return false;
        }

        resolvedId = new EntityId(shipClassId.Id, 0);
        shipClass = resolvedShipClass;
        buildCost = shipClassEntity.Get<ClassBuildCost>();
        return true;
    }

    /// <summary>
    /// Turns the design's fixed material buffer into cost tuples by index, using MineralResourceIds
    /// to name each slot. Zero or negative amounts and minerals without a registered resource
    /// handle are skipped.
    /// </summary>
    private List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)> BuildOrdnanceResourceCosts(in OrdnanceDesign design)
    {
        var costs = new List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)>();
        unsafe
        {
            // The buffer is read through a pointer with no bounds check, so it must hold at least
            // as many entries as MineralResourceIds.
            fixed (double* materialCosts = design.MaterialCosts)
            {
                for (var index = 0; index < MineralResourceIds.Length; index++)
                {
                    var amount = materialCosts[index];
                    if (amount <= 0)
                    {
                        continue;
                    }

                    var resourceId = MineralResourceIds[index];
                    var resourceHandle = _templates.GetResourceHandle(resourceId);
                    if (resourceHandle < 0)
                    {
                        continue;
                    }

                    costs.Add((resourceId, _templates.GetResourceName(resourceId), resourceHandle, amount));
                }
            }
        }

        return costs;
    }

    /// <summary>
    /// Same index mapping as the ordnance version, applied to a component design's material buffer;
    /// the id argument is not read in the body.
    /// </summary>
    private List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)> BuildComponentResourceCosts(in ComponentDesign design, EntityId designId)
    {
        var costs = new List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)>();
        unsafe
        {
            fixed (double* materialCosts = design.MaterialCosts)
            {
                for (var index = 0; index < MineralResourceIds.Length; index++)
                {
                    var amount = materialCosts[index];
                    if (amount <= 0)
                    {
                        continue;
                    }

                    var resourceId = MineralResourceIds[index];
                    var resourceHandle = _templates.GetResourceHandle(resourceId);
                    if (resourceHandle < 0)
                    {
                        continue;
                    }

                    costs.Add((resourceId, _templates.GetResourceName(resourceId), resourceHandle, amount));
                }
            }
        }

        return costs;
    }

    /// <summary>
    /// Ship class costs are named fields rather than a buffer, so each mineral is added explicitly
    /// in the same order as MineralResourceIds.
    /// </summary>
    private List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)> BuildShipClassResourceCosts(in ClassBuildCost buildCost)
    {
        var costs = new List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)>();
        AddShipClassCost(costs, "p4x.duranium", buildCost.Duranium);
        AddShipClassCost(costs, "p4x.neutronium", buildCost.Neutronium);
        AddShipClassCost(costs, "p4x.corbomite", buildCost.Corbomite);
        AddShipClassCost(costs, "p4x.tritanium", buildCost.Tritanium);
        AddShipClassCost(costs, "p4x.boronide", buildCost.Boronide);
        AddShipClassCost(costs, "p4x.mercassium", buildCost.Mercassium);
        AddShipClassCost(costs, "p4x.vendarite", buildCost.Vendarite);
        AddShipClassCost(costs, "p4x.sorium", buildCost.Sorium);
        AddShipClassCost(costs, "p4x.uridium", buildCost.Uridium);
        AddShipClassCost(costs, "p4x.corundium", buildCost.Corundium);
        AddShipClassCost(costs, "p4x.gallicite", buildCost.Gallicite);
        return costs;
    }

    /// <summary>
    /// Adds one cost tuple when the amount is positive and the resource id has a registered handle;
    /// otherwise it adds nothing.
    /// </summary>
    private void AddShipClassCost(List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)> list, string resourceId, double amount)
    {
        if (amount <= 0)
        {
            return;
        }

        var resourceHandle = _templates.GetResourceHandle(resourceId);
        if (resourceHandle < 0)
        {
            return;
        }

        list.Add((resourceId, _templates.GetResourceName(resourceId), resourceHandle, amount));
    }

    /// <summary>
    /// Builds tooltip mineral rows for a template: required amount from the template, available
    /// amount as colony stock minus reserve, floored at 0. With stock 500 and reserve 200, 300 is
    /// available. Rows are sorted by resource display name; an unknown handle or no colony gives 0
    /// available.
    /// </summary>
    private List<IndustryTooltipBuilder.MineralData> ResolveTemplateMineralData(
        Dictionary<string, float> resourceCosts,
        EntityId colonyId,
        IWorld world)
    {
        if (resourceCosts.Count == 0)
        {
            return new List<IndustryTooltipBuilder.MineralData>();
        }

        var stockByHandle = colonyId != EntityId.Invalid
            ? GetIndustryResourceStockpiles(world, colonyId)
            : new Dictionary<int, (double Amount, double Reserve)>();
        return resourceCosts
            .OrderBy(kvp => _templates.GetResourceName(kvp.Key), StringComparer.OrdinalIgnoreCase)
            .Select(kvp =>
            {
                var handle = _templates.GetResourceHandle(kvp.Key);
                var available = 0.0;
                if (handle >= 0 && stockByHandle.TryGetValue(handle, out var stock))
                {
                    available = Math.Max(0, stock.Amount - Math.Max(0, stock.Reserve));
                }

                return new IndustryTooltipBuilder.MineralData(
                    ResourceIdToMineralName.GetValueOrDefault(kvp.Key, kvp.Key.Replace("p4x.", "")),
                    (double)kvp.Value,
                    available);
            })
            .ToList();
    }

    /// <summary>
    /// Same as the template version for cost tuples from designs and classes, sorted by mineral
    /// name, with the handle already resolved in the tuple.
    /// </summary>
    private List<IndustryTooltipBuilder.MineralData> ResolveCostMineralData(
        List<(string ResourceId, string MineralName, int ResourceHandle, double Amount)> costs,
        EntityId colonyId,
        IWorld world)
    {
        if (costs.Count == 0)
        {
            return new List<IndustryTooltipBuilder.MineralData>();
        }

        var stockByHandle = colonyId != EntityId.Invalid
            ? GetIndustryResourceStockpiles(world, colonyId)
            : new Dictionary<int, (double Amount, double Reserve)>();
        return costs
            .OrderBy(c => c.MineralName, StringComparer.OrdinalIgnoreCase)
            .Select(c =>
            {
                var available = 0.0;
                if (stockByHandle.TryGetValue(c.ResourceHandle, out var stock))
                {
                    available = Math.Max(0, stock.Amount - Math.Max(0, stock.Reserve));
                }

                var mineralName = ResourceIdToMineralName.GetValueOrDefault(c.ResourceId, c.ResourceId.Replace("p4x.", ""));
                return new IndustryTooltipBuilder.MineralData(
                    mineralName,
                    c.Amount,
                    available);
            })
            .ToList();
    }

    /// <summary>
    /// Reads the wealth balance from the GameTimeComponent entity with the lowest id, so the result
    /// is deterministic when several exist. It returns 0 when there is none or that entity has no
    /// WealthComponent.
    /// </summary>
    private static double ResolveAvailableWealth(IWorld world)
    {
        EntityId gameTimeEntityId = EntityId.Invalid;
        world.ForEach<GameTimeComponent>((id, ref gt) =>
        {
            if (gameTimeEntityId == EntityId.Invalid || id.Id < gameTimeEntityId.Id)
                gameTimeEntityId = id;
        });
        if (gameTimeEntityId != EntityId.Invalid)
        {
            var gameTimeEntity = world.GetEntity(gameTimeEntityId);
            if (gameTimeEntity != null && gameTimeEntity.Has<WealthComponent>())
            {
                return gameTimeEntity.Get<WealthComponent>().Balance;
            }
        }
        return 0.0;
    }

    /// <summary>
    /// Produces the grouped queue view in category order: a summary entry for each of the five
    /// categories, even an empty one, followed by that category's items in queue order. Items whose
    /// normalized category is not in the order list are left out.
    /// </summary>
    internal static List<IndustryQueueDisplayEntry> GetIndustryQueueDisplayEntries(IWorld world, EntityId colonyId)
    {
        var queueItems = GetIndustryQueueItemsForColony(world, colonyId);
        var unusedByCategory = ComputeUnusedCapacityByCategory(queueItems);
        var entries = new List<IndustryQueueDisplayEntry>();

        for (var categoryIndex = 0; categoryIndex < QueueDisplayCategoryOrder.Length; categoryIndex++)
        {
            var category = QueueDisplayCategoryOrder[categoryIndex];
            entries.Add(new IndustryQueueDisplayEntry
            {
                IsSummary = true,
                GroupCategory = category,
                ItemId = EntityId.Invalid,
                UnusedCapacityPercent = unusedByCategory.TryGetValue(category, out var unused) ? unused : 100.0
            });

            var categoryItems = queueItems
                .Where(entry => NormalizeQueueGroupCategory(entry.Item.ProductionCategory) == category)
                .ToList();
            for (var index = 0; index < categoryItems.Count; index++)
            {
                var item = categoryItems[index];
                entries.Add(new IndustryQueueDisplayEntry
                {
                    IsSummary = false,
                    GroupCategory = category,
                    ItemId = item.ItemId,
                    Item = item.Item
                });
            }
        }

        return entries;
    }

    /// <summary>
    /// Collects the colony's queue items with their entity ids, sorted by queue index and then
    /// entity id.
    /// </summary>
    internal static List<(EntityId ItemId, IndustryQueueItemComponent Item)> GetIndustryQueueItemsForColony(IWorld world, EntityId colonyId)
    {
        var list = new List<(EntityId ItemId, IndustryQueueItemComponent Item)>();
        world.ForEach<IndustryQueueItemComponent>((id, ref item) =>
        {
            if (item.ColonyId != colonyId)
            {
                return;
            }

            list.Add((id, item));
        });

        // The id tiebreak gives a fixed order when two items share a queue index, which the
        // allocation passes depend on.
        list.Sort((a, b) =>
        {
            var queueCompare = a.Item.QueueIndex.CompareTo(b.Item.QueueIndex);
            if (queueCompare != 0)
            {
                return queueCompare;
            }

            return a.ItemId.Id.CompareTo(b.ItemId.Id);
        });

        return list;
    }

    /// <summary>
    /// Returns stock amounts by resource handle with reserves dropped.
    /// </summary>
    internal static Dictionary<int, double> GetIndustryResourceAmounts(IWorld world, EntityId colonyId)
    {
        var result = new Dictionary<int, double>();
        foreach (var kvp in GetIndustryResourceStockpiles(world, colonyId))
        {
            result[kvp.Key] = kvp.Value.Amount;
        }

        return result;
    }

    /// <summary>
    /// Returns stock and reserve per resource handle for a colony. If two stockpile components
    /// share a handle, the last one visited wins.
    /// </summary>
    internal static Dictionary<int, (double Amount, double Reserve)> GetIndustryResourceStockpiles(IWorld world, EntityId colonyId)
    {
        var dict = new Dictionary<int, (double, double)>();

        world.ForEach<ColonyStockpileComponent>((a, ref stock) =>
        {
            if (stock.ColonyId != colonyId)
            {
                return;
            }
            dict[stock.ResourceHandle] = (stock.Amount, stock.Reserve);
        });

        // Only when the colony has no stockpile components are the older resource amount
        // components read, with a reserve of 0.
        if (dict.Count == 0)
        {
            world.ForEach<IndustryResourceAmountComponent>((a, ref amt) =>
            {
                if (amt.ColonyId != colonyId)
                {
                    return;
                }
                dict[amt.ResourceHandle] = (amt.Amount, 0d);
            });
        }

        return dict;
    }
}
