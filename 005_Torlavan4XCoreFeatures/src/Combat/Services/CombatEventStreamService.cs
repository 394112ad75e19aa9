/*
 * Keeps a capped, in-memory log of space and ground combat events for display. Start subscribes
 * one handler per event type on the event bus. Each handler turns its event into a
 * CombatLogEntryDto with a unique id, a tick label and readable summary and detail text.
 * AppendEntry then adds the entry under a lock, drops the oldest entries beyond the cap and fires
 * the refresh callback, so viewers can re-read through GetEntriesSnapshot. Stop and Dispose remove
 * the subscriptions, and a flag makes repeated Start or Stop calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.Combat.UI;

namespace Torlavan4X.Core.Features.Combat.Services;

internal sealed class CombatEventStreamService : IDisposable
{
    /// <summary>
    /// Upper bound on stored entries. Once an append pushes the count past 250, the oldest entries
    /// are removed so only the newest 250 remain.
    /// </summary>
    private const int MaxEntries = 250;

    /// <summary>
    /// Source of every combat event. The same handler methods are passed to Subscribe in Start and
    /// to Unsubscribe in Stop.
    /// </summary>
    private readonly IEventBus _events;
    /// <summary>
    /// Runs after every append and every clear, always outside the lock.
    /// </summary>
    private readonly Action _refreshOpenConnections;
    /// <summary>
    /// Guards every read and write of _entries. The handlers, the snapshot reader and Clear all
    /// take it.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<CombatLogEntryDto> _entries = new();
    /// <summary>
    /// Only ever incremented, through Interlocked in NextEntryId. Clear does not reset it, so ids
    /// stay unique across cleared logs.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Tracks whether the handlers are currently subscribed, so Start and Stop act only on a real
    /// change of state.
    /// </summary>
    private bool _started;

    public CombatEventStreamService(IEventBus events, Action refreshOpenConnections)
    {
        _events = events;
        _refreshOpenConnections = refreshOpenConnections;
    }

    /// <summary>
    /// Returns an array copy made under the lock, oldest entry first, so callers can iterate it
    /// while new events keep arriving and trimming the live list.
    /// </summary>
    internal IReadOnlyList<CombatLogEntryDto> GetEntriesSnapshot()
    {
        lock (_sync)
            return _entries.ToArray();
    }

    /// <summary>
    /// Saves do not hold the log, so a new game or a loaded save starts with it empty; open viewers
    /// are refreshed as after an append.
    /// </summary>
    internal void Clear()
    {
        lock (_sync)
            _entries.Clear();
        // Called after the lock is released, so the viewers' code never runs while _sync is held.
        _refreshOpenConnections();
    }

    internal void Start()
    {
        // A second Start without a Stop returns here, so no handler is subscribed twice.
        if (_started)
            return;

        _started = true;
        _events.Subscribe<CombatBeamAttackEvent>(OnBeamAttack);
        _events.Subscribe<CombatMissileAttackEvent>(OnMissileAttack);
        _events.Subscribe<CombatShipDestroyedEvent>(OnShipDestroyed);
        _events.Subscribe<CombatMagazineExplosionEvent>(OnMagazineExplosion);
        _events.Subscribe<CombatPDEngagementEvent>(OnPointDefense);
        _events.Subscribe<GroundCombatStatusChangedEvent>(OnGroundCombatStatusChanged);
        _events.Subscribe<GroundCombatPopulationCasualtiesEvent>(OnGroundCombatPopulationCasualties);
        _events.Subscribe<GroundCombatConquestEvent>(OnGroundCombatConquest);
        _events.Subscribe<GroundCombatFormationDestroyedEvent>(OnGroundCombatFormationDestroyed);
        _events.Subscribe<GroundCombatStoEngagementEvent>(OnGroundCombatStoEngagement);
        _events.Subscribe<GroundCombatBoardingResolvedEvent>(OnGroundCombatBoardingResolved);
        _events.Subscribe<GroundCombatCommanderKilledEvent>(OnGroundCombatCommanderKilled);
        _events.Subscribe<GroundCombatTrainingShortageEvent>(OnGroundCombatTrainingShortage);
        _events.Subscribe<GroundCombatInstallationDestroyedEvent>(OnGroundCombatInstallationDestroyed);
    }

    /// <summary>
    /// Does nothing unless Start ran. It resets the flag, so a later Start subscribes again.
    /// </summary>
    internal void Stop()
    {
        if (!_started)
            return;

        _started = false;
        _events.Unsubscribe<CombatBeamAttackEvent>(OnBeamAttack);
        _events.Unsubscribe<CombatMissileAttackEvent>(OnMissileAttack);
        _events.Unsubscribe<CombatShipDestroyedEvent>(OnShipDestroyed);
        _events.Unsubscribe<CombatMagazineExplosionEvent>(OnMagazineExplosion);
        _events.Unsubscribe<CombatPDEngagementEvent>(OnPointDefense);
        _events.Unsubscribe<GroundCombatStatusChangedEvent>(OnGroundCombatStatusChanged);
        _events.Unsubscribe<GroundCombatPopulationCasualtiesEvent>(OnGroundCombatPopulationCasualties);
        _events.Unsubscribe<GroundCombatConquestEvent>(OnGroundCombatConquest);
        _events.Unsubscribe<GroundCombatFormationDestroyedEvent>(OnGroundCombatFormationDestroyed);
        _events.Unsubscribe<GroundCombatStoEngagementEvent>(OnGroundCombatStoEngagement);
        _events.Unsubscribe<GroundCombatBoardingResolvedEvent>(OnGroundCombatBoardingResolved);
        _events.Unsubscribe<GroundCombatCommanderKilledEvent>(OnGroundCombatCommanderKilled);
        _events.Unsubscribe<GroundCombatTrainingShortageEvent>(OnGroundCombatTrainingShortage);
        _events.Unsubscribe<GroundCombatInstallationDestroyedEvent>(OnGroundCombatInstallationDestroyed);
    }

    /// <summary>
    /// Only unsubscribes. Stored entries are kept and can still be read through GetEntriesSnapshot.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// An attacker or target id of zero or less is shown as "Unknown". For example, RangeKm 12345.6
    /// prints as "12346", and DamagePerHit 7.0 prints as "7" because "0.#" drops a zero decimal.
    /// </summary>
    private void OnBeamAttack(CombatBeamAttackEvent evt)
    {
        var entry = new CombatLogEntryDto
        {
            Id = NextEntryId("beam", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Beam",
            Attacker = evt.AttackerId.Id > 0L ? evt.AttackerId.Id.ToString() : "Unknown",
            Target = evt.TargetId.Id > 0L ? evt.TargetId.Id.ToString() : "Unknown",
            Summary = $"{evt.WeaponName}: {evt.Shots} shots, {evt.Hits} hits",
            Details =
                $"Range {evt.RangeKm:0} km\nHit chance {evt.HitChance:P0}\nDamage per hit {evt.DamagePerHit:0.#}\nShield hits {evt.ShieldHits}, armor hits {evt.ArmorHits}, penetrating hits {evt.PenetratingHits}\nTarget destroyed: {(evt.TargetDestroyed ? "Yes" : "No")}",
        };

        AppendEntry(entry);
    }

    /// <summary>
    /// The summary shows hits over fired: MissilesHit 3 and MissilesFired 5 give "3/5 impacts".
    /// Interceptions by point defense appear only in Details.
    /// </summary>
    private void OnMissileAttack(CombatMissileAttackEvent evt)
    {
        var entry = new CombatLogEntryDto
        {
            Id = NextEntryId("missile", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Missile",
            Attacker = evt.AttackerId.Id > 0L ? evt.AttackerId.Id.ToString() : "Unknown",
            Target = evt.TargetId.Id > 0L ? evt.TargetId.Id.ToString() : "Unknown",
            Summary = $"{evt.MissileType}: {evt.MissilesHit}/{evt.MissilesFired} impacts",
            Details =
                $"Hit chance {evt.HitChance:P0}\nMissiles fired {evt.MissilesFired}\nMissiles hit {evt.MissilesHit}\nDestroyed by PD {evt.MissilesDestroyedByPd}\nTarget destroyed: {(evt.TargetDestroyed ? "Yes" : "No")}",
        };

        AppendEntry(entry);
    }

    /// <summary>
    /// The event has no attacker id, so the cause text fills the Attacker column and the ship name
    /// fills Target.
    /// </summary>
    private void OnShipDestroyed(CombatShipDestroyedEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("destroyed", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Destroyed",
            Attacker = evt.Cause,
            Target = evt.ShipName,
            Summary = $"{evt.ShipName} destroyed",
            Details = $"Cause: {evt.Cause}\nShip ID: {evt.ShipId.Id}",
        });
    }

    /// <summary>
    /// Only one ship is involved, so its name is used as both attacker and target.
    /// </summary>
    private void OnMagazineExplosion(CombatMagazineExplosionEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("magazine", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Magazine",
            Attacker = evt.ShipName,
            Target = evt.ShipName,
            Summary = $"Magazine explosion aboard {evt.ShipName}",
            Details = $"Explosion strength {evt.ExplosionStrength:0.#}\nChain depth {evt.ChainDepth}",
        });
    }

    /// <summary>
    /// The defending ship is the attacker and the missile salvo is the target. A non-positive salvo
    /// id shows as "Salvo" rather than "Unknown", but Details still prints the raw ids, including
    /// zero.
    /// </summary>
    private void OnPointDefense(CombatPDEngagementEvent evt)
    {
        var entry = new CombatLogEntryDto
        {
            Id = NextEntryId("pd", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "PD",
            Attacker = evt.DefenderId.Id > 0L ? evt.DefenderId.Id.ToString() : "Unknown",
            Target = evt.SalvoId.Id > 0L ? evt.SalvoId.Id.ToString() : "Salvo",
            Summary = $"{evt.WeaponName} destroyed {evt.MissilesDestroyed} incoming missile(s)",
            Details = $"Defender {evt.DefenderId.Id}\nSalvo {evt.SalvoId.Id}\nMissiles destroyed {evt.MissilesDestroyed}",
        };

        AppendEntry(entry);
    }

    /// <summary>
    /// One handler covers both the start and the end of ground combat. IsActive picks the summary
    /// wording and the status word.
    /// </summary>
    private void OnGroundCombatStatusChanged(GroundCombatStatusChangedEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-status", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.BodyName,
            Target = evt.BodyName,
            Summary = evt.IsActive
                ? $"Ground combat started on {evt.BodyName}"
                : $"Ground combat ended on {evt.BodyName}",
            Details = $"Body: {evt.BodyName}\nStatus: {(evt.IsActive ? "Active" : "Resolved")}",
        });
    }

    /// <summary>
    /// The "N0" format adds group separators and no decimals: 12345 casualties print as "12,345"
    /// under an English culture.
    /// </summary>
    private void OnGroundCombatPopulationCasualties(GroundCombatPopulationCasualtiesEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-casualties", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.BodyName,
            Target = evt.BodyName,
            Summary = $"Population losses on {evt.BodyName}: {evt.Casualties:N0}",
            Details = $"Estimated civilian casualties: {evt.Casualties:N0}",
        });
    }

    /// <summary>
    /// The new owner is listed as the attacker, and the previous owner appears only in Details.
    /// </summary>
    private void OnGroundCombatConquest(GroundCombatConquestEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-conquest", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.NewOwner,
            Target = evt.BodyName,
            Summary = $"{evt.BodyName} captured by {evt.NewOwner}",
            Details = $"Previous owner: {evt.PreviousOwner}\nNew owner: {evt.NewOwner}",
        });
    }

    private void OnGroundCombatFormationDestroyed(GroundCombatFormationDestroyedEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-destroyed", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.BodyName,
            Target = evt.FormationName,
            Summary = $"{evt.FormationName} destroyed on {evt.BodyName}",
            Details = $"Formation: {evt.FormationName}\nLocation: {evt.BodyName}",
        });
    }

    /// <summary>
    /// The body firing the STO weapon is the attacker. Damage uses "0.#", so 12.34 prints as
    /// "12.3".
    /// </summary>
    private void OnGroundCombatStoEngagement(GroundCombatStoEngagementEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-sto", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.BodyName,
            Target = evt.TargetName,
            Summary = $"STO fire from {evt.BodyName}: {evt.WeaponName}",
            Details = $"Target: {evt.TargetName}\nWeapon: {evt.WeaponName}\nDamage: {evt.Damage:0.#}",
        });
    }

    /// <summary>
    /// Captured picks between the capture and repelled wording, both in the summary and in the
    /// outcome line of Details.
    /// </summary>
    private void OnGroundCombatBoardingResolved(GroundCombatBoardingResolvedEvent evt)
    {
        var entry = new CombatLogEntryDto
        {
            Id = NextEntryId("ground-boarding", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.FormationName,
            Target = evt.ShipName,
            Summary = evt.Captured
                ? $"{evt.FormationName} captured {evt.ShipName}"
                : $"{evt.FormationName} was repelled from {evt.ShipName}",
            Details =
                $"Ship: {evt.ShipName}\nFormation: {evt.FormationName}\nOutcome: {(evt.Captured ? "Captured" : "Repelled")}"
        };
        AppendEntry(entry);
    }

    private void OnGroundCombatCommanderKilled(GroundCombatCommanderKilledEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-commander", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.BodyName,
            Target = evt.CommanderName,
            Summary = $"{evt.CommanderName} killed on {evt.BodyName}",
            Details = $"Commander: {evt.CommanderName}\nLocation: {evt.BodyName}",
        });
    }

    private void OnGroundCombatTrainingShortage(GroundCombatTrainingShortageEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-shortage", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.BodyName,
            Target = evt.ResourceName,
            Summary = $"Ground training shortage on {evt.BodyName}",
            Details = $"Resource shortage: {evt.ResourceName}\nLocation: {evt.BodyName}",
        });
    }

    /// <summary>
    /// Only a count of exactly 1 omits the number. A count of 3 reads "3 {name} destroyed on
    /// {body}", and a count of 0 also takes the numbered form.
    /// </summary>
    private void OnGroundCombatInstallationDestroyed(GroundCombatInstallationDestroyedEvent evt)
    {
        AppendEntry(new CombatLogEntryDto
        {
            Id = NextEntryId("ground-installation", evt.Timestamp),
            TickLabel = FormatTick(evt.Timestamp),
            EventType = "Ground",
            Attacker = evt.BodyName,
            Target = evt.InstallationName,
            Summary = evt.LostCount == 1
                ? $"{evt.InstallationName} destroyed on {evt.BodyName}"
                : $"{evt.LostCount} {evt.InstallationName} destroyed on {evt.BodyName}",
            Details = $"Installation: {evt.InstallationName}\nLost: {evt.LostCount}\nLocation: {evt.BodyName}",
        });
    }

    /// <summary>
    /// Adds one entry and trims in the same locked step, so readers never see more than MaxEntries.
    /// With 250 stored, the add makes 251 and RemoveRange(0, 1) drops the oldest, leaving 250.
    /// </summary>
    private void AppendEntry(CombatLogEntryDto entry)
    {
        lock (_sync)
        {
            _entries.Add(entry);
            if (_entries.Count > MaxEntries)
            {
                _entries.RemoveRange(0, _entries.Count - MaxEntries);
            }
        }

        // Runs outside the lock, as in Clear, so viewer code never runs while _sync is held.
        _refreshOpenConnections();
    }

    /// <summary>
    /// Builds an id as prefix, timestamp and sequence. For example, "beam", 1234.56789 and sequence
    /// 7 give "beam:1234.568:7". Ids stay distinct even when two events share a prefix and a
    /// timestamp, because the timestamp is rounded to three decimals but the sequence differs.
    /// </summary>
    private string NextEntryId(string prefix, double timestamp)
    {
        var sequence = Interlocked.Increment(ref _sequence);
        return $"{prefix}:{timestamp:0.###}:{sequence}";
    }

    /// <summary>
    /// Rounds the timestamp to a whole number with no decimals: 1234.6 becomes "T+1235". Entries
    /// from nearby timestamps can therefore share a label.
    /// </summary>
    private static string FormatTick(double timestamp)
    {
        return $"T+{timestamp:0}";
    }
}
