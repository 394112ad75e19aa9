/*
 * Sends each connected faction a sorted list of its own ships' sensor state, but only when that
 * list or the set of receiving connections changed since the last send. Each Update rebuilds
 * per-faction buckets for factions with at least one connection. It then fills them from live
 * ships that carry instance, fleet and capability components, and turns each bucket into a text
 * token. That token is compared with the stored one, the list is sent if needed, and tokens of
 * factions no longer connected are forgotten. Active sensor entries are cached per class across
 * ticks and flushed on a simulation-time interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(SystemGroup.Synchronization)]
[RunPhase(SystemRunPhase.PostSynchronization)]
[RunOrder(-77)]
public sealed class SensorShipSnapshotSystem : ISystem
{
    private readonly INetworkService _network;
    /// <summary>
    /// The last tokens sent per faction persist across ticks and drive change detection. The two
    /// per-faction dictionaries below are rebuilt on every Update.
    /// </summary>
    private readonly Dictionary<long, string> _lastSnapshotTokens = new();
    private readonly Dictionary<long, string> _lastConnectionTokens = new();
    private readonly Dictionary<long, List<SensorShipSnapshotDto>> _snapshotsByFaction = new();
    private readonly Dictionary<long, string[]> _connectionsByFaction = new();
    // Cache of classId → active sensor entries; cleared every 10 days of simulation time.
    private readonly Dictionary<long, List<ActiveSensorEntryDto>> _activeEntriesByClass = new();
    private const double ActiveEntriesFlushIntervalSeconds = 864000.0; // 10 days in seconds
    /// <summary>
    /// Starting at -1 means the first flush happens once TotalTime reaches 863999, since 863999 -
    /// (-1) = 864000. Before that, the cache simply fills as classes are seen.
    /// </summary>
    private double _lastActiveEntriesFlushSimTime = -1.0;

    public SensorShipSnapshotSystem(INetworkService network)
    {
        _network = network;
    }

    public void Update(IWorld world, GameTime time)
    {
        _snapshotsByFaction.Clear();
        _connectionsByFaction.Clear();

        // Cached class entries are reused until this flush, so changes to a class's components
        // show up in snapshots only after the next flush.
        if (time.TotalTime - _lastActiveEntriesFlushSimTime >= ActiveEntriesFlushIntervalSeconds)
        {
            _activeEntriesByClass.Clear();
            _lastActiveEntriesFlushSimTime = time.TotalTime;
        }

        world.ForEach((EntityId raceId, ref RaceComponent race) =>
        {
            string[] connections = FactionConnectionResolver.ResolveConnections(world, _network, raceId.Id, in race);
            // Factions with no connections get no bucket, so their ships are skipped below and
            // nothing is sent for them.
            if (connections.Length == 0)
                return;

            // Ordinal sorting makes the joined connection token independent of the order the
            // resolver returns connections in.
            Array.Sort(connections, StringComparer.Ordinal);
            _connectionsByFaction[raceId.Id] = connections;
            _snapshotsByFaction[raceId.Id] = new List<SensorShipSnapshotDto>();
        });

        // Only entities with all three components are visited. A ship still lacking
        // ShipSensorCapabilities is absent until the bootstrap system adds one.
        world.ForEach((
            EntityId shipId,
            ref ShipInstance ship,
            ref ShipFleetRef shipFleetRef,
            ref ShipSensorCapabilities capabilities) =>
        {
            if (ship.Destroyed || ship.RaceEntityId <= 0)
                return;

            if (!_snapshotsByFaction.TryGetValue(ship.RaceEntityId, out List<SensorShipSnapshotDto>? snapshots))
                return;

            IEntityRef? shipRef = world.GetEntity(shipId);
            // A ship without SensorSettings is reported with a default-constructed SensorSettings.
            SensorSettings settings = shipRef != null && shipRef.Has<SensorSettings>()
                ? shipRef.Get<SensorSettings>()
                : new SensorSettings();

            // Resolve active sensor entries once per distinct class, not once per ship.
            List<ActiveSensorEntryDto> activeEntries;
            if (shipRef != null && shipRef.Has<ShipClassRef>())
            {
                long classEntityId = shipRef.Get<ShipClassRef>().ClassEntityId;
                // Every ship of a class receives the same cached list instance, and that list is
                // also what gets sent and encoded.
                if (!_activeEntriesByClass.TryGetValue(classEntityId, out activeEntries!))
                {
                    activeEntries = SensorCapabilitySupport.GetActiveSensorEntries(world, new EntityId(classEntityId, 0));
                    _activeEntriesByClass[classEntityId] = activeEntries;
                }
            }
            else
            {
                // A ship without a class reference gets a fresh empty list, which is not cached.
                activeEntries = new List<ActiveSensorEntryDto>();
            }

            snapshots.Add(new SensorShipSnapshotDto
            {
                ShipEntityId = shipId.Id,
                FleetEntityId = shipFleetRef.FleetEntityId,
                RaceEntityId = ship.RaceEntityId,
                ActiveSensorRangeKm = capabilities.ActiveSensorRangeKm,
                MaxThermalSensitivity = capabilities.MaxThermalSensitivity,
                MaxEMSensitivity = capabilities.MaxEMSensitivity,
                MaxELINTSensitivity = capabilities.MaxELINTSensitivity,
                ActiveSensorsOn = settings.ActiveSensorsOn,
                TransponderActive = settings.TransponderActive,
                ActiveJammerOn = settings.ActiveJammerOn,
                ActiveSensorEntries = activeEntries
            });
        });

        foreach (KeyValuePair<long, string[]> pair in _connectionsByFaction)
        {
            long factionId = pair.Key;
            string[] connections = pair.Value;
            List<SensorShipSnapshotDto> snapshots = _snapshotsByFaction[factionId];
            // Sorting by ship id fixes the order of both the token and the payload, whatever order
            // ForEach visited ships in.
            snapshots.Sort((left, right) => left.ShipEntityId.CompareTo(right.ShipEntityId));

            string snapshotToken = BuildSnapshotToken(snapshots);
            string connectionToken = string.Join("|", connections);
            // A send happens when no token is stored yet or either token differs. For example, a
            // new client joining with unchanged ships changes only the connection token, and that
            // still resends the full list to every connection of the faction.
            bool shouldSend = !_lastSnapshotTokens.TryGetValue(factionId, out string? lastSnapshotToken)
                || !string.Equals(lastSnapshotToken, snapshotToken, StringComparison.Ordinal);
            shouldSend |= !_lastConnectionTokens.TryGetValue(factionId, out string? lastConnectionToken)
                || !string.Equals(lastConnectionToken, connectionToken, StringComparison.Ordinal);

            if (shouldSend)
            {
                for (int i = 0; i < connections.Length; i++)
                {
                    _network.SendToConnection(
                        connections[i],
                        "Sensors.ShipSnapshot",
                        snapshots.ToArray());
                }

                // Tokens are stored only after a send, so an unchanged faction keeps its old
                // tokens and stays quiet.
                _lastSnapshotTokens[factionId] = snapshotToken;
                _lastConnectionTokens[factionId] = connectionToken;
            }
        }

        // A faction that lost all its connections this tick has its tokens dropped, so its first
        // snapshot after reconnecting is always sent.
        long[] staleFactionIds = _lastSnapshotTokens.Keys.Concat(_lastConnectionTokens.Keys)
            .Where(factionId => !_connectionsByFaction.ContainsKey(factionId))
            .Distinct()
            .ToArray();
        for (int i = 0; i < staleFactionIds.Length; i++)
        {
            _lastSnapshotTokens.Remove(staleFactionIds[i]);
            _lastConnectionTokens.Remove(staleFactionIds[i]);
        }
    }

    private static string BuildSnapshotToken(IReadOnlyList<SensorShipSnapshotDto> snapshots)
    {
        // Floats use three decimals and booleans print as True/False. Changes that round to the
        // same three decimals, or to the same single decimal in the encoded entries, do not
        // trigger a resend.
        return string.Join(
            ";",
            snapshots.Select(snapshot =>
                FormattableString.Invariant(
                    $"{snapshot.ShipEntityId}:{snapshot.FleetEntityId}:{snapshot.RaceEntityId}:{snapshot.ActiveSensorRangeKm:F3}:{snapshot.MaxThermalSensitivity:F3}:{snapshot.MaxEMSensitivity:F3}:{snapshot.MaxELINTSensitivity:F3}:{snapshot.ActiveSensorsOn}:{snapshot.TransponderActive}:{snapshot.ActiveJammerOn}:{SensorCapabilitySupport.EncodeActiveSensorEntries(snapshot.ActiveSensorEntries)}")));
    }
}
