/*
 * Builds an indented text dump of a UI tree in Output, one line per element. Visit writes the
 * element's line at the current depth and then increments the depth, and VisitExit decrements it.
 * Calls must therefore pair up around each element's children for the indentation to stay correct.
 */
using System.Collections.Generic;
using Torlavan.Api.UI;
using Torlavan.Engine.UI.Elements;

namespace Torlavan.Engine.UI;

public partial class DebugUiVisitor : IUiVisitor
{
    public DebugUiVisitor()
    {
        Output = new List<string>();
    }

    public void Visit(IUiElement element)
    {
        // The indent is two spaces per level, so an element at depth 2 gets four leading spaces,
        // as in "    [Label] Text='Hi'".
        var res = new string(' ', _depth * 2);
        var elInfo = GetElementInfo(element);
        Output.Add(res + elInfo);
        _depth++;
    }

    public void VisitExit(IUiElement element)
    {
        _depth--;
    }
    
    /// <summary>
    /// Each matching type check overwrites info, so if an element matches several of these types,
    /// the last match wins. An element of any other type yields just the bracketed type name and a
    /// trailing space.
    /// </summary>
    private string GetElementInfo(IUiElement e)
    {
        var typeName = e.GetType().Name;

        var info = "";
        if (e is Label l) info = $"Text='{l.Text}'";
        if (e is Button b) info = $"Text='{b.Text}' Icon='{b.Icon}' Enabled={b.IsEnabled}";

        if (e is Panel p) info = $"Color={p.BackgroundColor.R},{p.BackgroundColor.G},{p.BackgroundColor.B}";

        if (e is Image img) info = $"Asset='{img.Asset}'";

        if (e is Primitive prim) info = $"Shape={prim.Shape} Color={prim.Color.R},{prim.Color.G},{prim.Color.B}";

        if (e is Alert a)
            info = $"Severity='{a.Severity}' Title='{a.Title ?? ""}' Message='{a.Message}' Dismissible={a.IsDismissible} " +
                   $"ActionCommand='{a.ActionCommand ?? ""}' ActionText='{a.ActionText ?? ""}' " +
                   $"IsToast={a.IsToast} IsBanner={a.IsBanner}";

        return $"[{typeName}] {info}";
    }
}
