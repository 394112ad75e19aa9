using System.Reflection;
using Torlavan.Api;
using Torlavan.Api.Data;

namespace Torlavan.Engine.Data;

/// <summary>
/// Manages per-file binary caches for reference registries in the data pipeline.
/// Reference registries (implementing IBinaryCacheable&lt;T&gt;) are cached to .cache/ subdirectory
/// as .bin files with source timestamp validation.
/// </summary>
internal sealed class DataLoaderBinaryCache
{
    /// <summary>
    /// Written first in every cache file; a mismatch means the file is not in this format and is
    /// rejected.
    /// </summary>
    private const uint Magic = 0x31435350; // "PSC1"
    private readonly IGameLogger _logger;
    private readonly string _cacheRoot;
    private readonly HashSet<string> _validCacheFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="logger">Game logger for diagnostic output.</param>
    /// <param name="assetsRoot">Root assets directory containing the .cache/ subdirectory.</param>
    public DataLoaderBinaryCache(IGameLogger logger, string assetsRoot)
    {
        _logger = logger;
        _cacheRoot = Path.Combine(assetsRoot, ".cache");
    }

    /// <summary>
    /// Attempts to load a registry from its binary cache file.
    /// Returns true if the cache was valid and loaded successfully.
    /// Validates that the source file's last-write timestamp matches the cache header.
    /// </summary>
    /// <param name="sourceFilePath">Path to the source YAML file.</param>
    /// <param name="template">Template for the file (contains RegistryType).</param>
    /// <param name="ns">Addon namespace.</param>
    /// <param name="registry">Registry to populate from cache.</param>
    /// <returns>True if cache was valid and loaded; false if fallback to YAML parsing needed.</returns>
    public bool TryLoad(string sourceFilePath, MappingTemplate template, string ns,
        IGameRegistry registry)
    {
        if (string.IsNullOrEmpty(template.RegistryType)) return false;

        // Type.GetType only resolves names in the calling assembly or mscorlib unless
        // assembly-qualified, hence the scan of loaded assemblies.
        var type = Type.GetType(template.RegistryType);
        if (type == null)
        {
            // The first assembly defining the name wins; assemblies not yet loaded are never
            // searched.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = asm.GetType(template.RegistryType);
                if (type != null) break;
            }
        }

        if (type == null) return false;

        var cacheableInterface = type.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IBinaryCacheable<>));

        if (cacheableInterface == null) return false;

        var cachePath = GetCachePath(sourceFilePath);
        // Registered before the existence check, so a cache that is missing or rejected below
        // still survives Cleanup when TryWrite recreates it at the same path.
        _validCacheFiles.Add(cachePath);

        if (!File.Exists(cachePath)) return false;

        try
        {
            var sourceTimestamp = File.GetLastWriteTimeUtc(sourceFilePath);

            using var stream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream);

            var magic = reader.ReadUInt32();
            if (magic != Magic) return false;

            var cachedTimestamp = reader.ReadInt64();
            // The header stores DateTime ticks of the source's UTC last-write time; any
            // difference, earlier or later, rejects the cache rather than comparing by age.
            if (cachedTimestamp != sourceTimestamp.Ticks) return false;

            var itemCount = reader.ReadInt32();

            var readMethod = type.GetMethod("ReadBinary", BindingFlags.Static | BindingFlags.Public);
            if (readMethod == null) return false;

            var registryGetMethod = registry.GetType().GetMethod("Get", Type.EmptyTypes);
            if (registryGetMethod == null) return false;

            // The registry's parameterless generic Get is closed over the item type to reach the
            // typed registry that exposes Add.
            var typedRegistry = registryGetMethod.MakeGenericMethod(type).Invoke(registry, null);
            if (typedRegistry == null) return false;

            var addInternalMethod = typedRegistry.GetType().GetMethod("Add", [type]);
            if (addInternalMethod == null) return false;

            // Every item is read before any is added, so a file that fails partway through leaves
            // nothing in the registry when false is returned.
            var items = new List<object>();
            for (var i = 0; i < itemCount; i++)
            {
                // ReadBinary is called once per item on the shared reader, so it must consume
                // exactly what WriteBinary produced or every later item misaligns; a null result
                // skips the Add but still counts toward itemCount.
                var item = readMethod.Invoke(null, [reader]);
                if (item != null)
                {
                    items.Add(item);
                }
            }

            foreach (var item in items)
            {
                addInternalMethod.Invoke(typedRegistry, [item]);
            }

            _logger.Debug("BinaryCache", $"Loaded {itemCount} {type.Name} items from cache");
            return true;
        }
        catch (Exception ex)
        {
            // Any read error, including a truncated file, degrades to a reparse instead of
            // propagating.
            _logger.Warn("BinaryCache", $"Cache read failed for {Path.GetFileName(sourceFilePath)}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Writes a registry to its binary cache file if it implements IBinaryCacheable&lt;T&gt;.
    /// Silently skips if the registry type doesn't implement the interface or has no items.
    /// Stores source file timestamp in header for validation on next load.
    /// </summary>
    /// <param name="sourceFilePath">Path to the source YAML file.</param>
    /// <param name="template">Template for the file (contains RegistryType).</param>
    /// <param name="registry">Registry containing items to cache.</param>
    public void TryWrite(string sourceFilePath, MappingTemplate template, IGameRegistry registry)
    {
        if (string.IsNullOrEmpty(template.RegistryType)) return;

        var type = Type.GetType(template.RegistryType);
        if (type == null)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = asm.GetType(template.RegistryType);
                if (type != null) break;
            }
        }

        if (type == null) return;

        var cacheableInterface = type.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IBinaryCacheable<>));

        if (cacheableInterface == null) return;

        try
        {
            var registryGetMethod = registry.GetType().GetMethod("Get", Type.EmptyTypes);
            if (registryGetMethod == null) return;

            var typedRegistry = registryGetMethod.MakeGenericMethod(type).Invoke(registry, null);
            if (typedRegistry == null) return;

            var getAllMethod = typedRegistry.GetType().GetMethod("GetAll", Type.EmptyTypes);
            if (getAllMethod == null) return;

            var items = ((System.Collections.IEnumerable)getAllMethod.Invoke(typedRegistry, null)!)
                .Cast<object>().ToList();

            // An empty registry writes nothing, so its source always falls back to parsing, and
            // any older cache file is left unless Cleanup removes it.
            if (items.Count == 0) return;

            var writeMethod = type.GetMethod("WriteBinary", BindingFlags.Static | BindingFlags.Public);
            if (writeMethod == null) return;

            var cachePath = GetCachePath(sourceFilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);

            var sourceTimestamp = File.GetLastWriteTimeUtc(sourceFilePath);

            // FileMode.Create truncates any existing cache; if WriteBinary throws below, a partial
            // file remains, with a header whose count exceeds the items written.
            using var stream = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new BinaryWriter(stream);

            writer.Write(Magic);
            // Must be written in the same order TryLoad reads: magic, ticks, count, then the
            // items.
            writer.Write(sourceTimestamp.Ticks);
            writer.Write(items.Count);

            foreach (var item in items)
            {
                writeMethod.Invoke(null, [writer, item]);
            }

            // Added only after every item is written without an exception.
            _validCacheFiles.Add(cachePath);
            _logger.Debug("BinaryCache", $"Wrote {items.Count} {type.Name} items to cache");
        }
        catch (Exception ex)
        {
            _logger.Warn("BinaryCache", $"Cache write failed for {Path.GetFileName(sourceFilePath)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the cache file for a source file, forcing a regular YAML re-parse on next load.
    /// </summary>
    /// <param name="sourceFilePath">Path to the source YAML file.</param>
    public void Invalidate(string sourceFilePath)
    {
        var cachePath = GetCachePath(sourceFilePath);
        try
        {
            if (File.Exists(cachePath))
                File.Delete(cachePath);
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }

    /// <summary>
    /// Removes all .cache/*.bin files that were not required this load (stale after delete/rename).
    /// Call once at the end of a full load cycle after all TryWrite calls are complete.
    /// </summary>
    public void Cleanup()
    {
        // Cleanup trusts _validCacheFiles, so it is only correct after every source has gone
        // through TryLoad or TryWrite in this instance.
        if (!Directory.Exists(_cacheRoot)) return;

        foreach (var cachePath in Directory.GetFiles(_cacheRoot, "*.bin"))
        {
            // GetFiles returns paths combined from _cacheRoot, matching the form GetCachePath
            // produces, so the set lookup compares like with like.
            if (!_validCacheFiles.Contains(cachePath))
            {
                try { File.Delete(cachePath); }
                catch { /* ignore cleanup failures */ }
            }
        }
    }

    private string GetCachePath(string sourceFilePath)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(sourceFilePath));
        // Only the first 12 hex digits of the SHA-256 are kept, so the name is 48 bits of the
        // hash; the full path string is hashed, so moving the assets root or changing path casing
        // yields a new cache file.
        var key = Convert.ToHexString(hash)[..12].ToLowerInvariant();
        return Path.Combine(_cacheRoot, key + ".bin");
    }
}
