/*
 * Holds one integer survey level on an entity, registered as a mod component, alongside a shared
 * table of six level names.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.ground_mineral_survey")]
public struct GroundMineralSurveyComponent : IComponent
{
    public int Level;

    public static readonly string[] LevelNames =
    [
        "Completed",
        "Minimal",
        "Low",
        "Good",
        "High",
        "Excellent"
    ];
}
