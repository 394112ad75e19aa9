using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ruins;

/// <summary>
/// Lookups the ruin and ancient construct rules share. A colony lives on its body's entity, so the
/// colony id names the body that may hold a construct.
/// </summary>
public static class RuinQueries
{
    /// <summary>
    /// The body entity of the colony, trying the id as given and then with generation 0; null when
    /// neither is a celestial body.
    /// </summary>
    public static IEntityRef? GetColonyBody(IWorld world, EntityId colonyId)
    {
        IEntityRef? colony = world.GetEntity(colonyId) ?? world.GetEntity(new EntityId(colonyId.Id, 0));
        return colony is not null && colony.Has<CelestialBodyComponent>() ? colony : null;
    }

    /// <summary>
    /// The construct field number (1 to 9, see ResearchFieldNames) of a research field token such as
    /// "Core:PowerAndPropulsion" or "Power and Propulsion"; 0 when the token names no such field.
    /// </summary>
    public static int ResolveResearchFieldId(string? researchField)
    {
        string token = Compact(researchField);
        if (token.StartsWith("core", StringComparison.Ordinal))
        {
            token = token["core".Length..];
        }

        if (token.Length == 0)
        {
            return 0;
        }

        for (int fieldId = 1; fieldId <= ResearchFieldNames.FieldCount; fieldId++)
        {
            var category = (ScientistResearchCategory)(fieldId - 1);
            if (token == Compact(category.ToString()) || token == Compact(ResearchFieldNames.GetFullName(fieldId)))
            {
                return fieldId;
            }
        }

        return 0;
    }

    /// <summary>
    /// Lower case letters and digits only, so "Construction / Production" and
    /// "ConstructionProduction" compare equal.
    /// </summary>
    private static string Compact(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var chars = new List<char>(text.Length);
        foreach (char ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                chars.Add(char.ToLowerInvariant(ch));
            }
        }

        return new string(chars.ToArray());
    }
}
