/*
 * Internal pending action state, where None is 0 and therefore the default for an unset field.
 */
namespace Torlavan4X.Core.Features.SystemView;

internal enum NavalOrganizationPendingMode
{
    None,
    Create,
    Rename
}
