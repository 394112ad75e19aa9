/*
 * Registers the colony components and systems, and exposes console commands and UI mod commands
 * that establish colonies, move colonists, abandon colonies and rename them. Console handlers
 * parse "id,generation" arguments, hand the work to a command helper, log the outcome and return
 * text. UI handlers read a JSON payload and fall back to a shared colony-management UI state
 * entity when it holds no id, then answer with toasts and a session refresh. Abandoning and
 * renaming are multi-step flows: an "open" command stores a pending colony in that state, and
 * later confirm or cancel commands read it or clear it. The world captured in OnEnable gates every
 * handler, and a separate static helper fills in missing political components on colony entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Driver;

namespace Torlavan4X.Core.Features.Colony;

[Feature(FeatureId)]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class ColonyEstablishmentFeature : IFeature
{
    public const string FeatureId = "torlavan4x.core.colony.establishment";

    /// <summary>
    /// Set in OnEnable and cleared in OnDisable. Every handler tests it before doing anything:
    /// console commands return an error string, and UI commands return silently.
    /// </summary>
    private IWorld? _world;

    public void OnEnable(IFeatureContext context)
    {
        // Each component type is registered under its own namespaced string key, before the
        // systems that work on those components are registered.
        context.RegisterComponent<AbandonedTag>("torlavan4x.core.colony_abandoned");
        context.RegisterComponent<Torlavan4X.Core.Features.Colony.Components.ColonyUnrestComponent>("torlavan4x.core.colony_unrest");
        context.RegisterComponent<HomeworldTag>("torlavan4x.core.homeworld");
        context.RegisterComponent<Torlavan4X.Core.Features.Colony.Components.OccupationForces>("torlavan4x.core.occupation_forces");
        context.RegisterComponent<Torlavan4X.Core.Features.Colony.Components.PoliticalStatusComponent>("torlavan4x.core.political_status");
        context.RegisterComponent<Torlavan4X.Core.Features.Colony.Components.ProtectionForces>("torlavan4x.core.protection_forces");
        context.RegisterSystem(new AbandonedColonyStatusSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Colony.Systems.ProtectionCalculationSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Colony.Systems.OccupationCalculationSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Colony.Systems.UnrestAccumulationSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Colony.Systems.PoliticalStatusProgressionSystem());
        // The world is stored only after every component and system has been registered.
        _world = context.World;
    }

    public void OnDisable()
    {
        _world = null;
    }

    [ConsoleCommand("core.establish_colony", "Establishes a colony on a surveyed body for the specified race.", "core.establish_colony <bodyEntityId> <raceEntityId>", PlayerRole.Player)]
    public string EstablishColony(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        // Only the first two arguments are read, so any extra arguments are ignored.
        if (args.Count < 2)
        {
            return "Error: Usage: core.establish_colony <bodyEntityId> <raceEntityId>";
        }

        if (!TryParseEntityId(args[0], out var bodyEntityId))
        {
            return "Error: bodyEntityId must be a valid entity ID in format 'id,generation'.";
        }

        if (!TryParseEntityId(args[1], out var raceEntityId))
        {
            return "Error: raceEntityId must be a valid entity ID in format 'id,generation'.";
        }

        // The UI path makes the same call with requireSurvey: true, so the console and the UI
        // apply the same establishment rules.
        var result = ColonyEstablishmentCommand.TryEstablishColony(_world, bodyEntityId, raceEntityId, requireSurvey: true);
        if (!result.Success)
        {
            // Failures are logged at Warning level and returned with an "Error: " prefix.
            // Successes are logged as info and return the helper's message unchanged.
            ctx.Logger.Log("Colony", LogLevel.Warning, result.Message);
            return $"Error: {result.Message}";
        }

        ctx.Logger.Info("Colony", result.Message);
        return result.Message;
    }

    [ConsoleCommand("core.load_colonists", "Loads colonists from a colony into a fleet with colonist transport capacity.", "core.load_colonists <fleetEntityId> <sourceColonyEntityId> [amount]", PlayerRole.Player)]
    public string LoadColonists(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        if (args.Count < 2)
        {
            return "Error: Usage: core.load_colonists <fleetEntityId> <sourceColonyEntityId> [amount]";
        }

        if (!TryParseEntityId(args[0], out var fleetEntityId))
        {
            return "Error: fleetEntityId must be a valid entity ID in format 'id,generation'.";
        }

        if (!TryParseEntityId(args[1], out var sourceColonyEntityId))
        {
            return "Error: sourceColonyEntityId must be a valid entity ID in format 'id,generation'.";
        }

        // Stays null when no third argument is given, and TryLoadColonists then receives null in
        // place of an explicit amount. "250" gives 250, while "0", "-5" or "abc" are rejected
        // before the transfer is attempted.
        long? amount = null;
        if (args.Count >= 3)
        {
            if (!long.TryParse(args[2], out var parsedAmount) || parsedAmount <= 0)
            {
                return "Error: amount must be a positive integer number of colonists.";
            }

            amount = parsedAmount;
        }

        var result = ColonistTransferCommand.TryLoadColonists(_world, fleetEntityId, sourceColonyEntityId, amount);
        if (!result.Success)
        {
            ctx.Logger.Log("Colony", LogLevel.Warning, result.Message);
            return $"Error: {result.Message}";
        }

        ctx.Logger.Info("Colony", result.Message);
        return result.Message;
    }

    [ConsoleCommand("core.unload_colonists", "Unloads transported colonists from a fleet into a destination colony.", "core.unload_colonists <fleetEntityId> <destinationColonyEntityId>", PlayerRole.Player)]
    public string UnloadColonists(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        if (args.Count < 2)
        {
            return "Error: Usage: core.unload_colonists <fleetEntityId> <destinationColonyEntityId>";
        }

        if (!TryParseEntityId(args[0], out var fleetEntityId))
        {
            return "Error: fleetEntityId must be a valid entity ID in format 'id,generation'.";
        }

        if (!TryParseEntityId(args[1], out var destinationColonyEntityId))
        {
            return "Error: destinationColonyEntityId must be a valid entity ID in format 'id,generation'.";
        }

        var result = ColonistTransferCommand.TryUnloadColonists(_world, fleetEntityId, destinationColonyEntityId);
        if (!result.Success)
        {
            ctx.Logger.Log("Colony", LogLevel.Warning, result.Message);
            return $"Error: {result.Message}";
        }

        ctx.Logger.Info("Colony", result.Message);
        return result.Message;
    }

    [ConsoleCommand("core.abandon_colony", "Abandons a player-owned colony and clears dependent colony work queues.", "core.abandon_colony <colonyEntityId>", PlayerRole.Player)]
    public string AbandonColony(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        if (args.Count < 1)
        {
            return "Error: Usage: core.abandon_colony <colonyEntityId>";
        }

        if (!TryParseEntityId(args[0], out var colonyEntityId))
        {
            return "Error: colonyEntityId must be a valid entity ID in format 'id,generation'.";
        }

        // The caller's PlayerId is passed to TryAbandonColony together with the parsed colony id.
        var result = ColonyAbandonmentCommand.TryAbandonColony(_world, colonyEntityId, ctx.PlayerId);
        if (!result.Success)
        {
            ctx.Logger.Log("Colony", LogLevel.Warning, result.Message);
            return $"Error: {result.Message}";
        }

        ctx.Logger.Info("Colony", result.Message);
        return result.Message;
    }

    [ModCommand("core.establish_colony", PlayerRole.Player)]
    private void EstablishColonyFromUi(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (_world == null)
        {
            return;
        }

        // Each id is taken from the first listed property that parses. The body is tried as
        // bodyEntityId, then bodyId, then entityId, and the race as raceEntityId, then
        // factionEntityId, then ownerRaceId.
        var bodyEntityId = ParseEntityId(payload, "bodyEntityId", "bodyId", "entityId");
        var raceEntityId = ParseEntityId(payload, "raceEntityId", "factionEntityId", "ownerRaceId");
        // If either id is missing, the player gets one warning toast and no establishment is
        // attempted.
        if (bodyEntityId == EntityId.Invalid || raceEntityId == EntityId.Invalid)
        {
            SendToast(context, ctx, "warning", "Colony", "Body or race was not supplied for colony establishment.");
            return;
        }

        var result = ColonyEstablishmentCommand.TryEstablishColony(_world, bodyEntityId, raceEntityId, requireSurvey: true);
        if (!result.Success)
        {
            SendToast(context, ctx, "warning", "Colony", result.Message);
            return;
        }

        SendToast(context, ctx, "info", "Colony", result.Message);
    }

    [ModCommand("core.abandon_colony", PlayerRole.Player)]
    private void AbandonColonyFromUi(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (_world == null)
        {
            return;
        }

        // With default flags the colony id comes from the payload first, then from the pending
        // abandonment id, then from the selected colony. A null payload therefore acts on whatever
        // colony the confirm dialog was opened for.
        var colonyId = ResolveUiColonyId(payload);
        if (colonyId == EntityId.Invalid)
        {
            // Pending abandonment state is cleared even when no colony resolves, so an open
            // confirm dialog closes on the refresh that follows.
            ClearPendingAbandonmentUiState(_world);
            SendToast(context, ctx, "warning", "Colony", "Colony entity was not supplied for abandonment.");
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
            return;
        }

        var colonyEntity = ColonyValidation.ResolveEntity(_world, colonyId);
        var colonyName = colonyEntity != null
            ? ColonyValidation.GetEntityName(colonyEntity, $"Colony {colonyId.Id}")
            : $"Colony {colonyId.Id}";
        var result = ColonyAbandonmentCommand.TryAbandonColony(_world, colonyId, ctx.PlayerId);
        // Pending state is cleared after the attempt whether it succeeded or not, so both confirm
        // dialogs close. A success sends no toast, only the refresh.
        ClearPendingAbandonmentUiState(_world);
        if (!result.Success)
        {
            SendToast(context, ctx, "warning", "Colony", result.Message);
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
            return;
        }
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.colony.open_abandon_confirm", PlayerRole.Player)]
    private void OpenAbandonColonyConfirm(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (_world == null)
        {
            return;
        }

        // usePendingState is false, so a stale pending abandonment cannot override the payload or
        // the selected colony when a new prompt opens.
        var colonyId = ResolveUiColonyId(payload, usePendingState: false);
        if (colonyId == EntityId.Invalid)
        {
            SendToast(context, ctx, "warning", "Colony", "Select a colony before opening the abandonment prompt.");
            return;
        }

        var colonyEntity = ColonyValidation.ResolveEntity(_world, colonyId);
        // An entity without ColonyComponent is treated the same as a missing one.
        if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>())
        {
            SendToast(context, ctx, "warning", "Colony", "Selected colony could not be found.");
            return;
        }

        // Homeworld and already-abandoned colonies are rejected here, before any UI state changes.
        if (colonyEntity.Has<HomeworldTag>())
        {
            SendToast(context, ctx, "warning", "Colony", "Homeworld colonies cannot be abandoned.");
            return;
        }

        if (colonyEntity.Has<AbandonedTag>())
        {
            SendToast(context, ctx, "warning", "Colony", "This colony is already abandoned.");
            return;
        }

        // EnsureEntityId yields the id of the shared UI state entity. If that entity or its
        // component is still missing, the handler exits without a toast.
        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(_world);
        var stateEntity = _world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        // Taken by ref, so the field writes below change the component stored on the entity rather
        // than a local copy.
        ref var state = ref stateEntity.Get<ColonyManagementUiStateComponent>();
        state.PendingAbandonmentColonyId = colonyEntity.Id;
        // The installation count is stored now, so the primary confirm can decide later whether a
        // second installations warning is needed.
        state.PendingAbandonmentInstallationCount = ColonyAbandonmentCommand.CountInstallations(colonyEntity);
        state.AbandonColonyConfirmVisible = true;
        // The installations dialog is hidden so that every prompt begins at the first confirmation
        // step.
        state.AbandonColonyInstallationsConfirmVisible = false;
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.colony.open_rename_dialog", PlayerRole.Player)]
    private void OpenRenameColonyDialog(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (_world == null)
        {
            return;
        }

        // Rename also ignores pending abandonment state: the colony comes from the payload or from
        // the current selection.
        var colonyId = ResolveUiColonyId(payload, usePendingState: false);
        if (colonyId == EntityId.Invalid)
        {
            SendToast(context, ctx, "warning", "Colony", "Select a colony before renaming it.");
            return;
        }

        var colonyEntity = ColonyValidation.ResolveEntity(_world, colonyId);
        if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>())
        {
            SendToast(context, ctx, "warning", "Colony", "Selected colony could not be found.");
            return;
        }

        // Unlike abandonment, homeworlds are not rejected here; only abandoned colonies are
        // blocked.
        if (colonyEntity.Has<AbandonedTag>())
        {
            SendToast(context, ctx, "warning", "Colony", "Abandoned colonies cannot be renamed.");
            return;
        }

        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(_world);
        var stateEntity = _world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        ref var state = ref stateEntity.Get<ColonyManagementUiStateComponent>();
        state.RenameColonyModalVisible = true;
        state.PendingRenameColonyId = colonyEntity.Id;
        // Pre-fills the input with the current name. When no name is found it uses a fallback such
        // as "Colony 42" for id 42.
        state.PendingRenameColonyName = ColonyValidation.GetEntityName(colonyEntity, $"Colony {colonyEntity.Id.Id}");
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.colony.set_rename_name", PlayerRole.Player)]
    private void SetRenameColonyName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (_world == null)
        {
            return;
        }

        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(_world);
        var stateEntity = _world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        ref var state = ref stateEntity.Get<ColonyManagementUiStateComponent>();
        // Called for each input change and stores the raw text. A payload with no input value
        // resets the pending name to empty.
        state.PendingRenameColonyName = Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.colony.rename", PlayerRole.Player)]
    private void RenameColonyFromUi(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (_world == null)
        {
            return;
        }

        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(_world);
        var stateEntity = _world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        ref var state = ref stateEntity.Get<ColonyManagementUiStateComponent>();
        // The colony comes from the payload if present, otherwise from the pending rename id,
        // otherwise from the selected colony.
        var colonyId = ResolveUiColonyId(payload, usePendingState: false, usePendingRenameState: true);
        // An input value in the payload wins over the stored pending name, and either one is
        // trimmed. For example, "  Nova  " becomes "Nova". Rules for an empty name are left to
        // TryRenameColony.
        var requestedName = (Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseInputValue(payload) ?? state.PendingRenameColonyName.ToString()).Trim();
        // On failure the modal and pending values stay as they are, so the player can edit the
        // name and try again.
        var result = ColonyRenameCommand.TryRenameColony(_world, colonyId, requestedName, ctx.PlayerId);
        if (!result.Success)
        {
            SendToast(context, ctx, "warning", "Colony", result.Message);
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
            return;
        }

        // The selected name is updated from the helper's result so the panel shows the accepted
        // name, and only then is the rename state cleared.
        state.SelectedColonyName = result.RenamedName;
        ClearPendingRenameUiState(_world);
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.colony.cancel_rename", PlayerRole.Player)]
    private void CancelRenameColony(IFeatureContext context, CommandContext ctx)
    {
        if (_world == null)
        {
            return;
        }

        ClearPendingRenameUiState(_world);
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    [ModCommand("core.colony.confirm_abandon_primary", PlayerRole.Player)]
    private void ConfirmAbandonColonyPrimary(IFeatureContext context, CommandContext ctx)
    {
        if (_world == null)
        {
            return;
        }

        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(_world);
        var stateEntity = _world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        ref var state = ref stateEntity.Get<ColonyManagementUiStateComponent>();
        if (state.PendingAbandonmentColonyId == EntityId.Invalid)
        {
            SendToast(context, ctx, "warning", "Colony", "No colony is pending abandonment.");
            return;
        }

        // Colonies with installations move to a second dialog here instead of being abandoned.
        // Which command acts on that dialog is decided by the UI and not by this method.
        if (state.PendingAbandonmentInstallationCount > 0)
        {
            state.AbandonColonyConfirmVisible = false;
            state.AbandonColonyInstallationsConfirmVisible = true;
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
            return;
        }

        // The null payload makes ResolveUiColonyId fall through to the stored pending abandonment
        // id.
        AbandonColonyFromUi(context, ctx, null);
    }

    [ModCommand("core.colony.cancel_abandon_confirm", PlayerRole.Player)]
    private void CancelAbandonColonyConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (_world == null)
        {
            return;
        }

        ClearPendingAbandonmentUiState(_world);
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Sends a toast only to the connection that issued the command. The id is "colony_" plus a
    /// GUID in N format (32 hex digits, no hyphens), and the timestamp is current UTC time in Unix
    /// milliseconds.
    /// </summary>
    private static void SendToast(IFeatureContext context, CommandContext ctx, string severity, string title, string message)
    {
        context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
        {
            Id = $"colony_{Guid.NewGuid():N}",
            Severity = severity,
            Title = title,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Accepts exactly two comma-separated parts, a long id and an int generation. "12,3" gives
    /// EntityId(12, 3), while "12" and "12,3,4" fail. Default integer parsing allows surrounding
    /// whitespace, so "12, 3" also parses.
    /// </summary>
    private static bool TryParseEntityId(string value, out EntityId entityId)
    {
        // The out value is set to Invalid up front, so every false return leaves it Invalid.
        entityId = EntityId.Invalid;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Split(',');
        if (parts.Length != 2 || !long.TryParse(parts[0], out var id) || !int.TryParse(parts[1], out var generation))
        {
            return false;
        }

        entityId = new EntityId(id, generation);
        return true;
    }

    /// <summary>
    /// Only a JsonElement payload is inspected. Property names are tried in the given order, and a
    /// name that is absent or does not parse moves on to the next one. If none parses, the result
    /// is EntityId.Invalid.
    /// </summary>
    private static EntityId ParseEntityId(object? payload, params string[] propertyNames)
    {
        if (payload is not JsonElement element)
        {
            return EntityId.Invalid;
        }

        foreach (var name in propertyNames)
        {
            if (!element.TryGetProperty(name, out var property))
            {
                continue;
            }

            switch (property.ValueKind)
            {
                case JsonValueKind.String:
                    {
                        var raw = property.GetString();
                        // A null string becomes empty here and fails. long.TryParse then also
                        // fails on the original null, and the loop continues with the next name.
                        if (TryParseEntityId(raw ?? string.Empty, out var parsed))
                        {
                            return parsed;
                        }

                        // A plain positive number in a string maps to generation 0, so
                        // {"bodyId":"17"} gives EntityId(17, 0).
                        if (long.TryParse(raw, out var numericId) && numericId > 0)
                        {
                            return new EntityId(numericId, 0);
                        }

                        break;
                    }
                // A numeric JSON value is accepted only if it fits in Int64 and is greater than
                // zero, and it also gets generation 0. Value kinds other than string and number
                // are skipped.
                case JsonValueKind.Number:
                    if (property.TryGetInt64(out var id) && id > 0)
                    {
                        return new EntityId(id, 0);
                    }

                    break;
            }
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// The id is resolved in this order: payload properties colonyEntityId, bodyEntityId, entityId;
    /// then the pending abandonment id if usePendingState; then the pending rename id if
    /// usePendingRenameState; then the selected colony. The result can still be Invalid when
    /// nothing is selected.
    /// </summary>
    private EntityId ResolveUiColonyId(object? payload, bool usePendingState = true, bool usePendingRenameState = false)
    {
        if (_world is null)
        {
            return EntityId.Invalid;
        }

        var parsedId = ParseEntityId(payload, "colonyEntityId", "bodyEntityId", "entityId");
        if (parsedId != EntityId.Invalid)
        {
            return parsedId;
        }

        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(_world);
        var stateEntity = _world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return EntityId.Invalid;
        }

        // Read without ref, because this method only reads from the state.
        var state = stateEntity.Get<ColonyManagementUiStateComponent>();
        if (usePendingState && state.PendingAbandonmentColonyId != EntityId.Invalid)
        {
            return state.PendingAbandonmentColonyId;
        }

        if (usePendingRenameState && state.PendingRenameColonyId != EntityId.Invalid)
        {
            return state.PendingRenameColonyId;
        }

        return state.SelectedColonyId;
    }

    /// <summary>
    /// Resets the whole abandonment flow: both dialogs hidden, no pending colony and an
    /// installation count of zero. If the state entity is missing, nothing happens.
    /// </summary>
    private static void ClearPendingAbandonmentUiState(IWorld world)
    {
        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var stateEntity = world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        ref var state = ref stateEntity.Get<ColonyManagementUiStateComponent>();
        state.AbandonColonyConfirmVisible = false;
        state.AbandonColonyInstallationsConfirmVisible = false;
        state.PendingAbandonmentColonyId = EntityId.Invalid;
        state.PendingAbandonmentInstallationCount = 0;
    }

    /// <summary>
    /// Resets the rename flow: modal hidden, pending id set to Invalid and pending name emptied.
    /// </summary>
    private static void ClearPendingRenameUiState(IWorld world)
    {
        var stateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var stateEntity = world.GetEntity(stateEntityId);
        if (stateEntity is null || !stateEntity.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        ref var state = ref stateEntity.Get<ColonyManagementUiStateComponent>();
        state.RenameColonyModalVisible = false;
        state.PendingRenameColonyId = EntityId.Invalid;
        state.PendingRenameColonyName = string.Empty;
    }

}

/// <summary>
/// Prepares a colony entity's political data. IsCapital is set whenever a ColonyComponent exists.
/// Political status (imperial), unrest, protection and occupation components are added with their
/// factory defaults only when missing, so values already present are kept and repeated calls change
/// nothing but IsCapital.
/// </summary>
internal static class ColonyPoliticalDefaults
{
    internal static void EnsurePoliticalState(IEntityRef colonyEntity, bool isCapital)
    {
        if (colonyEntity.Has<Torlavan4X.Core.Components.ColonyComponent>())
        {
            ref var colony = ref colonyEntity.Get<Torlavan4X.Core.Components.ColonyComponent>();
            // Written on every call, so the caller's isCapital flag always replaces the previous
            // value, unlike the components below.
            colony.IsCapital = isCapital;
        }

        if (!colonyEntity.Has<Torlavan4X.Core.Features.Colony.Components.PoliticalStatusComponent>())
        {
            colonyEntity.Set(Torlavan4X.Core.Features.Colony.Components.PoliticalStatusComponent.CreateImperial());
        }

        if (!colonyEntity.Has<Torlavan4X.Core.Features.Colony.Components.ColonyUnrestComponent>())
        {
            colonyEntity.Set(Torlavan4X.Core.Features.Colony.Components.ColonyUnrestComponent.CreateDefault());
        }

        if (!colonyEntity.Has<Torlavan4X.Core.Features.Colony.Components.ProtectionForces>())
        {
            colonyEntity.Set(Torlavan4X.Core.Features.Colony.Components.ProtectionForces.CreateDefault());
        }

        if (!colonyEntity.Has<Torlavan4X.Core.Features.Colony.Components.OccupationForces>())
        {
            colonyEntity.Set(Torlavan4X.Core.Features.Colony.Components.OccupationForces.CreateDefault());
        }
    }
}
