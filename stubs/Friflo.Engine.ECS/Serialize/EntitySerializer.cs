// Stands in for the Friflo.Engine.ECS package, which is not served: only the members the engine calls.
using System.Text.Json;

namespace Friflo.Engine.ECS.Serialize;

/// <summary>
/// Reads a JSON array of entities <c>[{"id": n, ...}]</c> into an <see cref="EntityStore"/>.
/// </summary>
public sealed class EntitySerializer
{
    /// <summary>
    /// Creates every listed entity that the store does not hold yet.
    /// </summary>
    /// <exception cref="JsonException">The payload is not a JSON array of objects with an int "id".</exception>
    public void ReadIntoStore(EntityStore store, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(stream);

        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new JsonException("Entities payload must be a JSON array.");

        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty("id", out var idElement)
                || idElement.ValueKind != JsonValueKind.Number
                || !idElement.TryGetInt32(out var id))
                throw new JsonException("Each entity needs an int \"id\".");

            if (!store.TryGetEntityById(id, out _))
                store.CreateEntity(id);
        }
    }
}
