/*
 * Tracks connection state and counts; the attribute and interface use full names because only
 * Torlavan.Api.Network is imported.
 */
using Torlavan.Api.Network;

namespace Torlavan4X.Core.Components;

[Torlavan.Api.Modding.ModComponent("core.connection_status")]
public struct ConnectionStatusComponent : Torlavan.Api.IComponent
{
    public ConnectionState State;
    public long LastStateChangeTicks;
    public int ActiveConnectionCount;
    public FixedString32 LastConnectionId;
}
