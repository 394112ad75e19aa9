/*
 * Each simulation tick, this system first advances boarding attempts in which ground formations
 * carried on ships try to take enemy ships, and then checks colonies for ground conquest. A
 * boarding attempt entity builds up progress seconds until a duration set by the target's armour
 * is reached. Each round after that trades crew losses against damage to the boarders until one
 * side runs out, and every round that settles nothing adds 30 seconds. Conquest adds up landed
 * unit strength per race on each body. When the owner has no defenders and the strongest other
 * race meets the required occupation strength, the colony changes hands. Formations, shipyards,
 * mining complexes and wealth are then transferred or converted.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(-75)]
public sealed class ColonyConquestSystem : ISystem
{
    /// <summary>
    /// Occupation strength needed is (buildings + mines + financial centres) / 300 × population ×
    /// species modifier. Example: 10 factories and 5 mines give 15 / 300 = 0.05, and with 1000
    /// population that is a required strength of 50.
    /// </summary>
    public const double OccupationDivisor = 300d;
    /// <summary>
    /// Boarding time for a target whose armour rating is zero or below, or whose ship entity is
    /// missing.
    /// </summary>
    public const double BoardingBaseSeconds = 60d;
    /// <summary>
    /// Minimum boarding time for an armoured target. The armour formula ceil(armour) × 30 + 30 only
    /// goes above this from armour 3 upward. Armour 0.5 gives 60, which is raised to 90. Armour 2.3
    /// gives 3 × 30 + 30 = 120.
    /// </summary>
    public const double BoardingArmouredSeconds = 90d;
    /// <summary>
    /// Length of one boarding combat round. It is added to RequiredSeconds after each round that
    /// ends with both sides still standing, and it also sets the per-point armour cost of the first
    /// round.
    /// </summary>
    private const double BoardingCombatRoundSeconds = 30d;
    /// <summary>
    /// Capability checked on unit classes to decide which formation elements count as boarders for
    /// validation, losses, unit counts and failure checks.
    /// </summary>
    private const int BoardingCapabilityId = 1;

    /// <summary>
    /// Terrain with every modifier at 1.0, passed to the hit-chance calculation for both the
    /// boarders and the defending crew.
    /// </summary>
    private static readonly GroundTerrainTypeDefinition BoardingTerrain = new()
    {
        Id = 0,
        Name = "Ship Interior",
        FortificationModifier = 1.0,
        ToHitModifier = 1.0,
        Conditions = "Neutral"
    };

    /// <summary>
    /// May be null; it is passed unchanged to the boarding event publisher.
    /// </summary>
    private readonly IEventBus? _events;

    public ColonyConquestSystem(IEventBus? events = null)
    {
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Boarding is resolved before conquest within the same tick.
        ResolveBoarding(world, time.DeltaTime, time.TotalTime);
        ResolveConquest(world);
    }

    /// <summary>
    /// Negative population or species modifier is clamped to zero, which makes the requirement
    /// zero. A default (all-zero) capacity also gives zero, so any positive occupying strength is
    /// then enough. The integer building total is divided by a double constant, so no integer
    /// truncation happens.
    /// </summary>
    internal static double ComputeRequiredOccupationStrength(
        in ColonyIndustryCapacityComponent capacity,
        long population,
        double speciesModifier)
    {
        // Every installation type listed here adds one point. Mines and financial centres are
        // added separately below with the same weight.
        int buildingCount =
            capacity.FactoryCount +
            capacity.OrdnanceFactoryCount +
            capacity.FighterFactoryCount +
            capacity.FuelRefineryCount +
            capacity.MaintenanceFacilityCount +
            capacity.InfrastructureCount +
            capacity.ConventionalIndustryCount +
            capacity.SpaceportCount +
            capacity.CargoShuttleStationCount +
            capacity.OrdnanceTransferStationCount +
            capacity.MassDriverCount +
            capacity.TerraformingInstallationCount +
            capacity.GroundForceConstructionComplexCount;
        int miningCount = capacity.MineCount + capacity.AutomatedMineCount;
        int engineerCount = capacity.FinancialCentreCount;
        return (buildingCount + miningCount + engineerCount) /
               OccupationDivisor *
               Math.Max(0d, population) *
               Math.Max(0d, speciesModifier);
    }

    /// <summary>
    /// Attempts are removed when invalid or finished. A finished attempt can run several combat
    /// rounds in one tick if enough progress has built up.
    /// </summary>
    private void ResolveBoarding(IWorld world, double deltaTime, double totalTime)
    {
        var attemptIds = new List<EntityId>();
        // Ids are collected first because attempts are destroyed inside the loop below, which
        // would otherwise change the set being enumerated.
        world.ForEach<BoardingAttempt>((entityId, ref attempt) => attemptIds.Add(entityId));

        for (int i = 0; i < attemptIds.Count; i++)
        {
            IEntityRef? entity = world.GetEntity(attemptIds[i]);
            // The entity may have been destroyed or lost the component since the ids were
            // collected.
            if (entity is null || !entity.Has<BoardingAttempt>())
                continue;

            ref BoardingAttempt attempt = ref entity.Get<BoardingAttempt>();
            // Invalid attempts are dropped without publishing any boarding event.
            if (!ValidateBoardingAttempt(world, in attempt))
            {
                world.DestroyEntity(attemptIds[i]);
                continue;
            }

            // A RequiredSeconds of zero or less means the duration has not been set yet. It is
            // computed once from the target's armour on the first tick.
            if (attempt.RequiredSeconds <= 0d)
                attempt.RequiredSeconds = ResolveBoardingDuration(world, attempt.TargetShipEntityId);

            // Negative deltas are ignored, so progress never goes backwards.
            attempt.ProgressSeconds += Math.Max(0d, deltaTime);
            if (attempt.ProgressSeconds < attempt.RequiredSeconds)
                continue;

            bool finished = false;
            // Each round that ends undecided adds 30 seconds to RequiredSeconds, so this loop
            // always ends. Example: progress 200 and required 120 run rounds at 120, 150 and 180;
            // required then becomes 210 and the loop stops. With a zero delta, the event timestamp
            // is the round's required time instead of the total time.
            while (attempt.ProgressSeconds >= attempt.RequiredSeconds)
            {
                if (ResolveBoardingOutcome(world, ref attempt, deltaTime > 0d ? totalTime : attempt.RequiredSeconds))
                {
                    finished = true;
                    break;
                }
            }

            if (finished)
                world.DestroyEntity(attemptIds[i]);
        }
    }

    /// <summary>
    /// Returns true when the attempt is over: the entities are missing, the boarders are wiped out,
    /// or the ship is captured. Returns false when another round is needed, after pushing the next
    /// round 30 seconds later.
    /// </summary>
    private bool ResolveBoardingOutcome(IWorld world, ref BoardingAttempt attempt, double timestamp)
    {
        IEntityRef? attackerFormation = world.GetEntity(attempt.AttackerFormationEntityId);
        IEntityRef? targetShip = world.GetEntity(attempt.TargetShipEntityId);
        // Missing entities end the attempt without any event.
        if (attackerFormation is null || targetShip is null ||
            !attackerFormation.Has<GroundFormation>() || !targetShip.Has<ShipInstance>())
        {
            return true;
        }

        // Copied as a value here so the race id is still available after later steps change or
        // destroy formation data.
        GroundFormation attackerComponent = attackerFormation.Get<GroundFormation>();
        if (!HasActiveBoarders(world, attempt.AttackerFormationEntityId))
        {
            DestroyFormation(world, attempt.AttackerFormationEntityId);
            GroundCombatEventWriter.PublishBoardingResolved(_events, world, attempt.AttackerFormationEntityId, attempt.TargetShipEntityId, false, timestamp);
            return true;
        }

        ref ShipInstance shipInstance = ref targetShip.Get<ShipInstance>();
        // A ship without a crew component gets a default crew of 100 before combat.
        ref ShipCrew crew = ref EnsureCrew(targetShip);
        // An already crewless ship is captured with no fighting this round.
        if (crew.CurrentCrewTotal <= 0)
        {
            CaptureShip(world, targetShip, attackerComponent.RaceEntityId, ResolveBoardingUnitCount(world, attempt.AttackerFormationEntityId));
            GroundCombatEventWriter.PublishBoardingResolved(_events, world, attempt.AttackerFormationEntityId, attempt.TargetShipEntityId, true, timestamp);
            return true;
        }

        // The crew count before losses drives both sides of the round. Boarder attacks and crew
        // defence are therefore both worked out from the same starting strength, and both use it
        // in their random salt.
        int crewBefore = crew.CurrentCrewTotal;
        int boarderLosses = ResolveCrewLosses(world, attempt.AttackerFormationEntityId, crewBefore, attempt.TargetShipEntityId);
        // Losses are already capped at the current crew; the Max(0) keeps the total non-negative
        // as well.
        crew.CurrentCrewTotal = Math.Max(0, crew.CurrentCrewTotal - boarderLosses);
        if (crew.CurrentCrewTotal <= 0)
        {
            CaptureShip(world, targetShip, attackerComponent.RaceEntityId, ResolveBoardingUnitCount(world, attempt.AttackerFormationEntityId));
            GroundCombatEventWriter.PublishBoardingResolved(_events, world, attempt.AttackerFormationEntityId, attempt.TargetShipEntityId, true, timestamp);
            return true;
        }

        // Runs only when crew survives. It uses crewBefore, so crew killed in this round still
        // fight back.
        ApplyCrewDefence(world, attempt.AttackerFormationEntityId, crewBefore, attempt.TargetShipEntityId);
        if (!HasActiveBoarders(world, attempt.AttackerFormationEntityId))
        {
            DestroyFormation(world, attempt.AttackerFormationEntityId);
            GroundCombatEventWriter.PublishBoardingResolved(_events, world, attempt.AttackerFormationEntityId, attempt.TargetShipEntityId, false, timestamp);
            return true;
        }

        // Morale recovery applies only to races that pass CanRecoverBoardingMorale.
        RecoverBoardingMorale(world, attempt.AttackerFormationEntityId, attackerComponent.RaceEntityId);
        attempt.RequiredSeconds += BoardingCombatRoundSeconds;
        return false;
    }

    /// <summary>
    /// Returns a reference into the ship's crew component. The crew is created with 100 members
    /// first if absent, so callers can change it in place.
    /// </summary>
    private static ref ShipCrew EnsureCrew(IEntityRef shipEntity)
    {
        if (!shipEntity.Has<ShipCrew>())
        {
            shipEntity.Set(new ShipCrew { CurrentCrewTotal = 100 });
        }

        return ref shipEntity.Get<ShipCrew>();
    }

    /// <summary>
    /// Adds up the units of the formation's non-empty boarding-capable elements whose unit class
    /// definition exists. The captured ship receives this total as its new crew.
    /// </summary>
    private static int ResolveBoardingUnitCount(IWorld world, EntityId formationId)
    {
        int totalUnits = 0;
        world.ForEach<GroundFormationElement>((elementId, ref element) =>
        {
            if (element.FormationEntityId != formationId || element.UnitCount <= 0)
                return;

            IEntityRef? unitDef = world.GetEntity(element.UnitClassDefEntityId);
            if (unitDef is null || !unitDef.Has<GroundUnitClassDef>())
                return;

            _ = unitDef.Get<GroundUnitClassDef>();
            if (!GroundCombatSupport.UnitClassHasCapability(world, element.UnitClassDefEntityId, BoardingCapabilityId))
                return;

            totalUnits += element.UnitCount;
        });

        return totalUnits;
    }

    /// <summary>
    /// Missing ships and armour of zero or below use the base time; otherwise the armoured formula
    /// is used, with 90 seconds as the floor.
    /// </summary>
    private static double ResolveBoardingDuration(IWorld world, EntityId targetShipId)
    {
        IEntityRef? targetShip = world.GetEntity(targetShipId);
        if (targetShip is null)
            return BoardingBaseSeconds;

        double armour = ResolveShipArmourRating(world, targetShip);
        if (armour <= 0d)
            return BoardingBaseSeconds;

        return Math.Max(
            BoardingArmouredSeconds,
            Math.Ceiling(armour) * BoardingCombatRoundSeconds + BoardingCombatRoundSeconds);
    }

    /// <summary>
    /// An attempt stays valid only while these all hold: the attacking formation exists and sits
    /// aboard a ship, that carrying ship reports boarding-capable transport capacity, and at least
    /// one non-empty element has the boarding capability. The target ship is not checked here.
    /// </summary>
    private static bool ValidateBoardingAttempt(IWorld world, in BoardingAttempt attempt)
    {
        EntityId attackerFormationId = attempt.AttackerFormationEntityId;
        IEntityRef? attackerFormation = world.GetEntity(attempt.AttackerFormationEntityId);
        if (attackerFormation is null || !attackerFormation.Has<GroundFormation>())
            return false;

        GroundFormation formation = attackerFormation.Get<GroundFormation>();
        if (formation.ShipEntityId == EntityId.Invalid)
            return false;

        var transportCapacity = GroundTransportSystem.ResolveTransportCapacity(world, formation.ShipEntityId);
        if (!transportCapacity.BoardingCapable)
            return false;

        bool hasBoarders = false;
        world.ForEach<GroundFormationElement>((_, ref element) =>
        {
            // ForEach still visits every element, so the flag only skips work once a boarder is
            // found.
            if (hasBoarders || element.FormationEntityId != attackerFormationId || element.UnitCount <= 0)
                return;
            if (!GroundCombatSupport.UnitClassHasCapability(world, element.UnitClassDefEntityId, BoardingCapabilityId))
                return;

            hasBoarders = true;
        });

        return hasBoarders;
    }

    /// <summary>
    /// Same boarder test as validation without the ship checks. It is run before and after crew
    /// defence to decide whether the attack has failed.
    /// </summary>
    private static bool HasActiveBoarders(IWorld world, EntityId formationId)
    {
        bool hasBoarders = false;
        world.ForEach<GroundFormationElement>((_, ref element) =>
        {
            if (hasBoarders || element.FormationEntityId != formationId || element.UnitCount <= 0)
                return;
            if (!GroundCombatSupport.UnitClassHasCapability(world, element.UnitClassDefEntityId, BoardingCapabilityId))
                return;

            hasBoarders = true;
        });

        return hasBoarders;
    }

    /// <summary>
    /// For each boarding element, the hit chance comes from the element's morale (floored at 1) and
    /// is divided by 10,000 before hits are rolled over the unit count. Hits then roll for
    /// penetration against the element's weapon strength, and penetrations are turned into damage.
    /// Each element with at least one penetration costs the crew at least 1. The total is capped at
    /// the current crew.
    /// </summary>
    private static int ResolveCrewLosses(IWorld world, EntityId formationId, int currentCrew, EntityId targetShipId)
    {
        int totalLosses = 0;
        // The salt mixes formation, ship and current crew, so the rolls change from round to round
        // as the crew shrinks. Each element adds its own id, and the penetration roll adds 17 so
        // it differs from the hit roll.
        int saltBase = GroundCombatSupport.Hash(formationId.Id, (int)targetShipId.Id, currentCrew);
        world.ForEach<GroundFormationElement>((elementId, ref element) =>
        {
            if (element.FormationEntityId != formationId || element.UnitCount <= 0)
                return;
            if (!GroundCombatSupport.UnitClassHasCapability(world, element.UnitClassDefEntityId, BoardingCapabilityId))
                return;

            IEntityRef? unitDef = world.GetEntity(element.UnitClassDefEntityId);
            if (unitDef is null || !unitDef.Has<GroundUnitClassDef>())
                return;

            GroundUnitClassDef boarderDef = unitDef.Get<GroundUnitClassDef>();
            double hit = GroundCombatResolutionSystem.ComputeHitChance(Math.Max(1, element.Morale), BoardingTerrain, 1d, 1d, 1d);
            int hitCount = GroundCombatSupport.ResolveDiscreteOutcome(Math.Max(1, element.UnitCount), hit / 10_000d, saltBase + (int)elementId.Id);
            int penetrations = GroundCombatSupport.ResolveDiscreteOutcome(
                hitCount,
                GroundCombatResolutionSystem.ComputePenetrationChance(boarderDef.WeaponStrengthMod, 1d),
                saltBase + (int)elementId.Id + 17);
            if (penetrations <= 0)
                return;

            double damage = penetrations * GroundCombatResolutionSystem.ComputeDamagePerPenetratingHit(
                element.Morale,
                Math.Max(1, element.UnitCount),
                GroundFieldPosition.FrontlineAttack);
            // Damage is rounded to the nearest whole crew member, with a minimum of 1 per element
            // that penetrated.
            totalLosses += Math.Max(1, (int)Math.Round(damage));
        });

        return Math.Min(currentCrew, Math.Max(0, totalLosses));
    }

    /// <summary>
    /// The surviving crew is split evenly across every non-empty element of the formation,
    /// including elements without the boarding capability. Each share fires at fixed morale 100
    /// against that element's armour, and the resulting damage is applied to the element.
    /// </summary>
    private static void ApplyCrewDefence(IWorld world, EntityId formationId, int currentCrew, EntityId targetShipId)
    {
        if (currentCrew <= 0)
            return;

        var elementIds = new List<EntityId>();
        world.ForEach<GroundFormationElement>((elementId, ref element) =>
        {
            if (element.FormationEntityId == formationId && element.UnitCount > 0)
                elementIds.Add(elementId);
        });
        if (elementIds.Count == 0)
            return;

        // Integer division with a floor of 1. Example: 25 crew across 3 elements gives 8 each. 2
        // crew across 3 elements still gives 1 each, so more shooters can be counted than there
        // are crew.
        int crewPerElement = Math.Max(1, currentCrew / elementIds.Count);
        const int crewMorale = 100;
        double hit = GroundCombatResolutionSystem.ComputeHitChance(crewMorale, BoardingTerrain, 1d, 1d, 1d);
        // The +101 offset keeps these rolls apart from the boarders' loss rolls, which use the
        // same formation, ship and crew count.
        int saltBase = GroundCombatSupport.Hash(formationId.Id, (int)targetShipId.Id, currentCrew + 101);
        for (int i = 0; i < elementIds.Count; i++)
        {
            IEntityRef? entity = world.GetEntity(elementIds[i]);
            if (entity is null || !entity.Has<GroundFormationElement>())
                continue;

            ref GroundFormationElement element = ref entity.Get<GroundFormationElement>();
            // An element emptied earlier in this list is skipped.
            if (element.UnitCount <= 0)
                continue;

            IEntityRef? unitDef = world.GetEntity(element.UnitClassDefEntityId);
            if (unitDef is null || !unitDef.Has<GroundUnitClassDef>())
                continue;

            GroundUnitClassDef definition = unitDef.Get<GroundUnitClassDef>();
            int hits = GroundCombatSupport.ResolveDiscreteOutcome(crewPerElement, hit / 10_000d, saltBase + i);
            int penetrations = GroundCombatSupport.ResolveDiscreteOutcome(
                hits,
                GroundCombatResolutionSystem.ComputePenetrationChance(1d, definition.ArmourStrengthMod),
                saltBase + i + 29);
            if (penetrations <= 0)
                continue;

            double damage = penetrations * GroundCombatResolutionSystem.ComputeDamagePerPenetratingHit(
                crewMorale,
                crewPerElement,
                GroundFieldPosition.FrontlineDefence);
            GroundCombatSupport.ApplyFormationDamage(in definition, ref element, damage);
        }
    }

    /// <summary>
    /// Raises the morale of every non-empty element of the formation by 10, capped at 100, after
    /// each round the boarders survive.
    /// </summary>
    private static void RecoverBoardingMorale(IWorld world, EntityId formationId, EntityId raceId)
    {
        if (!CanRecoverBoardingMorale(world, raceId))
            return;

        world.ForEach<GroundFormationElement>((_, ref element) =>
        {
            if (element.FormationEntityId != formationId || element.UnitCount <= 0)
                return;

            element.Morale = Math.Min(100, element.Morale + 10);
        });
    }

    /// <summary>
    /// True only when the race entity exists and has a RaceComponent, its OwnerPlayerId is
    /// EntityId.Invalid, and its SpecialNPR is not Swarm.
    /// </summary>
    private static bool CanRecoverBoardingMorale(IWorld world, EntityId raceId)
    {
        IEntityRef? race = world.GetEntity(raceId);
        return race is not null &&
               race.Has<RaceComponent>() &&
               race.Get<RaceComponent>().OwnerPlayerId == EntityId.Invalid &&
               race.Get<RaceComponent>().SpecialNPR != SpecialNPRType.Swarm;
    }

    /// <summary>
    /// The ship's race is set to the capturer and its crew is replaced by the surviving boarder
    /// units, with at least 1.
    /// </summary>
    private static void CaptureShip(IWorld world, IEntityRef targetShipEntity, EntityId newRaceId, int survivingBoarders)
    {
        ref ShipInstance instance = ref targetShipEntity.Get<ShipInstance>();
        ref ShipCrew crew = ref EnsureCrew(targetShipEntity);
        instance.RaceEntityId = newRaceId.Id;
        crew.CurrentCrewTotal = Math.Max(1, survivingBoarders);

        if (targetShipEntity.Has<ShipFleetRef>())
        {
            var fleetId = targetShipEntity.Get<ShipFleetRef>().FleetEntityId;
            int shipsInFleet = 0;
            // The count includes the captured ship itself, so a value of 1 means the ship is alone
            // in the fleet.
            world.ForEach<ShipFleetRef>((_, ref fleetRef) =>
            {
                if (fleetRef.FleetEntityId == fleetId)
                    shipsInFleet++;
            });
            // The fleet changes hands only when the captured ship is its sole member; otherwise the
            // ship is detached into a new fleet of the capturer at the same place.
            IEntityRef? fleet = world.GetEntity(new EntityId(fleetId, 0));
            if (fleet is not null && fleet.Has<FleetComponent>())
            {
                if (shipsInFleet <= 1)
                {
                    fleet.Get<FleetComponent>().RaceEntityId = newRaceId.Id;
                }
                else
                {
                    // Only a copy of the old fleet's component is changed. The new fleet takes the
                    // copy's settings with the capturer's race and is named after the captured
                    // ship.
                    FleetComponent template = fleet.Get<FleetComponent>();
                    template.RaceEntityId = newRaceId.Id;
                    EntityId newFleetId = NavalOrganizationService.CreateFleetAtFleetLocation(
                        world, template, instance.ShipName.ToString(), EntityId.Invalid);
                    NavalOrganizationHierarchy.MoveShipsToContainer(
                        world, new[] { targetShipEntity.Id }, newFleetId, EntityId.Invalid, EntityId.Invalid, preserveExistingSquadronRef: false);
                    // Ship counts are recomputed for both the old and the new fleet after the
                    // move.
                    NavalOrganizationHierarchy.RecomputeFleetShipCounts(world, fleet.Id, newFleetId);
                }
            }
        }
    }

    /// <summary>
    /// The class's ArmourRating is used when the class stats can be found, clamped at zero.
    /// Otherwise a ship with an armour damage component counts as rating 1 and any other ship as 0.
    /// </summary>
    private static double ResolveShipArmourRating(IWorld world, IEntityRef shipEntity)
    {
        if (shipEntity.Has<ShipClassRef>())
        {
            IEntityRef? shipClass = world.GetEntity(new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0));
            if (shipClass is not null && shipClass.Has<ShipClassStats>())
                return Math.Max(0d, shipClass.Get<ShipClassStats>().ArmourRating);
        }

        if (!shipEntity.Has<ShipArmourDamage>())
            return 0d;

        return 1d;
    }

    /// <summary>
    /// Collects each body that has at least one formation landed on it: one with a positive
    /// PopulationId and no carrying ship. The set ensures each body is resolved once.
    /// </summary>
    private static void ResolveConquest(IWorld world)
    {
        var bodyIds = new HashSet<int>();
        world.ForEach<GroundFormation>((_, ref formation) =>
        {
            if (formation.PopulationId > 0 && formation.ShipEntityId == EntityId.Invalid)
                bodyIds.Add(formation.PopulationId);
        });

        foreach (int bodyId in bodyIds)
            ResolveBodyConquest(world, new EntityId(bodyId, 0));
    }

    /// <summary>
    /// Only bodies that have both a colony and a population component are considered.
    /// </summary>
    private static void ResolveBodyConquest(IWorld world, EntityId bodyId)
    {
        IEntityRef? body = world.GetEntity(bodyId);
        if (body is null || !body.Has<ColonyComponent>() || !body.Has<PopulationComponent>())
            return;

        ref ColonyComponent colony = ref body.Get<ColonyComponent>();
        EntityId ownerRaceId = colony.OwnerRaceId;
        var strengthByRace = new Dictionary<long, double>();
        bool ownerHasDefenders = false;
        world.ForEach<GroundFormationElement>((_, ref element) =>
        {
            if (element.UnitCount <= 0)
                return;

            IEntityRef? formationEntity = world.GetEntity(element.FormationEntityId);
            if (formationEntity is null || !formationEntity.Has<GroundFormation>())
                return;

            GroundFormation formation = formationEntity.Get<GroundFormation>();
            // Only formations landed on this body count; formations still aboard ships are
            // ignored.
            if (formation.PopulationId != bodyId.Id || formation.ShipEntityId != EntityId.Invalid)
                return;

            // Any non-empty element belonging to the owning race blocks conquest entirely,
            // whatever the strength of the other races.
            if (formation.RaceEntityId == ownerRaceId)
            {
                ownerHasDefenders = true;
            }

            IEntityRef? unitDef = world.GetEntity(element.UnitClassDefEntityId);
            double unitSize = 1d;
            if (unitDef is not null && unitDef.Has<GroundUnitClassDef>())
            {
                GroundUnitClassDef def = unitDef.Get<GroundUnitClassDef>();
                // Unit size is floored at 1. Strength is units × size, so 20 units of size 3 add
                // 60 to their race's total.
                unitSize = Math.Max(1f, def.Size);
            }

            if (!strengthByRace.TryGetValue(formation.RaceEntityId.Id, out double score))
                score = 0d;

            strengthByRace[formation.RaceEntityId.Id] = score + (element.UnitCount * unitSize);
        });

        if (ownerHasDefenders)
            return;

        EntityId occupantId = EntityId.Invalid;
        double occupantScore = 0d;
        // Chooses the strongest race other than the owner. Because the comparison is strict, a tie
        // keeps whichever race was enumerated first, and scores of zero are never chosen.
        foreach (KeyValuePair<long, double> pair in strengthByRace)
        {
            if (pair.Key == ownerRaceId.Id || pair.Value <= occupantScore)
                continue;

            occupantId = new EntityId(pair.Key, 0);
            occupantScore = pair.Value;
        }

        if (occupantId == EntityId.Invalid)
            return;

        // A colony with no capacity component gets a zero requirement and falls to any positive
        // strength.
        ColonyIndustryCapacityComponent capacity = body.Has<ColonyIndustryCapacityComponent>()
            ? body.Get<ColonyIndustryCapacityComponent>()
            : default(ColonyIndustryCapacityComponent);
        double required = ComputeRequiredOccupationStrength(in capacity, body.Get<PopulationComponent>().Count, 1d);
        if (occupantScore < required)
            return;

        // The previous owner's total population includes this colony. It must be summed before
        // ownership changes, or this body would drop out of the total.
        EntityId previousOwnerRaceId = colony.OwnerRaceId;
        long conqueredPopulation = body.Get<PopulationComponent>().Count;
        long totalLoserPopulation = 0L;
        world.ForEach<ColonyComponent, PopulationComponent>((_, ref col, ref pop) =>
        {
            if (col.OwnerRaceId == previousOwnerRaceId)
                totalLoserPopulation += pop.Count;
        });

        colony.OwnerRaceId = new EntityId(occupantId.Id, 0);
        // The follow-up steps run after the owner is switched.
        DestroyNonOccupyingFormations(world, bodyId, new EntityId(occupantId.Id, 0));
        TransferShipyards(world, bodyId, new EntityId(occupantId.Id, 0));
        ConvertCmcToExCmc(world, bodyId);
        ApplyConquestWealthTransfer(world, bodyId, new EntityId(occupantId.Id, 0), previousOwnerRaceId, conqueredPopulation, totalLoserPopulation);
    }

    /// <summary>
    /// Landed formations on the body that do not belong to the occupier are destroyed. This
    /// includes any of the previous owner's formations whose elements are all empty. Their
    /// remaining units become prisoner groups.
    /// </summary>
    private static void DestroyNonOccupyingFormations(IWorld world, EntityId bodyId, EntityId occupyingRaceId)
    {
        var formationsToDestroy = new List<EntityId>();
        var elementsToDestroy = new List<EntityId>();
        var raceByFormation = new Dictionary<EntityId, EntityId>();
        var prisoners = new Dictionary<(EntityId Race, EntityId Species), int>();

        world.ForEach<GroundFormation>((formationId, ref formation) =>
        {
            if (formation.PopulationId == bodyId.Id &&
                formation.ShipEntityId == EntityId.Invalid &&
                formation.RaceEntityId != occupyingRaceId)
            {
                formationsToDestroy.Add(formationId);
                raceByFormation[formationId] = formation.RaceEntityId;
            }
        });

        world.ForEach<GroundFormationElement>((elementId, ref element) =>
        {
            if (formationsToDestroy.Contains(element.FormationEntityId))
            {
                elementsToDestroy.Add(elementId);
                // The units still standing surrender and are held on the captured colony, one
                // group per race and species.
                if (element.UnitCount > 0)
                {
                    // Prisoners are grouped by the race that owned the formation and the species
                    // of the element, so several elements can add to one group.
                    var key = (raceByFormation[element.FormationEntityId], element.SpeciesEntityId);
                    prisoners[key] = prisoners.GetValueOrDefault(key) + element.UnitCount;
                }
            }
        });

        // Elements are destroyed before their formations.
        for (int i = 0; i < elementsToDestroy.Count; i++)
            world.DestroyEntity(elementsToDestroy[i]);
        for (int i = 0; i < formationsToDestroy.Count; i++)
            world.DestroyEntity(formationsToDestroy[i]);

        // One prisoner group entity is created per race and species pair, held at this colony.
        foreach (var ((raceId, speciesId), count) in prisoners)
        {
            world.CreateEntity().Set(new PrisonerGroupComponent
            {
                HoldingColonyId = bodyId,
                PrisonerRaceId = raceId,
                PrisonerSpeciesId = speciesId,
                NumPrisoners = count
            });
        }
    }

    /// <summary>
    /// The body's shipyards and any shipyard tasks tied to the colony are reassigned to the
    /// occupying race.
    /// </summary>
    private static void TransferShipyards(IWorld world, EntityId bodyId, EntityId occupyingRaceId)
    {
        world.ForEach<Shipyard.Components.Shipyard>((_, ref shipyard) =>
        {
            if (shipyard.ColonyId != bodyId)
                return;

            shipyard.RaceId = occupyingRaceId;
        });

        world.ForEach<Shipyard.Components.ShipyardTask>((_, ref task) =>
        {
            if (task.ColonyId != bodyId)
                return;

            task.RaceId = occupyingRaceId;
        });
    }

    /// <summary>
    /// Destroys every element linked to the formation and then the formation itself.
    /// </summary>
    private static void DestroyFormation(IWorld world, EntityId formationId)
    {
        var elementsToDestroy = new List<EntityId>();
        world.ForEach<GroundFormationElement>((elementId, ref element) =>
        {
            if (element.FormationEntityId == formationId)
                elementsToDestroy.Add(elementId);
        });

        for (int i = 0; i < elementsToDestroy.Count; i++)
            world.DestroyEntity(elementsToDestroy[i]);

        world.DestroyEntity(formationId);
    }

    /// <summary>
    /// All civilian mining complexes on the colony are moved into the ex-civilian count, and the
    /// component is written back with Set.
    /// </summary>
    private static void ConvertCmcToExCmc(IWorld world, EntityId bodyId)
    {
        IEntityRef? body = world.GetEntity(bodyId);
        if (body is null || !body.Has<ColonyIndustryCapacityComponent>())
            return;

        ref ColonyIndustryCapacityComponent capacity = ref body.Get<ColonyIndustryCapacityComponent>();
        if (capacity.CivilianMiningComplexCount <= 0)
            return;

        capacity.ExCivilianMiningComplexCount += capacity.CivilianMiningComplexCount;
        capacity.CivilianMiningComplexCount = 0;
        body.Set(capacity);
    }

    /// <summary>
    /// The loser gives up the share of its positive balance that matches the conquered population's
    /// share of its total population. Example: a balance of 1000, with 200 conquered out of 800,
    /// moves 250 to the conqueror.
    /// </summary>
    private static void ApplyConquestWealthTransfer(
        IWorld world,
        EntityId bodyId,
        EntityId conquererRaceId,
        EntityId loserRaceId,
        long conqueredPopulation,
        long totalLoserPopulation)
    {
        if (conqueredPopulation <= 0 || totalLoserPopulation <= 0)
            return;

        IEntityRef? loserWealth = WealthEntityResolver.FindForRace(world, loserRaceId);
        if (loserWealth is null || !loserWealth.Has<WealthComponent>())
            return;

        WealthComponent loserWealthSnapshot = loserWealth.Get<WealthComponent>();
        if (loserWealthSnapshot.Balance <= 0d)
            return;

        double stolen = loserWealthSnapshot.Balance * ((double)conqueredPopulation / totalLoserPopulation);
        if (stolen <= 0d)
            return;

        // Uses the TotalTime of the last game-time component visited, truncated to a long. If none
        // exists it stays 0.
        long gameTime = 0;
        world.ForEach<GameTimeComponent>((_, ref gt) =>
        {
            gameTime = (long)gt.TotalTime;
        });

        long timestamp = WealthLedger.ToTimestamp(gameTime);
        WealthLedger.ApplyExpense(loserWealth, WealthUseCategory.LostDueToConqueredPopulation, stolen, timestamp);

        // Both sides of the transfer carry the same ledger timestamp and amount. The conqueror's
        // wealth entity comes back as a non-nullable reference.
        IEntityRef conquererWealth = WealthEntityResolver.EnsureForRace(world, conquererRaceId);
        WealthLedger.ApplyIncome(conquererWealth, WealthUseCategory.LootedFromConqueredPopulation, stolen, timestamp);
    }
}
