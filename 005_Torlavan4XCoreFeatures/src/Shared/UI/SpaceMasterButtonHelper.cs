using System.Collections.Generic;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.Shared.UI;

/// <summary>
/// Shows or hides the Space Master buttons of a layout: every button whose id starts with
/// "btn_sm_", wherever it sits in the widget tree.
/// </summary>
internal static class SpaceMasterButtonHelper
{
    private const string SpaceMasterButtonPrefix = "btn_sm_";

    public static void ApplyVisibility(WidgetDefinition layout, bool isVisible)
    {
        if (layout is ButtonDefinition button
            && button.Id is not null
            && button.Id.StartsWith(SpaceMasterButtonPrefix, System.StringComparison.OrdinalIgnoreCase))
        {
            button.IsVisible = isVisible;
        }

        foreach (var child in GetChildren(layout))
        {
            ApplyVisibility(child, isVisible);
        }
    }

    /// <summary>
    /// The child lists of the container widgets, the same ones WidgetUtils.FindById walks.
    /// </summary>
    private static IEnumerable<WidgetDefinition> GetChildren(WidgetDefinition widget)
    {
        switch (widget)
        {
            case ModalDefinition modal:
                return [.. modal.Children, .. modal.FooterChildren];
            case WindowDefinition window:
                return [.. window.HeaderActions, .. window.Children, .. window.FooterChildren];
            case PanelDefinition panel:
                return [.. panel.HeaderActions, .. panel.Children];
            case StackDefinition stack:
                return stack.Children;
            case GridDefinition grid:
                return grid.Children;
            case ScrollBoxDefinition scrollBox:
                return scrollBox.Children;
            case TabContainerDefinition tabContainer:
                return tabContainer.Children;
            case TabItemDefinition tabItem:
                return tabItem.Children;
            case WrapPanelDefinition wrapPanel:
                return wrapPanel.Children;
            case ResponsiveGridDefinition responsiveGrid:
                return responsiveGrid.Children;
            default:
                return [];
        }
    }
}
