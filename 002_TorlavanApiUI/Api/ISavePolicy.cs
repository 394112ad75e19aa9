namespace Torlavan.Api;

/// <summary>
/// Host rules for saving and loading; a dev build may load saves of other versions.
/// </summary>
public interface ISavePolicy
{
    bool IsDevBuild { get; }
}
