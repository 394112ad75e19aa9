/*
 * Keeps a raw JSON tree of per-mod settings read from one file. It builds typed settings objects
 * by serializing a fresh default instance, merging the mod's stored values into that JSON and
 * deserializing the result, then caches one instance per mod id. UI edits go through TrySetFromUi,
 * which finds a [Setting] property by name, converts the raw value, checks [Range] and sets the
 * property on the cached instance. SaveSettings copies that instance back into the tree and
 * rewrites the whole file. A lock guards the cache, the tree and a map of [ModSettings] classes,
 * which is rescanned when the number of loaded assemblies changes.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torlavan.Api;
using Torlavan.Api.Configuration;

namespace Torlavan.Engine.Configuration.ModSettings;

/// <summary>
/// Persistes mod settings as JSON. Unbekannte/überschüssige Felder in der Datei bleiben erhalten und
/// werden zurückgeschrieben, sodass spätere Versionen eines Mods ihre eigenen Felder ergänzen können.
/// </summary>
public sealed class JsonModSettingsService : IModSettingsService
{
    private readonly IGameLogger _logger;
    private readonly string _filePath;
    /// <summary>
    /// Number of loaded assemblies at the last type scan. A different count is the only trigger for
    /// a non-forced rescan.
    /// </summary>
    private int _lastAssemblyCount;

    // Roher JSON-Baum, der Werte enthält, für die es gerade keine passende [Setting] Klasse gibt
    // (z.B. ein Mod, der nicht geladen/gefunden wird). Geht nie verloren.
    private JsonObject _root = new();
    /// <summary>
    /// Holds one typed instance per mod id, compared case-insensitively, together with the type it
    /// was built for. Edits from TrySetFromUi live here until SaveSettings copies them into the
    /// JSON tree.
    /// </summary>
    private readonly Dictionary<string, (Type Type, object Value)> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the cache, the tree and the type map. TrySetFromUi calls GetSettings while holding
    /// this lock, which works because Monitor locks are re-entrant.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Maps a mod id to the concrete class whose [ModSettings] attribute names it.
    /// RefreshDiscoveredSettingsTypes rebuilds it.
    /// </summary>
    private readonly Dictionary<string, Type> _settingsTypeByModId = new(StringComparer.OrdinalIgnoreCase);

    public JsonModSettingsService(IGameLogger logger, string? filePath = null)
    {
        _logger = logger;
        // An explicit path wins; otherwise the path comes from ResolveDefaultPath.
        _filePath = filePath ?? ResolveDefaultPath() ?? "mod_settings.json";
        // The file is read before any settings object is built, so the first GetSettings call
        // already sees the stored values.
        Load();
        // The forced first scan fills the type map whatever the stored assembly count is.
        RefreshDiscoveredSettingsTypes(force: true);
    }

    public bool TryGetSettingsType(string modId, out Type? settingsType)
    {
        // Blank ids and unknown ids both return false, with settingsType set to typeof(object)
        // rather than null.
        if (string.IsNullOrWhiteSpace(modId)) { settingsType = typeof(object); return false; }
        lock (_gate)
        {
            // This rescans only when assemblies were loaded since the last scan, so settings
            // classes from mods loaded later become discoverable here.
            RefreshDiscoveredSettingsTypes(force: false);
            if (_settingsTypeByModId.TryGetValue(modId, out var type)) { settingsType = type; return true; }
            settingsType = typeof(object);
            return false;
        }
    }

    public T GetSettings<T>(string modId) where T : class, new() => (T)GetSettings(modId, typeof(T));

    public object GetSettings(string modId, Type settingsType)
    {
        if (string.IsNullOrWhiteSpace(modId)) throw new ArgumentException("modId is required", nameof(modId));
        if (settingsType is null) throw new ArgumentNullException(nameof(settingsType));

        lock (_gate)
        {
            // A hit needs both the id and the exact type. Asking for the same id with another type
            // builds a fresh instance from the JSON tree and replaces the cached entry, so unsaved
            // edits on the old instance are dropped.
            if (_cache.TryGetValue(modId, out var entry) &&
                entry.Type == settingsType)
            {
                return entry.Value;
            }

            var instance = CreateWithOverrides(modId, settingsType);
            _cache[modId] = (settingsType, instance);
            return instance;
        }
    }

    public void SaveSettings(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId)) return;
        lock (_gate)
        {
            if (!_cache.TryGetValue(modId, out var entry)) return;
            // The whole instance is serialized and replaces this mod's entry in the tree, and then
            // the entire file is rewritten with other mods' entries kept as they are. If
            // serialization does not yield a JSON object, nothing is stored or saved.
            if (JsonSerializer.SerializeToNode(entry.Value, entry.Type, new JsonSerializerOptions { WriteIndented = false }) is JsonObject node)
            {
                _root[modId] = node;
                Save();
            }
        }
    }

    public void ResetToDefaults(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId)) return;
        lock (_gate)
        {
            if (_cache.TryGetValue(modId, out var entry))
            {
                // Only an already cached mod gets a fresh default instance here. For any other
                // mod, the next GetSettings builds one, and it finds no stored values because the
                // tree entry is removed next.
                var fresh = Activator.CreateInstance(entry.Type)
                            ?? throw new InvalidOperationException($"Cannot create {entry.Type.Name}");
                _cache[modId] = (entry.Type, fresh);
            }
            // Removing the entry and saving drops the mod's stored values from the file even when
            // nothing was cached.
            _root.Remove(modId);
            Save();
        }
    }

    /// <summary>
    /// Applies one UI edit in this order: property lookup, writability, the [Setting] marker,
    /// conversion, range check, assignment. The first failure returns false with a message in error
    /// and leaves the instance unchanged. The new value reaches disk only through a later
    /// SaveSettings call.
    /// </summary>
    public bool TrySetFromUi(string modId, Type settingsType, string propertyPath, object? rawValue, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(modId)) { error = "Missing mod id"; return false; }
        if (settingsType is null) { error = "Missing settings type"; return false; }
        if (string.IsNullOrWhiteSpace(propertyPath)) { error = "Missing property"; return false; }

        lock (_gate)
        {
            // Fetching the cached instance first means the edit lands on the same object that
            // GetSettings later returns and SaveSettings serializes.
            var instance = GetSettings(modId, settingsType);
            var prop = ResolveProperty(settingsType, propertyPath);
            if (prop is null) { error = $"Unknown setting '{propertyPath}'"; return false; }
            if (!prop.CanWrite) { error = $"Setting '{propertyPath}' is read-only"; return false; }
            if (prop.GetCustomAttribute<SettingAttribute>() is null)
            {
                error = $"Property '{propertyPath}' is not marked with [Setting]";
                return false;
            }

            if (!TryConvert(rawValue, prop.PropertyType, out var converted, out var convertError))
            {
                error = convertError;
                return false;
            }

            if (!ValidateRange(prop, converted, out var rangeError))
            {
                error = rangeError;
                return false;
            }

            try
            {
                // Exceptions thrown during assignment become an error message instead of
                // propagating.
                prop.SetValue(instance, converted);
                return true;
            }
            catch (Exception ex)
            {
                error = $"Failed to apply setting '{propertyPath}': {ex.Message}";
                return false;
            }
        }
    }

    // Property-Auflösung: nach Namen (ohne Beachtung der Groß-/Kleinschreibung); keine Verschachtelung.

    private static PropertyInfo? ResolveProperty(Type type, string propertyPath)
    {
        // Any dot rejects the path outright. Otherwise the first public instance property whose
        // name matches while ignoring case is used, so "volume" finds a property named Volume.
        if (propertyPath.Contains('.'))
            return null; // verschachtelte Pfade nicht unterstützt

        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => string.Equals(p.Name, propertyPath, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ValidateRange(PropertyInfo prop, object? convertedValue, out string? error)
    {
        error = null;
        // Null values and properties without [Range] always pass.
        if (convertedValue is null) return true;
        var range = prop.GetCustomAttribute<RangeAttribute>();
        if (range is null) return true;

        // Only int, float and double are checked, and both bounds are inclusive. For example, with
        // Min 0 and Max 10, the value 10 passes and 11 fails with "Volume must be between 0 and
        // 10". Values of other types pass unchecked.
        switch (convertedValue)
        {
            case int i when i < range.Min || i > range.Max:
                error = $"{prop.Name} must be between {range.Min} and {range.Max}";
                return false;
            case float f when f < range.Min || f > range.Max:
                error = $"{prop.Name} must be between {range.Min} and {range.Max}";
                return false;
            case double d when d < range.Min || d > range.Max:
                error = $"{prop.Name} must be between {range.Min} and {range.Max}";
                return false;
        }

        return true;
    }

    private static bool TryConvert(object? rawValue, Type targetType, out object? converted, out string? error)
    {
        error = null;
        converted = null;

        // String als universelles Eingabeformat aus UI-Bindings.
        if (targetType == typeof(string))
        {
            // Any value becomes its ToString text and null becomes an empty string, so string
            // targets never fail.
            converted = rawValue?.ToString() ?? string.Empty;
            return true;
        }

        if (targetType == typeof(bool))
        {
            if (rawValue is bool b) { converted = b; return true; }
            // Strings are parsed with bool.TryParse, which accepts "true" or "False" in any letter
            // case. Numbers such as 1 are rejected.
            if (rawValue is string s && bool.TryParse(s, out var bp)) { converted = bp; return true; }
            error = "Invalid boolean value";
            return false;
        }

        if (targetType.IsEnum)
        {
            var s = rawValue?.ToString() ?? "";
            // Names match regardless of case, and Enum.TryParse also accepts numeric text such as
            // "2".
            if (Enum.TryParse(targetType, s, ignoreCase: true, out var e))
            {
                converted = e;
                return true;
            }
            error = $"Invalid value '{s}' for {targetType.Name}";
            return false;
        }

        if (targetType == typeof(int))
        {
            if (rawValue is int i) { converted = i; return true; }
            // A double is rounded with Math.Round's default round-half-to-even rule, so 2.5
            // becomes 2 and 3.5 becomes 4. Other numeric types such as long or float are rejected.
            if (rawValue is double d) { converted = (int)Math.Round(d); return true; }
            // Text is parsed with the invariant culture and without thousands separators, so
            // "1200" works but "1,200" fails.
            if (rawValue is string s && int.TryParse(s, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var ip))
            { converted = ip; return true; }
            error = "Invalid integer value";
            return false;
        }

        if (targetType == typeof(float))
        {
            if (rawValue is float f) { converted = f; return true; }
            // A double is narrowed to float and may lose precision, while an int raw value is
            // rejected.
            if (rawValue is double d) { converted = (float)d; return true; }
            // Text is parsed with the invariant culture, so "1.5" parses but "1,5" fails.
            if (rawValue is string s && float.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var fp))
            { converted = fp; return true; }
            error = "Invalid float value";
            return false;
        }

        if (targetType == typeof(double))
        {
            // Only double, float or text are accepted; an int raw value such as 3 is rejected.
            if (rawValue is double d) { converted = d; return true; }
            if (rawValue is float f) { converted = (double)f; return true; }
            if (rawValue is string s && double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var dp))
            { converted = dp; return true; }
            error = "Invalid number value";
            return false;
        }

        // List<string> bzw. List<Enum>, filtert leere Einträge weg.
        if (targetType is { IsGenericType: true } &&
            targetType.GetGenericTypeDefinition() == typeof(List<>))
        {
            // Every source is first gathered into one list of strings, and then converted to the
            // element type.
            var elementType = targetType.GetGenericArguments()[0];

            var list = new List<string>();

            // Branch order matters. A JsonElement is not an IEnumerable, so it needs its own
            // branch. A plain string is kept out of the general IEnumerable branch, so it is
            // rejected rather than split into characters.
            if (rawValue is IEnumerable<string> strEnum)
            {
                list.AddRange(strEnum.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            else if (rawValue is JsonElement jsonArray && jsonArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in jsonArray.EnumerateArray())
                {
                    // Non-string array items, such as numbers, are skipped rather than converted.
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var s = item.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
                }
            }
            else if (rawValue is System.Collections.IEnumerable enumerable and not string)
            {
                foreach (var item in enumerable)
                {
                    var s = item?.ToString();
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
                }
            }
            else
            {
                error = "Invalid list value";
                return false;
            }
            
            if (elementType == typeof(string))
            {
                converted = list.ToList();
                return true;
            }
            
            if (elementType.IsEnum)
            {
                // A list of the exact element type is created through reflection so that the
                // property setter accepts it. A single unparseable entry fails the whole list. For
                // example, for an enum with members Red and Blue, the input "Red", " ", "blue"
                // yields Red and Blue after the blank is dropped, while "Red", "Purple" fails on
                // Purple.
                var listGeneric = (System.Collections.IList)Activator.CreateInstance(targetType)!;
                foreach (var s in list)
                {
                    if (!Enum.TryParse(elementType, s, ignoreCase: true, out var e))
                    {
                        error = $"Invalid value '{s}' for {elementType.Name}";
                        return false;
                    }
                    listGeneric.Add(e);
                }
                converted = listGeneric;
                return true;
            }

            error = $"Unsupported list element type {elementType.Name}";
            return false;
        }

        // Any other property type, including nullable numbers, is refused.
        error = $"Unsupported setting type {targetType.Name}";
        return false;
    }

    private object CreateWithOverrides(string modId, Type settingsType)
    {
        // The settings type needs a public parameterless constructor. Its default values are the
        // base onto which stored values are merged.
        var instance = Activator.CreateInstance(settingsType)
                       ?? throw new InvalidOperationException($"Cannot create {settingsType.Name}");

        // If the tree holds no JSON object for this mod id, plain defaults are returned.
        if (_root[modId] is not JsonObject overrides)
            return instance;

        try
        {
            // Defaults go through JSON so that partial stored values change only the fields they
            // name. For example, defaults {"Volume":5,"Audio":{"Mute":false}} merged with
            // {"Audio":{"Mute":true}} deserialize to Volume 5 and Mute true.
            var defaults = JsonSerializer.SerializeToNode(instance, settingsType) as JsonObject
                           ?? new JsonObject();
            MergeInto(defaults, overrides);
            return JsonSerializer.Deserialize(defaults.ToJsonString(), settingsType)
                   ?? instance;
        }
        catch (Exception ex)
        {
            // Any failure, such as a stored value of the wrong JSON type, discards all stored
            // values for this mod and returns plain defaults.
            _logger.Warn("ModSettings", $"Failed to apply settings overrides for {modId}: {ex.Message}");
            return instance;
        }
    }

    /// <summary>
    /// Recurses only where both sides hold objects. Arrays, scalars and nulls from the overrides
    /// replace the target value wholesale, and keys absent from the overrides keep their defaults.
    /// DeepClone is required because a JsonNode can have only one parent, so attaching the override
    /// node directly would throw.
    /// </summary>
    private static void MergeInto(JsonObject target, JsonObject overrides)
    {
        foreach (var prop in overrides)
        {
            if (prop.Value is JsonObject overrideObj &&
                target[prop.Key] is JsonObject targetObj)
            {
                MergeInto(targetObj, overrideObj);
            }
            else
            {
                target[prop.Key] = prop.Value?.DeepClone();
            }
        }
    }

    private void Load()
    {
        // A missing file starts an empty tree without logging anything.
        if (!File.Exists(_filePath))
        {
            _root = new JsonObject();
            return;
        }

        try
        {
            var text = File.ReadAllText(_filePath);
            // A file whose root is valid JSON but not an object, such as an array, is treated as
            // empty. Parse errors are logged and also yield an empty tree.
            _root = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (Exception ex)
        {
            _logger.LogException("ModSettings", ex);
            _root = new JsonObject();
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // The directory is created first, so a path inside a folder that does not exist yet
            // can still be written.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            var text = _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, text + "\n");
        }
        catch (Exception ex)
        {
            // Write errors are logged and swallowed, so SaveSettings and ResetToDefaults report no
            // failure to their callers.
            _logger.LogException("ModSettings", ex);
        }
    }

    private void RefreshDiscoveredSettingsTypes(bool force)
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        // The assembly count is the change signal. A forced call or a different count clears the
        // map and rebuilds it from scratch.
        if (!force && assemblies.Length == _lastAssemblyCount) return;
        _lastAssemblyCount = assemblies.Length;

        _settingsTypeByModId.Clear();

        foreach (var asm in assemblies)
        {
            Type[] types;
            // If some types fail to load, the ones that did load are still scanned. Any other
            // failure skips the assembly.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException rtle) { types = rtle.Types.Where(t => t is not null).Cast<Type>().ToArray(); }
            catch { continue; }

            foreach (var t in types)
            {
                // Only concrete classes with a non-blank ModId qualify. If two classes claim the
                // same id, the one scanned last wins.
                if (!t.IsClass || t.IsAbstract) continue;
                var attr = t.GetCustomAttribute<ModSettingsAttribute>();
                if (attr is null || string.IsNullOrWhiteSpace(attr.ModId)) continue;
                _settingsTypeByModId[attr.ModId] = t;
            }
        }
    }

    private static string ResolveDefaultPath()
    {
        // Precedence is an explicit settings path first, then a file next to the configured config
        // file, then a relative file name resolved against the current working directory.
        var explicitPath = Environment.GetEnvironmentVariable("TORLAVAN_MOD_SETTINGS_PATH");
        if (!string.IsNullOrWhiteSpace(explicitPath)) return explicitPath;

        // Im Einklang mit dem zentralen Konfigurations-Ordner: wenn vorhanden, leg Mod-Settings
        // daneben ab statt in einem versteckten Benutzerpfad.
        var configPath = Environment.GetEnvironmentVariable("TORLAVAN_CONFIG_PATH");
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            try
            {
                // For example, TORLAVAN_CONFIG_PATH=/games/cfg/settings.json gives
                // /games/cfg/mod_settings.json. GetFullPath can throw on malformed paths, and that
                // case falls through to the relative default.
                var dir = Path.GetDirectoryName(Path.GetFullPath(configPath));
                if (!string.IsNullOrWhiteSpace(dir)) return Path.Combine(dir, "mod_settings.json");
            }
            catch
            {
                // fall back below
            }
        }

        return "mod_settings.json";
    }
}
