/*
 * Base node of the UI tree, holding layout, style and grid placement values and a list of child
 * elements. The recursive methods walk the tree depth-first in child list order. UpdateEcsBindings
 * pushes values from the binding context into targets, and FlushEcsBindings writes targets back to
 * the context. Update forwards the game time, and Accept drives a visitor.
 */
using System.Numerics;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Engine.UI.DataBinding;

namespace Torlavan.Engine.UI;

public abstract class UiElement : IUiElement
{
    // IUiElement
    public string Id { get; set; } = Guid.NewGuid().ToString();

    // GridPanel / Geometry properties
    public int GridRow { get; set; }
    public int GridColumn { get; set; }
    /// <summary>
    /// Spans default to 1, so an element without explicit spans occupies a single grid cell.
    /// </summary>
    public int GridRowSpan { get; set; } = 1;
    public int GridColumnSpan { get; set; } = 1;

    public Vector2 Position { get; set; }

    // IUiElement
    public string? Width { get; set; }
    public string? Height { get; set; }
    public string? Padding { get; set; }
    public string? Margin { get; set; }

    // IUiElement
    public string? HorizontalAlignment { get; set; }
    public string? VerticalAlignment { get; set; }
    // IUiElement
    public bool IsVisible { get; set; } = true;

    // IUiElement
    public string? Style { get; set; }
    public List<string>? Classes { get; set; }

    // IUiElement
    public object? DataContext { get; set; }
    public IUiElement? Parent { get; set; }

    // IUiElement
    public List<UiElement> Children { get; } = new();

    public IBindingContext? EcsDataContext { get; set; }
    public List<Binding> Bindings { get; } = new();

    public virtual void UpdateEcsBindings()
    {
        if (EcsDataContext != null)
        {
            foreach (var binding in Bindings)
            {
                binding.UpdateTarget(EcsDataContext);
            }
        }

        // A child without its own context takes this element's context the first time this runs.
        // Because the assignment only fills a null, a later change to the parent's context does
        // not reach children that already inherited one.
        for (int i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            if (child.EcsDataContext == null)
            {
                child.EcsDataContext = EcsDataContext; // Propagate down
            }
            child.UpdateEcsBindings();
        }
    }

    public virtual void FlushEcsBindings()
    {
        // Works in the reverse direction of UpdateEcsBindings but passes no contexts down, so a
        // child flushes only if it already has a context, for example from an earlier
        // UpdateEcsBindings.
        if (EcsDataContext != null)
        {
            foreach (var binding in Bindings)
            {
                binding.UpdateSource(EcsDataContext);
            }
        }

        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].FlushEcsBindings();
        }
    }

    public virtual void Update(GameTime time)
    {
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Update(time);
        }
    }

    public virtual void Accept(IUiVisitor visitor)
    {
        visitor.Visit(this);
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Accept(visitor);
        }
        // VisitExit runs after all descendants, so a visitor can close scopes it opened in Visit.
        visitor.VisitExit(this);
    }

    public struct Thickness
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        /// <summary>
        /// Arguments are in left, top, right, bottom order.
        /// </summary>
        public Thickness(float l, float t, float r, float b)
        {
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
        }
    }
}
