/*
 * Byte-sized add-or-remove choice, written to JSON by name. Remove is 0 and therefore the default.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Terraforming.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TerraformMode : byte
{
    Remove = 0,
    Add = 1
}
