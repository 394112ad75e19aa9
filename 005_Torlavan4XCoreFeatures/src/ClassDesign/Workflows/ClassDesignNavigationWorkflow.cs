/*
 * Screen-level actions for the class design shell: opening and closing it, regenerating basic
 * system designs, and switching to the component designer. Opening and closing go through
 * StaticScreenNavigator and the shared IsOpen session flag. Not every path reloads this screen;
 * leaving for the world view or the designer hands the connection to another screen instead.
 */
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.ComponentDesigner;

namespace Torlavan4X.Core.Features.ClassDesign.Workflows;

internal sealed class ClassDesignNavigationWorkflow
{
    /// <summary>
    /// When open, this navigates to the default world view and marks the feature closed, with no
    /// reload of this screen. When closed, it clears other static-screen state and replaces the
    /// navigation entry. IsOpen is set only after that reload call, so the reload runs while the
    /// flag is still false.
    /// </summary>
    public void ToggleShell(ClassDesignCommandRuntime runtime)
    {
        ClassDesignSessionState session = runtime.State;
        if (session.IsOpen)
        {
            StaticScreenNavigator.NavigateToDefaultWorldView(runtime.FeatureContext, runtime.CommandContext);
            ClassDesignUiFeature.MarkClosed(runtime.ConnectionId);
            return;
        }

        StaticScreenNavigator.ClearState(runtime.ConnectionId);
        runtime.Reload(NavMode.Replace);
        session.IsOpen = true;
    }

    public void RefreshTech(ClassDesignCommandRuntime runtime)
    {
        ClassDesignUiController.EnsureBasicSystemDesigns(runtime.FeatureContext, includeLargeFuel: true);
        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Clears static-screen state, reloads the component designer as a replacing navigation, and
    /// marks it open for this connection. If no designer UI is registered, the reload is skipped
    /// but the open flag is still set.
    /// </summary>
    public void DesignTech(ClassDesignCommandRuntime runtime)
    {
        StaticScreenNavigator.ClearState(runtime.ConnectionId);
        ComponentDesignerUiFeature.Ui?.ReloadDesigner(runtime.FeatureContext, runtime.ConnectionId, NavMode.Replace);
        ComponentDesignerUiFeature.OpenByConnection[runtime.ConnectionId] = true;
    }

    public void ViewTech(ClassDesignCommandRuntime runtime)
    {
        runtime.FeatureContext.Network.SendToConnection(runtime.ConnectionId, "Toast.Show", new ToastDto
        {
            Id = $"class_design_viewtech_{Guid.NewGuid():N}",
            Severity = "warning",
            Title = "Class Design",
            Message = "View Tech is not implemented yet.",
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        runtime.Reload(NavMode.Enqueue);
    }
}
