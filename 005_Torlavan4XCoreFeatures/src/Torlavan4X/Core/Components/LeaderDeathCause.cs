/*
 * Lists the ways a leader can leave service; None is 0, the default.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LeaderDeathCause
{
    None,
    Combat,
    PoorHealth,
    OldAge,
    Captured,
    Retired
}
