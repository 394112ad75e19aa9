using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ruins.Components;

/// <summary>
/// Race identity record for a ruined race.
/// </summary>
[ModComponent("torlavan4x.core.ruin_race_record")]
public struct RuinRaceRecordComponent : IComponent
{
    /// <summary>
    /// Title and Name must fit within the FixedString128 capacity.
    /// </summary>
    public int TechLevel;
    public FixedString128 Title;
    public FixedString128 Name;
}
