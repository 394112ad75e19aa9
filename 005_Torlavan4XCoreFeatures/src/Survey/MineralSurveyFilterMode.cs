/*
 * Internal three-way mineral survey filter setting, numbered 0 to 2 in order.
 */
namespace Torlavan4X.Core.Features.Survey;

internal enum MineralSurveyFilterMode
{
    Include,
    Exclude,
    Only
}
