using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Sensors.Enums;

/// <summary>
/// Type of entity detected by sensors.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactType
{
    None = 0,
    Ship = 1,
    /// <summary>
    /// Value 4 skips 2 and 3. JSON uses the names, not the numbers.
    /// </summary>
    Population = 4,
}
