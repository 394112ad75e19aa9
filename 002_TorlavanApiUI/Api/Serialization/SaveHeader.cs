namespace Torlavan.Api.Serialization;

/// <summary>
/// The header of a save file: what wrote it and when.
/// </summary>
public struct SaveHeader
{
    public SaveHeader()
    {
    }

    public int Version { get; set; }

    public DateTime Timestamp { get; set; }

    public string SaveName { get; set; } = string.Empty;

    public string EngineVersion { get; set; } = string.Empty;

    public ModMetadata[] Mods { get; set; } = Array.Empty<ModMetadata>();

    public long TickCount { get; set; }
}

/// <summary>
/// A mod (feature) id and version recorded in a save.
/// </summary>
public class ModMetadata
{
    public string Id { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}

/// <summary>
/// How the mods of a save differ from the active ones.
/// </summary>
public class ModMismatchInfo
{
    public ModMetadata[] MissingMods { get; set; } = Array.Empty<ModMetadata>();

    public ModMetadata[] AdditionalMods { get; set; } = Array.Empty<ModMetadata>();

    public ModVersionMismatch[] VersionMismatches { get; set; } = Array.Empty<ModVersionMismatch>();

    public bool HasIssues => MissingMods.Length > 0 || AdditionalMods.Length > 0 || VersionMismatches.Length > 0;
}

/// <summary>
/// A mod present in the save and active, at another version.
/// </summary>
public class ModVersionMismatch
{
    public string Id { get; set; } = string.Empty;

    public string SavedVersion { get; set; } = string.Empty;

    public string CurrentVersion { get; set; } = string.Empty;

    public VersionCompatibility Compatibility { get; set; }
}

/// <summary>
/// One version compared between a save and the running build (engine or core mod).
/// </summary>
public class VersionDimension
{
    public string Label { get; set; } = string.Empty;

    public string Saved { get; set; } = string.Empty;

    public string Current { get; set; } = string.Empty;

    public VersionCompatibility Verdict { get; set; }

    /// <summary>The save records no version for this dimension.</summary>
    public bool Skipped { get; set; }
}

/// <summary>
/// The compatibility of a save with the running build.
/// </summary>
public class LoadCompatibilityReport
{
    public string SaveName { get; set; } = string.Empty;

    public SaveHeader Header { get; set; } = new();

    public VersionDimension Engine { get; set; } = new();

    public VersionDimension CoreMod { get; set; } = new();

    public ModMismatchInfo Mods { get; set; } = new();

    public CompatibilitySeverity Severity { get; set; }

    public bool IsDevBuild { get; set; }

    public string SummaryReason { get; set; } = string.Empty;
}

/// <summary>
/// A component of a missing mod found while loading.
/// </summary>
public class UnknownComponentData
{
    public string SemanticId { get; set; } = string.Empty;

    public string Data { get; set; } = string.Empty;

    public DateTime SerializedAt { get; set; }
}

/// <summary>
/// The components of missing mods found by a partial load, by entity.
/// </summary>
public class PartialLoadManifest
{
    private readonly Dictionary<string, List<UnknownComponentData>> _strippedByEntity = new();

    public IReadOnlyDictionary<string, List<UnknownComponentData>> StrippedComponents => _strippedByEntity;

    public bool HasStrippedComponents => _strippedByEntity.Count > 0;

    public int TotalStrippedComponents => _strippedByEntity.Values.Sum(list => list.Count);

    public void AddStrippedComponent(string entityId, UnknownComponentData component)
    {
        if (!_strippedByEntity.TryGetValue(entityId, out var list))
        {
            list = new List<UnknownComponentData>();
            _strippedByEntity[entityId] = list;
        }

        list.Add(component);
    }

    /// <summary>One line per entity listing its stripped component ids.</summary>
    public string GetSummary()
    {
        var lines = new List<string>
        {
            $"{TotalStrippedComponents} component(s) from missing mods on {_strippedByEntity.Count} entit{(_strippedByEntity.Count == 1 ? "y" : "ies")}:"
        };
        foreach (var (entityId, components) in _strippedByEntity)
        {
            lines.Add($"  {entityId}: {string.Join(", ", components.Select(c => c.SemanticId))}");
        }

        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Raised when a save has finished writing.
/// </summary>
public class SaveCompletedEventArgs : EventArgs
{
    public string SaveName { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Raised when a load has finished; a partial load carries its manifest.
/// </summary>
public class LoadCompletedEventArgs : EventArgs
{
    public string SaveName { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }

    public PartialLoadManifest? PartialLoadManifest { get; set; }
}

/// <summary>
/// Raised when a save's mods differ from the active ones.
/// </summary>
public class ModMismatchDetectedEventArgs : EventArgs
{
    public string SaveName { get; set; } = string.Empty;

    public ModMismatchInfo MismatchInfo { get; set; } = new();
}
