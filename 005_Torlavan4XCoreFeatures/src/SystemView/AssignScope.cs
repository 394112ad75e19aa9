/*
 * Four assignment scopes, numbered 0 to 3 in declaration order.
 */
namespace Torlavan4X.Core.Features.SystemView;

public enum AssignScope
{
    Fleet,
    SubFleet,
    System,
    All,
}
