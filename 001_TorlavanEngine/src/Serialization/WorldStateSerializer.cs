/*
 * Saves a World as a JSON array of entities and loads it back. Each entity is written as {"id",
 * "components"}, and each component is keyed by its registry key or a fallback key, in ordinal key
 * order. Each component object holds "$type" (the assembly-qualified type name) followed by the
 * SemanticSerializer output for that component. Reading creates missing entities and resolves each
 * component type by registry key first, then by "$type". Components whose type cannot be resolved
 * are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Friflo.Engine.ECS;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Serialization;

internal sealed class WorldStateSerializer
{
    private readonly ComponentRegistry _registry;
    private readonly SemanticSerializer _componentSerializer;

    public WorldStateSerializer(ComponentRegistry registry)
    {
        _registry = registry;
        // Uses its own SemanticSerializer built on the same registry, so component keys and
        // semantic ids come from one source.
        _componentSerializer = new SemanticSerializer(registry);
    }

    public void WriteWorld(World world, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(stream);

        // The serializer produces indented text, but each component is parsed and rewritten
        // through this writer, so the final output is compact.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        writer.WriteStartArray();

        foreach (var entity in world.Store.Entities)
        {
            if (entity.IsNull)
            {
                continue;
            }

            writer.WriteStartObject();
            writer.WriteNumber("id", entity.Id);
            writer.WritePropertyName("components");
            writer.WriteStartObject();

            // The ordinal sort makes the component order the same on every write. For example,
            // "health" comes before "position", and uppercase keys sort before lowercase ones
            // ("Zeta" before "alpha").
            foreach (var component in ComponentBridge.EnumeratePublicComponents(entity)
                         .Select(component => new KeyValuePair<string, object>(
                             _registry.GetKey(component.GetType()) ?? ComponentKeyResolver.GetOrCreateFallback(component.GetType()),
                             component))
                         .OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(component.Key);

                // Passing the runtime type makes struct components take the semantic-id path, so
                // each object reads "$type", then "$semanticId", then the members.
                var serialized = _componentSerializer.Serialize(component.Value, component.Value.GetType());
                using var componentJson = JsonDocument.Parse(serialized);
                writer.WriteStartObject();
                writer.WriteString("$type", component.Value.GetType().AssemblyQualifiedName);

                foreach (var property in componentJson.RootElement.EnumerateObject())
                {
                    property.WriteTo(writer);
                }

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.Flush();
    }

    public void ReadIntoWorld(World world, Stream stream, bool clearExisting)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(stream);

        // Parsing and the array check happen before clearExisting wipes the world, so malformed
        // JSON or a root that is not an array throws with the world untouched.
        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("World payload must be a JSON array.");
        }

        if (clearExisting)
        {
            world.Clear();
        }

        foreach (var entityElement in document.RootElement.EnumerateArray())
        {
            // GetProperty throws KeyNotFoundException when "id" is missing, and GetInt32 throws
            // when the value is not an integer.
            var entityId = entityElement.GetProperty("id").GetInt32();
            Entity entity;
            // An existing entity with this id is reused. When clearExisting is false, components
            // absent from the payload stay on it.
            if (!world.Store.TryGetEntityById(entityId, out entity))
            {
                // The entity is created before the components check, so an entry without a
                // components object still produces an empty entity.
                entity = world.Store.CreateEntity(entityId);
            }

            if (!entityElement.TryGetProperty("components", out var componentsElement) || componentsElement.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var componentElement in componentsElement.EnumerateObject())
            {
                // "$type" is consulted only when the key is unknown to this registry. An example
                // is a fallback key written by another process.
                var componentType = _registry.GetType(componentElement.Name);
                if (componentType is null
                    && componentElement.Value.ValueKind == JsonValueKind.Object
                    && componentElement.Value.TryGetProperty("$type", out var typeElement)
                    && typeElement.ValueKind == JsonValueKind.String)
                {
                    var assemblyQualifiedName = typeElement.GetString();
                    if (!string.IsNullOrWhiteSpace(assemblyQualifiedName))
                    {
                        componentType = Type.GetType(assemblyQualifiedName, throwOnError: false);
                        // A type loaded from the payload is accepted only if it passes
                        // IsComponentType. Otherwise the component is skipped.
                        if (componentType is not null && !IsComponentType(componentType))
                        {
                            componentType = null;
                        }

                        if (componentType is not null)
                        {
                            _registry.EnsureRegistered(componentType);
                        }
                    }
                }

                if (componentType is null)
                {
                    continue;
                }

                // The full element, including "$type", is passed in. The struct reader ignores
                // names that do not match a member. A semantic-id mismatch throws a JsonException
                // directly, while member conversion errors arrive wrapped in a
                // TargetInvocationException.
                var component = _componentSerializer.Deserialize(componentElement.Value.GetRawText(), componentType);
                if (component is null)
                {
                    continue;
                }

                // The component is attached by runtime type, because its type is only known at
                // runtime.
                ComponentBridge.SetUntyped(entity, componentType, component);
            }
        }
    }

    private static bool IsComponentType(Type type)
    {
        // Only value types that implement IComponent qualify. Open generic definitions such as
        // Foo<> are excluded because they cannot be instantiated.
        return type.IsValueType
            && !type.ContainsGenericParameters
            && typeof(Torlavan.Api.IComponent).IsAssignableFrom(type);
    }
}
