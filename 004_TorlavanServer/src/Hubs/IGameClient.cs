namespace Torlavan.Server.Hubs;

/// <summary>
/// Typed calls the server makes on game clients. Game events (<c>UI.Update</c>, <c>GameState</c>,
/// ...) are sent by event name through <c>NetworkService</c>, not through this interface.
/// </summary>
public interface IGameClient
{
    /// <summary>A UI definition file was saved in LVT Studio; the path is relative to its source.</summary>
    Task OnUiFileChanged(string filePath);
}
