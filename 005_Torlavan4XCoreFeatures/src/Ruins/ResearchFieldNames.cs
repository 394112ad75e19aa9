using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Leaders;

namespace Torlavan4X.Core.Features.Ruins;

/// <summary>
/// The nine research fields an ancient construct or a faction field bonus can favour, numbered 1
/// to 9 in the order of the scientists' research areas (1 is Power and Propulsion, 9 is Ground
/// Combat).
/// </summary>
public static class ResearchFieldNames
{
    public const int FieldCount = 9;

    public static string GetFullName(int fieldId) =>
        fieldId is >= 1 and <= FieldCount
            ? RankHelper.GetResearchCategoryName((ScientistResearchCategory)(fieldId - 1))
            : "Unknown";
}
