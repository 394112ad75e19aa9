namespace Torlavan.Api.UI;

/// <summary>
/// How a navigation changes the session's view stack: Push adds an entry, Replace swaps the top
/// entry (or adds one to an empty stack), Root clears the stack first, and Overlay opens the view
/// as a static overlay window and leaves the stack alone. The other names are aliases that callers
/// use for one of these four.
/// </summary>
public enum NavMode
{
    Push = 0,
    Replace = 1,
    Root = 2,
    Overlay = 3,

    // Opening a view on top of the current one.
    None = Push,
    Open = Push,
    Forward = Push,
    NewTab = Push,
    DialogOpen = Push,
    PushHistory = Push,
    PushStack = Push,
    PushToTab = Push,
    PauseAndPush = Push,
    Enqueue = Push,
    StaticScreen = Push,
    GameUi = Push,
    TorlaVan = Push,

    // Rebuilding or refreshing the current view in place.
    Swap = Replace,
    Refresh = Replace,
    ForceRefresh = Replace,
    Reload = Replace,
    Update = Replace,
    Upsert = Replace,
    Patch = Replace,
    Overwrite = Replace,
    ReplaceActive = Replace,
    ReplaceCurrent = Replace,
    ChangeView = Replace,
    TabPreferred = Replace,
    Shallow = Replace,
    Build = Replace,
    Edit = Replace,
    Browse = Replace,
    List = Replace,
    Clickable = Replace,
    Ledger = Replace,
    SystemInformation = Replace,

    // Starting over from this view.
    Reset = Root,
    ReplaceAll = Root,
    Clear = Root,
    Exclusive = Root
}
