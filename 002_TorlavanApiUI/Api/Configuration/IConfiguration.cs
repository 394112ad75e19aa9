namespace Torlavan.Api.Configuration;

/// <summary>
/// Read access to the server configuration, by section and key.
/// </summary>
public interface IConfiguration
{
    /// <summary>The value of <paramref name="key"/> in <paramref name="section"/>, or default when absent.</summary>
    T? Get<T>(string section, string key);

    /// <summary>A whole section bound to <typeparamref name="T"/>, or default when absent.</summary>
    T? GetSection<T>(string section);
}

/// <summary>
/// The configuration file: loads, changes and saves it.
/// </summary>
public interface IConfigManager : IConfiguration
{
    string FilePath { get; }

    void Load();

    void Save();

    void Set<T>(string section, string key, T value);
}

/// <summary>
/// How the server is played: one local player, or many over the network. <see cref="Local"/> is a
/// synonym of <see cref="SinglePlayer"/>.
/// </summary>
public enum GameMode
{
    SinglePlayer = 0,
    Multiplayer = 1,

    Local = SinglePlayer,
}
