/*
 * Builds a snapshot of one race, chosen by name or numeric entity id, and returns it as a stage
 * result for scenario checks. Execute wraps ExecuteCore so that any exception becomes a logged
 * failure instead of escaping. ExecuteCore resolves the race and then makes separate passes over
 * the world's component stores: colonies with their shipyards and stockpiles, research, fleets,
 * ship classes, component designs, exploration state and combat counters. Most passes filter by
 * the race id and add anonymous objects to local lists. Static helpers turn registry handles and
 * stats JSON into readable values, falling back to raw ids, positional tokens or zeros when a
 * lookup fails.
 */
namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Npc.Systems;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Survey.Components;

/// <summary>
/// NPR Fleet AI arming + Auto-Fire target acquisition. Reports per-race
/// evidence so a scenario author can prove the systems did the work they claim:
///   - NprCombatReadinessSystem flips owned warships' FCs to OpenFire.
///   - FireControlTargetingSystem fills in `Target` on each FC when a
///     hostile contact is in range AND detected (active sensors on,
///     same system). `FireControlsWithTarget` > 0 means a combat would
///     actually resolve shots this tick.
/// </summary>
public sealed class InspectNprVerb : IStageAction
{
    public string Verb => "inspect_npr";

    /// <summary>
    /// Only race is required. With additionalProperties false, a schema validator rejects any key
    /// other than race and requestId.
    /// </summary>
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
    {
      "type": "object",
      "additionalProperties": false,
      "required": ["race"],
      "properties": {
        "race": { "type": "string", "description": "Race name or integer entity id." },
        "requestId": { "type": "string" }
      }
    }
    """);

    /// <summary>
    /// Any exception from ExecuteCore, including one thrown by a world or registry lookup, is
    /// logged as a warning when a logger exists. It is then returned as a Failure naming the
    /// exception type and message, so the caller gets a StageResult rather than an exception.
    /// </summary>
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        try { return ExecuteCore(ctx, args); }
        catch (Exception ex)
        {
            ctx.Logger?.Warn("Stagecraft", $"inspect_npr threw: {ex}");
            return StageResult.Failure("inspect_npr failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private StageResult ExecuteCore(StageContext ctx, JsonElement args)
    {
        // The race must be a JSON string. An id sent as a JSON number, such as 42 rather than
        // "42", is refused here.
        if (!args.TryGetProperty("race", out JsonElement raceEl) || raceEl.ValueKind != JsonValueKind.String)
        {
            return StageResult.Failure("Missing required argument 'race' (race name or integer entity id).");
        }
        // The value kind was checked as String just above, so GetString cannot return null here.
        string raceInput = raceEl.GetString()!;
        if (string.IsNullOrWhiteSpace(raceInput))
        {
            return StageResult.Failure("Argument 'race' is empty.");
        }
        // ResolveRaceId tries the input as a numeric entity id first and falls back to a name
        // lookup. It returns EntityId.Invalid when both fail.
        EntityId raceId = ResolveRaceId(ctx, raceInput);
        if (raceId == EntityId.Invalid)
        {
            return StageResult.Failure("Could not resolve race '" + raceInput + "'.");
        }
        // Several components hold the owning race as an int, so the id is narrowed once here and
        // compared with those fields. Passes whose fields carry the full id compare against
        // raceId.Id instead.
        int raceIdInt = (int)raceId.Id;

        var world = ctx.World;
        var registry = ctx.Registry;

        // The placeholder stays when the race entity is missing or has no MetadataComponent.
        string raceName = "(unknown)";
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity is not null && raceEntity.Has<MetadataComponent>())
        {
            raceName = raceEntity.Get<MetadataComponent>().Name.ToString();
        }

        // ---------------------------------------------------------------
        // Colonies + industry + treasury.
        // ---------------------------------------------------------------
        var colonies = new List<object>();
        int totalShipyards = 0;
        // Colony pass: each colony owned by the race adds one entry with its population, industry,
        // minerals and shipyards. Colonies whose entity cannot be fetched are skipped.
        world.ForEach<ColonyComponent>((EntityId id, ref ColonyComponent c) =>
        {
            if (c.OwnerRaceId.Id != raceIdInt) return;
            var entity = world.GetEntity(id);
            if (entity is null) return;

            // Without metadata, the colony's name falls back to its numeric id.
            string name = id.Id.ToString();
            if (entity.Has<MetadataComponent>()) name = entity.Get<MetadataComponent>().Name.ToString();

            // Population reads as 0 when the colony has no PopulationComponent.
            long pop = entity.Has<PopulationComponent>() ? entity.Get<PopulationComponent>().Count : 0L;

            int factories = 0, mines = 0, labs = 0, conventional = 0;
            double bpPerFactory = 0;
            // Without an industry capacity component, every count and the BP rate stay 0.
            if (entity.Has<ColonyIndustryCapacityComponent>())
            {
                var cap = entity.Get<ColonyIndustryCapacityComponent>();
                factories = cap.FactoryCount;
                mines = cap.MineCount;
                labs = cap.ResearchLabCount;
                conventional = cap.ConventionalIndustryCount;
                bpPerFactory = cap.BpPerFactoryPerSecond;
            }

            // Industry is factories plus conventional industry. For example, 250 factories and 60
            // conventional give 310, which passes the hasIndustry test below (strictly more than
            // 300); exactly 300 does not.
            int totalIndustry = factories + conventional;
            var entlyShipyards = new List<object>();
            // Every shipyard in the world is visited for each colony and matched on ColonyId.
            // totalShipyards is declared outside the colony loop, so it ends as the sum over all
            // of the race's colonies.
            world.ForEach<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>((EntityId sid, ref Torlavan4X.Core.Features.Shipyard.Components.Shipyard sy) =>
            {
                if (sy.ColonyId != id) return;
                totalShipyards++;
                entlyShipyards.Add(new { type = sy.Type.ToString(), race = sy.RaceId.Id, capacity = sy.Capacity, slipways = sy.Slipways });
            });

            // Minerals. We surface a per-mineral ColonyStockpileComponent map
            // + an `affordsShip` flag so a scenario author can prove a shipyard
            // can also afford the keel cost (or that it can't, surfacing the
            // production blocker).
            bool hasHomeworldTag = entity.Has<Torlavan4X.Core.Features.Colony.HomeworldTag>();
            // Fixed threshold used only for the affordsShip flag; both minerals use the same
            // amount.
            const double shipDuraniumCost = 1200.0;
            const double shipNeutroniumCost = 1200.0;
            // Minerals without a named slot are counted in stockpileCount but otherwise not
            // reported, and any slot with no matching row stays 0.
            double duranium = 0, neutronium = 0, corundium = 0, mercassium = 0;
            int stockpileCount = 0;
            var colId = id.Id;
            world.ForEach<ColonyStockpileComponent>((EntityId sid, ref ColonyStockpileComponent stock) =>
            {
                // Rows are matched to the colony by id. If two rows resolve to the same mineral
                // name, the last one visited overwrites the earlier amount.
                if (stock.ColonyId.Id != colId) return;
                stockpileCount++;
                double amt = stock.Amount;
                // ResolveResourceName returns lower-case names, so the comparisons below use
                // lower-case literals. An unresolvable handle becomes a "res" token and matches
                // none of them.
                string resName = ResolveResourceName(ctx, stock.ResourceHandle);
                if (resName == "duranium") duranium = amt;
                else if (resName == "neutronium") neutronium = amt;
                else if (resName == "corundium") corundium = amt;
                else if (resName == "mercassium") mercassium = amt;
            });
            // Both minerals must reach 1200. For example, 1500 duranium with 1199.9 neutronium
            // gives false.
            bool affordsShip = duranium >= shipDuraniumCost && neutronium >= shipNeutroniumCost;

            colonies.Add(new
            {
                entityId = id.Id,
                name = name,
                isHomeworld = hasHomeworldTag,
                pop = pop,
                factories = factories,
                conventionalIndustry = conventional,
                totalIndustry = totalIndustry,
                hasIndustry = totalIndustry > 300,
                mines = mines,
                researchLabs = labs,
                bpPerFactory = bpPerFactory,
                stockpile = new
                {
                    count = stockpileCount,
                    duranium = duranium,
                    neutronium = neutronium,
                    corundium = corundium,
                    mercassium = mercassium,
                    affordsShip = affordsShip,
                },
                shipyards = entlyShipyards,
            });
        });

        // ---------------------------------------------------------------
        // Research projects + completed techs.
        // ---------------------------------------------------------------
        var projects = new List<object>();
        // Every project assignment belonging to the race is listed, whether active or not; the
        // active flag is reported per entry.
        world.ForEach<ResearchProjectAssignment>((EntityId id, ref ResearchProjectAssignment p) =>
        {
            if (p.RaceId != raceIdInt) return;
            projects.Add(new
            {
                techId = p.TechnologyId.ToString(),
                techName = ResolveTechName(registry, p.TechnologyId.ToString()),
                active = p.IsActive,
                annualRp = p.AnnualRP,
                progressRp = p.ProgressRP,
                totalCostRp = p.TotalCostRP,
                rpRemaining = p.RPRemaining,
                labCount = p.LabCount,
            });
        });

        int completedTechs = 0;
        var completedTechIds = new List<string>();
        // completedTechs counts every completed tech, but only the first 50 ids visited are
        // listed. The count can therefore exceed the length of the list.
        world.ForEach<CompletedTechnologyComponent>((EntityId _, ref CompletedTechnologyComponent c) =>
        {
            if (c.RaceId != raceIdInt) return;
            completedTechs++;
            if (completedTechIds.Count < 50) completedTechIds.Add(c.TechnologyId.ToString());
        });

        // ---------------------------------------------------------------
        // Fleets owned by the race. Report each fleet's name, its current
        // system, ship count, jump capability, waypoint, colonization
        // mission and intercept target.
        // ---------------------------------------------------------------
        int fleetCount = 0;
        var fleetNames = new List<string>();
        // Fleet names grouped by the fleet's current system id. Two fleets with the same name both
        // appear.
        var fleetsBySystem = new Dictionary<long, List<string>>();
        var fleetDiagnostics = new List<object>();

        // Look up the race's home system from NpcExplorationStateComponent so the
        // report can tell whether each fleet is still in the home system.
        long homeSysForFleetDiag = 0;
        // The exploration state lives on the race entity itself, so it is matched by id. If no
        // state exists or its home system is 0, homeSysForFleetDiag stays 0, and isHomeSystem is
        // then true only for fleets whose system id is 0.
        world.ForEach<NpcExplorationStateComponent>((EntityId stateId, ref NpcExplorationStateComponent s) =>
        {
            if (stateId.Id != raceId.Id) return;
            if (s.HomeSystemEntityId != 0)
            {
                homeSysForFleetDiag = s.HomeSystemEntityId;
            }
        });

        // Fleet pass: each fleet of the race is counted, grouped by system and described with
        // waypoint, mission and ship data.
        world.ForEach<FleetComponent>((EntityId fleetId, ref FleetComponent f) =>
        {
            if (f.RaceEntityId != raceIdInt) return;
            fleetCount++;
            string fn = f.Name.ToString();
            fleetNames.Add(fn);
            if (!fleetsBySystem.TryGetValue(f.SystemEntityId, out var list))
            {
                list = new List<string>();
                fleetsBySystem[f.SystemEntityId] = list;
            }
            list.Add(fn);

            var fleetEntity = world.GetEntity(fleetId);
            bool hasWp = false;
            long interceptTargetFleetId = 0;
            // All waypoints in the world are scanned for this fleet. Any match sets hasWp. When
            // several matching waypoints carry a follow target, the last nonzero one visited is
            // kept.
            world.ForEach<FleetWaypoint>((EntityId _wpId, ref FleetWaypoint wp) =>
            {
                if (wp.FleetEntityId == fleetId.Id)
                {
                    hasWp = true;
                    if (wp.FollowTargetEntityId != 0)
                    {
                        interceptTargetFleetId = wp.FollowTargetEntityId;
                    }
                }
            });

            // A fleet entity that cannot be fetched is treated as having no colonization mission.
            // The target body then reads 0.
            bool isColonization = fleetEntity is not null && fleetEntity.Has<NpcColonizationMissionComponent>();
            long colonizationTargetId = isColonization
                ? fleetEntity!.Get<NpcColonizationMissionComponent>().TargetBodyId
                : 0L;

            // Count the number of ships assigned to this fleet via ShipFleetRef.
            var raceFleetId = fleetId;
            bool hasJumpCap = Torlavan4X.Core.Features.Ship.AutorouteService.FleetHasJumpCapability(world, raceFleetId);
            int shipCount = 0;
            // Ships are tallied purely by their ShipFleetRef pointing at this fleet's id.
            world.ForEach<ShipFleetRef>((EntityId _srId, ref ShipFleetRef sfr) =>
            {
                if (sfr.FleetEntityId == raceFleetId.Id)
                {
                    shipCount++;
                }
            });

            fleetDiagnostics.Add(new
            {
                name = fn,
                systemEntityId = f.SystemEntityId,
                isHomeSystem = f.SystemEntityId == homeSysForFleetDiag,
                shipCount = shipCount,
                hasJumpCapability = hasJumpCap,
                hasWaypoint = hasWp,
                isColonization = isColonization,
                colonizationTargetId = colonizationTargetId,
                interceptTargetFleetId = interceptTargetFleetId,
                isInterceptPursuit = interceptTargetFleetId != 0,
            });
        });

        // ---------------------------------------------------------------
        // Ship class capability flags. Reports jump-drive availability per
        // class so scenarios can prove the exploring fleets actually carry
        // JP-capable ships and that migrant fleets carry a commercial jump
        // drive (the population transport capability).
        // ---------------------------------------------------------------
        var classDiagnostics = new List<object>();
        // Only entities carrying both ShipClass and ShipClassStats are visited, so a class without
        // stats does not appear in the report.
        world.ForEach<ShipClass, ShipClassStats>((EntityId classEntId, ref ShipClass sc, ref ShipClassStats stats) =>
        {
            if (sc.OwnerRaceId.Id != raceId.Id) return;

            string cls = sc.ClassName.ToString();
            if (string.IsNullOrEmpty(cls)) cls = "(unnamed)";

            var cats = new HashSet<string>();
            // Categories are collected from every ClassComponent row that links this class to a
            // component design. Each design is looked up with generation 0, and missing entities
            // or non-design entities are skipped. The HashSet keeps each category once, however
            // many components share it.
            world.ForEach<ClassComponent>((EntityId _cid, ref ClassComponent cc) =>
            {
                if (cc.ShipClassEntityId != classEntId.Id) return;
                var compEnt = world.GetEntity(new EntityId(cc.ComponentDesignEntityId, 0));
                if (compEnt is null) return;
                if (!compEnt.Has<ComponentDesign>()) return;
                cats.Add(compEnt.Get<ComponentDesign>().CategoryId.ToString());
            });

            // Generation reads 0 for classes that carry no NpcDesignedClassComponent.
            classDiagnostics.Add(new
            {
                name = cls,
                commercial = sc.Commercial,
                obsolete = sc.Obsolete,
                generation = world.GetEntity(classEntId)?.Has<NpcDesignedClassComponent>() == true
                    ? world.GetEntity(classEntId)!.Get<NpcDesignedClassComponent>().Generation
                    : 0,
                armourTechId = sc.ArmourTechId.ToString(),
                hasJumpDrive = stats.HasJumpDrive,
                jumpDriveCapacity = stats.JumpDriveCapacity,
                commercialJumpDrive = stats.CommercialJumpDrive,
                colonistCapacity = stats.ColonistCapacity,
                hasJumpStabilization = stats.HasJumpStabilization,
                componentCategories = cats.OrderBy(c => c),
            });
        });

        // Jump-engine designs. Reports every JumpEngines design row + whether
        // it is commercial (the only type fleet-population transport uses).
        var jumpDesigns = new List<object>();
        // Not filtered by race: every design in the world that has a status is checked for the
        // jump-engine category.
        world.ForEach<ComponentDesign, ComponentDesignStatus>((EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
        {
            string catName = design.CategoryId.ToString();
            // Category ids are compared as whole strings, ignoring case.
            if (!CategoryIdMatches(catName, "Core:JumpEngines")) return;

            jumpDesigns.Add(new
            {
                name = design.ComponentName.ToString(),
                available = status.State == Torlavan4X.Core.Features.ComponentDesigner.Components.DesignState.Available,
                isCommercial = GetStatSafe(design.StatsJson.ToString(), "is_commercial"),
                maxShipSize = GetStatSafe(design.StatsJson.ToString(), "max_ship_size"),
            });
        });

        // Engine designs. Reports every Engines design so a scenario author
        // can verify commercial designs are present, plus a count of designs
        // per category.
        var engineDesigns = new List<object>();
        var allDesignCategories = new Dictionary<string, int>();
        // Second pass over the same designs. Every category is tallied into allDesignCategories
        // before the engine filter, so the tally covers all designs, not just engines.
        world.ForEach<ComponentDesign, ComponentDesignStatus>((EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
        {
            string catName = design.CategoryId.ToString();
            allDesignCategories[catName] = allDesignCategories.GetValueOrDefault(catName, 0) + 1;
            if (!CategoryIdMatches(catName, "Core:Engines")) return;

            engineDesigns.Add(new
            {
                name = design.ComponentName.ToString(),
                available = status.State == Torlavan4X.Core.Features.ComponentDesigner.Components.DesignState.Available,
                enginePower = GetStatSafe(design.StatsJson.ToString(), "engine_power"),
                isCommercial = GetStatSafe(design.StatsJson.ToString(), "is_commercial"),
            });
        });

        // ---------------------------------------------------------------
        // Exploration counters: NpcExplorationStateComponent state plus the
        // jump points on explored systems (linked, dead-end and frontier).
        // ---------------------------------------------------------------
        object? exploration = null;
        // Exploration stays null when the race has no exploration state component.
        world.ForEach<NpcExplorationStateComponent>((EntityId raceEntId, ref NpcExplorationStateComponent s) =>
        {
            // Keeps only the first state found for the race, so later passes of the loop do
            // nothing.
            if (exploration is not null) return;
            if (raceEntId.Id != raceId.Id) return;
            var exploredSystems = NpcExplorationSystem.GetExploredSystemIds(world, raceEntId);
            int frontierJpCount = 0;
            int totalJpFromExplored = 0;
            int unlinkedJpFromExplored = 0;
            // Only jump points inside explored systems are considered. Unlinked ones count as dead
            // ends; linked ones count toward the total, and also as frontier when their
            // destination is unexplored. For example, explored {A,B} with A holding links to B and
            // C plus one unlinked point gives deadEnd 1, total 2, frontier 1.
            world.ForEach<JumpPointComponent>((EntityId _jpId, ref JumpPointComponent jp) =>
            {
                if (!exploredSystems.Contains(jp.SystemEntityId)) return;
                if (jp.LinkedSystemEntityId == 0) { unlinkedJpFromExplored++; return; }
                totalJpFromExplored++;
                if (!exploredSystems.Contains(jp.LinkedSystemEntityId)) frontierJpCount++;
            });
            exploration = new
            {
                exploredSystemCount = s.ExploredSystemCount,
                homeSystemEntityId = s.HomeSystemEntityId,
                explorationRuleSet = s.ExplorationRuleSet.ToString(),
                baseTransitsApplied = s.BaseTransitsApplied,
                lastExpansionTime = s.LastExpansionTime,
                exploredSystemsCovered = exploredSystems.Count,
                jumpPointsFrontier = frontierJpCount,
                jumpPointsOnExploredSystems = totalJpFromExplored,
                jumpPointsDeadEnd = unlinkedJpFromExplored,
            };
        });

        // ---------------------------------------------------------------
        // Combat readiness — Aurora NPR Fleet AI evidence.
        //
        // We snapshot the race's ship ids once and reuse the HashSet for all
        // FC, weapon and sensor filters.
        // ---------------------------------------------------------------
        var raceShips = new HashSet<long>();
        // The race's ship ids are collected into a set, so each later pass can test membership by
        // id instead of reading ShipInstance again.
        world.ForEach<ShipInstance>((EntityId sid, ref ShipInstance s) =>
        {
            if (s.RaceEntityId == raceId.Id) raceShips.Add(sid.Id);
        });

        int offensiveFcCount = 0;
        int armedFcCount = 0;
        int fcWithTargetCount = 0;
        // Fire controls with PointDefenceMode above 0 are excluded; the rest count as offensive.
        // The OpenFire and target tallies are independent, so a control with a target but without
        // OpenFire still counts toward fireControlsWithTarget.
        world.ForEach<ShipFireControlInstance>((EntityId _, ref ShipFireControlInstance fc) =>
        {
            if (!raceShips.Contains(fc.ShipEntityId.Id)) return;
            if (fc.PointDefenceMode > 0) return;
            offensiveFcCount++;
            if (fc.OpenFire) armedFcCount++;
            if (fc.TargetEntityId != EntityId.Invalid) fcWithTargetCount++;
        });

        // Weapons that have a FC assigned to them.
        int linkedWeapons = 0;
        // Only weapons carrying both an instance and an assignment component are visited. A weapon
        // counts as linked when its assigned fire control is not Invalid.
        world.ForEach<ShipWeaponInstance, WeaponAssignment>((EntityId _, ref ShipWeaponInstance w, ref WeaponAssignment wa) =>
        {
            if (!raceShips.Contains(w.ShipEntityId.Id)) return;
            if (wa.AssignedFCId != EntityId.Invalid) linkedWeapons++;
        });

        int shipsWithActiveSensors = 0;
        int shipsWithThermal = 0;
        int shipsWithEm = 0;
        // Active sensors count only when the flag is set and the range is positive. Thermal and EM
        // count on their flags alone, and one ship can appear in several tallies.
        world.ForEach<ShipSensorCapabilities>((EntityId sid, ref ShipSensorCapabilities cap) =>
        {
            if (!raceShips.Contains(sid.Id)) return;
            if (cap.HasActiveSensors && cap.ActiveSensorRangeKm > 0) shipsWithActiveSensors++;
            if (cap.HasThermalSensors) shipsWithThermal++;
            if (cap.HasEMSensors) shipsWithEm++;
        });

        int shipsWithSensorsOn = 0;
        // Switched-on state comes from SensorSettings and is counted apart from capability. A ship
        // can be counted as on even if its capabilities report no active sensors.
        world.ForEach<SensorSettings>((EntityId sid, ref SensorSettings s) =>
        {
            if (!raceShips.Contains(sid.Id)) return;
            if (s.ActiveSensorsOn) shipsWithSensorsOn++;
        });

        // Snapshot of the race's StrategicDirectiveComponent; null when the
        // race carries none.
        object? strategicDirective = BuildStrategicDirective(raceEntity);

        // The project figure in this summary is the number of listed assignments, which includes
        // inactive ones.
        ctx.Logger?.Info("Stagecraft",
            $"inspect_npr: race='{raceName}' ({raceId.Id}) — {colonies.Count} colonies, {totalShipyards} shipyards, " +
            $"{fleetCount} fleets, {completedTechs} techs, {projects.Count} active project(s).");

        // Design categories are returned sorted by name. fleetsBySystem is returned in dictionary
        // order.
        return StageResult.Success(data: new
        {
            race = new { entityId = raceId.Id, name = raceName },
            colonies = colonies,
            totalShipyards = totalShipyards,
            fleetCount = fleetCount,
            fleetNames = fleetNames,
            fleetsBySystem = fleetsBySystem,
            fleetDiagnostics = fleetDiagnostics,
            classes = classDiagnostics,
            jumpDesigns = jumpDesigns,
            engineDesigns = engineDesigns,
            allDesignCategories = allDesignCategories.OrderBy(kvp => kvp.Key),
            exploration = exploration,
            completedTechs = completedTechs,
            completedTechIds = completedTechIds,
            projects = projects,
            combatReadiness = new
            {
                offensiveFireControls = offensiveFcCount,
                armedFireControls = armedFcCount,
                fireControlsWithTarget = fcWithTargetCount,
                weaponsLinkedToFireControl = linkedWeapons,
                shipsWithActiveSensors = shipsWithActiveSensors,
                shipsWithThermalSensors = shipsWithThermal,
                shipsWithEmSensors = shipsWithEm,
                shipsWithActiveSensorsOn = shipsWithSensorsOn,
                note = "Aurora NPR Fleet AI arming (NprCombatReadinessSystem) + Auto-Fire target acquisition (FireControlTargetingSystem). armedFireControls should equal offensiveFireControls once an NPR warship exists; fireControlsWithTarget > 0 only when a hostile contact is in range AND detected (DetectionSystem requires active/passive sensors on, same system).",
            },
            strategicDirective = strategicDirective,
        });
    }

    /// <summary>
    /// Returns null when the entity is missing or has no StrategicDirectiveComponent. Otherwise it
    /// copies the directive's fields into a plain object, with enum-like values rendered as
    /// strings.
    /// </summary>
    internal static object? BuildStrategicDirective(IEntityRef? raceEntity)
    {
        if (raceEntity is null || !raceEntity.Has<StrategicDirectiveComponent>())
        {
            return null;
        }

        var dir = raceEntity.Get<StrategicDirectiveComponent>();
        return new
        {
            phase = dir.Phase.ToString(),
            posture = dir.Posture.ToString(),
            activeDoctrineId = dir.ActiveDoctrineId.ToString(),
            aggressionLevel = dir.AggressionLevel,
            forceRatioTarget = dir.ForceRatioTarget,
            industryWeights = new
            {
                warship = dir.IndustryWarshipShare,
                expansion = dir.IndustryExpansionShare,
                research = dir.IndustryResearchShare,
                infrastructure = dir.IndustryInfrastructureShare,
            },
            cadenceMultipliers = new
            {
                exploration = dir.ExplorationIntervalMultiplier,
                expansion = dir.ExpansionIntervalMultiplier,
            },
            governorMultipliers = new
            {
                research = dir.ResearchMultiplier,
                production = dir.ProductionMultiplier,
                minerals = dir.MineralsMultiplier,
            },
            explorationBias = dir.ExplorationBias.ToString(),
            preferMineralRichExpansion = dir.PreferMineralRichExpansion,
        };
    }

    /// <summary>
    /// Parses the whole stats JSON on every call and returns the key's value only when it is a JSON
    /// number. For example, {"engine_power": 50} gives 50 and {"engine_power": "50"} gives 0. A
    /// root that is not an object makes TryGetProperty throw, and that is caught and also gives 0.
    /// </summary>
    private static double GetStatSafe(string statsJson, string key)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(statsJson);
            if (doc.RootElement.TryGetProperty(key, out var el))
            {
                return el.ValueKind == System.Text.Json.JsonValueKind.Number ? el.GetDouble() : 0.0;
            }
        }
        catch
        {
            // Read-only inspection: malformed stats collapse to 0 rather
            // than rethrow.
        }
        return 0.0;
    }

    /// <summary>
    /// Ordinal comparison ignoring case, so "core:engines" matches "Core:Engines".
    /// </summary>
    private static bool CategoryIdMatches(string entityCategory, string targetCategory)
    {
        return string.Equals(entityCategory, targetCategory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans the GameResource registry linearly and compares each entry's registry index with the
    /// handle. The entry's name is preferred over its id, and the result is lower-cased. No match,
    /// or any exception, gives a positional token such as "res7" for handle 7.
    /// </summary>
    private static string ResolveResourceName(StageContext ctx, int resourceHandle)
    {
        try
        {
            var reg = ctx.Registry.Get<Torlavan.Api.Data.GameResource>();
            foreach (var el in reg.GetAll())
            {
                if (reg.GetIndex(el.Id) == resourceHandle) return (el.Name ?? el.Id ?? string.Empty).ToLowerInvariant();
            }
        }
        catch
        {
            // Lookup-only verb; collapse unknowable resources to a positional
            // token.
        }
        return $"res{resourceHandle}";
    }

    /// <summary>
    /// A numeric input is accepted only when an entity exists at that id with generation 0; whether
    /// that entity is a race is not checked. A number with no entity behind it falls through to the
    /// name lookup. Any exception from the name lookup yields EntityId.Invalid.
    /// </summary>
    internal static EntityId ResolveRaceId(StageContext ctx, string input)
    {
        if (int.TryParse(input, out int id)
            && ctx.World.GetEntity(new EntityId(id, 0)) is not null)
        {
            return new EntityId(id, 0);
        }
        try { return ctx.Lookup.GetRaceByName(input); }
        catch { return EntityId.Invalid; }
    }

    /// <summary>
    /// Resolves the id to a registry handle and then to a display name. A negative handle, a blank
    /// name or any exception returns the original technology id unchanged.
    /// </summary>
    private static string ResolveTechName(IGameRegistry registry, string techId)
    {
        try
        {
            var handle = Torlavan4X.Core.Features.Research.Data.TechnologyRegistry.GetTechHandle(registry, techId);
            if (handle >= 0)
            {
                var name = Torlavan4X.Core.Features.Research.Data.TechnologyRegistry.GetTechName(registry, handle);
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
        }
        catch
        {
            // Registry lookup is best-effort; fall back to the raw id.
        }
        return techId;
    }
}
