/*
 * Writes, reads and manages save files, each holding one JSON object with three members in a fixed
 * order: a metadata header, the raw world snapshot, and the catalog's own serialized form. Saving
 * builds the header from the active features, the version provider and the world's game-time tick,
 * then streams the three parts to disk; the async path writes a temporary file and swaps it into
 * place. Loading parses the file, compares the saved header with the current versions and mods
 * through AnalyzeCompatibility, applies the mismatch policy, and then restores the catalog and the
 * world. CurrentState is the shared flag that save and load set and reset, and that the delete and
 * rename operations check before touching any file. Results reach callers through the three
 * events.
 */
using System.Linq;
using System.Text.Json;
using Friflo.Engine.ECS;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan.Api.Serialization;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Serialization;

public class SaveGameManager : ISaveGameManager {
    public event EventHandler<ModMismatchDetectedEventArgs>? ModMismatchDetected;
    public event EventHandler<SaveCompletedEventArgs>? SaveCompleted;
    public event EventHandler<LoadCompletedEventArgs>? LoadCompleted;

    private readonly string _saveDirectory;
    private readonly ICatalog _catalog;
    private readonly IFeatureManager? _featureManager;
    private readonly IReplicationManager? _replicationManager;
    private readonly ComponentRegistry? _componentRegistry;
    private readonly IVersionProvider _versionProvider;
    private readonly ISavePolicy? _savePolicy;
    /// <summary>
    /// Only SaveGameAsync takes this lock, and it waits with a zero timeout, so a second async save
    /// is rejected rather than queued. SaveGame, LoadGame and the file operations never acquire it.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Save and load set this to Saving or Loading and reset it to Inactive in their finally
    /// blocks. DeleteSave, DeleteAllSaves and RenameSave refuse to run while it is anything else.
    /// </summary>
    private SaveSessionState _currentState = SaveSessionState.Inactive;

    public SaveSessionState CurrentState { get => _currentState; private set => _currentState = value; }

    public SaveGameManager(
        string saveDirectory,
        ICatalog catalog,
        IFeatureManager? featureManager = null,
        IReplicationManager? replicationManager = null,
        ComponentRegistry? componentRegistry = null,
        IVersionProvider? versionProvider = null,
        ISavePolicy? savePolicy = null) {
        _saveDirectory = saveDirectory;
        _catalog = catalog;
        _featureManager = featureManager;
        _replicationManager = replicationManager;
        _componentRegistry = componentRegistry;
        // When no provider is passed, a default VersionProvider supplies the engine and core-mod
        // versions used in headers and compatibility checks.
        _versionProvider = versionProvider ?? new VersionProvider();
        _savePolicy = savePolicy;

        // The directory is created up front, so later File.Create and FileStream calls do not fail
        // on a missing folder.
        if (!Directory.Exists(_saveDirectory)) {
            Directory.CreateDirectory(_saveDirectory);
        }
    }

    public void SaveGame(IWorld world, string saveName) {
        // ResolveWorld accepts a World or a SafeWorld. It runs before the try, so a bad argument
        // throws without raising SaveCompleted and without changing CurrentState.
        var frifloWorld = ResolveWorld(world, nameof(world));

        try {
            CurrentState = SaveSessionState.Saving;
            var path = GetSavePath(saveName);

            var activeMods = GetActiveMods();
            var engineVersion = GetEngineVersion();
            // The tick is read from the IWorld as passed, not from the resolved inner world.
            var tickCount = GetTickCount(world);

            var header = new SaveHeader {
                Version = 1,
                Timestamp = DateTime.UtcNow,
                SaveName = saveName,
                EngineVersion = engineVersion,
                Mods = [.. activeMods],
                TickCount = tickCount
            };

            // File.Create overwrites any existing save at this path directly, whereas
            // SaveGameAsync writes to a temporary file and swaps it in.
            using var fs = File.Create(path);
            var snapshot = frifloWorld.CreateSnapshot();

            // 1. Stream the JSON start
            fs.WriteByte((byte)'{');
            // The property names and separators are written by hand, so each part must be one
            // complete JSON value for LoadGame to parse the file. RenameSave depends on the header
            // coming before the world.
            fs.Write(System.Text.Encoding.UTF8.GetBytes("\"header\":"));
            System.Text.Json.JsonSerializer.Serialize(fs, header);

            fs.WriteByte((byte)',');
            fs.Write(System.Text.Encoding.UTF8.GetBytes("\"world\":"));
            // Friflo snapshot returns raw JSON bytes
            fs.Write(snapshot.SerializedData);

            fs.WriteByte((byte)',');
            fs.Write(System.Text.Encoding.UTF8.GetBytes("\"catalog\":"));
            // The catalog writes straight into the same stream and must emit exactly one JSON
            // value for the closing brace to yield a valid object.
            _catalog.Serialize(fs);

            fs.WriteByte((byte)'}');

            OnSaveCompleted(new SaveCompletedEventArgs { SaveName = saveName, Success = true });
        } catch (Exception ex) {
            OnSaveCompleted(new SaveCompletedEventArgs { SaveName = saveName, Success = false, ErrorMessage = ex.Message });
            // The failure is reported through SaveCompleted and is also rethrown, so the caller
            // sees both.
            throw;
        } finally {
            CurrentState = SaveSessionState.Inactive;
        }
    }

    public async Task SaveGameAsync(IWorld world, string saveName, IProgress<float>? progress = null) {
        // This method takes only a World directly. A SafeWorld, which ResolveWorld would unwrap in
        // SaveGame and LoadGame, is rejected here.
        if (world is not World frifloWorld) {
            throw new ArgumentException("World must be a valid Torlavan.Engine.ECS.World", nameof(world));
        }

        // WaitAsync(0) returns false at once when another async save holds the lock. The early
        // return sits before the try, so the finally never releases a lock that was not taken, and
        // CurrentState is left as it was.
        if (!await _saveLock.WaitAsync(0)) {
            OnSaveCompleted(new SaveCompletedEventArgs { SaveName = saveName, Success = false, ErrorMessage = "Another save operation is already in progress." });
            return;
        }

        try {
            CurrentState = SaveSessionState.Saving;
            progress?.Report(0.0f);

            var path = GetSavePath(saveName);
            // The temporary file sits next to the target, so the later File.Move is a rename
            // within the same directory.
            var tempPath = path + ".tmp";

            // Capture metadata on the main thread safely first
            var activeMods = GetActiveMods();
            var engineVersion = GetEngineVersion();
            var tickCount = GetTickCount(world);

            var header = new SaveHeader {
                Version = 1,
                Timestamp = DateTime.UtcNow,
                SaveName = saveName,
                EngineVersion = engineVersion,
                Mods = [.. activeMods],
                TickCount = tickCount
            };

            // Progress runs 0, 0.1 after the header is built, 0.7 once the world bytes are
            // written, 0.9 after the worker finishes, and 1.0 after the file swap.
            progress?.Report(0.1f);

            // The snapshot is taken on the calling thread; all file I/O runs on a worker thread.
            // The header values above were captured before it started.
            var snapshot = frifloWorld.CreateSnapshot();
            await Task.Run(() => {
                // FileShare.None stops other openers from reading the temporary file while it is
                // being written. WriteThrough asks the OS to push writes through its cache.
                using var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous);

                fs.WriteByte((byte)'{');
                fs.Write(System.Text.Encoding.UTF8.GetBytes("\"header\":"));
                System.Text.Json.JsonSerializer.Serialize(fs, header);

                fs.WriteByte((byte)',');
                fs.Write(System.Text.Encoding.UTF8.GetBytes("\"world\":"));
                fs.Write(snapshot.SerializedData);

                // This report is made from inside the Task.Run delegate, on the worker thread.
                progress?.Report(0.7f);

                fs.WriteByte((byte)',');
                fs.Write(System.Text.Encoding.UTF8.GetBytes("\"catalog\":"));
                _catalog.Serialize(fs);

                fs.WriteByte((byte)'}');
                // The explicit flush pushes buffered bytes to the file before the stream is
                // disposed and the file is moved.
                fs.Flush();
            });

            progress?.Report(0.9f);

            // File.Move with two arguments throws if the destination exists, so the old save is
            // deleted first. Between the delete and the move, no file exists at the path.
            if (File.Exists(path)) {
                File.Delete(path);
            }

            File.Move(tempPath, path);

            progress?.Report(1.0f);
            OnSaveCompleted(new SaveCompletedEventArgs { SaveName = saveName, Success = true });
        } catch (IOException ioEx) {
            OnSaveCompleted(new SaveCompletedEventArgs { SaveName = saveName, Success = false, ErrorMessage = $"I/O Error: {ioEx.Message}" });
        } catch (UnauthorizedAccessException uaEx) {
            OnSaveCompleted(new SaveCompletedEventArgs { SaveName = saveName, Success = false, ErrorMessage = $"Permission Error: {uaEx.Message}" });
        } catch (Exception ex) {
            OnSaveCompleted(new SaveCompletedEventArgs { SaveName = saveName, Success = false, ErrorMessage = ex.Message });
        } finally {
            CurrentState = SaveSessionState.Inactive;
            // This is reached only after WaitAsync succeeded, so each release pairs with one
            // acquisition.
            _saveLock.Release();
        }
    }

    public void LoadGame(IWorld world, string saveName, ModMismatchAction policy = ModMismatchAction.Prompt) {
        // As in SaveGame, an invalid world throws before the try, without a LoadCompleted event.
        var frifloWorld = ResolveWorld(world, nameof(world));

        try {
            CurrentState = SaveSessionState.Loading;
            var path = GetSavePath(saveName);

            if (!File.Exists(path)) {
                // This is thrown inside the try, so LoadCompleted fires with Success false, and
                // then the catch rethrows it.
                throw new FileNotFoundException($"Save file not found: {path}");
            }

            using var fs = File.OpenRead(path);
            // JsonDocument.Parse reads the whole file into memory. The world and catalog sections
            // are later pulled out of this document as raw text.
            using var document = System.Text.Json.JsonDocument.Parse(fs);
            var root = document.RootElement;

            if (!root.TryGetProperty("header", out var headerElement)) {
                throw new InvalidDataException("Save file missing header.");
            }

            var savedHeader = System.Text.Json.JsonSerializer.Deserialize<SaveHeader>(headerElement);
            // AnalyzeCompatibility builds dictionaries keyed by mod id, so duplicate ids in the
            // saved header or among the active features throw here and fail the load.
            var report = AnalyzeCompatibility(savedHeader);

            // This checks report.Mods.HasIssues rather than report.Severity. A dev build therefore
            // changes neither this event nor the Abort decision below, and the event fires under
            // every policy.
            if (report.Mods.HasIssues) {
                OnModMismatchDetected(new ModMismatchDetectedEventArgs {
                    SaveName = saveName,
                    MismatchInfo = report.Mods
                });
            }

            // Abort refuses a save whose mods differ, before any world or catalog data is
            // touched, so the live world is unchanged.
            if (policy == ModMismatchAction.Abort && report.Mods.HasIssues) {
                OnLoadCompleted(new LoadCompletedEventArgs {
                    SaveName = saveName,
                    Success = false,
                    ErrorMessage = "Load aborted by policy (ModMismatchAction.Abort)."
                });
                return;
            }

            // The world and catalog sections are checked only after the Abort decision. A save
            // aborted by policy is reported as aborted even if these sections are missing.
            if (!root.TryGetProperty("world", out var worldElement)) {
                throw new InvalidDataException("Save file missing world data.");
            }

            if (!root.TryGetProperty("catalog", out var catalogElement)) {
                throw new InvalidDataException("Save file missing catalog data.");
            }

            // The catalog's raw JSON is re-encoded into a MemoryStream because Deserialize reads
            // from a stream.
            var catalogBytes = System.Text.Encoding.UTF8.GetBytes(catalogElement.GetRawText());
            using var catalogStream = new MemoryStream(catalogBytes);
            // The catalog is restored before the world. If RestoreSnapshot then throws, the
            // catalog has already been replaced.
            _catalog.Deserialize(catalogStream);

            var snapshot = new WorldSnapshot { SerializedData = System.Text.Encoding.UTF8.GetBytes(worldElement.GetRawText()) };
            frifloWorld.RestoreSnapshot(snapshot);

            PartialLoadManifest? partialManifest = null;

            // Only Partial builds a manifest. Any policy other than Abort loads the full world,
            // and PartialLoadManifest stays null for them.
            if (policy == ModMismatchAction.Partial) {
                partialManifest = StripOrphanComponents(frifloWorld, savedHeader.Mods ?? []);
            }

            // Ensure replication caches are invalidated after load, regardless of policy applied
            _replicationManager?.ClearCache();

            OnLoadCompleted(new LoadCompletedEventArgs {
                SaveName = saveName,
                Success = true,
                PartialLoadManifest = partialManifest
            });
        } catch (Exception ex) {
            OnLoadCompleted(new LoadCompletedEventArgs { SaveName = saveName, Success = false, ErrorMessage = ex.Message });
            // As in SaveGame, the failure is both reported through the event and rethrown.
            throw;
        } finally {
            CurrentState = SaveSessionState.Inactive;
        }
    }

    /// <summary>
    /// This is an iterator, so no file is read until the result is enumerated. Files that cannot be
    /// opened or parsed, or that lack a header, are silently skipped.
    /// </summary>
    public IEnumerable<SaveHeader> ListSaves() {
        if (!Directory.Exists(_saveDirectory)) {
            yield break;
        }

        foreach (var file in Directory.GetFiles(_saveDirectory, "*.json")) {
            SaveHeader? saveHeader = null;
            try {
                using var fs = File.OpenRead(file);
                using var document = System.Text.Json.JsonDocument.Parse(fs);
                if (document.RootElement.TryGetProperty("header", out var headerEl)) {
                    saveHeader = System.Text.Json.JsonSerializer.Deserialize<SaveHeader>(headerEl);
                }
            } catch { }

            if (saveHeader != null) {
                // SaveHeader is a value type, so .Value unwraps the nullable set above.
                yield return saveHeader.Value;
            }
        }
    }

    /// <summary>
    /// Returns false while a save or load is running, when no file exists at the sanitized path, or
    /// when the delete throws.
    /// </summary>
    public bool DeleteSave(string saveName) {
        if (CurrentState != SaveSessionState.Inactive) {
            return false;
        }

        var path = GetSavePath(saveName);
        if (!File.Exists(path)) {
            return false;
        }

        try {
            File.Delete(path);
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Every .json file in the directory is deleted, whether or not it holds a header. Temporary
    /// files from SaveGameAsync end in .json.tmp and are not matched. The count covers only
    /// deletions that succeeded.
    /// </summary>
    public int DeleteAllSaves() {
        if (CurrentState != SaveSessionState.Inactive) {
            return 0;
        }

        if (!Directory.Exists(_saveDirectory)) {
            return 0;
        }

        var count = 0;
        foreach (var file in Directory.GetFiles(_saveDirectory, "*.json")) {
            try {
                File.Delete(file);
                count++;
            } catch { }
        }
        return count;
    }

    public bool RenameSave(string oldName, string newName) {
        if (CurrentState != SaveSessionState.Inactive) {
            return false;
        }

        var oldPath = GetSavePath(oldName);
        var newPath = GetSavePath(newName);

        // Renaming never overwrites: an existing target, or a missing source, returns false
        // without touching either file.
        if (!File.Exists(oldPath) || File.Exists(newPath)) {
            return false;
        }

        try {
            File.Move(oldPath, newPath);
            try {
                var content = File.ReadAllText(newPath);
                // JsonSerializer.Serialize yields a quoted, escaped JSON string, and default
                // options write compact name:value pairs with no spaces, matching how the header
                // was saved. For example, oldName Run 1 gives "SaveName":"Run 1".
                var targetOld = $"\"SaveName\":{JsonSerializer.Serialize(oldName)}";
                var targetNew = $"\"SaveName\":{JsonSerializer.Serialize(newName)}";
                // The replacement is limited to the text from "header" up to the first "world", so
                // matching text inside world or catalog data is left alone.
                var headerIndex = content.IndexOf("\"header\"", StringComparison.Ordinal);
                if (headerIndex >= 0) {
                    var worldIndex = content.IndexOf("\"world\"", StringComparison.Ordinal);
                    if (worldIndex > headerIndex) {
                        var headerPart = content[headerIndex..worldIndex];
                        var replacedHeader = headerPart.Replace(targetOld, targetNew);
                        // string.Replace returns the same instance when nothing matched, so the
                        // file is rewritten only when the header actually contained the old name.
                        if (!ReferenceEquals(headerPart, replacedHeader)) {
                            content = content[..headerIndex] + replacedHeader + content[worldIndex..];
                            File.WriteAllText(newPath, content);
                        }
                    }
                }
            } catch { }
            // The rename counts as a success once the move has happened, even if the header
            // rewrite above failed and the file still carries the old SaveName.
            return true;
        } catch {
            return false;
        }
    }

    public LoadCompatibilityReport AnalyzeCompatibility(SaveHeader header) {
        // A header with null Mods is treated as saving no mods, so every active mod shows up as
        // additional.
        var mods = ValidateModCompatibility(header.Mods ?? []);

        var engine = BuildDimension(
            label: "Engine",
            saved: header.EngineVersion,
            current: _versionProvider.EngineVersion);

        // Find a mod with id "torlavan4x.core" to stand in for the core-mod dimension.
        var savedCoreModVersion = (header.Mods ?? [])
            .FirstOrDefault(m => string.Equals(m.Id, "torlavan4x.core", StringComparison.OrdinalIgnoreCase))
            ?.Version ?? string.Empty;

        var coreMod = BuildDimension(
            label: "Core Mod",
            saved: savedCoreModVersion,
            current: _versionProvider.CoreModVersion);

        // Severity is the highest rank among engine, core mod and per-mod results, for example
        // engine Info, core mod Warning and one Breaking mod give Critical.
        var severity = WorstSeverity(engine, coreMod, mods);

        // Without a save policy, the dev-build override is off.
        var isDevBuild = _savePolicy?.IsDevBuild ?? false;
        if (isDevBuild) {
            // The dev-build bypass is authoritative: every mismatch is muted.
            severity = CompatibilitySeverity.DevBuildBypassed;
        }

        return new LoadCompatibilityReport {
            SaveName = header.SaveName,
            Header = header,
            Engine = engine,
            CoreMod = coreMod,
            Mods = mods,
            Severity = severity,
            IsDevBuild = isDevBuild,
            SummaryReason = BuildSummaryReason(severity, engine, coreMod, mods)
        };
    }


    /// <summary>
    /// Null versions are normalized to empty. An empty saved version marks the dimension as skipped
    /// with an Unknown verdict, so it adds no severity.
    /// </summary>
    private static VersionDimension BuildDimension(
        string label, string saved, string current) {

        var dim = new VersionDimension {
            Label = label,
            Saved = saved ?? string.Empty,
            Current = current ?? string.Empty
        };

        if (string.IsNullOrEmpty(dim.Saved)) {
            dim.Skipped = true;
            dim.Verdict = VersionCompatibility.Unknown;
            return dim;
        }

        // SemVerHelper decides the verdict only when a saved version exists. The current version
        // may still be empty.
        dim.Verdict = SemVerHelper.Compare(dim.Saved, dim.Current);
        return dim;
    }

    private static CompatibilitySeverity WorstSeverity(
        VersionDimension engine,
        VersionDimension coreMod,
        ModMismatchInfo mods) {

        var worst = CompatibilitySeverity.None;

        worst = MaxSeverity(worst, DimensionSeverity(engine));
        worst = MaxSeverity(worst, DimensionSeverity(coreMod));

        // A missing mod raises the result to at least Warning, while an extra active mod raises it
        // only to Info.
        if (mods.MissingMods.Length > 0) {
            worst = MaxSeverity(worst, CompatibilitySeverity.Warning);
        }

        if (mods.AdditionalMods.Length > 0) {
            worst = MaxSeverity(worst, CompatibilitySeverity.Info);
        }

        foreach (var m in mods.VersionMismatches) {
            var sev = m.Compatibility switch {
                VersionCompatibility.Compatible => CompatibilitySeverity.Info,
                VersionCompatibility.Breaking => CompatibilitySeverity.Critical,
                VersionCompatibility.OlderButCompatible => CompatibilitySeverity.Warning,
                _ => CompatibilitySeverity.Info
            };
            worst = MaxSeverity(worst, sev);
        }

        return worst;
    }

    /// <summary>
    /// Identical version strings give None regardless of the verdict. An Unknown verdict on
    /// differing strings falls to the default arm and counts as Info.
    /// </summary>
    private static CompatibilitySeverity DimensionSeverity(VersionDimension dim) {
        if (dim.Skipped) {
            return CompatibilitySeverity.None;
        }

        if (string.Equals(dim.Saved, dim.Current, StringComparison.Ordinal)) {
            return CompatibilitySeverity.None;
        }

        return dim.Verdict switch {
            VersionCompatibility.Compatible => CompatibilitySeverity.Info,
            VersionCompatibility.Breaking => CompatibilitySeverity.Critical,
            VersionCompatibility.OlderButCompatible => CompatibilitySeverity.Warning,
            _ => CompatibilitySeverity.Info
        };
    }

    /// <summary>
    /// On equal rank, the first argument is kept.
    /// </summary>
    private static CompatibilitySeverity MaxSeverity(
        CompatibilitySeverity a, CompatibilitySeverity b) => Rank(b) > Rank(a) ? b : a;

    /// <summary>
    /// DevBuildBypassed ranks above Critical. Any value not listed ranks 0, like None.
    /// </summary>
    private static int Rank(CompatibilitySeverity s) => s switch {
        CompatibilitySeverity.DevBuildBypassed => 4,
        CompatibilitySeverity.Critical => 3,
        CompatibilitySeverity.Warning => 2,
        CompatibilitySeverity.Info => 1,
        CompatibilitySeverity.None => 0,
        _ => 0
    };

    /// <summary>
    /// The reasons are tried in a fixed priority: dev build, no issues, first missing mod, core
    /// mod, engine, first version mismatch, first additional mod, then a generic fallback. Only one
    /// cause is named even when several apply.
    /// </summary>
    private static string BuildSummaryReason(
        CompatibilitySeverity severity,
        VersionDimension engine,
        VersionDimension coreMod,
        ModMismatchInfo mods) {

        if (severity == CompatibilitySeverity.DevBuildBypassed) {
            return "Development build: version checks bypassed.";
        }

        if (severity == CompatibilitySeverity.None) {
            return "Versions match.";
        }

        if (mods.MissingMods.Length > 0) {
            return $"Missing mod: {mods.MissingMods[0].Id} ({mods.MissingMods[0].Version}).";
        }

        // A core mod counts as differing either from its verdict or, when not skipped, from any
        // ordinal string difference, so a Compatible verdict with changed text still produces this
        // message.
        if (coreMod.Verdict is VersionCompatibility.Breaking or VersionCompatibility.OlderButCompatible
            || (!coreMod.Skipped && !string.Equals(coreMod.Saved, coreMod.Current, StringComparison.Ordinal))) {
            return $"Core mod differs: {coreMod.Saved} → {coreMod.Current}.";
        }

        if (engine.Verdict is VersionCompatibility.Breaking or VersionCompatibility.OlderButCompatible
            || (!engine.Skipped && !string.Equals(engine.Saved, engine.Current, StringComparison.Ordinal))) {
            return $"Engine differs: {engine.Saved} → {engine.Current}.";
        }

        if (mods.VersionMismatches.Length > 0) {
            var m = mods.VersionMismatches[0];
            return $"Mod '{m.Id}' differs: {m.SavedVersion} → {m.CurrentVersion}.";
        }

        if (mods.AdditionalMods.Length > 0) {
            return $"Additional mod: {mods.AdditionalMods[0].Id} ({mods.AdditionalMods[0].Version}).";
        }

        return "Version differences detected.";
    }

    /// <summary>
    /// ToDictionary throws on a duplicate mod id in either list. Versions are compared as plain
    /// strings, so 1.0 and 1.0.0 count as a mismatch.
    /// </summary>
    private ModMismatchInfo ValidateModCompatibility(ModMetadata[] savedMods) {
        var currentMods = GetActiveMods().ToDictionary(m => m.Id, m => m);
        var savedModsDict = savedMods.ToDictionary(m => m.Id, m => m);

        var additionalMods = currentMods.Values
            .Where(m => !savedModsDict.ContainsKey(m.Id))
            .ToArray();

        var missingMods = savedModsDict.Values
            .Where(m => !currentMods.ContainsKey(m.Id))
            .ToArray();

        var versionMismatches = new List<ModVersionMismatch>();
        foreach (var (id, savedMod) in savedModsDict) {
            if (currentMods.TryGetValue(id, out var currentMod) && currentMod.Version != savedMod.Version) {
                var compat = VersionCompatibility.Unknown;
                // Classification order matters: IsCompatible is tried first, then IsOlderVersion,
                // and anything else is Breaking. The initial Unknown is always overwritten.
                if (SemVerHelper.IsCompatible(savedMod.Version, currentMod.Version)) {
                    compat = VersionCompatibility.Compatible;
                } else if (SemVerHelper.IsOlderVersion(savedMod.Version, currentMod.Version)) {
                    compat = VersionCompatibility.OlderButCompatible;
                } else {
                    compat = VersionCompatibility.Breaking;
                }

                versionMismatches.Add(new ModVersionMismatch {
                    Id = id,
                    SavedVersion = savedMod.Version,
                    CurrentVersion = currentMod.Version,
                    Compatibility = compat
                });
            }
        }

        return new ModMismatchInfo {
            AdditionalMods = additionalMods,
            MissingMods = missingMods,
            VersionMismatches = versionMismatches.ToArray()
        };
    }

    /// <summary>
    /// With no feature manager, the list is empty, so saves record no mods, and on load every saved
    /// mod is reported as missing.
    /// </summary>
    private List<ModMetadata> GetActiveMods() {
        var mods = new List<ModMetadata>();
        if (_featureManager != null) {
            foreach (var feature in _featureManager.GetActiveFeatures()) {
                mods.Add(new ModMetadata { Id = feature.Id, Version = feature.Version });
            }
        }
        return mods;
    }

    private string GetEngineVersion() {
        return _versionProvider.EngineVersion;
    }

    private long GetTickCount(IWorld world) {
        var tickCount = 0L;
        // The callback overwrites tickCount for each matching entity, so with several game-time
        // components the last one visited wins. With none, the result is 0.
        world.ForEach<GameTimeComponent>((EntityId id, ref GameTimeComponent gt) => {
            tickCount = gt.Ticks;
        });

        return tickCount;
    }

    private static World ResolveWorld(IWorld world, string paramName) {
        return world switch {
            World frifloWorld => frifloWorld,
            SafeWorld safeWorld => safeWorld.InnerWorld,
            _ => throw new ArgumentException("World must be a valid Torlavan.Engine.ECS.World", paramName)
        };
    }

    private string GetSavePath(string saveName) {
        // Splitting on invalid filename characters and joining with underscores replaces each of
        // them, for example a/b becomes a_b. Distinct names such as a/b and a_b then map to the
        // same file.
        var safeName = string.Join("_", saveName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(_saveDirectory, safeName + ".json");
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be parsed, or has no header.
    /// </summary>
    public SaveHeader? InspectSaveHeader(string saveName) {
        var path = GetSavePath(saveName);
        if (!File.Exists(path)) {
            return null;
        }

        try {
            using var fs = File.OpenRead(path);
            using var document = JsonDocument.Parse(fs);
            if (document.RootElement.TryGetProperty("header", out var headerElement)) {
                return JsonSerializer.Deserialize<SaveHeader>(headerElement);
            }
        } catch { }

        return null;
    }

    /// <summary>
    /// Returns null when the feature manager or component registry is absent, when no saved mod is
    /// missing now, or when no component was recorded.
    /// </summary>
    private PartialLoadManifest? StripOrphanComponents(World world, ModMetadata[] savedMods) {
        if (_featureManager is null || _componentRegistry is null) {
            return null;
        }

        var manifest = new PartialLoadManifest();
        var currentModIds = new HashSet<string>(_featureManager.GetActiveFeatures().Select(m => m.Id));
        // Orphaned mods are those in the save but not among the active features. For example,
        // saved {a, b} with active {b, c} gives {a}.
        var orphanedModIds = new HashSet<string>(savedMods.Select(m => m.Id)).Except(currentModIds).ToHashSet();

        if (orphanedModIds.Count == 0) {
            return null;
        }

        foreach (var entity in world.Store.Entities) {
            foreach (var component in ComponentBridge.EnumeratePublicComponents(entity)) {
                var componentType = component.GetType();
                var semanticKey = _componentRegistry.GetKey(componentType);

                // Component types the registry has no key for are never recorded.
                if (string.IsNullOrEmpty(semanticKey)) {
                    continue;
                }

                var modId = ExtractModIdFromType(componentType);
                if (modId != null && orphanedModIds.Contains(modId)) {
                    // Each match is added to the manifest under the entity id as a string. Nothing
                    // in this loop removes the component from the entity.
                    manifest.AddStrippedComponent(entity.Id.ToString(), new UnknownComponentData {
                        SemanticId = semanticKey,
                        Data = $"Component {componentType.Name} from missing mod {modId}",
                        SerializedAt = DateTime.UtcNow
                    });
                }
            }
        }

        return manifest.HasStrippedComponents ? manifest : null;
    }

    /// <summary>
    /// The mod id is the namespace's first segment, for example Foo.Bar.Baz gives Foo, and a
    /// namespace with no dot is returned whole. A type without a namespace yields null and is never
    /// matched.
    /// </summary>
    private static string? ExtractModIdFromType(Type componentType) {
        var namespaceName = componentType.Namespace;
        if (string.IsNullOrEmpty(namespaceName)) {
            return null;
        }

        var firstDot = namespaceName.IndexOf('.');
        return firstDot > 0 ? namespaceName.Substring(0, firstDot) : namespaceName;
    }

    /// <summary>
    /// These virtual hooks let a subclass intercept events. Handlers run synchronously inside the
    /// save or load call that raised them.
    /// </summary>
    protected virtual void OnModMismatchDetected(ModMismatchDetectedEventArgs e) {
        ModMismatchDetected?.Invoke(this, e);
    }

    protected virtual void OnSaveCompleted(SaveCompletedEventArgs e) {
        SaveCompleted?.Invoke(this, e);
    }

    protected virtual void OnLoadCompleted(LoadCompletedEventArgs e) {
        LoadCompleted?.Invoke(this, e);
    }
}
