namespace Torlavan.Engine.Data;

/// <summary>
/// What the registry loader needs to know about the file being loaded: its namespace, its path,
/// and where each registry id was first seen during this reload.
/// </summary>
internal sealed class DataLoaderRegistryContext
{
    public DataLoaderRegistryContext(
        string currentNamespace,
        string? currentFilePath,
        Dictionary<(Type, string), (string raw, string? file)> seenRegistryIds)
    {
        CurrentNamespace = currentNamespace;
        CurrentFilePath = currentFilePath;
        SeenRegistryIds = seenRegistryIds;
    }

    public string CurrentNamespace { get; }

    public string? CurrentFilePath { get; }

    /// <summary>Shared with the DataLoader; keyed by registry type and normalized id.</summary>
    public Dictionary<(Type, string), (string raw, string? file)> SeenRegistryIds { get; }
}
