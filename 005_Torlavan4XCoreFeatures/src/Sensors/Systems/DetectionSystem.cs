/*
 * Runs one sensor detection pass per processing increment and turns each sighting into a
 * SensorContact entity per detecting faction and target. The pass snapshots fleets with their
 * previous positions and indexes existing contacts. It then groups each faction's active, thermal
 * and EM sensors by star system and gathers the ship and colony targets in each system. Each suite
 * tests the other factions' targets in its system: transponder first, then active, thermal and EM
 * sensors. A hit creates or refreshes a contact and publishes an event. Lost-contact events
 * follow, then fleet positions and the detection clock are stamped for the next pass.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Enums;
using Torlavan4X.Core.Features.Sensors.Events;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(Torlavan.Api.Modding.SystemGroup.Domain)]
[RunPhase(SystemRunPhase.DomainUpdate)]
[RunOrder(-78)]
[MaxStepDt(3600)]
public sealed class DetectionSystem : ISystem
{
    /// <summary>
    /// Serves as the fixed cross section of every colony target. For population targets it is also
    /// the floor applied to the cross section during active detection.
    /// </summary>
    private const float MinimumPopulationSignature = 5f;
    /// <summary>
    /// Slack for comparing simulation times, so that small floating-point drift does not change a
    /// same-time or previous-increment check.
    /// </summary>
    private const double Tolerance = 0.0001;
    /// <summary>
    /// Fixed amount added to ContinualContactTime for each consecutive increment in which a contact
    /// is detected, whatever the actual time step.
    /// </summary>
    private const float IncrementDurationSeconds = 5f;

    private readonly IEventBus? _events;
    /// <summary>
    /// The only dictionary kept across passes. StampFleetPositions writes it at the end of a pass
    /// and BuildFleetIndex reads it at the start of the next, which lets detection sweep each
    /// fleet's movement segment. Entries are only added or overwritten here.
    /// </summary>
    private readonly Dictionary<long, (double X, double Y)> _previousFleetPositions = new();
    /// <summary>
    /// The remaining dictionaries are per-pass working sets. They are reused to avoid reallocation
    /// and are cleared at the start of each processing increment.
    /// </summary>
    private readonly Dictionary<long, FleetSnapshot> _fleetIndex = new();
    private readonly Dictionary<ContactKey, EntityId> _contactIndex = new();
    /// <summary>
    /// Highest ContactId per detecting faction, so that new contacts continue that faction's
    /// numbering.
    /// </summary>
    private readonly Dictionary<long, int> _maxContactIds = new();
    private readonly Dictionary<FactionSystemKey, FactionSensorSuite> _suites = new();
    private readonly Dictionary<long, List<DetectionTarget>> _targetsBySystem = new();

    public DetectionSystem(IEventBus? events = null)
    {
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Off-increment calls return before any state is touched, including the stored fleet
        // positions and the detection clock.
        if (!DetectionSupport.ShouldProcessIncrement(in time))
        {
            return;
        }

        var currentTime = time.TotalTime;
        // Time of the previous detection increment. Contacts updated at or after it were seen last
        // pass, which drives continuity, re-establishment and lost-contact checks.
        var previousIncrementTime = DetectionSupport.GetLastIncrementSimTime(world);

        _fleetIndex.Clear();
        // Must precede CollectShips, which finds each ship's position, system and fallback faction
        // through this snapshot.
        BuildFleetIndex(world, _previousFleetPositions, _fleetIndex);

        _contactIndex.Clear();
        _maxContactIds.Clear();
        BuildContactIndex(world, _contactIndex, _maxContactIds);

        _suites.Clear();
        _targetsBySystem.Clear();
        CollectShips(world, _fleetIndex, _suites, _targetsBySystem);
        CollectColonies(world, _targetsBySystem);
        // Sorting puts the strongest sensor first. Detection stops at the first sensor that hits,
        // so that sensor decides the reported method, resolution and entry point.
        SortSuites(_suites);

        foreach (var suiteEntry in _suites)
        {
            var suite = suiteEntry.Value;
            if (!_targetsBySystem.TryGetValue(suite.SystemId, out var targetsInSystem))
            {
                continue;
            }

            for (var i = 0; i < targetsInSystem.Count; i++)
            {
                var target = targetsInSystem[i];
                // A faction never creates contacts on its own ships or colonies.
                if (target.FactionId == suite.FactionId)
                {
                    continue;
                }

                if (!TryDetect(suite, target, out var detection))
                {
                    continue;
                }

                // A target appears in only one system's list, and each faction has one suite per
                // system. So each faction–target pair is processed at most once per pass.
                CreateOrUpdateContact(world, _events, suite.FactionId, target, detection, currentTime, previousIncrementTime, _contactIndex, _maxContactIds);
            }
        }

        // Runs after all detections, so any contact whose LastUpdateTime was not moved to
        // currentTime during this pass counts as missed.
        PublishLostContacts(world, currentTime, previousIncrementTime);
        // Stamped after detection, so the next pass sweeps from this pass's positions to its own.
        StampFleetPositions(world);
        DetectionSupport.StampDetectionClock(world, currentTime);
    }

    private static void BuildFleetIndex(
        IWorld world,
        Dictionary<long, (double X, double Y)> previousPositions,
        Dictionary<long, FleetSnapshot> fleetsById)
    {
        world.ForEach<FleetComponent>((EntityId fleetId, ref FleetComponent fleet) =>
        {
            // Fleets outside a system are left out. Their ships then fail the index lookup in
            // CollectShips and are neither sensors nor targets.
            if (fleet.SystemEntityId <= 0)
            {
                return;
            }

            // A fleet seen for the first time gets its current position as its previous one. The
            // swept segment is then a single point.
            var previousPosition = previousPositions.TryGetValue(fleetId.Id, out var stored)
                ? stored
                : (fleet.X, fleet.Y);

            fleetsById[fleetId.Id] = new FleetSnapshot(
                fleet.SystemEntityId,
                fleet.RaceEntityId,
                fleet.X,
                fleet.Y,
                fleet.Speed,
                previousPosition.X,
                previousPosition.Y);
        });
    }

    private static void BuildContactIndex(
        IWorld world,
        Dictionary<ContactKey, EntityId> contactEntities,
        Dictionary<long, int> maxContactIdsByFaction)
    {
        world.ForEach<SensorContact>((EntityId entityId, ref SensorContact contact) =>
        {
            var key = new ContactKey(contact.DetectingFactionId, contact.TargetEntityId);
            contactEntities[key] = entityId;
            // The key is overwritten on duplicates, so the last entity visited wins. The max is
            // tracked independently of that.
            if (!maxContactIdsByFaction.TryGetValue(contact.DetectingFactionId, out var currentMax) ||
                contact.ContactId > currentMax)
            {
                maxContactIdsByFaction[contact.DetectingFactionId] = contact.ContactId;
            }
        });
    }

    private static void CollectShips(
        IWorld world,
        Dictionary<long, FleetSnapshot> fleetsById,
        Dictionary<FactionSystemKey, FactionSensorSuite> suites,
        Dictionary<long, List<DetectionTarget>> targetsBySystem)
    {
        world.ForEach<ShipInstance, ShipFleetRef, ShipSensorCapabilities>(
            (EntityId shipId, ref ShipInstance ship, ref ShipFleetRef shipFleetRef, ref ShipSensorCapabilities capabilities) =>
            {
                // Destroyed ships, ships without a fleet, and ships whose fleet was skipped in
                // BuildFleetIndex contribute nothing.
                if (ship.Destroyed || shipFleetRef.FleetEntityId <= 0 || !fleetsById.TryGetValue(shipFleetRef.FleetEntityId, out var fleet))
                {
                    return;
                }

                var shipEntity = world.GetEntity(shipId);
                if (shipEntity == null)
                {
                    return;
                }

                // The ship's own race takes precedence. For example, a ship race of 0 in a fleet
                // of race 7 gives faction 7. If both are 0, the ship is skipped.
                var factionId = ship.RaceEntityId > 0 ? ship.RaceEntityId : fleet.RaceId;
                if (factionId <= 0 || fleet.SystemId <= 0)
                {
                    return;
                }

                var suite = GetOrCreateSuite(suites, factionId, fleet.SystemId);
                var settings = shipEntity.Has<SensorSettings>()
                    ? shipEntity.Get<SensorSettings>()
                    : new SensorSettings();
                // Without a ShipSignature component, the ship's cross section, thermal and EM
                // signatures all come from the default value.
                var signature = shipEntity.Has<ShipSignature>()
                    ? shipEntity.Get<ShipSignature>()
                    : default(ShipSignature);

                // All sensors and targets use the fleet's coordinates, so ships in one fleet share
                // a position.
                if (capabilities.HasActiveSensors && settings.ActiveSensorsOn && capabilities.ActiveSensorRangeKm > 0)
                {
                    suite.ActiveSensors.Add(new ActiveSensorSource(
                        fleet.X,
                        fleet.Y,
                        capabilities.ActiveSensorRangeKm,
                        capabilities.ActiveSensorStrength,
                        capabilities.ActiveSensorResolution,
                        capabilities.EccmLevel));
                }

                if (capabilities.HasThermalSensors && capabilities.MaxThermalSensitivity > 0f)
                {
                    suite.ThermalSensors.Add(new PassiveSensorSource(fleet.X, fleet.Y, capabilities.MaxThermalSensitivity));
                }

                if (capabilities.HasEMSensors && capabilities.MaxEMSensitivity > 0f)
                {
                    suite.EmSensors.Add(new PassiveSensorSource(fleet.X, fleet.Y, capabilities.MaxEMSensitivity));
                }

                // Every ship that reaches this point becomes a target, whether or not it carries
                // sensors.
                GetOrCreateTargetList(targetsBySystem, fleet.SystemId).Add(new DetectionTarget(
                    shipId.Id,
                    fleet.SystemId,
                    factionId,
                    ContactType.Ship,
                    fleet.X,
                    fleet.Y,
                    fleet.PreviousX,
                    fleet.PreviousY,
                    fleet.Speed,
                    signature.CrossSection,
                    signature.Thermal,
                    signature.EM,
                    capabilities.JammerStrength,
                    settings.ActiveJammerOn,
                    settings.TransponderActive));
            });
    }

    private static void CollectColonies(IWorld world, Dictionary<long, List<DetectionTarget>> targetsBySystem)
    {
        world.ForEach<ColonyComponent, ColonySignature>(
            (EntityId colonyId, ref ColonyComponent colony, ref ColonySignature signature) =>
            {
                var colonyEntity = world.GetEntity(colonyId);
                // Colonies need a PositionComponent and a resolvable system. Otherwise they cannot
                // be targets.
                if (colonyEntity == null || !colonyEntity.Has<PositionComponent>())
                {
                    return;
                }

                var systemId = DetectionSupport.ResolveBodySystemId(world, colonyId);
                if (systemId <= 0)
                {
                    return;
                }

                var position = colonyEntity.Get<PositionComponent>();
                // Colony targets are stationary: previous and current positions match and speed is
                // 0. They have no jammer or transponder, and their cross section is fixed at
                // MinimumPopulationSignature.
                GetOrCreateTargetList(targetsBySystem, systemId).Add(new DetectionTarget(
                    colonyId.Id,
                    systemId,
                    colony.OwnerRaceId.Id,
                    ContactType.Population,
                    position.X,
                    position.Y,
                    position.X,
                    position.Y,
                    0,
                    MinimumPopulationSignature,
                    signature.Thermal,
                    signature.EM,
                    0,
                    false,
                    false));
            });
    }

    private static void SortSuites(Dictionary<FactionSystemKey, FactionSensorSuite> suites)
    {
        foreach (var suite in suites.Values)
        {
            // Active sensors are ordered by descending strength, with ties broken by descending
            // range.
            suite.ActiveSensors.Sort((left, right) =>
            {
                var strengthCompare = right.Strength.CompareTo(left.Strength);
                if (strengthCompare != 0)
                {
                    return strengthCompare;
                }

                return right.RangeKm.CompareTo(left.RangeKm);
            });

            suite.ThermalSensors.Sort((left, right) => right.Sensitivity.CompareTo(left.Sensitivity));
            suite.EmSensors.Sort((left, right) => right.Sensitivity.CompareTo(left.Sensitivity));
        }
    }

    private static bool TryDetect(FactionSensorSuite suite, DetectionTarget target, out DetectionResult detection)
    {
        // A ship with an active transponder is always detected at its current position, with
        // signature 0 and resolution 0, before any sensor check.
        if (target.ContactType == ContactType.Ship && target.TransponderActive)
        {
            detection = new DetectionResult(ContactMethod.Transponder, 0f, 0, target.PositionX, target.PositionY);
            return true;
        }

        if (TryDetectActive(suite.ActiveSensors, target, out detection))
        {
            return true;
        }

        if (TryDetectPassive(suite.ThermalSensors, target, target.ThermalSignature, ContactMethod.ThermalPassive, out detection))
        {
            return true;
        }

        if (TryDetectPassive(suite.EmSensors, target, target.EmSignature, ContactMethod.EMPassive, out detection))
        {
            return true;
        }

        detection = default;
        return false;
    }

    private static bool TryDetectActive(
        List<ActiveSensorSource> activeSensors,
        DetectionTarget target,
        out DetectionResult detection)
    {
        // Population targets use at least MinimumPopulationSignature as their cross section. Other
        // targets use their raw value.
        var targetCrossSection = target.ContactType == ContactType.Population
            ? Math.Max(target.CrossSection, MinimumPopulationSignature)
            : target.CrossSection;

        for (var i = 0; i < activeSensors.Count; i++)
        {
            var sensor = activeSensors[i];
            var effectiveRadius = DetectionSupport.CalculateActiveRange(
                sensor.RangeKm,
                targetCrossSection,
                sensor.Resolution,
                sensor.EccmLevel,
                target.JammerStrength,
                target.JammerActive);

            // A non-positive radius means this sensor cannot see the target at all, for example
            // after jamming.
            if (effectiveRadius <= 0)
            {
                continue;
            }

            // The movement from the previous to the current position is tested against the sensor
            // circle. When it intersects, t is the interpolation fraction at first entry.
            if (!DetectionSupport.TryFindEarliestContact(
                    sensor.X,
                    sensor.Y,
                    target.PreviousPositionX,
                    target.PreviousPositionY,
                    target.PositionX,
                    target.PositionY,
                    effectiveRadius,
                    out var t))
            {
                continue;
            }

            var signature = target.ContactType == ContactType.Population
                ? Math.Max(target.CrossSection, MinimumPopulationSignature)
                : target.CrossSection;

            // The entry point comes from t. For example, a move from (0,0) to (10,0) with t=0.3
            // gives (3,0). Resolution is rounded away from zero, so 2.5 becomes 3.
            detection = new DetectionResult(
                ContactMethod.Active,
                signature,
                (int)Math.Round(sensor.Resolution, MidpointRounding.AwayFromZero),
                Lerp(target.PreviousPositionX, target.PositionX, t),
                Lerp(target.PreviousPositionY, target.PositionY, t));
            return true;
        }

        detection = default;
        return false;
    }

    private static bool TryDetectPassive(
        List<PassiveSensorSource> passiveSensors,
        DetectionTarget target,
        float signature,
        ContactMethod method,
        out DetectionResult detection)
    {
        for (var i = 0; i < passiveSensors.Count; i++)
        {
            var sensor = passiveSensors[i];
            // Effective radius comes from this sensor's sensitivity and the given thermal or EM
            // signature. The first sensor in sorted order that reaches the target wins.
            var effectiveRadius = DetectionSupport.CalculatePassiveRange(sensor.Sensitivity, signature);
            if (effectiveRadius <= 0)
            {
                continue;
            }

            if (!DetectionSupport.TryFindEarliestContact(
                    sensor.X,
                    sensor.Y,
                    target.PreviousPositionX,
                    target.PreviousPositionY,
                    target.PositionX,
                    target.PositionY,
                    effectiveRadius,
                    out var t))
            {
                continue;
            }

            // Passive detections carry no resolution. The reported signature is the passive
            // signature that was used.
            detection = new DetectionResult(
                method,
                signature,
                0,
                Lerp(target.PreviousPositionX, target.PositionX, t),
                Lerp(target.PreviousPositionY, target.PositionY, t));
            return true;
        }

        detection = default;
        return false;
    }

    private static void CreateOrUpdateContact(
        IWorld world,
        IEventBus? events,
        long detectingFactionId,
        DetectionTarget target,
        DetectionResult detection,
        double currentTime,
        double previousIncrementTime,
        Dictionary<ContactKey, EntityId> contactEntities,
        Dictionary<long, int> maxContactIdsByFaction)
    {
        var key = new ContactKey(detectingFactionId, target.TargetEntityId);
        if (contactEntities.TryGetValue(key, out var existingEntityId))
        {
            var existingEntity = world.GetEntity(existingEntityId);
            if (existingEntity != null && existingEntity.Has<SensorContact>())
            {
                ref var contact = ref existingEntity.Get<SensorContact>();
                // True when the contact was last updated at or after the previous increment,
                // meaning it was also seen last pass. For example, with previousIncrementTime 100,
                // a LastUpdateTime of 100 continues the contact, while 95 marks a gap.
                var incrementalSameTick = contact.LastUpdateTime >= previousIncrementTime - Tolerance;
                contact.PreviousPositionX = contact.PositionX;
                contact.PreviousPositionY = contact.PositionY;
                // Refreshed contacts take the target's current position, not the interpolated
                // entry point. The old position moves into the previous fields.
                contact.PositionX = target.PositionX;
                contact.PositionY = target.PositionY;
                contact.SystemId = target.SystemId;
                contact.ContactFactionId = target.FactionId;
                contact.ContactMethod = detection.Method;
                contact.ContactType = target.ContactType;
                contact.Signature = detection.Signature;
                contact.Speed = target.Speed;
                contact.Resolution = detection.Resolution;
                contact.LastUpdateTime = currentTime;

                var reestablished = false;
                if (incrementalSameTick)
                {
                    contact.ContinualContactTime += IncrementDurationSeconds;
                }
                else
                {
                    // After a gap, continuity restarts at 0. The contact is flagged re-established
                    // only if it was created before this pass, so a contact created at this same
                    // time is not flagged.
                    contact.ContinualContactTime = 0f;
                    if (contact.CreationTime < currentTime - Tolerance)
                    {
                        contact.ReestablishedTime = currentTime;
                        reestablished = true;
                    }
                }

                if (events != null)
                {
                    events.Publish(new SensorContactUpdatedEvent(
                        contact,
                        reestablished,
                        IsHostileContact(world, contact)));
                }

                return;
            }

            // The index pointed at an entity that is gone or no longer has a contact. The stale
            // key is dropped and a new contact is created below.
            contactEntities.Remove(key);
        }

        var entity = world.CreateEntity();
        // Contact numbering is per detecting faction and starts at 1 when the faction has no
        // contacts.
        var contactId = 1;
        if (maxContactIdsByFaction.TryGetValue(detectingFactionId, out var currentMax))
        {
            contactId = currentMax + 1;
        }

        // Updated immediately, so a second new contact for the same faction in this pass gets the
        // next number.
        maxContactIdsByFaction[detectingFactionId] = contactId;

        entity.Set(new SensorContact
        {
            ContactId = contactId,
            SystemId = target.SystemId,
            DetectingFactionId = detectingFactionId,
            ContactFactionId = target.FactionId,
            ContactMethod = detection.Method,
            ContactType = target.ContactType,
            Signature = detection.Signature,
            PositionX = detection.EntryX,
            PositionY = detection.EntryY,
            PreviousPositionX = detection.EntryX,
            PreviousPositionY = detection.EntryY,
            Speed = target.Speed,
            Resolution = detection.Resolution,
            ContinualContactTime = 0f,
            CreationTime = currentTime,
            LastUpdateTime = currentTime,
            ReestablishedTime = 0,
            TargetEntityId = target.TargetEntityId
        });

        contactEntities[key] = entity.Id;

        // The stored component is read back so that the created event carries the contact as it
        // was set.
        var created = entity.Get<SensorContact>();
        if (events != null)
        {
            events.Publish(new SensorContactCreatedEvent(created, IsHostileContact(world, created)));
        }
    }

    private void PublishLostContacts(IWorld world, double currentTime, double previousIncrementTime)
    {
        if (_events == null)
        {
            return;
        }

        world.ForEach<SensorContact>((EntityId entityId, ref SensorContact contact) =>
        {
            // A contact is reported lost only on the first pass it misses. It was not refreshed
            // now but was refreshed at the previous increment. On later passes its LastUpdateTime
            // is older than previousIncrementTime, so no new event fires.
            if (contact.LastUpdateTime < currentTime - Tolerance &&
                contact.LastUpdateTime >= previousIncrementTime - Tolerance)
            {
                _events.Publish(new SensorContactLostEvent(contact));
            }
        });
    }

    private void StampFleetPositions(IWorld world)
    {
        world.ForEach<FleetComponent>((EntityId fleetId, ref FleetComponent fleet) =>
        {
            // Uses the same system filter as BuildFleetIndex, so only fleets that can be indexed
            // have positions stored.
            if (fleet.SystemEntityId <= 0)
            {
                return;
            }

            _previousFleetPositions[fleetId.Id] = (fleet.X, fleet.Y);
        });
    }

    private static double Lerp(double from, double to, double t)
    {
        return from + (to - from) * t;
    }

    private static FactionSensorSuite GetOrCreateSuite(
        Dictionary<FactionSystemKey, FactionSensorSuite> suites,
        long factionId,
        long systemId)
    {
        var key = new FactionSystemKey(factionId, systemId);
        if (!suites.TryGetValue(key, out var suite))
        {
            suite = new FactionSensorSuite(factionId, systemId);
            suites[key] = suite;
        }

        return suite;
    }

    private static List<DetectionTarget> GetOrCreateTargetList(
        Dictionary<long, List<DetectionTarget>> targetsBySystem,
        long systemId)
    {
        if (!targetsBySystem.TryGetValue(systemId, out var targets))
        {
            targets = new List<DetectionTarget>();
            targetsBySystem[systemId] = targets;
        }

        return targets;
    }

    private static bool IsHostileContact(IWorld world, SensorContact contact)
    {
        // Contacts with a non-positive faction on either side are never hostile.
        if (contact.DetectingFactionId <= 0 || contact.ContactFactionId <= 0)
        {
            return false;
        }

        var relation = DiplomaticRelationRegistry.GetRelation(
            world,
            new EntityId(contact.DetectingFactionId, 0),
            new EntityId(contact.ContactFactionId, 0));

        // Only an existing relation with Hostile status counts. A missing relation yields false.
        return relation.HasValue &&
               relation.Value.DiplomaticStatus == DiplomaticStatus.Hostile;
    }
}
