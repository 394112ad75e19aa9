/*
 * Names the ground-force archetypes a non-player race can take, serialized in JSON by name.
 */
using System.Text.Json.Serialization;
using Torlavan4X.Core.Features.Npc.Data;

namespace Torlavan4X.Core.Features.GroundCombat.Data
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GroundNprArchetype
    {
        Standard,
        Precursor,
        Swarm,
        Rakhas,
        Eldar
    }
}
