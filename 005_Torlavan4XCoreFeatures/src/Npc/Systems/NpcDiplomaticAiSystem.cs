using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Npc.Data;

namespace Torlavan4X.Core.Features.Npc.Systems;

/// <summary>
/// Per-tick NPC diplomatic AI. Runs only for NPC race entities (those carrying
/// NpcDesignPhilosophyComponent). Evaluates the NPC's non-fixed relations and processes
/// first contacts detected by SensorContact.
///
/// Scoped to NPR-side war status, treaty granting and first-contact resolution.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.AfterUpdate)]
[RunOrder(70)]
[OverridableByCapability("torlavan4x.ai.npr")]
public sealed class NpcDiplomaticAiSystem : ISystem
{
    private const double HostilityThreshold = -100.0;
    private const double KosDiplomaticPoints = -1000.0;
    private const double SameSpeciesPoints = 40.0;
    private const double HostileRollPoints = -1000.0;
    private const int AlienRaceDetectedEventTypeId = 1004;

    private readonly INpcDiplomacyBrain _brain;
    private readonly INpcBrainRegistry? _brainRegistry;
    private readonly DiplomacyConfigProvider _configProvider;
    private readonly Func<double> _nextDouble;
    private readonly IEventBus? _eventBus;

    public NpcDiplomaticAiSystem(INpcDiplomacyBrain? brain = null, System.Func<double>? nextDouble = null, IEventBus? eventBus = null, INpcBrainRegistry? brainRegistry = null)
    {
        _brainRegistry = brainRegistry;
        // May hold null; Update supplies a fallback before the brain is used.
        _brain = brain!;
        _configProvider = new DiplomacyConfigProvider();
        _nextDouble = nextDouble ?? (() => System.Random.Shared.NextDouble());
        _eventBus = eventBus;
    }

    /// <summary>
    /// Maps a draw from [0, 1) onto whole numbers 1 to 100: 0.0 gives 1 and 0.995 gives 100. The
    /// injected generator lets tests force a given roll.
    /// </summary>
    private int RollPercent() => (int)System.Math.Floor(_nextDouble() * 100.0) + 1;

    public void Update(IWorld world, GameTime time)
    {
        // Paused or zero-length ticks do nothing, so rolls and events do not fire while time is
        // stopped.
        if (time.DeltaTime <= 0.0) return;

        // The brain is resolved again on every tick, so a brain registered later takes effect. The
        // order is: registry first, then the one passed to the constructor, then the default. This
        // is why a null constructor argument is tolerated.
        var brain = _brainRegistry?.Get<INpcDiplomacyBrain>() ?? _brain ?? new DefaultNpcDiplomacyBrain();
        var config = _configProvider.GetConfig();

        // Collect all NPC race IDs (those carrying NpcDesignPhilosophyComponent)
        var npcRaceIds = CollectNprRaceIds(world);
        if (npcRaceIds.Count == 0) return;

        // Build reciprocal update list: (entityId, relation data)
        var updates = new List<(EntityId EntityId, DiplomaticRelation Relation)>();

        // Collect new first-contact relations (bare pairs, no relation yet)
        var firstContacts = new List<(EntityId NprRaceId, EntityId AlienRaceId)>();

        foreach (var nprRaceId in npcRaceIds)
        {
            var personality = GetPersonality(world, nprRaceId);
            // Races whose philosophy or personality cannot be resolved get neither first-contact
            // nor relation processing.
            if (personality == null) continue;

            // --- First-contact detection ---
            DetectFirstContacts(world, nprRaceId, personality, firstContacts);

            // --- Existing relation processing ---
            ProcessExistingRelations(world, brain, config, nprRaceId, personality, updates);
        }

        // Apply reciprocal updates
        ApplyUpdates(world, updates);

        // Create first-contact relations after updates (avoids enumerator issues)
        CreateFirstContactRelations(world, firstContacts, time.TotalTime);
    }

    private static List<EntityId> CollectNprRaceIds(IWorld world)
    {
        var raceIds = new List<EntityId>();
        world.ForEach<NpcDesignPhilosophyComponent>((raceId, ref _) =>
        {
            raceIds.Add(raceId);
        });
        return raceIds;
    }

    /// <summary>
    /// Resolves the <see cref="NpcDiplomacyPersonalityDefinition"/> for an NPC race
    /// by looking up its <see cref="NpcDesignPhilosophyComponent"/> →
    /// <see cref="NpcDesignPhilosophyDefinition"/> →
    /// <see cref="NpcDiplomacyPersonalityRegistry"/>.
    /// </summary>
    private static NpcDiplomacyPersonalityDefinition? GetPersonality(IWorld world, EntityId raceId)
    {
        var entity = world.GetEntity(raceId);
        if (entity == null || !entity.Has<NpcDesignPhilosophyComponent>()) return null;

        var npcComp = entity.Get<NpcDesignPhilosophyComponent>();

        // Resolve philosophy definition to get the DiplomacyPersonality name
        if (!NpcDesignPhilosophyRegistry.TryGetById(
            npcComp.PhilosophyId.ToString(), out var philDef))
            return null;

        var personalityId = philDef.DiplomacyPersonality;
        // A philosophy with no personality name uses "default". If that ID is not registered
        // either, the race is skipped for the tick.
        if (string.IsNullOrEmpty(personalityId)) personalityId = "default";

        NpcDiplomacyPersonalityRegistry.TryGetById(personalityId, out var personalityDef);
        return personalityDef;
    }

    /// <summary>
    /// Finds sensor contacts where this NPC's race detected another race
    /// that has no existing diplomatic relation. Collects first-contact candidates.
    /// </summary>
    private static void DetectFirstContacts(
        IWorld world, EntityId nprRaceId,
        NpcDiplomacyPersonalityDefinition personality,
        List<(EntityId NprRaceId, EntityId AlienRaceId)> firstContacts)
    {
        // Personalities without AutoFirstContact never create relations from sensors. Contacts
        // with them stay unresolved until something else makes a relation.
        if (!personality.AutoFirstContact) return;

        // Collect all alien factions detected by this NPC
        var detectedAlienRaceIds = new HashSet<long>();
        world.ForEach<SensorContact>((contactEntityId, ref contact) =>
        {
            // Contacts are matched on the raw long ID of the race entity, and contacts with the
            // NPR's own faction are ignored.
            if (contact.DetectingFactionId == nprRaceId.Id &&
                contact.ContactFactionId != nprRaceId.Id)
            {
                detectedAlienRaceIds.Add(contact.ContactFactionId);
            }
        });

        // For each detected alien race, check if a relation exists
        foreach (var alienLongId in detectedAlienRaceIds)
        {
            // Find the alien race entity by long ID
            var alienRaceId = FindRaceEntityByLongId(world, alienLongId);
            // A detected faction ID that matches no RaceComponent entity is dropped quietly.
            if (alienRaceId == null) continue;

            // Check if a relation already exists
            var relation = DiplomaticRelationRegistry.GetRelation(world, nprRaceId, alienRaceId.Value);
            // Only pairs with no relation in either form count. This keeps re-detection on later
            // ticks from creating duplicate relations.
            if (relation.HasValue) continue; // Already has diplomatic contact

            firstContacts.Add((nprRaceId, alienRaceId.Value));
        }
    }

    private static EntityId? FindRaceEntityByLongId(IWorld world, long raceLongId)
    {
        EntityId? found = null;
        world.ForEach<RaceComponent>((entityId, ref _) =>
        {
            // Scans every race entity without stopping early. If several entities matched, the
            // last one visited would win.
            if (entityId.Id == raceLongId)
                found = entityId;
        });
        return found;
    }

    private static void ProcessExistingRelations(
        IWorld world, INpcDiplomacyBrain brain, DiplomacyConfig config,
        EntityId raceId, NpcDiplomacyPersonalityDefinition personality,
        List<(EntityId EntityId, DiplomaticRelation Relation)> updates)
    {
        var relations = DiplomaticRelationRegistry.GetAllRelationsForRace(world, raceId);

        foreach (var (relationEntityId, relation) in relations)
        {
            // Skip self-relations
            if (relation.OtherRaceId == raceId) continue;

            // Skip fixed relations
            if (relation.IsFixedRelation) continue;

            var updated = relation;

            // Call brain to evaluate
            brain.EvaluateDiplomacy(raceId, relation.OtherRaceId, world);

            // Apply brain diplomatic status changes
            if (brain.ShouldDeclareWar(raceId, relation.OtherRaceId, world))
            {
                // War advice only ever moves a relation to Hostile. Nothing in this loop moves a
                // relation back to peace.
                updated.DiplomaticStatus = DiplomaticStatus.Hostile;
            }

            // --- Treaty granting (uses personality thresholds) ---
            ProcessTreatyGranting(config, personality, ref updated);

            // Only changed relations are queued and written back. Unchanged ones cost no Set, and
            // writes are delayed until the relation loop has finished.
            if (!RelationEquals(relation, updated))
                updates.Add((relationEntityId, updated));
        }
    }

    /// <summary>
    /// Grants treaties when DiplomaticPoints exceed personality-adjusted thresholds.
    /// </summary>
    private static void ProcessTreatyGranting(
        DiplomacyConfig config, NpcDiplomacyPersonalityDefinition personality,
        ref DiplomaticRelation relation)
    {
        // Only established relations get treaty consideration
        if (relation.CommStatus != CommStatus.Established) return;

        var thresholds = config.Thresholds;

        // Trade treaty: grant when points exceed personality-adjusted trade threshold
        if (!relation.TradeTreaty &&
            relation.DiplomaticPoints > GetEffectiveTreatyThreshold(personality, thresholds.TradeTreatyThreshold))
        {
            relation.TradeTreaty = true;
        }

        // Geological survey treaty
        if (!relation.GeoTreaty &&
            relation.DiplomaticPoints > GetEffectiveTreatyThreshold(personality, thresholds.GeoTreatyThreshold))
        {
            relation.GeoTreaty = true;
        }

        // Gravity survey treaty
        if (!relation.GravTreaty &&
            relation.DiplomaticPoints > GetEffectiveTreatyThreshold(personality, thresholds.GravTreatyThreshold))
        {
            relation.GravTreaty = true;
        }

        // Tech sharing treaty
        if (!relation.TechTreaty &&
            relation.DiplomaticPoints > GetEffectiveTreatyThreshold(personality, thresholds.TechTreatyThreshold))
        {
            relation.TechTreaty = true;
        }
    }

    /// <summary>
    /// Returns the effective treaty threshold, adjusted by the personality multiplier
    /// unless the personality has GenerousTreaties = true.
    /// </summary>
    private static double GetEffectiveTreatyThreshold(
        NpcDiplomacyPersonalityDefinition personality, double baseThreshold)
    {
        // Generous personalities ignore the multiplier. For others, a base of 200 with a
        // multiplier of 1.5 needs more than 300 points. Points equal to the threshold are not
        // enough.
        if (personality.GenerousTreaties) return baseThreshold;
        return baseThreshold * personality.TreatyThresholdMultiplier;
    }

    private static void ApplyUpdates(
        IWorld world,
        List<(EntityId EntityId, DiplomaticRelation Relation)> updates)
    {
        foreach (var (entityId, relation) in updates)
        {
            var entity = world.GetEntity(entityId);
            // A relation entity removed since it was queued is skipped.
            entity?.Set(relation);
        }
    }

    /// <summary>
    /// Creates first-contact relations after all mutations are complete.
    /// Delegates to DiplomaticRelationRegistry for the base relation,
    /// then applies NPR-specific patches (KoS, same-species).
    /// </summary>
    private void CreateFirstContactRelations(
        IWorld world,
        List<(EntityId NprRaceId, EntityId AlienRaceId)> firstContacts,
        double gameTime)
    {
        foreach (var (nprRaceId, alienRaceId) in firstContacts)
        {
            // A pair queued from both sides in the same tick is created only once.
            if (DiplomaticRelationRegistry.GetRelation(world, nprRaceId, alienRaceId).HasValue) continue;

            var detecting = GetDetectingRaceProfile(world, nprRaceId);
            var alienSpecialNpr = detecting.SpecialNpr;
            var speciesA = detecting.Species;

            // A missing SpeciesComponent counts as 50 for both traits. That sits below the
            // hostile-roll gate and the KoS cutoff, so such races never start hostile by roll.
            var xenophobia = speciesA?.Xenophobia ?? 50.0;
            var militancy = speciesA?.Militancy ?? 50.0;

            // KoS rule: SpecialNPR != None OR xenophobia >= 100
            if (alienSpecialNpr != SpecialNPRType.None || xenophobia >= 100.0)
            {
                // No alien name is passed here, so the display name on both faces becomes "Unknown
                // Race".
                CreateKosRelation(world, nprRaceId, alienRaceId, gameTime, null);
                EmitFirstContactEvent(world, nprRaceId, hostile: true, gameTime);
                continue;
            }

            // Same-species rule
            if (IsSameSpecies(world, nprRaceId, alienRaceId, speciesA))
            {
                CreateSameSpeciesRelation(world, nprRaceId, alienRaceId, gameTime);
                EmitFirstContactEvent(world, nprRaceId, hostile: false, gameTime);
                continue;
            }

            // New-contact: create bare relation, then patch reciprocal + comm status
            DiplomaticRelationRegistry.CreateRelation(world, nprRaceId, alienRaceId, isFixed: false, gameTime);
            SetCommStatusForPair(world, nprRaceId, alienRaceId, CommStatus.Attempting);

            var hostileStart = false;
            if (xenophobia > 50.0 && militancy > 50.0)
            {
                // Hostile chance is the combined excess of both traits over 50, e.g. xenophobia 80
                // and militancy 70 give 50. With the strict "<", only rolls 1 to 49 start hostile,
                // so the real odds are 49 in 100. Values summing to 100 or less can never trigger.
                var hostileChance = xenophobia + militancy - 100.0;
                var roll = RollPercent();
                if (roll < hostileChance)
                {
                    hostileStart = true;
                    // Set the NPR's side hostile
                    SetRelationHostile(world, nprRaceId, alienRaceId, HostileRollPoints);
                    // Mirror the points onto the alien's side of the relation
                    MirrorPoints(world, alienRaceId, nprRaceId, HostileRollPoints);
                }
            }

            EmitFirstContactEvent(world, nprRaceId, hostile: hostileStart, gameTime);
        }
    }

    private static (SpecialNPRType SpecialNpr, SpeciesComponent? Species) GetDetectingRaceProfile(
        IWorld world, EntityId raceId)
    {
        var entity = world.GetEntity(raceId);
        if (entity == null) return (SpecialNPRType.None, null);

        var specialNpr = entity.Has<RaceComponent>()
            ? entity.Get<RaceComponent>().SpecialNPR
            : SpecialNPRType.None;
        SpeciesComponent? species = null;
        if (entity.Has<SpeciesComponent>())
        {
            species = entity.Get<SpeciesComponent>();
        }

        return (specialNpr, species);
    }

    private static bool IsSameSpecies(
        IWorld world, EntityId raceA, EntityId raceB, SpeciesComponent? speciesA)
    {
        // Without a species on the detecting race, the same-species path is never taken.
        if (speciesA == null) return false;

        var entityB = world.GetEntity(raceB);
        if (entityB == null || !entityB.Has<SpeciesComponent>()) return false;

        var speciesB = entityB.Get<SpeciesComponent>();
        return SpeciesProfilesMatch(speciesA.Value, speciesB);
    }

    private static bool SpeciesProfilesMatch(in SpeciesComponent a, in SpeciesComponent b)
    {
        return a.BreathableGasId == b.BreathableGasId &&
               Math.Abs(a.IdealGravity - b.IdealGravity) < 1e-9 &&
               Math.Abs(a.IdealTemperature - b.IdealTemperature) < 1e-9 &&
               Math.Abs(a.IdealOxygen - b.IdealOxygen) < 1e-9 &&
               Math.Abs(a.GravityTolerance - b.GravityTolerance) < 1e-9 &&
               Math.Abs(a.TemperatureTolerance - b.TemperatureTolerance) < 1e-9 &&
               Math.Abs(a.OxygenTolerance - b.OxygenTolerance) < 1e-9;
    }

    /// <summary>
    /// Creates a KoS (Kill on Sight) relation between two races.
    /// Used when an NPR encounters a threatening alien species.
    /// </summary>
    private static void CreateKosRelation(
        IWorld world, EntityId nprRaceId, EntityId alienRaceId,
        double gameTime, string? alienName)
    {
        // Marked fixed so that ProcessExistingRelations skips this pair on every later tick. The
        // brain can therefore never soften a KoS relation.
        DiplomaticRelationRegistry.CreateRelation(world, nprRaceId, alienRaceId, isFixed: true, gameTime);

        var displayName = string.IsNullOrEmpty(alienName) ? "Unknown Race" : alienName;

        // Set KoS state on the NPR's side of the relation
        SetKosFace(world, nprRaceId, alienRaceId, displayName);

        // Set reciprocal KoS on the alien's side as well
        SetKosFace(world, alienRaceId, nprRaceId, displayName);
    }

    private static void SetKosFace(IWorld world, EntityId viewer, EntityId other, string displayName)
    {
        var entity = DiplomaticRelationRegistry.GetRelationEntity(world, viewer, other);
        if (entity == null || !entity.Has<DiplomaticRelation>()) return;

        var updated = entity.Get<DiplomaticRelation>();
        updated.DiplomaticStatus = DiplomaticStatus.Hostile;
        updated.CommStatus = CommStatus.Impossible;
        updated.DiplomaticPoints = KosDiplomaticPoints;
        updated.IsFixedRelation = true;
        updated.DisplayName = (FixedString32)displayName;
        entity.Set(updated);
    }

    /// <summary>
    /// Creates a same-species peaceful relation (uses factory, then patches establishment state).
    /// </summary>
    private static void CreateSameSpeciesRelation(
        IWorld world, EntityId nprRaceId, EntityId alienRaceId, double gameTime)
    {
        DiplomaticRelationRegistry.CreateRelation(world, nprRaceId, alienRaceId, isFixed: false, gameTime);

        // Update both directions with same-species state
        SetSameSpeciesFace(world, nprRaceId, alienRaceId);
        SetSameSpeciesFace(world, alienRaceId, nprRaceId);
    }

    private static void SetSameSpeciesFace(IWorld world, EntityId viewer, EntityId other)
    {
        var entity = DiplomaticRelationRegistry.GetRelationEntity(world, viewer, other);
        if (entity == null || !entity.Has<DiplomaticRelation>()) return;

        var updated = entity.Get<DiplomaticRelation>();
        updated.DiplomaticStatus = DiplomaticStatus.Neutral;
        updated.CommStatus = CommStatus.Established;
        updated.DiplomaticPoints = SameSpeciesPoints;
        // Same-species contact is marked as established at time zero, not at the current game
        // time.
        updated.CommEstablishedTime = 0.0;
        // Each face shows the name of the other race, which GetRaceTitle resolves.
        updated.DisplayName = GetRaceTitle(world, other);
        entity.Set(updated);
    }

    /// <summary>
    /// Resolves the actual RaceComponent.Name for a race, falling back
    /// to "Unknown Race" if the entity or component is missing.
    /// </summary>
    private static FixedString32 GetRaceTitle(IWorld world, EntityId raceId)
    {
        var entity = world.GetEntity(raceId);
        if (entity != null && entity.Has<RaceComponent>())
        {
            var name = entity.Get<RaceComponent>().Name;
            // A blank race name falls back to "Unknown Race", so events and faces never show an
            // empty title.
            if (!string.IsNullOrEmpty(name.ToString()))
            {
                return name;
            }
        }
        return (FixedString32)"Unknown Race";
    }

    /// <summary>
    /// Sets hostile status on a relation (one direction). Used by roll-based hostile first-contact.
    /// </summary>
    private static void SetRelationHostile(IWorld world, EntityId viewer, EntityId other, double points)
    {
        var entity = DiplomaticRelationRegistry.GetRelationEntity(world, viewer, other);
        if (entity == null || !entity.Has<DiplomaticRelation>()) return;

        var updated = entity.Get<DiplomaticRelation>();
        updated.DiplomaticStatus = DiplomaticStatus.Hostile;
        updated.DiplomaticPoints = points;
        entity.Set(updated);
    }

    /// <summary>
    /// Mirrors a diplomatic points value to the other-direction relation.
    /// </summary>
    private static void MirrorPoints(IWorld world, EntityId viewer, EntityId other, double points)
    {
        var entity = DiplomaticRelationRegistry.GetRelationEntity(world, viewer, other);
        if (entity == null || !entity.Has<DiplomaticRelation>()) return;

        var updated = entity.Get<DiplomaticRelation>();
        updated.DiplomaticPoints = points;
        entity.Set(updated);
    }

    /// <summary>
    /// Sets CommStatus on BOTH reciprocal relation records (both directions).
    /// </summary>
    private static void SetCommStatusForPair(
        IWorld world, EntityId raceA, EntityId raceB, CommStatus status)
    {
        SetCommStatusForDirection(world, raceA, raceB, status);
        SetCommStatusForDirection(world, raceB, raceA, status);
    }

    private static void SetCommStatusForDirection(
        IWorld world, EntityId viewerRaceId, EntityId otherRaceId, CommStatus status)
    {
        var entity = DiplomaticRelationRegistry.GetRelationEntity(world, viewerRaceId, otherRaceId);
        if (entity == null || !entity.Has<DiplomaticRelation>()) return;

        var updated = entity.Get<DiplomaticRelation>();
        updated.CommStatus = status;
        entity.Set(updated);
    }

    /// <summary>
    /// Emits a first-contact event that other systems can react to.
    /// </summary>
    private void EmitFirstContactEvent(
        IWorld world, EntityId nprRaceId, bool hostile, double gameTime)
    {
        // With no event bus, relations are still created; only the announcement is skipped.
        if (_eventBus == null) return;

        // The message names the detecting NPR, not the alien race.
        var raceName = GetRaceTitle(world, nprRaceId);

        var message = hostile
            ? $"A new alien race has been detected and immediately regarded as hostile by the {raceName}."
            : $"A new alien race has been detected by the {raceName}.";

        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = AlienRaceDetectedEventTypeId,
            Message = message,
            EventDescription = message,
            RaceId = nprRaceId,
            Category = EventCategory.Diplomacy,
            Timestamp = gameTime,
            NotificationLevel = "Info"
        });
    }

    // Equality check for relation struct (avoids boxing)
    private static bool RelationEquals(DiplomaticRelation a, DiplomaticRelation b)
    {
        // Only the fields this system can change are compared. A difference in any other field
        // alone will not trigger a write.
        return a.DiplomaticPoints == b.DiplomaticPoints
            && a.DiplomaticStatus == b.DiplomaticStatus
            && a.CommStatus == b.CommStatus
            && a.TradeTreaty == b.TradeTreaty
            && a.GeoTreaty == b.GeoTreaty
            && a.GravTreaty == b.GravTreaty
            && a.TechTreaty == b.TechTreaty;
    }
}
