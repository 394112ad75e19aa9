/*
 * Visits UI elements with paired entry and exit calls; the footer hooks default to doing nothing.
 */
namespace Torlavan.Api.UI;

public interface IUiVisitor
{
    void Visit(IUiElement element);
    void VisitExit(IUiElement element);
    void VisitFooterStart(IUiElement element) { }
    void VisitFooterEnd(IUiElement element) { }
}
