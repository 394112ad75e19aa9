/*
 * Groups for standing orders, written to and read from JSON by name.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Ship.Data;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AuroraStandingOrderGroup
{
    Other,
    Survey,
    Logistics,
    MoveTo,
    /// <summary>
    /// Description attributes give spaced display text to two members; the other four have no
    /// Description attribute.
    /// </summary>
    [Description("Load and Unload")]
    LoadAndUnload,
    [Description("Instant Actions")]
    InstantOrder
}
