/*
 * Handles the civilian tab's commands. Each handler passes the world to
 * CivilianColonyCommandSupport or SpaceMasterColonyCommandSupport, together with the raw payload
 * or a parsed checkbox value where it needs one, and then redraws the calling connection's colony
 * window through ColonyManagementSessionCoordinator. The scrap and add-installation dialogs run in
 * steps: a context command opens the dialog, input commands edit it, and confirm or cancel ends
 * it. Confirm and cancel carry no payload, so they act on what the earlier steps stored. A handler
 * that returns early also skips the redraw.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.CivilianShipping;

/// <summary>
/// Commands of the colony window's civilian tab: the colony's colonist role, military restriction
/// and automatic refuelling, and the Space Master's installation demand and supply grid with its
/// scrap and add dialogs. They belong to the economy feature, which owns civilian shipping, and
/// each one redraws the colony window.
/// </summary>
[Feature("torlavan4x.core.economy")]
public static class CivilianShippingCommands
{
    [ModCommand("core.civilian_set_colonist_destination", PlayerRole.Player)]
    private static void SetColonistDestination(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        CivilianColonyCommandSupport.SetColonistDestination(featureContext.World, payload);
        // Every handler redraws only for the connection that sent the command, and only after the
        // change, so that window shows the new state.
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.civilian_clear_colonist_destination_override", PlayerRole.Player)]
    private static void ClearColonistDestinationOverride(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        CivilianColonyCommandSupport.ClearColonistDestinationOverride(featureContext.World);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.civilian_toggle_military_restricted", PlayerRole.Player)]
    private static void ToggleMilitaryRestricted(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // A payload that does not parse as a checkbox state ends the command with no change and no
        // redraw. Otherwise the checked state itself is passed on.
        if (UiPayloadParser.TryParseCheckboxIsChecked(payload) is not { } isChecked)
            return;

        CivilianColonyCommandSupport.ToggleMilitaryRestricted(featureContext.World, isChecked);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.civilian_toggle_auto_refuel", PlayerRole.Player)]
    private static void ToggleColonyAutoRefuel(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Uses the same parse as the military restriction toggle, so an unreadable payload is
        // dropped before anything changes.
        if (UiPayloadParser.TryParseCheckboxIsChecked(payload) is not { } isChecked)
            return;

        CivilianColonyCommandSupport.ToggleColonyAutoRefuel(featureContext.World, isChecked);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_grid_edit", PlayerRole.SM)]
    private static void GridEdit(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Besides the SM role the command is registered with, the connection must be in Space
        // Master mode at this moment. Otherwise the grid edit is dropped with no redraw.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
            return;

        SpaceMasterColonyCommandSupport.GridEdit(featureContext.World, payload);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Scrapping is offered on every row, not only in Space Master mode.
    /// </summary>
    [ModCommand("sm.civilian_context_scrap", PlayerRole.Player)]
    private static void ContextScrap(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Opens the scrap step for the row the payload names. SetScrapInput then edits the
        // dialog's input, and ConfirmScrap or CancelScrap ends it.
        SpaceMasterColonyCommandSupport.ContextScrap(featureContext.World, payload);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_scrap_set_input", PlayerRole.Player)]
    private static void SetScrapInput(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        SpaceMasterColonyCommandSupport.SetScrapInput(featureContext.World, payload);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_scrap_confirm", PlayerRole.Player)]
    private static void ConfirmScrap(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        SpaceMasterColonyCommandSupport.ConfirmScrap(featureContext.World);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_scrap_cancel", PlayerRole.Player)]
    private static void CancelScrap(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        SpaceMasterColonyCommandSupport.CancelScrap(featureContext.World);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_context_add_install", PlayerRole.SM)]
    private static void ContextAddInstall(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Opening the add dialog needs Space Master mode as well as the SM role.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
            return;

        SpaceMasterColonyCommandSupport.ContextAddInstall(featureContext.World, payload);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_add_install_set_input", PlayerRole.SM)]
    private static void SetAddInstallInput(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        SpaceMasterColonyCommandSupport.SetAddInstallInput(featureContext.World, payload);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_add_install_confirm", PlayerRole.SM)]
    private static void ConfirmAddInstall(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Mode is checked again at confirm, so a connection that has left Space Master mode since
        // opening the dialog cannot add the installations. The input and cancel steps are not
        // gated on mode.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
            return;

        SpaceMasterColonyCommandSupport.ConfirmAddInstall(featureContext.World);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("sm.civilian_add_install_cancel", PlayerRole.SM)]
    private static void CancelAddInstall(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        SpaceMasterColonyCommandSupport.CancelAddInstall(featureContext.World);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }
}
