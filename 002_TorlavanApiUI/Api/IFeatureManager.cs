namespace Torlavan.Api;

/// <summary>
/// Enables, disables, lists and uninstalls the features of the loaded modules.
/// </summary>
public interface IFeatureManager
{
    Task<ValidationResult> ToggleFeatureAsync(string featureId, bool enabled);

    IReadOnlyList<FeatureManifest> GetActiveFeatures();

    IEnumerable<string> GetActiveIds();

    List<FeatureManifest> ResolveManifests(IEnumerable<string> featureIds);

    List<FeatureManifest> GetAllAvailableManifests();

    Task RefreshAvailableFeaturesAsync();

    Task<bool> UninstallFeatureAsync(string modId);
}

/// <summary>
/// The outcome of a check: valid, or invalid with its error messages.
/// </summary>
public sealed class ValidationResult
{
    public bool IsValid { get; init; }

    public List<string> Errors { get; init; } = new();

    public static ValidationResult Success() => new() { IsValid = true };

    public static ValidationResult Failure(string error) => new() { IsValid = false, Errors = new List<string> { error } };
}
