/*
 * Read-only helpers that turn leader entities into display text and ids for the leaders UI. Names,
 * rank titles and rank abbreviations are resolved in a fixed order: per-race custom ranks from
 * LeadersUiFeature first, then the naming services, then generated defaults such as "R3" or "Rank
 * 3". Assignments are resolved in two ways. A scientist's active, unpaused research project is
 * checked first, and the leader's LeaderAssignmentComponent is used otherwise. Several methods
 * rely on ResolveLeaderRaceId, FindScientistProjectAssignment and ResolveEntityName, so a change
 * there shifts labels, categories and target ids together.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Ship;
using System.Collections.Concurrent;

namespace Torlavan4X.Core.Features.Leaders;

internal static class LeadersUiQueries
{
    /// <summary>
    /// Category string reported for scientists with an active project; FormatAssignmentCategory and
    /// ResolveTargetLocation match on the same value, so all three must stay in step.
    /// </summary>
    internal const string ResearchProjectAssignmentCategory = "ResearchProject";

    /// <summary>
    /// Finds a race id for the leader's rank lookups. If the leader is assigned to a colony, the
    /// colony owner's id is used. Otherwise the owner of the first colony that ForEach visits is
    /// used, and 0 means no colony exists, which callers treat as "no custom ranks".
    /// </summary>
    internal static long ResolveLeaderRaceId(IWorld world, EntityId leaderId)
    {
        if (leaderId != EntityId.Invalid && leaderId.Id >= 0)
        {
            var leader = world.GetEntity(leaderId);
            if (leader is not null && leader.Has<LeaderAssignmentComponent>())
            {
                var assign = leader.Get<LeaderAssignmentComponent>();
                if (assign.CurrentAssignment != EntityId.Invalid)
                {
                    var target = world.GetEntity(assign.CurrentAssignment);
                    if (target is not null && target.Has<ColonyComponent>())
                    {
                        return target.Get<ColonyComponent>().OwnerRaceId.Id;
                    }
                }
            }
        }

        long raceId = 0;
        // ForEach offers no early exit, so the raceId check keeps the first colony's owner and
        // ignores every later one.
        world.ForEach<ColonyComponent>((_, ref colony) =>
        {
            if (raceId == 0)
            {
                raceId = colony.OwnerRaceId.Id;
            }
        });
        return raceId;
    }

    /// <summary>
    /// Builds a list or search label as a type prefix plus the display name. For example, a naval
    /// commander at level 2 with no custom or naming abbreviation gets "R2 " before the name. Types
    /// not listed get no prefix.
    /// </summary>
    internal static string FormatSearchName(
        IWorld world,
        IGameRegistry registry,
        EntityId leaderId,
        LeaderComponent leader)
    {
        var name = NamingService.EnsureLeaderDisplayName(world, registry, leaderId);
        var prefix = leader.Type switch
        {
            LeaderType.NavalCommander or LeaderType.GroundForceCommander => ResolveRankAbbrev(world, registry, leaderId, leader) + " ",
            LeaderType.CivilianAdministrator => "CIV ",
            LeaderType.Scientist => "SCI ",
            _ => string.Empty
        };
        return prefix + name;
    }

    /// <summary>
    /// Abbreviation order: a custom rank for the leader's race at the same level, then
    /// NamingService, then "R" plus the level. Naval commanders take the naval abbreviation, and
    /// every other type takes the ground one.
    /// </summary>
    internal static string ResolveRankAbbrev(IWorld world, IGameRegistry registry, EntityId leaderId, LeaderComponent leader)
    {
        var raceId = ResolveLeaderRaceId(world, leaderId);
        if (raceId != 0 && LeadersUiFeature.CustomRanksByRace.TryGetValue(raceId, out var customRanks))
        {
            // The first custom rank whose Level equals the leader's RankLevel wins, so duplicate
            // levels in the list are never reached.
            foreach (var customRank in customRanks)
            {
                if (customRank.Level == leader.RankLevel)
                {
                    return leader.Type == LeaderType.NavalCommander
                        ? customRank.NavalAbbrev
                        : customRank.GroundAbbrev;
                }
            }
        }

        var abbrev = NamingService.GetRankAbbreviation(world, registry, leaderId);
        if (!string.IsNullOrWhiteSpace(abbrev))
        {
            return abbrev;
        }

        return $"R{leader.RankLevel}";
    }

    /// <summary>
    /// Returns the first project that ForEach visits whose assigned scientist matches and that is
    /// active and not paused. Invalid means the scientist has no running project.
    /// </summary>
    internal static EntityId FindScientistProjectAssignment(IWorld world, EntityId scientistId)
    {
        EntityId resolved = EntityId.Invalid;
        world.ForEach<ResearchProjectAssignment>((projectId, ref project) =>
        {
            // Once a match is stored, the remaining callbacks return immediately, because ForEach
            // cannot be stopped.
            if (resolved != EntityId.Invalid)
            {
                return;
            }
            if (LeadersUiEntityIdCodec.EntityIdEquals(project.AssignedScientist, scientistId)
                && project.IsActive
                && !project.IsPaused)
            {
                resolved = LeadersUiEntityIdCodec.NormalizeEntityId(projectId);
            }
        });
        return resolved;
    }

    /// <summary>
    /// Falls back to "Rank N" only when both the custom rank and the theme title come back empty or
    /// whitespace.
    /// </summary>
    internal static string ResolveRankTitle(IWorld world, IGameRegistry registry, EntityId leaderId, in LeaderComponent leader)
    {
        var custom = ResolveCustomOrThemeRankTitle(world, registry, leaderId, in leader);
        if (!string.IsNullOrWhiteSpace(custom))
        {
            return custom;
        }

        return $"Rank {leader.RankLevel}";
    }

    /// <summary>
    /// Same custom-rank lookup as ResolveRankAbbrev, but it returns full names, and
    /// NamingService.GetRankTitle covers the case where no custom rank matches.
    /// </summary>
    internal static string ResolveCustomOrThemeRankTitle(IWorld world, IGameRegistry registry, EntityId leaderId, in LeaderComponent leader)
    {
        var raceId = ResolveLeaderRaceId(world, leaderId);
        if (raceId != 0 && LeadersUiFeature.CustomRanksByRace.TryGetValue(raceId, out var customRanks))
        {
            foreach (var customRank in customRanks)
            {
                if (customRank.Level == leader.RankLevel)
                {
                    return leader.Type == LeaderType.NavalCommander
                        ? customRank.NavalName
                        : customRank.GroundName;
                }
            }
        }

        return NamingService.GetRankTitle(world, registry, leaderId);
    }

    /// <summary>
    /// Resolves a title for a chosen rank type and level rather than for an existing leader, using
    /// the race from ResolvePlayerRaceId. Order: custom ranks, then the race's rank theme entries,
    /// then "Rank N", or plain "Rank" when the level is 0 or below.
    /// </summary>
    internal static string ResolveRankTitleFromSelection(
        IWorld world,
        IGameRegistry registry,
        string connectionId,
        LeaderType rankType,
        int rankLevel)
    {
        var raceId = ResolvePlayerRaceId(world);
        if (raceId != 0 && LeadersUiFeature.CustomRanksByRace.TryGetValue(raceId, out var customRanks))
        {
            foreach (var customRank in customRanks)
            {
                if (customRank.Level == rankLevel)
                {
                    return rankType == LeaderType.NavalCommander ? customRank.NavalName : customRank.GroundName;
                }
            }
        }

        var result = rankLevel > 0 ? $"Rank {rankLevel}" : "Rank";
        // Only the race whose id equals raceId is searched. Its theme entry with the matching
        // level replaces the default, and the first such entry ends that race's scan.
        world.ForEach<RaceComponent, FactionRankProfileComponent>((rid, ref _, ref rankProfile) =>
        {
            if (rid.Id != raceId)
            {
                return;
            }

            var ranks = NamingThemeRegistry.GetRankEntries(registry, rankProfile.RankThemeHandle);
            for (var i = 0; i < ranks.Length; i++)
            {
                if (ranks[i].Level == rankLevel)
                {
                    result = rankType == LeaderType.NavalCommander ? ranks[i].Naval : ranks[i].Ground;
                    return;
                }
            }
        });

        return result;
    }

    /// <summary>
    /// Takes the id of the first race that ForEach visits having both RaceComponent and
    /// FactionRankProfileComponent. The result is 0 when no such race exists.
    /// </summary>
    internal static long ResolvePlayerRaceId(IWorld world)
    {
        long raceId = 0;
        world.ForEach<RaceComponent, FactionRankProfileComponent>((rid, ref _, ref __) =>
        {
            if (raceId == 0)
            {
                raceId = rid.Id;
            }
        });
        return raceId;
    }

    /// <summary>
    /// Prefers a non-blank specialization field from ResearchSpecializationComponent. It then uses
    /// the skills' research area as named by RankHelper, and returns an empty string when the
    /// entity has neither component.
    /// </summary>
    internal static string ResolveScientistResearchArea(IEntityRef entity)
    {
        if (entity.Has<ResearchSpecializationComponent>())
        {
            var speciality = entity.Get<ResearchSpecializationComponent>();
            var specialityName = speciality.Field.ToString();
            if (!string.IsNullOrWhiteSpace(specialityName))
            {
                return specialityName;
            }
        }

        if (entity.Has<LeaderSkillsComponent>())
        {
            return RankHelper.GetResearchCategoryName(entity.Get<LeaderSkillsComponent>().ResearchArea);
        }

        return string.Empty;
    }

    /// <summary>
    /// Label order: a scientist's running project name, then for assigned leaders the Academy
    /// Commandant form, the target's own AssignmentName, the ship class name for a ship target, the
    /// assignment type text, and finally "Assigned". "Unassigned" is returned for a missing leader,
    /// a missing assignment component or an Invalid current assignment. ResolveAssignmentHint
    /// compares against that exact string.
    /// </summary>
    internal static string ResolveCurrentAssignmentLabel(IWorld world, EntityId leaderId)
    {
        var entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<LeaderComponent>())
        {
            return "Unassigned";
        }

        var leader = entity.Get<LeaderComponent>();
        // A scientist without a running project falls through to the ordinary assignment checks
        // below.
        if (leader.Type == LeaderType.Scientist)
        {
            var scientistProject = FindScientistProjectAssignment(world, leaderId);
            if (scientistProject != EntityId.Invalid)
            {
                var projEntity = world.GetEntity(scientistProject);
                if (projEntity is not null && projEntity.Has<ResearchProjectAssignment>())
                {
                    return ResolveResearchProjectName(projEntity.Get<ResearchProjectAssignment>());
                }
            }
        }

        if (!entity.Has<LeaderAssignmentComponent>())
        {
            return "Unassigned";
        }

        var assign = entity.Get<LeaderAssignmentComponent>();
        if (assign.CurrentAssignment == EntityId.Invalid)
        {
            return "Unassigned";
        }

        var assignCat = assign.AssignmentType.ToString();
        // Compared case-insensitively against the assignment type's text. The current assignment
        // is then named as a colony, with "Colony" as the fallback name.
        if (string.Equals(assignCat, "Academy Commandant", StringComparison.OrdinalIgnoreCase))
        {
            var colonyName = ResolveEntityName(world, LeadersUiEntityIdCodec.NormalizeEntityId(assign.CurrentAssignment), "Colony");
            return $"Academy Commandant: {colonyName}";
        }

        var targetEntity = world.GetEntity(assign.CurrentAssignment);
        if (targetEntity is not null && targetEntity.Has<LeaderAssignmentTargetComponent>())
        {
            var target = targetEntity.Get<LeaderAssignmentTargetComponent>();
            var tName = target.AssignmentName.ToString();
            if (!string.IsNullOrWhiteSpace(tName))
            {
                return tName;
            }
        }

        // For ship targets, the ShipClassRef id is turned into an EntityId with 0 as its second
        // argument, and the class entity's ClassName is shown.
        if (targetEntity is not null
            && targetEntity.Has<Torlavan4X.Core.Features.Ship.Components.ShipInstance>()
            && targetEntity.Has<Torlavan4X.Core.Features.Ship.Components.ShipClassRef>())
        {
            var classRef = targetEntity.Get<Torlavan4X.Core.Features.Ship.Components.ShipClassRef>();
            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
            if (classEntity is not null
                && classEntity.Has<Torlavan4X.Core.Features.ClassDesign.Components.ShipClass>())
            {
                return classEntity.Get<Torlavan4X.Core.Features.ClassDesign.Components.ShipClass>().ClassName.ToString();
            }
        }

        if (!string.IsNullOrWhiteSpace(assignCat))
        {
            return assignCat;
        }

        return "Assigned";
    }

    /// <summary>
    /// Returns the constant ResearchProjectAssignmentCategory for a scientist with a running
    /// project. Otherwise it returns the assignment type text, or an empty string when there is no
    /// leader, no assignment component or blank type text.
    /// </summary>
    internal static string ResolveAssignmentCategory(IWorld world, EntityId leaderId)
    {
        var entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<LeaderComponent>())
        {
            return string.Empty;
        }

        var leader = entity.Get<LeaderComponent>();
        if (leader.Type == LeaderType.Scientist)
        {
            var scientistProject = FindScientistProjectAssignment(world, leaderId);
            if (scientistProject != EntityId.Invalid)
            {
                return ResearchProjectAssignmentCategory;
            }
        }
        
        if (!entity.Has<LeaderAssignmentComponent>())
        {
            return string.Empty;
        }

        var assign = entity.Get<LeaderAssignmentComponent>();
        var category = assign.AssignmentType.ToString();
        if (!string.IsNullOrWhiteSpace(category))
        {
            return category;
        }

        return string.Empty;
    }

    /// <summary>
    /// Percentage bonuses are stored as multipliers. For example, 1.25 becomes +25 shown to one
    /// decimal with "%". A value of 1.0 becomes 0 and still gets "+", while 0.9 gives -10 with no
    /// added prefix. Other bonuses are shown as the raw value to two decimals.
    /// </summary>
    internal static string FormatBonusValue(int categoryId, float value)
    {
        if (LeaderBonusTypeRegistry.IsPercentage(categoryId))
        {
            var pct = (value - 1f) * 100f;
            var pfx = pct >= 0f ? "+" : string.Empty;
            return pfx + FormatHelper.FormatDecimal(pct, 1) + "%";
        }

        return FormatHelper.FormatDecimal(value, 2);
    }

    /// <summary>
    /// Uses the target's own non-blank AssignmentName. Otherwise it names the target entity, with
    /// the category text as the fallback.
    /// </summary>
    internal static string ResolveAssignmentName(IWorld world, EntityId targetId, in LeaderAssignmentTargetComponent target)
    {
        var name = target.AssignmentName.ToString();
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return ResolveEntityName(world, targetId, target.AssignmentCategory.ToString());
    }

    /// <summary>
    /// Only colony and research project targets are resolved to a star system name through
    /// FleetFactory. Every other category, and any target whose system id comes back Invalid,
    /// returns the category string itself.
    /// </summary>
    internal static string ResolveTargetLocation(IWorld world, EntityId targetId, string assignmentCategory)
    {
        if (string.Equals(assignmentCategory, "Colony", StringComparison.OrdinalIgnoreCase)
            || string.Equals(assignmentCategory, ResearchProjectAssignmentCategory, StringComparison.OrdinalIgnoreCase))
        {
            var normalized = LeadersUiEntityIdCodec.NormalizeEntityId(targetId);
            var systemId = FleetFactory.ResolveSystemEntityId(world, normalized);
            if (systemId != EntityId.Invalid)
            {
                return ResolveEntityName(world, systemId, "System");
            }
        }

        return assignmentCategory;
    }

    /// <summary>
    /// Prefers the technology id text, then the research field text, and finally the literal
    /// "Research Project".
    /// </summary>
    internal static string ResolveResearchProjectName(in ResearchProjectAssignment project)
    {
        var projectName = project.TechnologyId.ToString();
        if (!string.IsNullOrWhiteSpace(projectName))
        {
            return projectName;
        }

        var field = project.Field.ToString();
        if (!string.IsNullOrWhiteSpace(field))
        {
            return field;
        }

        return "Research Project";
    }

    /// <summary>
    /// An unresolvable colony id yields "Colony". A resolvable one is named by ResolveEntityName,
    /// with "Colony" as its fallback.
    /// </summary>
    internal static string ResolveResearchProjectLocation(IWorld world, EntityId colonyId)
    {
        var colony = world.GetEntity(colonyId);
        if (colony is not null)
        {
            return ResolveEntityName(colony, "Colony");
        }

        return "Colony";
    }

    /// <summary>
    /// Returns "none" for an Invalid id or a missing entity. Otherwise the name is resolved with
    /// "Leader" as the fallback.
    /// </summary>
    internal static string ResolveLeaderName(IWorld world, EntityId leaderId)
    {
        if (leaderId == EntityId.Invalid)
        {
            return "none";
        }

        var leader = world.GetEntity(leaderId);
        if (leader is null)
        {
            return "none";
        }

        return ResolveEntityName(leader, "Leader");
    }

    /// <summary>
    /// Guards the id and lookup before passing the entity to the overload below. An Invalid id or
    /// missing entity returns the fallback.
    /// </summary>
    internal static string ResolveEntityName(IWorld world, EntityId entityId, string fallback)
    {
        if (entityId == EntityId.Invalid)
        {
            return fallback;
        }

        var entity = world.GetEntity(entityId);
        if (entity is not null)
        {
            return ResolveEntityName(entity, fallback);
        }

        return fallback;
    }

    /// <summary>
    /// Name precedence: trimmed metadata name, then trimmed custom name, then the trimmed LeaderId
    /// text of a leader component. Blank values at each step fall through to the next one, and
    /// finally to the fallback.
    /// </summary>
    internal static string ResolveEntityName(IEntityRef entity, string fallback)
    {
        if (entity.Has<MetadataComponent>())
        {
            var metadataName = entity.Get<MetadataComponent>().Name.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(metadataName))
            {
                return metadataName;
            }
        }

        if (entity.Has<CustomNameComponent>())
        {
            var customName = entity.Get<CustomNameComponent>().CustomName.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(customName))
            {
                return customName;
            }
        }

        if (entity.Has<LeaderComponent>())
        {
            var leaderName = entity.Get<LeaderComponent>().LeaderId.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(leaderName))
            {
                return leaderName;
            }
        }

        return fallback;
    }

    /// <summary>
    /// A leader who is currently assigned gets a "Current assignment" line. Otherwise the hint
    /// counts targets. For example, targetCount 3 with selectedType "Colony" gives "3 colonies
    /// available.", and a blank type gives "3 assignment targets available."
    /// </summary>
    internal static string ResolveAssignmentHint(IWorld world, EntityId leaderId, string selectedType, int targetCount)
    {
        var current = ResolveCurrentAssignmentLabel(world, leaderId);
        var target = string.IsNullOrWhiteSpace(selectedType)
            ? "assignment targets"
            : FormatAssignmentCategory(selectedType);

        if (current != "Unassigned")
        {
            return $"Current assignment: {current}";
        }

        return $"{targetCount} {target.ToLowerInvariant()} available.";
    }

    /// <summary>
    /// Maps known categories to plural display names. An unknown category is returned unchanged,
    /// and ResolveAssignmentHint then lowercases it.
    /// </summary>
    internal static string FormatAssignmentCategory(string category) => category switch
    {
        ResearchProjectAssignmentCategory => "Research Projects",
        "Colony" => "Colonies",
        "Sector" => "Sectors",
        "Admin" => "Admin Commands",
        _ => category
    };

    /// <summary>
    /// Scientists always return their running project id, or Invalid, even when they also carry a
    /// LeaderAssignmentComponent. Other leaders return their normalized current assignment, which
    /// may itself be Invalid.
    /// </summary>
    internal static EntityId ResolveAssignedTargetId(IWorld world, EntityId leaderId)
    {
        var entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<LeaderComponent>())
        {
            return EntityId.Invalid;
        }

        var leader = entity.Get<LeaderComponent>();
        if (leader.Type == LeaderType.Scientist)
        {
            return FindScientistProjectAssignment(world, leaderId);
        }

        if (!entity.Has<LeaderAssignmentComponent>())
        {
            return EntityId.Invalid;
        }

        return LeadersUiEntityIdCodec.NormalizeEntityId(entity.Get<LeaderAssignmentComponent>().CurrentAssignment);
    }
}
