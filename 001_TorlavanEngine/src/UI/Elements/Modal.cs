using Torlavan.Api;
using Torlavan.Api.UI;
using System.Collections.Generic;

namespace Torlavan.Engine.UI.Elements;

/// <summary>
/// Panel whose footer lives outside Children. Binding updates, flushes, the update clock and
/// visitors therefore each have to walk FooterChildren explicitly, as the overrides below do.
/// </summary>
public class Modal : Panel
{
    /// <summary>
    /// No initializer, so it starts null.
    /// </summary>
    public string CloseCommand { get; set; }
    public object? CloseCommandPayload { get; set; }

    /// <summary>Dismissible modals can be closed by the user.
    /// Defaults to true — set to false for blocking modals (e.g. "processing...").</summary>
    public bool IsDismissible { get; set; } = true;

    /// <summary>When true (default), clicking the backdrop outside the modal also closes it.
    /// Set to false for truly blocking flows.</summary>
    public bool CloseOnBackdropClick { get; set; } = true;

    /// <summary>When true (default), pressing Escape closes the modal.
    /// Set to false when Escape would lose unsaved input.</summary>
    public bool CloseOnEscape { get; set; } = true;

    /// <summary>Optional footer children rendered after the content.
    /// Use for primary / cancel button rows on form modals.</summary>
    public List<UiElement> FooterChildren { get; } = new();

    /// <summary>Semantic size: "Small", "Medium", "Large", "Full".</summary>
    public string? Size { get; set; }

    /// <summary>Optional status chip rendered next to the title, e.g. "SCAN", "WARNING".</summary>
    public string? BadgeText { get; set; }

    /// <summary>Sizes the modal to fit its content height rather than a fixed <see cref="Size"/>.
    /// Use for short modals (confirmation, single-question dialogs).</summary>
    public bool IsCompact { get; set; }

    /// <summary>Tone of the badge, e.g. "info", "success", "warning", "critical".</summary>
    public string? BadgeVariant { get; set; }

    /// <summary>Tone of the header accent, e.g. "info", "success", "warning", "critical".</summary>
    public string? AccentVariant { get; set; }

    /// <summary>Backdrop treatment, e.g. "scrim", "blur", "tinted".</summary>
    public string? BackdropVariant { get; set; }

    /// <summary>Inset of the backdrop scrim from the viewport edges, as CSS-style shorthand,
    /// e.g. "48", "48 64".</summary>
    public string? BackdropInset { get; set; }

    public bool IsTall { get; set; }

    // Pass the binding context down into footer children so `{Binding ...}` declared in markup
    // resolves correctly. Without this override, only the modal's own Bindings get flushed.
    public override void UpdateEcsBindings()
    {
        base.UpdateEcsBindings();
        for (int i = 0; i < FooterChildren.Count; i++)
        {
            var f = FooterChildren[i];
            // A footer child that already has a context keeps it; only one without a context
            // inherits the modal's.
            if (f.EcsDataContext == null) f.EcsDataContext = this.EcsDataContext;
            f.UpdateEcsBindings();
        }
    }

    public override void FlushEcsBindings()
    {
        base.FlushEcsBindings();
        for (int i = 0; i < FooterChildren.Count; i++)
            FooterChildren[i].FlushEcsBindings();
    }

    // The update clock must reach footer children too.
    public override void Update(GameTime time)
    {
        base.Update(time);
        for (int i = 0; i < FooterChildren.Count; i++)
            FooterChildren[i].Update(time);
    }

    /// <summary>
    /// The visitor sees the content children first. The footer follows, wrapped in start and end
    /// calls, only when it has children. The exit call comes last.
    /// </summary>
    public override void Accept(IUiVisitor visitor)
    {
        visitor.Visit(this);
        for (int i = 0; i < Children.Count; i++)
            Children[i].Accept(visitor);
        if (FooterChildren.Count > 0)
        {
            visitor.VisitFooterStart(this);
            for (int i = 0; i < FooterChildren.Count; i++)
                FooterChildren[i].Accept(visitor);
            visitor.VisitFooterEnd(this);
        }
        visitor.VisitExit(this);
    }
}
