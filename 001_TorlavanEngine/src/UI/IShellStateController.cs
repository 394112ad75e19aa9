/*
 * Declares registering shell entries with or without an owner id and unregistering everything for
 * an owner. It also declares synchronizing a session's navigation snapshots and clearing a
 * session.
 */
using System.Collections.Generic;
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI;

public interface IShellStateController
{
    void RegisterEntry(ShellEntry entry);
    void RegisterEntry(string ownerId, ShellEntry entry);
    void UnregisterOwner(string ownerId);
    void SynchronizeSession(string sessionId, IReadOnlyList<NavigationSnapshot> navigationStack);
    void ClearSession(string sessionId);
}
