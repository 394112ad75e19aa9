namespace Torlavan.Engine.Data;

/// <summary>
/// What the blueprint loader needs to know about the file being loaded: its namespace, whether
/// blueprints already in the catalog are replaced, and the namespace each blueprint came from.
/// </summary>
internal sealed class DataLoaderBlueprintContext
{
    public DataLoaderBlueprintContext(
        string currentNamespace,
        bool replaceExistingBlueprints,
        Dictionary<string, string> blueprintNamespaces)
    {
        CurrentNamespace = currentNamespace;
        ReplaceExistingBlueprints = replaceExistingBlueprints;
        BlueprintNamespaces = blueprintNamespaces;
    }

    public string CurrentNamespace { get; }

    public bool ReplaceExistingBlueprints { get; }

    /// <summary>Shared with the DataLoader; blueprint id to namespace.</summary>
    public Dictionary<string, string> BlueprintNamespaces { get; }
}
