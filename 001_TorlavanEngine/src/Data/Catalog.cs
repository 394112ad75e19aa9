using System.Text;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Serialization;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Data;

    /// <summary>
    /// Catalog implementation using an internal World for blueprint entities.
    /// </summary>
    public class Catalog : ICatalog
    {
        /// <summary>
        /// Blueprint entities live in a private world of their own, so they never show up in the
        /// game worlds that Spawn copies them into.
        /// </summary>
        private readonly World _catalogWorld;
        private readonly IGameLogger? _logger;
        /// <summary>The semantic component ids overrides name, as the features registered them.</summary>
        private readonly ComponentRegistry? _componentRegistry;
        private readonly Dictionary<string, EntityId> _blueprints = new();
        /// <summary>
        /// Holds the ids created through CreateRuntimeBlueprint. Serialize writes mappings only for
        /// these ids, and Deserialize replaces only these.
        /// </summary>
        private readonly HashSet<string> _runtimeBlueprints = new();
        /// <summary>How an override's component is read and written: fields too, names in any case.</summary>
        private static readonly System.Text.Json.JsonSerializerOptions OverrideJsonOptions = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

        public Catalog(IGameLogger? logger = null, ComponentRegistry? componentRegistry = null)
        {
            _catalogWorld = new World();
            _logger = logger;
            _componentRegistry = componentRegistry;
        }

        /// <summary>
        /// Lets a caller choose between CreateBlueprint, which throws on an existing id, and
        /// RecreateBlueprint.
        /// </summary>
        internal bool BlueprintExists(string id)
        {
            return _blueprints.ContainsKey(id);
        }

        /// <summary>
        /// Destroys the old entity and removes the id from both sets before creating the new one.
        /// Otherwise CreateBlueprint would throw on the existing key. A runtime blueprint that is
        /// recreated this way becomes static, so Serialize no longer writes it.
        /// </summary>
        internal IEntityRef RecreateBlueprint(string id)
        {
            if (_blueprints.TryGetValue(id, out var existingId))
            {
                _catalogWorld.DestroyEntity(existingId);
                _blueprints.Remove(id);
                _runtimeBlueprints.Remove(id);
            }

            return CreateBlueprint(id);
        }

        public IEntityRef CreateBlueprint(string id)
        {
            // Ids are unique. Ids that differ only in case count as different, because the
            // dictionary uses the default comparer.
            if (_blueprints.ContainsKey(id))
                throw new InvalidOperationException($"Blueprint '{id}' already exists.");

            var entity = _catalogWorld.CreateEntity();
            _blueprints[id] = entity.Id;
            return entity;
        }

        public IEntityRef GetBlueprint(string entityId)
        {
            if (_blueprints.TryGetValue(entityId, out var bpId))
            {
                 // The id can still be mapped while the world has no matching entity, for example
                 // after a snapshot restore that did not bring it back. That case falls through to
                 // the same KeyNotFoundException.
                 var entity = _catalogWorld.GetEntity(bpId);
                 if (entity != null) return entity;
            }
            
            throw new KeyNotFoundException($"Blueprint '{entityId}' not found.");
        }

        /// <summary>
        /// Spawns an entity instance into the target world based on a blueprint.
        /// </summary>
        /// <param name="blueprintId">ID of the template.</param>
        /// <param name="targetWorld">World to spawn into.</param>
        /// <returns>The newly spawned entity.</returns>
        public IEntityRef Spawn(string blueprintId, IWorld targetWorld)
        {
            var bp = GetBlueprint(blueprintId);
            var newEntity = targetWorld.CreateEntity();
            
            // Copy components
            bp.CopyTo(newEntity);
            
            // A BlueprintLink makes one more entity from the linked blueprint. The returned child
            // is discarded, so only the parent comes back to the caller. A chain of links that
            // loops back on itself recurses without end.
            if (newEntity.Has<Torlavan.Api.Data.BlueprintLink>())
            {
                var link = newEntity.Get<Torlavan.Api.Data.BlueprintLink>();
                
                // Spawn child
                Spawn(link.BlueprintId, targetWorld);
            }

            return newEntity;
        }

        /// <summary>
        /// Spawns an entity from a blueprint with optional component overrides.
        /// </summary>
        public IEntityRef SpawnWithOverrides(string blueprintId, IWorld targetWorld, Dictionary<string, string>? overrideComponents = null)
        {
            // Spawn throws KeyNotFoundException for an unknown id before any tag or override is
            // applied.
            var entity = Spawn(blueprintId, targetWorld);

            // Set origin blueprint tag
            entity.Set(new OriginBlueprint(blueprintId));

            // Apply overrides if any
            if (overrideComponents != null)
            {
                foreach (var (semanticId, jsonValue) in overrideComponents)
                {
                    // An id no component is registered under is skipped, and the entity keeps its
                    // blueprint values.
                    var componentType = ResolveComponentType(semanticId);
                    if (componentType == null)
                        continue;

                    // Parse JSON value and apply override
                    try
                    {
                        // Each override is parsed on its own. A bad JSON value is logged and
                        // skipped, and the other overrides still apply.
                        var jsonNode = System.Text.Json.Nodes.JsonNode.Parse(jsonValue);
                        if (jsonNode == null) continue;
                        ApplyComponentOverride(entity, componentType, jsonNode);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn("Catalog", $"Failed to apply override for component '{semanticId}': {ex.Message}");
                    }
                }
            }

            return entity;
        }

        /// <summary>
        /// Resolves a semantic component ID (e.g. "core.metadata") to its .NET Type.
        /// </summary>
        private Type? ResolveComponentType(string semanticId)
        {
            return _componentRegistry?.GetType(semanticId);
        }

        /// <summary>
        /// Applies a JSON override to an entity component: the fields the override names replace
        /// those of the component the entity holds (names match without regard to case); the
        /// others keep their values. An entity without the component gets one from the override.
        /// </summary>
        private void ApplyComponentOverride(IEntityRef entity, Type componentType, System.Text.Json.Nodes.JsonNode jsonNode)
        {
            var current = entity.GetAllComponents().FirstOrDefault(c => c.GetType() == componentType);
            var merged = current is null
                ? new System.Text.Json.Nodes.JsonObject()
                : System.Text.Json.JsonSerializer.SerializeToNode(current, componentType, OverrideJsonOptions)!.AsObject();
            foreach (var (name, value) in jsonNode.AsObject())
            {
                var key = merged.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;
                merged[key] = value?.DeepClone();
            }

            var component = System.Text.Json.JsonSerializer.Deserialize(merged, componentType, OverrideJsonOptions);
            typeof(IEntityRef).GetMethod(nameof(IEntityRef.Set))!.MakeGenericMethod(componentType).Invoke(entity, new[] { component });
        }

        /// <summary>
        /// Creates an entity with blueprint that supports runtime overrides.
        /// Unlike static blueprints, this one can be modified after spawning.
        /// </summary>
        public IEntityRef CreateRuntimeBlueprint(string id)
        {
            var entity = CreateBlueprint(id);
            // Goes into the runtime set only after CreateBlueprint succeeds, so an id that is
            // already taken is not marked as runtime.
            _runtimeBlueprints.Add(id);
            return entity;
        }

        /// <summary>
        /// Serializes the catalog (mapping + world) to a stream.
        /// </summary>
        public void Serialize(Stream stream)
        {
            // "mappings" part, written only for runtime blueprints.
            stream.WriteByte((byte)'{');
            // JSON is written by hand as raw UTF-8. Keys are not escaped, so an id that contains a
            // quote or backslash makes the output invalid JSON.
            stream.Write("\"mappings\":{"u8);

            bool first = true;
            foreach(var kvp in _blueprints)
            {
                // Only save runtime blueprints
                if (!_runtimeBlueprints.Contains(kvp.Key))
                    continue;

                if (!first) stream.WriteByte((byte)',');
                // Writes the numeric entity id, for example "crate":42. Deserialize reads the same
                // number back with GetInt64.
                stream.Write(System.Text.Encoding.UTF8.GetBytes($"\"{kvp.Key}\":{kvp.Value.Id}"));
                first = false;
            }

            stream.Write("},"u8);

            // "world" part
            stream.Write("\"world\":"u8);
            var snapshot = _catalogWorld.CreateSnapshot();
            // SerializedData is embedded as is, so it must be a single valid JSON value, or
            // Deserialize cannot parse the document.
            stream.Write(snapshot.SerializedData);

            stream.WriteByte((byte)'}');
        }

        /// <summary>
        /// Deserializes the catalog from a stream.
        /// </summary>
        public void Deserialize(Stream stream)
        {
            // Parsing comes first, so a malformed stream throws before any runtime blueprint is
            // destroyed.
            using var doc = System.Text.Json.JsonDocument.Parse(stream);
            var root = doc.RootElement;

            // First, destroy ALL runtime blueprints to ensure clean state/ownership transfer
            // This prevents duplicates if the save file doesn't explicitly list all runtime bps it owns
            foreach (var id in _runtimeBlueprints.ToList())
            {
                if (_blueprints.TryGetValue(id, out var eid))
                {
                    _catalogWorld.DestroyEntity(eid);
                }
                _blueprints.Remove(id);
                _runtimeBlueprints.Remove(id);
            }

            // 1. Mappings
            if (root.TryGetProperty("mappings", out var mappings))
            {
                foreach(var prop in mappings.EnumerateObject())
                {
                    // Entity ids from the save file are trusted to match the restored world
                    // snapshot. Static blueprints with the same name get overwritten and become
                    // runtime blueprints.
                    _blueprints[prop.Name] = new EntityId(prop.Value.GetInt64());
                    _runtimeBlueprints.Add(prop.Name);
                }
            }

            // 2. World
            if (root.TryGetProperty("world", out var worldData))
            {
                var snapshotData = System.Text.Encoding.UTF8.GetBytes(worldData.GetRawText());
                var snapshot = new WorldSnapshot { SerializedData = snapshotData };
                // The whole catalog world is restored, not just the runtime entities. Static
                // mappings are left unchanged and rely on their ids staying valid.
                _catalogWorld.RestoreSnapshot(snapshot);
            }
        }
        
        /// <summary>
        /// Lists all blueprint IDs currently in the catalog.
        /// </summary>
        public IEnumerable<string> GetAllBlueprintIds()
        {
            // Returns the live key collection. Creating or removing a blueprint while a caller
            // enumerates it throws.
            return _blueprints.Keys;
        }
    }
