/*
 * Builds a non-player race entity in the world and returns its id. The species comes from a home
 * body's environment when one is given, otherwise from a random species. A government type and a
 * randomized design philosophy are picked, then the race, player, metadata, species, production
 * and starting-resource components are set, and baseline techs are recorded for the two lowest
 * starting levels. The AI-side components are stamped last, and registered callbacks are notified.
 * ActivateExistingNpr reuses the philosophy and AI-stamping steps for an entity that already has a
 * RaceComponent, and every random choice draws from the caller's System.Random.
 */
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Scenarios;

namespace Torlavan4X.Core.Features.Npc;

public sealed class NpcCreationPipeline
{
    /// <summary>
    /// Number of leaders requested for each race. The pipeline only stores it in
    /// InitialLeaderSeedRequestComponent and creates no leaders itself.
    /// </summary>
    public const int InitialLeaderCount = 50;
    /// <summary>
    /// Copied into a list at construction, so later changes to the passed sequence don't change
    /// which callbacks run. They are invoked in list order at the end of each CreateNpr.
    /// </summary>
    private readonly List<INpcCreationCallback> _callbacks;

    /// <summary>
    /// With no callbacks, CreateNpr only builds and returns the entity.
    /// </summary>
    public NpcCreationPipeline() : this(System.Array.Empty<INpcCreationCallback>()) { }

    public NpcCreationPipeline(IEnumerable<INpcCreationCallback> callbacks)
    {
        _callbacks = callbacks.ToList();
    }

    /// <summary>
    /// Pass EntityId.Invalid as homeBodyEntityId to get a random species rather than one fitted to
    /// a planet. Any config field left null falls back to a random choice.
    /// </summary>
    public EntityId CreateNpr(
        IWorld world,
        GameSettingsComponent settings,
        System.Random random,
        EntityId homeBodyEntityId,
        NpcCreationConfig? config = null)
    {
        config ??= new NpcCreationConfig();

        // The entity is created before anything is chosen, so its id is already available when the
        // level techs are recorded below.
        IEntityRef race = world.CreateEntity();
        SpeciesComponent species;

        // With a home body, the species is derived from that body's environment.
        IEntityRef? homeBodyRef = homeBodyEntityId != EntityId.Invalid ? world.GetEntity(homeBodyEntityId) : null;
        if (homeBodyRef != null)
        {
            var homeEnv = homeBodyRef.Get<BodyEnvironmentComponent>();
            double oxygen = NprHomeworldTerraformer.GetOxygenPartialPressure(world, homeBodyEntityId);
            species = NprHomeworldTerraformer.CreateSpeciesFromPlanet(in homeEnv, oxygen, random, settings.HostilityModifier);
        }
        else
        {
            species = NprSpeciesFactory.CreateNprSpecies(random, settings.HostilityModifier);
        }

        // A government type set in config wins; otherwise one is drawn from random.
        int govTypeId = config.GovernmentTypeId ?? NprSpeciesFactory.SelectNprGovTypeId(random);

        NpcDesignPhilosophyRegistry.Initialize();
        var philosophies = NpcDesignPhilosophyRegistry.GetAll();
        // A configured PhilosophyId skips the random pick. Otherwise one definition is drawn
        // uniformly from the full registered list.
        var philosophyDef = config.PhilosophyId != null
            ? NpcDesignPhilosophyRegistry.GetById(config.PhilosophyId)
            : SelectRandomPhilosophy(philosophies, random);
        NpcDesignPhilosophyComponent philosophy = NpcDesignPhilosophyRandomizer.CreateInstance(philosophyDef, random);

        // The starting level feeds both the installation calculator and the tech seeding below.
        // Example of the points formula below: 4 research facilities, StartingYear 30 and no bonus
        // years give 4 * 50 * 300 = 60,000 points, stored as TechPoints. The separate pool is
        // computed from the same facilities and years and is scaled by difficulty.
        RaceStartingLevel startingLevel = config.StartingLevel;

        // Compute research installation count at startup using the same calculator the player uses.
        int nprStartRIs = StartingInstallationCalculator.Calculate(
            StartingInstallationCalculator.ApplyPopulationModifier(
                config.PopulationMillions, startingLevel), startingLevel, isNpr: true)
            .Get(InstallationInstallType.ResearchFacility);

        // Research point formula: labs * (StartYear + 20 + bonus) * 300.
        double bonusResearchPoints = nprStartRIs * (settings.StartingYear + 20 + config.BonusResearchYears) * 300.0;

        // Research pool: scaled by difficulty.
        double bonusPoolRemaining = ResearchBonusPoolGrant.Compute(
            nprStartRIs, config.BonusResearchYears, settings.DifficultyModifier, 1.0);

        // The name defaults to one prefix plus one suffix. PluralName falls back to RaceTitle and
        // then to the name itself.
        string raceName = config.RaceName ?? GenerateRaceName(random);
        race.Set(new RaceComponent
        {
            Name = raceName,
            PluralName = config.RaceTitle ?? raceName,
            OwnerPlayerId = EntityId.Invalid,
            StartingLevel = startingLevel,
            SpecialNPR = SpecialNPRType.None,
            GovTypeID = govTypeId,
            ColonizationSkill = 1.0
        });
        // IsHuman false and auto-pause off make the race a computer player with the same name as
        // the race.
        race.Set(new PlayerComponent
        {
            Name = raceName,
            IsHuman = false,
            AutoPauseEnabled = false
        });
        race.Set(new MetadataComponent
        {
            Name = raceName
        });
        race.Set(species);
        race.Set(RaceProductionRates.CreateDefault());
        // Only tech points are granted at creation; ship build points, fuel, maintenance stock and
        // ground-combat build points all start at zero.
        race.Set(new RaceStartingResourcesComponent
        {
            TechPoints = bonusResearchPoints,
            ShipBuildPoints = 0,
            FuelStockpile = 0,
            MspStockpile = 0,
            GroundCombatInstantBuildPoints = 0
        });

        // Every race built here goes into replication group 0.
        race.Set(new ReplicationGroup { GroupId = 0 });

        // Record the starting level's baseline techs as known.
        if (startingLevel == RaceStartingLevel.ConventionalNPR)
        {
            // Conventional races get two armour techs and pre-industrial races get an armour tech
            // and a personal weapon tech. Other starting levels record nothing here.
            RecordLevelTech(world, race.Id, "tech.aurora_65899_conventional_composite_armour");
            RecordLevelTech(world, race.Id, "tech.aurora_65900_conventional_advanced_composite_armour");
        }
        else if (startingLevel == RaceStartingLevel.PreIndustrial)
        {
            RecordLevelTech(world, race.Id, "tech.aurora_65778_light_infantry_armour_arm_1");
            RecordLevelTech(world, race.Id, "tech.aurora_65811_personal_weapon_ap_1_dam_1_shots_1");
        }

        // The AI components go on after the core race data, so callbacks see a fully stamped
        // entity.
        StampNprAiComponents(race, philosophy, bonusPoolRemaining);

        foreach (INpcCreationCallback callback in _callbacks)
            callback.OnNpcCreated(race.Id, world);

        return race.Id;
    }

    /// <summary>
    /// Records the tech as completed for this race, passing the entity id's numeric value as the
    /// race index.
    /// </summary>
    private static void RecordLevelTech(IWorld world, EntityId raceId, string techId)
    {
        TechnologyUnlockState.RecordCompletedTechnology(world, techId, (int)raceId.Id, 0);
    }

    /// <summary>
    /// Shared by CreateNpr and ActivateExistingNpr. The mandatory operational groups for the
    /// philosophy's progression type become per-race targets with none built yet. Research
    /// accumulators, the leader-seed request and tech progression all start empty, apart from the
    /// bonus pool passed in.
    /// </summary>
    private static void StampNprAiComponents(IEntityRef race, NpcDesignPhilosophyComponent philosophy,
        double bonusPoolRemaining)
    {
        NpcOperationalGroupProgressionRegistry.Initialize();
        NpcResolvedGroupEntry[] groups = ResolveOperationalGroups(
            NpcOperationalGroupProgressionRegistry.GetMandatory(philosophy.ProgressionType));

        race.Set(philosophy);
        race.Set(new NpcResolvedOperationalGroupsComponent { Entries = groups, Count = groups.Length });
        race.Set(new RaceAutoAssignComponent { AutoAssignCommanders = false });
        race.Set(new ResearchBonusPool { Remaining = bonusPoolRemaining });
        race.Set(new RaceResearchAccumulator { AccumulatedRP = 0.0 });
        race.Set(new InitialLeaderSeedRequestComponent { Count = InitialLeaderCount });

        // TotalEntries is the length of the progression list for this progression type. No tech is
        // active yet and both RP counters start at zero.
        NpcTechProgressionRegistry.Initialize();
        var progression = NpcTechProgressionRegistry.GetByProgressionType(philosophy.ProgressionType);
        race.Set(new NpcTechProgressionStateComponent
        {
            ActiveTechId = default,
            CompletedCount = 0,
            TotalEntries = progression.Count,
            AccumulatedRp = 0.0,
            TargetRp = 0.0
        });

        NpcConstructionPriorityRegistry.Initialize();
        NpcExplorationRulesRegistry.Initialize();
        NpcShipDesignTemplateRegistry.Initialize();
        NpcDiplomacyPersonalityRegistry.Initialize();
    }

    /// <summary>
    /// Expects the race to already carry a RaceComponent; its name is reused for the player and
    /// metadata components. Unlike CreateNpr, the research bonus pool starts at zero and no
    /// species, resources or techs are set.
    /// </summary>
    public static void ActivateExistingNpr(IEntityRef race, System.Random random, NpcCreationConfig? config = null)
    {
        config ??= new NpcCreationConfig();
        NpcDesignPhilosophyRegistry.Initialize();
        var philosophies = NpcDesignPhilosophyRegistry.GetAll();
        var philosophyDef = config.PhilosophyId != null
            ? NpcDesignPhilosophyRegistry.GetById(config.PhilosophyId)
            : SelectRandomPhilosophy(philosophies, random);
        NpcDesignPhilosophyComponent philosophy = NpcDesignPhilosophyRandomizer.CreateInstance(philosophyDef, random);

        FixedString32 npcName = race.Get<RaceComponent>().Name;
        race.Set(new PlayerComponent
        {
            Name = npcName,
            IsHuman = false,
            AutoPauseEnabled = false
        });
        race.Set(new MetadataComponent
        {
            Name = npcName
        });
        StampNprAiComponents(race, philosophy, 0f);
    }

    private static NpcDesignPhilosophyDefinition SelectRandomPhilosophy(
        IReadOnlyList<NpcDesignPhilosophyDefinition> philosophies, System.Random random)
    {
        // An empty list throws, because Random.Next(0) returns 0 and index 0 is then out of range.
        return philosophies[random.Next(philosophies.Count)];
    }

    /// <summary>
    /// Copies each definition's group id and group count into an entry with CurrentCount 0. The
    /// result has the same length and order as the input.
    /// </summary>
    private static NpcResolvedGroupEntry[] ResolveOperationalGroups(
        IReadOnlyList<NpcOperationalGroupProgressionDefinition> entries)
    {
        var groups = new NpcResolvedGroupEntry[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            groups[i] = new NpcResolvedGroupEntry
            {
                GroupId = entries[i].OperationalGroupId,
                TargetCount = entries[i].NumGroups,
                CurrentCount = 0
            };
        }
        return groups;
    }

    /// <summary>
    /// Ten prefixes times ten suffixes give 100 possible names, for example "Kar" + "ion" gives
    /// "Karion". Nothing prevents two races from getting the same name.
    /// </summary>
    private static string GenerateRaceName(System.Random random)
    {
        string[] prefixes = { "Kar", "Zul", "Vex", "Thal", "Mor", "Gan", "Bel", "Nex", "Pri", "Dra" };
        string[] suffixes = { "ath", "ion", "or", "is", "um", "ax", "ek", "ul", "ar", "on" };
        string prefix = prefixes[random.Next(prefixes.Length)];
        string suffix = suffixes[random.Next(suffixes.Length)];
        return prefix + suffix;
    }
}
