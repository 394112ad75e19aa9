namespace Torlavan.Api.Assets;

/// <summary>
/// Something the asset manager holds, keyed by its id (its path).
/// </summary>
public interface IAsset
{
    string? Id { get; }
}

/// <summary>
/// Loads, registers and hands out assets by path.
/// </summary>
public interface IAssetManager
{
    /// <summary>The asset at <paramref name="path"/>, loading it when not held yet.</summary>
    T Load<T>(string path) where T : class, IAsset;

    /// <summary>The held asset, or null when none of that type is held at the path.</summary>
    T? Get<T>(string path) where T : class, IAsset;

    bool TryGet<T>(string path, out T asset) where T : class, IAsset;

    /// <summary>Holds the asset under its id, replacing one with the same id.</summary>
    void Register(IAsset asset);

    void Unload(string path);
}

/// <summary>
/// A texture of a given size.
/// </summary>
public sealed class Texture2D : IAsset
{
    public Texture2D(string id, int width, int height)
    {
        Id = id;
        Width = width;
        Height = height;
    }

    public string? Id { get; }

    public int Width { get; }

    public int Height { get; }
}
