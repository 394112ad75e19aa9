/*
 * Tops up ground garrisons on colonies owned by races that have no owning player, using
 * data-driven rules. Update accumulates game time and, once CheckIntervalSeconds has passed, picks
 * colonies with people and at least one ground force construction complex, then runs
 * EnsureDeployments on each. The colony's population bracket selects deployment rules, and each
 * rule's template is filtered by race archetype and required technology. A matching formation
 * template entity is then found or created and tagged with a hash of the definition id. Missing
 * formations are added up to the rule's count, parented to the first headquarters formation, and
 * the colony's other formations are then re-linked to that headquarters.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems
{
    [ModSystem(SystemGroup.Simulation)]
    [RunPhase(SystemRunPhase.PreUpdate)]
    [RunOrder(-73)]
    public sealed class GroundNprDeploymentSystem : ISystem
    {
        /// <summary>
        /// Interval between deployment checks in game seconds; 432000 seconds is five days.
        /// </summary>
        internal const double CheckIntervalSeconds = 432000.0;

        private readonly GroundFormationTemplateSystem _templateSystem;
        private readonly IGameRegistry _registry;
        /// <summary>
        /// Kept for the system's lifetime so EnsureTemplate and CreateFormation resolve unit
        /// classes through the same factory instance.
        /// </summary>
        private readonly GroundNprUnitFactory _unitFactory = new GroundNprUnitFactory();
        /// <summary>
        /// Carries leftover time between frames so the interval is measured across many small
        /// updates.
        /// </summary>
        private double _accumulatedSeconds;

        public GroundNprDeploymentSystem(IGameRegistry registry, GroundFormationTemplateSystem templateSystem)
        {
            _registry = registry;
            _templateSystem = templateSystem;
            // Loads the NPR templates and rules before any Update reads them through the static
            // registry.
            GroundNprDataRegistry.Initialize();
        }

        public void Update(IWorld world, GameTime time)
        {
            double deltaSeconds = time.DeltaTime;
            // Zero or negative steps are ignored, so a paused frame neither advances nor rewinds
            // the timer.
            if (deltaSeconds <= 0.0)
            {
                return;
            }

            _accumulatedSeconds += deltaSeconds;
            if (_accumulatedSeconds < CheckIntervalSeconds)
            {
                return;
            }

            // Keeps only the overshoot: 432100 accumulated leaves 100. A single frame longer than
            // two intervals still triggers only one check.
            _accumulatedSeconds %= CheckIntervalSeconds;
            // IDs are gathered first and handled after this ForEach ends, so the entity creation
            // in EnsureDeployments happens outside this iteration.
            List<EntityId> colonyIds = new List<EntityId>();
            world.ForEach<ColonyComponent, PopulationComponent, ColonyIndustryCapacityComponent>((EntityId colonyId, ref ColonyComponent colony, ref PopulationComponent population, ref ColonyIndustryCapacityComponent capacity) =>
            {
                if (population.Count <= 0L || capacity.GroundForceConstructionComplexCount <= 0)
                {
                    return;
                }

                IEntityRef? raceRef = world.GetEntity(colony.OwnerRaceId);
                if (raceRef == null || !raceRef.Has<RaceComponent>())
                {
                    return;
                }

                RaceComponent race = raceRef.Get<RaceComponent>();
                // A race with an owner player is player-controlled and is left alone; only races
                // with EntityId.Invalid as owner are garrisoned.
                if (race.OwnerPlayerId != EntityId.Invalid)
                {
                    return;
                }

                colonyIds.Add(colonyId);
            });

            for (int index = 0; index < colonyIds.Count; index++)
            {
                EnsureDeployments(world, colonyIds[index]);
            }
        }

        /// <summary>
        /// Maps a head count to brackets 1 to 5 with inclusive upper bounds: 5,000,000 gives 1,
        /// 5,000,001 gives 2, 600,000,000 gives 5. Zero or negative counts fall into bracket 1.
        /// </summary>
        internal static int ResolvePopulationValue(long population)
        {
            if (population <= 5000000L)
            {
                return 1;
            }

            if (population <= 25000000L)
            {
                return 2;
            }

            if (population <= 100000000L)
            {
                return 3;
            }

            if (population <= 500000000L)
            {
                return 4;
            }

            return 5;
        }

        /// <summary>
        /// Re-reads the colony and race because they may have changed since collection; any missing
        /// component skips the colony silently.
        /// </summary>
        private void EnsureDeployments(IWorld world, EntityId colonyId)
        {
            IEntityRef? colonyRef = world.GetEntity(colonyId);
            if (colonyRef == null || !colonyRef.Has<ColonyComponent>() || !colonyRef.Has<PopulationComponent>())
            {
                return;
            }

            ColonyComponent colony = colonyRef.Get<ColonyComponent>();
            IEntityRef? raceRef = world.GetEntity(colony.OwnerRaceId);
            if (raceRef == null || !raceRef.Has<RaceComponent>())
            {
                return;
            }

            RaceComponent race = raceRef.Get<RaceComponent>();
            GroundNprArchetype archetype = ResolveArchetype(in race);
            int populationValue = ResolvePopulationValue(colonyRef.Get<PopulationComponent>().Count);
            IReadOnlyList<GroundNprDeploymentRule> deploymentRules = GroundNprDataRegistry.GetDeploymentRules(populationValue);
            // Existing headquarters formations are collected first so that formations created
            // below can be parented to one immediately.
            List<EntityId> headquartersIds = CollectHeadquarters(world, colonyId, colony.OwnerRaceId);

            for (int ruleIndex = 0; ruleIndex < deploymentRules.Count; ruleIndex++)
            {
                GroundNprDeploymentRule deploymentRule = deploymentRules[ruleIndex];
                GroundNprTemplateDefinition template = GroundNprDataRegistry.GetTemplate(deploymentRule.TemplateId);
                if (!AppliesToArchetype(template, archetype))
                {
                    continue;
                }

                if (!IsTemplateUnlocked(world, colony.OwnerRaceId, template.RequiredTechId))
                {
                    continue;
                }

                // The string id is reduced to an int that is stored on the template entity and
                // later used to recognise it.
                int automatedTemplateId = ComputeAutomatedTemplateId(template.Id);
                EntityId templateEntityId = EnsureTemplate(world, colony.OwnerRaceId, template, automatedTemplateId);
                if (templateEntityId == EntityId.Invalid)
                {
                    continue;
                }

                // Only the shortfall is created and extra formations are never removed. With 1
                // existing and Number 3, copies 1 and 2 are created with sequences 2 and 3.
                int existingCount = CountDeployedFormations(world, colonyId, colony.OwnerRaceId, templateEntityId);
                for (int copy = existingCount; copy < deploymentRule.Number; copy++)
                {
                    EntityId formationId = CreateFormation(world, colonyId, colony.OwnerRaceId, template, templateEntityId, automatedTemplateId, copy + 1, headquartersIds);
                    if (formationId == EntityId.Invalid)
                    {
                        // A failed creation stops the remaining copies of this rule only; later
                        // rules still run.
                        break;
                    }

                    if (IsHeadquartersTemplate(template.Id))
                    {
                        // A new headquarters becomes a parent candidate for formations created by
                        // later rules in this same pass.
                        headquartersIds.Add(formationId);
                    }
                }
            }

            if (headquartersIds.Count > 0)
            {
                // The first headquarters found or created becomes the parent of the colony's other
                // formations.
                LinkSupportFormationsToHeadquarters(world, colonyId, colony.OwnerRaceId, headquartersIds[0]);
            }
        }

        /// <summary>
        /// Returns the race's existing template for this automated id if any; otherwise builds one.
        /// If any element's unit class cannot be resolved, no template is created and Invalid is
        /// returned.
        /// </summary>
        private EntityId EnsureTemplate(IWorld world, EntityId raceId, GroundNprTemplateDefinition definition, int automatedTemplateId)
        {
            EntityId existing = FindTemplate(world, raceId, automatedTemplateId);
            if (existing != EntityId.Invalid)
            {
                return existing;
            }

            List<GroundFormationTemplateElementRequest> elements = new List<GroundFormationTemplateElementRequest>();
            IReadOnlyList<GroundNprTemplateElementDefinition> templateElements = GroundNprDataRegistry.GetElements(definition.Id);
            for (int index = 0; index < templateElements.Count; index++)
            {
                EntityId unitId = _unitFactory.EnsureUnitClass(world, raceId, templateElements[index].UnitClassDefId);
                if (unitId == EntityId.Invalid)
                {
                    return EntityId.Invalid;
                }

                // Each element requests at least one unit, even when the definition's BaseAmount
                // is zero or negative.
                elements.Add(new GroundFormationTemplateElementRequest(unitId, Math.Max(1, templateElements[index].BaseAmount)));
            }

            GroundUnitDesignResult result = _templateSystem.CreateTemplate(world, new GroundFormationTemplateRequest(
                raceId,
                definition.Name,
                string.IsNullOrWhiteSpace(definition.Abbreviation) ? definition.Name.Substring(0, Math.Min(definition.Name.Length, 3)).ToUpperInvariant() : definition.Abbreviation,
                0,
                EntityId.Invalid,
                definition.Priority,
                elements));

            if (!result.IsValid)
            {
                return EntityId.Invalid;
            }

            IEntityRef? templateRef = world.GetEntity(result.EntityId);
            if (templateRef == null || !templateRef.Has<GroundFormationTemplate>())
            {
                return EntityId.Invalid;
            }

            // Written through a ref so the stored component keeps AutomatedTemplateId, which lets
            // FindTemplate reuse this template on later checks instead of creating duplicates.
            ref GroundFormationTemplate template = ref templateRef.Get<GroundFormationTemplate>();
            template.AutomatedTemplateId = automatedTemplateId;
            return result.EntityId;
        }

        /// <summary>
        /// Creates one formation entity plus one element entity per resolvable unit class; sequence
        /// feeds only the unit-count roll.
        /// </summary>
        private EntityId CreateFormation(IWorld world, EntityId colonyId, EntityId raceId, GroundNprTemplateDefinition definition, EntityId templateEntityId, int automatedTemplateId, int sequence, List<EntityId> headquartersIds)
        {
            // Headquarters formations get no parent; others take the first known headquarters, or
            // none if the list is empty.
            EntityId parentFormationId = IsHeadquartersTemplate(definition.Id) || headquartersIds.Count == 0 ? EntityId.Invalid : headquartersIds[0];
            IEntityRef? templateRef = world.GetEntity(templateEntityId);
            if (templateRef == null || !templateRef.Has<GroundFormationTemplate>())
            {
                return EntityId.Invalid;
            }

            ref GroundFormationTemplate template = ref templateRef.Get<GroundFormationTemplate>();
            // Incremented through the ref before naming, so the first formation from a template is
            // named with 1, the next with 2, regardless of sequence.
            template.FormationsTrained++;
            IEntityRef formationRef = world.CreateEntity();
            // Entity references are stored as int ids, and 0 in the parent and assigned fields
            // means no parent.
            formationRef.Set<GroundFormation>(new GroundFormation
            {
                FormationTemplateId = (int)templateEntityId.Id,
                RaceEntityId = raceId,
                PopulationId = (int)colonyId.Id,
                ShipEntityId = EntityId.Invalid,
                ParentFormationId = parentFormationId == EntityId.Invalid ? 0 : (int)parentFormationId.Id,
                AssignedFormationId = parentFormationId == EntityId.Invalid ? 0 : (int)parentFormationId.Id,
                FieldPosition = definition.FieldPosition,
                RequiredRank = template.RequiredRank,
                ActiveSensorsOn = false,
                Civilian = false,
                DoNotRecover = false,
                ReplacementTemplateId = 0,
                UseForReplacements = false,
                ReplacementPriority = definition.Priority
            });

            formationRef.Set<MetadataComponent>(new MetadataComponent
            {
                Name = (FixedString32)(definition.Name + " " + template.FormationsTrained.ToString())
            });

            IReadOnlyList<GroundNprTemplateElementDefinition> templateElements = GroundNprDataRegistry.GetElements(definition.Id);
            for (int index = 0; index < templateElements.Count; index++)
            {
                GroundNprTemplateElementDefinition element = templateElements[index];
                // Unlike EnsureTemplate, an unresolvable unit class here just skips that element
                // and the formation is still created.
                EntityId unitId = _unitFactory.EnsureUnitClass(world, raceId, element.UnitClassDefId);
                if (unitId == EntityId.Invalid)
                {
                    continue;
                }

                int unitCount = GenerateUnitCount(colonyId, automatedTemplateId, sequence, index, element);
                IEntityRef elementRef = world.CreateEntity();
                elementRef.Set<GroundFormationElement>(new GroundFormationElement
                {
                    FormationEntityId = formationRef.Id,
                    UnitClassDefEntityId = unitId,
                    UnitCount = unitCount,
                    SpeciesEntityId = EntityId.Invalid,
                    Morale = 100,
                    FortificationLevel = 1.0f,
                    CurrentSupply = 10,
                    StoTargetSelection = GroundCombatSupport.DefaultStoTargetingForClass(world, unitId)
                });
            }

            return formationRef.Id;
        }

        /// <summary>
        /// Returns BaseAmount clamped at zero, plus whole multiples of Multiple when both
        /// DiceAmount and Multiple are positive. The roll is derived from colony, automated
        /// template id, sequence and element index rather than a random generator. Example:
        /// BaseAmount 4, DiceAmount 2, Multiple 3 and ToUnit 0.5 give rolls = floor(0.5 * 3) = 1,
        /// so 4 + 3 = 7.
        /// </summary>
        private static int GenerateUnitCount(EntityId colonyId, int automatedTemplateId, int sequence, int elementIndex, GroundNprTemplateElementDefinition definition)
        {
            int count = Math.Max(0, definition.BaseAmount);
            if (definition.DiceAmount <= 0 || definition.Multiple <= 0)
            {
                return count;
            }

            int hash = GroundCombatSupport.Hash(colonyId.Id, automatedTemplateId, sequence * 31 + elementIndex);
            int rolls = (int)Math.Floor(GroundCombatSupport.ToUnit(hash) * (definition.DiceAmount + 1));
            return count + (rolls * definition.Multiple);
        }

        /// <summary>
        /// Finds this race's formations at the colony, excluding any aboard a ship, whose template
        /// carries an automated id mapping to a headquarters definition. Templates without an
        /// automated id are skipped.
        /// </summary>
        private static List<EntityId> CollectHeadquarters(IWorld world, EntityId colonyId, EntityId raceId)
        {
            List<EntityId> results = new List<EntityId>();
            world.ForEach<GroundFormation>((EntityId formationId, ref GroundFormation formation) =>
            {
                if (formation.PopulationId != colonyId.Id)
                {
                    return;
                }

                if (formation.ShipEntityId != EntityId.Invalid)
                {
                    return;
                }

                if (formation.RaceEntityId != raceId)
                {
                    return;
                }

                if (formation.FormationTemplateId <= 0)
                {
                    return;
                }

                // Rebuilds the template's entity id from the stored int, with 0 as the second
                // argument.
                IEntityRef? templateRef = world.GetEntity(new EntityId(formation.FormationTemplateId, 0));
                if (templateRef == null || !templateRef.Has<GroundFormationTemplate>())
                {
                    return;
                }

                GroundFormationTemplate template = templateRef.Get<GroundFormationTemplate>();
                if (template.AutomatedTemplateId <= 0)
                {
                    return;
                }

                if (IsHeadquartersTemplate(template.AutomatedTemplateId))
                {
                    results.Add(formationId);
                }
            });
            return results;
        }

        /// <summary>
        /// Headquarters formations have their parent and assignment cleared; every other matching
        /// formation is attached to headquartersId. There is no AutomatedTemplateId check here, so
        /// formations from templates without an automated id are also attached, unless a
        /// definition's hash equals that id.
        /// </summary>
        private static void LinkSupportFormationsToHeadquarters(IWorld world, EntityId colonyId, EntityId raceId, EntityId headquartersId)
        {
            world.ForEach<GroundFormation>((EntityId formationId, ref GroundFormation formation) =>
            {
                if (formationId == headquartersId)
                {
                    return;
                }

                if (formation.PopulationId != colonyId.Id)
                {
                    return;
                }

                if (formation.ShipEntityId != EntityId.Invalid)
                {
                    return;
                }

                if (formation.RaceEntityId != raceId)
                {
                    return;
                }

                if (formation.FormationTemplateId <= 0)
                {
                    return;
                }

                IEntityRef? templateRef = world.GetEntity(new EntityId(formation.FormationTemplateId, 0));
                if (templateRef == null || !templateRef.Has<GroundFormationTemplate>())
                {
                    return;
                }

                GroundFormationTemplate template = templateRef.Get<GroundFormationTemplate>();
                if (IsHeadquartersTemplate(template.AutomatedTemplateId))
                {
                    formation.ParentFormationId = 0;
                    formation.AssignedFormationId = 0;
                    return;
                }

                formation.ParentFormationId = (int)headquartersId.Id;
                formation.AssignedFormationId = (int)headquartersId.Id;
            });
        }

        /// <summary>
        /// A template applies only when its SpecialNpr equals the race's archetype, so standard
        /// races receive only standard templates.
        /// </summary>
        private static bool AppliesToArchetype(GroundNprTemplateDefinition definition, GroundNprArchetype archetype)
        {
            if (archetype == GroundNprArchetype.Standard)
            {
                return definition.SpecialNpr == GroundNprArchetype.Standard;
            }

            return definition.SpecialNpr == archetype;
        }

        /// <summary>
        /// Any SpecialNPR value not listed here maps to the Standard archetype.
        /// </summary>
        private static GroundNprArchetype ResolveArchetype(in RaceComponent race)
        {
            return race.SpecialNPR switch
            {
                SpecialNPRType.Precursor => GroundNprArchetype.Precursor,
                SpecialNPRType.Swarm => GroundNprArchetype.Swarm,
                SpecialNPRType.Rakhas => GroundNprArchetype.Rakhas,
                SpecialNPRType.Eldar => GroundNprArchetype.Eldar,
                _ => GroundNprArchetype.Standard
            };
        }

        /// <summary>
        /// A blank requirement always passes. Otherwise completed-technology records for this race
        /// are scanned, comparing ids case-insensitively, before falling back to
        /// GroundUnitDesignSupport.IsTechnologyUnlocked.
        /// </summary>
        private bool IsTemplateUnlocked(IWorld world, EntityId raceId, string requiredTechId)
        {
            if (string.IsNullOrWhiteSpace(requiredTechId))
            {
                return true;
            }

            bool completedById = false;
            world.ForEach<CompletedTechnologyComponent>((EntityId _, ref CompletedTechnologyComponent completed) =>
            {
                // ForEach cannot be stopped early, so the flag skips the remaining records once a
                // match is found.
                if (completedById)
                {
                    return;
                }

                if (completed.RaceId != (int)raceId.Id)
                {
                    return;
                }

                if (string.Equals(completed.TechnologyId.ToString(), requiredTechId, StringComparison.OrdinalIgnoreCase))
                {
                    completedById = true;
                }
            });

            return completedById || GroundUnitDesignSupport.IsTechnologyUnlocked(world, _registry, raceId, requiredTechId);
        }

        /// <summary>
        /// Returns the first template in iteration order matching both race and automated id, or
        /// Invalid when none does.
        /// </summary>
        private static EntityId FindTemplate(IWorld world, EntityId raceId, int automatedTemplateId)
        {
            EntityId match = EntityId.Invalid;
            world.ForEach<GroundFormationTemplate>((EntityId templateId, ref GroundFormationTemplate template) =>
            {
                if (match != EntityId.Invalid)
                {
                    return;
                }

                if (template.RaceEntityId != raceId)
                {
                    return;
                }

                if (template.AutomatedTemplateId != automatedTemplateId)
                {
                    return;
                }

                match = templateId;
            });

            return match;
        }

        /// <summary>
        /// Counts this race's formations at the colony that use the given template and are not
        /// aboard a ship, matching the filters in CollectHeadquarters.
        /// </summary>
        private static int CountDeployedFormations(IWorld world, EntityId colonyId, EntityId raceId, EntityId templateEntityId)
        {
            int total = 0;
            world.ForEach<GroundFormation>((EntityId _, ref GroundFormation formation) =>
            {
                if (formation.PopulationId != colonyId.Id)
                {
                    return;
                }

                if (formation.ShipEntityId != EntityId.Invalid)
                {
                    return;
                }

                if (formation.RaceEntityId != raceId)
                {
                    return;
                }

                if (formation.FormationTemplateId != templateEntityId.Id)
                {
                    return;
                }

                total++;
            });

            return total;
        }

        /// <summary>
        /// Case-insensitive string hash starting at 23 and multiplying by 31 per character, with
        /// int overflow wrapping. "ab" gives 23*31+65 = 778, then 778*31+66 = 24184, the same as
        /// "AB". An empty id gives 23.
        /// </summary>
        private static int ComputeAutomatedTemplateId(string templateId)
        {
            int hash = 23;
            for (int index = 0; index < templateId.Length; index++)
            {
                hash = (hash * 31) + char.ToUpperInvariant(templateId[index]);
            }

            return Math.Abs(hash);
        }

        /// <summary>
        /// True when any element's unit class is a headquarters blueprint. Being static, it builds
        /// its own factory instead of using _unitFactory.
        /// </summary>
        private static bool IsHeadquartersTemplate(string templateId)
        {
            IReadOnlyList<GroundNprTemplateElementDefinition> elements = GroundNprDataRegistry.GetElements(templateId);
            GroundNprUnitFactory unitFactory = new GroundNprUnitFactory();
            for (int index = 0; index < elements.Count; index++)
            {
                if (unitFactory.IsHeadquartersBlueprint(elements[index].UnitClassDefId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reverse lookup from an automated id: the first definition whose hash matches decides;
        /// ids with no matching definition are not headquarters.
        /// </summary>
        private static bool IsHeadquartersTemplate(int automatedTemplateId)
        {
            foreach (GroundNprTemplateDefinition definition in GroundNprDataRegistry.Templates)
            {
                if (ComputeAutomatedTemplateId(definition.Id) == automatedTemplateId)
                {
                    return IsHeadquartersTemplate(definition.Id);
                }
            }

            return false;
        }
    }
}
