/*
 * Internal kinds of naval organization node, numbered 0 to 5 in order.
 */
namespace Torlavan4X.Core.Features.SystemView;

internal enum NavalOrganizationNodeType
{
    AdminCommand,
    Fleet,
    SubFleet,
    Ship,
    Squadron,
    ShippingLine
}
