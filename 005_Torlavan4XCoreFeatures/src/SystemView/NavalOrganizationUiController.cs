/*
 * Rebuilds the Naval Organization view for one connection: it fetches the "naval_organization"
 * widget asset, fills a clone through NavalOrganizationController.PopulateInitialLayout, navigates
 * to it and then publishes the view. When diagnostics are on, it also times each step and writes
 * the timings and payload size to the console.
 */
namespace Torlavan4X.Core.Features.SystemView;

using System.Diagnostics;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

internal sealed class NavalOrganizationUiController
{
    /// <summary>
    /// Timing output is on only when TORLAVAN_PERF_SYSTEMS is exactly "1", read once at type load.
    /// </summary>
    private static readonly bool s_diag = Environment.GetEnvironmentVariable("TORLAVAN_PERF_SYSTEMS") == "1";

    /// <summary>
    /// Turns a Stopwatch tick difference into milliseconds; with a Frequency of 10,000,000, 25,000
    /// ticks give 2.5 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    internal void ReloadNavalOrganization(IFeatureContext context, string connectionId, NavMode mode = NavMode.Push)
    {
        long ts0 = 0, ts1 = 0, ts2 = 0, ts3 = 0, ts4 = 0;
        if (s_diag) ts0 = Stopwatch.GetTimestamp();

        var template = context.Assets.Get<WidgetDefinition>("naval_organization");
        if (s_diag) ts1 = Stopwatch.GetTimestamp();
        // A missing asset logs a warning and stops before any navigation or publishing.
        if (template is null)
        {
            context.Logger.Warn("NavalOrganization", "Missing UI asset: naval_organization");
            return;
        }

        // The clone, not the asset returned by Assets.Get, is the widget that gets populated and
        // sent.
        var widget = WidgetUtils.CloneWidget(template);
        if (s_diag) ts2 = Stopwatch.GetTimestamp();

        NavalOrganizationController.PopulateInitialLayout(context, connectionId, widget);
        if (s_diag) ts3 = Stopwatch.GetTimestamp();

        context.Navigation.NavigateTo(
            connectionId,
            "naval_organization",
            ViewType.View,
            widget,
            NavMode.Build);
        if (s_diag) ts4 = Stopwatch.GetTimestamp();

        if (s_diag)
        {
            long ts5 = Stopwatch.GetTimestamp();
            int payload = 0;
            // Payload size is the length of the serialized JSON string; any serialization error
            // leaves it at 0 and does not stop the reload.
            try { payload = System.Text.Json.JsonSerializer.Serialize(widget).Length; } catch { }
            Console.WriteLine($"[NavalOrgOpen] getAsset={Ms(ts1-ts0):F2} clone={Ms(ts2-ts1):F2} populate(BuildVM#1)={Ms(ts3-ts2):F2} navigate={Ms(ts4-ts3):F2} refresh(SKIPPED) total={Ms(ts5-ts0):F2} payloadKB={payload/1024.0:F1}");
        }
        // Publishing runs after navigation whether or not diagnostics are on.
        NavalOrganizationController.PublishView(context, connectionId);
    }
}
