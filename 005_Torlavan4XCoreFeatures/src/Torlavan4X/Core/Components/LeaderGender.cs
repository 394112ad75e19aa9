/*
 * Lists leader genders, serialized to JSON by name; Male is 0.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LeaderGender
{
    Male,
    Female
}
