/*
 * Component tying a generated body back to its scenario seed and to its system, body, parent and
 * orbit band indices, plus its family and mineral profile id.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.SystemGeneration.Components;

[ModComponent("torlavan4x.core.generated_body")]
public struct GeneratedBodyComponent : IComponent
{
    public long ScenarioSeed;
    public int SystemIndex;
    public int BodyIndex;
    public int ParentBodyIndex;
    public int OrbitBandIndex;
    public GeneratedBodyFamily Family;
    public FixedString32 MineralProfileId;
}

/// <summary>
/// Members number 0 to 8, so a zeroed component reads as Unknown.
/// </summary>
public enum GeneratedBodyFamily
{
    Unknown,
    Star,
    RockyBody,
    GasGiant,
    Superjovian,
    Moon,
    Asteroid,
    Comet,
    None
}
