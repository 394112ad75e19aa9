/*
 * Holds one safe-mode flag that the console coordinator checks before showing or refreshing the
 * console.
 */
namespace Torlavan.Engine.DevConsole;

public sealed class SafeModeState
{
    public bool IsSafeMode { get; private set; }

    public void Enable() => IsSafeMode = true;
    public void Disable() => IsSafeMode = false;
}
