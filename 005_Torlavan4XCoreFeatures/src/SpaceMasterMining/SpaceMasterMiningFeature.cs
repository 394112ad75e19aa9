/*
 * Lets a SpaceMaster add, edit, remove, reveal, hide and preset mineral deposits on non-star
 * celestial bodies, through console commands or UI commands. UI input commands cache each field's
 * latest text per connection in a static dictionary. UI action commands merge that cache with any
 * fields in their own payload, build an argument array and call the matching console command
 * method, logging results that start with "Error:". Each console command validates ids against the
 * world captured in OnEnable, changes deposit, survey-progress and survey-record entities, then
 * broadcasts the affected entity ids and refreshes active views.
 */
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.SpaceMaster;
using Torlavan4X.Core.Features.Survey.Components;
using System.Collections.Concurrent;
using System.Globalization;

namespace Torlavan4X.Core.Features.SpaceMasterMining;

/// <summary>
/// The public command methods report bad input by returning a string that starts with "Error:"
/// rather than by throwing; the UI wrappers test for that prefix. AddHomeworldMinerals is the
/// exception: it throws when a preset resource id is not registered.
/// </summary>
[Feature("torlavan4x.core.spacemaster.mining")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class SpaceMasterMiningFeature : IFeature
{
    /// <summary>
    /// Per-connection form cache. Every property starts empty and holds the last trimmed text sent
    /// by its matching change command. It is used only as a fallback when an action payload leaves
    /// a field blank.
    /// </summary>
    private sealed class MiningUiState
    {
        /// <summary>
        /// Read by ResolveAddDepositArgs for the body, mineral, amount and accessibility arguments,
        /// in that order.
        /// </summary>
        public string AddBodyEntityId { get; set; } = string.Empty;
        public string AddMineralId { get; set; } = string.Empty;
        public string AddAmount { get; set; } = string.Empty;
        public string AddAccessibility { get; set; } = string.Empty;
        /// <summary>
        /// Read by ResolveEditDepositArgs for the entity id, property name and value arguments.
        /// </summary>
        public string EditEntityId { get; set; } = string.Empty;
        public string EditProperty { get; set; } = string.Empty;
        public string EditValue { get; set; } = string.Empty;
        /// <summary>
        /// Read by ResolveRemoveDepositArgs when the payload yields no entity id.
        /// </summary>
        public string RemoveEntityId { get; set; } = string.Empty;
        /// <summary>
        /// Shared by reveal and hide: ResolveVisibilityArgs reads these two fields for both
        /// commands.
        /// </summary>
        public string VisibilityBodyEntityId { get; set; } = string.Empty;
        public string VisibilityFactionEntityId { get; set; } = string.Empty;
        /// <summary>
        /// Read by ResolveHomeworldArgs when the payload yields no body id.
        /// </summary>
        public string HomeworldBodyEntityId { get; set; } = string.Empty;
    }

    /// <summary>
    /// One homeworld preset row. The resource id is turned into a registry handle only when the
    /// command runs.
    /// </summary>
    private readonly record struct HomeworldMineralPreset(string ResourceId, double Amount, double Accessibility);

    /// <summary>
    /// A preset row after its resource id has been resolved to a registry index, ready for
    /// UpsertDeposit.
    /// </summary>
    private readonly record struct HomeworldPresetHandle(int Handle, double Amount, double Accessibility);

    /// <summary>
    /// Static, so one cache is shared by every instance of this feature. Keys are connection ids
    /// compared ordinally. No single entry is ever removed; OnDisable clears them all at once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MiningUiState> UiStateByConnection =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Eleven rows. Duranium, sorium and corundium get 1e7 units at accessibility 1.0; the others
    /// get 8e6 at 0.9. An id missing from the registry makes ResolveHomeworldPresetHandles throw.
    /// </summary>
    private static readonly HomeworldMineralPreset[] HomeworldMineralPresets =
    [
        new("p4x.duranium", 1e7, 1.00),
        new("p4x.neutronium", 8e6, 0.90),
        new("p4x.corbomite", 8e6, 0.90),
        new("p4x.tritanium", 8e6, 0.90),
        new("p4x.boronide", 8e6, 0.90),
        new("p4x.mercassium", 8e6, 0.90),
        new("p4x.vendarite", 8e6, 0.90),
        new("p4x.sorium", 1e7, 1.00),
        new("p4x.uridium", 8e6, 0.90),
        new("p4x.corundium", 1e7, 1.00),
        new("p4x.gallicite", 8e6, 0.90),
    ];

    /// <summary>
    /// Set by OnEnable and cleared by OnDisable. The validators fail with "World not available"
    /// while this is null. Later code uses the null-forgiving operator, which relies on validation
    /// having run first.
    /// </summary>
    private IWorld? _world;
    private INetworkService? _network;
    private IGameRegistry? _registry;

    /// <summary>
    /// Captures the context services. Every command depends on these being set.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        _world = context.World;
        _network = context.Network;
        _registry = context.Registry;
    }

    /// <summary>
    /// Drops the services and empties the shared UI cache, so form text from before the disable is
    /// not reused as fallback input afterwards.
    /// </summary>
    public void OnDisable()
    {
        _world = null;
        _network = null;
        _registry = null;
        UiStateByConnection.Clear();
    }

    /// <summary>
    /// Stores the input box's current text for this connection. The entry is created on first use.
    /// A payload with no readable value stores an empty string, which later counts as "not set".
    /// </summary>
    [ModCommand("core.sm_mining_add_body_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnAddBodyChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.AddBodyEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    /// <summary>
    /// Mineral text is stored raw; it is resolved to a handle only when the add command runs,
    /// either as a numeric handle or as a resource id.
    /// </summary>
    [ModCommand("core.sm_mining_add_mineral_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnAddMineralChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.AddMineralId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    /// <summary>
    /// Amount is kept as text. Parsing and the greater-than-zero check happen in AddMineralDeposit.
    /// </summary>
    [ModCommand("core.sm_mining_add_amount_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnAddAmountChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.AddAmount = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_mining_add_accessibility_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnAddAccessibilityChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.AddAccessibility = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    /// <summary>
    /// The edit form's three fields fill the edit command's arguments only when its own payload
    /// omits them.
    /// </summary>
    [ModCommand("core.sm_mining_edit_entity_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnEditEntityChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.EditEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_mining_edit_property_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnEditPropertyChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.EditProperty = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_mining_edit_value_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnEditValueChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.EditValue = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_mining_remove_entity_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnRemoveEntityChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.RemoveEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    /// <summary>
    /// Body and faction set here are used by both the reveal and the hide action.
    /// </summary>
    [ModCommand("core.sm_mining_visibility_body_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnVisibilityBodyChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.VisibilityBodyEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_mining_visibility_faction_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnVisibilityFactionChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.VisibilityFactionEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_mining_hw_body_changed", requiredRole: PlayerRole.SpaceMaster)]
    private void OnHomeworldBodyChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var state = GetOrCreateUiState(ctx.ConnectionId);
        state.HomeworldBodyEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    /// <summary>
    /// UI entry point for adding a deposit. Payload fields win over cached form text field by
    /// field. All four values must be non-blank, or the request is dropped with a warning and
    /// nothing changes.
    /// </summary>
    [ModCommand("core.add_mineral_deposit", requiredRole: PlayerRole.SpaceMaster)]
    private void AddMineralDepositFromUi(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var args = ResolveAddDepositArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log(
                "SpaceMasterMining",
                LogLevel.Warning,
                "Ignored UI add-mineral-deposit request without body, mineral, amount, and accessibility values.");
            return;
        }

        // The UI context is wrapped as a console context, so validation, mutation, broadcast and
        // view refresh are the same as for the typed command. Only failure text is logged here;
        // success is logged inside AddMineralDeposit.
        var result = AddMineralDeposit(ConsoleCommandContext.FromUiCommand(ctx), args);
        if (result.StartsWith("Error:", StringComparison.Ordinal))
        {
            ctx.Logger.Log("SpaceMasterMining", LogLevel.Warning, result);
        }
    }

    /// <summary>
    /// Same flow as the add wrapper, with three arguments: entity id, property name and value.
    /// </summary>
    [ModCommand("core.edit_mineral_deposit", requiredRole: PlayerRole.SpaceMaster)]
    private void EditMineralDepositFromUi(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var args = ResolveEditDepositArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log(
                "SpaceMasterMining",
                LogLevel.Warning,
                "Ignored UI edit-mineral-deposit request without entity, property, and value fields.");
            return;
        }

        var result = EditMineralDeposit(ConsoleCommandContext.FromUiCommand(ctx), args);
        if (result.StartsWith("Error:", StringComparison.Ordinal))
        {
            ctx.Logger.Log("SpaceMasterMining", LogLevel.Warning, result);
        }
    }

    /// <summary>
    /// Needs only an entity id. That id may come from a named field, a bare input value or a plain
    /// string payload.
    /// </summary>
    [ModCommand("core.remove_mineral_deposit", requiredRole: PlayerRole.SpaceMaster)]
    private void RemoveMineralDepositFromUi(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var args = ResolveRemoveDepositArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log(
                "SpaceMasterMining",
                LogLevel.Warning,
                "Ignored UI remove-mineral-deposit request without an entity id.");
            return;
        }

        var result = RemoveMineralDeposit(ConsoleCommandContext.FromUiCommand(ctx), args);
        if (result.StartsWith("Error:", StringComparison.Ordinal))
        {
            ctx.Logger.Log("SpaceMasterMining", LogLevel.Warning, result);
        }
    }

    /// <summary>
    /// A result such as "already revealed" does not start with "Error:", so it is not logged as a
    /// warning.
    /// </summary>
    [ModCommand("core.reveal_minerals", requiredRole: PlayerRole.SpaceMaster)]
    private void RevealMineralsFromUi(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var args = ResolveVisibilityArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log(
                "SpaceMasterMining",
                LogLevel.Warning,
                "Ignored UI reveal-minerals request without body and faction ids.");
            return;
        }

        var result = RevealMinerals(ConsoleCommandContext.FromUiCommand(ctx), args);
        if (result.StartsWith("Error:", StringComparison.Ordinal))
        {
            ctx.Logger.Log("SpaceMasterMining", LogLevel.Warning, result);
        }
    }

    /// <summary>
    /// Uses the same resolver and cached fields as the reveal wrapper, so one body/faction
    /// selection serves both buttons.
    /// </summary>
    [ModCommand("core.hide_minerals", requiredRole: PlayerRole.SpaceMaster)]
    private void HideMineralsFromUi(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var args = ResolveVisibilityArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log(
                "SpaceMasterMining",
                LogLevel.Warning,
                "Ignored UI hide-minerals request without body and faction ids.");
            return;
        }

        var result = HideMinerals(ConsoleCommandContext.FromUiCommand(ctx), args);
        if (result.StartsWith("Error:", StringComparison.Ordinal))
        {
            ctx.Logger.Log("SpaceMasterMining", LogLevel.Warning, result);
        }
    }

    /// <summary>
    /// Body id only. A missing preset resource makes AddHomeworldMinerals throw, and that exception
    /// is not caught here.
    /// </summary>
    [ModCommand("core.add_hw_minerals", requiredRole: PlayerRole.SpaceMaster)]
    private void AddHomeworldMineralsFromUi(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var args = ResolveHomeworldArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log(
                "SpaceMasterMining",
                LogLevel.Warning,
                "Ignored UI add-homeworld-minerals request without a body id.");
            return;
        }

        var result = AddHomeworldMinerals(ConsoleCommandContext.FromUiCommand(ctx), args);
        if (result.StartsWith("Error:", StringComparison.Ordinal))
        {
            ctx.Logger.Log("SpaceMasterMining", LogLevel.Warning, result);
        }
    }

    /// <summary>
    /// Creates one hidden deposit of one mineral on one body. For example, args "12,1 p4x.duranium
    /// 2,500 0.5" give a deposit with current and original amounts of 2500 and accessibility 0.5;
    /// the invariant-culture parse accepts "2,500" as thousands. A second deposit of the same
    /// mineral on the same body is refused.
    /// </summary>
    [ConsoleCommand(
        "core.add_mineral_deposit",
        "Adds a mineral deposit to a celestial body",
        "core.add_mineral_deposit <bodyEntityId> <mineralId> <amount> <accessibility>",
        requiredRole: PlayerRole.SpaceMaster)]
    public string AddMineralDeposit(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateBodyAndRegistry(
                ctx,
                args,
                "core.add_mineral_deposit <bodyEntityId> <mineralId> <amount> <accessibility>",
                out var bodyId,
                out var bodyEntity,
                out var error))
        {
            return error;
        }

        // The shared validator only checks that args[0] exists, so the full argument count is
        // checked here after the body has been found.
        if (args.Count < 4)
        {
            return "Error: Usage: core.add_mineral_deposit <bodyEntityId> <mineralId> <amount> <accessibility>";
        }

        if (!TryResolveMineralHandle(args[1], out var mineralHandle, out error))
        {
            return error;
        }

        // allowZero is false, so "0" is rejected here even though the edit command accepts a zero
        // amount.
        if (!TryParseNonNegativeDouble(args[2], "amount", allowZero: false, out var amount, out error))
        {
            return error;
        }

        if (!TryParseAccessibility(args[3], out var accessibility, out error))
        {
            return error;
        }

        // This check makes the command refuse duplicates, unlike AddHomeworldMinerals, which
        // overwrites an existing deposit.
        if (TryFindDepositEntity(bodyId, mineralHandle, out var existingDepositId))
        {
            return $"Error: Body {bodyId} already has a mineral deposit for mineral {mineralHandle} ({existingDepositId}).";
        }

        var affectedEntityIds = new List<EntityId>();
        // Gives the body its generated-deposits marker and survey state if it lacks them. The body
        // id joins the broadcast list only when one of them was added.
        EnsureBodyMineralState(bodyEntity, affectedEntityIds);

        var depositEntity = _world!.CreateEntity();
        depositEntity.Set(new MineralDepositComponent
        {
            BodyId = bodyId,
            MineralId = mineralHandle,
            OriginalAmount = amount,
            CurrentAmount = amount,
            Accessibility = accessibility,
            OriginalAccessibility = accessibility,
        });
        // New deposits start with the hidden marker; RevealMinerals does not remove it.
        depositEntity.Set(default(MineralHiddenComponent));

        // The id is normalized before it is reported, matching how the other commands format the
        // ids they broadcast and return.
        var depositId = SpaceMasterCommandSupport.NormalizeEntityId(depositEntity.Id);
        affectedEntityIds.Add(depositId);

        SpaceMasterCommandSupport.BroadcastMutation(
            _network,
            ctx,
            "spacemaster.add_mineral_deposit",
            affectedEntityIds);

        // The view count is appended to the reply only when it is positive, e.g. "... to body 12.
        // Refreshed 2 active view(s)."
        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterMining", $"Added mineral deposit {depositId} to body {bodyId}.");

        var result = $"Added mineral deposit {depositId} to body {bodyId}.";
        if (refreshedViews > 0)
        {
            result += $" Refreshed {refreshedViews} active view(s).";
        }

        return result;
    }

    /// <summary>
    /// Thread-safe get-or-create. Concurrent first calls for one connection still end up sharing a
    /// single stored instance.
    /// </summary>
    private static MiningUiState GetOrCreateUiState(string connectionId)
    {
        return UiStateByConnection.GetOrAdd(connectionId, _ => new MiningUiState());
    }

    /// <summary>
    /// Builds [body, mineral, amount, accessibility]. Payload properties come first. Each blank one
    /// is replaced by that connection's cached text, if a cache entry exists. Returns null unless
    /// all four end up non-blank. Example: payload {"amount":"5e6"} plus cached body, mineral and
    /// accessibility yields a full array.
    /// </summary>
    private static string[]? ResolveAddDepositArgs(string connectionId, object payload)
    {
        var bodyEntityId = (TryGetStringProperty(payload, "bodyEntityId") ?? string.Empty).Trim();
        var mineralId = (TryGetStringProperty(payload, "mineralId") ?? string.Empty).Trim();
        var amount = (TryGetStringProperty(payload, "amount") ?? string.Empty).Trim();
        var accessibility = (TryGetStringProperty(payload, "accessibility") ?? string.Empty).Trim();

        // Without a cache entry, only the payload can supply values.
        if (UiStateByConnection.TryGetValue(connectionId, out var state))
        {
            if (string.IsNullOrWhiteSpace(bodyEntityId))
            {
                bodyEntityId = state.AddBodyEntityId;
            }

            if (string.IsNullOrWhiteSpace(mineralId))
            {
                mineralId = state.AddMineralId;
            }

            if (string.IsNullOrWhiteSpace(amount))
            {
                amount = state.AddAmount;
            }

            if (string.IsNullOrWhiteSpace(accessibility))
            {
                accessibility = state.AddAccessibility;
            }
        }

        return !string.IsNullOrWhiteSpace(bodyEntityId)
               && !string.IsNullOrWhiteSpace(mineralId)
               && !string.IsNullOrWhiteSpace(amount)
               && !string.IsNullOrWhiteSpace(accessibility)
            ? [bodyEntityId, mineralId, amount, accessibility]
            : null;
    }

    /// <summary>
    /// Same merge rule as the add resolver, producing [entityId, property, value]. Only blankness
    /// is checked here; the property name and the value are validated by EditMineralDeposit.
    /// </summary>
    private static string[]? ResolveEditDepositArgs(string connectionId, object payload)
    {
        var entityId = (TryGetStringProperty(payload, "entityId") ?? string.Empty).Trim();
        var property = (TryGetStringProperty(payload, "property") ?? string.Empty).Trim();
        var value = (TryGetStringProperty(payload, "value") ?? string.Empty).Trim();

        if (UiStateByConnection.TryGetValue(connectionId, out var state))
        {
            if (string.IsNullOrWhiteSpace(entityId))
            {
                entityId = state.EditEntityId;
            }

            if (string.IsNullOrWhiteSpace(property))
            {
                property = state.EditProperty;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                value = state.EditValue;
            }
        }

        return !string.IsNullOrWhiteSpace(entityId)
               && !string.IsNullOrWhiteSpace(property)
               && !string.IsNullOrWhiteSpace(value)
            ? [entityId, property, value]
            : null;
    }

    /// <summary>
    /// Unlike the multi-field resolvers, a single id can also come from a bare input value or
    /// string payload through ResolveSingleArg.
    /// </summary>
    private static string[]? ResolveRemoveDepositArgs(string connectionId, object payload)
    {
        var entityId = (ResolveSingleArg(payload, "entityId") ?? string.Empty).Trim();

        // Cached text is used only when the payload yielded nothing usable.
        if (string.IsNullOrWhiteSpace(entityId)
            && UiStateByConnection.TryGetValue(connectionId, out var state))
        {
            entityId = state.RemoveEntityId;
        }

        return string.IsNullOrWhiteSpace(entityId)
            ? null
            : [entityId];
    }

    /// <summary>
    /// Both ids are required. Which command uses them, reveal or hide, depends on the caller.
    /// </summary>
    private static string[]? ResolveVisibilityArgs(string connectionId, object payload)
    {
        var bodyEntityId = (TryGetStringProperty(payload, "bodyEntityId") ?? string.Empty).Trim();
        var factionEntityId = (TryGetStringProperty(payload, "factionEntityId") ?? string.Empty).Trim();

        if (UiStateByConnection.TryGetValue(connectionId, out var state))
        {
            if (string.IsNullOrWhiteSpace(bodyEntityId))
            {
                bodyEntityId = state.VisibilityBodyEntityId;
            }

            if (string.IsNullOrWhiteSpace(factionEntityId))
            {
                factionEntityId = state.VisibilityFactionEntityId;
            }
        }

        return !string.IsNullOrWhiteSpace(bodyEntityId)
               && !string.IsNullOrWhiteSpace(factionEntityId)
            ? [bodyEntityId, factionEntityId]
            : null;
    }

    /// <summary>
    /// Same single-argument pattern as removal, reading the homeworld body field from the cache.
    /// </summary>
    private static string[]? ResolveHomeworldArgs(string connectionId, object payload)
    {
        var bodyEntityId = (ResolveSingleArg(payload, "bodyEntityId") ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(bodyEntityId)
            && UiStateByConnection.TryGetValue(connectionId, out var state))
        {
            bodyEntityId = state.HomeworldBodyEntityId;
        }

        return string.IsNullOrWhiteSpace(bodyEntityId)
            ? null
            : [bodyEntityId];
    }

    /// <summary>
    /// Fallback order: the named JSON property, then the payload read as an input value, then the
    /// payload read as a plain string. The first non-null result is trimmed.
    /// </summary>
    private static string? ResolveSingleArg(object payload, string propertyName)
    {
        return (TryGetStringProperty(payload, propertyName)
               ?? UiPayloadParser.TryParseInputValue(payload)
               ?? UiPayloadParser.TryParseString(payload))?.Trim();
    }

    /// <summary>
    /// Returns null for anything that is not a JSON object, so a plain string payload never matches
    /// here.
    /// </summary>
    private static string? TryGetStringProperty(object payload, string propertyName)
    {
        if (payload is not System.Text.Json.JsonElement element
            || element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        // Tries the exact name, then the same name with a capitalized first letter; for example,
        // "bodyEntityId" also matches "BodyEntityId".
        if (element.TryGetProperty(propertyName, out var value)
            || element.TryGetProperty(char.ToUpperInvariant(propertyName[0]) + propertyName[1..], out value))
        {
            return UiPayloadParser.TryParseString(value);
        }

        return null;
    }

    /// <summary>
    /// Changes one numeric field of an existing deposit. Amounts may be zero or more; accessibility
    /// must be in [0, 1]. For example, "7,2 Current-Amount 0" sets the current amount to 0, because
    /// the property name is normalized to "current_amount".
    /// </summary>
    [ConsoleCommand(
        "core.edit_mineral_deposit",
        "Edits a mineral deposit property",
        "core.edit_mineral_deposit <entityId> <property> <value>",
        requiredRole: PlayerRole.SpaceMaster)]
    public string EditMineralDeposit(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateDepositEntity(
                ctx,
                args,
                "core.edit_mineral_deposit <entityId> <property> <value>",
                out var depositId,
                out var depositEntity,
                out var error))
        {
            return error;
        }

        // Checked after the deposit lookup, because the validator requires only args[0].
        if (args.Count < 3)
        {
            return "Error: Usage: core.edit_mineral_deposit <entityId> <property> <value>";
        }

        // Normalizing first means "Original Amount", "original-amount" and "ORIGINAL_AMOUNT" all
        // select the same case.
        var property = NormalizePropertyName(args[1]);
        // The value is parsed into a copy, which is stored only once it has parsed and passed its
        // range check.
        var deposit = depositEntity.Get<MineralDepositComponent>();

        switch (property)
        {
            case "current_amount":
                // The out target is a field of the local copy, so a failed parse leaves the stored
                // component untouched.
                if (!TryParseNonNegativeDouble(args[2], "value", allowZero: true, out deposit.CurrentAmount, out error))
                {
                    return error;
                }

                break;

            case "original_amount":
                if (!TryParseNonNegativeDouble(args[2], "value", allowZero: true, out deposit.OriginalAmount, out error))
                {
                    return error;
                }

                break;

            case "accessibility":
                if (!TryParseAccessibility(args[2], out deposit.Accessibility, out error))
                {
                    return error;
                }

                break;

            case "original_accessibility":
                if (!TryParseAccessibility(args[2], out deposit.OriginalAccessibility, out error))
                {
                    return error;
                }

                break;

            // An unknown property returns before anything is stored or broadcast.
            default:
                return "Error: Unknown property. Supported properties: current_amount, accessibility, original_amount, original_accessibility.";
        }

        // Writing the copy back is the only point where an edit reaches the world.
        depositEntity.Set(deposit);

        SpaceMasterCommandSupport.BroadcastMutation(
            _network,
            ctx,
            "spacemaster.edit_mineral_deposit",
            [depositId]);

        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterMining", $"Edited mineral deposit {depositId}: {property}.");

        var result = $"Edited mineral deposit {depositId}: {property}.";
        if (refreshedViews > 0)
        {
            result += $" Refreshed {refreshedViews} active view(s).";
        }

        return result;
    }

    /// <summary>
    /// Destroys any entity that carries a deposit component. The body the deposit belongs to is not
    /// consulted.
    /// </summary>
    [ConsoleCommand(
        "core.remove_mineral_deposit",
        "Removes a mineral deposit entity",
        "core.remove_mineral_deposit <entityId>",
        requiredRole: PlayerRole.SpaceMaster)]
    public string RemoveMineralDeposit(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateDepositEntity(
                ctx,
                args,
                "core.remove_mineral_deposit <entityId>",
                out var depositId,
                out _,
                out var error))
        {
            return error;
        }

        // The validator has already confirmed the entity exists with a deposit component, so the
        // id is known to be live here.
        _world!.DestroyEntity(depositId);

        SpaceMasterCommandSupport.BroadcastMutation(
            _network,
            ctx,
            "spacemaster.remove_mineral_deposit",
            [depositId]);

        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterMining", $"Removed mineral deposit {depositId}.");

        var result = $"Removed mineral deposit {depositId}.";
        if (refreshedViews > 0)
        {
            result += $" Refreshed {refreshedViews} active view(s).";
        }

        return result;
    }

    /// <summary>
    /// Marks a body's geo survey as complete for one faction and makes sure a surveyed-body record
    /// exists. Deposit hidden markers are left as they are.
    /// </summary>
    [ConsoleCommand(
        "core.reveal_minerals",
        "Reveals a body's minerals for a faction without running a geo survey",
        "core.reveal_minerals <bodyEntityId> <factionEntityId>",
        requiredRole: PlayerRole.SpaceMaster)]
    public string RevealMinerals(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateBodyAndFaction(
                ctx,
                args,
                "core.reveal_minerals <bodyEntityId> <factionEntityId>",
                out var bodyId,
                out var bodyEntity,
                out var factionId,
                out var error))
        {
            return error;
        }

        var affectedEntityIds = new List<EntityId>();
        // Must run before EnsureRevealState. That step reads the body's survey state for its
        // required points and falls back to 1 when the state is absent.
        EnsureBodyMineralState(bodyEntity, affectedEntityIds);

        // A false result means progress was already complete with enough points and a record
        // existed; that is reported as plain text without a broadcast.
        if (!EnsureRevealState(bodyId, factionId, affectedEntityIds))
        {
            return $"Minerals for body {bodyId} were already revealed for faction {factionId}.";
        }

        SpaceMasterCommandSupport.BroadcastMutation(
            _network,
            ctx,
            "spacemaster.reveal_minerals",
            affectedEntityIds);

        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterMining", $"Revealed minerals for body {bodyId} and faction {factionId}.");

        var result = $"Revealed minerals for body {bodyId} and faction {factionId}.";
        if (refreshedViews > 0)
        {
            result += $" Refreshed {refreshedViews} active view(s).";
        }

        return result;
    }

    /// <summary>
    /// Puts the hidden marker on every deposit of the body and resets the faction's survey progress
    /// and records. The hidden marker carries no faction, so it applies to the body's deposits
    /// regardless of faction.
    /// </summary>
    [ConsoleCommand(
        "core.hide_minerals",
        "Hides a body's minerals for a faction",
        "core.hide_minerals <bodyEntityId> <factionEntityId>",
        requiredRole: PlayerRole.SpaceMaster)]
    public string HideMinerals(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateBodyAndFaction(
                ctx,
                args,
                "core.hide_minerals <bodyEntityId> <factionEntityId>",
                out var bodyId,
                out _,
                out var factionId,
                out var error))
        {
            return error;
        }

        var affectedEntityIds = new List<EntityId>();
        var hasAnyChange = EnsureBodyDepositsHidden(bodyId, affectedEntityIds);
        // For bools, |= evaluates both sides, so the reset runs even when the hide step already
        // reported a change.
        hasAnyChange |= ResetRevealState(bodyId, factionId, affectedEntityIds);

        if (!hasAnyChange)
        {
            return $"Minerals for body {bodyId} were already hidden for faction {factionId}.";
        }

        SpaceMasterCommandSupport.BroadcastMutation(
            _network,
            ctx,
            "spacemaster.hide_minerals",
            affectedEntityIds);

        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterMining", $"Hid minerals for body {bodyId} and faction {factionId}.");

        var result = $"Hid minerals for body {bodyId} and faction {factionId}.";
        if (refreshedViews > 0)
        {
            result += $" Refreshed {refreshedViews} active view(s).";
        }

        return result;
    }

    /// <summary>
    /// Applies all eleven preset rows to one body. Existing deposits of those minerals are
    /// overwritten and left hidden, and extra duplicates are destroyed.
    /// </summary>
    [ConsoleCommand(
        "core.add_hw_minerals",
        "Applies a homeworld-grade mineral preset to a body",
        "core.add_hw_minerals <bodyEntityId>",
        requiredRole: PlayerRole.SpaceMaster)]
    public string AddHomeworldMinerals(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateBodyAndRegistry(
                ctx,
                args,
                "core.add_hw_minerals <bodyEntityId>",
                out var bodyId,
                out var bodyEntity,
                out var error))
        {
            return error;
        }

        // Resolved before the world is touched, so a missing preset resource throws before any
        // entity changes.
        var handles = ResolveHomeworldPresetHandles();
        var affectedEntityIds = new List<EntityId>();
        EnsureBodyMineralState(bodyEntity, affectedEntityIds);

        // Each row makes its own scan of deposits, so the cost grows with presets times deposits
        // in the world.
        foreach (var preset in handles)
        {
            UpsertDeposit(bodyId, preset.Handle, preset.Amount, preset.Accessibility, affectedEntityIds);
        }

        SpaceMasterCommandSupport.BroadcastMutation(
            _network,
            ctx,
            "spacemaster.add_hw_minerals",
            affectedEntityIds);

        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterMining", $"Applied homeworld mineral preset to body {bodyId}.");

        var result = $"Applied homeworld mineral preset to body {bodyId}.";
        if (refreshedViews > 0)
        {
            result += $" Refreshed {refreshedViews} active view(s).";
        }

        return result;
    }

    /// <summary>
    /// Body validation plus a registry check, used by the commands that resolve mineral handles.
    /// </summary>
    private bool TryValidateBodyAndRegistry(
        ConsoleCommandContext ctx,
        IReadOnlyList<string> args,
        string usage,
        out EntityId bodyId,
        out IEntityRef bodyEntity,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        if (!TryValidateBody(ctx, args, usage, out bodyId, out bodyEntity, out error))
        {
            return false;
        }

        // Checked after the body, so with both missing the body error is the one reported.
        if (_registry is null)
        {
            error = "Error: Game registry not available.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Validates args[0] as a non-star body and args[1] as an entity carrying a race component. The
    /// faction id is normalized like the body id.
    /// </summary>
    private bool TryValidateBodyAndFaction(
        ConsoleCommandContext ctx,
        IReadOnlyList<string> args,
        string usage,
        out EntityId bodyId,
        out IEntityRef bodyEntity,
        out EntityId factionId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        factionId = EntityId.Invalid;

        if (!TryValidateBody(ctx, args, usage, out bodyId, out bodyEntity, out error))
        {
            return false;
        }

        // A missing args[1] gives the same message as an unparsable one.
        if (args.Count < 2 || !SpaceMasterCommandSupport.TryParseEntityId(args[1], out factionId))
        {
            error = "Error: factionEntityId must be a valid entity ID in format 'id,generation' or a bare entity ID.";
            return false;
        }

        factionId = SpaceMasterCommandSupport.NormalizeEntityId(factionId);
        var factionEntity = _world!.GetEntity(factionId);
        // An entity that exists but lacks a race component is reported as not found.
        if (factionEntity is null || !factionEntity.Has<RaceComponent>())
        {
            error = $"Error: Faction entity {factionId} was not found.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks run in order: SpaceMaster mode, world, argument count, id parse, lookup, star
    /// rejection. The first failure sets the error and returns false. On failure bodyEntity is null
    /// despite its type, so callers must read it only after a true result.
    /// </summary>
    private bool TryValidateBody(
        ConsoleCommandContext ctx,
        IReadOnlyList<string> args,
        string usage,
        out EntityId bodyId,
        out IEntityRef bodyEntity,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        bodyId = EntityId.Invalid;
        bodyEntity = null!;
        error = null;

        // This call sets error itself; it is passed straight through.
        if (!SpaceMasterCommandSupport.ValidateSpaceMasterMode(ctx, out error))
        {
            return false;
        }

        if (_world is null)
        {
            error = "Error: World not available.";
            return false;
        }

        if (args.Count < 1)
        {
            error = "Error: Usage: " + usage;
            return false;
        }

        if (!SpaceMasterCommandSupport.TryParseEntityId(args[0], out bodyId))
        {
            error = "Error: bodyEntityId must be a valid entity ID in format 'id,generation' or a bare entity ID.";
            return false;
        }

        // Normalized before the lookup, so the stored, broadcast and returned ids all use the same
        // form.
        bodyId = SpaceMasterCommandSupport.NormalizeEntityId(bodyId);
        bodyEntity = _world.GetEntity(bodyId);
        if (bodyEntity is null || !bodyEntity.Has<CelestialBodyComponent>())
        {
            error = $"Error: Body entity {bodyId} was not found.";
            return false;
        }

        var body = bodyEntity.Get<CelestialBodyComponent>();
        // Stars are refused; any other celestial type is accepted.
        if (body.Type == CelestialType.Star)
        {
            error = $"Error: Body entity {bodyId} must not be a star.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same sequence as TryValidateBody, but the entity must carry a deposit component and no body
    /// or type check is made.
    /// </summary>
    private bool TryValidateDepositEntity(
        ConsoleCommandContext ctx,
        IReadOnlyList<string> args,
        string usage,
        out EntityId depositId,
        out IEntityRef depositEntity,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        depositId = EntityId.Invalid;
        depositEntity = null!;
        error = null;

        if (!SpaceMasterCommandSupport.ValidateSpaceMasterMode(ctx, out error))
        {
            return false;
        }

        if (_world is null)
        {
            error = "Error: World not available.";
            return false;
        }

        if (args.Count < 1)
        {
            error = "Error: Usage: " + usage;
            return false;
        }

        if (!SpaceMasterCommandSupport.TryParseEntityId(args[0], out depositId))
        {
            error = "Error: entityId must be a valid entity ID in format 'id,generation' or a bare entity ID.";
            return false;
        }

        depositId = SpaceMasterCommandSupport.NormalizeEntityId(depositId);
        depositEntity = _world.GetEntity(depositId);
        if (depositEntity is null || !depositEntity.Has<MineralDepositComponent>())
        {
            error = $"Error: Mineral deposit {depositId} was not found.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts a numeric handle or a resource id. "3" succeeds only if some registered resource has
    /// index 3. Otherwise the trimmed text is looked up as an id, and a negative index means
    /// failure.
    /// </summary>
    private bool TryResolveMineralHandle(string mineralArg, out int mineralHandle, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        mineralHandle = -1;
        error = null;

        var resources = _registry!.Get<GameResource>();
        // An integer that parses but matches no resource is not rejected here; it falls through to
        // the id lookup.
        if (int.TryParse(mineralArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out mineralHandle)
            && HasResourceHandle(resources, mineralHandle))
        {
            return true;
        }

        // Overwrites the handle from the failed integer path; a negative result means the id is
        // unknown.
        mineralHandle = resources.GetIndex(mineralArg.Trim());
        if (mineralHandle >= 0)
        {
            return true;
        }

        error = "Error: mineralId must be a valid resource handle or resource id.";
        return false;
    }

    /// <summary>
    /// Invariant culture with sign, decimal point, thousands separators, exponent and surrounding
    /// whitespace. Any NaN or infinite result is rejected. "1e3" gives 1000; "-5" fails the sign
    /// check that follows.
    /// </summary>
    private static bool TryParseNonNegativeDouble(
        string arg,
        string valueName,
        bool allowZero,
        out double value,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        value = 0d;
        error = null;

        if (!double.TryParse(
                arg,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
                | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out value)
            || !double.IsFinite(value))
        {
            error = $"Error: {valueName} must be a finite number.";
            return false;
        }

        // With allowZero false, zero fails too, and the message reads "must be greater than 0".
        if (value < 0d || (!allowZero && value <= 0d))
        {
            error = $"Error: {valueName} must be {(allowZero ? "greater than or equal to" : "greater than")} 0.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Zero is allowed, then the upper bound is checked: "1" and "0" pass, "1.5" fails.
    /// </summary>
    private static bool TryParseAccessibility(string arg, out double accessibility, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        if (!TryParseNonNegativeDouble(arg, "accessibility", allowZero: true, out accessibility, out error))
        {
            return false;
        }

        if (accessibility < 0d || accessibility > 1d)
        {
            error = "Error: accessibility must be in the range [0.0, 1.0].";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The callback cannot stop early, so a found id is kept by guarding on Invalid and every later
    /// match is ignored. The match uses the normalized body id that deposits are created with.
    /// </summary>
    private bool TryFindDepositEntity(EntityId bodyId, int mineralId, out EntityId depositId)
    {
        var foundDepositId = EntityId.Invalid;
        _world!.ForEach((EntityId candidateId, ref MineralDepositComponent deposit) =>
        {
            if (foundDepositId == EntityId.Invalid && deposit.BodyId == bodyId && deposit.MineralId == mineralId)
            {
                foundDepositId = SpaceMasterCommandSupport.NormalizeEntityId(candidateId);
            }
        });

        depositId = foundDepositId;
        return depositId != EntityId.Invalid;
    }

    /// <summary>
    /// Adds the generated-deposits marker and the geo survey state only if each is missing.
    /// Existing survey state, including its required points, is never overwritten.
    /// </summary>
    private void EnsureBodyMineralState(IEntityRef bodyEntity, List<EntityId> affectedEntityIds)
    {
        var changed = false;

        if (!bodyEntity.Has<MineralDepositsGeneratedComponent>())
        {
            bodyEntity.Set(default(MineralDepositsGeneratedComponent));
            changed = true;
        }

        // The required points depend on the body's type and radius; see
        // CalculateGeoSurveyPointsRequired.
        if (!bodyEntity.Has<GeoSurveyStateComponent>())
        {
            var body = bodyEntity.Get<CelestialBodyComponent>();
            bodyEntity.Set(new GeoSurveyStateComponent
            {
                PointsRequired = CalculateGeoSurveyPointsRequired(body),
            });
            changed = true;
        }

        if (changed)
        {
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(bodyEntity.Id));
        }
    }

    /// <summary>
    /// Makes the faction's survey of the body complete. It creates or updates one progress entity
    /// and creates a surveyed-body record if none exists. Returns true if anything was created or
    /// raised. Example: required 600 and existing progress 250, not completed, become 600 and
    /// completed.
    /// </summary>
    private bool EnsureRevealState(EntityId bodyId, EntityId factionId, List<EntityId> affectedEntityIds)
    {
        var changed = false;
        var requiredPoints = ResolveRequiredPoints(bodyId);
        var progressId = FindGeoProgressEntity(bodyId, factionId);

        // Progress components store raw Id values, not full entity ids, so matching compares only
        // those values.
        if (progressId == EntityId.Invalid)
        {
            var progressEntity = _world!.CreateEntity();
            progressEntity.Set(new GeoSurveyProgressComponent
            {
                FactionEntityId = factionId.Id,
                BodyEntityId = bodyId.Id,
                PointsAccumulated = requiredPoints,
                Completed = true,
            });
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(progressEntity.Id));
            changed = true;
        }
        else
        {
            var progressEntity = _world!.GetEntity(progressId);
            if (progressEntity is not null && progressEntity.Has<GeoSurveyProgressComponent>())
            {
                ref var progress = ref progressEntity.Get<GeoSurveyProgressComponent>();
                // Updated in place through the ref. The Max keeps any progress above the
                // requirement rather than lowering it.
                if (!progress.Completed || progress.PointsAccumulated < requiredPoints)
                {
                    progress.Completed = true;
                    progress.PointsAccumulated = Math.Max(progress.PointsAccumulated, requiredPoints);
                    affectedEntityIds.Add(progressId);
                    changed = true;
                }
            }
        }

        // Checked separately, so a complete progress entity without a record still gets one.
        if (!HasSurveyedBodyRecord(bodyId, factionId))
        {
            var recordEntity = _world!.CreateEntity();
            recordEntity.Set(new SurveyedBodyRecordComponent
            {
                FactionEntityId = factionId.Id,
                BodyEntityId = bodyId.Id,
            });
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(recordEntity.Id));
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Undoes a reveal for one faction on one body. Every matching progress entity is zeroed and
    /// marked incomplete, and every matching record is destroyed. Returns true if any entity
    /// changed.
    /// </summary>
    private bool ResetRevealState(EntityId bodyId, EntityId factionId, List<EntityId> affectedEntityIds)
    {
        var changed = false;

        _world!.ForEach((EntityId entityId, ref GeoSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId != factionId.Id || progress.BodyEntityId != bodyId.Id)
            {
                return;
            }

            // Progress that is already incomplete with effectively zero points is skipped, so it
            // is not broadcast as changed.
            if (!progress.Completed && Math.Abs(progress.PointsAccumulated) <= double.Epsilon)
            {
                return;
            }

            progress.Completed = false;
            progress.PointsAccumulated = 0d;
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(entityId));
            changed = true;
        });

        // Records are gathered first and destroyed after the ForEach finishes, so the set being
        // walked is not changed while it is walked.
        var toDestroy = new List<EntityId>();
        _world.ForEach((EntityId entityId, ref SurveyedBodyRecordComponent record) =>
        {
            if (record.FactionEntityId != factionId.Id || record.BodyEntityId != bodyId.Id)
            {
                return;
            }

            toDestroy.Add(SpaceMasterCommandSupport.NormalizeEntityId(entityId));
        });

        for (var i = 0; i < toDestroy.Count; i++)
        {
            _world.DestroyEntity(toDestroy[i]);
            affectedEntityIds.Add(toDestroy[i]);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Adds the hidden marker to every deposit on the body that lacks it. Returns false when all
    /// were already hidden or the body has none.
    /// </summary>
    private bool EnsureBodyDepositsHidden(EntityId bodyId, List<EntityId> affectedEntityIds)
    {
        var changed = false;
        var depositsToHide = new List<EntityId>();

        _world!.ForEach((EntityId entityId, ref MineralDepositComponent deposit) =>
        {
            if (deposit.BodyId != bodyId)
            {
                return;
            }

            var resolved = _world.GetEntity(entityId);
            if (resolved is null || resolved.Has<MineralHiddenComponent>())
            {
                return;
            }

            depositsToHide.Add(SpaceMasterCommandSupport.NormalizeEntityId(entityId));
        });

        // Markers are added after the scan, and each entity is looked up and checked again before
        // it is changed or reported.
        for (var i = 0; i < depositsToHide.Count; i++)
        {
            var entity = _world.GetEntity(depositsToHide[i]);
            if (entity is null || entity.Has<MineralHiddenComponent>())
            {
                continue;
            }

            entity.Set(default(MineralHiddenComponent));
            affectedEntityIds.Add(depositsToHide[i]);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Makes exactly one deposit of this mineral on this body, holding the given values. If none
    /// exists it is created hidden. Otherwise the first match is overwritten and hidden, and any
    /// later matches are destroyed. Example: two duranium deposits become one with 1e7 and 1.0.
    /// </summary>
    private void UpsertDeposit(EntityId bodyId, int mineralId, double amount, double accessibility, List<EntityId> affectedEntityIds)
    {
        EntityId primaryId = EntityId.Invalid;
        var duplicates = new List<EntityId>();

        // The first match becomes the primary and the rest are collected; all changes wait until
        // the scan ends.
        _world!.ForEach((EntityId entityId, ref MineralDepositComponent deposit) =>
        {
            if (deposit.BodyId != bodyId || deposit.MineralId != mineralId)
            {
                return;
            }

            var normalizedId = SpaceMasterCommandSupport.NormalizeEntityId(entityId);
            if (primaryId == EntityId.Invalid)
            {
                primaryId = normalizedId;
                return;
            }

            duplicates.Add(normalizedId);
        });

        if (primaryId == EntityId.Invalid)
        {
            var depositEntity = _world.CreateEntity();
            depositEntity.Set(new MineralDepositComponent
            {
                BodyId = bodyId,
                MineralId = mineralId,
                OriginalAmount = amount,
                CurrentAmount = amount,
                Accessibility = accessibility,
                OriginalAccessibility = accessibility,
            });
            depositEntity.Set(default(MineralHiddenComponent));
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(depositEntity.Id));
            return;
        }

        // Overwrites both current and original values, so depletion already applied to this
        // deposit is discarded.
        var knownPrimary = _world.GetEntity(primaryId);
        if (knownPrimary is not null && knownPrimary.Has<MineralDepositComponent>())
        {
            ref var primaryDeposit = ref knownPrimary.Get<MineralDepositComponent>();
            primaryDeposit.OriginalAmount = amount;
            primaryDeposit.CurrentAmount = amount;
            primaryDeposit.Accessibility = accessibility;
            primaryDeposit.OriginalAccessibility = accessibility;

            if (!knownPrimary.Has<MineralHiddenComponent>())
            {
                knownPrimary.Set(default(MineralHiddenComponent));
            }

            affectedEntityIds.Add(primaryId);
        }

        // Duplicates are destroyed and still reported, so clients learn of the removal.
        for (var i = 0; i < duplicates.Count; i++)
        {
            _world.DestroyEntity(duplicates[i]);
            affectedEntityIds.Add(duplicates[i]);
        }
    }

    /// <summary>
    /// Returns the first matching progress entity's normalized id, or Invalid when the faction has
    /// none for the body.
    /// </summary>
    private EntityId FindGeoProgressEntity(EntityId bodyId, EntityId factionId)
    {
        var progressId = EntityId.Invalid;
        _world!.ForEach((EntityId entityId, ref GeoSurveyProgressComponent progress) =>
        {
            if (progressId != EntityId.Invalid)
            {
                return;
            }

            if (progress.FactionEntityId == factionId.Id && progress.BodyEntityId == bodyId.Id)
            {
                progressId = SpaceMasterCommandSupport.NormalizeEntityId(entityId);
            }
        });

        return progressId;
    }

    /// <summary>
    /// Only existence matters here, so the flag stops further comparisons after the first match.
    /// </summary>
    private bool HasSurveyedBodyRecord(EntityId bodyId, EntityId factionId)
    {
        var found = false;
        _world!.ForEach((EntityId _, ref SurveyedBodyRecordComponent record) =>
        {
            if (found)
            {
                return;
            }

            if (record.FactionEntityId == factionId.Id && record.BodyEntityId == bodyId.Id)
            {
                found = true;
            }
        });

        return found;
    }

    /// <summary>
    /// At least 1, so a reveal always stores positive progress even when the body's state holds 0
    /// or the state is absent.
    /// </summary>
    private double ResolveRequiredPoints(EntityId bodyId)
    {
        var bodyEntity = _world!.GetEntity(bodyId);
        if (bodyEntity is not null && bodyEntity.Has<GeoSurveyStateComponent>())
        {
            return Math.Max(1d, bodyEntity.Get<GeoSurveyStateComponent>().PointsRequired);
        }

        return 1d;
    }

    /// <summary>
    /// Builds the handle array in the same order as the preset table and throws on the first id the
    /// registry does not know.
    /// </summary>
    private HomeworldPresetHandle[] ResolveHomeworldPresetHandles()
    {
        var resources = _registry!.Get<GameResource>();
        var handles = new HomeworldPresetHandle[HomeworldMineralPresets.Length];

        for (var i = 0; i < HomeworldMineralPresets.Length; i++)
        {
            var preset = HomeworldMineralPresets[i];
            var handle = resources.GetIndex(preset.ResourceId);
            if (handle < 0)
            {
                throw new InvalidOperationException($"Required mineral resource '{preset.ResourceId}' was not found.");
            }

            handles[i] = new HomeworldPresetHandle(handle, preset.Amount, preset.Accessibility);
        }

        return handles;
    }

    /// <summary>
    /// Linear scan over every registered resource, checking whether any of them has this index.
    /// </summary>
    private static bool HasResourceHandle(IRegistry<GameResource> resources, int mineralHandle)
    {
        foreach (var resource in resources.GetAll())
        {
            if (resources.GetIndex(resource.Id) == mineralHandle)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Radius divided by 100 for gas and ice giants, by 10 otherwise, with a minimum of 1. A rocky
    /// body of radius 6000 needs 600; a gas giant of radius 70000 needs 700; radius 5 gives 0.5,
    /// raised to 1.
    /// </summary>
    private static double CalculateGeoSurveyPointsRequired(CelestialBodyComponent body)
    {
        var divisor = body.Type is CelestialType.GasGiant or CelestialType.IceGiant ? 100d : 10d;
        return Math.Max(1d, body.Radius / divisor);
    }

    /// <summary>
    /// Trims, lowercases with invariant culture, and turns hyphens and spaces into underscores; "
    /// Current-Amount " becomes "current_amount".
    /// </summary>
    private static string NormalizePropertyName(string propertyName)
    {
        return propertyName.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
    }
}
