/*
 * Names four ground component slots, A through D, valued 0 to 3.
 */
namespace Torlavan4X.Core.Features.GroundCombat.Components;

public enum GroundComponentSlot
{
    A = 0,
    B = 1,
    C = 2,
    D = 3,
}
