/*
 * Copies the predictability class and custom prediction parameters from a presentation output onto
 * an entity's SystemViewVisualsComponent, creating the component when absent; an unknown entity id
 * is ignored.
 */
using Torlavan.Api;
using Torlavan.Api.Presentation;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Presentation;

public sealed class PresentationWriter : IPresentationWriter
{
    private readonly IWorld _world;

    public PresentationWriter(IWorld world)
    {
        _world = world;
    }

    public void ApplyPrediction(EntityId id, in PresentationOutput output)
    {
        var entity = _world.GetEntity(id);
        if (entity == null)
            return;

        // Starting from the existing component keeps its other fields; a new one starts from
        // defaults.
        var visuals = entity.Has<SystemViewVisualsComponent>()
            ? entity.Get<SystemViewVisualsComponent>()
            : new SystemViewVisualsComponent();

        visuals.PredictabilityClass = output.PredictabilityClass;
        // A null parameter string is stored as empty.
        visuals.CustomPredictionParams = output.CustomParamsJson ?? "";
        entity.Set(visuals);
    }
}
