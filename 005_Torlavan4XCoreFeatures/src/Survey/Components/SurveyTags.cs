using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

/// <summary>
/// Marks a mineral deposit that only a geological survey reveals; races that have not surveyed
/// its body do not see it.
/// </summary>
[ModComponent("torlavan4x.core.mineral_hidden")]
public struct MineralHiddenComponent : IComponent
{
}

/// <summary>
/// Marks a star system whose survey locations have been generated, so generation runs once.
/// </summary>
[ModComponent("torlavan4x.core.survey_locations_generated")]
public struct SurveyLocationsGeneratedComponent : IComponent
{
}

/// <summary>
/// Marks a star system whose jump points have been generated, so generation runs once.
/// </summary>
[ModComponent("torlavan4x.core.jump_points_generated")]
public struct JumpPointsGeneratedComponent : IComponent
{
}
