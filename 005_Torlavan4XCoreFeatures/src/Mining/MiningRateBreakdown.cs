/*
 * Holds a read-only set of mining figures: manned and automated mine counts and modifiers, rates
 * per source (manned, automated, orbital, CmcRate, ExCmcRate) and a total, all init-only and
 * computed nowhere in this struct.
 */
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan4X.Core.Features.Mining;

internal readonly struct MiningRateBreakdown
{
    public double MannedMineCount { get; init; }
    public double AutomatedMineCount { get; init; }
    public double MannedMiningModifier { get; init; }
    public double AutomatedMiningModifier { get; init; }
    public double MannedRate { get; init; }
    public double AutomatedRate { get; init; }
    public double OrbitalRate { get; init; }
    public double CmcRate { get; init; }
    public double ExCmcRate { get; init; }
    public double TotalRate { get; init; }
}
