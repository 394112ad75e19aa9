namespace Torlavan.Api.UI;

/// <summary>
/// Catalog of widgets that features contribute to named anchors in other features' layouts.
/// </summary>
public interface IUiAnchorRegistry
{
    /// <summary>
    /// Disposing the returned handle removes this contribution.
    /// </summary>
    IDisposable Register(AnchorWidgetDefinition contribution);

    void RemoveOwner(string ownerFeatureId);

    /// <summary>
    /// The contributions for one anchor, in the order they are rendered.
    /// </summary>
    IReadOnlyList<AnchorWidgetDefinition> GetContributions(string anchorId);
}
