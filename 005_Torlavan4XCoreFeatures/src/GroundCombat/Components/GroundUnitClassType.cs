namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// Values of GroundUnitClassDef.GUClassType, the class slot a ground unit class is sorted into.
/// </summary>
public static class GroundUnitClassType
{
    /// <summary>No class slot, the value unit designs get by default.</summary>
    public const int Invalid = 0;
}
