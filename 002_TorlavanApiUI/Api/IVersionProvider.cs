namespace Torlavan.Api;

/// <summary>
/// The versions a save records and is checked against.
/// </summary>
public interface IVersionProvider
{
    string EngineVersion { get; }

    string ApiVersion { get; }

    string CoreModVersion { get; }
}
