/*
 * Gives every race a root naval admin command, meaning a NavalAdminCommand with that race's id and
 * a parent id of 0, and keeps that command's defaults and leader assignment slot in repair. Update
 * first reads all races and picks each one's preferred home colony, then calls
 * EnsureRootAdminCommand once per race. That method reuses the first matching root command it
 * finds, or creates one carrying NavalAdminCommand, LeaderAssignmentTargetComponent and
 * MetadataComponent. Entity ids are compared with the generation set to 0, so ids that differ only
 * in generation match.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Ensures seeded races carry matching root admin commands and leader assignment metadata.
/// </summary>
[ModSystem(SystemGroup.Sim)]
[RunPhase(SystemRunPhase.Sim)]
public sealed class AdminCommandSeedingSystem : ISystem
{
    /// <summary>
    /// Creates or repairs the root admin command of every race.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        // Races are buffered here so the race query runs to the end before any admin entity is
        // created in the loop below.
        var races = new List<(EntityId RaceId, EntityId PreferredHomeColonyId)>();

        // Each race's preferred home colony is worked out during this pass, so the second loop
        // makes no colony queries of its own.
        world.ForEach(
            (EntityId raceId, ref RaceComponent _) =>
                races.Add((NormalizeEntityId(raceId), FindPreferredHomeColonyId(world, raceId))));

        for (int i = 0; i < races.Count; i++)
        {
            var (raceId, preferredHomeColonyId) = races[i];
            EnsureRootAdminCommand(world, raceId, preferredHomeColonyId);
        }
    }

    /// <summary>
    /// Creates or repairs a race's root admin command and its default leader assignment slot.
    /// </summary>
    /// <param name="world">The active world.</param>
    /// <param name="raceId">The race that owns the administrative command.</param>
    /// <param name="preferredHomeColonyId">Optional preferred home colony, usually the colony with the most naval headquarters.</param>
    /// <returns>The root admin command entity ID, or <see cref="EntityId.Invalid"/> when prerequisites are missing.</returns>
    internal static EntityId EnsureRootAdminCommand(
        IWorld world,
        EntityId raceId,
        EntityId preferredHomeColonyId = default)
    {
        // A race id of EntityId.Invalid stays Invalid after normalizing, so the method exits
        // before touching the world.
        var normalizedRaceId = NormalizeEntityId(raceId);
        if (normalizedRaceId == EntityId.Invalid)
            return EntityId.Invalid;

        var normalizedPreferredHomeColonyId = NormalizeEntityId(preferredHomeColonyId);
        // An existing root command is repaired and returned without checking that the race entity
        // still carries RaceComponent; only the create path below checks that.
        var existingAdminId = FindRootAdminCommand(world, normalizedRaceId);
        if (existingAdminId != EntityId.Invalid)
        {
            // When the caller gives no valid preferred colony, the first colony still owned by the
            // race is used. UpdateRootAdminDefaults only writes it if the command has no home
            // colony yet.
            UpdateRootAdminDefaults(
                world,
                existingAdminId,
                normalizedPreferredHomeColonyId != EntityId.Invalid
                    ? normalizedPreferredHomeColonyId
                    : FindHomeColonyId(world, normalizedRaceId));
            return existingAdminId;
        }

        var raceEntity = world.GetEntity(normalizedRaceId);
        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
            return EntityId.Invalid;

        var resolvedHomeColonyId = normalizedPreferredHomeColonyId != EntityId.Invalid
            ? normalizedPreferredHomeColonyId
            : FindHomeColonyId(world, normalizedRaceId);

        var raceName = raceEntity.Get<RaceComponent>().Name.ToString().Trim();
        // The trimmed race name is used when it has text; a blank name for race id 17 gives "Race
        // 17 Navy".
        var adminName = string.IsNullOrWhiteSpace(raceName)
            ? $"Race {normalizedRaceId.Id} Navy"
            : raceName + " Navy";
        var admin = world.CreateEntity();
        // Setting ParentAdminEntityId to 0 is what lets FindRootAdminCommand and
        // UpdateRootAdminDefaults treat this command as the root.
        admin.Set(new NavalAdminCommand
        {
            Name = adminName,
            AdminTypeId = 0,
            RaceEntityId = normalizedRaceId.Id,
            ParentAdminEntityId = 0,
            HomeColonyEntityId = resolvedHomeColonyId.Id,
            CommandPriority = 5,
            RequiredBonusId = 1,
            SecondaryBonusId = 28,
            TertiaryBonusId = 6,
            ExpandedInTree = true
        });
        // Names longer than 32 characters are cut for the assignment and metadata names, but
        // NavalAdminCommand.Name keeps the full text.
        admin.Set(new LeaderAssignmentTargetComponent
        {
            Requirement = LeaderAssignmentRequirement.None,
            CurrentLeader = default,
            AssignmentName = ToMetadataName(adminName),
            AssignmentCategory = "Admin"
        });
        admin.Set(new MetadataComponent
        {
            Name = ToMetadataName(adminName)
        });

        // The id is returned with its generation set to 0, in the same form FindRootAdminCommand
        // returns.
        return NormalizeEntityId(admin.Id);
    }

    /// <summary>
    /// Finds an existing root admin command for a race.
    /// </summary>
    internal static EntityId FindRootAdminCommand(IWorld world, EntityId raceId)
    {
        var normalizedRaceId = NormalizeEntityId(raceId);
        var result = EntityId.Invalid;
        world.ForEach(
            (EntityId adminId, ref NavalAdminCommand admin) =>
            {
                // Once a match is set, later admin commands are skipped, so if a race has several
                // root commands, the one seen first in iteration order is returned.
                if (result != EntityId.Invalid)
                    return;

                if (admin.RaceEntityId == normalizedRaceId.Id && admin.ParentAdminEntityId == 0)
                    result = NormalizeEntityId(adminId);
            });
        return result;
    }

    /// <summary>
    /// Finds the first colony still owned by the supplied race.
    /// </summary>
    internal static EntityId FindHomeColonyId(IWorld world, EntityId raceId)
    {
        var normalizedRaceId = NormalizeEntityId(raceId);
        var result = EntityId.Invalid;
        world.ForEach(
            (EntityId colonyId, ref ColonyComponent colony) =>
            {
                // The first owned colony in iteration order wins; Invalid is returned when the
                // race owns no colony.
                if (result == EntityId.Invalid && colony.OwnerRaceId == normalizedRaceId)
                    result = NormalizeEntityId(colonyId);
            });
        return result;
    }

    /// <summary>
    /// Chooses the best home colony for naval admin defaults.
    /// </summary>
    internal static EntityId FindPreferredHomeColonyId(IWorld world, EntityId raceId)
    {
        var normalizedRaceId = NormalizeEntityId(raceId);
        var bestColonyId = EntityId.Invalid;
        var bestNavalHqCount = 0;

        world.ForEach(
            (EntityId colonyId, ref ColonyComponent colony) =>
            {
                if (colony.OwnerRaceId != normalizedRaceId)
                    return;

                var colonyEntity = world.GetEntity(colonyId);
                if (colonyEntity is null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
                    return;

                var navalHqCount = colonyEntity.Get<ColonyIndustryCapacityComponent>().NavalHQCount;
                // Only a strictly larger count replaces the best, so ties keep the earlier colony,
                // and colonies with zero naval HQs are never chosen. For example, counts A=2, B=3,
                // C=3 give B.
                if (navalHqCount <= bestNavalHqCount)
                    return;

                bestNavalHqCount = navalHqCount;
                bestColonyId = NormalizeEntityId(colonyId);
            });

        if (bestColonyId != EntityId.Invalid)
            return bestColonyId;

        // Falls back to the first owned colony when no owned colony has industry capacity data
        // with at least one naval HQ.
        return FindHomeColonyId(world, normalizedRaceId);
    }

    private static void UpdateRootAdminDefaults(IWorld world, EntityId adminId, EntityId homeColonyId)
    {
        var adminEntity = world.GetEntity(adminId);
        if (adminEntity is null || !adminEntity.Has<NavalAdminCommand>())
            return;

        // The component is taken by reference, so the field writes below change the stored
        // component in place.
        ref var admin = ref adminEntity.Get<NavalAdminCommand>();
        if (homeColonyId != EntityId.Invalid && admin.HomeColonyEntityId == 0)
            admin.HomeColonyEntityId = homeColonyId.Id;

        // Priority 5 and tree expansion are restored only on a root command whose priority is
        // still 0; a nonzero priority is left as set.
        if (admin.ParentAdminEntityId == 0 && admin.CommandPriority == 0)
        {
            admin.CommandPriority = 5;
            admin.ExpandedInTree = true;
        }

        var existingCurrentLeader = adminEntity.Has<LeaderAssignmentTargetComponent>()
            ? adminEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader
            : default;
        // A current leader is kept only when its Id is positive; anything else is reset to
        // default.
        var updatedCurrentLeader = existingCurrentLeader.Id > 0 ? existingCurrentLeader : default;
        // The assignment slot is rewritten on every call, so its requirement, category and name
        // are reset from the admin's current name each time.
        adminEntity.Set(new LeaderAssignmentTargetComponent
        {
            Requirement = LeaderAssignmentRequirement.None,
            CurrentLeader = updatedCurrentLeader,
            AssignmentName = ToMetadataName(admin.Name.ToString()),
            AssignmentCategory = "Admin"
        });
    }

    /// <summary>
    /// Keeps only the numeric Id. For example, an id of 42 with generation 3 becomes 42 with
    /// generation 0.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);

    private static string ToMetadataName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // A 40-character name becomes its first 32 characters; a name that is null or only
        // whitespace becomes empty.
        return value.Length <= 32 ? value : value[..32];
    }
}
