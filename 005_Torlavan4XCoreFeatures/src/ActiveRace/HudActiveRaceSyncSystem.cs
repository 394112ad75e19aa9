/*
 * Keeps each client's HUD active-race selector in step by sending UI.Patch messages with the
 * current options and the selected race. Connections marked dirty, by other code or by the
 * navigation-changed event, are patched on the next update. Separately, a full pass patches every
 * connection found through navigation snapshots and human players' connections, at most once every
 * two wall-clock seconds. MarkAllDirty brings that full pass forward to the next update. The dirty
 * set and the flag are static, so every instance shares them.
 */
using System.Diagnostics;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.ActiveRace;

/// <summary>
/// Pushes immediate HUD selector patches when active race changes, plus periodic refresh.
/// </summary>
[ModSystem(SystemGroup.PreSimEvents)]
[RunPhase(SystemRunPhase.Pre)]
public sealed class HudActiveRaceSyncSystem : ISystem
{
    private static readonly HashSet<string> DirtyConnections = new(StringComparer.Ordinal);
    private static bool _globalRaceSetDirty;
    private static Action<string>? _navigationChangedHandler;
    private static INavigationState? _navigationStateForHandler;
    private readonly INetworkService _network;
    private readonly INavigationState? _navigationState;
    /// <summary>
    /// The deadline is measured in Stopwatch seconds since construction, not in GameTime.
    /// </summary>
    private double _nextSyncAt;
    private readonly Stopwatch _wallClock = Stopwatch.StartNew();

    public HudActiveRaceSyncSystem(INetworkService network, INavigationState? navigationState = null)
    {
        _network = network;
        _navigationState = navigationState;
        // The handler fields are static so that only one navigation subscription exists. Each new
        // instance with a navigation state removes the previous handler before adding its own.
        if (navigationState is not null)
        {
            if (_navigationChangedHandler is not null && _navigationStateForHandler is not null)
                _navigationStateForHandler.NavigationChanged -= _navigationChangedHandler;
            _navigationChangedHandler = OnNavigationChanged;
            _navigationStateForHandler = navigationState;
            navigationState.NavigationChanged += _navigationChangedHandler;
        }
    }

    internal static void MarkDirty(string connectionId)
    {
        if (!string.IsNullOrWhiteSpace(connectionId))
            DirtyConnections.Add(connectionId);
    }

    internal static void MarkAllDirty()
    {
        _globalRaceSetDirty = true;
    }

    /// <summary>
    /// Pending work is dropped without sending any patch.
    /// </summary>
    internal static void ClearDirty()
    {
        DirtyConnections.Clear();
        _globalRaceSetDirty = false;
    }

    private static void OnNavigationChanged(string connectionId) => MarkDirty(connectionId);

    public void Update(IWorld world, GameTime time)
    {
        if (DirtyConnections.Count > 0)
        {
            // Copying the set lets it be cleared before patching. Connections marked while
            // patching then wait for the next update instead of changing the set being looped
            // over.
            var snapshot = new List<string>(DirtyConnections);
            DirtyConnections.Clear();
            foreach (string connectionId in snapshot)
                PatchSelectorForConnection(world, connectionId);
        }

        if (_globalRaceSetDirty)
        {
            _globalRaceSetDirty = false;
            // Setting the deadline to zero makes the full pass below run in this same update.
            _nextSyncAt = 0;
        }

        if (_wallClock.Elapsed.TotalSeconds < _nextSyncAt)
            return;

        // For example, a pass at 10.0 seconds sets the next one for 12.0.
        _nextSyncAt = _wallClock.Elapsed.TotalSeconds + 2f;

        // The set removes duplicates, so each connection gets at most one patch per pass. A
        // connection already patched as dirty above can still be patched again here in the same
        // update.
        var connectionSet = new HashSet<string>(StringComparer.Ordinal);
        if (_navigationState is not null)
        {
            foreach (string key in _navigationState.GetSnapshots().Keys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                    connectionSet.Add(key);
            }
        }

        world.ForEach((EntityId playerId, ref PlayerComponent player, ref ConnectionStatusComponent status) =>
        {
            if (!player.IsHuman) return;

            string lastConnection = status.LastConnectionId.ToString();
            if (string.IsNullOrWhiteSpace(lastConnection))
                return;

            connectionSet.Add(lastConnection);

            // The last connection id is mapped to a network player id, and all of that player's
            // connections are added, so the player's other connections are covered too.
            string resolvedPlayerId = _network.GetPlayerId(lastConnection);
            if (!string.IsNullOrWhiteSpace(resolvedPlayerId))
            {
                foreach (string connectionId in _network.GetConnections(resolvedPlayerId))
                {
                    if (!string.IsNullOrWhiteSpace(connectionId))
                        connectionSet.Add(connectionId);
                }
            }
        });

        foreach (string connectionId in connectionSet)
            PatchSelectorForConnection(world, connectionId);
    }

    private void PatchSelectorForConnection(IWorld world, string connectionId)
    {
        var options = ActiveRaceResolver.ActiveRaceOptions(world, connectionId);
        EntityId selected = ActiveRaceResolver.GetActiveRaceId(world, connectionId);

        var optionAssets = new List<object>(options.Count);
        foreach (SelectOptionDefinition option in options)
        {
            optionAssets.Add(new
            {
                label = option.Label,
                value = option.Value?.ToString() ?? string.Empty
            });
        }

        // The value is the race id written with invariant digits, or empty when no race is active.
        string selectedValue = selected != EntityId.Invalid
            ? selected.Id.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        string selectedLabel = string.Empty;
        if (selected != EntityId.Invalid)
        {
            IEntityRef? selectedRef = world.GetEntity(selected);
            if (selectedRef is not null && selectedRef.Has<RaceComponent>())
                selectedLabel = selectedRef.Get<RaceComponent>().Name.ToString().Trim();
        }

        var patches = new List<object>
        {
            new { uiId = "hud_active_race_selector", propertyPath = "Options", value = (object)optionAssets },
            new { uiId = "hud_active_race_selector", propertyPath = "Value", value = selectedValue }
        };

        try
        {
            // Send failures are ignored, so one bad connection does not stop the patch loop.
            _network.SendToConnection(connectionId, "UI.Patch", new { patches });
        }
        catch
        {
            // Connection may be gone.
        }
    }
}
