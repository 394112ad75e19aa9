/*
 * Holds the base UI element type, anchor widget registrations and the data for one UI update.
 * UiElement carries string-valued layout properties, grid placement and a visitor entry point. An
 * AnchorWidgetDefinition ties a factory that builds widget definitions from a render context to an
 * anchor id, an owner and a priority. UiUpdatePayload bundles a view's root widget, mode, shell
 * entries and state, overlays and navigation history.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Torlavan.Api.UI;

public sealed class AnchorWidgetDefinition
{
    public required string AnchorId { get; init; }
    public required string OwnerFeatureId { get; init; }
    public int Priority { get; init; }
    /// <summary>
    /// The factory may yield any number of widget definitions for the anchor on each call.
    /// </summary>
    public required Func<IAnchorRenderContext, IEnumerable<Torlavan.Api.UI.Serialization.WidgetDefinition>> WidgetFactory { get; init; }
}

public abstract class UiElement : IUiElement
{
    public string Id { get; set; } = string.Empty;
    public string? Style { get; set; }
    /// <summary>
    /// Classes has no initializer, so it stays null until assigned.
    /// </summary>
    public List<string> Classes { get; set; }
    public Vector2 Position { get; set; }
    public string? Width { get; set; }
    public string? Height { get; set; }
    public string? Padding { get; set; }
    public string? Margin { get; set; }
    public string? HorizontalAlignment { get; set; }
    public string? VerticalAlignment { get; set; }
    public int GridRow { get; set; }
    public int GridColumn { get; set; }
    /// <summary>
    /// Spans default to 1 and row and column default to 0, so an element fills one cell at the
    /// top-left until placed.
    /// </summary>
    public int GridRowSpan { get; set; } = 1;
    public int GridColumnSpan { get; set; } = 1;

    public virtual void Update(GameTime time) { }

    /// <summary>
    /// The default Accept calls Visit and then VisitExit on this element alone, with nothing
    /// visited in between.
    /// </summary>
    public virtual void Accept(IUiVisitor visitor)
    {
        visitor.Visit(this);
        visitor.VisitExit(this);
    }
}

public sealed class UiUpdatePayload
{
    public required string ViewId { get; set; }
    public Torlavan.Api.UI.Serialization.WidgetDefinition? Root { get; set; }
    public NavMode Mode { get; set; }
    public bool HudVisible { get; set; }
    public required IReadOnlyList<ShellEntry> StaticScreens { get; set; }
    public required SessionShellState ShellState { get; set; }
    /// <summary>
    /// Defaults to an empty array, so the property is non-null even when no overlays are set.
    /// </summary>
    public IReadOnlyList<Torlavan.Api.UI.Serialization.WidgetDefinition> OverlayWindows { get; set; } = Array.Empty<Torlavan.Api.UI.Serialization.WidgetDefinition>();
    public required IReadOnlyList<NavigationSnapshot> NavigationHistory { get; set; }
}
