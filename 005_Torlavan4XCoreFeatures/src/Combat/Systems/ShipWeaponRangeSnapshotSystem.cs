using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Sends each faction that has connections the weapon and fire control ranges of its own living
/// ships ("Combat.WeaponRangeSnapshot"), for the map's range rings, and only when those ranges or
/// the faction's set of connections have changed.
/// </summary>
[ModSystem(SystemGroup.Synchronization)]
[RunPhase(SystemRunPhase.PostSynchronization)]
[RunOrder(-76)]
public sealed class ShipWeaponRangeSnapshotSystem : ISystem
{
    private readonly INetworkService _network;
    private readonly Dictionary<long, string> _lastTokens = new();

    public ShipWeaponRangeSnapshotSystem(INetworkService network)
    {
        _network = network;
    }

    /// <summary>The weapon ranges of one ship, as sent to its faction.</summary>
    public sealed record ShipWeaponRangeSnapshot(
        long ShipEntityId,
        long FleetEntityId,
        IReadOnlyList<WeaponRangeEntryDto> WeaponRanges);

    public void Update(IWorld world, GameTime time)
    {
        var connectionsByFaction = new Dictionary<long, string[]>();
        var snapshotsByFaction = new Dictionary<long, List<ShipWeaponRangeSnapshot>>();
        world.ForEach((EntityId raceId, ref RaceComponent race) =>
        {
            string[] connections = FactionConnectionResolver.ResolveConnections(world, _network, raceId.Id, in race);
            if (connections.Length == 0)
                return;

            // Sorted so the connection part of the token does not depend on resolver order.
            Array.Sort(connections, StringComparer.Ordinal);
            connectionsByFaction[raceId.Id] = connections;
            snapshotsByFaction[raceId.Id] = new List<ShipWeaponRangeSnapshot>();
        });

        // Ships of one class share their entries, so each class is resolved once per update.
        var entriesByClass = new Dictionary<long, List<WeaponRangeEntryDto>>();
        world.ForEach((EntityId shipId, ref ShipInstance ship, ref ShipFleetRef fleetRef, ref ShipClassRef classRef) =>
        {
            if (ship.Destroyed || !snapshotsByFaction.TryGetValue(ship.RaceEntityId, out List<ShipWeaponRangeSnapshot>? snapshots))
                return;

            if (!entriesByClass.TryGetValue(classRef.ClassEntityId, out List<WeaponRangeEntryDto>? entries))
            {
                entries = WeaponRangeEntrySupport.GetWeaponRangeEntries(world, new EntityId(classRef.ClassEntityId, 0));
                entriesByClass[classRef.ClassEntityId] = entries;
            }

            // Ships without weapons or fire controls have no rings to draw.
            if (entries.Count > 0)
                snapshots.Add(new ShipWeaponRangeSnapshot(shipId.Id, fleetRef.FleetEntityId, entries));
        });

        foreach (KeyValuePair<long, string[]> pair in connectionsByFaction)
        {
            List<ShipWeaponRangeSnapshot> snapshots = snapshotsByFaction[pair.Key];
            snapshots.Sort((left, right) => left.ShipEntityId.CompareTo(right.ShipEntityId));
            string token = string.Join("|", pair.Value) + "#" + string.Join(";", snapshots.Select(snapshot =>
                FormattableString.Invariant($"{snapshot.ShipEntityId}:{snapshot.FleetEntityId}:{WeaponRangeEntrySupport.EncodeWeaponRangeEntries(snapshot.WeaponRanges)}")));
            if (_lastTokens.TryGetValue(pair.Key, out string? lastToken) && string.Equals(lastToken, token, StringComparison.Ordinal))
                continue;

            ShipWeaponRangeSnapshot[] payload = snapshots.ToArray();
            foreach (string connectionId in pair.Value)
                _network.SendToConnection(connectionId, "Combat.WeaponRangeSnapshot", payload);

            _lastTokens[pair.Key] = token;
        }

        // Factions that lost every connection are forgotten, so they get a fresh snapshot when
        // they reconnect.
        foreach (long factionId in _lastTokens.Keys.Where(id => !connectionsByFaction.ContainsKey(id)).ToArray())
            _lastTokens.Remove(factionId);
    }
}
