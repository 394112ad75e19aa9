/*
 * Turns ground-unit survey work on ruin-bearing bodies into faction discoveries each turn tick.
 * Deployed formations are summed into a survey rate per body, population and faction. That rate
 * drives two random rolls per pair, one for identifying the ruin's race and one for activating an
 * ancient construct. Per-pair state (points and random state) lives on separate
 * XenoSurveyProgressComponent entities, found by body and faction, and created when missing.
 * Successful outcomes go to the optional event bus as toast events.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.GroundCombat;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features.Ruins.Data;

namespace Torlavan4X.Core.Features.Ruins.Systems;

[ModSystem(SystemGroup.Simulate)]
[RunPhase(SystemRunPhase.Turn)]
[RunOrder(-78)]
public sealed class XenoarchaeologySurveySystem : ISystem
{
    private const int RuinsLocatedEventTypeId = 44;
    private const int RuinsExploitedEventTypeId = 57;
    private const int AncientConstructEventTypeId = 260;
    /// <summary>
    /// When null, PublishEvent returns early, so outcomes still change the world but no events are
    /// sent.
    /// </summary>
    private readonly IEventBus? _eventBus;

    public XenoarchaeologySurveySystem(IEventBus? eventBus = null)
    {
        _eventBus = eventBus;
        // Both registries are initialized here, before Update runs, because rates come from
        // GroundCombatDataRegistry and event text from RuinTypeRegistry.
        GroundCombatDataRegistry.Initialize();
        RuinTypeRegistry.Initialize();
    }

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative tick would give zero points and zero probability, so the whole pass
        // is skipped.
        if (time.DeltaTime <= 0)
        {
            return;
        }

        Dictionary<SurveyKey, double> surveyRates = CollectSurveyRates(world);
        if (surveyRates.Count == 0)
        {
            return;
        }

        Dictionary<SurveyProgressKey, EntityId> progressByKey = CollectProgress(world);
        List<SurveyProgressSeed> toCreate = [];

        foreach (KeyValuePair<SurveyKey, double> entry in surveyRates)
        {
            IEntityRef? bodyEntity = world.GetEntity(entry.Key.BodyEntityId);
            if (bodyEntity == null || !bodyEntity.Has<RuinComponent>())
            {
                continue;
            }

            ref RuinComponent ruin = ref bodyEntity.Get<RuinComponent>();
            bool hasConstruct = bodyEntity.Has<AncientConstructComponent>();
            bool constructActive = hasConstruct && bodyEntity.Get<AncientConstructComponent>().IsActive;
            // A pair is skipped only when nothing is left to find: the faction already knows the
            // ruin race, and the body either has no construct or its construct is already active.
            if (IsRuinRaceKnown(world, entry.Key.FactionEntityId, ruin.RuinRaceEntityId) &&
                (!hasConstruct || constructActive))
            {
                continue;
            }

            // Points scale linearly with rate and tick length; for example a rate of 2 over a
            // DeltaTime of 1800 gives 2 × 1800 / 3600 = 1 point.
            double pointsGained = entry.Value * time.DeltaTime / 3600d;
            if (pointsGained <= 0)
            {
                continue;
            }

            SurveyProgressKey progressKey = new(entry.Key.BodyEntityId, entry.Key.FactionEntityId);
            // progressByKey is not updated inside this loop, so two survey keys with the same body
            // and faction but different populations each queue a seed when no progress entity
            // exists yet.
            if (!progressByKey.TryGetValue(progressKey, out EntityId progressEntityId))
            {
                toCreate.Add(new SurveyProgressSeed(entry.Key.BodyEntityId, entry.Key.PopulationEntityId, entry.Key.FactionEntityId, pointsGained, entry.Value));
                continue;
            }

            // A stored id whose entity no longer resolves is treated like a missing entry, and a
            // fresh progress entity is seeded.
            IEntityRef? progressEntity = world.GetEntity(progressEntityId);
            if (progressEntity == null)
            {
                toCreate.Add(new SurveyProgressSeed(entry.Key.BodyEntityId, entry.Key.PopulationEntityId, entry.Key.FactionEntityId, pointsGained, entry.Value));
                continue;
            }

            ref XenoSurveyProgressComponent progress = ref progressEntity.Get<XenoSurveyProgressComponent>();
            // Progress is keyed by body and faction only, so the population is overwritten with
            // whichever population surveyed most recently.
            progress.PopulationEntityId = entry.Key.PopulationEntityId;
            progress.AccumulatedPoints += pointsGained;
            ResolveSurveyOutcome(world, bodyEntity, entry.Key.PopulationEntityId, entry.Key.FactionEntityId, entry.Value, ref progress, time);
        }

        // New progress entities are created after the rate loop. Each one starts with this tick's
        // points and a deterministic random state, then gets one outcome resolution at the seed's
        // rate.
        for (int i = 0; i < toCreate.Count; i++)
        {
            SurveyProgressSeed seed = toCreate[i];
            IEntityRef createdEntity = world.CreateEntity();
            XenoSurveyProgressComponent progress = new()
            {
                BodyEntityId = seed.BodyEntityId,
                PopulationEntityId = seed.PopulationEntityId,
                FactionEntityId = seed.FactionEntityId,
                AccumulatedPoints = seed.InitialPoints,
                RngState = SeedRngState(seed.BodyEntityId, seed.FactionEntityId)
            };
            createdEntity.Set(progress);

            IEntityRef? bodyEntity = world.GetEntity(seed.BodyEntityId);
            if (bodyEntity != null)
            {
                // The component is read back by reference after Set, so the random state advanced
                // by ResolveSurveyOutcome is written to the stored component and not to the local
                // copy.
                ref XenoSurveyProgressComponent createdProgress = ref createdEntity.Get<XenoSurveyProgressComponent>();
                ResolveSurveyOutcome(world, bodyEntity, seed.PopulationEntityId, seed.FactionEntityId, seed.InitialRate, ref createdProgress, time);
            }
        }
    }

    /// <summary>
    /// Sums xeno rate times unit count over every element of every deployed formation. For example,
    /// an element of 4 units at rate 0.5 plus one of 2 units at 0.25 on the same body, population
    /// and race gives 2.5.
    /// </summary>
    private Dictionary<SurveyKey, double> CollectSurveyRates(IWorld world)
    {
        Dictionary<long, GroundFormation> deployedFormations = [];
        world.ForEach((EntityId formationEntityId, ref GroundFormation formation) =>
        {
            // Formations with no population, or still attached to a ship, are not deployed on a
            // body and contribute nothing.
            if (formation.PopulationId <= 0 || formation.ShipEntityId != EntityId.Invalid)
            {
                return;
            }

            deployedFormations[formationEntityId.Id] = formation;
        });

        if (deployedFormations.Count == 0)
        {
            return [];
        }

        Dictionary<long, double> classRateById = [];
        Dictionary<SurveyKey, double> surveyRates = [];
        world.ForEach((EntityId _, ref GroundFormationElement element) =>
        {
            if (element.UnitCount <= 0 || !deployedFormations.TryGetValue(element.FormationEntityId.Id, out GroundFormation formation))
            {
                return;
            }

            IEntityRef? bodyEntity = GroundCombatSupport.ResolveBodyEntity(world, formation.PopulationId);
            if (bodyEntity == null)
            {
                return;
            }

            // Rates are cached per unit class id for this call only, so each class definition is
            // resolved once per tick.
            if (!classRateById.TryGetValue(element.UnitClassDefEntityId.Id, out double xenoRate))
            {
                xenoRate = ResolveXenoRateForClass(world, element.UnitClassDefEntityId);
                classRateById[element.UnitClassDefEntityId.Id] = xenoRate;
            }

            if (xenoRate <= 0)
            {
                return;
            }

            // The formation's race entity serves as the faction. The population id is wrapped in
            // an EntityId with a second argument of 0.
            SurveyKey key = new(bodyEntity.Id, new EntityId(formation.PopulationId, 0), formation.RaceEntityId);
            surveyRates.TryGetValue(key, out double currentRate);
            surveyRates[key] = currentRate + (xenoRate * element.UnitCount);
        });

        return surveyRates;
    }

    /// <summary>
    /// If several progress entities share a body and faction, the last one visited wins the map
    /// entry.
    /// </summary>
    private static Dictionary<SurveyProgressKey, EntityId> CollectProgress(IWorld world)
    {
        Dictionary<SurveyProgressKey, EntityId> progressByKey = [];
        world.ForEach((EntityId entityId, ref XenoSurveyProgressComponent progress) =>
        {
            progressByKey[new SurveyProgressKey(progress.BodyEntityId, progress.FactionEntityId)] = entityId;
        });
        return progressByKey;
    }

    private void ResolveSurveyOutcome(
        IWorld world,
        IEntityRef bodyEntity,
        EntityId populationEntityId,
        EntityId factionEntityId,
        double surveyRate,
        ref XenoSurveyProgressComponent progress,
        GameTime time)
    {
        ref RuinComponent ruin = ref bodyEntity.Get<RuinComponent>();
        // The chance of each outcome this tick is rate × DeltaTime / 100; for example a rate of 2
        // over a DeltaTime of 5 gives 0.1, and any value of 1 or more always succeeds.
        double probability = surveyRate * time.DeltaTime * 100d / 10000d;
        // Both rolls are drawn on every call, even when an outcome is already settled, so the
        // random state advances by exactly two steps per resolution.
        double ruinRoll = Splitmix64Next(ref progress.RngState);
        double constructRoll = Splitmix64Next(ref progress.RngState);

        // Race knowledge is per faction. The event is published only when MarkRuinRaceKnown
        // reports the race as added.
        if (!IsRuinRaceKnown(world, factionEntityId, ruin.RuinRaceEntityId) &&
            ruinRoll < probability &&
            MarkRuinRaceKnown(world, factionEntityId, ruin.RuinRaceEntityId))
        {
            PublishRuinIdentifiedEvent(world, bodyEntity, populationEntityId, factionEntityId, in ruin, time.TotalTime);
        }

        if (!bodyEntity.Has<AncientConstructComponent>())
        {
            return;
        }

        ref AncientConstructComponent construct = ref bodyEntity.Get<AncientConstructComponent>();
        if (construct.IsActive)
        {
            return;
        }

        // Construct activation uses its own roll against the same probability and does not depend
        // on the ruin race being known. IsActive sits on the body, so one faction's activation
        // covers every faction.
        if (constructRoll < probability)
        {
            construct.IsActive = true;
            PublishConstructActivatedEvent(world, bodyEntity, populationEntityId, factionEntityId, in construct, time.TotalTime);
        }
    }

    private static bool IsRuinRaceKnown(IWorld world, EntityId factionEntityId, EntityId ruinRaceEntityId)
    {
        // Invalid faction or ruin race ids count as unknown, which keeps such pairs surveyable but
        // never lets them be identified.
        if (factionEntityId == EntityId.Invalid || ruinRaceEntityId == EntityId.Invalid)
        {
            return false;
        }

        IEntityRef? factionEntity = world.GetEntity(factionEntityId);
        return factionEntity != null &&
               factionEntity.Has<KnownRuinRacesComponent>() &&
               factionEntity.Get<KnownRuinRacesComponent>().Contains(ruinRaceEntityId);
    }

    private static bool MarkRuinRaceKnown(IWorld world, EntityId factionEntityId, EntityId ruinRaceEntityId)
    {
        if (factionEntityId == EntityId.Invalid || ruinRaceEntityId == EntityId.Invalid)
        {
            return false;
        }

        IEntityRef? factionEntity = world.GetEntity(factionEntityId);
        if (factionEntity == null)
        {
            return false;
        }

        // A faction gets its KnownRuinRacesComponent on its first identification.
        if (!factionEntity.Has<KnownRuinRacesComponent>())
        {
            factionEntity.Set(new KnownRuinRacesComponent());
        }

        return factionEntity.Get<KnownRuinRacesComponent>().Add(ruinRaceEntityId);
    }

    private void PublishRuinIdentifiedEvent(
        IWorld world,
        IEntityRef bodyEntity,
        EntityId populationEntityId,
        EntityId factionEntityId,
        in RuinComponent ruin,
        double timestamp)
    {
        // If the ruin race entity or its record is missing, no event is sent, but the race stays
        // marked as known.
        IEntityRef? ruinRaceEntity = world.GetEntity(ruin.RuinRaceEntityId);
        if (ruinRaceEntity == null || !ruinRaceEntity.Has<RuinRaceRecordComponent>())
        {
            return;
        }

        RuinTypeDefinition ruinType = RuinTypeRegistry.GetById(ruin.RuinTypeId);
        RuinRaceRecordComponent record = ruinRaceEntity.Get<RuinRaceRecordComponent>();
        string bodyName = ResolveBodyName(bodyEntity);
        string message =
            $"The {ruinType.Description.ToLowerInvariant()} on {bodyName} have been fully surveyed. " +
            $"The alien race has been identified as the {record.Title.ToString()} (TL{record.TechLevel}). " +
            $"{ruin.AbandonedFactories} abandoned installations identified.";

        PublishEvent(
            RuinsExploitedEventTypeId,
            message,
            factionEntityId,
            populationEntityId,
            bodyEntity,
            EventCategory.PopSummary,
            "toast_success",
            "Ruins Exploited",
            "#11251f",
            "#86e6c5",
            timestamp);
    }

    private void PublishConstructActivatedEvent(
        IWorld world,
        IEntityRef bodyEntity,
        EntityId populationEntityId,
        EntityId factionEntityId,
        in AncientConstructComponent construct,
        double timestamp)
    {
        string bodyName = ResolveBodyName(bodyEntity);
        // The bonus multiplier becomes a percentage rounded to one decimal, for example 1.125 →
        // 12.5 and 1.2 → 20, which the 0.# format prints as 20.
        double bonusPercent = Math.Round((construct.ResearchBonus - 1d) * 100d, 1, MidpointRounding.AwayFromZero);
        string fieldName = ResearchFieldNames.GetFullName(construct.ResearchField);
        string message =
            $"The ancient construct on {bodyName} has been fully surveyed. " +
            $"It will improve {fieldName} research by {bonusPercent:0.#}%.";

        PublishEvent(
            AncientConstructEventTypeId,
            message,
            factionEntityId,
            populationEntityId,
            bodyEntity,
            EventCategory.PopSummary,
            "toast_success",
            "Ancient Construct",
            "#11251f",
            "#d6f0a5",
            timestamp);
    }

    private void PublishEvent(
        int eventTypeId,
        string message,
        EntityId factionEntityId,
        EntityId populationEntityId,
        IEntityRef bodyEntity,
        EventCategory category,
        string notificationLevel,
        string eventDescription,
        string backgroundColor,
        string foregroundColor,
        double timestamp)
    {
        if (_eventBus == null)
        {
            return;
        }

        // Bodies without a PositionComponent report the event at (0, 0).
        double x = 0;
        double y = 0;
        if (bodyEntity.Has<PositionComponent>())
        {
            PositionComponent position = bodyEntity.Get<PositionComponent>();
            x = position.X;
            y = position.Y;
        }

        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = eventTypeId,
            Message = message,
            RaceId = factionEntityId,
            SystemId = EntityId.Invalid,
            PopulationId = populationEntityId,
            CommanderId = EntityId.Invalid,
            FleetId = EntityId.Invalid,
            Category = category,
            X = x,
            Y = y,
            Timestamp = timestamp,
            ToastAction = populationEntityId != EntityId.Invalid ? $"core.open_colony:pop_id:{populationEntityId.Id}" : null,
            Persistent = false,
            NotificationLevel = notificationLevel,
            EventDescription = eventDescription,
            DefaultBgColor = backgroundColor,
            DefaultFgColor = foregroundColor
        });
    }

    /// <summary>
    /// A class's xeno rate is the sum of its four component slots; a missing entity or one without
    /// a class definition yields 0, so its units are ignored.
    /// </summary>
    private static double ResolveXenoRateForClass(IWorld world, EntityId unitClassDefEntityId)
    {
        IEntityRef? unitClassEntity = world.GetEntity(unitClassDefEntityId);
        if (unitClassEntity == null || !unitClassEntity.Has<GroundUnitClassDef>())
        {
            return 0;
        }

        GroundUnitClassDef unitClass = unitClassEntity.Get<GroundUnitClassDef>();
        return ResolveComponentXenoRate(unitClass.ComponentA) +
               ResolveComponentXenoRate(unitClass.ComponentB) +
               ResolveComponentXenoRate(unitClass.ComponentC) +
               ResolveComponentXenoRate(unitClass.ComponentD);
    }

    private static double ResolveComponentXenoRate(int componentTypeId)
    {
        // Non-positive ids mark empty component slots and add nothing.
        if (componentTypeId <= 0)
        {
            return 0;
        }

        return GroundCombatDataRegistry.GetComponentType(componentTypeId).XenoarchaeologyRate;
    }

    /// <summary>
    /// The SplitMix64 step: add a fixed increment to the state, mix the result with shifts and
    /// multiplies, and divide by 2^64 to get a fraction between 0 and 1.
    /// </summary>
    internal static double Splitmix64Next(ref ulong state)
    {
        state += 0x9E3779B97F4A7C15UL;
        ulong value = state;
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        value ^= value >> 31;
        return value / 18446744073709551616d;
    }

    /// <summary>
    /// Mixes only the body and faction Id values, so the same pair always starts from the same
    /// random state and replays the same roll sequence.
    /// </summary>
    private static ulong SeedRngState(EntityId bodyEntityId, EntityId factionEntityId)
    {
        long combined = unchecked((bodyEntityId.Id * -7046029254386353131L) ^ factionEntityId.Id);
        combined = unchecked(combined * -4658895280553007687L);
        // The unsigned shift (>>>) fills with zeros, so the sign bit of combined does not smear
        // into the result.
        return unchecked((ulong)(combined ^ (combined >>> 31)));
    }

    private static string ResolveBodyName(IEntityRef bodyEntity)
    {
        if (bodyEntity.Has<MetadataComponent>())
        {
            FixedString32 name = bodyEntity.Get<MetadataComponent>().Name;
            // Blank or whitespace-only names fall through to a generated label such as "Body 42".
            if (!string.IsNullOrWhiteSpace((string)name))
            {
                return (string)name;
            }
        }

        return $"Body {bodyEntity.Id.Id}";
    }

    /// <summary>
    /// Record structs compare by value, so keys built separately from the same ids match in the
    /// dictionaries.
    /// </summary>
    private readonly record struct SurveyKey(EntityId BodyEntityId, EntityId PopulationEntityId, EntityId FactionEntityId);
    private readonly record struct SurveyProgressKey(EntityId BodyEntityId, EntityId FactionEntityId);
    private readonly record struct SurveyProgressSeed(
        EntityId BodyEntityId,
        EntityId PopulationEntityId,
        EntityId FactionEntityId,
        double InitialPoints,
        double InitialRate);
}
