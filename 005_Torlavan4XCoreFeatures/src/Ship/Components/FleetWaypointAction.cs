using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Ship-side cursor for repeating waypoint orders, kept on the ship itself so each
/// member of a fleet resumes the cycle at its own point.
/// </summary>
[ModComponent("torlavan4x.core.fleet_waypoint_action")]
public unsafe struct FleetWaypointAction : IComponent
{
    /// <summary>Entity of the waypoint this ship is currently cycling through.</summary>
    public long WaypointEntityId;

    /// <summary>Action performed at the waypoint.</summary>
    public int ActionType;

    /// <summary>Load/Unload quantity.</summary>
    public int Quantity;

    /// <summary>Minimum-transfer threshold.</summary>
    public int MinQuantity;

    /// <summary>Item identifier (mineral / component type name / installation type name).</summary>
    public fixed char ItemId[32];

    /// <summary>Human-readable item label.</summary>
    public fixed char ItemName[64];

    /// <summary>
    /// Reads up to the first NUL or the whole buffer, so a full buffer with no terminator is still
    /// read safely.
    /// </summary>
    private static string ReadFixedString(char* buffer, int bufferSize)
    {
        int length = 0;
        while (length < bufferSize && buffer[length] != '\0')
            length++;
        return length == 0 ? string.Empty : new string(buffer, 0, length);
    }

    /// <summary>
    /// Clears the buffer first, so no leftover characters stay behind a shorter value.
    /// </summary>
    private static void WriteFixedString(char* buffer, int bufferSize, string value)
    {
        var target = new Span<char>(buffer, bufferSize);
        target.Clear();
        // Copies at most bufferSize - 1 characters so the string always ends in a NUL; e.g. a
        // 40-char id keeps 31 chars in ItemId.
        if (!string.IsNullOrEmpty(value))
            value.AsSpan(0, Math.Min(value.Length, bufferSize - 1)).CopyTo(target);
    }

    public string GetItemId()
    {
        fixed (char* ptr = ItemId) return ReadFixedString(ptr, 32);
    }

    public void SetItemId(string value)
    {
        fixed (char* ptr = ItemId) WriteFixedString(ptr, 32, value);
    }

    public string GetItemName()
    {
        fixed (char* ptr = ItemName) return ReadFixedString(ptr, 64);
    }

    public void SetItemName(string value)
    {
        fixed (char* ptr = ItemName) WriteFixedString(ptr, 64, value);
    }
}
