/*
 * Runs the server side of a missile design editor, keeping one draft per connection in static
 * dictionaries keyed by connection id. UI commands change a piece of the draft and then ask the UI
 * controller to patch or reload the screen. Edits pass through NormalizeConnectionState, which
 * clamps values and clears fields that conflict with the chosen flags, so the stored draft stays
 * consistent. TryBuildCurrentDesign turns the draft and the best unlocked technologies into
 * calculator input and stats, and TryCreateDesign stores the result as a new design entity owned
 * by the player's race. Loading a stored design takes two steps: a select command records a
 * pending id and shows a confirmation, and ConfirmLoad copies that design back into the draft.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.OrdnanceDesigner;

[Feature("torlavan4x.core.ordnance_designer_ui")]
[FeatureDependency(typeof(CoreFeature))]
public sealed partial class OrdnanceDesignerUiFeature : IFeature
{
    /// <summary>
    /// Created in OnEnable and set to null in OnDisable. Every call on it here goes through ?., so
    /// a command that arrives while it is null still changes state but sends no screen update.
    /// </summary>
    internal static OrdnanceDesignerUiController? Ui { get; private set; }
    /// <summary>
    /// True while the connection has the editor open. MarkClosed stores false rather than removing
    /// the key, so OnHotReload sees the entry and skips it. A missing key is read as closed.
    /// </summary>
    internal static readonly Dictionary<string, bool> OpenByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// This dictionary and the next five hold the parts of the draft. Each part is filled with its
    /// type's Default on first access by the matching GetOrCreate method, and MarkClosed removes
    /// all of them.
    /// </summary>
    internal static readonly Dictionary<string, State.OrdnanceMspState> MspAllocationsByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, State.OrdnanceFlagState> FlagsByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, State.OrdnanceCountState> CountsByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, State.EngineSelection> EngineSelectionByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, State.SecondStageSelection> SecondStageByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, State.OrdnanceNameState> NameByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Entity id of the stored design now loaded into the draft; a missing entry reads as 0,
    /// meaning none. SelectDesign and LoadPreviousDesign compare against it, so picking the design
    /// that is already loaded does not prompt again.
    /// </summary>
    internal static readonly Dictionary<string, long> SelectedDesignByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Id of the design waiting for confirmation. It is paired with LoadConfirmVisibleByConnection:
    /// the select commands set both together, and ConfirmLoad and CancelLoad remove both together.
    /// </summary>
    internal static readonly Dictionary<string, long> PendingLoadEntityIdByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, bool> LoadConfirmVisibleByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Last non-blank player id seen on the connection, stored by RememberPlayerContext.
    /// ResolveOwnerRaceId searches it by value to find every connection that belongs to the same
    /// player.
    /// </summary>
    internal static readonly Dictionary<string, string> PlayerIdByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Message shown in the editor. Most edit commands remove it, so the result of an earlier
    /// action does not stay beside a draft that has since changed.
    /// </summary>
    internal static readonly Dictionary<string, string> StatusTextByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Race name chosen with SelectRace. ResolveOwnerRaceId applies it to any connection of the
    /// same player, not only to the connection that made the choice.
    /// </summary>
    internal static readonly Dictionary<string, string> SelectedRaceByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by ToggleFreezeName; a missing entry reads as false.
    /// </summary>
    internal static readonly Dictionary<string, bool> FreezeNameByConnection = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates the controller before anything can route commands to it, then registers the two
    /// design components, the calculators and a shell entry whose open command is the one
    /// ToggleOrdnanceDesigner handles.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        Ui = new OrdnanceDesignerUiController();
        context.RegisterComponent<Components.OrdnanceDesign>("torlavan4x.core.ordnance_design");
        context.RegisterComponent<Components.OrdnanceDesignStatus>("torlavan4x.core.ordnance_design_status");
        Calculations.OrdnanceCalculatorRegistration.RegisterAll();

        context.Shell.Register(new ShellEntry(
            Id: "ordnance_designer",
            Surface: ShellSurface.System,
            Title: "Missile Design",
            Icon: Icon.Font("🚀"),
            OpenCommandId: "core.toggle_ordnance_designer",
            SortOrder: 500));

        // The lambda captures context so the hot-reload handler can later reload the screens of
        // connections that have the editor open.
        context.Events.Subscribe<Torlavan.Api.Events.HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    /// <summary>
    /// Drops the controller and every connection's state, so a later OnEnable starts with no open
    /// editors and empty drafts.
    /// </summary>
    public void OnDisable()
    {
        Ui = null;
        OpenByConnection.Clear();
        MspAllocationsByConnection.Clear();
        FlagsByConnection.Clear();
        CountsByConnection.Clear();
        EngineSelectionByConnection.Clear();
        SecondStageByConnection.Clear();
        NameByConnection.Clear();
        SelectedDesignByConnection.Clear();
        PendingLoadEntityIdByConnection.Clear();
        LoadConfirmVisibleByConnection.Clear();
        PlayerIdByConnection.Clear();
        StatusTextByConnection.Clear();
        SelectedRaceByConnection.Clear();
        FreezeNameByConnection.Clear();
    }

    /// <summary>
    /// Performs the same clearing as OnDisable but is static, so tests can reset the shared
    /// dictionaries between cases without a feature instance.
    /// </summary>
    internal static void ResetForTests()
    {
        Ui = null;
        OpenByConnection.Clear();
        MspAllocationsByConnection.Clear();
        FlagsByConnection.Clear();
        CountsByConnection.Clear();
        EngineSelectionByConnection.Clear();
        SecondStageByConnection.Clear();
        NameByConnection.Clear();
        SelectedDesignByConnection.Clear();
        PendingLoadEntityIdByConnection.Clear();
        LoadConfirmVisibleByConnection.Clear();
        PlayerIdByConnection.Clear();
        StatusTextByConnection.Clear();
        SelectedRaceByConnection.Clear();
        FreezeNameByConnection.Clear();
    }

    /// <summary>
    /// Opens the editor when it is closed and closes it when it is open. Closing also calls
    /// MarkClosed, which discards the draft, so reopening starts from Default values rather than
    /// from the last edits.
    /// </summary>
    [ModCommand("core.toggle_ordnance_designer", PlayerRole.Empire)]
    private void ToggleOrdnanceDesigner(IFeatureContext context, CommandContext ctx, object? _)
    {
        // Each command handler starts with this call, so the player id and Space Master state for
        // the connection are current before any lookup that depends on them.
        RememberPlayerContext(ctx);

        // A connection with no entry is treated as closed and takes the opening path.
        if (OpenByConnection.TryGetValue(ctx.ConnectionId, out var open) && open)
        {
            Shared.UI.StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        // The opening path does the same steps as OpenOrdnanceDesigner. NavMode.Swap replaces the
        // current screen, while the edit commands below use Patch or a Patch reload on the screen
        // that is already shown.
        Shared.UI.StaticScreenNavigator.ClearState(ctx.ConnectionId);
        EnsureConnectionDefaults(ctx.ConnectionId);
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Swap);
        OpenByConnection[ctx.ConnectionId] = true;
    }

    /// <summary>
    /// The payload's id selects which MSP field gets the value. An id matching no case changes
    /// nothing, but the state is still stored, normalized and patched.
    /// </summary>
    [ModCommand("core.ordnance.set_msp", PlayerRole.Empire)]
    private void SetMsp(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        // Without an id the value cannot be matched to a field, so the screen is reloaded to show
        // the stored values again.
        var id = TryGetPayloadId(payload);
        if (string.IsNullOrWhiteSpace(id))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        // ParseDouble reads with invariant culture: "1.5" gives 1.5, while "1,5" or any other text
        // gives 0. A negative entry such as "-2" is stored as it is and then raised to 0 by
        // NormalizeConnectionState for warhead, fuel and sensor MSP; engine and reactor MSP are
        // not clamped there.
        var value = ParseDouble(UiPayloadParser.TryParseInputValue(payload));
        var state = GetOrCreateMspState(ctx.ConnectionId);
        switch (id)
        {
            case "ordnance_msp_warhead": state.WarheadMsp = value; break;
            case "ordnance_msp_fuel": state.FuelMsp = value; break;
            case "ordnance_msp_engine": state.EngineMsp = value; break;
            case "ordnance_msp_active_sensor": state.ActiveSensorMsp = value; break;
            case "ordnance_msp_thermal_sensor": state.ThermalSensorMsp = value; break;
            case "ordnance_msp_em_sensor": state.EmSensorMsp = value; break;
            case "ordnance_msp_geo_sensor": state.GeoSensorMsp = value; break;
            case "ordnance_msp_reactor": state.ReactorMsp = value; break;
        }

        // The changed value is stored back before NormalizeConnectionState, which reads the draft
        // from the dictionaries, adjusts it and stores it again.
        MspAllocationsByConnection[ctx.ConnectionId] = state;
        NormalizeConnectionState(ctx.ConnectionId);
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.ordnance.toggle_flag", PlayerRole.Empire)]
    private void ToggleFlag(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var id = TryGetPayloadId(payload);
        if (string.IsNullOrWhiteSpace(id))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        // Null when the payload carries no checked state; each case then flips the current value
        // instead of setting it.
        var isChecked = TryParseCheckboxIsChecked(payload);

        var state = GetOrCreateFlagState(ctx.ConnectionId);
        switch (id)
        {
            case "ordnance_flag_eccm": state.Eccm = isChecked ?? !state.Eccm; break;
            case "ordnance_flag_atg": state.Atg = isChecked ?? !state.Atg; break;
            case "ordnance_flag_retargeting": state.Retargeting = isChecked ?? !state.Retargeting; break;
            case "ordnance_flag_laser_warhead": state.LaserWarhead = isChecked ?? !state.LaserWarhead; break;
            case "ordnance_flag_enhanced_radiation": state.EnhancedRadiation = isChecked ?? !state.EnhancedRadiation; break;
            case "ordnance_flag_ship_decoy": state.ShipDecoy = isChecked ?? !state.ShipDecoy; break;
            case "ordnance_flag_no_engine": state.NoEngine = isChecked ?? !state.NoEngine; break;
            // The three pod flags exclude each other: turning one on clears the other two, while
            // turning one off leaves the others as they were. Example: autocannon pod on, then
            // bombardment pod checked, gives bombardment true, autocannon false and air-to-air
            // false.
            case "ordnance_flag_bombardment_pod":
                state.BombardmentPod = isChecked ?? !state.BombardmentPod;
                if (state.BombardmentPod)
                {
                    state.AutocannonPod = false;
                    state.AirToAirPod = false;
                }
                break;
            case "ordnance_flag_autocannon_pod":
                state.AutocannonPod = isChecked ?? !state.AutocannonPod;
                if (state.AutocannonPod)
                {
                    state.BombardmentPod = false;
                    state.AirToAirPod = false;
                }
                break;
            case "ordnance_flag_air_to_air_pod":
                state.AirToAirPod = isChecked ?? !state.AirToAirPod;
                if (state.AirToAirPod)
                {
                    state.BombardmentPod = false;
                    state.AutocannonPod = false;
                }
                break;
        }

        FlagsByConnection[ctx.ConnectionId] = state;
        // Normalizing after the flag change applies its side effects at once; for example,
        // checking ship decoy also sets NoEngine and zeroes fuel and sensor MSP.
        NormalizeConnectionState(ctx.ConnectionId);
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Unparsable text becomes 0, and NormalizeConnectionState then lifts values to their minimums:
    /// decoys and detonation ranges to 0, multiple warheads and resolution to 1. Example: entering
    /// "0" for multiple warheads stores 1.
    /// </summary>
    [ModCommand("core.ordnance.set_count", PlayerRole.Empire)]
    private void SetCount(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var id = TryGetPayloadId(payload);
        if (string.IsNullOrWhiteSpace(id))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        var value = ParseInt(UiPayloadParser.TryParseInputValue(payload));
        var state = GetOrCreateCountState(ctx.ConnectionId);
        switch (id)
        {
            case "ordnance_count_decoys": state.NumDecoys = value; break;
            case "ordnance_count_multiple_warheads": state.MultipleWarheads = value; break;
            case "ordnance_count_resolution": state.Resolution = value; break;
            case "ordnance_count_min_detonation": state.MinDetonation = value; break;
            case "ordnance_count_max_detonation": state.MaxDetonation = value; break;
        }

        CountsByConnection[ctx.ConnectionId] = state;
        NormalizeConnectionState(ctx.ConnectionId);
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The grid sends an object with rowKey and value, and the rowKey prefix picks the group. These
    /// row keys differ from the ids the single-field commands accept, e.g. count_warheads here
    /// against ordnance_count_multiple_warheads in SetCount. A rowKey with another prefix, or an
    /// unknown suffix, changes nothing but still normalizes and patches.
    /// </summary>
    [ModCommand("core.ordnance.grid_edit", PlayerRole.Empire)]
    private void GridEdit(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);

        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        var rowKey = json.TryGetProperty("rowKey", out var keyEl) && keyEl.ValueKind == JsonValueKind.String
            ? keyEl.GetString() ?? ""
            : "";
        // When value is missing, the default JsonElement has ValueKind Undefined, so an MSP or
        // count row becomes 0 and a flag row becomes false.
        var value = json.TryGetProperty("value", out var valEl) ? valEl : default;

        if (string.IsNullOrEmpty(rowKey))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        if (rowKey.StartsWith("msp_"))
        {
            var state = GetOrCreateMspState(ctx.ConnectionId);
            // The grid sends the text typed in the cell; a number is read as it is. Unparsable
            // text sets the field to 0 rather than leaving it unchanged.
            var d = value.ValueKind == JsonValueKind.Number ? value.GetDouble() : ParseDouble(value.ValueKind == JsonValueKind.String ? value.GetString() : null);
            switch (rowKey)
            {
                case "msp_warhead": state.WarheadMsp = d; break;
                case "msp_fuel": state.FuelMsp = d; break;
                case "msp_engine": state.EngineMsp = d; break;
                case "msp_active_sensor": state.ActiveSensorMsp = d; break;
                case "msp_thermal_sensor": state.ThermalSensorMsp = d; break;
                case "msp_em_sensor": state.EmSensorMsp = d; break;
                case "msp_geo_sensor": state.GeoSensorMsp = d; break;
                case "msp_reactor": state.ReactorMsp = d; break;
            }
            MspAllocationsByConnection[ctx.ConnectionId] = state;
        }
        else if (rowKey.StartsWith("flag_"))
        {
            var state = GetOrCreateFlagState(ctx.ConnectionId);
            // Unlike ToggleFlag there is no flip here: only JSON true or the exact string "true"
            // sets the flag. Any other value, including "True" or a missing value, clears it.
            var b = value.ValueKind == JsonValueKind.True ||
                    (value.ValueKind == JsonValueKind.String && value.GetString() == "true");
            switch (rowKey)
            {
                case "flag_eccm": state.Eccm = b; break;
                case "flag_atg": state.Atg = b; break;
                case "flag_retargeting": state.Retargeting = b; break;
                case "flag_laser_warhead": state.LaserWarhead = b; break;
                case "flag_enhanced_radiation": state.EnhancedRadiation = b; break;
                case "flag_ship_decoy": state.ShipDecoy = b; break;
                case "flag_no_engine": state.NoEngine = b; break;
                // The same mutual exclusion of the three pod flags as in ToggleFlag.
                case "flag_bombardment_pod":
                    state.BombardmentPod = b;
                    if (state.BombardmentPod)
                    {
                        state.AutocannonPod = false;
                        state.AirToAirPod = false;
                    }
                    break;
                case "flag_autocannon_pod":
                    state.AutocannonPod = b;
                    if (state.AutocannonPod)
                    {
                        state.BombardmentPod = false;
                        state.AirToAirPod = false;
                    }
                    break;
                case "flag_air_to_air_pod":
                    state.AirToAirPod = b;
                    if (state.AirToAirPod)
                    {
                        state.BombardmentPod = false;
                        state.AutocannonPod = false;
                    }
                    break;
            }
            FlagsByConnection[ctx.ConnectionId] = state;
        }
        else if (rowKey.StartsWith("count_"))
        {
            // A JSON number is read with GetInt32, so it must be whole and fit an int; a string
            // goes through ParseInt, which gives 0 when it cannot be read.
            var i = value.ValueKind == JsonValueKind.Number ? value.GetInt32() : ParseInt(value.ValueKind == JsonValueKind.String ? value.GetString() : null);
            var state = GetOrCreateCountState(ctx.ConnectionId);
            switch (rowKey)
            {
                case "count_decoys": state.NumDecoys = i; break;
                case "count_warheads": state.MultipleWarheads = i; break;
                case "count_resolution": state.Resolution = i; break;
                case "count_min_det": state.MinDetonation = i; break;
                case "count_max_det": state.MaxDetonation = i; break;
            }
            CountsByConnection[ctx.ConnectionId] = state;
        }

        NormalizeConnectionState(ctx.ConnectionId);
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A zero, negative or unparsable modifier becomes 1. This command does not normalize, so for
    /// an engineless draft the reset of the modifier happens at the next normalization, such as the
    /// one inside TryBuildCurrentDesign.
    /// </summary>
    [ModCommand("core.ordnance.select_engine_power", PlayerRole.Empire)]
    private void SelectEnginePower(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var state = GetOrCreateEngineSelection(ctx.ConnectionId);
        state.PowerModifier = ParseDouble(UiPayloadParser.TryParseInputValue(payload));
        if (state.PowerModifier <= 0) state.PowerModifier = 1d;
        EngineSelectionByConnection[ctx.ConnectionId] = state;
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A zero, negative or unparsable size becomes 0.1 MSP; for example, entering "0" stores 0.1.
    /// </summary>
    [ModCommand("core.ordnance.select_engine_size", PlayerRole.Empire)]
    private void SelectEngineSize(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var state = GetOrCreateEngineSelection(ctx.ConnectionId);
        state.EngineSizeMsp = ParseDouble(UiPayloadParser.TryParseInputValue(payload));
        if (state.EngineSizeMsp <= 0) state.EngineSizeMsp = 0.1d;
        EngineSelectionByConnection[ctx.ConnectionId] = state;
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Unparsable text stores 0, which BuildSecondStageInput treats as having no second stage.
    /// </summary>
    [ModCommand("core.ordnance.select_second_stage_design", PlayerRole.Empire)]
    private void SelectSecondStageDesign(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var state = GetOrCreateSecondStageSelection(ctx.ConnectionId);
        state.DesignEntityId = ParseLong(UiPayloadParser.TryParseInputValue(payload));
        SecondStageByConnection[ctx.ConnectionId] = state;
        NormalizeConnectionState(ctx.ConnectionId);
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A count below 1, such as "0", is raised to 1 by the normalization that follows.
    /// </summary>
    [ModCommand("core.ordnance.set_second_stage_count", PlayerRole.Empire)]
    private void SetSecondStageCount(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var state = GetOrCreateSecondStageSelection(ctx.ConnectionId);
        state.Count = ParseInt(UiPayloadParser.TryParseInputValue(payload));
        SecondStageByConnection[ctx.ConnectionId] = state;
        NormalizeConnectionState(ctx.ConnectionId);
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Negative ranges become 0 when normalized. Fractions are kept here and rounded only when
    /// TryBuildCurrentDesign builds the calculator input.
    /// </summary>
    [ModCommand("core.ordnance.set_second_stage_range", PlayerRole.Empire)]
    private void SetSecondStageRange(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var state = GetOrCreateSecondStageSelection(ctx.ConnectionId);
        state.SeparationRange = ParseDouble(UiPayloadParser.TryParseInputValue(payload));
        SecondStageByConnection[ctx.ConnectionId] = state;
        NormalizeConnectionState(ctx.ConnectionId);
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The name is trimmed, and a payload with no value stores an empty string. Names are not
    /// touched by NormalizeConnectionState.
    /// </summary>
    [ModCommand("core.ordnance.set_design_name", PlayerRole.Empire)]
    private void SetDesignName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var state = GetOrCreateNameState(ctx.ConnectionId);
        state.DesignName = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
        NameByConnection[ctx.ConnectionId] = state;
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.ordnance.set_company_name", PlayerRole.Empire)]
    private void SetCompanyName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var state = GetOrCreateNameState(ctx.ConnectionId);
        state.CompanyName = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
        NameByConnection[ctx.ConnectionId] = state;
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// First step of loading a stored design; the draft is not changed until ConfirmLoad. An id of
    /// 0 or less, or the design that is already loaded, only reloads the screen.
    /// </summary>
    [ModCommand("core.ordnance.select_design", PlayerRole.Empire)]
    private void SelectDesign(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var selectedEntityId = TryParseSelectedDesignId(payload);
        if (selectedEntityId <= 0)
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        // With nothing loaded the current value is 0, so any positive id opens the confirmation.
        var current = SelectedDesignByConnection.GetValueOrDefault(ctx.ConnectionId, 0L);
        if (selectedEntityId == current)
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        PendingLoadEntityIdByConnection[ctx.ConnectionId] = selectedEntityId;
        LoadConfirmVisibleByConnection[ctx.ConnectionId] = true;
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// On success only a toast is sent, with the cost rounded to whole RP: status "Created Alpha
    /// Lance." and cost 1234.6 give "Created Alpha Lance. — 1235 RP". On failure the reason becomes
    /// the status text. Either way the screen is reloaded.
    /// </summary>
    [ModCommand("core.ordnance.create", PlayerRole.Empire)]
    private void CreateDesign(IFeatureContext context, CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        EnsureConnectionDefaults(ctx.ConnectionId);
        if (TryCreateDesign(context, ctx, instantResearch: false, out var statusText, out var rpCost))
        {
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"ordnance_create_{Guid.NewGuid():N}",
                Severity = "success",
                Title = "Research Project Created",
                Message = $"{statusText} — {rpCost:F0} RP",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        else
        {
            StatusTextByConnection[ctx.ConnectionId] = statusText;
        }

        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// Requires Space Master mode, read from the player's profile at the time of the call. The
    /// design is created as available at once, and the returned research cost is discarded.
    /// </summary>
    [ModCommand("core.ordnance.instant", PlayerRole.Empire)]
    private void InstantDesign(IFeatureContext context, CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        EnsureConnectionDefaults(ctx.ConnectionId);
        if (!IsSpaceMasterModeActive(ctx))
        {
            StatusTextByConnection[ctx.ConnectionId] = "Instant designs are only available in Space Master mode.";
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        if (TryCreateDesign(context, ctx, instantResearch: true, out var statusText, out var _))
        {
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"ordnance_instant_{Guid.NewGuid():N}",
                Severity = "spacemaster",
                Title = "Design Instantly Researched",
                Message = statusText,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        else
        {
            StatusTextByConnection[ctx.ConnectionId] = statusText;
        }

        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// Fills the company name from the generator shared with the component designer, using the
    /// company-name type stored on the research category named below.
    /// </summary>
    [ModCommand("core.ordnance.company_name", PlayerRole.Empire)]
    private void GenerateCompanyName(IFeatureContext context, CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        EnsureConnectionDefaults(ctx.ConnectionId);
        var generator = global::Torlavan4X.Core.Features.ComponentDesigner.ComponentDesignerUiFeature.GetCompanyNameGenerator();
        var registry = context.Registry;
        var categoryHandle = global::Torlavan4X.Core.Features.Research.Data.ResearchRegistry.GetCategoryHandle(registry, "Core:MissileResearch");
        // When the category lookup returns a negative handle, type 0 is passed to the generator.
        var companyRaceType = categoryHandle >= 0
            ? global::Torlavan4X.Core.Features.Research.Data.ResearchRegistry.GetCompanyNameType(registry, categoryHandle)
            : 0;
        var state = GetOrCreateNameState(ctx.ConnectionId);
        state.CompanyName = generator.Generate(companyRaceType);
        NameByConnection[ctx.ConnectionId] = state;
        // An empty result from the generator is still stored as the company name; only the status
        // text changes.
        StatusTextByConnection[ctx.ConnectionId] = string.IsNullOrWhiteSpace(state.CompanyName)
            ? "No company-name data was available for ordnance design generation."
            : $"Generated company name '{state.CompanyName}'.";
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// Switches the race the draft is built for. Outside Space Master mode the player may only pick
    /// a race they own. A successful switch resets every part of the draft to Default and forgets
    /// the loaded design, while the pending load, freeze-name and open state stay as they were.
    /// </summary>
    [ModCommand("core.ordnance.select_race", PlayerRole.Empire)]
    private void SelectRace(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var raceName = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raceName))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        // IsRaceOwnedByPlayer decides by the first race whose name matches, ignoring case; an
        // unknown name counts as not owned.
        if (!IsSpaceMasterModeActive(ctx) && !IsRaceOwnedByPlayer(context.World, raceName, GetPlayerId(ctx.ConnectionId)))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        SelectedRaceByConnection[ctx.ConnectionId] = raceName;
        MspAllocationsByConnection[ctx.ConnectionId] = State.OrdnanceMspState.Default;
        FlagsByConnection[ctx.ConnectionId] = State.OrdnanceFlagState.Default;
        CountsByConnection[ctx.ConnectionId] = State.OrdnanceCountState.Default;
        EngineSelectionByConnection[ctx.ConnectionId] = State.EngineSelection.Default;
        SecondStageByConnection[ctx.ConnectionId] = State.SecondStageSelection.Default;
        NameByConnection[ctx.ConnectionId] = State.OrdnanceNameState.Default;
        SelectedDesignByConnection.Remove(ctx.ConnectionId);
        StatusTextByConnection[ctx.ConnectionId] = $"Switched to race: {raceName}";
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// Same two-step load as SelectDesign, but the id is read from the input's value text rather
    /// than from a row or select payload.
    /// </summary>
    [ModCommand("core.ordnance.load_previous", PlayerRole.Empire)]
    private void LoadPreviousDesign(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var entityId = ParseLong(UiPayloadParser.TryParseInputValue(payload));
        if (entityId <= 0)
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        var current = SelectedDesignByConnection.GetValueOrDefault(ctx.ConnectionId, 0L);
        if (entityId == current)
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        PendingLoadEntityIdByConnection[ctx.ConnectionId] = entityId;
        LoadConfirmVisibleByConnection[ctx.ConnectionId] = true;
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// The pending id and the confirmation are removed before loading, so the dialog closes whether
    /// or not the load succeeds.
    /// </summary>
    [ModCommand("core.ordnance.confirm_load", PlayerRole.Empire)]
    private void ConfirmLoad(IFeatureContext context, CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        var pending = PendingLoadEntityIdByConnection.GetValueOrDefault(ctx.ConnectionId, 0L);
        LoadConfirmVisibleByConnection.Remove(ctx.ConnectionId);
        PendingLoadEntityIdByConnection.Remove(ctx.ConnectionId);
        if (pending <= 0)
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
            return;
        }

        var error = string.Empty;
        // On failure the error text becomes the status; on success a fixed message replaces any
        // earlier status.
        if (TryLoadDesignIntoState(context, ctx.ConnectionId, pending, out error))
            StatusTextByConnection[ctx.ConnectionId] = "Loaded existing ordnance design into the editor.";
        else if (!string.IsNullOrWhiteSpace(error))
            StatusTextByConnection[ctx.ConnectionId] = error;

        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// Dismisses the confirmation; the draft and the loaded-design marker stay unchanged.
    /// </summary>
    [ModCommand("core.ordnance.cancel_load", PlayerRole.Empire)]
    private void CancelLoad(IFeatureContext context, CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        LoadConfirmVisibleByConnection.Remove(ctx.ConnectionId);
        PendingLoadEntityIdByConnection.Remove(ctx.ConnectionId);
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// A payload without a checked state flips the stored value. The status text is left in place
    /// and only a patch is sent.
    /// </summary>
    [ModCommand("core.ordnance.toggle_freeze_name", PlayerRole.Empire)]
    private void ToggleFreezeName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        var isChecked = TryParseCheckboxIsChecked(payload);
        var current = FreezeNameByConnection.GetValueOrDefault(ctx.ConnectionId, false);
        FreezeNameByConnection[ctx.ConnectionId] = isChecked ?? !current;
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A failed hot reload is only logged and no screen is refreshed. Otherwise each open editor is
    /// reloaded with Patch; drafts survive the reload because they live in the static dictionaries.
    /// </summary>
    private static void OnHotReload(IFeatureContext context, Torlavan.Api.Events.HotReloadEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            context.Logger.Warn("OrdnanceDesigner", evt.Error);
            return;
        }

        foreach (var kvp in OpenByConnection)
        {
            if (!kvp.Value)
                continue;

            Ui?.ReloadDesigner(context, kvp.Key, NavMode.Patch);
        }
    }

    /// <summary>
    /// Creates each missing part of the draft with its Default and keeps parts that already exist,
    /// then normalizes the result.
    /// </summary>
    internal static void EnsureConnectionDefaults(string connectionId)
    {
        GetOrCreateMspState(connectionId);
        GetOrCreateFlagState(connectionId);
        GetOrCreateCountState(connectionId);
        GetOrCreateEngineSelection(connectionId);
        GetOrCreateSecondStageSelection(connectionId);
        GetOrCreateNameState(connectionId);
        NormalizeConnectionState(connectionId);
    }

    /// <summary>
    /// Removes every per-connection entry, including the player id and chosen race, so
    /// ResolveOwnerRaceId no longer sees this connection's race choice.
    /// </summary>
    internal static void MarkClosed(string connectionId)
    {
        MspAllocationsByConnection.Remove(connectionId);
        FlagsByConnection.Remove(connectionId);
        CountsByConnection.Remove(connectionId);
        EngineSelectionByConnection.Remove(connectionId);
        SecondStageByConnection.Remove(connectionId);
        NameByConnection.Remove(connectionId);
        SelectedDesignByConnection.Remove(connectionId);
        PendingLoadEntityIdByConnection.Remove(connectionId);
        LoadConfirmVisibleByConnection.Remove(connectionId);
        PlayerIdByConnection.Remove(connectionId);
        StatusTextByConnection.Remove(connectionId);
        SelectedRaceByConnection.Remove(connectionId);
        FreezeNameByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }

    /// <summary>
    /// Same opening steps as ToggleOrdnanceDesigner but without RememberPlayerContext, so it relies
    /// on the player id stored by an earlier command.
    /// </summary>
    internal static void OpenOrdnanceDesigner(IFeatureContext context, string connectionId)
    {
        Shared.UI.StaticScreenNavigator.ClearState(connectionId);
        EnsureConnectionDefaults(connectionId);
        Ui?.ReloadDesigner(context, connectionId, NavMode.Swap);
        OpenByConnection[connectionId] = true;
    }

    /// <summary>
    /// Does nothing unless the connection has the editor open; otherwise reloads it with Patch so
    /// displayed stats follow the current data.
    /// </summary>
    internal static void RefreshOpenSpecDisplays(IFeatureContext context, CommandContext ctx)
    {
        if (!OpenByConnection.TryGetValue(ctx.ConnectionId, out var open) || !open)
            return;

        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Patch);
    }

    /// <summary>
    /// Returns the stored state, first inserting Default when none exists. Callers that change the
    /// result store it back with the indexer, as the commands above do.
    /// </summary>
    internal static State.OrdnanceMspState GetOrCreateMspState(string connectionId)
    {
        if (!MspAllocationsByConnection.TryGetValue(connectionId, out var state))
        {
            state = State.OrdnanceMspState.Default;
            MspAllocationsByConnection[connectionId] = state;
        }

        return state;
    }

    internal static State.OrdnanceFlagState GetOrCreateFlagState(string connectionId)
    {
        if (!FlagsByConnection.TryGetValue(connectionId, out var state))
        {
            state = State.OrdnanceFlagState.Default;
            FlagsByConnection[connectionId] = state;
        }

        return state;
    }

    internal static State.OrdnanceCountState GetOrCreateCountState(string connectionId)
    {
        if (!CountsByConnection.TryGetValue(connectionId, out var state))
        {
            state = State.OrdnanceCountState.Default;
            CountsByConnection[connectionId] = state;
        }

        return state;
    }

    internal static State.EngineSelection GetOrCreateEngineSelection(string connectionId)
    {
        if (!EngineSelectionByConnection.TryGetValue(connectionId, out var state))
        {
            state = State.EngineSelection.Default;
            EngineSelectionByConnection[connectionId] = state;
        }

        return state;
    }

    internal static State.SecondStageSelection GetOrCreateSecondStageSelection(string connectionId)
    {
        if (!SecondStageByConnection.TryGetValue(connectionId, out var state))
        {
            state = State.SecondStageSelection.Default;
            SecondStageByConnection[connectionId] = state;
        }

        return state;
    }

    internal static State.OrdnanceNameState GetOrCreateNameState(string connectionId)
    {
        if (!NameByConnection.TryGetValue(connectionId, out var state))
        {
            state = State.OrdnanceNameState.Default;
            NameByConnection[connectionId] = state;
        }

        return state;
    }

    /// <summary>
    /// An unset status or player id reads as an empty string.
    /// </summary>
    internal static string GetStatusText(string connectionId) => StatusTextByConnection.GetValueOrDefault(connectionId, string.Empty);
    internal static string GetPlayerId(string connectionId) => PlayerIdByConnection.GetValueOrDefault(connectionId, string.Empty);
    /// <summary>
    /// These two forward to the shared Space Master state, which RememberPlayerContext refreshes on
    /// each command.
    /// </summary>
    internal static bool IsSpaceMasterMode(string connectionId) => Torlavan4X.Core.Features.Shared.SpaceMasterModeState.IsSpaceMasterMode(connectionId);
    internal static void UpdateSpaceMasterMode(string connectionId, bool isActive) => Torlavan4X.Core.Features.Shared.SpaceMasterModeState.Update(connectionId, isActive);

    /// <summary>
    /// Works in two passes. The first looks at every connection mapped to this player id that has
    /// chosen a race, and returns the first race whose name matches, ignoring case. Example:
    /// connections A and B both belong to player p1 and A chose "Vega", so both resolve to the Vega
    /// race. If no choice matches, the second pass returns the race owned by the player entity.
    /// </summary>
    internal static EntityId ResolveOwnerRaceId(IWorld world, string playerId)
    {
        if (PlayerIdByConnection.Count > 0)
        {
            foreach (var mapped in PlayerIdByConnection)
            {
                if (mapped.Value != playerId) continue;
                if (!SelectedRaceByConnection.TryGetValue(mapped.Key, out var raceName) || string.IsNullOrWhiteSpace(raceName)) continue;

                var found = EntityId.Invalid;
                // ForEach cannot stop early, so the guard skips every race after the first match.
                world.ForEach((EntityId id, ref RaceComponent race) =>
                {
                    if (found != EntityId.Invalid) return;
                    if (string.Equals(race.Name.ToString(), raceName, StringComparison.OrdinalIgnoreCase))
                        found = id;
                });
                if (found != EntityId.Invalid) return found;
            }
        }

        // ResolvePlayerEntity falls back to the first player entity, so the result is Invalid only
        // when no player entity exists or that entity owns no race.
        var playerEntity = ResolvePlayerEntity(world, playerId);
        if (playerEntity == null) return EntityId.Invalid;

        var resolvedRace = EntityId.Invalid;
        world.ForEach((EntityId id, ref RaceComponent race) =>
        {
            if (resolvedRace != EntityId.Invalid) return;
            if (race.OwnerPlayerId == playerEntity.Id) resolvedRace = id;
        });
        return resolvedRace;
    }

    /// <summary>
    /// The player entity named by the id, or the first player entity when none carries it.
    /// </summary>
    private static IEntityRef? ResolvePlayerEntity(IWorld world, string playerId)
    {
        IEntityRef? playerEntity = null, fallbackPlayer = null;
        world.ForEach((EntityId id, ref PlayerComponent player) =>
        {
            // The first entity visited becomes the fallback. A blank player id never matches a
            // name, so the fallback is returned in that case.
            fallbackPlayer ??= world.GetEntity(id);
            if (playerEntity == null && !string.IsNullOrWhiteSpace(playerId) &&
                string.Equals(player.Name.ToString(), playerId, StringComparison.Ordinal))
                playerEntity = world.GetEntity(id);
        });
        playerEntity ??= fallbackPlayer;
        return playerEntity;
    }

    /// <summary>
    /// Compares the owner of the first race named raceName, ignoring case, with the resolved player
    /// entity; no player entity or no matching race gives false.
    /// </summary>
    private static bool IsRaceOwnedByPlayer(IWorld world, string raceName, string playerId)
    {
        var playerEntity = ResolvePlayerEntity(world, playerId);
        if (playerEntity == null) return false;

        var ownerId = playerEntity.Id;
        var found = false;
        var owned = false;
        world.ForEach((EntityId id, ref RaceComponent race) =>
        {
            if (found) return;
            if (string.Equals(race.Name.ToString(), raceName, StringComparison.OrdinalIgnoreCase))
            {
                found = true;
                owned = race.OwnerPlayerId == ownerId;
            }
        });
        return owned;
    }

    /// <summary>
    /// Pairs a design entity's id with its design and status components for listing and naming.
    /// </summary>
    internal readonly record struct OrdnanceDesignRecord(
        EntityId Id,
        Components.OrdnanceDesign Design,
        Components.OrdnanceDesignStatus Status)
    {
        /// <summary>
        /// Joins company and custom name with a space, skipping blank parts; company "Alpha" and
        /// name "Lance" give "Alpha Lance", and company "Alpha" alone gives "Alpha". When both are
        /// blank it uses the automatic designation, and then the entity's numeric id as "Design #".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var company = Design.CompanyName.ToString().Trim();
                var custom = Design.DesignName.ToString().Trim();
                var automatic = Design.AutoDesignation.ToString().Trim();

                var combined = string.Join(" ", new[] { company, custom }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
                if (!string.IsNullOrWhiteSpace(combined))
                    return combined;

                if (!string.IsNullOrWhiteSpace(automatic))
                    return automatic;

                return $"Design #{Id.Id}";
            }
        }
    }

    /// <summary>
    /// An Invalid owner id returns the designs of every race. Entities lacking a status component
    /// are skipped, and rows are sorted by DisplayName, ignoring case.
    /// </summary>
    internal static IReadOnlyList<OrdnanceDesignRecord> GetRaceDesigns(IWorld world, EntityId ownerRaceId)
    {
        var rows = new List<OrdnanceDesignRecord>();
        world.ForEach((EntityId id, ref Components.OrdnanceDesign design) =>
        {
            if (ownerRaceId != EntityId.Invalid && design.OwnerRaceId != ownerRaceId) return;

            var entity = world.GetEntity(id);
            if (entity == null || !entity.Has<Components.OrdnanceDesignStatus>()) return;

            rows.Add(new OrdnanceDesignRecord(id, design, entity.Get<Components.OrdnanceDesignStatus>()));
        });

        rows.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase));
        return rows;
    }

    /// <summary>
    /// Normalizes the draft, reads all of its parts, picks the best unlocked technology for each
    /// category and runs the calculator. It returns false only when the calculator throws; an empty
    /// draft still returns true with whatever stats the calculator gives.
    /// </summary>
    internal static bool TryBuildCurrentDesign(
        IFeatureContext context,
        string connectionId,
        out Calculations.MissileDesignInput input,
        out Calculations.OrdnanceStats stats,
        out string error)
    {
        EnsureConnectionDefaults(connectionId);
        // When the unlock lookup fails the set is empty, and GetBestUnlockedTechHandle then treats
        // every technology as available.
        var unlocked = GetUnlockedTechnologyHandles(context.World, context.Registry);
        var msp = GetOrCreateMspState(connectionId);
        var flags = GetOrCreateFlagState(connectionId);
        var counts = GetOrCreateCountState(connectionId);
        var engine = GetOrCreateEngineSelection(connectionId);
        var secondStage = GetOrCreateSecondStageSelection(connectionId);
        var names = GetOrCreateNameState(connectionId);

        var playerId = GetPlayerId(connectionId);
        var selectedOwnerRaceId = ResolveOwnerRaceId(context.World, playerId);
        GetRaceDesigns(context.World, selectedOwnerRaceId);
        // A pod is sent to the calculator as engineless even when the NoEngine flag itself is
        // clear.
        var noEngine = flags.NoEngine || flags.HasFighterPod;

        if (!noEngine && !flags.ShipDecoy)
        {
            AutoSelectEngineTechs(context.Registry, unlocked, connectionId);
            engine = GetOrCreateEngineSelection(connectionId);
        }

        // Null unless the selected design exists, has a positive count and belongs to the same
        // race, or the race could not be resolved.
        var secondStageInput = BuildSecondStageInput(context, secondStage.DesignEntityId, secondStage.Count, selectedOwnerRaceId);
        // Engine size is sent as 0 for engineless or decoy drafts. SecondStageCount is 0 without a
        // second stage and otherwise at least 1. SeparationRange rounds halves away from zero, so
        // 2.5 becomes 3 and 2.4 becomes 2.
        input = new Calculations.MissileDesignInput(
            WarheadMsp: Math.Max(0d, msp.WarheadMsp),
            FuelMsp: Math.Max(0d, msp.FuelMsp),
            ActiveSensorMsp: Math.Max(0d, msp.ActiveSensorMsp),
            ThermalSensorMsp: Math.Max(0d, msp.ThermalSensorMsp),
            EmSensorMsp: Math.Max(0d, msp.EmSensorMsp),
            GeoSensorMsp: Math.Max(0d, msp.GeoSensorMsp),
            HasEccm: flags.Eccm,
            HasAtg: flags.Atg,
            HasRetargeting: flags.Retargeting,
            HasLaserWarhead: flags.LaserWarhead,
            HasEnhancedRadiation: flags.EnhancedRadiation,
            IsShipDecoy: flags.ShipDecoy,
            NoEngine: noEngine,
            IsBombardmentPod: flags.BombardmentPod,
            IsAutocannonPod: flags.AutocannonPod,
            IsAirToAirPod: flags.AirToAirPod,
            NumDecoys: Math.Max(0, counts.NumDecoys),
            MultipleWarheads: Math.Max(1, counts.MultipleWarheads),
            SensorResolution: Math.Max(1, counts.Resolution),
            MinDetonationRange: Math.Max(0, counts.MinDetonation),
            MaxDetonationRange: Math.Max(0, counts.MaxDetonation),
            PowerModifier: engine.PowerModifier,
            EngineSizeMsp: (noEngine || flags.ShipDecoy) ? 0d : engine.EngineSizeMsp,
            EnginePowerTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.EnginePowerTechTypeId),
            MaxEngineThrustModifierTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.MaxEngineThrustModifierTechTypeId),
            FuelEfficiencyTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.FuelEfficiencyTechTypeId),
            ActiveSensorTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.ActiveSensorTechTypeId),
            ThermalSensorTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.ThermalSensorTechTypeId),
            EmSensorTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.EmSensorTechTypeId),
            ReactorTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.ReactorTechTypeId),
            EccmTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.EccmTechTypeId),
            GeoSensorTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.GeoSensorTechTypeId),
            WarheadTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.WarheadTechTypeId),
            AtgTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.AtgTechTypeId),
            RadiationTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.RadiationTechTypeId),
            LaserWarheadTechHandle: GetBestUnlockedTechHandle(context.Registry, unlocked, OrdnanceDesignerUiController.LaserWarheadTechTypeId),
            ResearchRatePercent: 100d,
            SecondStage: secondStageInput,
            SecondStageCount: secondStageInput is null ? 0 : Math.Max(1, secondStage.Count),
            SeparationRange: (int)Math.Round(Math.Max(0d, secondStage.SeparationRange), MidpointRounding.AwayFromZero),
            DesignName: names.DesignName,
            CompanyName: names.CompanyName);

        try
        {
            // A calculator registered under "missile_design" takes precedence; otherwise a new
            // MissileDesignCalculator is used.
            var calculator = Calculations.OrdnanceCalculationRegistry.Get("missile_design") ?? new Calculations.MissileDesignCalculator();
            stats = calculator.Calculate(input, context.Registry);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // On any exception the caller gets empty stats and the innermost exception's message.
            stats = new Calculations.OrdnanceStats();
            error = $"Calculation failed: {ex.GetBaseException().Message}";
            return false;
        }
    }

    /// <summary>
    /// Copies a stored design into the connection's draft and marks it as loaded. It fails, leaving
    /// the draft unchanged, when the id is not positive, the entity has no design component, or the
    /// design belongs to another race.
    /// </summary>
    internal static bool TryLoadDesignIntoState(
        IFeatureContext context,
        string connectionId,
        long rawEntityId,
        out string error)
    {
        error = string.Empty;
        if (rawEntityId <= 0)
        {
            error = "No ordnance design was selected.";
            return false;
        }

        var entity = context.World.GetEntity(new EntityId(rawEntityId, 0));
        if (entity == null || !entity.Has<Components.OrdnanceDesign>())
        {
            error = "Selected ordnance design no longer exists.";
            return false;
        }

        var design = entity.Get<Components.OrdnanceDesign>();
        var ownerRaceId = ResolveOwnerRaceId(context.World, GetPlayerId(connectionId));
        // A design of another race gets the same message as a missing one. When no race can be
        // resolved, any design may be loaded.
        if (ownerRaceId != EntityId.Invalid && design.OwnerRaceId != ownerRaceId)
        {
            error = "Selected ordnance design no longer exists.";
            return false;
        }

        // The MSP part is updated field by field on the existing state; the other parts below are
        // replaced whole.
        var msp = GetOrCreateMspState(connectionId);
        msp.WarheadMsp = design.WarheadMsp;
        msp.FuelMsp = design.FuelMsp;
        msp.EngineMsp = design.EngineMsp;
        msp.ActiveSensorMsp = design.ActiveSensorMsp;
        msp.ThermalSensorMsp = design.ThermalSensorMsp;
        msp.EmSensorMsp = design.EmSensorMsp;
        msp.GeoSensorMsp = design.GeoSensorMsp;
        msp.ReactorMsp = design.ReactorMsp;
        MspAllocationsByConnection[connectionId] = msp;

        FlagsByConnection[connectionId] = new State.OrdnanceFlagState
        {
            Eccm = design.HasEccm,
            Atg = design.HasAtg,
            Retargeting = design.HasRetargeting,
            LaserWarhead = design.HasLaserWarhead,
            EnhancedRadiation = design.HasEnhancedRadiation,
            ShipDecoy = design.IsShipDecoy,
            NoEngine = design.NoEngine,
            BombardmentPod = design.OrdnanceType == Components.OrdnanceType.BombardmentPod,
            AutocannonPod = design.OrdnanceType == Components.OrdnanceType.AutocannonPod,
            AirToAirPod = design.OrdnanceType == Components.OrdnanceType.AirToAirPod
        };

        // Resolution is raised to at least 1. For laser warheads the max detonation range is
        // lifted to the min: min 5 with max 3 loads as max 5.
        CountsByConnection[connectionId] = new State.OrdnanceCountState
        {
            NumDecoys = design.NumDecoys,
            MultipleWarheads = design.MultipleWarheads,
            Resolution = Math.Max(1, design.SensorResolution),
            MinDetonation = design.MinDetonationRange,
            MaxDetonation = Math.Max(design.MaxDetonationRange, design.HasLaserWarhead ? design.MinDetonationRange : 0)
        };

        // A stored power modifier of 0 or less loads as 1, and a stored engine size of 0 or less
        // falls back to the design's engine MSP.
        EngineSelectionByConnection[connectionId] = new State.EngineSelection
        {
            PowerModifier = design.PowerModifier > 0 ? design.PowerModifier : 1d,
            EngineSizeMsp = design.EngineSizeMsp > 0 ? design.EngineSizeMsp : design.EngineMsp
        };

        SecondStageByConnection[connectionId] = new State.SecondStageSelection
        {
            DesignEntityId = design.SecondStageDesignEntityId,
            Count = Math.Max(1, design.SecondStageCount),
            SeparationRange = design.SeparationRange
        };

        NameByConnection[connectionId] = new State.OrdnanceNameState
        {
            DesignName = design.DesignName.ToString(),
            CompanyName = design.CompanyName.ToString()
        };

        // Marking the design as loaded makes a later select of the same id reload without
        // prompting.
        SelectedDesignByConnection[connectionId] = rawEntityId;

        // Normalizing afterwards makes the loaded values obey the same flag rules as hand edits.
        NormalizeConnectionState(connectionId);
        return true;
    }

    /// <summary>
    /// The steps run in a fixed order: clamping first, then the laser, decoy and engineless rules,
    /// and the pod rule last, so a pod overrides the earlier results. Engine and reactor MSP are
    /// not clamped here, and the name part is neither read nor stored.
    /// </summary>
    internal static void NormalizeConnectionState(string connectionId)
    {
        var msp = GetOrCreateMspState(connectionId);
        var flags = GetOrCreateFlagState(connectionId);
        var counts = GetOrCreateCountState(connectionId);
        var engine = GetOrCreateEngineSelection(connectionId);
        var secondStage = GetOrCreateSecondStageSelection(connectionId);
        var hasFighterPod = flags.HasFighterPod;

        msp.WarheadMsp = Math.Max(0d, msp.WarheadMsp);
        msp.FuelMsp = Math.Max(0d, msp.FuelMsp);
        msp.ActiveSensorMsp = Math.Max(0d, msp.ActiveSensorMsp);
        msp.ThermalSensorMsp = Math.Max(0d, msp.ThermalSensorMsp);
        msp.EmSensorMsp = Math.Max(0d, msp.EmSensorMsp);
        msp.GeoSensorMsp = Math.Max(0d, msp.GeoSensorMsp);

        counts.NumDecoys = Math.Max(0, counts.NumDecoys);
        counts.MultipleWarheads = Math.Max(1, counts.MultipleWarheads);
        counts.Resolution = Math.Max(1, counts.Resolution);
        counts.MinDetonation = Math.Max(0, counts.MinDetonation);
        counts.MaxDetonation = Math.Max(0, counts.MaxDetonation);

        secondStage.Count = Math.Max(1, secondStage.Count);
        secondStage.SeparationRange = Math.Max(0d, secondStage.SeparationRange);

        // With a laser warhead only one warhead is kept (3 becomes 1); without one both detonation
        // ranges are zeroed.
        if (flags.LaserWarhead)
        {
            counts.MultipleWarheads = 1;
        }
        else
        {
            counts.MinDetonation = 0;
            counts.MaxDetonation = 0;
        }

        // A ship decoy sets NoEngine in the stored flags, so NoEngine stays set after the decoy
        // flag is later cleared.
        if (flags.ShipDecoy)
        {
            flags.NoEngine = true;
            counts.MultipleWarheads = 1;
            msp.FuelMsp = 0d;
            msp.ActiveSensorMsp = 0d;
            msp.ThermalSensorMsp = 0d;
            msp.EmSensorMsp = 0d;
            msp.GeoSensorMsp = 0d;
        }

        // Engineless drafts store modifier 1 and size 0, so a later engine change starts from
        // those values.
        if (flags.NoEngine || flags.ShipDecoy)
        {
            engine.PowerModifier = 1d;
            engine.EngineSizeMsp = 0d;
        }

        // A pod clears nearly everything: all other feature flags, every MSP except the warhead's,
        // decoys, detonation ranges, the second stage and the engine. It keeps warhead MSP, sensor
        // resolution, the pod flags and NoEngine.
        if (hasFighterPod)
        {
            flags.Eccm = false;
            flags.Atg = false;
            flags.Retargeting = false;
            flags.LaserWarhead = false;
            flags.EnhancedRadiation = false;
            flags.ShipDecoy = false;
            msp.FuelMsp = 0d;
            msp.EngineMsp = 0d;
            msp.ActiveSensorMsp = 0d;
            msp.ThermalSensorMsp = 0d;
            msp.EmSensorMsp = 0d;
            msp.GeoSensorMsp = 0d;
            msp.ReactorMsp = 0d;
            counts.NumDecoys = 0;
            counts.MultipleWarheads = 1;
            counts.MinDetonation = 0;
            counts.MaxDetonation = 0;
            secondStage.DesignEntityId = 0;
            secondStage.Count = 1;
            secondStage.SeparationRange = 0d;
            engine.PowerModifier = 1d;
            engine.EngineSizeMsp = 0d;
        }

        // Stores all five parts back so the adjusted values replace what the commands wrote.
        MspAllocationsByConnection[connectionId] = msp;
        FlagsByConnection[connectionId] = flags;
        CountsByConnection[connectionId] = counts;
        EngineSelectionByConnection[connectionId] = engine;
        SecondStageByConnection[connectionId] = secondStage;
    }

    /// <summary>
    /// Any exception from the unlock lookup gives an empty set instead of failing the whole
    /// calculation.
    /// </summary>
    private static HashSet<int> GetUnlockedTechnologyHandles(IWorld world, IGameRegistry registry)
    {
        try
        {
            return Research.Data.TechnologyUnlockState.GetEffectiveUnlockedTechnologies(world, registry, 0, 0);
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Rebuilds a stored design as calculator input for use as a second stage. Only its engine
    /// power and fuel efficiency tech handles are taken from the design; every other tech handle is
    /// -1, the value GetBestUnlockedTechHandle returns when none is found. The result has no nested
    /// second stage of its own.
    /// </summary>
    private static Calculations.MissileDesignInput? BuildSecondStageInput(IFeatureContext context, long designEntityId, int count, EntityId ownerRaceId)
    {
        if (designEntityId <= 0 || count <= 0)
            return null;

        var entity = context.World.GetEntity(new EntityId(designEntityId, 0));
        if (entity == null || !entity.Has<Components.OrdnanceDesign>())
            return null;

        var design = entity.Get<Components.OrdnanceDesign>();
        if (ownerRaceId != EntityId.Invalid && design.OwnerRaceId != ownerRaceId)
            return null;
        return new Calculations.MissileDesignInput(
            WarheadMsp: design.WarheadMsp,
            FuelMsp: design.FuelMsp,
            ActiveSensorMsp: design.ActiveSensorMsp,
            ThermalSensorMsp: design.ThermalSensorMsp,
            EmSensorMsp: design.EmSensorMsp,
            GeoSensorMsp: design.GeoSensorMsp,
            HasEccm: design.HasEccm,
            HasAtg: design.HasAtg,
            HasRetargeting: design.HasRetargeting,
            HasLaserWarhead: design.HasLaserWarhead,
            HasEnhancedRadiation: design.HasEnhancedRadiation,
            IsShipDecoy: design.IsShipDecoy,
            NoEngine: design.NoEngine,
            IsBombardmentPod: design.OrdnanceType == Components.OrdnanceType.BombardmentPod,
            IsAutocannonPod: design.OrdnanceType == Components.OrdnanceType.AutocannonPod,
            IsAirToAirPod: design.OrdnanceType == Components.OrdnanceType.AirToAirPod,
            NumDecoys: design.NumDecoys,
            MultipleWarheads: Math.Max(1, design.MultipleWarheads),
            SensorResolution: Math.Max(1, design.SensorResolution),
            MinDetonationRange: design.MinDetonationRange,
            MaxDetonationRange: design.MaxDetonationRange,
            PowerModifier: design.PowerModifier > 0 ? design.PowerModifier : 1d,
            EngineSizeMsp: design.EngineSizeMsp > 0 ? design.EngineSizeMsp : design.EngineMsp,
            EnginePowerTechHandle: design.EnginePowerTechHandle,
            MaxEngineThrustModifierTechHandle: -1,
            FuelEfficiencyTechHandle: design.FuelEfficiencyTechHandle,
            WarheadTechHandle: -1,
            ReactorTechHandle: -1,
            ActiveSensorTechHandle: -1,
            ThermalSensorTechHandle: -1,
            EmSensorTechHandle: -1,
            GeoSensorTechHandle: -1,
            EccmTechHandle: -1,
            AtgTechHandle: -1,
            RadiationTechHandle: -1,
            LaserWarheadTechHandle: -1,
            ResearchRatePercent: 100d,
            SecondStage: null,
            SecondStageCount: 0,
            SeparationRange: 0,
            DesignName: design.DesignName.ToString(),
            CompanyName: design.CompanyName.ToString());
    }

    private static void AutoSelectEngineTechs(IGameRegistry registry, HashSet<int> unlocked, string connectionId)
    {
    }

    /// <summary>
    /// Gathers every technology of the given type ids, skipping ids of 0 or less, and keeps those
    /// in the unlocked set, or all of them when the set is empty. Example: handles 12 and 15 with
    /// additional info 2 and 5 give 15. With no candidates it returns -1.
    /// </summary>
    internal static int GetBestUnlockedTechHandle(IGameRegistry registry, HashSet<int> unlocked, params int[] techTypeIds)
    {
        var handles = new List<int>();
        foreach (var techTypeId in techTypeIds.Where(value => value > 0))
        {
            var matches = Research.Data.TechnologyRegistry.GetTechsByTechTypeId(registry, techTypeId);
            for (var i = 0; i < matches.Length; i++)
            {
                if (unlocked.Count == 0 || unlocked.Contains(matches[i]))
                    handles.Add(matches[i]);
            }
        }

        // After an ascending sort, Last picks the largest additional-info value; ties go to the
        // name that sorts last, ignoring case.
        return handles.Count == 0
            ? -1
            : handles
                .OrderBy(handle => Research.Data.TechnologyRegistry.GetAdditionalInfo(registry, handle, 1))
                .ThenBy(handle => Research.Data.TechnologyRegistry.GetTechName(registry, handle), StringComparer.OrdinalIgnoreCase)
                .Last();
    }

    /// <summary>
    /// True when any component size, a second stage or a pod type is set. Engine size counts only
    /// when an engine is allowed.
    /// </summary>
    /// <summary>
    /// Computes the connection's draft and stores it as a design of the player's race: waiting for
    /// research, or available at once when <paramref name="instantResearch"/> is set. On success
    /// <paramref name="statusText"/> names the design and <paramref name="rpCost"/> is its
    /// development cost; on failure <paramref name="statusText"/> says why and nothing is created.
    /// </summary>
    private static unsafe bool TryCreateDesign(
        IFeatureContext context,
        CommandContext ctx,
        bool instantResearch,
        out string statusText,
        out double rpCost)
    {
        // Set to 0 first so every failure return leaves the out value defined.
        rpCost = 0d;
        if (!TryBuildCurrentDesign(context, ctx.ConnectionId, out var input, out var stats, out var error))
        {
            statusText = error;
            return false;
        }

        // A draft needs a meaningful input and a positive total MSP from the calculator; either
        // missing gives the same message.
        if (!HasMeaningfulDesignInput(input) || stats.TotalMsp <= 0d)
        {
            statusText = "Allocate MSP to at least one component before creating a design.";
            return false;
        }

        // The owner race is resolved as in TryBuildCurrentDesign; without one, nothing is created.
        var ownerRaceId = ResolveOwnerRaceId(context.World, GetPlayerId(ctx.ConnectionId));
        if (ownerRaceId == EntityId.Invalid)
        {
            statusText = "No race is available to own this design.";
            return false;
        }

        // Read so the stored second-stage id is the one from the draft, kept only when
        // BuildSecondStageInput accepted it.
        var secondStage = GetOrCreateSecondStageSelection(ctx.ConnectionId);
        var autoDesignation = stats.GetAutoDesignation();
        // The user-set values are copied from input, which is already clamped, while engine and
        // reactor MSP and all derived figures come from stats.
        var design = new Components.OrdnanceDesign
        {
            OwnerRaceId = ownerRaceId,
            WarheadMsp = input.WarheadMsp,
            FuelMsp = input.FuelMsp,
            ActiveSensorMsp = input.ActiveSensorMsp,
            ThermalSensorMsp = input.ThermalSensorMsp,
            EmSensorMsp = input.EmSensorMsp,
            GeoSensorMsp = input.GeoSensorMsp,
            ReactorMsp = stats.ReactorMsp,
            EngineMsp = stats.EngineMsp,
            HasEccm = input.HasEccm,
            HasAtg = input.HasAtg,
            HasRetargeting = input.HasRetargeting,
            HasLaserWarhead = input.HasLaserWarhead,
            HasEnhancedRadiation = input.HasEnhancedRadiation,
            IsShipDecoy = input.IsShipDecoy,
            NoEngine = input.NoEngine,
            NumDecoys = input.NumDecoys,
            MultipleWarheads = input.MultipleWarheads,
            SensorResolution = input.SensorResolution,
            MinDetonationRange = input.MinDetonationRange,
            MaxDetonationRange = input.MaxDetonationRange,
            SecondStageDesignEntityId = input.SecondStage is null ? 0 : secondStage.DesignEntityId,
            SecondStageCount = input.SecondStageCount,
            SeparationRange = input.SeparationRange,
            EnginePowerTechHandle = input.EnginePowerTechHandle,
            FuelEfficiencyTechHandle = input.FuelEfficiencyTechHandle,
            EngineSizeMsp = input.EngineSizeMsp,
            PowerModifier = input.PowerModifier,
            TotalMsp = stats.TotalMsp,
            TotalTons = stats.TotalTons,
            Speed = stats.Speed,
            Range = stats.Range,
            TotalRange = stats.TotalRange,
            FlightTime = stats.FlightTime,
            TotalFlightTime = stats.TotalFlightTime,
            WarheadStrength = stats.WarheadStrength,
            Cost = stats.Cost,
            DevelopmentCost = stats.DevelopmentCost,
            RadDamage = stats.RadiationDamage,
            SensorStrength = stats.TotalSensorStrength,
            SensorRange = stats.SensorRange,
            EmSensitivity = stats.EmSensitivity,
            ActiveSensorStrength = stats.ActiveSensorStrength,
            ThermalSensorStrength = stats.ThermalSensorStrength,
            EmSensorStrength = stats.EmSensorStrength,
            GeoSensorStrength = stats.GeoSensorStrength,
            LaserWarheadStrength = stats.LaserWarheadStrength,
            GroundAp = stats.GroundAp,
            GroundDamage = stats.GroundDamage,
            GroundShots = stats.GroundShots,
            DesignName = (input.DesignName ?? string.Empty).Trim(),
            CompanyName = (input.CompanyName ?? string.Empty).Trim(),
            AutoDesignation = autoDesignation,
            StatsJson = stats.ToStatsJson(),
            OrdnanceType = stats.OrdnanceType
        };
        // Copies at most 11 entries, and fewer when the stats array is shorter.
        for (int i = 0; i < 11 && i < stats.MaterialCosts.Length; i++)
            design.MaterialCosts[i] = stats.MaterialCosts[i];

        var entity = context.World.CreateEntity();
        entity.Set(design);
        // Status starts as Researching, or as Available for instant research, with the creation
        // time in UTC ticks.
        entity.Set(new Components.OrdnanceDesignStatus
        {
            State = instantResearch ? DesignState.Available : DesignState.Researching,
            CreationTimestampTicks = DateTime.UtcNow.Ticks
        });

        // The status is passed as default because DisplayName reads only the design and the id.
        var displayName = new OrdnanceDesignRecord(entity.Id, design, default).DisplayName;
        // Screens that list designs by entity, such as the ground-unit stockpile, read this name.
        entity.Set(new MetadataComponent { Name = displayName });
        statusText = instantResearch
            ? $"{displayName} is available."
            : $"Created {displayName}.";
        // The development cost becomes the RP shown by CreateDesign; InstantDesign discards it.
        rpCost = stats.DevelopmentCost;
        return true;
    }

    /// <summary>
    /// Reactor MSP and feature flags alone do not count: a draft with only ECCM checked gives
    /// false, while any positive warhead MSP gives true.
    /// </summary>
    private static bool HasMeaningfulDesignInput(Calculations.MissileDesignInput input)
    {
        return input.WarheadMsp > 0d ||
               input.FuelMsp > 0d ||
               input.ActiveSensorMsp > 0d ||
               input.ThermalSensorMsp > 0d ||
               input.EmSensorMsp > 0d ||
               input.GeoSensorMsp > 0d ||
               (!input.NoEngine && !input.IsShipDecoy && input.EngineSizeMsp > 0d) ||
               input.SecondStage is not null ||
               input.IsBombardmentPod ||
               input.IsAutocannonPod ||
               input.IsAirToAirPod;
    }
    /// <summary>
    /// A blank player id keeps the earlier mapping for the connection. Space Master state is
    /// refreshed on each command, so it follows changes to the player's profile.
    /// </summary>
    private static void RememberPlayerContext(CommandContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx.PlayerId))
            PlayerIdByConnection[ctx.ConnectionId] = ctx.PlayerId;
        Torlavan4X.Core.Features.Shared.SpaceMasterModeState.Update(ctx.ConnectionId, IsSpaceMasterModeActive(ctx));
    }

    /// <summary>
    /// Loads the profile synchronously. Any of a blank player id, a missing persistence service, a
    /// missing profile, a missing Space Master role, an inactive mode or an exception during the
    /// load gives false.
    /// </summary>
    private static bool IsSpaceMasterModeActive(CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
            return false;

        if (ctx.Services.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence persistence)
            return false;

        try
        {
            var profile = persistence.GetProfile<PlayerProfile>(ctx.PlayerId).GetAwaiter().GetResult();
            return profile is not null && profile.Roles.HasRole(PlayerRole.SpaceMaster) && profile.IsSmModeActive;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Reads "id" first and then "Id"; a missing property or a non-string value gives null.
    /// </summary>
    private static string? TryGetPayloadId(object? payload)
    {
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
            return null;

        if (json.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
            return id.GetString();

        if (json.TryGetProperty("Id", out var idPascal) && idPascal.ValueKind == JsonValueKind.String)
            return idPascal.GetString();

        return null;
    }

    private static bool? TryParseCheckboxIsChecked(object? payload)
        => Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseCheckboxIsChecked(payload);

    /// <summary>
    /// The id is looked up in this order: row.entityId, then entityId, then id, then the select's
    /// value. The first one present and numeric wins, and 0 means none was found.
    /// </summary>
    private static long TryParseSelectedDesignId(object? payload)
    {
        if (payload is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            if (json.TryGetProperty("row", out var row) &&
                row.ValueKind == JsonValueKind.Object &&
                TryReadLongProperty(row, "entityId", out var rowEntityId))
            {
                return rowEntityId;
            }

            if (TryReadLongProperty(json, "entityId", out var directEntityId))
                return directEntityId;

            if (TryReadLongProperty(json, "id", out var directId))
                return directId;

            if (TryReadLongProperty(json, "value", out var selectValue))
                return selectValue;
        }

        return 0;
    }

    /// <summary>
    /// A numeric property is read with GetInt64, so it must hold a whole number that fits a long; a
    /// string must parse as an invariant-culture integer. In all other cases the result is false.
    /// </summary>
    private static bool TryReadLongProperty(JsonElement json, string propertyName, out long value)
    {
        value = 0;
        if (!json.TryGetProperty(propertyName, out var property))
            return false;

        if (property.ValueKind == JsonValueKind.Number)
        {
            value = property.GetInt64();
            return true;
        }

        return property.ValueKind == JsonValueKind.String &&
               long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// NumberStyles.Float accepts signs, decimal points and exponents, so "1e2" gives 100, but a
    /// thousands separator as in "1,000" fails and gives 0.
    /// </summary>
    private static double ParseDouble(string? raw)
        => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0d;

    /// <summary>
    /// A decimal entry such as "2.0" fails integer parsing and returns the fallback, which defaults
    /// to 0.
    /// </summary>
    private static int ParseInt(string? raw, int fallback = 0)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Unparsable or empty text gives 0, which the callers treat as no design selected.
    /// </summary>
    private static long ParseLong(string? raw)
        => long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L;
}
