/*
 * Moves a connection's system view onto a fleet. It looks the fleet up and returns silently if the
 * entity is missing or has no FleetComponent. It then switches the viewed system to the fleet's
 * system, clears static screen state and navigates to the default world view. Finally it sends the
 * client the fleet position in AU to center on, followed by a request to start tracking the same
 * id.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.SystemView
{
    internal static class SystemViewFleetNavigation
    {
        internal static void GotoFleet(IFeatureContext context, CommandContext ctx, EntityId fleetId)
        {
            var fleet = context.World.GetEntity(fleetId);
            if (fleet == null || !fleet.Has<FleetComponent>()) return;
            ref readonly var f = ref fleet.Get<FleetComponent>();

            SystemViewContext.SwitchViewedSystem(context, ctx.ConnectionId, f.SystemEntityId);

            StaticScreenNavigator.ClearState(ctx.ConnectionId);
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);

            double fleetXAu = NormalizeKmToAu(f.X);
            double fleetYAu = NormalizeKmToAu(f.Y);
            context.Network.SendToConnection(ctx.ConnectionId, "SystemView.CenterOn",
                new { x = fleetXAu, y = fleetYAu, id = fleetId.Id, kind = "fleet", focus = "fleet_focus" });
            context.Network.SendToConnection(ctx.ConnectionId, "SystemView.StartTracking", new { id = fleetId.Id });
        }

        /// <summary>
        /// Converts a raw value that the generated-system companion approach stored as
        /// kilometers into AU.  Values already in AU (below 1 000) are returned unchanged.
        /// </summary>
        private static double NormalizeKmToAu(double km)
        {
            // NaN or an infinity becomes 0, so a non-finite coordinate is never sent to the
            // client.
            if (!double.IsFinite(km)) return 0;
            if (Math.Abs(km) < 1_000) return km;
            // For example, 299 600 000 becomes about 2.0 AU. A value of exactly 1 000 falls
            // through to this division and becomes about 0.0000067.
            return km / 149_600_000.0;
        }
    }
}
