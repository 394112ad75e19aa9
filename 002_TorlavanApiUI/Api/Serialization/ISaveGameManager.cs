namespace Torlavan.Api.Serialization;

/// <summary>
/// Saves and loads the world and catalog, and checks a save against the running versions.
/// </summary>
public interface ISaveGameManager
{
    event EventHandler<ModMismatchDetectedEventArgs>? ModMismatchDetected;

    event EventHandler<SaveCompletedEventArgs>? SaveCompleted;

    event EventHandler<LoadCompletedEventArgs>? LoadCompleted;

    SaveSessionState CurrentState { get; }

    void SaveGame(IWorld world, string saveName);

    Task SaveGameAsync(IWorld world, string saveName, IProgress<float>? progress = null);

    /// <summary>Loads the save; <paramref name="policy"/> decides what a mod mismatch does.</summary>
    void LoadGame(IWorld world, string saveName, ModMismatchAction policy = ModMismatchAction.Prompt);

    IEnumerable<SaveHeader> ListSaves();

    bool DeleteSave(string saveName);

    int DeleteAllSaves();

    bool RenameSave(string oldName, string newName);

    LoadCompatibilityReport AnalyzeCompatibility(SaveHeader header);

    SaveHeader? InspectSaveHeader(string saveName);
}

/// <summary>
/// Whether a save or a load is running.
/// </summary>
public enum SaveSessionState
{
    Inactive,
    Saving,
    Loading,
}

/// <summary>
/// What a load does when the save's mods differ from the active ones. The actions are three; the
/// other names are synonyms of them, chosen by what they mean.
/// </summary>
public enum ModMismatchAction
{
    /// <summary>Load everything; the mismatch is only reported.</summary>
    Prompt = 0,

    /// <summary>Refuse the load.</summary>
    Abort = 1,

    /// <summary>Load, and list the components of missing mods in a <see cref="PartialLoadManifest"/>.</summary>
    Partial = 2,

    /// <summary>Load, validating: a mismatch refuses the load as an error.</summary>
    Error = Abort,
    RemoveMissingData = Partial,
    SafeMode = Partial,
}

/// <summary>
/// How a saved version relates to the running one.
/// </summary>
public enum VersionCompatibility
{
    Unknown,
    Compatible,
    OlderButCompatible,
    Breaking,
}

/// <summary>
/// How serious the version differences of a save are, lowest first.
/// </summary>
public enum CompatibilitySeverity
{
    None,
    Info,
    Warning,
    Critical,

    /// <summary>A dev build loads any save; every difference is muted.</summary>
    DevBuildBypassed,
}

/// <summary>
/// The serialized entities of a world at one moment.
/// </summary>
public class WorldSnapshot
{
    public byte[] SerializedData { get; set; } = Array.Empty<byte>();

    public DateTime CreatedAt { get; set; }

    public int EntityCount { get; set; }

    public int[] EntityIds { get; set; } = Array.Empty<int>();

    /// <summary>A copy that shares no arrays with this snapshot.</summary>
    public WorldSnapshot Clone() => new()
    {
        SerializedData = (byte[])SerializedData.Clone(),
        CreatedAt = CreatedAt,
        EntityCount = EntityCount,
        EntityIds = (int[])EntityIds.Clone(),
    };
}

/// <summary>
/// Turns values into text and back.
/// </summary>
public interface ISerializer
{
    string Serialize<T>(T value);

    string Serialize(object value, Type valueType);

    T Deserialize<T>(string json);

    object Deserialize(string json, Type targetType);
}
