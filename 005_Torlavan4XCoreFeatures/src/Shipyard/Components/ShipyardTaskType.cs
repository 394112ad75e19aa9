/*
 * Kinds of shipyard task, written to JSON by member name rather than number, so renaming a member
 * breaks stored text.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Shipyard.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShipyardTaskType
{
    Construction,
    Repair,
    Refit,
    Scrap,
    AutoRefit,
}
