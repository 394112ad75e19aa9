namespace Torlavan.Api;

/// <summary>
/// A feature of a module: enabled with its context, disabled when turned off or unloaded.
/// </summary>
public interface IFeature
{
    void OnEnable(IFeatureContext context);

    void OnDisable();
}
