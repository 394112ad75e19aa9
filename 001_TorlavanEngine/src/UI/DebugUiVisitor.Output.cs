using System.Collections.Generic;

namespace Torlavan.Engine.UI;

public partial class DebugUiVisitor
{
    /// <summary>One line per visited element, indented by its depth in the tree.</summary>
    public List<string> Output { get; private set; }

    /// <summary>Depth of the element being visited; raised by Visit and lowered by VisitExit.</summary>
    private int _depth;
}
