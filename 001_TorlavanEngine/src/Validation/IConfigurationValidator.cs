/*
 * Declares checking a set of feature manifests and returning one ValidationResult for all of them.
 */
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan.Engine.Validation;

public interface IConfigurationValidator
{
    ValidationResult Validate(IEnumerable<FeatureManifest> manifests);
}
