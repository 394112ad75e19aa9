/*
 * Keeps the whole configuration as one in-memory JSON object tree, loaded from and saved to a
 * single file. Load replaces the tree only when the file parses to a JSON object, so a missing or
 * broken file leaves the current tree, which is empty at construction, in place. Get and
 * GetSection read colon-separated paths through objects and array indexes, and Get falls back to
 * environment variables. Set writes into a top-level section object, and nothing reaches disk
 * until Save is called.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Torlavan.Api;
using Torlavan.Api.Configuration;

namespace Torlavan.Engine.Configuration;

public class JsonConfigManager : IConfigManager, IConfiguration
{
    private readonly string _filePath;
    private readonly IGameLogger _logger;
    /// <summary>
    /// Starts empty, so reads before Load, or after a failed Load, find nothing and fall back to
    /// environment variables or defaults.
    /// </summary>
    private JsonObject _root = new JsonObject();

    /// <summary>
    /// Path to the configuration file. Expose for diagnostics (e.g., /safe-mode reset).
    /// </summary>
    public string FilePath => _filePath;

    /// <summary>
    /// The default relative path is resolved against the process's current directory each time the
    /// file is read or written.
    /// </summary>
    public JsonConfigManager(IGameLogger logger, string filePath = "config.json")
    {
        _logger = logger;
        _filePath = filePath;
    }

    public void Load()
    {
        _logger.Debug("Config", $"Load() called - config path: {_filePath}");
        _logger.Debug("Config", $"File exists: {File.Exists(_filePath)}");
        
        if (File.Exists(_filePath))
        {
            try
            {
                var json = File.ReadAllText(_filePath);
                _logger.Debug("Config", $"Read {json.Length} bytes from config file");
                
                var node = JsonNode.Parse(json);
                // A valid JSON array or scalar at the root is rejected here, and the previous tree
                // is kept.
                if (node is JsonObject obj)
                {
                    _root = obj;
                    _logger.Debug("Config", $"Loaded configuration from {_filePath} - {_root.Count} sections");
                }
                else
                {
                    _logger.Error("Config", $"Config file root is not JsonObject, got {node?.GetType().Name}");
                }
            }
            catch (Exception ex)
            {
                // Parse and IO errors are logged but not rethrown, so the caller continues with
                // the previous tree.
                _logger.Error("Config", $"Failed to load config: {ex.Message}");
                _logger.LogException("Config", ex);
            }
        }
        else
        {
            _logger.Info("Config", $"No config file found at {_filePath}, using defaults.");
        }
    }

    /// <summary>
    /// Serializes the tree with indentation, overwrites the file, then reads it back and compares
    /// the text to confirm the write.
    /// </summary>
    public void Save()
    {
        try
        {
            _logger.Info("Config", $"Save() called - config path: {_filePath}");
            _logger.Info("Config", $"Current _root type: {_root.GetType().Name}, has {_root.Count} properties");
            
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = _root.ToJsonString(options);
            _logger.Info("Config", $"Serialization complete - JSON length: {json.Length} bytes");
            
            File.WriteAllText(_filePath, json);
            _logger.Info("Config", $"File written successfully to: {_filePath}");
            
            // Verify file was written
            var writtenContent = File.ReadAllText(_filePath);
            // A mismatch is only logged, and Save still completes normally.
            if (writtenContent != json)
            {
                _logger.Error("Config", "File verification failed - written content does not match serialized JSON");
                _logger.Error("Config", $"Expected length: {json.Length}, Actual length: {writtenContent.Length}");
            }
            else
            {
                _logger.Info("Config", "File verification passed - content matches");
            }
            
            _logger.Info("Config", "Configuration saved.");
        }
        catch (Exception ex)
        {
            _logger.Error("Config", $"Save() failed: {ex.Message}");
            _logger.LogException("Config", ex);
            // Unlike Load, Save passes failures on to the caller after logging them.
            throw;
        }
    }

    /// <summary>
    /// Walks the tree one segment at a time; for example "Core:Scenarios:0" goes to the Core
    /// object, then its Scenarios array, then element 0. A missing property, a non-numeric or
    /// out-of-range index, or a step into a scalar or JSON null returns null.
    /// </summary>
    private JsonNode? TraversePath(string path)
    {
        var parts = path.Split(':');
        JsonNode? current = _root;

        foreach (var part in parts)
        {
            if (current is JsonObject obj && obj.TryGetPropertyValue(part, out var next))
            {
                current = next;
            }
            else if (current is JsonArray arr && int.TryParse(part, out var index) && index >= 0 && index < arr.Count)
            {
                current = arr[index];
            }
            else
            {
                return null;
            }
        }
        return current;
    }

    public T? Get<T>(string section, string key)
    {
        var path = $"{section}:{key}";
        var node = TraversePath(path);
        if (node != null)
        {
            // A value that is present but fails to deserialize to T falls through to the
            // environment variable instead of throwing.
            try { return node.Deserialize<T>(); } catch { }
        }

        // Env var fallback
        var envVar = $"{section}__{key}";
        var envVal = Environment.GetEnvironmentVariable(envVar);
        if (envVal != null)
        {
            // Convert.ChangeType handles primitives such as "16" to int; if it fails, the text is
            // parsed as JSON next, which covers arrays and objects.
            try { return (T?)Convert.ChangeType(envVal, typeof(T)); } catch { }

            // If primitive conversion failed, maybe it's json string?
            try { return JsonSerializer.Deserialize<T>(envVal); } catch { }
        }

        // Reached when neither source exists or every conversion failed, giving null or the zero
        // value of T.
        return default;
    }

    /// <summary>
    /// Binds a whole section, or any colon path, to T, for example the Hub object to HubConfig; no
    /// environment fallback applies here.
    /// </summary>
    public T? GetSection<T>(string section)
    {
        var node = TraversePath(section);
        if (node != null)
        {
            try { return node.Deserialize<T>(); } catch { }
        }
        return default;
    }

    public void Set<T>(string section, string key, T value)
    {
        // Creates the section when it is missing or holds a non-object value, replacing that
        // value.
        if (!_root.TryGetPropertyValue(section, out var sectionNode) || sectionNode is not JsonObject sectionObj)
        {
            sectionObj = new JsonObject();
            _root[section] = sectionObj;
        }

        // The key is stored literally under the top-level section, so a key containing a colon is
        // not split into nested objects here, although Get would split it when reading.
        var valNode = JsonSerializer.SerializeToNode(value);
        sectionObj[key] = valNode;
    }
}
