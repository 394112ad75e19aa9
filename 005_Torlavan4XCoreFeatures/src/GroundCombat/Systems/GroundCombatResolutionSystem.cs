/*
 * Advances ground combat on each body by whole combat periods. Each update groups
 * GroundCombatState entities by body, turns the smallest accumulated time on that body into a
 * round count, and runs that many rounds. Every round rebuilds four actor lists: frontline
 * attackers, frontline defenders, and support units split by whether their race also fields a
 * frontline attack formation. It then runs four fire phases in a fixed order and lets eligible
 * elements regain morale. Each firing element picks a weighted target, rolls hits and armour
 * penetration, deals damage and spends supply, and wiping out a headquarters element may kill the
 * colony's assigned leader.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Leaders;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

/// <summary>
/// Resolves active ground combat in whole combat periods.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(-78)]
public sealed class GroundCombatResolutionSystem : ISystem
{
    /// <summary>
    /// Optional; when null, commander deaths still happen and null is passed on to the event
    /// writer.
    /// </summary>
    private readonly IEventBus? _events;
    /// <summary>
    /// A death happens when this value is below the kill probability, so a roll that always returns
    /// 0 kills whenever at least one headquarters unit is destroyed.
    /// </summary>
    private readonly Func<double> _commanderKillRoll;
    /// <summary>
    /// Working lists shared by every round and every body; PopulateCombatants refills all four at
    /// the start of each round, so their contents only hold for the round that built them.
    /// </summary>
    private readonly List<GroundCombatActor> _attackers = [];
    private readonly List<GroundCombatActor> _defenders = [];
    private readonly List<GroundCombatActor> _supportAttackers = [];
    private readonly List<GroundCombatActor> _supportDefenders = [];

    public GroundCombatResolutionSystem(IEventBus? events = null, Func<double>? commanderKillRoll = null)
    {
        _events = events;
        // The default draws from the shared Random in [0,1); passing a fixed function makes
        // commander deaths repeatable.
        _commanderKillRoll = commanderKillRoll ?? (() => Random.Shared.NextDouble());
    }

    public void Update(IWorld world, GameTime time)
    {
        // States are grouped by body so all states on one body are resolved together with a single
        // round count.
        var statesByBody = new Dictionary<int, List<EntityId>>();
        // Holds, per body, the smallest AccumulatedSeconds among its states, so no state is
        // advanced past the time it has actually gathered.
        var accumulatorsByBody = new Dictionary<int, double>();
        world.ForEach<GroundCombatState>((stateEntityId, ref state) =>
        {
            int bodyId = (int)state.SystemBodyEntityId.Id;
            if (!statesByBody.TryGetValue(bodyId, out var entries))
            {
                entries = [];
                statesByBody[bodyId] = entries;
                accumulatorsByBody[bodyId] = state.AccumulatedSeconds;
            }
            else
            {
                accumulatorsByBody[bodyId] = Math.Min(accumulatorsByBody[bodyId], state.AccumulatedSeconds);
            }

            entries.Add(stateEntityId);
        });

        foreach (var body in statesByBody)
        {
            // Example: if the period were 60 seconds and a body's states held 150 and 200 seconds,
            // the minimum 150 gives 2 rounds, and afterwards the states keep 30 and 80 seconds.
            int rounds = (int)Math.Floor(accumulatorsByBody[body.Key] / GroundCombatSupport.MinGroundCombatPeriodSeconds);
            if (rounds <= 0)
            {
                continue;
            }

            // The body id is passed on as the population id used for formation lookups, terrain,
            // leader bonuses and the colony entity.
            int resolvedRounds = ResolveCombatRounds(world, body.Key, rounds, time.TotalTime);
            for (int i = 0; i < body.Value.Count; i++)
            {
                ref var state = ref world.GetEntity(body.Value[i]).Get<GroundCombatState>();
                // Every state subtracts the full requested rounds even when some were skipped for
                // lack of combatants; Math.Max keeps the value from going negative.
                state.AccumulatedSeconds = Math.Max(
                    0d,
                    state.AccumulatedSeconds - rounds * GroundCombatSupport.MinGroundCombatPeriodSeconds);
                // The streak grows by the rounds that had both frontline sides present, and drops
                // to 0 when none of this update's rounds did.
                state.ConsecutiveCombatRounds = resolvedRounds > 0
                    ? state.ConsecutiveCombatRounds + resolvedRounds
                    : 0;
            }
        }
    }

    /// <summary>
    /// The result is on a 0 to 10000 scale and is divided by 10000 later to become a probability.
    /// Morale scales BaseHitChance times the terrain modifier linearly, so morale 50 gives half
    /// that product and negative morale gives 0.
    /// </summary>
    internal static double ComputeHitChance(
        double morale,
        GroundTerrainTypeDefinition terrain,
        double fortificationLevel,
        double commanderBonus,
        double environmentalPenalty)
    {
        double chance = GroundCombatSupport.BaseHitChance * terrain.ToHitModifier * Math.Max(0d, morale) / 100d;
        // Fortification only counts above level 1; for level 3, terrain modifier 1 and commander
        // bonus 1.5 the chance is divided by 4.5, and the 0.001 floor keeps a zero or negative
        // product from being the divisor.
        if (fortificationLevel > 1d)
        {
            chance /= Math.Max(0.001d, terrain.FortificationModifier * fortificationLevel * commanderBonus);
        }

        // Penalties below 1 are ignored, so the environment can only lower the chance.
        chance /= Math.Max(1d, environmentalPenalty);
        return Math.Clamp(chance, 0d, 10000d);
    }

    /// <summary>
    /// Returns 0 with no penetration and 1 when penetration meets or exceeds armour; otherwise it
    /// falls with the square of the armour-to-penetration ratio, so penetration 2 against armour 4
    /// gives ratio 2 and chance 0.25.
    /// </summary>
    internal static double ComputePenetrationChance(double penetration, double armour)
    {
        if (penetration <= 0d)
        {
            return 0d;
        }

        if (penetration >= armour)
        {
            return 1d;
        }

        double ratio = armour / penetration;
        return Math.Clamp(1d / (ratio * ratio), 0d, 1d);
    }

    internal static double ComputeEnvironmentalPenalty(
        in BodyEnvironmentComponent environment,
        in SpeciesComponent species,
        GroundTerrainTypeDefinition terrain,
        bool highGravityCapable,
        bool lowGravityCapable,
        bool extremeTemperatureCapable,
        bool extremePressureCapable,
        bool mountainCapable,
        bool jungleCapable,
        bool desertCapable,
        bool riftCapable)
    {
        // Starts at 1 and doubles for every unmet condition the attacker's class has no capability
        // for, so two unmet conditions give 4 and all eight give 256. Gravity, temperature and
        // pressure are checked against the target species' limits.
        double penalty = 1d;
        if (environment.SurfaceGravity > species.MaxGravity && !highGravityCapable)
        {
            penalty *= 2d;
        }
        if (environment.SurfaceGravity < species.MinGravity && !lowGravityCapable)
        {
            penalty *= 2d;
        }
        if ((environment.SurfaceTemperature < species.MinTemperature || environment.SurfaceTemperature > species.MaxTemperature)
            && !extremeTemperatureCapable)
        {
            penalty *= 2d;
        }
        if (environment.AtmosphericPressure > species.MaxPressure && !extremePressureCapable)
        {
            penalty *= 2d;
        }

        // Terrain checks match substrings of the terrain name ignoring case, so a name holding two
        // keywords can double the penalty twice.
        if (terrain.Name.Contains("Mountain", StringComparison.OrdinalIgnoreCase) && !mountainCapable)
        {
            penalty *= 2d;
        }
        if (terrain.Name.Contains("Jungle", StringComparison.OrdinalIgnoreCase) && !jungleCapable)
        {
            penalty *= 2d;
        }
        if (terrain.Name.Contains("Desert", StringComparison.OrdinalIgnoreCase) && !desertCapable)
        {
            penalty *= 2d;
        }
        if (terrain.Name.Contains("Rift", StringComparison.OrdinalIgnoreCase) && !riftCapable)
        {
            penalty *= 2d;
        }

        return penalty;
    }

    /// <summary>
    /// Example: morale 80 with 10 units in FrontlineAttack gives 80 / 10 / 2 = 4 per penetrating
    /// hit, while any other position divides by 4 for 2. Units below 1 count as 1, and the result
    /// never drops below 0.1.
    /// </summary>
    internal static double ComputeDamagePerPenetratingHit(int morale, int units, GroundFieldPosition fieldPosition)
    {
        double denominator = fieldPosition == GroundFieldPosition.FrontlineAttack ? 2d : 4d;
        return Math.Max(0.1d, morale / (double)Math.Max(1, units) / denominator);
    }

    /// <summary>
    /// True when the product of the three factors is below BreakthroughThreshold, so a low strength
    /// ratio, casualty rate or morale bonus each pushes toward a breakthrough.
    /// </summary>
    internal static bool ShouldBreakthrough(double strengthRatio, double casualtyRate, double moraleBonus)
    {
        return strengthRatio * casualtyRate * moraleBonus < GroundCombatSupport.BreakthroughThreshold;
    }

    private int ResolveCombatRounds(IWorld world, int populationId, int rounds, double timestamp)
    {
        int resolvedRounds = 0;
        // A round in which either frontline list is empty is skipped and left out of the returned
        // count.
        for (int round = 0; round < rounds; round++)
        {
            PopulateCombatants(world, populationId);
            if (_attackers.Count == 0 || _defenders.Count == 0)
            {
                continue;
            }

            // Attackers fire first and their damage is written before defenders fire, so elements
            // emptied here cannot return fire this round. The offsets 1000, 2000 and 3000 give
            // each phase its own salt.
            ResolveFirePhase(world, populationId, _attackers, _defenders, round, false, timestamp, _events, _commanderKillRoll);
            ResolveFirePhase(world, populationId, _defenders, _attackers, round + 1000, false, timestamp, _events, _commanderKillRoll);
            // Support units shoot at the opposing support group when it has members, otherwise at
            // the opposing frontline.
            ResolveFirePhase(world, populationId, _supportAttackers, _supportDefenders.Count > 0 ? _supportDefenders : _defenders, round + 2000, true, timestamp, _events, _commanderKillRoll);
            ResolveFirePhase(world, populationId, _supportDefenders, _supportAttackers.Count > 0 ? _supportAttackers : _attackers, round + 3000, true, timestamp, _events, _commanderKillRoll);

            // Morale recovers only after all four phases, so recovery never changes fire within
            // the same round.
            RecoverMoraleBetweenRounds(world, _attackers);
            RecoverMoraleBetweenRounds(world, _defenders);
            RecoverMoraleBetweenRounds(world, _supportAttackers);
            RecoverMoraleBetweenRounds(world, _supportDefenders);
            resolvedRounds++;
        }

        return resolvedRounds;
    }

    /// <summary>
    /// Support formations in either support position are split by race: a race that also has a
    /// FrontlineAttack formation at this population counts as attacking, and every other race as
    /// defending.
    /// </summary>
    private void PopulateCombatants(IWorld world, int populationId)
    {
        GroundCombatSupport.CollectActors(
            world,
            populationId,
            formation => formation.FieldPosition == GroundFieldPosition.FrontlineAttack,
            _attackers);
        GroundCombatSupport.CollectActors(
            world,
            populationId,
            formation => formation.FieldPosition == GroundFieldPosition.FrontlineDefence,
            _defenders);
        GroundCombatSupport.CollectActors(
            world,
            populationId,
            formation => formation.FieldPosition is GroundFieldPosition.SupportAttack or GroundFieldPosition.SupportDefence
                && IsAttackerRace(world, populationId, formation.RaceEntityId),
            _supportAttackers);
        GroundCombatSupport.CollectActors(
            world,
            populationId,
            formation => formation.FieldPosition is GroundFieldPosition.SupportAttack or GroundFieldPosition.SupportDefence
                && !IsAttackerRace(world, populationId, formation.RaceEntityId),
            _supportDefenders);
    }

    /// <summary>
    /// Scans every GroundFormation in the world and runs once per support formation tested, so its
    /// cost grows with the total formation count.
    /// </summary>
    private static bool IsAttackerRace(IWorld world, int populationId, EntityId raceEntityId)
    {
        bool result = false;
        world.ForEach<GroundFormation>((_, ref formation) =>
        {
            if (!result
                && formation.PopulationId == populationId
                && formation.RaceEntityId == raceEntityId
                && formation.FieldPosition == GroundFieldPosition.FrontlineAttack)
            {
                result = true;
            }
        });
        return result;
    }

    /// <summary>
    /// Terrain and the three leader bonuses are looked up once per phase, and each attacker gets
    /// roundSalt plus its index so their rolls differ within the phase.
    /// </summary>
    private static void ResolveFirePhase(
        IWorld world,
        int populationId,
        IReadOnlyList<GroundCombatActor> attackers,
        IReadOnlyList<GroundCombatActor> defenders,
        int roundSalt,
        bool supportFire,
        double timestamp,
        IEventBus? events,
        Func<double> commanderKillRoll)
    {
        if (attackers.Count == 0 || defenders.Count == 0)
        {
            return;
        }

        var terrain = GroundCombatSupport.ResolveTerrain(world, populationId);
        // The colony is addressed by the population id with a second part of zero; ApplyDamage
        // builds the same id for the commander check.
        var colonyId = new EntityId(populationId, 0);
        float offenceBonus = GroundCombatSupport.ResolveLeaderBonus(world, colonyId, GroundLeaderBonusCategory.Offence);
        float defenceBonus = GroundCombatSupport.ResolveLeaderBonus(world, colonyId, GroundLeaderBonusCategory.Defence);
        float moraleBonus = GroundCombatSupport.ResolveLeaderBonus(world, colonyId, GroundLeaderBonusCategory.Morale);
        for (int i = 0; i < attackers.Count; i++)
        {
            ResolveElementFire(
                world,
                populationId,
                terrain,
                attackers[i],
                defenders,
                offenceBonus,
                defenceBonus,
                moraleBonus,
                roundSalt + i,
                supportFire,
                events,
                commanderKillRoll,
                timestamp);
        }
    }

    /// <summary>
    /// Any missing entity or component, an empty element or exhausted supply ends the shot without
    /// effect; supply is only spent once the target and its class have been found.
    /// </summary>
    private static void ResolveElementFire(
        IWorld world,
        int populationId,
        GroundTerrainTypeDefinition terrain,
        GroundCombatActor attacker,
        IReadOnlyList<GroundCombatActor> defenders,
        float offenceBonus,
        float defenceBonus,
        float moraleBonus,
        int salt,
        bool supportFire,
        IEventBus? events,
        Func<double> commanderKillRoll,
        double timestamp)
    {
        var attackerEntity = world.GetEntity(attacker.ElementEntityId);
        var attackerClassEntity = world.GetEntity(attacker.UnitClassDefEntityId);
        if (attackerEntity is null
            || attackerClassEntity is null
            || !attackerEntity.Has<GroundFormationElement>()
            || !attackerClassEntity.Has<GroundUnitClassDef>())
        {
            return;
        }

        // Taken by reference so the supply spent at the end is written back to the element.
        ref var attackerElement = ref attackerEntity.Get<GroundFormationElement>();
        if (attackerElement.UnitCount <= 0 || attackerElement.CurrentSupply <= 0)
        {
            return;
        }

        var attackerClass = attackerClassEntity.Get<GroundUnitClassDef>();
        var targetElementEntityId = SelectWeightedTarget(world, defenders, salt);
        if (targetElementEntityId == EntityId.Invalid)
        {
            return;
        }

        var targetEntity = world.GetEntity(targetElementEntityId);
        if (targetEntity is null || !targetEntity.Has<GroundFormationElement>())
        {
            return;
        }

        ref var targetElement = ref targetEntity.Get<GroundFormationElement>();
        if (targetElement.UnitCount <= 0)
        {
            return;
        }

        var targetClassEntity = world.GetEntity(targetElement.UnitClassDefEntityId);
        if (targetClassEntity is null || !targetClassEntity.Has<GroundUnitClassDef>())
        {
            return;
        }

        var targetClass = targetClassEntity.Get<GroundUnitClassDef>();
        var bodyEntity = GroundCombatSupport.ResolveBodyEntity(world, populationId);
        var environment = bodyEntity is not null && bodyEntity.Has<BodyEnvironmentComponent>()
            ? bodyEntity.Get<BodyEnvironmentComponent>()
            : default;
        // The environmental penalty uses the target's species limits, falling back to default
        // species values when the target has none.
        var speciesEntity = targetElement.SpeciesEntityId != EntityId.Invalid
            ? world.GetEntity(targetElement.SpeciesEntityId)
            : null;
        var species = speciesEntity is not null && speciesEntity.Has<SpeciesComponent>()
            ? speciesEntity.Get<SpeciesComponent>()
            : SpeciesComponent.CreateDefault();

        double environmentalPenalty = ComputeEnvironmentalPenalty(
            in environment,
            in species,
            terrain,
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.HighGravity),
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.LowGravity),
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.ExtremeTemperature),
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.ExtremePressure),
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.Mountain),
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.Jungle),
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.Desert),
            GroundCombatSupport.UnitClassHasCapability(world, attacker.UnitClassDefEntityId, GroundCapabilityIndex.Rift));
        // Morale is floored at 1 before the leader morale bonus multiplies it; fortification and
        // defence bonus are floored at 1 so they can only reduce the hit chance.
        double hitChance = ComputeHitChance(
            Math.Max(1, attackerElement.Morale) * moraleBonus,
            terrain,
            Math.Max(1f, targetElement.FortificationLevel),
            Math.Max(1f, defenceBonus),
            environmentalPenalty);
        // Support fire halves the hit chance here and halves damage again below.
        if (supportFire)
        {
            hitChance *= 0.5d;
        }

        int shots = ResolveShots(in attackerClass);
        // Example: 10 units with 2 shots each make 20 attempts; a non-combat class then gets 20 /
        // 5 = 4, and never fewer than 1.
        int shotAttempts = Math.Max(1, attackerElement.UnitCount) * Math.Max(1, shots);
        if (attackerClass.NonCombat)
        {
            // Non-combat formations fire at 20% of their normal rate.
            shotAttempts = Math.Max(1, shotAttempts / 5);
        }

        // Hit and penetration draws use different salt offsets so they do not share a roll.
        int hits = ResolveDiscreteOutcome(shotAttempts, hitChance / 10000d, salt + 17);
        if (hits <= 0)
        {
            // Supply is spent for every attempt whether or not anything hits.
            ConsumeSupply(in attackerClass, ref attackerElement, shotAttempts, shots);
            return;
        }

        int penetratingHits = ResolveDiscreteOutcome(
            hits,
            ComputePenetrationChance(attackerClass.WeaponStrengthMod, targetClass.ArmourStrengthMod),
            salt + 31);
        if (penetratingHits <= 0)
        {
            ConsumeSupply(in attackerClass, ref attackerElement, shotAttempts, shots);
            return;
        }

        // An offence bonus below 1 is treated as 1.
        double damage = penetratingHits
            * ComputeDamagePerPenetratingHit(attackerElement.Morale, attackerElement.UnitCount, attacker.FieldPosition)
            * Math.Max(1f, offenceBonus);
        if (supportFire)
        {
            damage *= 0.5d;
        }

        ApplyDamage(
            world,
            populationId,
            in targetClass,
            ref targetElement,
            damage,
            events,
            commanderKillRoll,
            timestamp);
        ConsumeSupply(in attackerClass, ref attackerElement, shotAttempts, shots);
    }

    /// <summary>
    /// Only elements with units left regain 5 morale per round, capped at 100.
    /// </summary>
    private static void RecoverMoraleBetweenRounds(IWorld world, IReadOnlyList<GroundCombatActor> actors)
    {
        for (int i = 0; i < actors.Count; i++)
        {
            if (!CanRecoverMorale(world, actors[i].RaceEntityId))
            {
                continue;
            }

            var entity = world.GetEntity(actors[i].ElementEntityId);
            if (entity is not null && entity.Has<GroundFormationElement>())
            {
                ref var element = ref entity.Get<GroundFormationElement>();
                if (element.UnitCount > 0)
                {
                    element.Morale = Math.Min(100, element.Morale + 5);
                }
            }
        }
    }

    /// <summary>
    /// Recovery is limited to races with no owning player that are not the Swarm special NPR type;
    /// a missing race entity or RaceComponent blocks it.
    /// </summary>
    private static bool CanRecoverMorale(IWorld world, EntityId raceId)
    {
        var raceEntity = world.GetEntity(raceId);
        return raceEntity is not null
            && raceEntity.Has<RaceComponent>()
            && raceEntity.Get<RaceComponent>().OwnerPlayerId == EntityId.Invalid
            && raceEntity.Get<RaceComponent>().SpecialNPR != SpecialNPRType.Swarm;
    }

    /// <summary>
    /// Each weight is unit count times the class ToHitMod (at least 0.1) and is never below 1; unit
    /// counts come from the actor snapshot taken at the start of the round.
    /// </summary>
    private static EntityId SelectWeightedTarget(IWorld world, IReadOnlyList<GroundCombatActor> targets, int salt)
    {
        double totalWeight = 0d;
        var weights = new double[targets.Count];
        for (int i = 0; i < targets.Count; i++)
        {
            var targetClass = world.GetEntity(targets[i].UnitClassDefEntityId);
            float toHitMod = targetClass is not null && targetClass.Has<GroundUnitClassDef>()
                ? targetClass.Get<GroundUnitClassDef>().ToHitMod
                : 1f;
            weights[i] = Math.Max(1d, targets[i].UnitCount * Math.Max(0.1f, toHitMod));
            totalWeight += weights[i];
        }

        // With every weight at least 1 the total is zero only for an empty list, which returns
        // here before targets[0] is read.
        if (totalWeight <= 0d)
        {
            return EntityId.Invalid;
        }

        // Example: weights 10 and 30 make a total of 40; a unit value of 0.5 gives a roll of 20,
        // past the first cumulative 10, so the second target is chosen. The hash is seeded from
        // the first target's formation id, the list size and the salt.
        double roll = GroundCombatSupport.ToUnit(
            GroundCombatSupport.Hash(targets[0].FormationEntityId.Id, targets.Count, salt)) * totalWeight;
        double cumulative = 0d;
        for (int i = 0; i < targets.Count; i++)
        {
            cumulative += weights[i];
            if (roll <= cumulative)
            {
                return targets[i].ElementEntityId;
            }
        }

        // Reached only if the roll exceeds the final cumulative sum, for instance through
        // floating-point rounding.
        return targets[^1].ElementEntityId;
    }

    /// <summary>
    /// Negative slot values mark empty component slots; the Shots of filled slots are summed, and a
    /// class with none still fires once.
    /// </summary>
    private static int ResolveShots(in GroundUnitClassDef unitClass)
    {
        int[] slots = [unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD];
        int shots = 0;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] >= 0)
            {
                shots += GroundCombatDataRegistry.GetComponentType(slots[i]).Shots;
            }
        }

        return Math.Max(1, shots);
    }

    /// <summary>
    /// Cost is the summed SupplyCost of filled slots times attempts divided by shots, rounded up
    /// and at least 1. Example: cost 0.5, 20 attempts and 2 shots give 5. Supply stops at 0.
    /// </summary>
    private static void ConsumeSupply(in GroundUnitClassDef unitClass, ref GroundFormationElement attacker, int attackCount, int shots)
    {
        int[] slots = [unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD];
        double components = 0d;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] >= 0)
            {
                components += GroundCombatDataRegistry.GetComponentType(slots[i]).SupplyCost;
            }
        }

        int consumption = Math.Max(1, (int)Math.Ceiling(components * attackCount / Math.Max(1, shots)));
        attacker.CurrentSupply = Math.Max(0, attacker.CurrentSupply - consumption);
    }

    /// <summary>
    /// Zero attempts or zero probability return 0 before the shared resolver runs.
    /// </summary>
    private static int ResolveDiscreteOutcome(int attempts, double probability, int salt)
    {
        if (attempts <= 0 || probability <= 0d)
        {
            return 0;
        }

        return GroundCombatSupport.ResolveDiscreteOutcome(attempts, probability, salt);
    }

    /// <summary>
    /// The commander check runs only when this damage destroyed units, left the element with none,
    /// and the element counts as a headquarters.
    /// </summary>
    private static void ApplyDamage(
        IWorld world,
        int populationId,
        in GroundUnitClassDef targetClass,
        ref GroundFormationElement target,
        double damage,
        IEventBus? events,
        Func<double> commanderKillRoll,
        double timestamp)
    {
        int previousUnits = target.UnitCount;
        GroundCombatSupport.ApplyFormationDamage(in targetClass, ref target, damage);
        int destroyedUnits = Math.Max(0, previousUnits - target.UnitCount);
        if (destroyedUnits <= 0 || target.UnitCount > 0 || !IsHeadquartersUnit(in targetClass))
        {
            return;
        }

        TryKillAssignedCommander(world, new EntityId(populationId, 0), destroyedUnits, events, commanderKillRoll, timestamp);
    }

    /// <summary>
    /// A class counts as headquarters when any slot holds component index 63 or its HQCapacity is
    /// positive.
    /// </summary>
    private static bool IsHeadquartersUnit(in GroundUnitClassDef unitClass)
    {
        int[] slots = [unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD];
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] == 63)
            {
                return true;
            }
        }

        return unitClass.HQCapacity > 0;
    }

    /// <summary>
    /// The leader is left alone if the colony has no assignment component, no current leader, or
    /// the leader is inactive, dead or retired.
    /// </summary>
    private static void TryKillAssignedCommander(
        IWorld world,
        EntityId colonyId,
        int destroyedUnits,
        IEventBus? events,
        Func<double> commanderKillRoll,
        double timestamp)
    {
        var colonyEntity = world.GetEntity(colonyId);
        if (colonyEntity is null || !colonyEntity.Has<LeaderAssignmentTargetComponent>())
        {
            return;
        }

        var leaderId = colonyEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader;
        if (leaderId == EntityId.Invalid)
        {
            return;
        }

        var leaderEntity = world.GetEntity(leaderId);
        if (leaderEntity is null
            || !leaderEntity.Has<LeaderComponent>()
            || !leaderEntity.Has<LeaderLifecycleComponent>())
        {
            return;
        }

        ref var leader = ref leaderEntity.Get<LeaderComponent>();
        ref var lifecycle = ref leaderEntity.Get<LeaderLifecycleComponent>();
        if (!leader.IsActive || lifecycle.IsDeceased || lifecycle.IsRetired)
        {
            return;
        }

        // Each destroyed unit adds 25 percent: 3 units give 0.75, and 4 or more make death certain
        // with the default roll, whose values stay below 1.
        double probability = Math.Min(1d, destroyedUnits * 0.25d);
        if (commanderKillRoll() >= probability)
        {
            return;
        }

        // The lifecycle flags are set before the leader is unassigned and the death is published.
        leader.IsActive = false;
        lifecycle.IsDeceased = true;
        lifecycle.DeathCause = LeaderDeathCause.Combat;
        lifecycle.TimeSinceDeathSeconds = 0d;
        LeaderAssignmentSystem.UnassignLeader(world, leaderId);
        GroundCombatEventWriter.PublishCommanderKilled(events, world, colonyId, leaderId, timestamp);
    }
}
