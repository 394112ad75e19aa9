/*
 * Registers a HUD sync system when the feature is enabled and exposes a player command that sets
 * the caller's active race. When that command's outcome is valid, it broadcasts the change and
 * marks the caller's connection dirty in HudActiveRaceSyncSystem.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Driver;

namespace Torlavan4X.Core.Features.ActiveRace;

/// <summary>Lets a player choose their active race and keeps the HUD in sync with it.</summary>
[Feature("torlavan4x.core.active_race")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class ActiveRaceFeature : IFeature
{
    internal const string ActiveRaceChangedEvent = "Player.ActiveRaceChanged";

    public void OnEnable(IFeatureContext context)
    {
        // The cast yields null when the navigation object does not implement INavigationState, and
        // that null is passed straight to the sync system.
        var navState = context.Navigation as INavigationState;
        context.RegisterSystem(new HudActiveRaceSyncSystem(context.Network, navState));
    }

    public void OnDisable() { }

    [ModCommand("core.set_active_race", Torlavan.Api.Network.PlayerRole.Player)]
    private static void SetActiveRace(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        ActiveRaceCommands.Outcome outcome = ActiveRaceCommands.SetActiveRace(
            featureContext.World, ctx.ConnectionId, payload, ctx.Logger);
        if (outcome.IsValid)
        {
            // The network service is looked up from the command's services and passed as null if
            // it is absent or not an INetworkService.
            ActiveRaceCommands.BroadcastActiveRaceChanged(
                ctx.Services.GetService(typeof(Torlavan.Api.Network.INetworkService)) as Torlavan.Api.Network.INetworkService,
                ctx.PlayerId, ctx.ConnectionId, outcome.RaceId);
            HudActiveRaceSyncSystem.MarkDirty(ctx.ConnectionId);
        }
    }
}
