/*
 * Layout settings for a container: the direction children follow and the gap between them.
 */
using System.Collections.Generic;

namespace Torlavan.Engine.UI.Elements
{
    public class Stack : UiElement
    {
        public StackOrientation Orientation { get; set; }

        public float Gap { get; set; }
    }
}
