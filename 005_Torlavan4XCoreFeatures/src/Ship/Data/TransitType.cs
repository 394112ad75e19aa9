using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>Transit types per Aurora C# TransitType — Standard, Squadron, TransitBySubFleet.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TransitType
{
    /// <summary>
    /// Written to JSON by name, so renaming a member breaks stored values.
    /// </summary>
    Standard = 0,
    Squadron = 1,
    TransitBySubFleet = 2,
}
