namespace Torlavan4X.Core.Features.Government.Data;

/// <summary>
/// A government type from government_types.json: the modifiers it adds to a race's behavioural
/// traits and its population growth factor.
/// </summary>
public sealed class GovernmentTypeDefinition
{
    /// <summary>The value RaceComponent.GovTypeID holds.</summary>
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int XenophobiaMod { get; init; }
    public int DiplomacyMod { get; init; }
    public int MilitancyMod { get; init; }
    public int ExpansionismMod { get; init; }
    public int DeterminationMod { get; init; }
    public int TradeMod { get; init; }
    /// <summary>Multiplies population growth; 1 leaves it unchanged.</summary>
    public double GrowthMod { get; init; } = 1.0;
}
