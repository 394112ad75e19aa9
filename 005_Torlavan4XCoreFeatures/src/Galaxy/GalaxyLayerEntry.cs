namespace Torlavan4X.Core.Features.Galaxy;

/// <summary>
/// Metadata for a galaxy map layer.
/// </summary>
/// <param name="Id">The layer id.</param>
/// <param name="Index">The layer order index.</param>
/// <param name="DefaultEnabled">Initial visibility for the layer.</param>
public readonly record struct GalaxyLayerEntry(string Id, int Index, bool DefaultEnabled);
