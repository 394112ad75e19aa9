using System.Reflection;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Government.Data;

/// <summary>
/// Read-only, lazily loaded list of the government types in Assets/Data/government_types.json
/// beside the module assembly.
/// </summary>
public static class GovernmentTypeRegistry
{
    private const string FileName = "government_types.json";

    private static readonly object SyncRoot = new();
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static IReadOnlyList<GovernmentTypeDefinition>? _entries;

    /// <summary>All government types in file order.</summary>
    public static IReadOnlyList<GovernmentTypeDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries!;
    }

    public static bool TryGetById(int id, out GovernmentTypeDefinition? definition)
    {
        definition = GetAll().FirstOrDefault(entry => entry.Id == id);
        return definition is not null;
    }

    public static void Initialize() => EnsureLoaded();

    /// <summary>
    /// A missing file, bad JSON or a null document throws, so broken data is seen at the first use.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_entries is not null)
            return;

        lock (SyncRoot)
        {
            if (_entries is not null)
                return;

            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                            ?? throw new InvalidOperationException("Unable to resolve asset directory.");
            using var stream = File.OpenRead(Path.Combine(directory, "Assets", "Data", FileName));
            _entries = JsonSerializer.Deserialize<List<GovernmentTypeDefinition>>(stream, SerializerOptions)
                       ?? throw new InvalidOperationException($"Failed to deserialize asset '{FileName}'.");
        }
    }
}
