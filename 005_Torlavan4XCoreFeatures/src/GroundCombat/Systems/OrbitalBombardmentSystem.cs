/*
 * Once per update, ships whose fleets orbit a body fire their weapons at enemy ground formation
 * elements on that body, damaging units, adding dust and radiation to the body and killing
 * population. Each tick first rebuilds an index of grounded elements keyed by their formation's
 * PopulationId and clears the per-tick target cache; if no element exists the tick ends there.
 * Every orbiting ship then makes two passes: a general pass at a 0.33 modifier and an
 * anti-air-only pass at 0.5, and both draw weighted targets and hit rolls from hashed salts.
 * Population damage and environment changes are summed across all ships over a body and applied to
 * that body entity only after its last ship has fired.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.Update)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(-77)]
public sealed class OrbitalBombardmentSystem : ISystem
{
    /// <summary>
    /// The pass modifier scales both the hit chance and the damage of every weapon, so a pass fires
    /// weaker shots that also land less often.
    /// </summary>
    public const double BombardmentPassOneModifier = 0.33;
    public const double BombardmentPassTwoModifier = 0.5;

    /// <summary>
    /// Ground element ids per body, rebuilt each tick; the lists come from _listPool and are
    /// cleared rather than discarded.
    /// </summary>
    private readonly Dictionary<int, List<EntityId>> _groundElementsByBody = new();
    /// <summary>
    /// _listPool keeps every list ever handed out, and _listPoolIndex counts how many are in use
    /// this tick.
    /// </summary>
    private readonly List<List<EntityId>> _listPool = new();
    private int _listPoolIndex = 0;

    public void Update(IWorld world, GameTime time)
    {
        BuildGroundElementIndex(world);
        if (_groundElementsByBody.Count == 0)
        {
            return;
        }

        // Ships are grouped by orbit body, and a ship's position in its group fixes its salts, so
        // the ForEach order decides which rolls each ship gets.
        var orbitingShips = CollectOrbitingShips(world);
        foreach (var pair in orbitingShips)
        {
            var bodyId = pair.Key;
            // The accumulators are fresh for each body, so casualties and environment changes land
            // only on the body these ships orbit.
            var accumulatedPopulationDamageByRace = new Dictionary<long, double>();
            var accumulatedBodyEnvironmentUpdates = new Dictionary<long, (double DustPoints, double RadiationPoints)>();
            for (var shipIndex = 0; shipIndex < pair.Value.Count; shipIndex++)
            {
                var shipId = pair.Value[shipIndex];
                // Pass one may pick any non-friendly element and pass two only anti-air-capable
                // ones; the separate salt bases of 1000 and 2000 keep the two passes' rolls apart.
                ResolveShipBombardment(
                    world,
                    bodyId,
                    shipId,
                    BombardmentPassOneModifier,
                    aaOnly: false,
                    saltOffset: 1000 + shipIndex,
                    accumulatedPopulationDamageByRace,
                    accumulatedBodyEnvironmentUpdates);
                ResolveShipBombardment(
                    world,
                    bodyId,
                    shipId,
                    BombardmentPassTwoModifier,
                    aaOnly: true,
                    saltOffset: 2000 + shipIndex,
                    accumulatedPopulationDamageByRace,
                    accumulatedBodyEnvironmentUpdates);
            }

            // Body entities are addressed as EntityId(bodyId, 0), the same form used for the
            // environment lookup and for StoPriorityTarget.
            ApplyPopulationCasualties(world, new EntityId(bodyId, 0), accumulatedPopulationDamageByRace);
            ApplyBodyEnvironmentUpdates(world, new EntityId(bodyId, 0), accumulatedBodyEnvironmentUpdates);
        }
    }

    /// <summary>
    /// Resets both pool indexes so every pooled list can be reused, clears both indexes, and then
    /// files each element that has units, whose formation exists and is not carried by a ship,
    /// under the formation's PopulationId.
    /// </summary>
    private void BuildGroundElementIndex(IWorld world)
    {
        _listPoolIndex = 0;
        foreach (var list in _groundElementsByBody.Values)
        {
            list.Clear();
        }
        _groundElementsByBody.Clear();

        // The candidate cache is cleared here too, so target candidates are rebuilt from this
        // tick's index.
        _candidateListPoolIndex = 0;
        foreach (var candidateList in _candidateCache.Values)
        {
            candidateList.Clear();
        }
        _candidateCache.Clear();

        world.ForEach<GroundFormationElement>((elementId, ref element) =>
        {
            if (element.UnitCount <= 0)
            {
                return;
            }

            var formationEntity = world.GetEntity(element.FormationEntityId);
            if (formationEntity is null || !formationEntity.Has<GroundFormation>())
            {
                return;
            }

            ref var formation = ref formationEntity.Get<GroundFormation>();
            if (formation.ShipEntityId != EntityId.Invalid)
            {
                return;
            }

            var bodyId = formation.PopulationId;
            if (!_groundElementsByBody.TryGetValue(bodyId, out var list))
            {
                list = AcquirePooledList();
                _groundElementsByBody[bodyId] = list;
            }

            list.Add(elementId);
        });
    }

    /// <summary>
    /// Hands out the next pooled list and grows the pool only when every existing list is in use;
    /// lists are emptied in BuildGroundElementIndex, not here.
    /// </summary>
    private List<EntityId> AcquirePooledList()
    {
        if (_listPoolIndex < _listPool.Count)
        {
            return _listPool[_listPoolIndex++];
        }
        var newList = new List<EntityId>();
        _listPool.Add(newList);
        _listPoolIndex++;
        return newList;
    }

    /// <summary>
    /// Returns hitCount × damagePerHit^PopulationDamageExponent, or 0 when either input is not
    /// positive; for example, 3 penetrations of 4 damage give 3 × 4^exponent.
    /// </summary>
    internal static double ComputePopulationDamageContribution(double damagePerHit, int hitCount)
    {
        return hitCount <= 0 || damagePerHit <= 0d
            ? 0d
            : hitCount * Math.Pow(damagePerHit, GroundCombatConstants.PopulationDamageExponent);
    }

    /// <summary>
    /// Scales the damage by the installations' share of installations plus population, divides by
    /// PopulationCasualtyDivisor and floors the result. With 100 damage, 50 installations and 150
    /// people the share is 50 / 200 = 0.25, giving 25 / divisor casualties. A colony with no
    /// installations takes no casualties whatever the damage.
    /// </summary>
    internal static int ComputePopulationCasualties(double accumulatedDamage, double installationValue, long population)
    {
        if (accumulatedDamage <= 0d || installationValue <= 0d || population <= 0L)
        {
            return 0;
        }

        var weight = installationValue + population;
        if (weight <= 0d)
        {
            return 0;
        }

        var installationWeight = installationValue / weight;
        return Math.Max(0, (int)Math.Floor(accumulatedDamage * installationWeight / GroundCombatConstants.PopulationCasualtyDivisor));
    }

    /// <summary>
    /// Groups ships that are not destroyed by the orbit body of their fleet; ships whose fleet
    /// entity is missing, or whose fleet has OrbitBodyId ≤ 0, are left out. A new dictionary is
    /// built on every call.
    /// </summary>
    private static Dictionary<int, List<EntityId>> CollectOrbitingShips(IWorld world)
    {
        var result = new Dictionary<int, List<EntityId>>();

        world.ForEach<ShipInstance, ShipFleetRef>((shipId, ref ship, ref fleetRef) =>
        {
            if (ship.Destroyed)
            {
                return;
            }

            var fleetEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            {
                return;
            }

            var fleet = fleetEntity.Get<FleetComponent>();
            if (fleet.OrbitBodyId <= 0)
            {
                return;
            }

            // The orbit id is narrowed to int to match the body keys of the ground index.
            var bodyId = (int)fleet.OrbitBodyId;
            if (!result.TryGetValue(bodyId, out var ships))
            {
                ships = new List<EntityId>();
                result[bodyId] = ships;
            }

            ships.Add(shipId);
        });

        return result;
    }

    /// <summary>
    /// Fires all of one ship's weapons at a single element chosen for this pass. Terrain,
    /// environment and species set one hit chance for the whole pass. Each weapon then rolls hits
    /// and penetrations, damages the element directly and adds to the shared accumulators.
    /// </summary>
    private void ResolveShipBombardment(
        IWorld world,
        int bodyId,
        EntityId shipId,
        double modifier,
        bool aaOnly,
        int saltOffset,
        Dictionary<long, double> populationDamageByRace,
        Dictionary<long, (double DustPoints, double RadiationPoints)> bodyEnvironmentUpdates)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipInstance>())
        {
            return;
        }

        var ship = shipEntity.Get<ShipInstance>();
        var targetElementId = SelectTargetElement(world, bodyId, ship.RaceEntityId, aaOnly, saltOffset);
        if (targetElementId == EntityId.Invalid)
        {
            // A ship that finds no target in the anti-air pass is given a StoPriorityTarget on the
            // body instead; an empty general pass simply ends.
            if (aaOnly)
            {
                shipEntity.Set(new StoPriorityTarget { BodyEntityId = new EntityId(bodyId, 0) });
            }
            return;
        }

        var targetElementEntity = world.GetEntity(targetElementId);
        if (targetElementEntity is null || !targetElementEntity.Has<GroundFormationElement>())
        {
            return;
        }

        // This copy is used only for checks and the class lookup; damage is applied later through
        // a fresh ref.
        var targetElement = targetElementEntity.Get<GroundFormationElement>();
        if (targetElement.UnitCount <= 0)
        {
            return;
        }

        var unitClassEntity = world.GetEntity(targetElement.UnitClassDefEntityId);
        if (unitClassEntity is null || !unitClassEntity.Has<GroundUnitClassDef>())
        {
            return;
        }

        var targetClass = unitClassEntity.Get<GroundUnitClassDef>();
        var terrain = GroundCombatSupport.ResolveTerrain(world, bodyId);
        var bodyEntity = world.GetEntity(new EntityId(bodyId, 0));
        // A body without an environment component passes a default value into the penalty.
        var bodyEnv = bodyEntity is null || !bodyEntity.Has<BodyEnvironmentComponent>()
            ? default
            : bodyEntity.Get<BodyEnvironmentComponent>();
        var targetSpeciesEntity = targetElement.SpeciesEntityId != EntityId.Invalid
            ? world.GetEntity(targetElement.SpeciesEntityId)
            : null;
        // Elements with no species, or whose species entity lacks the component, are judged
        // against SpeciesComponent.CreateDefault().
        var targetSpecies = targetSpeciesEntity is not null && targetSpeciesEntity.Has<SpeciesComponent>()
            ? targetSpeciesEntity.Get<SpeciesComponent>()
            : SpeciesComponent.CreateDefault();
        var environmentalPenalty = GroundCombatResolutionSystem.ComputeEnvironmentalPenalty(
            in bodyEnv, in targetSpecies, terrain, false, false, false, false, false, false, false, false);
        // Fortification below 1 is raised to 1. The result is divided by 10000, scaled by the pass
        // modifier and clamped to 0..1; if the division gives 0.6, pass one uses 0.198 and pass
        // two uses 0.3.
        var hitChance = GroundCombatResolutionSystem.ComputeHitChance(
            100d,
            terrain,
            Math.Max(1f, targetElement.FortificationLevel),
            1d,
            environmentalPenalty) / 10000d;
        hitChance = Math.Clamp(hitChance * modifier, 0d, 1d);

        // Scans every weapon in the world and keeps those mounted on this ship, so the cost grows
        // with all weapons rather than with this ship's.
        world.ForEach<ShipWeaponInstance>((weaponId, ref weapon) =>
        {
            if (weapon.ShipEntityId != shipId)
            {
                return;
            }

            var designEntity = world.GetEntity(weapon.ComponentDesignEntityId);
            if (designEntity is null || !designEntity.Has<ComponentDesign>())
            {
                return;
            }

            var design = designEntity.Get<ComponentDesign>();
            var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            var weaponDamage = ResolveWeaponDamage(stats) * modifier;
            if (weaponDamage <= 0d)
            {
                return;
            }

            // The shot count is the rounded shots stat, at least 1, and 1 when the stat is absent.
            var fireCount = Math.Max(1, (int)Math.Round(GetStat(stats, "shots", 1d)));
            // Hit rolls are salted by pass, ship and weapon index, plus 5000 in the anti-air pass;
            // the penetration roll uses the same base plus 23 so the two rolls differ.
            var hits = GroundCombatSupport.ResolveDiscreteOutcome(
                fireCount,
                hitChance,
                saltOffset + weapon.WeaponIndex + (aaOnly ? 5000 : 0));
            if (hits <= 0)
            {
                return;
            }

            // Armour is floored at 0.1 before the penetration chance is computed.
            var penetrations = GroundCombatSupport.ResolveDiscreteOutcome(
                hits,
                GroundCombatResolutionSystem.ComputePenetrationChance(
                    weaponDamage,
                    Math.Max(0.1f, targetClass.ArmourStrengthMod)),
                saltOffset + weapon.WeaponIndex + 23);
            if (penetrations <= 0)
            {
                return;
            }

            // The element is fetched again to get a ref, because earlier weapons may have damaged
            // it and writes to the earlier copy would not be stored.
            var latestTargetElementEntity = world.GetEntity(targetElementId);
            if (latestTargetElementEntity is null || !latestTargetElementEntity.Has<GroundFormationElement>())
            {
                return;
            }

            ref var element = ref latestTargetElementEntity.Get<GroundFormationElement>();
            GroundCombatSupport.ApplyFormationDamage(targetClass, ref element, penetrations * weaponDamage);
            if (bodyEntity is not null && bodyEntity.Has<BodyEnvironmentComponent>())
            {
                // Warheads add 20 dust per point of strength per penetration plus equal radiation;
                // other weapons add dust at damage / 20. Three penetrations at warhead strength 2
                // give 120 dust and 6 radiation; three at 10 damage give 1.5 dust and no
                // radiation.
                var warheadStrength = GetStat(stats, "warhead_strength", 0d);
                var isRadiationWeapon = warheadStrength > 0d;
                var dustToAdd = warheadStrength > 0d
                    ? warheadStrength * penetrations * 20d
                    : weaponDamage * penetrations / 20d;
                var radiationToAdd = isRadiationWeapon
                    ? warheadStrength * penetrations
                    : 0d;
                if (dustToAdd > 0d || radiationToAdd > 0d)
                {
                    AccumulateBodyEnvironmentUpdate(bodyEnvironmentUpdates, bodyId, dustToAdd, radiationToAdd);
                }
            }
            // Population damage is keyed by the firing ship's RaceEntityId and is added even when
            // the body has no environment component.
            var targetRaceId = ship.RaceEntityId;
            populationDamageByRace.TryGetValue(targetRaceId, out var accumulatedDamage);
            populationDamageByRace[targetRaceId] = accumulatedDamage + ComputePopulationDamageContribution(weaponDamage, penetrations);
        });
    }

    /// <summary>
    /// Target candidates per (body, attacker race, aaOnly), built on first use in a tick and
    /// cleared in BuildGroundElementIndex; weights stay as first built, so damage dealt later in
    /// the tick does not change them.
    /// </summary>
    private readonly Dictionary<(int, long, bool), List<(EntityId Id, double Weight)>> _candidateCache = new();
    private readonly List<List<(EntityId, double)>> _candidateListPool = new();
    private int _candidateListPoolIndex = 0;

    /// <summary>
    /// Chooses an element by weighted roulette over the cached candidates. The roll hashes body id,
    /// candidate count and salt, is scaled to the total weight, and picks the first candidate whose
    /// running sum reaches it. With weights 2, 3 and 5 and a roll of 4.0, the sums are 2 then 5, so
    /// the second candidate is chosen.
    /// </summary>
    private EntityId SelectTargetElement(
        IWorld world,
        int bodyId,
        long attackerRaceId,
        bool aaOnly,
        int salt)
    {
        if (!_groundElementsByBody.TryGetValue(bodyId, out var list) || list.Count == 0)
        {
            return EntityId.Invalid;
        }

        // Cache candidates per body+attacker+aaOnly to avoid rebuilding every bombardment pass
        var cacheKey = (bodyId, attackerRaceId, aaOnly);
        if (!_candidateCache.TryGetValue(cacheKey, out var candidates))
        {
            candidates = BuildTargetCandidates(world, list, attackerRaceId, aaOnly);
            _candidateCache[cacheKey] = candidates;
        }

        if (candidates.Count == 0)
        {
            return EntityId.Invalid;
        }

        var totalWeight = 0d;
        for (var i = 0; i < candidates.Count; i++)
        {
            totalWeight += candidates[i].Weight;
        }

        var roll = GroundCombatSupport.ToUnit(GroundCombatSupport.Hash(bodyId, candidates.Count, salt)) * totalWeight;
        var cumulative = 0d;
        for (var i = 0; i < candidates.Count; i++)
        {
            cumulative += candidates[i].Weight;
            if (roll <= cumulative)
            {
                return candidates[i].Id;
            }
        }

        // Reached only if rounding leaves the roll above the last running sum.
        return candidates[candidates.Count - 1].Id;
    }

    /// <summary>
    /// Uses the same pooling scheme as AcquirePooledList, reset through _candidateListPoolIndex;
    /// lists are emptied through the cache before reuse.
    /// </summary>
    private List<(EntityId, double)> AcquirePooledCandidateList()
    {
        if (_candidateListPoolIndex < _candidateListPool.Count)
        {
            return _candidateListPool[_candidateListPoolIndex++];
        }
        var newList = new List<(EntityId, double)>();
        _candidateListPool.Add(newList);
        _candidateListPoolIndex++;
        return newList;
    }

    /// <summary>
    /// Keeps elements that have units, whose formation's race differs from the attacker's and whose
    /// unit class is known, and in the anti-air pass only those with anti-air capability. The
    /// weight is unit count times ToHitMod floored at 0.1, at least 1: 20 units at 1.5 weigh 30,
    /// and 4 units at 0.05 weigh 1.
    /// </summary>
    private List<(EntityId Id, double Weight)> BuildTargetCandidates(
        IWorld world,
        List<EntityId> list,
        long attackerRaceId,
        bool aaOnly)
    {
        var result = AcquirePooledCandidateList();
        for (var i = 0; i < list.Count; i++)
        {
            var elementId = list[i];
            var elementEntity = world.GetEntity(elementId);
            if (elementEntity is null || !elementEntity.Has<GroundFormationElement>())
            {
                continue;
            }

            ref var element = ref elementEntity.Get<GroundFormationElement>();
            if (element.UnitCount <= 0)
            {
                continue;
            }

            var formationEntity = world.GetEntity(element.FormationEntityId);
            if (formationEntity is null || !formationEntity.Has<GroundFormation>())
            {
                continue;
            }

            ref var formation = ref formationEntity.Get<GroundFormation>();
            if (formation.RaceEntityId.Id == attackerRaceId)
            {
                continue;
            }

            var unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
            if (unitClassEntity is null || !unitClassEntity.Has<GroundUnitClassDef>())
            {
                continue;
            }

            ref var unitClass = ref unitClassEntity.Get<GroundUnitClassDef>();
            if (aaOnly && !GroundCombatSupport.UnitClassHasAntiAirCapability(unitClass))
            {
                continue;
            }

            result.Add((elementId, Math.Max(1d, element.UnitCount * Math.Max(0.1f, unitClass.ToHitMod))));
        }
        return result;
    }

    /// <summary>
    /// Converts each race's accumulated damage against the same population count from before this
    /// step, sums the results and subtracts them once, flooring the count at 0.
    /// </summary>
    private static void ApplyPopulationCasualties(
        IWorld world,
        EntityId bodyId,
        Dictionary<long, double> populationDamageByRace)
    {
        if (populationDamageByRace.Count == 0)
        {
            return;
        }

        var bodyEntity = world.GetEntity(bodyId);
        if (bodyEntity is null || !bodyEntity.Has<PopulationComponent>())
        {
            return;
        }

        // Without an industry capacity component the installation value is 0, so no casualties
        // follow.
        var capacity = bodyEntity.Has<ColonyIndustryCapacityComponent>()
            ? bodyEntity.Get<ColonyIndustryCapacityComponent>()
            : default;
        var installationValue = ResolveInstallationValue(in capacity);
        ref var population = ref bodyEntity.Get<PopulationComponent>();
        var casualties = 0;
        foreach (var accumulatedDamage in populationDamageByRace.Values)
        {
            casualties += ComputePopulationCasualties(accumulatedDamage, installationValue, population.Count);
        }

        if (casualties <= 0)
        {
            return;
        }

        population.Count = Math.Max(0L, population.Count - casualties);
    }

    private static void ApplyBodyEnvironmentUpdates(
        IWorld world,
        EntityId bodyId,
        IReadOnlyDictionary<long, (double DustPoints, double RadiationPoints)> bodyEnvironmentUpdates)
    {
        // The updates are keyed by body id, so a body that received no dust or radiation this tick
        // is left unchanged.
        if (!bodyEnvironmentUpdates.TryGetValue(bodyId.Id, out var update))
        {
            return;
        }

        var bodyEntity = world.GetEntity(bodyId);
        if (bodyEntity is null || !bodyEntity.Has<BodyEnvironmentComponent>())
        {
            return;
        }

        ref var environment = ref bodyEntity.Get<BodyEnvironmentComponent>();
        environment.DustLevel += update.DustPoints;
        environment.RadiationLevel += update.RadiationPoints;
    }

    /// <summary>
    /// A missing key yields a zero tuple; because the tuple is a value, it must be written back
    /// after adding.
    /// </summary>
    private static void AccumulateBodyEnvironmentUpdate(
        IDictionary<long, (double DustPoints, double RadiationPoints)> bodyEnvironmentUpdates,
        int bodyId,
        double dustToAdd,
        double radiationToAdd)
    {
        bodyEnvironmentUpdates.TryGetValue(bodyId, out var current);
        current.DustPoints += dustToAdd;
        current.RadiationPoints += radiationToAdd;
        bodyEnvironmentUpdates[bodyId] = current;
    }

    /// <summary>
    /// The installation value is the plain sum of eighteen installation counts, each weighted
    /// equally.
    /// </summary>
    private static double ResolveInstallationValue(in ColonyIndustryCapacityComponent capacity)
    {
        return capacity.FactoryCount
               + capacity.OrdnanceFactoryCount
               + capacity.FighterFactoryCount
               + capacity.FuelRefineryCount
               + capacity.MaintenanceFacilityCount
               + capacity.AutomatedMineCount
               + capacity.InfrastructureCount
               + capacity.ConventionalIndustryCount
               + capacity.SpaceportCount
               + capacity.CargoShuttleStationCount
               + capacity.OrdnanceTransferStationCount
               + capacity.MassDriverCount
               + capacity.TerraformingInstallationCount
               + capacity.GroundForceConstructionComplexCount
               + capacity.MineCount
               + capacity.AcademyCount
               + capacity.ResearchLabCount
               + capacity.FinancialCentreCount;
    }

    /// <summary>
    /// Falls back from damage to thermal_strength to warhead_strength and then to 0; a stat present
    /// with value 0 stops the fallback, and only a missing key moves on to the next.
    /// </summary>
    private static double ResolveWeaponDamage(Dictionary<string, double> stats)
    {
        return GetStat(stats, "damage", GetStat(stats, "thermal_strength", GetStat(stats, "warhead_strength")));
    }

    /// <summary>
    /// Missing keys give defaultValue, which is 0 unless another value is passed.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key, double defaultValue = 0d)
    {
        return stats.TryGetValue(key, out var value) ? value : defaultValue;
    }
}
