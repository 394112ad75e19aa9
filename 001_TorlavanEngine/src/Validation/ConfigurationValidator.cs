/*
 * Validates feature manifests together: the union of their provided capabilities must contain each
 * critical capability and every capability any manifest replaces. Each gap adds one error, and any
 * error makes the result invalid.
 */
using Torlavan.Api;

namespace Torlavan.Engine.Validation;

public class ConfigurationValidator : IConfigurationValidator
{
    private static readonly string[] CriticalCapabilities =
    {
        "interface.main_menu",
        "interface.mod_manager"
    };

    public ValidationResult Validate(IEnumerable<FeatureManifest> manifests)
    {
        // Materializes the input once, so the two passes below do not enumerate the original
        // sequence twice.
        var manifestList = manifests as IList<FeatureManifest> ?? manifests.ToList();
        var allProvides = manifestList.SelectMany(m => m.ProvidesCapabilities).ToHashSet();
        var errors = new List<string>();

        // Check critical capabilities
        foreach (var critical in CriticalCapabilities)
        {
            if (!allProvides.Contains(critical))
            {
                errors.Add($"Missing critical capability: {critical}");
            }
        }

        // Each capability that a manifest declares it replaces must have at least one provider
        var allReplaces = manifestList.SelectMany(m => m.ReplacesCapabilities).Distinct();
        // Distinct keeps one error per replaced capability, even when several manifests replace
        // the same one.
        foreach (var replaced in allReplaces)
        {
            if (!allProvides.Contains(replaced))
            {
                errors.Add($"Replaced capability '{replaced}' has no provider");
            }
        }

        return errors.Any() 
            ? new ValidationResult { IsValid = false, Errors = errors } 
            : ValidationResult.Success();
    }
}
