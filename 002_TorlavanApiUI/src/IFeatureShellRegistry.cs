namespace Torlavan.Api.UI;

/// <summary>
/// A feature's view of the shell: the entries it registers are owned by that feature and removed
/// with it.
/// </summary>
public interface IFeatureShellRegistry
{
    void Register(ShellEntry entry);
}
