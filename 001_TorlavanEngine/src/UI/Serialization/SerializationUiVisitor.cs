/*
 * Builds a serializable WidgetDefinition tree from a live element tree while a walker calls Visit
 * on entering each element, VisitExit on leaving it, and VisitFooterStart/VisitFooterEnd around a
 * modal's footer content. Each recognised element becomes a matching definition with its shared
 * layout fields copied. The first definition becomes Result, and each later one is attached to the
 * innermost open container. Container definitions are pushed in Visit and popped in VisitExit, so
 * the walker must call VisitExit for every visited container in properly nested order. A separate
 * stack of modal Ids decides whether a child goes into a modal's body or its footer.
 */
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Engine.UI.Elements;

namespace Torlavan.Engine.UI.Serialization;

public class SerializationUiVisitor : IUiVisitor
{
    /// <summary>
    /// Set once, by the first definition produced, and never replaced afterwards.
    /// </summary>
    private WidgetDefinition? _root;
    /// <summary>
    /// The top entry is the innermost container whose children are currently being visited.
    /// </summary>
    private Stack<WidgetDefinition> _containerStack = new();
    /// <summary>
    /// Holds the Ids of modals whose footer is being visited. Modals with a blank Id are never
    /// pushed here.
    /// </summary>
    private Stack<string> _footerStack = new();

    public WidgetDefinition? Result => _root;

    public void Visit(IUiElement element)
    {
        // An element of a type not listed below produces no definition and is not pushed. Its
        // descendants therefore attach to the nearest enclosing recognised container.
        WidgetDefinition? definition = null;

        switch (element)
        {
            case Label label:
                definition = new LabelDefinition { Text = label.Text };
                break;
            case Button button:
                definition = new ButtonDefinition { Text = button.Text, Icon = button.Icon, Command = button.Command };
                break;
            case Grid grid:
                definition = new GridDefinition
                {
                    RowDefinitions = grid.RowDefinitions.Count > 0 ? grid.RowDefinitions : null,
                    ColumnDefinitions = grid.ColumnDefinitions.Count > 0 ? grid.ColumnDefinitions : null
                };
                break;
            case Stack stack:
                definition = new StackDefinition
                {
                    Orientation = stack.Orientation.ToString(),
                    Gap = stack.Gap
                };
                break;
            case TabContainer tabContainer:
                definition = new TabContainerDefinition
                {
                    Orientation = tabContainer.Orientation.ToString(),
                    ActiveIndex = tabContainer.ActiveIndex,
                    Command = tabContainer.Command
                };
                break;
            case TabItem tabItem:
                definition = new TabItemDefinition
                {
                    Title = tabItem.Title,
                    Icon = tabItem.Icon,
                    IsDisabled = tabItem.IsDisabled,
                    IsWarning = tabItem.IsWarning,
                    IsError = tabItem.IsError,
                    IsDirty = tabItem.IsDirty,
                    MetaText = tabItem.MetaText
                };
                break;
                // Modal is pushed as a container, so its body elements attach to the modal, and
                // footer elements are routed to ModalDefinition.FooterChildren.
                case Modal modal:
                    definition = new ModalDefinition
                    {
                        Title = modal.Title,
                        CloseCommand = modal.CloseCommand,
                        CloseCommandPayload = modal.CloseCommandPayload,
                        IsDismissible = modal.IsDismissible,
                        CloseOnBackdropClick = modal.CloseOnBackdropClick,
                        CloseOnEscape = modal.CloseOnEscape,
                        Size = modal.Size,
                        BadgeText = modal.BadgeText,
                        BadgeVariant = modal.BadgeVariant,
                        AccentVariant = modal.AccentVariant,
                        BackdropVariant = modal.BackdropVariant,
                        BackdropInset = modal.BackdropInset,
                        IsCompact = modal.IsCompact,
                        IsTall = modal.IsTall
                    };
                    break;
                case Panel panel:
                    definition = new PanelDefinition
                    {
                        Background = panel.BackgroundColor.Equals(Api.Primitives.Color.White) ? null : $"#{panel.BackgroundColor.R:X2}{panel.BackgroundColor.G:X2}{panel.BackgroundColor.B:X2}"
                    };
                    break;
            case UiCanvas:
                // A canvas serializes as a plain panel, so it is pushed as a container like any
                // other PanelDefinition.
                definition = new PanelDefinition();
                break;
            case Image image:
                definition = new ImageDefinition
                {
                    Asset = image.Asset,
                    Stretch = image.Stretch.ToString()
                };
                break;
            case Primitive prim:
                definition = new PrimitiveDefinition
                {
                    Shape = prim.Shape.ToString(),
                    Color = $"#{prim.Color.R:X2}{prim.Color.G:X2}{prim.Color.B:X2}",
                    Stroke = $"#{prim.Stroke.R:X2}{prim.Stroke.G:X2}{prim.Stroke.B:X2}",
                    StrokeThickness = prim.StrokeThickness,
                    CornerRadius = prim.CornerRadius > 0 ? prim.CornerRadius.ToString() : null
                };
                break;
            case Alert alert:
                definition = new AlertDefinition
                {
                    Severity = alert.Severity,
                    Title = alert.Title,
                    Message = alert.Message,
                    IsDismissible = alert.IsDismissible,
                    AutoCloseMs = alert.AutoCloseMs,
                    ActionCommand = alert.ActionCommand,
                    ActionText = alert.ActionText,
                    ActionPayload = alert.ActionPayload,
                    Icon = alert.Icon,
                    IsToast = alert.IsToast,
                    IsBanner = alert.IsBanner
                };
                break;
        }

        if (definition != null)
        {
            definition.Id = element.Id;
            definition.Style = element.Style;
            definition.Width = element.Width;
            definition.Height = element.Height;
            definition.Padding = element.Padding;
            definition.Margin = element.Margin;
            definition.HorizontalAlignment = element.HorizontalAlignment;
            definition.VerticalAlignment = element.VerticalAlignment;

            // Default grid placement (row and column 0, span 1) is left unset, so only non-default
            // positions appear in the output.
            if (element.GridRow > 0) definition.GridRow = element.GridRow;
            if (element.GridColumn > 0) definition.GridColumn = element.GridColumn;
            if (element.GridRowSpan > 1) definition.GridRowSpan = element.GridRowSpan;
            if (element.GridColumnSpan > 1) definition.GridColumnSpan = element.GridColumnSpan;

            // If the first definition is a leaf, it is never pushed. The container stack then
            // stays empty, and every later definition is neither the root nor attached, so it is
            // dropped.
            if (_root == null)
            {
                _root = definition;
            }
            else if (_containerStack.Count > 0)
            {
                var parent = _containerStack.Peek();
                AddToParent(parent, definition);
            }

            // The push comes after attaching, so this container sits inside its parent while its
            // own children attach to it.
            if (definition is PanelDefinition || definition is GridDefinition || definition is StackDefinition || definition is TabContainerDefinition || definition is TabItemDefinition || definition is ModalDefinition)
            {
                _containerStack.Push(definition);
            }
        }
    }

    public void VisitExit(IUiElement element)
    {
        // This type list mirrors the push list above (UiCanvas produces a PanelDefinition). The
        // count guard turns an unmatched exit into a no-op instead of an exception.
        if (element is Panel || element is Grid || element is Stack || element is UiCanvas || element is TabContainer || element is TabItem || element is Modal)
        {
            if (_containerStack.Count > 0) _containerStack.Pop();
        }
    }

    public void VisitFooterStart(IUiElement element)
    {
        // A modal with a blank Id is not tracked, so its footer elements end up in the body
        // Children.
        if (element is Modal modal && !string.IsNullOrWhiteSpace(modal.Id))
        {
            _footerStack.Push(modal.Id);
        }
    }

    public void VisitFooterEnd(IUiElement element)
    {
        if (element is Modal && _footerStack.Count > 0)
        {
            _footerStack.Pop();
        }
    }

    private void AddToParent(WidgetDefinition parent, WidgetDefinition child)
    {
        // Routing to the footer requires the innermost container to be the very modal whose footer
        // is open. A container nested inside the footer is a different parent, so its own children
        // go to its Children as usual.
        if (parent is ModalDefinition modalDef && _footerStack.Count > 0 && string.Equals(_footerStack.Peek(), parent.Id, StringComparison.Ordinal))
        {
            modalDef.FooterChildren.Add(child);
            return;
        }

        if (parent is PanelDefinition p) p.Children.Add(child);
        if (parent is GridDefinition g) g.Children.Add(child);
        if (parent is StackDefinition s) s.Children.Add(child);
        if (parent is TabContainerDefinition tc) tc.Children.Add(child);
        if (parent is TabItemDefinition ti) ti.Children.Add(child);
        if (parent is ModalDefinition md) md.Children.Add(child);
    }
}
