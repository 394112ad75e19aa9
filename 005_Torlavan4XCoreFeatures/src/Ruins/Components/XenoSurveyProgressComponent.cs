using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ruins.Components;

/// <summary>
/// Tracks progress of an alien race's survey of a habitat or facility
/// discovered by the player. Attached to xeno body or population entities
/// for the duration of the survey.
/// </summary>
[ModComponent("torlavan4x.core.xeno_survey_progress")]
public struct XenoSurveyProgressComponent : IComponent
{
    public EntityId BodyEntityId;
    public EntityId PopulationEntityId;
    public EntityId FactionEntityId;
    /// <summary>
    /// A double, so fractional per-tick points accumulate. Reproducing results also needs RngState
    /// to be saved and restored with it.
    /// </summary>
    public double AccumulatedPoints;

    /// <summary>Mutable PRNG state for per-tick target computation. Serialized with component.</summary>
    public ulong RngState;
}
