/*
 * Loads registry items, the typed runtime objects held by IGameRegistry, from JSON arrays
 * described by a MappingTemplate. Template entries without a registry type are handed to a
 * blueprint callback instead. Each item's id is normalized against the current file's namespace.
 * The item is then removed on "op": "remove", merged into an already registered instance property
 * by property, or deserialized fresh and pushed through the registry's Update method. All
 * deserialization shares one options instance whose converter factory lets Torlavan classes accept
 * PascalCase, camelCase and snake_case keys. Registries and their methods are reached by
 * reflection on the runtime item type, and DataLoaderRegistryContext carries the namespace, the
 * file path and the ids seen so far.
 */
using System.Reflection;
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using Torlavan.Api;
using Torlavan.Api.Data;

namespace Torlavan.Engine.Data;

/// <summary>
/// Loads runtime registry items (Items, Skills, etc.) from mapped JSON files.
/// </summary>
internal sealed class DataLoaderRegistryLoader
{
    private readonly IGameRegistry _registry;
    private readonly IGameLogger _logger;

    // Cached options for registry runtime deserialization (Items, Skills, Stats, Ranks).
    // Supports common content patterns including snake_case property names and enum labels.
    private static readonly JsonSerializerOptions RegistryItemJsonOptions = CreateRegistryItemJsonOptions();

    /// <summary>
    /// Offers FlexibleNamingJsonConverter&lt;T&gt; only for non-collection classes whose namespace
    /// starts with "Torlavan". Every other type falls through to the serializer's built-in
    /// handling.
    /// </summary>
    private sealed class FlexibleNamingJsonConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // Keep factory generic, but never claim built-in/framework primitives or content enums.
            // This prevents unsupported cases like enum keys (e.g. Dictionary<TEnum, T>) from
            // getting a converter that cannot serialize/deserialize everything around them.
            if (typeToConvert == typeof(string)) return false;
            if (typeToConvert.IsPrimitive) return false;
            if (typeToConvert.IsEnum) return false;
            if (typeToConvert == typeof(decimal)) return false;
            if (typeToConvert == typeof(DateTime) || typeToConvert == typeof(DateTimeOffset)) return false;
            if (typeToConvert == typeof(Guid)) return false;

            // Arrays, lists and dictionaries are refused so the serializer's own collection
            // handling still runs, and each element type is then queried against this factory
            // separately.
            if (typeof(IEnumerable).IsAssignableFrom(typeToConvert)) return false;

            var ns = typeToConvert.Namespace;
            if (string.IsNullOrEmpty(ns)) return false;

            // Limit this converter to Torlavan-owned data types.
            if (!ns.StartsWith("Torlavan", StringComparison.Ordinal) &&
                !ns.StartsWith("Torlavan4X", StringComparison.Ordinal))
                return false;

            // Structs and interfaces are refused even inside Torlavan namespaces, matching the
            // converter's class constraint.
            return typeToConvert.IsClass;
        }

        public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            // One converter is created per closed type; System.Text.Json caches it within the
            // options instance.
            var converterType = typeof(FlexibleNamingJsonConverter<>).MakeGenericType(typeToConvert);
            return (JsonConverter?)Activator.CreateInstance(converterType);
        }
    }

    // Supports sample content style camelCase properties (e.g. criticalPercent) and loader-normalized keys
    // while preserving explicit per-property converters (e.g. SkillCoefficientEntry[]).
    private sealed class FlexibleNamingJsonConverter<T> : JsonConverter<T>
        where T : class
    {
        /// <summary>
        /// Built once per closed T. For each writable public property it maps the exact name, the
        /// camelCase form and the snake_case form to that property, case-insensitively. For SkillId
        /// the keys are SkillId, skillId and skill_id, and because the comparer ignores case, the
        /// camel key lands on the same entry as the exact name.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> PropertyMap = BuildPropertyMap();

        private static Dictionary<string, PropertyInfo> BuildPropertyMap()
        {
            var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);

            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                // Read-only properties get no key, so JSON that names them is skipped in Read.
                if (!prop.CanWrite) continue;

                // Exact/native name
                map[prop.Name] = prop;

                // camelCase alias (e.g. SkillId -> skillId)
                var camel = ToCamelCase(prop.Name);
                if (!string.IsNullOrWhiteSpace(camel))
                    map[camel] = prop;

                // snake_case alias (e.g. SkillId -> skill_id, RequiredTags -> required_tags)
                var snake = ToSnakeCaseLower(prop.Name);
                if (!string.IsNullOrWhiteSpace(snake))
                    map[snake] = prop;
            }

            return map;
        }

        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            // A non-object token such as a string or number is handed back to the serializer. It
            // uses a copy of the options with this factory removed, so the same converter cannot
            // be chosen again and recurse into itself.
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                var fallbackOptions = new JsonSerializerOptions(options);
                for (var i = fallbackOptions.Converters.Count - 1; i >= 0; i--)
                {
                    if (fallbackOptions.Converters[i] is FlexibleNamingJsonConverterFactory)
                        fallbackOptions.Converters.RemoveAt(i);
                }
                return (T?)JsonSerializer.Deserialize(ref reader, typeToConvert, fallbackOptions);
            }

            // Needs a public parameterless constructor. Properties absent from the JSON keep their
            // constructor defaults.
            var value = (T?)Activator.CreateInstance(typeToConvert);
            if (value is null)
                return null;

            // The loop stops at this object's own EndObject because every nested value is consumed
            // whole, either by Skip or by ParseValue inside DeserializePropertyValue.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                    break;

                if (reader.TokenType != JsonTokenType.PropertyName)
                    continue;

                var rawName = reader.GetString();
                // Advances onto the value token so that both Skip and JsonDocument.ParseValue
                // start at the value rather than at its name.
                reader.Read();

                if (string.IsNullOrWhiteSpace(rawName))
                {
                    reader.Skip();
                    continue;
                }

                // Unknown keys are skipped rather than rejected.
                if (!PropertyMap.TryGetValue(rawName, out var prop))
                {
                    reader.Skip();
                    continue;
                }

                object? propValue;
                try
                {
                    propValue = DeserializePropertyValue(ref reader, prop, options);
                }
                catch
                {
                    // Tolerate one bad/unsupported optional field without throwing away the entire entity.
                    reader.Skip();
                    continue;
                }

                // Values are assigned as each key is read, so a key repeated in the JSON keeps its
                // last value.
                prop.SetValue(value, propValue);
            }

            return value;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // Fallback safety; runtime deserialization is the primary target here.
            // Keep model names untouched for writes to avoid surprising serializer behavior.
            writer.WriteStartObject();

            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                if (!prop.CanRead) continue;

                var propValue = prop.GetValue(value);
                if (propValue is null) continue;

                // Writes camelCase names and omits null properties. Read accepts those names back
                // through the camelCase entries of PropertyMap.
                writer.WritePropertyName(ToCamelCase(prop.Name));
                JsonSerializer.Serialize(writer, propValue, prop.PropertyType, options);
            }

            writer.WriteEndObject();
        }

        private static object? DeserializePropertyValue(ref Utf8JsonReader reader, PropertyInfo prop, JsonSerializerOptions options)
        {
            // The value is buffered into a JsonDocument and re-read from its raw text so a
            // per-property converter can be injected into a copy of the options. Without a
            // [JsonConverter] attribute, the shared options (including this factory) are used, so
            // nested Torlavan classes also get flexible naming.
            using var doc = JsonDocument.ParseValue(ref reader);

            var jsonConverterAttr = prop.GetCustomAttribute<JsonConverterAttribute>();
            var converterType = jsonConverterAttr?.ConverterType;

            if (converterType != null && typeof(JsonConverter).IsAssignableFrom(converterType))
            {
                if (Activator.CreateInstance(converterType) is JsonConverter converter)
                {
                    var propOptions = new JsonSerializerOptions(options);
                    // Appended after the shared factory, so for a Torlavan class type the factory
                    // is still consulted first. Collection types, which the factory declines, do
                    // reach this converter.
                    propOptions.Converters.Add(converter);
                    return JsonSerializer.Deserialize(doc.RootElement.GetRawText(), prop.PropertyType, propOptions);
                }
            }

            return JsonSerializer.Deserialize(doc.RootElement.GetRawText(), prop.PropertyType, options);
        }
    }

    public DataLoaderRegistryLoader(IGameRegistry registry, IGameLogger logger)
    {
        _registry = registry;
        _logger = logger;
    }

    /// <summary>
    /// Only a JSON array root is read. Each element needs a string "id"; elements without one, or
    /// with an empty one, are skipped silently.
    /// </summary>
    public void LoadWithTemplate(
        JsonElement root,
        MappingTemplate template,
        DataLoaderRegistryContext context,
        Action<string, JsonElement, MappingTemplate> createEntityFromTemplate,
        bool replaceExistingRegistryItems = false)
    {
        if (root.ValueKind != JsonValueKind.Array) return;

        foreach (var itemJson in root.EnumerateArray())
        {
            if (!itemJson.TryGetProperty("id", out var idProp)) continue;
            string id = idProp.GetString()!;
            if (string.IsNullOrEmpty(id)) continue;

            // A template with a RegistryType sends every element to the registry. Otherwise
            // elements become blueprints through the callback, except when replace-loading was
            // requested: that case logs one warning per element and loads nothing.
            if (!string.IsNullOrEmpty(template.RegistryType))
            {
                LoadRegistryItem(id, itemJson, template, context, replaceExistingRegistryItems);
            }
            else if (replaceExistingRegistryItems)
            {
                // Replace-loading is currently only implemented for registry patch entries.
                // Falling back to normal blueprint creation here would make patching appear to work
                // while silently ignoring the request.
                _logger.Warn("DataLoader", $"Replace-loading patched catalog data is not supported yet. Skipping item '{id}' in patched file.");
            }
            else
            {
                createEntityFromTemplate(id, itemJson, template);
            }
        }
    }

    /// <summary>
    /// This is the default, non-replacing path. Every failure, including a collision thrown by
    /// NormalizeRegistryId, is logged and skips only this item.
    /// </summary>
    public void LoadRegistryItem(string id, JsonElement json, MappingTemplate template, DataLoaderRegistryContext context)
    {
        var type = ResolveType(template.RegistryType!);
        if (type == null)
        {
            _logger.Error("DataLoader", $"Could not resolve registry type: {template.RegistryType}");
            return;
        }

        try
        {
            // Normalization runs before the remove check, so remove entries are also recorded in
            // SeenRegistryIds and can trigger a collision.
            var effectiveId = NormalizeRegistryId(id, type, context);

            if (IsRemoveOperation(json))
            {
                RemoveRegistryItem(type, effectiveId);
                return;
            }

            var registry = GetRegistry(type);
            if (registry == null)
                return;

            object? finalItem;

            // Merge into existing registry data when an item with this id is already registered.
            // Allows loaders to overlay multiple JSON files per namespace without per-file C# DTO types.
            if (TryGetExistingItem(registry, effectiveId, out var existingItem) && existingItem != null)
            {
                // The merge mutates the registered instance in place, so properties absent from
                // this JSON keep the values set by earlier files.
                finalItem = MergeRegistryItem(type, existingItem, json);
            }
            else
            {
                var options = RegistryItemJsonOptions;
                // A new item is built only from this JSON and starts from its constructor
                // defaults.
                finalItem = JsonSerializer.Deserialize(json.GetRawText(), type, options);
            }

            // When the type has a writable Id, the normalized id overwrites whatever Id the JSON
            // carried before the item reaches the registry.
            SetRegistryItemId(type, finalItem, effectiveId);
            UpdateRegistryItem(registry, finalItem, effectiveId, type.Name, false);
        }
        catch (Exception ex)
        {
            _logger.Error("DataLoader", $"Failed to load registry item {id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Without replaceExisting, this defers to the merging overload. With it, the item is
    /// deserialized fresh and registered through Update, so properties set by an earlier definition
    /// do not carry over. The id is normalized the same way but is not recorded in SeenRegistryIds,
    /// so no collision check runs on this path.
    /// </summary>
    public void LoadRegistryItem(string id, JsonElement json, MappingTemplate template, DataLoaderRegistryContext context, bool replaceExisting)
    {
        if (!replaceExisting)
        {
            LoadRegistryItem(id, json, template, context);
            return;
        }

        var type = ResolveType(template.RegistryType!);
        if (type == null)
        {
            _logger.Error("DataLoader", $"Could not resolve registry type: {template.RegistryType}");
            return;
        }

        try
        {
            var effectiveId = NamespacedIdentifier.Parse(id, context.CurrentNamespace).ToString(true);

            if (IsRemoveOperation(json))
            {
                RemoveRegistryItem(type, effectiveId);
                return;
            }

            var registry = GetRegistry(type);
            if (registry == null)
                return;

            var finalItem = JsonSerializer.Deserialize(json.GetRawText(), type, RegistryItemJsonOptions);

            SetRegistryItemId(type, finalItem, effectiveId);
            UpdateRegistryItem(registry, finalItem, effectiveId, type.Name, true);
        }
        catch (Exception ex)
        {
            _logger.Error("DataLoader", $"Failed to replace-load registry item {id}: {ex}");
        }
    }

    /// <summary>
    /// Tries Type.GetType first, then an exact full-name lookup in each loaded assembly, then a
    /// scan matching either the simple name or the full name. With a simple name, the first
    /// assembly in AppDomain order that defines a match wins. For example, two types named Item in
    /// different namespaces resolve to whichever assembly is enumerated first.
    /// </summary>
    public Type? ResolveType(string typeName)
    {
        var type = Type.GetType(typeName);
        if (type != null) return type;

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            type = assembly.GetType(typeName);
            if (type != null) return type;

            // GetTypes throws ReflectionTypeLoadException on assemblies that cannot fully load;
            // the types that did load are still searched.
            Type?[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            type = types.FirstOrDefault(t => t != null && (t.Name == typeName || t.FullName == typeName));
            if (type != null) return type;
        }

        return null;
    }

    // Keep converter registration in one shared context to avoid duplicated caches.
    // Used for all registry item deserialization (Items, Skills, Stats, Ranks, etc.) from mapped content.
    private static JsonSerializerOptions CreateRegistryItemJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new FlexibleNamingJsonConverterFactory() }
        };
    }

    private static bool IsRemoveOperation(JsonElement json)
    {
        // Only the exact lowercase string "remove" counts as a removal.
        return json.TryGetProperty("op", out var opProp) && opProp.GetString() == "remove";
    }

    private object? GetRegistry(Type type)
    {
        // Calls IGameRegistry.Get<T> closed over the item type. A null result makes callers return
        // without logging.
        return _registry.GetType().GetMethod("Get")?.MakeGenericMethod(type).Invoke(_registry, null);
    }

    private void RemoveRegistryItem(Type type, string effectiveId)
    {
        var registry = GetRegistry(type);
        if (registry == null)
            return;

        // The result of Remove is not inspected, so the info line is logged whether or not an item
        // with that id existed.
        registry.GetType().GetMethod("Remove")?.Invoke(registry, new object[] { effectiveId });
        _logger.Info("DataLoader", $"Removed Registry Item: {effectiveId} (Type: {type.Name})");
    }

    /// <summary>
    /// The out value is read back from the args array, because reflection writes out parameters
    /// into the array passed to Invoke.
    /// </summary>
    private static bool TryGetExistingItem(object registry, string effectiveId, out object? existingItem)
    {
        var tryGet = registry.GetType().GetMethod("TryGet");
        var args = new object?[] { effectiveId, null };
        var found = (bool)tryGet!.Invoke(registry, args)!;
        existingItem = args[1];
        return found;
    }

    private object? MergeRegistryItem(Type type, object existingItem, JsonElement json)
    {
        var finalItem = existingItem;
        // Every value is deserialized before any is assigned. An exception on one property
        // therefore reaches LoadRegistryItem's catch with the existing item still unchanged, not
        // half-updated.
        var pending = new List<(PropertyInfo Prop, object? Value)>();

        foreach (var prop in json.EnumerateObject())
        {
            // NameEquals is case-sensitive, so only lowercase "id" and "op" are excluded. The id
            // is applied afterwards by SetRegistryItemId.
            if (prop.NameEquals("id") || prop.NameEquals("op")) continue;

            var propInfo = FindMatchingProperty(type, prop.Name);
            // Unknown or read-only properties are skipped silently.
            if (propInfo == null || !propInfo.CanWrite) continue;

            var propOptions = RegistryItemJsonOptions;
            if (propInfo.GetCustomAttribute<JsonConverterAttribute>()?.ConverterType is Type converterType &&
                typeof(JsonConverter).IsAssignableFrom(converterType) &&
                Activator.CreateInstance(converterType) is JsonConverter converter)
            {
                propOptions = new JsonSerializerOptions(RegistryItemJsonOptions);
                // Inserted at index 0 so the attribute's converter is picked ahead of the shared
                // naming factory.
                propOptions.Converters.Insert(0, converter);
            }

            var propValue = JsonSerializer.Deserialize(prop.Value.GetRawText(), propInfo.PropertyType, propOptions);
            pending.Add((propInfo, propValue));
        }

        foreach (var (pendingProp, pendingValue) in pending)
            pendingProp.SetValue(finalItem, pendingValue);

        return finalItem;
    }

    private static void SetRegistryItemId(Type type, object? finalItem, string effectiveId)
    {
        if (finalItem == null)
            return;

        var idProp = type.GetProperty("Id");
        if (idProp != null && idProp.CanWrite)
            idProp.SetValue(finalItem, effectiveId);
    }

    private void UpdateRegistryItem(object registry, object? finalItem, string effectiveId, string typeName, bool replaceExisting)
    {
        if (finalItem == null)
            return;

        // A null item, such as one from a JSON null payload, never gets here. Update is invoked by
        // reflection on the registry object.
        registry.GetType().GetMethod("Update")?.Invoke(registry, new object[] { finalItem });

        if (replaceExisting)
            _logger.Verbose("DataLoader", $"Registered/Updated Item (Replace): {effectiveId} (Type: {typeName})");
        else
            _logger.Verbose("DataLoader", $"Registered/Updated Item: {effectiveId} (Type: {typeName})");
    }

    /// <summary>
    /// The collision key is (type, normalized id), so different registry types never collide with
    /// each other. A second, different raw id (compared ordinally) that normalizes to the same
    /// value throws, while the same raw id seen again only refreshes the stored file path. For
    /// example, if "sword" and "Core:sword" normalize to one id, whichever is loaded second throws.
    /// </summary>
    private string NormalizeRegistryId(string id, Type type, DataLoaderRegistryContext context)
    {
        var normalized = NamespacedIdentifier.Parse(id, context.CurrentNamespace).ToString(true);
        var key = (type, normalized);

        if (context.SeenRegistryIds.TryGetValue(key, out var existing) &&
            !string.Equals(existing.raw, id, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Registry ID collision after normalization for type {type.Name}. " +
                $"Raw IDs '{existing.raw}' (from {existing.file ?? "<unknown>"}) and '{id}' (from {context.CurrentFilePath ?? "<unknown>"}) " +
                $"both normalize to '{normalized}'. Use canonical 'namespace:id' consistently.");
        }

        context.SeenRegistryIds[key] = (id, context.CurrentFilePath);
        return normalized;
    }

    /// <summary>
    /// Returns the first public property, in reflection order, whose name, snake_case form or
    /// camelCase form equals the JSON key ignoring case. For example, "required_tags" finds
    /// RequiredTags.
    /// </summary>
    private static PropertyInfo? FindMatchingProperty(Type type, string jsonPropertyName)
    {
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (string.Equals(prop.Name, jsonPropertyName, StringComparison.OrdinalIgnoreCase))
            {
                return prop;
            }

            var snake = ToSnakeCaseLower(prop.Name);
            if (!string.IsNullOrEmpty(snake) && string.Equals(snake, jsonPropertyName, StringComparison.OrdinalIgnoreCase))
            {
                return prop;
            }

            var camel = ToCamelCase(prop.Name);
            if (!string.IsNullOrEmpty(camel) && string.Equals(camel, jsonPropertyName, StringComparison.OrdinalIgnoreCase))
            {
                return prop;
            }
        }

        return null;
    }

    /// <summary>
    /// Lowers only the first character: "SkillId" becomes "skillId" and "HP" becomes "hP".
    /// </summary>
    private static string ToCamelCase(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        if (name.Length == 1) return char.ToLowerInvariant(name[0]).ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Lowercases each uppercase letter. It inserts '_' before one that follows a non-uppercase
    /// character other than '_', or that starts a new word after an acronym (next character
    /// lowercase). SkillId gives skill_id. For CPSteps, 'P' has an uppercase neighbour on both
    /// sides and is not split, while 'S' is followed by 't' and gets '_', giving cp_steps.
    /// </summary>
    private static string ToSnakeCaseLower(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;

        var sb = new System.Collections.Generic.List<char>(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                if (i > 0)
                {
                    var prev = name[i - 1];
                    var next = (i + 1 < name.Length) ? name[i + 1] : '\0';

                    // Split on lower->upper transitions and acronym boundaries (e.g. CPSteps -> cp_steps).
                    var shouldSplit =
                        prev != '_' &&
                        ((!char.IsUpper(prev)) ||
                         (i + 1 < name.Length && char.IsLower(next)));

                    if (shouldSplit)
                        sb.Add('_');
                }

                sb.Add(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Add(c);
            }
        }

        return new string(sb.ToArray());
    }
}
