namespace Torlavan.Api.UI;

/// <summary>
/// Discards every registration and is reachable only through the shared Instance.
/// </summary>
internal sealed class NoOpFeatureShellRegistry : IFeatureShellRegistry
{
    public static IFeatureShellRegistry Instance { get; } = new NoOpFeatureShellRegistry();

    private NoOpFeatureShellRegistry() { }

    public void Register(ShellEntry entry)
    {
    }
}
