using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Context for building tooltip descriptions of jumpgate destination nodes.
/// </summary>
internal sealed record DestTooltipContext(
    IWorld World,
    IGameRegistry Registry,
    EntityId ViewerRaceId,
    SpeciesComponent? Species,
    SurveyVisibilityIndex VisibilityIndex);
