/*
 * Turns a tree of widget definitions into a tree of live UI elements. Create picks the element
 * type from the definition's runtime type and copies that type's settings, then applies the layout
 * fields every definition shares. If a world is supplied and the DataContext resolves to an
 * existing entity, it attaches an entity binding context. It then creates the declared bindings
 * and finally recurses into child lists through AddChildren. Labels, tree views, tree nodes and
 * menus have their own helpers, and tree nodes repeat the data-context and binding steps for
 * themselves.
 */
using Torlavan.Api.Primitives;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Engine.UI.DataBinding;
using Torlavan.Engine.UI.Elements;
using Stack = Torlavan.Engine.UI.Elements.Stack;

namespace Torlavan.Engine.UI;

/// <summary>
/// Holds no fields, so each call builds new element objects and nothing carries over between calls.
/// </summary>
public static class UiElementFactory
{
    /// <summary>
    /// The steps run in a fixed order: type-specific settings, shared fields, data context,
    /// bindings, then children. Children are built last, after the parent is fully set up. The
    /// world is only used to resolve DataContext into an entity; when it is null, elements still
    /// get their bindings but never an EcsDataContext.
    /// </summary>
    public static UiElement Create(WidgetDefinition def, Torlavan.Api.IWorld? world = null)
    {
        UiElement element;
        // Cases are tested from top to bottom. WindowDefinition must stay ahead of
        // PanelDefinition, because the children step below handles windows inside the
        // PanelDefinition branch; if it moved after, windows would be built as plain panels.
        switch (def)
        {
            // ParseOrientation matches only the exact string "Horizontal". Anything else,
            // including null or "horizontal", gives a vertical stack.
            case StackDefinition st:
                element = new Stack
                {
                    Orientation = ParseOrientation(st.Orientation)
                };
                break;
            // A grid takes no settings of its own here, only the shared fields and its children.
            case GridDefinition:
                element = new Grid();
                break;
            case LabelDefinition label:
                // CreateLabel may turn braced text into a template binding instead of literal
                // text.
                element = CreateLabel(label);
                break;
            case ButtonDefinition btn:
                element = new Button
                {
                    Text = btn.Text,
                    Icon = btn.Icon,
                    Command = btn.Command,
                    IsEnabled = btn.IsEnabled
                };
                break;
            case ImageDefinition img:
                element = new Image
                {
                    Asset = img.Asset
                };
                break;
            case PrimitiveDefinition prim:
                // Only "Circle" gives a circle; every other shape string gives a rectangle. A
                // colour FromHex cannot parse becomes white.
                element = new Primitive
                {
                    Shape = ParseShape(prim.Shape),
                    Color = FromHex(prim.Color)
                };
                break;
            case ModalDefinition modal:
                element = new Modal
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
            case WindowDefinition win:
                element = new Window
                {
                    Title = win.Title,
                    Icon = win.Icon,
                    IsActive = win.IsActive,
                    Left = win.Left,
                    Top = win.Top
                };
                break;
            case PanelDefinition pnl:
                element = new Panel
                {
                    Title = pnl.Title
                };
                break;
            case ScrollBoxDefinition:
                // A scroll box is built as a plain Panel; its children are added in the
                // ScrollBoxDefinition branch below.
                element = new Panel();
                break;
            case InputDefinition inp:
                // A null Value becomes "" and a null InputType becomes "text", so the input never
                // holds null for either.
                element = new TextInput
                {
                    Value = inp.Value ?? "",
                    Placeholder = inp.Placeholder,
                    InputType = inp.InputType ?? "text"
                };
                break;
            case CheckboxDefinition chk:
                element = new Checkbox
                {
                    IsChecked = chk.IsChecked,
                    Label = chk.Label
                };
                break;
            case SliderDefinition sld:
                element = new Slider
                {
                    Value = sld.Value,
                    Min = sld.Min,
                    Max = sld.Max,
                    Step = sld.Step,
                    ShowValue = sld.ShowValue
                };
                break;
            case ProgressBarDefinition prg:
                // The element stores floats, so the definition's Value, Min and Max are cast.
                element = new ProgressBar
                {
                    Value = (float)prg.Value,
                    Minimum = (float)prg.Min,
                    Maximum = (float)prg.Max,
                    Variant = prg.Variant,
                    IsCompact = prg.IsCompact,
                    IsIndeterminate = prg.IsIndeterminate,
                    IsPaused = prg.IsPaused,
                    ShowLabel = prg.ShowLabel,
                    AriaLabel = prg.AriaLabel
                };
                break;
            case SelectDefinition sel:
                // Each option is copied into a new SelectOption. Options must be non-null, or
                // ConvertAll throws.
                element = new Select
                {
                    Value = sel.Value,
                    Options = sel.Options.ConvertAll(o => new SelectOption { Label = o.Label, Value = o.Value, IsDisabled = o.IsDisabled }),
                    IsSearchable = sel.IsSearchable,
                    Variant = sel.Variant,
                    IsCompact = sel.IsCompact,
                    IsClearable = sel.IsClearable,
                    Placeholder = sel.Placeholder
                };
                break;
            case RadioDefinition rad:
                element = new Radio
                {
                    IsChecked = rad.IsChecked,
                    Value = rad.Value,
                    GroupValue = rad.GroupValue,
                    Name = rad.Name,
                    Label = rad.Label
                };
                break;
            case TreeDefinition trv:
                // The world is passed on so that each tree node can resolve its own DataContext.
                element = CreateTreeView(trv, world);
                break;
            case AlertDefinition alt:
                element = new Elements.Alert
                {
                    Severity = alt.Severity,
                    Title = alt.Title,
                    Message = alt.Message,
                    IsDismissible = alt.IsDismissible,
                    AutoCloseMs = alt.AutoCloseMs,
                    ActionCommand = alt.ActionCommand,
                    ActionText = alt.ActionText,
                    ActionPayload = alt.ActionPayload,
                    Icon = alt.Icon,
                    IsToast = alt.IsToast,
                    IsBanner = alt.IsBanner
                };
                break;
            case BadgeDefinition bdg:
                element = new Elements.Badge
                {
                    Text = bdg.Text,
                    Variant = bdg.Variant,
                    Size = bdg.Size,
                    Shape = bdg.Shape,
                    Icon = bdg.Icon,
                    IsDot = bdg.IsDot,
                    IsOverlay = bdg.IsOverlay,
                    OverlayPosition = bdg.OverlayPosition,
                    MaxValue = bdg.MaxValue,
                    IsPulsing = bdg.IsPulsing
                };
                break;
            case BreadcrumbsDefinition brd:
                // Path must be non-null; each crumb is copied into a new BreadcrumbItem.
                element = new Elements.Breadcrumbs
                {
                    Path = brd.Path.ConvertAll(i => new BreadcrumbItem
                    {
                        Label = i.Label,
                        Command = i.Command,
                        CommandPayload = i.CommandPayload,
                        Icon = i.Icon,
                        IsDisabled = i.IsDisabled,
                        IsWarning = i.IsWarning
                    })
                };
                break;
            case NavigationMenuDefinition nav:
                // Menu items are converted recursively through every nesting level.
                element = new Elements.NavigationMenu
                {
                    Items = ConvertMenuItems(nav.Items)
                };
                break;
            case PaginationDefinition pag:
                element = new Elements.Pagination
                {
                    CurrentPage = pag.CurrentPage,
                    TotalPages = pag.TotalPages,
                    MaxVisiblePages = pag.MaxVisiblePages,
                    IsCompact = pag.IsCompact,
                    Size = pag.Size,
                    PageChangedCommand = pag.PageChangedCommand
                };
                break;
            case TypographyDefinition typ:
                element = new Elements.Typography
                {
                    Text = typ.Text,
                    Variant = typ.Variant,
                    Color = typ.Color,
                    Weight = typ.Weight,
                    TextAlign = typ.TextAlign
                };
                break;
            case CheckGroupDefinition cgp:
                // A null SelectedValues becomes a new empty list, so the group always starts with
                // a list.
                element = new CheckGroup
                {
                    Label = cgp.Label,
                    Items = cgp.Items,
                    SelectedValues = cgp.SelectedValues ?? new List<string>(),
                    Orientation = ParseOrientation(cgp.Orientation),
                    IsError = cgp.IsError,
                    Variant = cgp.Variant,
                    IsCompact = cgp.IsCompact,
                    HasAccentStrip = cgp.HasAccentStrip,
                    Command = cgp.Command
                };
                break;
            case OptionGroupDefinition ogp:
                element = new OptionGroup
                {
                    Label = ogp.Label,
                    Items = ogp.Items,
                    SelectedValue = ogp.SelectedValue,
                    Orientation = ParseOrientation(ogp.Orientation),
                    IsError = ogp.IsError,
                    IsCompact = ogp.IsCompact,
                    Command = ogp.Command
                };
                break;
            case RadioGroupDefinition rgp:
                element = new RadioGroup
                {
                    Label = rgp.Label,
                    Items = rgp.Items,
                    SelectedValue = rgp.SelectedValue,
                    Orientation = ParseOrientation(rgp.Orientation),
                    IsError = rgp.IsError,
                    Command = rgp.Command
                };
                break;
            case TooltipDefinition tip:
                element = new Elements.TooltipElement
                {
                    Text = tip.Text,
                    Placement = tip.Placement,
                    Severity = tip.Severity
                };
                break;
            case TextAreaDefinition tar:
                // A text area reuses TextInput with InputType fixed to "textarea", whatever the
                // definition holds.
                element = new TextInput
                {
                    Value = tar.Value ?? "",
                    Placeholder = tar.Placeholder,
                    InputType = "textarea"
                };
                break;
            case StatusBarDefinition sbr:
                element = new StatusBar
                {
                    FormattedDate = sbr.FormattedDate,
                    FormattedResources = sbr.FormattedResources,
                    FormattedWealth = sbr.FormattedWealth,
                    FormattedWealthIncome = sbr.FormattedWealthIncome,
                    FormattedWealthExpense = sbr.FormattedWealthExpense,
                    FormattedWealthNet = sbr.FormattedWealthNet,
                    FormattedMineralProduction = sbr.FormattedMineralProduction,
                    FormattedMineralUsage = sbr.FormattedMineralUsage,
                    FormattedPopulation = sbr.FormattedPopulation,
                    FormattedPopulationGrowth = sbr.FormattedPopulationGrowth
                };
                break;
            case TabContainerDefinition tc:
                element = new Elements.TabContainer
                {
                    Orientation = ParseOrientation(tc.Orientation),
                    ActiveIndex = tc.ActiveIndex,
                    Command = tc.Command
                };
                break;
            case TabItemDefinition ti:
                element = new Elements.TabItem
                {
                    Title = ti.Title,
                    Icon = ti.Icon,
                    IsDisabled = ti.IsDisabled,
                    IsWarning = ti.IsWarning,
                    IsError = ti.IsError,
                    IsDirty = ti.IsDirty,
                    MetaText = ti.MetaText
                };
                break;
            case DataGridDefinition dg:
                // Only the exact strings "Single" and "Extended" select a mode; anything else,
                // including null, gives None. The tree view below defaults to "Single" instead.
                element = new Elements.DataGrid
                {
                    SelectionMode = dg.SelectionMode switch
                    {
                        "Single" => Elements.SelectionMode.Single,
                        "Extended" => Elements.SelectionMode.Extended,
                        _ => Elements.SelectionMode.None
                    }
                };
                break;
            case DateTimeDefinition dt:
                element = new Elements.DateTimeElement
                {
                    Value = dt.Value,
                    Eta = dt.Eta
                };
                break;
            default:
                // Any definition type not listed above becomes an empty Panel. It still gets the
                // shared fields and bindings, and gets children only if it matches a branch below.
                element = new Panel();
                break;
        }

        // A missing Id is replaced with a new GUID string, so building the same definition twice
        // gives two different ids.
        element.Id = def.Id ?? Guid.NewGuid().ToString();
        element.Width = def.Width;
        element.Height = def.Height;
        element.Padding = def.Padding;
        element.Margin = def.Margin;
        element.HorizontalAlignment = def.HorizontalAlignment;
        element.VerticalAlignment = def.VerticalAlignment;
        element.Style = def.Style;
        element.IsVisible = def.IsVisible;
        // A null grid position means row 0 and column 0; a null span means 1.
        element.GridRow = def.GridRow ?? 0;
        element.GridColumn = def.GridColumn ?? 0;
        element.GridRowSpan = def.GridRowSpan ?? 1;
        element.GridColumnSpan = def.GridColumnSpan ?? 1;

        // Wire up data context
        if (world != null && def.DataContext != null)
        {
            // The element gets a context only when DataContext resolves to an id and the world
            // returns an entity for it. A stale or unknown id leaves EcsDataContext unset without
            // any error.
            if (TryResolveEntityId(def.DataContext, out var entityId))
            {
                var entity = world.GetEntity(entityId);
                if (entity != null)
                {
                    element.EcsDataContext = new EcsBindingContext(entity);
                }
            }
        }

        // Wire up bindings
        if (def.Bindings != null)
        {
            foreach (var bindDef in def.Bindings)
            {
                // Only the exact string "TwoWay" gives two-way binding; every other mode,
                // including null, is one-way.
                var mode = bindDef.Mode == "TwoWay" ? BindingMode.TwoWay : BindingMode.OneWay;
                // Each binding targets the new element itself. A null StringFormat becomes "",
                // while Template is passed through as given. For labels, these bindings follow the
                // template binding that CreateLabel already added.
                var binding = new Binding(element, bindDef.TargetProperty, bindDef.Path, mode)
                {
                    StringFormat = bindDef.StringFormat ?? "",
                    Template = bindDef.Template
                };
                element.Bindings.Add(binding);
            }
        }

        // Add children recursively
        if (def is ModalDefinition modalDef && element is Elements.Modal modalEl)
        {
            // A modal keeps body and footer children in separate lists. Neither definition list is
            // checked for null here, so both must be non-null.
            AddChildren(modalDef.Children, modalEl.Children, world);
            AddChildren(modalDef.FooterChildren, modalEl.FooterChildren, world);
        }
        else if (def is StackDefinition { Children: not null } stackDef)
        {
            // Each of these branches runs only when Children is non-null; a null list leaves the
            // element without children. Only the first matching branch runs.
            AddChildren(stackDef.Children, element.Children, world);
        }
        else if (def is GridDefinition { Children: not null } gridDef)
        {
            AddChildren(gridDef.Children, element.Children, world);
        }
        else if (def is PanelDefinition { Children: not null } panelDef)
        {
            AddChildren(panelDef.Children, element.Children, world);
            // Windows arrive here through the PanelDefinition pattern. Footer children are added
            // only when FooterChildren has items, and that list must be non-null because Count is
            // read directly.
            if (def is WindowDefinition wDef && wDef.FooterChildren.Count > 0 && element is Elements.Window wEl)
            {
                AddChildren(wDef.FooterChildren, wEl.FooterChildren, world);
            }
        }
        else if (def is ScrollBoxDefinition { Children: not null } scrollDef)
        {
            AddChildren(scrollDef.Children, element.Children, world);
        }
        else if (def is TooltipDefinition { Children: not null } tipDef)
        {
            AddChildren(tipDef.Children, element.Children, world);
        }
        else if (def is TabContainerDefinition { Children: not null } tabDef)
        {
            AddChildren(tabDef.Children, element.Children, world);
        }
        else if (def is TabItemDefinition { Children: not null } tabItemDef)
        {
            AddChildren(tabItemDef.Children, element.Children, world);
        }
        else if (def is StatusBarDefinition { Children: not null } sbr2)
        {
            AddChildren(sbr2.Children, element.Children, world);
        }

        return element;
    }

    /// <summary>
    /// Builds each child through Create with the same world and appends it, keeping the source
    /// order. Recursion depth equals the depth of the definition tree.
    /// </summary>
    private static void AddChildren(IEnumerable<WidgetDefinition> source, List<UiElement> target, Torlavan.Api.IWorld? world)
    {
        foreach (var child in source)
        {
            target.Add(Create(child, world));
        }
    }

    /// <summary>
    /// If the text contains both '{' and '}' anywhere, in any order, the whole text becomes the
    /// Template of a one-way binding with an empty Path, and Text is cleared. For example, "Pop:
    /// {Population}" yields that template and Text "", while "Hello" stays literal.
    /// </summary>
    private static Elements.Label CreateLabel(LabelDefinition def)
    {
        var label = new Elements.Label { Text = def.Text };
        if (!string.IsNullOrWhiteSpace(def.Text) && def.Text.Contains('{') && def.Text.Contains('}'))
        {
            label.Bindings.Add(new Binding(label, "Text", "", BindingMode.OneWay) { Template = def.Text });
            label.Text = ""; // Clear it since binding will set it
        }
        return label;
    }

    /// <summary>
    /// A null or whitespace SelectionMode becomes "Single"; any other string is kept unchanged.
    /// Nodes is cleared before filling, so the tree holds only the definition's nodes in order.
    /// def.Nodes must be non-null.
    /// </summary>
    private static Elements.TreeView CreateTreeView(TreeDefinition def, Torlavan.Api.IWorld? world)
    {
        var tv = new Elements.TreeView
        {
            FilterText = def.FilterText,
            ShowSearch = def.ShowSearch,
            SearchPlaceholder = def.SearchPlaceholder,
            DragDropEnabled = def.DragDropEnabled,
            AllowReorder = def.AllowReorder,
            AllowReparenting = def.AllowReparenting,
            ShowDragHandle = def.ShowDragHandle,
            SelectionMode = string.IsNullOrWhiteSpace(def.SelectionMode) ? "Single" : def.SelectionMode,
            OnSelectionChanged = def.OnSelectionChanged,
            OnItemDoubleClicked = def.OnItemDoubleClicked,
            OnNodeMoved = def.OnNodeMoved
        };
        tv.Nodes.Clear();
        foreach (var nodeDef in def.Nodes)
        {
            tv.Nodes.Add(CreateTreeNode(nodeDef, world));
        }
        return tv;
    }

    /// <summary>
    /// Copies the node's settings, then repeats Create's entity-context and binding steps against
    /// the node instead of an element.
    /// </summary>
    private static Elements.TreeView.Node CreateTreeNode(TreeNodeDefinition def, Torlavan.Api.IWorld? world, Torlavan.Api.UI.IBindingContext? inheritedContext = null)
    {
        var node = new Elements.TreeView.Node
        {
            Id = def.Id,
            Text = def.Text,
            IsExpanded = def.IsExpanded,
            IsSelected = def.IsSelected,
            IsVisible = def.IsVisible,
            IsDraggable = def.IsDraggable,
            IsDropTarget = def.IsDropTarget,
            Style = def.Style,
            MetaText = def.MetaText,
            Icon = def.Icon,
            IconClass = def.IconClass,
            DataContext = def.DataContext,
            Command = def.Command,
            CommandPayload = def.CommandPayload,
            DoubleClickCommand = def.DoubleClickCommand,
            DoubleClickPayload = def.DoubleClickPayload,
            IsCheckable = def.IsCheckable,
            IsChecked = def.IsChecked,
            IsCheckDisabled = def.IsCheckDisabled,
            IsRecursive = def.IsRecursive,
            ShowSelectionCount = def.ShowSelectionCount,
            CheckCommand = def.CheckCommand,
            CheckCommandPayload = def.CheckCommandPayload,

            Title = def.Title,
            TooltipChildren = def.TooltipChildren,
            TooltipSeverity = def.TooltipSeverity,
            DataId = def.DataId,
            ContextMenuItems = def.ContextMenuItems
        };

        if (world != null && def.DataContext != null)
        {
            // As in Create, an unresolvable DataContext or a missing entity leaves the node
            // without EcsDataContext.
            if (TryResolveEntityId(def.DataContext, out var entityId))
            {
                var entity = world.GetEntity(entityId);
                if (entity != null)
                {
                    node.EcsDataContext = new EcsBindingContext(entity);
                }
            }
        }

        if (def.Bindings != null)
        {
            foreach (var bindDef in def.Bindings)
            {
                // The same rule as for elements: only "TwoWay" gives two-way binding; everything
                // else is one-way.
                var mode = bindDef.Mode == "TwoWay" ? BindingMode.TwoWay : BindingMode.OneWay;
                var binding = new Binding(node, bindDef.TargetProperty, bindDef.Path, mode)
                {
                    StringFormat = bindDef.StringFormat ?? "",
                    Template = bindDef.Template
                };
                node.Bindings.Add(binding);
            }
        }

        var ctxForChildren = node.EcsDataContext ?? inheritedContext;
        // Children are built depth-first with the same world, each resolving its own DataContext.
        // def.Children must be non-null.
        foreach (var child in def.Children)
        {
            node.Children.Add(CreateTreeNode(child, world, ctxForChildren));
        }

        return node;
    }

    /// <summary>
    /// Exact, case-sensitive comparisons: only "Horizontal" and "Circle" select the non-default
    /// value.
    /// </summary>
    private static StackOrientation ParseOrientation(string o) => o == "Horizontal" ? StackOrientation.Horizontal : StackOrientation.Vertical;
    private static PrimitiveShape ParseShape(string s) => s == "Circle" ? PrimitiveShape.Circle : PrimitiveShape.Rect;
    /// <summary>
    /// Reads "#RRGGBB" or "#RRGGBBAA" (the '#' is optional); anything else gives white.
    /// </summary>
    private static Color FromHex(string hex)
    {
        // A null input becomes empty and then fails the length check. TrimStart removes every
        // leading '#', so "##FF0000" still parses.
        var digits = (hex ?? string.Empty).Trim().TrimStart('#');
        // Only 6 or 8 digits are accepted, and at most 8 hex digits always fit in a uint. A "0x"
        // prefix or any non-hex character makes the parse fail.
        if ((digits.Length != 6 && digits.Length != 8) ||
            !uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return Color.White;
        }

        // Six digits get alpha 0xFF appended. For example, "#FF8000" parses to 0xFF8000, becomes
        // 0xFF8000FF, and passes 0xFF, 0x80, 0x00, 0xFF from the high byte to the low byte.
        if (digits.Length == 6) value = (value << 8) | 0xFF;
        return new Color((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    /// <summary>
    /// Tries three shapes in order and stops at the first match: an EntityId itself, a JSON object
    /// with PascalCase then camelCase names, and finally any object with matching properties read
    /// through reflection.
    /// </summary>
    private static bool TryResolveEntityId(object dataContext, out Torlavan.Api.EntityId entityId)
    {
        // Set before any check, so every failed attempt returns Invalid.
        entityId = Torlavan.Api.EntityId.Invalid;

        if (dataContext is Torlavan.Api.EntityId id)
        {
            entityId = id;
            return true;
        }

        // If serialized as JSON, the value may arrive as JsonElement.
        if (dataContext is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Object } el)
        {
            // Both names must use the same casing; "Id" paired with "generation" matches neither
            // pair. Id must be an integer that fits a long and Generation one that fits an int, so
            // 1.5 or "5" is rejected.
            if (TryGetLong(el, "Id", out var newIdVal) && TryGetInt(el, "Generation", out var newGenVal))
            {
                entityId = new Torlavan.Api.EntityId(newIdVal, newGenVal);
                return true;
            }

            if (TryGetLong(el, "id", out var idVal) && TryGetInt(el, "generation", out var genVal))
            {
                entityId = new Torlavan.Api.EntityId(idVal, genVal);
                return true;
            }
        }

        // Fall back to reflection for shapes like { Id: long, Generation: int }
        var type = dataContext.GetType();
        var idProp = type.GetProperty("Id") ?? type.GetProperty("id");
        var genProp = type.GetProperty("Generation") ?? type.GetProperty("generation");
        // The boxed values must be exactly long and int. An int Id or a long Generation does not
        // match, and the call returns false.
        if (idProp?.GetValue(dataContext) is long idLong && genProp?.GetValue(dataContext) is int genInt)
        {
            entityId = new Torlavan.Api.EntityId(idLong, genInt);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The property lookup is case-sensitive. A missing property or a non-number kind returns false
    /// with value 0, and so does a number that is fractional or outside the long range.
    /// </summary>
    private static bool TryGetLong(System.Text.Json.JsonElement obj, string prop, out long value)
    {
        value = 0;
        if (!obj.TryGetProperty(prop, out var el)) return false;
        return el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt64(out value);
    }

    /// <summary>
    /// Works like TryGetLong, but the number must be an integer within the int range.
    /// </summary>
    private static bool TryGetInt(System.Text.Json.JsonElement obj, string prop, out int value)
    {
        value = 0;
        if (!obj.TryGetProperty(prop, out var el)) return false;
        return el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt32(out value);
    }

    /// <summary>
    /// Recursive: every level's Items must be non-null, and an empty list ends the recursion. Each
    /// level is copied into new MenuItem objects in the same order.
    /// </summary>
    private static List<MenuItem> ConvertMenuItems(List<MenuItemDefinition> defs)
    {
        return defs.ConvertAll(d => new MenuItem
        {
            Text = d.Text,
            Command = d.Command,
            CommandPayload = d.CommandPayload,
            Items = ConvertMenuItems(d.Items),
            IsSeparator = d.IsSeparator,
            IsDisabled = d.IsDisabled,
            IsChecked = d.IsChecked,
            Shortcut = d.Shortcut,
            Icon = d.Icon,
            Style = d.Style
        });
    }
}
