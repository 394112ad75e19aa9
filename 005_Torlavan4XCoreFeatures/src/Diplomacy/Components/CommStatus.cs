using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy.Components;

/// <summary>
/// Communication Status vocabulary (SPEC p.775-778).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CommStatus
{
    /// <summary>
    /// None is the default, matching a relation where no exchange has happened yet.
    /// </summary>
    None,
    Attempting,
    Established,
    Impossible
}
