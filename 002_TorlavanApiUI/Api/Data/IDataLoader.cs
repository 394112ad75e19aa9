namespace Torlavan.Api.Data;

/// <summary>
/// Loads the modules' data files into the game registry and the catalog.
/// </summary>
public interface IDataLoader
{
    void ReloadAll(bool replaceExistingBlueprints = true);

    void LoadMappings();

    void LoadContent();

    /// <summary>Resolves the registry id references of the loaded data to handles.</summary>
    void ResolveReferences();
}

/// <summary>
/// A registry item type that the data loader may cache in binary form, next to its source file.
/// </summary>
public interface IBinaryCacheable<T> where T : IBinaryCacheable<T>
{
    static abstract void WriteBinary(BinaryWriter writer, T item);

    /// <summary>Reads exactly what <see cref="WriteBinary"/> wrote; null skips the item.</summary>
    static abstract T? ReadBinary(BinaryReader reader);
}

/// <summary>
/// On a field holding a registry id: the registry type the id refers to.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
public sealed class RegistryIdAttribute : Attribute
{
    public RegistryIdAttribute(Type registryType) => RegistryType = registryType;

    public Type RegistryType { get; }
}

/// <summary>
/// On a field receiving the handle the loader resolves from the <see cref="RegistryIdAttribute"/>
/// field of the same registry type.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
public sealed class RegistryHandleAttribute : Attribute
{
    public RegistryHandleAttribute(Type registryType) => RegistryType = registryType;

    public Type RegistryType { get; }
}

/// <summary>
/// A description written into the generated JSON schema of a data property.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
public sealed class JsonPropertyDescriptionAttribute : Attribute
{
    public JsonPropertyDescriptionAttribute(string description) => Description = description;

    public string Description { get; }
}

/// <summary>
/// A JSON schema fragment used as is for a data property in the generated schema.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
public sealed class JsonSchemaAttribute : Attribute
{
    public JsonSchemaAttribute(string schemaJson) => SchemaJson = schemaJson;

    public string SchemaJson { get; }
}
