using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Helpers;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.Programs;

/// <summary>
/// Wires the host's <see cref="IUiAnchorRegistry"/> (registered as a feature service) into the render-time
/// anchor pass. One call site per render path keeps the wiring obvious and the rest of the code unaware of
/// the service mechanism.
/// </summary>
internal static class AnchorResolution
{
    /// <summary>
    /// Returns the host registry, or <c>null</c> if the service isn't registered.
    /// </summary>
    public static IUiAnchorRegistry? TryGetRegistry(IFeatureContext context) =>
        (context as IFeatureServiceContext)?.Services.GetService(typeof(IUiAnchorRegistry)) as IUiAnchorRegistry;

    /// <summary>
    /// Carries the caller's connection id into the anchor context; the list overloads always pass
    /// null.
    /// </summary>
    public static WidgetDefinition ResolveLayout(WidgetDefinition layout, IFeatureContext context, string? connectionId) =>
        UiAnchorResolver.Resolve(layout, TryGetRegistry(context),
            new AnchorRenderContext(context.World, context.Registry, connectionId));

    public static void ResolveList(IList<WidgetDefinition> nodes, IFeatureContext context) =>
        UiAnchorResolver.ResolveList(nodes, TryGetRegistry(context),
            new AnchorRenderContext(context.World, context.Registry, connectionId: null));

    /// <summary>
    /// For callers that hold the world, registry and anchors directly without a feature context.
    /// </summary>
    public static void ResolveList(IList<WidgetDefinition> nodes, IWorld world, IGameRegistry registry, IUiAnchorRegistry? anchors) =>
        UiAnchorResolver.ResolveList(nodes, anchors,
            new AnchorRenderContext(world, registry, connectionId: null));

    private sealed class AnchorRenderContext : IAnchorRenderContext
    {
        public AnchorRenderContext(IWorld world, IGameRegistry registry, string? connectionId)
        {
            World = world;
            Registry = registry;
            ConnectionId = connectionId;
        }
        public IWorld World { get; }
        public IGameRegistry Registry { get; }
        public string? ConnectionId { get; }
    }
}
