using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Sensors.Enums;

/// <summary>
/// Detection method that established a sensor contact.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactMethod
{
    /// <summary>
    /// Members start at 1, so default(ContactMethod) is 0 and matches no member.
    /// </summary>
    Active = 1,
    ThermalPassive = 2,
    ActiveMissile = 3,
    EMPassive = 4,
    Transponder = 5,
}
