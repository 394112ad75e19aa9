/*
 * Holds the result of resolving a ground training template: a failure with its reason, or success
 * with total BP and elements, built through the two factories.
 */
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.GroundCombat;

internal readonly record struct GroundTrainingTemplateResolution(
    bool IsValid,
    float TotalBp,
    List<GroundTrainingTemplateElementDefinition> Elements,
    string FailureReason)
{
    /// <summary>
    /// Failure still gives zero BP and a fresh empty list, so callers can read Elements without a
    /// null check.
    /// </summary>
    public static GroundTrainingTemplateResolution Invalid(string reason)
        => new(false, 0f, new List<GroundTrainingTemplateElementDefinition>(), reason);

    /// <summary>
    /// Success leaves FailureReason empty.
    /// </summary>
    public static GroundTrainingTemplateResolution Valid(float totalBp, List<GroundTrainingTemplateElementDefinition> elements)
        => new(true, totalBp, elements, string.Empty);
}
