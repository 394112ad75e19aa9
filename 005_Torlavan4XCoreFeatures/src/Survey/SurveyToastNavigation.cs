/*
 * Forwards a survey toast's body link to the system view's body navigation.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Survey;

internal static class SurveyToastNavigation
{
    internal static void GotoBody(IFeatureContext context, CommandContext ctx, EntityId bodyId)
        => SystemViewBodyNavigation.GotoBody(context, ctx, bodyId);
}
