namespace Torlavan.Api.UI;

/// <summary>
/// The shell state of one session: its active static screen, overlays and floating windows.
/// </summary>
public interface IShellState
{
    SessionShellState GetSessionState(string sessionId);
}
