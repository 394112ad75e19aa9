/*
 * Internal choice of which kind of naval organization unit to create.
 */
namespace Torlavan4X.Core.Features.SystemView;

internal enum NavalOrganizationCreateType
{
    Fleet,
    SubFleet,
    Squadron,
    AdminCommand
}
