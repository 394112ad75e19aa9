/*
 * Persists world snapshots as named binary files in one directory, and also keeps unnamed
 * in-memory copies addressed by generated handles. Save writes a fixed header followed by the
 * entity ids and the raw serialized bytes, and Load reads the same sequence back, so the two must
 * change together. Every name passes through SanitizeName before it becomes a file path. After
 * construction, all file and dictionary access runs under one shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavan.Api.Serialization;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft;

public sealed class FixtureStore : IFixtureStore
{
    /// <summary>
    /// Resolved once for the type: a non-blank TORLAVAN_FIXTURE_DIR environment value wins,
    /// otherwise a fixtures folder beside the application binaries.
    /// </summary>
    private static readonly string DefaultDirectory = ResolveDefaultDirectory();

    private const string FileExtension = ".fixture";

    /// <summary>
    /// Header marker that Save writes first; Load returns null for any file whose first four bytes
    /// differ.
    /// </summary>
    private const int Magic = unchecked((int)0x46583450);
    private const int FormatVersion = 1;

    private readonly string _directory;
    private readonly Dictionary<string, WorldSnapshot> _transient = new();
    private readonly object _lock = new();
    /// <summary>
    /// Incremented only under _lock, so handles run snap-1, snap-2 and so on without repeats within
    /// one store.
    /// </summary>
    private int _transientCounter;

    /// <summary>
    /// Creates the target directory eagerly, so a missing folder never surfaces later as a failed
    /// Save.
    /// </summary>
    public FixtureStore(string? directory = null)
    {
        _directory = directory ?? DefaultDirectory;
        Directory.CreateDirectory(_directory);
    }

    public string DirectoryPath => _directory;

    /// <summary>
    /// FileMode.Create overwrites any existing fixture with the same sanitized name, and only the
    /// clone taken here is written.
    /// </summary>
    public void Save(string name, WorldSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Fixture name must not be empty.", nameof(name));
        ArgumentNullException.ThrowIfNull(snapshot);

        // Distinct names can collide here: "maps/test" and "maps\test" both become maps_test and
        // share one file.
        var safeName = SanitizeName(name);
        var path = GetPath(safeName);
        var clone = snapshot.Clone();
        lock (_lock)
        {
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new BinaryWriter(stream);
            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write(clone.EntityCount);
            writer.Write(clone.CreatedAt.ToBinary());

            // A null ids array or data array is stored as a zero-length block, so a round trip
            // through Load yields empty arrays rather than null.
            var ids = clone.EntityIds ?? Array.Empty<int>();
            writer.Write(ids.Length);
            foreach (var id in ids)
                writer.Write(id);

            var data = clone.SerializedData ?? Array.Empty<byte>();
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    /// <summary>
    /// Returns null for a blank name, a missing file, a wrong header marker or an IOException.
    /// </summary>
    public WorldSnapshot? Load(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var safeName = SanitizeName(name);
        var path = GetPath(safeName);

        lock (_lock)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(stream);

                if (reader.ReadInt32() != Magic)
                    return null;
                // The format version is read and discarded to keep the reader aligned with the
                // fields that follow.
                reader.ReadInt32();
                var entityCount = reader.ReadInt32();
                var createdAt = DateTime.FromBinary(reader.ReadInt64());

                var idCount = reader.ReadInt32();
                var ids = new int[idCount];
                for (int i = 0; i < idCount; i++)
                    ids[i] = reader.ReadInt32();

                var dataLength = reader.ReadInt32();
                var data = reader.ReadBytes(dataLength);
                return new WorldSnapshot
                {
                    EntityCount = entityCount,
                    CreatedAt = createdAt,
                    EntityIds = ids,
                    SerializedData = data
                };
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Returns the sanitized base names of .fixture files in sorted order, which may differ from
    /// the names that were passed to Save. An absent directory yields an empty list.
    /// </summary>
    public IReadOnlyList<string> List()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_directory))
                return Array.Empty<string>();

            return Directory
                .GetFiles(_directory, "*" + FileExtension)
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n)
                .ToArray()!;
        }
    }

    public bool Delete(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var safeName = SanitizeName(name);
        var path = GetPath(safeName);
        lock (_lock)
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
    }

    /// <summary>
    /// Keeps a clone in memory only: nothing here writes it to disk, and Delete does not remove it.
    /// </summary>
    public string SaveTransient(WorldSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_lock)
        {
            var handle = $"snap-{++_transientCounter}";
            _transient[handle] = snapshot.Clone();
            return handle;
        }
    }

    /// <summary>
    /// Returns the result of Clone on the stored snapshot rather than the stored instance. An empty
    /// or unknown handle yields null.
    /// </summary>
    public WorldSnapshot? LoadTransient(string handle)
    {
        if (string.IsNullOrEmpty(handle))
            return null;
        lock (_lock)
            return _transient.TryGetValue(handle, out var snap) ? snap.Clone() : null;
    }

    private string GetPath(string safeName) => Path.Combine(_directory, safeName + FileExtension);

    /// <summary>
    /// Splits on the platform's invalid file-name characters and rejoins with underscores, then
    /// replaces both slash kinds whatever the platform. A result that trims to nothing becomes
    /// "unnamed".
    /// </summary>
    private static string SanitizeName(string name)
    {
        var sanitized = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        sanitized = sanitized.Replace('/', '_').Replace('\\', '_').Trim();
        return sanitized.Length > 0 ? sanitized : "unnamed";
    }

    private static string ResolveDefaultDirectory()
    {
        var overridePath = Environment.GetEnvironmentVariable("TORLAVAN_FIXTURE_DIR");
        if (!string.IsNullOrWhiteSpace(overridePath))
            return overridePath;
        return Path.Combine(AppContext.BaseDirectory, "fixtures");
    }
}
