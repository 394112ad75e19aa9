/*
 * Holds a single setting for scenario industry reserves, defaulting to 10000.
 */
namespace Torlavan4X.Core.Features.Scenarios;

public sealed class ScenarioIndustryReserves
{
    public float AmountPerResource { get; set; } = 10000f;
}
