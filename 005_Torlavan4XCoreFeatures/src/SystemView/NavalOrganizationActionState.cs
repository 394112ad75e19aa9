/*
 * Carries fourteen flags, one per naval organization action, recording which actions are currently
 * allowed.
 */
namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// As a readonly record struct, two states with the same flag values compare equal.
/// </summary>
internal readonly record struct NavalOrganizationActionState(
    bool CanCreateAdmin,
    bool CanCreateFleet,
    bool CanCreateSubFleet,
    bool CanCreateSquadron,
    bool CanSetSpeed,
    bool CanTransferFleet,
    bool CanSelectName,
    bool CanRename,
    bool CanDelete,
    bool CanCollapseAll,
    bool CanToggleActiveSensors,
    bool CanToggleShields,
    bool CanLaunchAll,
    bool CanLandAll);
