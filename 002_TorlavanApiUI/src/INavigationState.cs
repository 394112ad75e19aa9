namespace Torlavan.Api.UI;

/// <summary>
/// Read side of navigation: the last navigation of each session, keyed by session id, and an event
/// raised with the session id after each navigation.
/// </summary>
public interface INavigationState
{
    IReadOnlyDictionary<string, NavigationSnapshot> GetSnapshots();

    event Action<string>? NavigationChanged;
}
