/*
 * Component recording how a star system was generated: the scenario seed, its index out of the
 * galaxy's system count, profile and stellar class ids, star age in billions of years, and jump
 * point extras.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.SystemGeneration.Components;

[ModComponent("torlavan4x.core.generated_system")]
public struct GeneratedSystemComponent : IComponent
{
    public long ScenarioSeed;
    public int SystemIndex;
    public int GalaxySystemCount;
    public FixedString32 ProfileId;
    public FixedString32 StellarClassId;
    public double StarAgeBillionYears;
    public int ExtraJumpPoints;
    public int JumpPointSurveyPoints;
}
