namespace Torlavan.Api.Presentation;

/// <summary>
/// Writes what the client needs to predict an entity's motion between snapshots.
/// </summary>
public interface IPresentationWriter
{
    void ApplyPrediction(EntityId id, in PresentationOutput output);
}

/// <summary>
/// How an entity's motion may be predicted ("orbital", "waypoint", "static", ...) and the
/// parameters of that prediction as JSON.
/// </summary>
public readonly record struct PresentationOutput(string PredictabilityClass, string? CustomParamsJson);
