using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

/// <summary>Small status indicator: a colored pill, dot, or numeric count. Several modes:
/// standalone pill (text), status badge (Variant + Text), or count overlay (Text + IsOverlay).</summary>
public class Badge : UiElement
{
    /// <summary>Pill caption.</summary>
    public string? Text { get; set; }

    /// <summary>Visual tone, e.g. Success / Warning / Critical / Info / Default.</summary>
    public string Variant { get; set; } = "Default";

    /// <summary>Small (compact), Medium (default), or Large.</summary>
    public string Size { get; set; } = "Medium";

    /// <summary>Pill (rounded ends) or Dot (circle for color-only indicator).</summary>
    public string Shape { get; set; } = "Pill";

    /// <summary>Optional leading icon.</summary>
    public Icon? Icon { get; set; }

    /// <summary>Render as a small attention dot regardless of Text (e.g. for unread indicators).</summary>
    public bool IsDot { get; set; }

    /// <summary>When true, the badge functions as an overlay positioned at an edge of another element.</summary>
    public bool IsOverlay { get; set; }

    /// <summary>Position when used as an overlay: TopRight (default), TopLeft, BottomRight, BottomLeft.</summary>
    public string OverlayPosition { get; set; } = "TopRight";

    /// <summary>When the bound Text is a number &gt;= this threshold, render <c>{n}+</c> instead of the raw number.</summary>
    public int? MaxValue { get; set; }

    /// <summary>Optional pulse animation — use sparingly for attention.</summary>
    public bool IsPulsing { get; set; }
}
