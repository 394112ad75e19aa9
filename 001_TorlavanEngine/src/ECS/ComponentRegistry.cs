/*
 * Maps component types to unique string keys in both directions and keeps, for each type, a
 * registration that pairs the type callers use with the type its values are stored under.
 * Register<T> registers a type explicitly under a given key. EnsureRegistered registers lazily
 * under the key ComponentKeyResolver produces. Both paths end in the private Register, so after
 * Lock even a lazy registration of an unseen type throws. Lookups accept either the public or the
 * storage type, and in every path shown the two are the same type.
 */
namespace Torlavan.Engine.ECS;

using Torlavan.Api;

/// <summary>
/// Registry for mapping component types to their unique string IDs.
/// </summary>
public class ComponentRegistry
{
    /// <summary>
    /// Key to public type; together with _typeToId it keeps the key-type mapping one-to-one.
    /// </summary>
    private readonly Dictionary<string, Type> _idToType = new();
    private readonly Dictionary<Type, string> _typeToId = new();
    private readonly Dictionary<Type, ComponentRegistration> _registrationsByPublicType = new();
    /// <summary>
    /// Lets GetKey and TryGetRegistration answer for storage types, which have no entry in
    /// _typeToId.
    /// </summary>
    private readonly Dictionary<Type, ComponentRegistration> _registrationsByStorageType = new();
    private bool _isLocked;

    /// <summary>
    /// All registered component key-to-type mappings.
    /// </summary>
    public IReadOnlyDictionary<string, Type> RegisteredComponents => _idToType;

    /// <summary>
    /// Locks the registry, preventing further registrations.
    /// </summary>
    public void Lock() => _isLocked = true;

    /// <summary>
    /// Registers a component type with a stable ID.
    /// </summary>
    public void Register<T>(string key) where T : struct, IComponent
    {
        Register(typeof(T), typeof(T), key);
    }

    internal ComponentRegistration EnsureRegistered<T>() where T : struct, IComponent
        => EnsureRegistered(typeof(T));

    internal ComponentRegistration EnsureRegistered(Type publicType)
    {
        // Returns the cached registration, so repeated calls for the same type skip key resolution
        // by reflection.
        if (_registrationsByPublicType.TryGetValue(publicType, out var existing))
            return existing;

        var key = ComponentKeyResolver.GetOrCreateFallback(publicType);
        Register(publicType, publicType, key);
        // Register can return early without writing only when this exact pair is already known,
        // and in that case the type is already in this map, so the lookup succeeds.
        return _registrationsByPublicType[publicType];
    }

    internal bool TryGetRegistration(Type componentType, out ComponentRegistration registration)
    {
        if (_registrationsByPublicType.TryGetValue(componentType, out var publicRegistration))
        {
            registration = publicRegistration;
            return true;
        }

        if (_registrationsByStorageType.TryGetValue(componentType, out var storageRegistration))
        {
            registration = storageRegistration;
            return true;
        }

        // On a false result the out value is null and must not be used.
        registration = null!;
        return false;
    }

    internal Type? GetStorageType(Type publicType)
    {
        return _registrationsByPublicType.TryGetValue(publicType, out var registration)
            ? registration.StorageType
            : null;
    }

    /// <summary>
    /// Shared by both registration paths. The checks run in order: lock, blank key, key clash, type
    /// clash.
    /// </summary>
    private void Register(Type publicType, Type storageType, string key)
    {
        if (_isLocked)
            throw new InvalidOperationException($"Cannot register component '{key}'. Registry is locked.");

        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Component key cannot be empty.");

        // Registering Health under "hp" twice returns quietly, while registering Mana under "hp"
        // afterwards throws here.
        if (_idToType.TryGetValue(key, out var existingType))
        {
            if (existingType == publicType) return;

            throw new InvalidOperationException($"Duplicate component ID '{key}'. Already registered to '{existingType.Name}'.");
        }

        // Reached only for a new key: Health already registered as "hp" and now offered as
        // "health" throws.
        if (_typeToId.TryGetValue(publicType, out var existingKey))
        {
            if (string.Equals(existingKey, key, StringComparison.Ordinal))
                return;

            throw new InvalidOperationException($"Type '{publicType.Name}' is already registered with key '{existingKey}'.");
        }

        _idToType[key] = publicType;
        _typeToId[publicType] = key;

        var registration = new ComponentRegistration(key, publicType, storageType);
        _registrationsByPublicType[publicType] = registration;
        _registrationsByStorageType[storageType] = registration;
    }

    /// <summary>
    /// Gets the type registered for a specific string key.
    /// </summary>
    public Type? GetType(string key)
        => _idToType.TryGetValue(key, out var type) ? type : null;

    /// <summary>
    /// Gets the key for a specific component type. Accepts public facade types and internal registry storage types.
    /// </summary>
    public string? GetKey(Type type)
    {
        if (_typeToId.TryGetValue(type, out var key))
            return key;

        // Falls back to storage types when the type is not a public type.
        return _registrationsByStorageType.TryGetValue(type, out var registration)
            ? registration.Key
            : null;
    }
}

/// <summary>
/// Immutable record of one component's key, public type and storage type.
/// </summary>
internal sealed class ComponentRegistration
{
    public ComponentRegistration(string key, Type publicType, Type storageType)
    {
        Key = key;
        PublicType = publicType;
        StorageType = storageType;
    }

    public string Key { get; }

    public Type PublicType { get; }

    public Type StorageType { get; }
}
