/*
 * Spawns a hostile computer-controlled race with its own ship classes and a fleet of ships in the
 * Sol system, and returns the new race, fleet and ship ids with a step-by-step text log. Spawn is
 * the only public entry point and runs every step in a fixed order: find Sol and Earth, create the
 * race, make it hostile to the human player's race, design and cost the ship classes, create the
 * fleet and ships, then link weapons to fire controls and fill fuel and supplies. Class stats must
 * exist before ships are built from them, and the weapon and resource passes need the ships to
 * exist. Every lookup scans the world with ForEach and keeps the first match.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Torlavan4X.Core.Features.SpaceMasterSpawn
{
    /// <summary>
    /// Holds no state; every method takes the world as an argument, so nothing carries over from
    /// one spawn to the next.
    /// </summary>
    public static class HostileFleetSpawner
    {
        /// <summary>
        /// The Sol and Earth checks come before any entity is created, so a failed lookup leaves
        /// the world unchanged and returns Invalid ids, an empty ship list and a one-line error
        /// log.
        /// </summary>
        public static SpawnResult Spawn(IWorld world, IGameRegistry registry, SpawnRequest request)
        {
            List<string> log = new();
            EntityId solStarId = FindSolStar(world);
            if (solStarId == EntityId.Invalid)
                return new SpawnResult(EntityId.Invalid, EntityId.Invalid, new List<EntityId>(), ["Error: Sol star not found."]);
            EntityId earthId = FindBodyByName(world, "Earth");
            if (earthId == EntityId.Invalid)
                return new SpawnResult(EntityId.Invalid, EntityId.Invalid, new List<EntityId>(), ["Error: Earth not found."]);
            EntityId raceId = CreateNprRace(world, request.RaceName);
            log.Add($"Race '{request.RaceName}' created (ID: {raceId.Id})");
            // When no race belongs to a human player, the relation step is skipped and the spawn
            // still goes on, so the new fleet exists with no hostile relation set.
            EntityId playerRaceId = FindPlayerRaceId(world);
            if (playerRaceId != EntityId.Invalid)
            {
                CreateHostileRelations(world, playerRaceId, raceId);
                log.Add("Diplomatic relations set to Hostile");
            }
            // The admin command returned here, anchored at Earth, is passed to both fleet and ship
            // creation so they share one command.
            EntityId adminCommandId = Features.Ship.Systems.AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceId, earthId);
            FleetCompositionDef compositionDef = FleetCompositionTemplates.GetComposition(request.Composition);
            // The returned map uses case-insensitive keys, and SpawnShips looks up each ship
            // entry's class name in it.
            Dictionary<string, EntityId> classNameToId = CreateShipClasses(world, registry, compositionDef);
            log.Add($"Created {classNameToId.Count} ship class(es)");
            EntityId fleetId = CreateFleetAtPosition(world, raceId, adminCommandId, earthId, solStarId, request.X, request.Y, request.FleetName);
            log.Add($"Fleet '{request.FleetName}' created at ({request.X}, {request.Y})");
            List<EntityId> shipIds = SpawnShips(world, registry, raceId, fleetId, adminCommandId, earthId, classNameToId, compositionDef);
            log.Add($"Spawned {shipIds.Count} ship(s)");
            // Both passes only need the ship ids, so they run after every ship exists; the log
            // line that follows describes only the weapon pass.
            AutoAssignWeapons(world, shipIds);
            FillFuelAndMsp(world, shipIds);
            log.Add("Weapons auto-assigned to fire controls, OpenFire enabled");
            return new SpawnResult(raceId, fleetId, shipIds, log);
        }

        /// <summary>
        /// Gives the race its name, default production rates, commander auto-assignment turned off,
        /// a species, and replication group 0. The id it returns is rebuilt from the entity's Id
        /// with 0 as the second argument, the same form every lookup in this class uses.
        /// </summary>
        private static EntityId CreateNprRace(IWorld world, string raceName)
        {
            IEntityRef raceEntity = world.CreateEntity();
            raceEntity.Set(new RaceComponent
            {
                Name = raceName,
                PluralName = raceName,
                StartingLevel = RaceStartingLevel.Spacefaring,
                GovTypeID = 1,
                ColonizationSkill = 1.0
            });
            raceEntity.Set(new MetadataComponent { Name = raceName });
            raceEntity.Set(RaceProductionRates.CreateDefault());
            raceEntity.Set(new RaceAutoAssignComponent { AutoAssignCommanders = false });
            SpeciesComponent species = SpeciesComponent.CreateDefault();
            // Only these three traits change from the species defaults: militancy 90, xenophobia
            // 95, diplomacy 5.
            species.Militancy = 90.0; species.Xenophobia = 95.0; species.Diplomacy = 5.0;
            raceEntity.Set(species);
            raceEntity.Set(new Torlavan.Api.State.ReplicationGroup { GroupId = 0 });
            return new EntityId(raceEntity.Id.Id, 0);
        }

        /// <summary>
        /// Creates one locked class entity for each distinct class name in the composition, plus
        /// one ClassComponent line entity for each template component that matches a design. A
        /// component whose design is not found is skipped, so that class ends up with fewer lines.
        /// </summary>
        private static Dictionary<string, EntityId> CreateShipClasses(IWorld world, IGameRegistry registry, FleetCompositionDef compositionDef)
        {
            Dictionary<string, EntityId> classIds = new(StringComparer.OrdinalIgnoreCase);
            // The component designs the templates name are the module's data; those not in the
            // world yet are created first.
            Scenarios.ScenarioStartingDesignSeeder.Seed(world, compositionDef.Ships
                .SelectMany(s => FleetCompositionTemplates.GetClassTemplate(s.ClassName).Components)
                .Select(c => c.ItemId));
            // A class listed by several ship entries is built only once here, while SpawnShips
            // later creates one ship for each entry.
            foreach (string shipClassName in compositionDef.Ships.Select(s => s.ClassName).Distinct())
            {
                ShipClassTemplate template = FleetCompositionTemplates.GetClassTemplate(shipClassName);
                IEntityRef classEntity = world.CreateEntity();
                classEntity.Set(new ShipClass { ClassName = template.Name, HullDescriptionId = template.HullDescriptionId, Locked = true });
                classEntity.Set(new ShipClassStats());
                classEntity.Set(new MetadataComponent { Name = template.Name });
                foreach ((string componentName, int quantity) in template.Components)
                {
                    EntityId designId = FindDesignEntityId(world, componentName);
                    if (designId == EntityId.Invalid) continue;
                    IEntityRef lineEntity = world.CreateEntity();
                    // A template quantity of zero or less is stored as 1; for example ("Laser", 0)
                    // gives a line with Quantity 1.
                    lineEntity.Set(new ClassComponent { ShipClassEntityId = classEntity.Id.Id, ComponentDesignEntityId = designId.Id, Quantity = quantity > 0 ? quantity : 1 });
                }
                // The key is the class name as the composition lists it, not template.Name,
                // because SpawnShips looks ships up by that same listed name.
                classIds[shipClassName] = new EntityId(classEntity.Id.Id, 0);
            }
            // Runs only after every class has all its lines, because the calculator reads a
            // class's components back through ClassComponentRegistry.
            RecalculateAllClassStats(world, registry, classIds);
            return classIds;
        }

        /// <summary>
        /// For each class, builds component aggregates from its lines, runs the class calculator
        /// with fixed inputs, and stores the stats, build cost, total size and armour width on the
        /// class entity. Ids that no longer resolve to a ShipClass are skipped.
        /// </summary>
        private static void RecalculateAllClassStats(IWorld world, IGameRegistry registry, Dictionary<string, EntityId> classNameToId)
        {
            foreach (KeyValuePair<string, EntityId> kvp in classNameToId)
            {

                EntityId classId;
                string className;
                (className, classId) = kvp;
                IEntityRef classEntity = world.GetEntity(classId);
                if (classEntity is null || !classEntity.Has<ShipClass>()) continue;
                ShipClass shipClass = classEntity.Get<ShipClass>();
                List<ComponentAggregate> aggregates = new();
                foreach ((EntityId designId, ComponentDesign design, int quantity) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
                {
                    // A design with no ComponentDesignStatus counts as Available.
                    DesignState state = DesignState.Available;
                    IEntityRef designEntity = world.GetEntity(designId);
                    if (designEntity is not null && designEntity.Has<ComponentDesignStatus>())
                        state = designEntity.Get<ComponentDesignStatus>().State;
                    aggregates.Add(new ComponentAggregate { Design = design, Status = state, Quantity = quantity, Stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString()) });
                }
                // Cloak reduction takes the largest value over all components, not the sum:
                // components with 10 and 25 give 25. A class with no components gets 0, which also
                // avoids calling Max on an empty list.
                double cloakReduction = aggregates.Count == 0 ? 0.0 : aggregates.Max(c => GetStat(c.Stats, "cloak_reduction_pct"));
                // The shipbuilding, shuttle, thermal and armour inputs are constants here, not
                // values read from the new race.
                CalculationInput input = new()
                {
                    ShipClass = shipClass, Components = aggregates,
                    ShipbuildingRateTech = 1.0, RaceShipBuilding = 400.0,
                    CargoShuttleStrength = 0.0, CargoShuttleLoadModifier = 1.0,
                    ThermalReductionModifier = 1.0, CloakReduction = cloakReduction,
                    ArmourPerHS = 1.0
                };
                ShipClassStats stats = ShipClassCalculator.Calculate(input);
                ClassBuildCost cost = ShipClassCalculator.CalculateBuildCost(input);
                // The calculated size and armour width are copied into the local ShipClass and
                // written back with Set, next to the new stats and cost.
                shipClass.TotalSize = stats.FinalSizeHS;
                shipClass.ArmourWidth = stats.ArmourWidth;
                classEntity.Set(shipClass);
                classEntity.Set(stats);
                classEntity.Set(cost);
            }
        }

        /// <summary>
        /// A requested position of exactly (0, 0) means Earth's position; if Earth has no
        /// PositionComponent, the fleet stays at (0, 0). Either way the fleet is placed in the Sol
        /// system with OrbitBodyId 0, not orbiting a body.
        /// </summary>
        private static EntityId CreateFleetAtPosition(IWorld world, EntityId raceId, EntityId adminCommandId, EntityId earthId, EntityId solStarId, double x, double y, string fleetName)
        {
            EntityId fleetId = FleetFactory.CreateFleet(world, fleetName, raceId, adminCommandId, earthId);
            if (x == 0.0 && y == 0.0)
            {
                IEntityRef earthEntity = world.GetEntity(earthId);
                if (earthEntity is not null && earthEntity.Has<PositionComponent>())
                {
                    PositionComponent earthPos = earthEntity.Get<PositionComponent>();
                    x = earthPos.X; y = earthPos.Y;
                }
            }
            IEntityRef fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is not null && fleetEntity.Has<FleetComponent>())
            {
                // Get returns a reference here, so these fields change the stored component in
                // place with no Set needed.
                ref FleetComponent fleet = ref fleetEntity.Get<FleetComponent>();
                fleet.X = x; fleet.Y = y; fleet.SystemEntityId = solStarId.Id; fleet.OrbitBodyId = 0;
            }
            if (fleetEntity is not null && fleetEntity.Has<PositionComponent>())
            {
                ref PositionComponent pos = ref fleetEntity.Get<PositionComponent>();
                // FleetComponent keeps double coordinates, while PositionComponent keeps them
                // narrowed to float.
                pos.X = (float)x; pos.Y = (float)y;
            }
            return fleetId;
        }

        /// <summary>
        /// Creates one ship for each composition entry whose class exists. Names are numbered per
        /// class, case-insensitively, with three digits: two entries of one class with base name
        /// "Raider" become Raider-001 and Raider-002. The counter follows the class, not the base
        /// name.
        /// </summary>
        private static List<EntityId> SpawnShips(IWorld world, IGameRegistry registry, EntityId raceId, EntityId fleetEntityId, EntityId adminCommandId, EntityId earthId, Dictionary<string, EntityId> classNameToId, FleetCompositionDef compositionDef)
        {
            List<EntityId> shipIds = new();
            Dictionary<string, int> nameCounters = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string shipClassName, string baseName) in compositionDef.Ships)
            {
                // Entries whose class was never created are skipped and do not advance any
                // counter.
                if (!classNameToId.TryGetValue(shipClassName, out EntityId classEntityId)) continue;
                if (!nameCounters.TryGetValue(shipClassName, out int counter)) counter = 0;
                counter++;
                nameCounters[shipClassName] = counter;
                string finalShipName = $"{baseName}-{counter:D3}";
                EntityId shipId = ShipFactory.CreateShip(world, registry, raceId, classEntityId, earthId, finalShipName, 0.0, fleetEntityId, adminCommandId);
                shipIds.Add(shipId);
            }
            return shipIds;
        }

        /// <summary>
        /// For each ship, scans every weapon instance and fire control in the world and keeps the
        /// ones on that ship, so the work grows with ship count times instance count. A weapon
        /// counts as missile only when its design's component type is "missile_launcher"; every
        /// other type counts as beam.
        /// </summary>
        private static void AutoAssignWeapons(IWorld world, List<EntityId> shipIds)
        {
            foreach (EntityId shipId in shipIds)
            {
                List<EntityId> beamWeapons = new(), missileWeapons = new(), beamFCs = new(), missileFCs = new();
                world.ForEach<ShipWeaponInstance>((EntityId weaponId, ref ShipWeaponInstance weapon) =>
                {
                    if (weapon.ShipEntityId != shipId) return;
                    // Weapons whose own entity or design cannot be resolved are left out of both
                    // lists.
                    if (world.GetEntity(weaponId) is null) return;
                    IEntityRef designEntity = world.GetEntity(weapon.ComponentDesignEntityId);
                    if (designEntity is null || !designEntity.Has<ComponentDesign>()) return;
                    string componentType = designEntity.Get<ComponentDesign>().ComponentType.ToString();
                    if (string.Equals(componentType, "missile_launcher", StringComparison.OrdinalIgnoreCase))
                        missileWeapons.Add(weaponId);
                    else
                        beamWeapons.Add(weaponId);
                });
                world.ForEach<ShipFireControlInstance>((EntityId fcId, ref ShipFireControlInstance fc) =>
                {
                    if (fc.ShipEntityId != shipId) return;
                    // Fire controls of type Missile go to the missile list, and every other type
                    // goes to the beam list.
                    if (fc.FireControlType == FireControlType.Missile) missileFCs.Add(fcId);
                    else beamFCs.Add(fcId);
                });
                AssignWeaponsToFCs(world, beamWeapons, beamFCs);
                AssignWeaponsToFCs(world, missileWeapons, missileFCs);
            }
        }

        /// <summary>
        /// Does nothing if either list is empty, so weapons with no matching fire control stay
        /// unassigned and no fire control is opened. Otherwise it turns on OpenFire for every fire
        /// control and deals the weapons out in turn: 5 weapons and 2 fire controls give FC0, FC1,
        /// FC0, FC1, FC0.
        /// </summary>
        private static void AssignWeaponsToFCs(IWorld world, List<EntityId> weaponIds, List<EntityId> fcIds)
        {
            if (fcIds.Count == 0 || weaponIds.Count == 0) return;
            foreach (EntityId fcId in fcIds)
            {
                IEntityRef fcEntity = world.GetEntity(fcId);
                if (fcEntity is not null && fcEntity.Has<ShipFireControlInstance>())
                    fcEntity.Get<ShipFireControlInstance>().OpenFire = true;
            }
            int fcIndex = 0;
            foreach (EntityId weaponId in weaponIds)
            {
                IEntityRef weaponEntity = world.GetEntity(weaponId);
                if (weaponEntity is not null && weaponEntity.Has<WeaponAssignment>())
                {
                    weaponEntity.Get<WeaponAssignment>().AssignedFCId = fcIds[fcIndex % fcIds.Count];
                    // The index moves only when a weapon is actually assigned, so weapons without
                    // a WeaponAssignment do not leave gaps in the rotation.
                    fcIndex++;
                }
            }
        }

        /// <summary>
        /// ForEach cannot stop early, so after the first star named Sol (compared
        /// case-insensitively) is found, the remaining calls return at once.
        /// </summary>
        private static EntityId FindSolStar(IWorld world)
        {
            EntityId found = EntityId.Invalid;
            world.ForEach<CelestialBodyComponent, MetadataComponent>((EntityId id, ref CelestialBodyComponent body, ref MetadataComponent meta) =>
            {
                if (found != EntityId.Invalid) return;
                if (body.Type == CelestialType.Star && string.Equals(meta.Name.ToString(), "Sol", StringComparison.OrdinalIgnoreCase))
                    found = new EntityId(id.Id, 0);
            });
            return found;
        }

        /// <summary>
        /// Matches planets only, with a case-insensitive name; a blank name returns Invalid without
        /// scanning.
        /// </summary>
        private static EntityId FindBodyByName(IWorld world, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return EntityId.Invalid;
            EntityId found = EntityId.Invalid;
            world.ForEach<CelestialBodyComponent, MetadataComponent>((EntityId id, ref CelestialBodyComponent body, ref MetadataComponent meta) =>
            {
                if (found != EntityId.Invalid) return;
                if (body.Type == CelestialType.Planet && string.Equals(meta.Name.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    found = new EntityId(id.Id, 0);
            });
            return found;
        }

        /// <summary>
        /// When several designs share a component name, the one ForEach visits first is used.
        /// </summary>
        private static EntityId FindDesignEntityId(IWorld world, string designName)
        {
            EntityId found = EntityId.Invalid;
            world.ForEach<ComponentDesign>((EntityId entityId, ref ComponentDesign design) =>
            {
                if (found != EntityId.Invalid) return;
                if (string.Equals(design.ComponentName.ToString(), designName, StringComparison.OrdinalIgnoreCase))
                    found = new EntityId(entityId.Id, 0);
            });
            return found;
        }

        /// <summary>
        /// A missing key reads as 0, so components without the stat do not affect the maximum.
        /// </summary>
        private static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
            => stats.TryGetValue(key, out double value) ? value : 0.0;

        /// <summary>
        /// Returns the first race whose owner player entity has a PlayerComponent with IsHuman set;
        /// owner ids of 0 or less are skipped without a lookup.
        /// </summary>
        private static EntityId FindPlayerRaceId(IWorld world)
        {
            EntityId found = EntityId.Invalid;
            world.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
            {
                if (found != EntityId.Invalid) return;
                EntityId playerEntityId = new EntityId(race.OwnerPlayerId.Id, 0);
                if (playerEntityId.Id <= 0) return;
                IEntityRef playerEntity = world.GetEntity(playerEntityId);
                if (playerEntity is not null && playerEntity.Has<PlayerComponent>() && playerEntity.Get<PlayerComponent>().IsHuman)
                    found = new EntityId(id.Id, 0);
            });
            return found;
        }

        /// <summary>
        /// Creates the relation, then sets each direction to Hostile with its own display name,
        /// "Hostile Force" on the player's side and "Enemy" on the hostile race's side. A direction
        /// whose relation entity cannot be found is left as created.
        /// </summary>
        private static void CreateHostileRelations(IWorld world, EntityId playerRaceId, EntityId hostileRaceId)
        {
            Features.Diplomacy.DiplomaticRelationRegistry.CreateRelation(world, playerRaceId, hostileRaceId, true, 0.0);
            IEntityRef relA = Features.Diplomacy.DiplomaticRelationRegistry.GetRelationEntity(world, playerRaceId, hostileRaceId);
            if (relA is not null && relA.Has<Features.Diplomacy.Components.DiplomaticRelation>())
            {
                ref var r = ref relA.Get<Features.Diplomacy.Components.DiplomaticRelation>();
                r.DiplomaticStatus = Features.Diplomacy.Components.DiplomaticStatus.Hostile;
                r.DisplayName = "Hostile Force";
            }
            IEntityRef relB = Features.Diplomacy.DiplomaticRelationRegistry.GetRelationEntity(world, hostileRaceId, playerRaceId);
            if (relB is not null && relB.Has<Features.Diplomacy.Components.DiplomaticRelation>())
            {
                ref var r = ref relB.Get<Features.Diplomacy.Components.DiplomaticRelation>();
                r.DiplomaticStatus = Features.Diplomacy.Components.DiplomaticStatus.Hostile;
                r.DisplayName = "Enemy";
            }
        }

        /// <summary>
        /// Sets each ship's fuel and maintenance supply points to its class's capacities. Ships
        /// missing a class reference, class stats or ShipResources are left unchanged.
        /// </summary>
        private static void FillFuelAndMsp(IWorld world, List<EntityId> shipIds)
        {
            foreach (EntityId shipId in shipIds)
            {
                IEntityRef shipEntity = world.GetEntity(shipId);
                if (shipEntity is not null && shipEntity.Has<ShipClassRef>())
                {
                    ShipClassRef classRef = shipEntity.Get<ShipClassRef>();
                    IEntityRef classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
                    if (classEntity is not null && classEntity.Has<ShipClassStats>())
                    {
                        ShipClassStats stats = classEntity.Get<ShipClassStats>();
                        if (shipEntity.Has<ShipResources>())
                        {
                            ref ShipResources res = ref shipEntity.Get<ShipResources>();
                            res.Fuel = stats.FuelCapacity;
                            res.MaintSupplyPoints = stats.MSPStored;
                        }
                    }
                }
            }
        }
    }
}
