/*
 * Element state for a page picker: current and total page counts, how many page buttons to show,
 * and a page-change command name.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class Pagination : UiElement
    {
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int MaxVisiblePages { get; set; }
        public bool IsCompact { get; set; }
        public string Size { get; set; }
        public string PageChangedCommand { get; set; }
    }
}
