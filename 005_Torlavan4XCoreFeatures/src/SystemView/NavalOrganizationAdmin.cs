/*
 * Turns the string values of the admin command form held in a session into calls on
 * NavalOrganizationService, returning that service's mutation result. ApplyAdminUpdate parses and
 * checks the form fields before one update call. The assign and reassign methods pass the
 * session's selected race and node straight through.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Encapsulates admin command form reading and apply logic.
/// </summary>
internal static class NavalOrganizationAdmin
{
    internal static NavalOrganizationMutationResult ApplyAdminUpdate(
        IWorld world,
        NavalOrganizationSessionState session)
    {
        // Command type and priority are the only fields whose parse failure stops the update; each
        // failure returns a failed result with the selected node, and the service is not called.
        if (!int.TryParse(session.AdminTypeValue, out var commandType))
        {
            return new NavalOrganizationMutationResult(false, "Select a valid admin command type.", session.SelectedNode);
        }

        if (!int.TryParse(session.AdminPriorityValue, out var priority))
        {
            return new NavalOrganizationMutationResult(false, "Priority must be a whole number.", session.SelectedNode);
        }

        // Only a positive integer becomes a body id with second part 0, e.g. "12" gives
        // EntityId(12, 0); blank, non-numeric, zero or negative text gives EntityId.Invalid.
        var homeColonyBodyEntityId = int.TryParse(session.AdminHomeColonyValue, out var homeColonyValue) && homeColonyValue > 0
            ? new EntityId(homeColonyValue, 0)
            : EntityId.Invalid;
        var autoAssignTransferCapable = session.AdminAutoAssignValue;

        // Bonuses and minimum rank fall back to 0 when blank or non-numeric, e.g. "abc" gives 0,
        // so these fields never block the update.
        var requiredBonus = int.TryParse(session.AdminRequiredBonusValue, out var parsedRequired) ? parsedRequired : 0;
        var secondaryBonus = int.TryParse(session.AdminSecondaryBonusValue, out var parsedSecondary) ? parsedSecondary : 0;
        var tertiaryBonus = int.TryParse(session.AdminTertiaryBonusValue, out var parsedTertiary) ? parsedTertiary : 0;
        var minimumRankGrade = int.TryParse(session.AdminMinimumRankValue, out var parsedMinimumRank) ? parsedMinimumRank : 0;

        return NavalOrganizationService.TryUpdateAdminCommand(
            world,
            session.SelectedRaceId,
            session.SelectedNode,
            commandType,
            homeColonyBodyEntityId,
            priority,
            autoAssignTransferCapable,
            requiredBonus,
            secondaryBonus,
            tertiaryBonus,
            minimumRankGrade);
    }

    internal static NavalOrganizationMutationResult AssignBestCommander(
        IWorld world,
        NavalOrganizationSessionState session)
    {
        return NavalOrganizationService.TryAssignBestAdminCommander(
            world,
            session.SelectedRaceId,
            session.SelectedNode);
    }

    internal static NavalOrganizationMutationResult AssignVacancies(
        IWorld world,
        NavalOrganizationSessionState session)
    {
        return NavalOrganizationService.TryAssignAdminVacancies(
            world,
            session.SelectedRaceId,
            session.SelectedNode);
    }

    internal static NavalOrganizationMutationResult ReassignAll(
        IWorld world,
        NavalOrganizationSessionState session)
    {
        return NavalOrganizationService.TryReassignAllAdminCommanders(
            world,
            session.SelectedRaceId,
            session.SelectedNode);
    }

    /// <summary>
    /// Toggles the expansion state of an admin command node.
    /// </summary>
    internal static void ToggleExpansion(IWorld world, EntityId adminId, bool isExpanded)
    {
        // The service's return value is not read here, so callers get no success or failure
        // result.
        NavalOrganizationService.TrySetAdminExpanded(world, adminId, isExpanded);
    }
}
