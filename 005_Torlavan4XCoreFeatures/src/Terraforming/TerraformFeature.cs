/*
 * Terraforming is wired into the game here: enabling it prepares the gas catalog, registers the
 * atmosphere and terraform components under fixed string keys, adds the three terraform systems,
 * and creates a shared UI controller. Player commands then follow one path: parse the payload,
 * find the colony selected in the shared colony-management UI state, write the value to both the
 * terraform UI state and the colony's TerraformTargetComponent, and refresh the caller's session.
 * Space-master commands skip the target and write pressure or hydro extent straight into the
 * colony's BodyEnvironmentComponent. The space-master modal commands keep draft text in the
 * colony-management UI state until an apply command parses and commits it.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.Systems;
using Torlavan4X.Core.Features.Terraforming.UI;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shared;
using System.Globalization;

namespace Torlavan4X.Core.Features.Terraforming;

/// <summary>
/// The feature depends on CoreFeature, and its id constant doubles as the attribute argument, so
/// both must change together.
/// </summary>
[Feature(FeatureId)]
[FeatureDependency(typeof(CoreFeature))]
public sealed class TerraformFeature : IFeature
{
    public const string FeatureId = "torlavan4x.core.terraforming";
    /// <summary>
    /// Static so that other terraform code can reach the controller without a feature instance. It
    /// is rebuilt on each enable and nulled on disable, so readers must handle null.
    /// </summary>
    internal static TerraformUiController? Ui { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        // The catalog is initialized before any component or system is registered.
        GasCatalog.Initialize();
        const string kAtmosphere = "torlavan4x.core.atmosphere";
        const string kGasEntry = "torlavan4x.core.gas_entry";
        const string kAtmosphereBodyLink = "torlavan4x.core.atmosphere_body_link";
        const string kTerraformTarget = "torlavan4x.core.terraform_target";
        const string kTerraformRate = "torlavan4x.core.terraform_rate";
        const string kTerraformUiState = "torlavan4x.core.terraform_ui_state";

        // A fresh controller replaces any earlier one each time the feature is enabled.
        Ui = new TerraformUiController();

        context.RegisterComponent<AtmosphereComponent>(kAtmosphere);
        context.RegisterComponent<GasEntry>(kGasEntry);
        context.RegisterComponent<AtmosphereBodyLink>(kAtmosphereBodyLink);
        context.RegisterComponent<TerraformTargetComponent>(kTerraformTarget);
        context.RegisterComponent<TerraformRateComponent>(kTerraformRate);
        context.RegisterComponent<TerraformUiStateComponent>(kTerraformUiState);

        context.RegisterSystem(new AtmosphereRecalculationSystem());
        context.RegisterSystem(new TerraformRateSystem());
        context.RegisterSystem(new TerraformExecutionSystem());
    }

    public void OnDisable()
    {
        Ui = null;
    }

    [ModCommand("core.terraform_select_gas", PlayerRole.Player)]
    void SelectGas(IFeatureContext context, CommandContext ctx, object payload)
    {
        // The "None" option sends an empty value, which clears the target gas (id 0).
        if ((!TryParseIntValue(payload, out var selectedGasId) && UiPayloadParser.TryParseSelectValue(payload) != string.Empty)
            || selectedGasId < 0)
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out var uiStateEntity))
        {
            return;
        }

        // Each handler ensures the terraform UI state on the shared entity before taking a ref to
        // it, so Get cannot miss.
        TerraformUiController.EnsureUiState(uiStateEntity);
        ref var uiState = ref uiStateEntity.Get<TerraformUiStateComponent>();
        uiState.SelectedGasId = selectedGasId;

        // The UI field is written before EnsureTargetComponent, so a target created here already
        // carries the new gas; the next line covers the case where the target already existed.
        ref var target = ref EnsureTargetComponent(colonyEntity, uiState);
        target.TargetGasId = selectedGasId;
        // A colony counts as having a target when a real gas is chosen or auto mode is on; gas 0
        // with auto off gives false.
        uiState.HasTerraformTarget = selectedGasId > 0 || target.AutoTerraform;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_toggle_mode", PlayerRole.Player)]
    void ToggleMode(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!TryParseCheckboxValue(payload, out var isAdd))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out var uiStateEntity))
        {
            return;
        }

        TerraformUiController.EnsureUiState(uiStateEntity);
        ref var uiState = ref uiStateEntity.Get<TerraformUiStateComponent>();
        uiState.IsAddMode = isAdd;

        ref var target = ref EnsureTargetComponent(colonyEntity, uiState);
        // Both the UI flag and the stored target mode are updated, keeping them in step.
        target.Mode = isAdd ? TerraformMode.Add : TerraformMode.Remove;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_set_target_atm", PlayerRole.Player)]
    void SetTargetAtm(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!TryParseDoubleValue(payload, out var targetAtm))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out var uiStateEntity))
        {
            return;
        }

        TerraformUiController.EnsureUiState(uiStateEntity);
        ref var uiState = ref uiStateEntity.Get<TerraformUiStateComponent>();
        // Negative input is floored, so -2 becomes 0 in both the UI state and the target.
        uiState.TargetAtm = Math.Max(0d, targetAtm);

        ref var target = ref EnsureTargetComponent(colonyEntity, uiState);
        target.TargetAtmLevel = uiState.TargetAtm;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_toggle_auto", PlayerRole.Player)]
    void ToggleAuto(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!TryParseCheckboxValue(payload, out var isAuto))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out var uiStateEntity))
        {
            return;
        }

        TerraformUiController.EnsureUiState(uiStateEntity);
        ref var uiState = ref uiStateEntity.Get<TerraformUiStateComponent>();
        uiState.AutoTerraform = isAuto;

        // Unlike the other handlers, this does not call EnsureTargetComponent. Turning auto off
        // never creates a target, while turning it on creates one with only auto and Add mode set.
        if (colonyEntity.Has<TerraformTargetComponent>())
        {
            colonyEntity.Get<TerraformTargetComponent>().AutoTerraform = isAuto;
        }
        else if (isAuto)
        {
            colonyEntity.Set(new TerraformTargetComponent
            {
                AutoTerraform = true,
                Mode = TerraformMode.Add
            });
        }

        // Reads SelectedGasId from the UI state rather than from the target, so a gas chosen
        // earlier still keeps the flag true.
        uiState.HasTerraformTarget = uiState.SelectedGasId > 0 || isAuto;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_set_hydro_extent", PlayerRole.Player)]
    void SetHydroExtent(IFeatureContext context, CommandContext ctx, object payload)
    {
        // This edits the body itself, so it is limited to connections in space-master mode.
        if (!IsSpaceMaster(ctx))
        {
            return;
        }

        if (!TryParseDoubleValue(payload, out var extent))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out _))
        {
            return;
        }

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            return;
        }

        ref var bodyEnv = ref colonyEntity.Get<BodyEnvironmentComponent>();
        // Hydro extent is held to the 0 to 100 range, so 150 is stored as 100 and -5 as 0.
        bodyEnv.HydroExtent = Math.Clamp(extent, 0d, 100d);
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_sm_edit_atm", PlayerRole.Player)]
    void SmEditAtm(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out _))
        {
            return;
        }

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        uiState.SmTerraformAtmModalVisible = true;
        // A colony without an environment component shows 0 in the modal rather than aborting.
        var currentAtm = colonyEntity.Has<BodyEnvironmentComponent>() ? colonyEntity.Get<BodyEnvironmentComponent>().AtmosphericPressure : 0d;
        // Up to four decimals in invariant culture, so 1.23456 appears as "1.2346" and the apply
        // step can parse it back.
        uiState.SmTerraformAtmInput = (FixedString32)currentAtm.ToString("0.####", CultureInfo.InvariantCulture);
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_sm_set_atm_value", PlayerRole.Player)]
    void SmSetAtmValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            return;
        }

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        // Payloads with no input value keep the previous draft text. No refresh is sent, so only
        // the stored text changes.
        uiState.SmTerraformAtmInput = (FixedString32)(UiPayloadParser.TryParseInputValue(payload) ?? (string)uiState.SmTerraformAtmInput);
    }

    [ModCommand("core.terraform_sm_close_atm_modal", PlayerRole.Player)]
    void SmCloseAtmModal(IFeatureContext context, CommandContext ctx, object payload)
    {
        // Closing has no space-master check and clears the draft so the next open starts from the
        // current value.
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        uiState.SmTerraformAtmModalVisible = false;
        uiState.SmTerraformAtmInput = (FixedString32)"";
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_sm_apply_atm", PlayerRole.Player)]
    void SmApplyAtm(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            return;
        }

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        // The draft text is parsed with invariant culture and group separators, so "1,000.5" gives
        // 1000.5. If parsing fails, the method returns and the modal stays open with its text.
        if (!double.TryParse(uiState.SmTerraformAtmInput.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var atm))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out _))
        {
            return;
        }

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            return;
        }

        ref var bodyEnv = ref colonyEntity.Get<BodyEnvironmentComponent>();
        // Negative pressure is floored to 0 before being written to the body.
        bodyEnv.AtmosphericPressure = Math.Max(0d, atm);

        // The modal is closed and cleared only after a successful write. Every early return above
        // leaves it open.
        uiState.SmTerraformAtmModalVisible = false;
        uiState.SmTerraformAtmInput = (FixedString32)"";
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_sm_edit_hydro", PlayerRole.Player)]
    void SmEditHydro(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out _))
        {
            return;
        }

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        uiState.SmTerraformHydroModalVisible = true;
        var currentHydro = colonyEntity.Has<BodyEnvironmentComponent>() ? colonyEntity.Get<BodyEnvironmentComponent>().HydroExtent : 0d;
        // Hydro is seeded with up to two decimals, for example 42.567 shows as "42.57".
        uiState.SmTerraformHydroInput = (FixedString32)currentHydro.ToString("0.##", CultureInfo.InvariantCulture);
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_sm_set_hydro_value", PlayerRole.Player)]
    void SmSetHydroValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            return;
        }

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        uiState.SmTerraformHydroInput = (FixedString32)(UiPayloadParser.TryParseInputValue(payload) ?? (string)uiState.SmTerraformHydroInput);
    }

    [ModCommand("core.terraform_sm_close_hydro_modal", PlayerRole.Player)]
    void SmCloseHydroModal(IFeatureContext context, CommandContext ctx, object payload)
    {
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        uiState.SmTerraformHydroModalVisible = false;
        uiState.SmTerraformHydroInput = (FixedString32)"";
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.terraform_sm_apply_hydro", PlayerRole.Player)]
    void SmApplyHydro(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            return;
        }

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        if (!double.TryParse(uiState.SmTerraformHydroInput.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var extent))
        {
            return;
        }

        if (!TryGetColonyAndUiState(context.World, out var colonyEntity, out _))
        {
            return;
        }

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            return;
        }

        ref var bodyEnv = ref colonyEntity.Get<BodyEnvironmentComponent>();
        // The same 0 to 100 clamp as SetHydroExtent, so "250" applies as 100.
        bodyEnv.HydroExtent = Math.Clamp(extent, 0d, 100d);

        uiState.SmTerraformHydroModalVisible = false;
        uiState.SmTerraformHydroInput = (FixedString32)"";
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    private static bool IsSpaceMaster(CommandContext ctx)
    {
        // Space-master mode is checked per connection, so only the issuing connection's mode
        // matters.
        return SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId);
    }

    private static bool TryGetColonyAndUiState(
        IWorld world,
        out IEntityRef colonyEntity,
        out IEntityRef uiStateEntity)
    {
        colonyEntity = null!;
        // The UI state entity and its state are created if missing, before the selection test.
        // Callers therefore get a usable uiStateEntity even when false is returned.
        uiStateEntity = ColonyManagementUiStateAccessor.EnsureEntity(world);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(world);
        if (uiState.SelectedColonyId == EntityId.Invalid)
        {
            return false;
        }

        // The entity is looked up by rebuilding an EntityId from the selected id's Id with 0 as
        // its second argument. A missing entity yields false.
        colonyEntity = world.GetEntity(new EntityId(uiState.SelectedColonyId.Id, 0));
        return colonyEntity is not null;
    }

    /// <summary>
    /// When the colony has no target yet, one is built from every current UI field at once, so
    /// earlier selections carry into it. The ref returned points at the stored component, so
    /// callers' writes persist.
    /// </summary>
    private static ref TerraformTargetComponent EnsureTargetComponent(IEntityRef colonyEntity, TerraformUiStateComponent uiState)
    {
        if (!colonyEntity.Has<TerraformTargetComponent>())
        {
            colonyEntity.Set(new TerraformTargetComponent
            {
                TargetGasId = uiState.SelectedGasId,
                Mode = uiState.IsAddMode ? TerraformMode.Add : TerraformMode.Remove,
                TargetAtmLevel = uiState.TargetAtm,
                AutoTerraform = uiState.AutoTerraform
            });
        }

        return ref colonyEntity.Get<TerraformTargetComponent>();
    }

    private static bool TryParseIntValue(object payload, out int value)
    {
        value = 0;
        // Typed input text is preferred over a plain string payload.
        var parsed = UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);
        // Invariant culture is tried first, then the current culture. On failure value ends as 0,
        // which SelectGas relies on for the empty "None" case.
        return int.TryParse(parsed, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
               || int.TryParse(parsed, out value);
    }

    private static bool TryParseDoubleValue(object payload, out double value)
    {
        value = 0d;
        var parsed = UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);
        // The invariant parse accepts exponents and group separators, for example "2.5e1" gives
        // 25. The current-culture parse is a fallback.
        return double.TryParse(
                   parsed,
                   NumberStyles.Float | NumberStyles.AllowThousands,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(parsed, out value);
    }

    private static bool TryParseCheckboxValue(object payload, out bool value)
    {
        value = false;
        // A checkbox state in the payload wins. Otherwise text such as "True" or "false" is
        // accepted, since bool.TryParse ignores case.
        var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload);
        if (isChecked.HasValue)
        {
            value = isChecked.Value;
            return true;
        }

        var parsed = UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);
        return bool.TryParse(parsed, out value);
    }
}
