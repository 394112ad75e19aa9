namespace Torlavan4X.Core.Features.Government;

/// <summary>
/// The starting installations a government type grants in place of the counts the starting level
/// gives.
/// </summary>
public sealed class GovernmentTypeInstallationGrant
{
    public int Shipyards { get; init; }
    public int Labs { get; init; }
    public int Construction { get; init; }
    public double Refineries { get; init; }
    public int Mines { get; init; }
    public int Sensors { get; init; }
    /// <summary>Applies to conventional starts only.</summary>
    public int ConventionalIndustry { get; init; }
}
