/*
 * Tracks which leader holds which post: a leader's LeaderAssignmentComponent points at a target
 * entity, and the target's LeaderAssignmentTargetComponent points back through CurrentLeader, so
 * the assign and unassign paths update both ends together. Manual assignment runs through
 * TryAssignLeaderWithReason, TryAssignLeader or TryAssignToShip. Each checks the leader, and for
 * non-ship targets the target's requirement, then relieves whoever held either end, links the pair
 * and writes a history entry. The two automated passes gather open posts and free leaders of one
 * race, rank them, and hand each chosen pair to TryAssignToShip or TryAssignLeaderWithReason.
 * History and event entries are stamped with the time read from GameTimeComponent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Registered in the PreUpdate group, but its Update has an empty body; all behaviour lives in the
/// static methods, which callers invoke directly with the world.
/// </summary>
[ModSystem(SystemGroup.PreUpdate)]
public sealed class LeaderAssignmentSystem : ISystem
{
    /// <summary>
    /// Event id passed as the first argument of every WriteEvent call made by EmitAssignmentEvent.
    /// </summary>
    private const int EventCommanderUpdate = 40;

    public void Update(IWorld world, GameTime time)
    {
    }

    /// <summary>
    /// Assigns a leader to a target (colony/ship/sector/office) based on the leader's type and skills.
    /// </summary>
    public static (bool success, string reason) TryAssignLeaderWithReason(
        IWorld world,
        EntityId leaderId,
        EntityId targetId,
        string leaderName)
    {
        // Checks run in a fixed order and return at the first failure, so the reason always
        // describes the earliest broken rule. A missing entity, missing component or inactive
        // leader fails with a null reason, so callers must treat null as no message. The later
        // checks return a sentence that begins with leaderName.
        var leaderRef = world.GetEntity(leaderId);
        var targetRef = world.GetEntity(targetId);

        if (leaderRef is null || targetRef is null)
        {
            return (false, null);
        }

        if (!leaderRef.Has<LeaderComponent>() || !leaderRef.Has<LeaderAssignmentComponent>())
        {
            return (false, null);
        }

        if (!targetRef.Has<LeaderAssignmentTargetComponent>())
        {
            return (false, null);
        }

        ref var leader = ref leaderRef.Get<LeaderComponent>();
        ref var assignment = ref leaderRef.Get<LeaderAssignmentComponent>();
        ref var target = ref targetRef.Get<LeaderAssignmentTargetComponent>();

        if (!leader.IsActive)
        {
            return (false, null);
        }

        // Re-assigning a leader to their current post is refused before any requirement is
        // checked, so no history entry or event is written for a no-op.
        if (assignment.CurrentAssignment == targetId)
        {
            return (false, leaderName + " is already assigned to this role");
        }

        if (target.Requirement.RequiredType != leader.Type)
        {
            return (false, leaderName + " is not the correct commander type for this assignment");
        }

        // These checks treat a lower RankLevel as more senior: MinRank is the most junior level
        // allowed and MaxRank the most senior, each ignored when zero. Example: with MinRank 3,
        // RankLevel 4 fails as too junior and RankLevel 2 passes; with MaxRank 2, RankLevel 1
        // fails.
        if (target.Requirement.MinRank > 0 && leader.RankLevel > target.Requirement.MinRank)
        {
            return (false, leaderName + " is too junior for this assignment");
        }

        if (target.Requirement.MaxRank > 0 && leader.RankLevel < target.Requirement.MaxRank)
        {
            return (false, leaderName + " is not the required rank for this assignment");
        }

        // A positive MinAdminRating requires a LeaderSkillsComponent, so a leader without one
        // fails even if every other check passed. Unlike ValidateRequirements, this path does not
        // check RequiresSectorGovernor.
        if (target.Requirement.MinAdminRating > 0)
        {
            if (!leaderRef.Has<LeaderSkillsComponent>())
            {
                return (false, leaderName + " does not meet the admin rating requirement");
            }
            var skills = leaderRef.Get<LeaderSkillsComponent>();
            if (skills.AdministrationRating < target.Requirement.MinAdminRating)
            {
                return (false, "The Admin Rating of " + leaderName + " is too low for this assignment");
            }
        }

        // The leader's old post is cleared only once every requirement above has passed.
        if (HasAssignedEntity(assignment.CurrentAssignment))
        {
            // ClearCurrentAssignment clears the old target's back-pointer and resets the academy
            // record if that post was a commandant post. It also writes "Relieved of command" to
            // this leader's history, before the new "Assigned to" entry.
            ClearCurrentAssignment(world, leaderRef, ref assignment);
        }

        if (HasAssignedEntity(target.CurrentLeader))
        {
            // Only the incumbent's own assignment is reset here. The target's CurrentLeader is
            // left alone because it is overwritten with the new leader just below. If the
            // incumbent entity is gone or lacks an assignment component, the target is simply
            // taken over.
            var previousLeaderId = target.CurrentLeader;
            var previousLeaderRef = world.GetEntity(previousLeaderId);
            if (previousLeaderRef is not null && previousLeaderRef.Has<LeaderAssignmentComponent>())
            {
                ref var prevAssignment = ref previousLeaderRef.Get<LeaderAssignmentComponent>();
                prevAssignment.CurrentAssignment = EntityId.Invalid;
                prevAssignment.AssignmentType = string.Empty;
                AddHistoryEntry(world, previousLeaderId, "Relieved of command");
            }
        }

        // Both ends of the link are written together, so the leader's CurrentAssignment and the
        // target's CurrentLeader mirror each other. AssignmentDurationSeconds restarts at zero for
        // the new post.
        target.CurrentLeader = leaderId;
        assignment.CurrentAssignment = targetId;
        assignment.AssignmentType = target.AssignmentCategory;
        assignment.AssignmentDurationSeconds = 0;

        // History and event text use AssignmentName when it is not blank and fall back to
        // AssignmentCategory. For example, an empty name with category "Ship" gives "Assigned to
        // Ship".
        var hireText = !string.IsNullOrWhiteSpace(target.AssignmentName.ToString())
            ? target.AssignmentName.ToString()
            : target.AssignmentCategory.ToString();
        AddHistoryEntry(world, leaderId, "Assigned to " + hireText);
        // The race for the event is looked up after the link is written, so ResolveRaceId already
        // sees the new leader as the target's CurrentLeader.
        var raceId = ResolveRaceId(world, targetId);
        EmitAssignmentEvent(world, leaderId, leaderName + " assigned as " + hireText, raceId);

        return (true, null);
    }

    /// <summary>
    /// Assigns a commander to a specific ship.
    /// Since ships don't carry LeaderAssignmentTargetComponent, this sets the
    /// assignment directly on the commander rather than using the target lookup.
    /// </summary>
    public static (bool success, string reason) TryAssignToShip(
        IWorld world,
        EntityId leaderId,
        EntityId shipId,
        string leaderName)
    {
        // Ships are accepted by their ShipInstance component instead of a target requirement, so
        // no type, rank or rating check is made. Only existence, the leader components, IsActive
        // and a repeat assignment are tested.
        var leaderRef = world.GetEntity(leaderId);
        var shipRef = world.GetEntity(shipId);

        if (leaderRef is null || shipRef is null)
        {
            return (false, null);
        }

        if (!leaderRef.Has<LeaderComponent>() || !leaderRef.Has<LeaderAssignmentComponent>())
        {
            return (false, null);
        }

        if (!shipRef.Has<ShipInstance>())
        {
            return (false, null);
        }

        ref var leader = ref leaderRef.Get<LeaderComponent>();
        ref var assignment = ref leaderRef.Get<LeaderAssignmentComponent>();

        if (!leader.IsActive)
        {
            return (false, null);
        }

        if (assignment.CurrentAssignment == shipId)
        {
            return (false, leaderName + " is already assigned to this ship");
        }

        // The commander's previous post is released first through ClearCurrentAssignment. A
        // commander moving between ships therefore leaves the old ship's CurrentLeader invalid and
        // gets a "Relieved of command" history entry.
        if (HasAssignedEntity(assignment.CurrentAssignment))
        {
            ClearCurrentAssignment(world, leaderRef, ref assignment);
        }

        // Check if another commander is currently on this ship and remove them
        world.ForEach<LeaderAssignmentComponent>((otherId, ref otherAssignment) =>
        {
            // The scan covers every entity with a LeaderAssignmentComponent, not only naval
            // commanders, and relieves each one whose assignment points at this ship except the
            // leader being assigned. Their AssignmentDurationSeconds is left unchanged.
            if (otherAssignment.CurrentAssignment == shipId && otherId != leaderId)
            {
                otherAssignment.CurrentAssignment = EntityId.Invalid;
                otherAssignment.AssignmentType = string.Empty;
                AddHistoryEntry(world, otherId, "Relieved of command");
            }
        });

        // Set the commander's assignment to point at the ship
        assignment.CurrentAssignment = shipId;
        // The type is the literal "Ship", which matches neither exception string in
        // UnassignAllNavalCommanders, so ship commanders of the race are included in that bulk
        // reset.
        assignment.AssignmentType = "Ship";
        assignment.AssignmentDurationSeconds = 0;

        // Also set the ship's LeaderAssignmentTargetComponent, adding one if it doesn't have one
        if (!shipRef.Has<LeaderAssignmentTargetComponent>())
        {
            // A ship that has never had a leader gets a new target component with a default name
            // and default Requirement. On later assignments only CurrentLeader is updated, and the
            // rest of the component is kept.
            shipRef.Set(new LeaderAssignmentTargetComponent
            {
                CurrentLeader = leaderId,
                AssignmentCategory = "Ship",
                AssignmentName = default
            });
        }
        else
        {
            ref var shipTarget = ref shipRef.Get<LeaderAssignmentTargetComponent>();
            shipTarget.CurrentLeader = leaderId;
        }

        // The display name falls back to the plain word "ship" when the ship has no ShipClassRef
        // or the referenced class entity lacks a ShipClass.
        var shipClassName = "ship";
        if (shipRef.Has<ShipClassRef>())
        {
            var classRef = shipRef.Get<ShipClassRef>();
            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId));
            if (classEntity is not null && classEntity.Has<ClassDesign.Components.ShipClass>())
            {
                shipClassName = classEntity.Get<ClassDesign.Components.ShipClass>().ClassName.ToString();
            }
        }

        AddHistoryEntry(world, leaderId, "Assigned to " + shipClassName);

        // The event's race comes straight from ShipInstance.RaceEntityId rather than from
        // ResolveRaceId, since the ship carries its owner directly.
        var shipRaceId = EntityId.Invalid;
        if (shipRef.Has<ShipInstance>())
        {
            var shipInst = shipRef.Get<ShipInstance>();
            shipRaceId = new EntityId(shipInst.RaceEntityId);
        }
        EmitAssignmentEvent(world, leaderId, leaderName + " assigned as Commanding Officer of " + shipClassName, shipRaceId);

        return (true, null);
    }

    /// <summary>
    /// Assigns a leader to a target (colony/ship/sector/office) based on the leader's type and skills.
    /// </summary>
    public static bool TryAssignLeader(IWorld world, EntityId leaderId, EntityId targetId)
    {
        // Returns only a bool and writes a history entry but no event log entry. Validation goes
        // through ValidateRequirements, which unlike TryAssignLeaderWithReason also checks
        // RequiresSectorGovernor.
        var leaderRef = world.GetEntity(leaderId);
        var targetRef = world.GetEntity(targetId);

        if (leaderRef is null || targetRef is null)
        {
            return false;
        }

        if (!leaderRef.Has<LeaderComponent>() || !leaderRef.Has<LeaderAssignmentComponent>())
        {
            return false;
        }

        if (!targetRef.Has<LeaderAssignmentTargetComponent>())
        {
            return false;
        }

        ref var leader = ref leaderRef.Get<LeaderComponent>();
        ref var assignment = ref leaderRef.Get<LeaderAssignmentComponent>();
        ref var target = ref targetRef.Get<LeaderAssignmentTargetComponent>();

        if (!leader.IsActive)
        {
            return false;
        }

        // Validate requirements
        if (!ValidateRequirements(world, leaderId, target.Requirement))
        {
            return false;
        }

        // Unassign existing leader if any
        if (HasAssignedEntity(target.CurrentLeader))
        {
            // The incumbent is relieved through UnassignLeader, which clears the target's
            // CurrentLeader and the incumbent's assignment and writes the incumbent's history
            // entry. The target's CurrentLeader is set again below.
            UnassignLeader(world, target.CurrentLeader);
        }

        // Clear current assignment if any
        if (HasAssignedEntity(assignment.CurrentAssignment))
        {
            // Only the old target's back-pointer is cleared here, and the leader's own fields are
            // overwritten just below. So in this path the leader gets no "Relieved of command"
            // entry, and no academy commandant record is reset as ClearCurrentAssignment does.
            var currentTargetId = assignment.CurrentAssignment;
            var currentTargetRef = world.GetEntity(currentTargetId);
            if (currentTargetRef is not null && currentTargetRef.Has<LeaderAssignmentTargetComponent>())
            {
                ref var currentTarget = ref currentTargetRef.Get<LeaderAssignmentTargetComponent>();
                currentTarget.CurrentLeader = EntityId.Invalid;
            }
        }

        // Assign new role
        target.CurrentLeader = leaderId;
        assignment.CurrentAssignment = targetId;
        assignment.AssignmentType = target.AssignmentCategory;
        assignment.AssignmentDurationSeconds = 0;

        var hireText = !string.IsNullOrWhiteSpace(target.AssignmentName.ToString())
            ? target.AssignmentName.ToString()
            : target.AssignmentCategory.ToString();
        AddHistoryEntry(world, leaderId, "Assigned to " + hireText);

        return true;
    }

    /// <summary>
    /// Removes a leader from their current assignment.
    /// </summary>
    public static bool UnassignLeader(IWorld world, EntityId leaderId)
    {
        // Returns false without changes when the leader is missing, lacks an assignment component
        // or holds no post. On success, the target's back-pointer is cleared only if the target
        // still exists with a LeaderAssignmentTargetComponent, while the leader side is reset
        // either way.
        var leaderRef = world.GetEntity(leaderId);
        if (leaderRef is null)
        {
            return false;
        }

        if (!leaderRef.Has<LeaderAssignmentComponent>())
        {
            return false;
        }

        ref var assignment = ref leaderRef.Get<LeaderAssignmentComponent>();

        if (!HasAssignedEntity(assignment.CurrentAssignment))
        {
            return false;
        }

        var targetId = assignment.CurrentAssignment;
        var targetRef = world.GetEntity(targetId);
        if (targetRef is not null && targetRef.Has<LeaderAssignmentTargetComponent>())
        {
            ref var target = ref targetRef.Get<LeaderAssignmentTargetComponent>();
            target.CurrentLeader = EntityId.Invalid;
        }

        assignment.CurrentAssignment = EntityId.Invalid;
        assignment.AssignmentType = string.Empty;
        assignment.AssignmentDurationSeconds = 0;

        AddHistoryEntry(world, leaderId, "Relieved of command");

        return true;
    }

    /// <summary>
    /// Validates if a leader can be assigned to a target based on requirements.
    /// </summary>
    private static bool ValidateRequirements(IWorld world, EntityId leaderId, LeaderAssignmentRequirement requirement)
    {
        // Checks run in the order type, MinRank, MaxRank, admin rating, sector governor, and
        // return false at the first failure. Zero limits are skipped, and both skill checks fail
        // when the leader has no LeaderSkillsComponent. Example: with RequiresSectorGovernor set,
        // a leader whose IsSectorGovernor is false fails even with a high AdministrationRating.
        var leaderRef = world.GetEntity(leaderId);
        if (leaderRef is null)
        {
            return false;
        }

        // Check type match
        if (!leaderRef.Has<LeaderComponent>())
        {
            return false;
        }

        ref var leader = ref leaderRef.Get<LeaderComponent>();
        if (leader.Type != requirement.RequiredType)
        {
            return false;
        }

        // Check minimum rank
        if (requirement.MinRank > 0 && leader.RankLevel > requirement.MinRank)
        {
            return false;
        }

        // Check maximum rank
        if (requirement.MaxRank > 0 && leader.RankLevel < requirement.MaxRank)
        {
            return false;
        }

        // Check admin rating
        if (requirement.MinAdminRating > 0)
        {
            if (!leaderRef.Has<LeaderSkillsComponent>())
            {
                return false;
            }
            var skills = leaderRef.Get<LeaderSkillsComponent>();
            if (skills.AdministrationRating < requirement.MinAdminRating)
            {
                return false;
            }
        }

        // Check sector governor preference
        if (requirement.RequiresSectorGovernor)
        {
            if (!leaderRef.Has<LeaderSkillsComponent>())
            {
                return false;
            }
            var skills = leaderRef.Get<LeaderSkillsComponent>();
            if (!skills.IsSectorGovernor)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks if a leader can be assigned to a target (validation only).
    /// </summary>
    public static bool CanAssignTo(IWorld world, EntityId leaderId, EntityId targetId)
    {
        // A preview check that changes nothing. It needs only LeaderComponent on the leader, not
        // LeaderAssignmentComponent, and it does not reject a target the leader already holds or
        // one held by someone else.
        var leaderRef = world.GetEntity(leaderId);
        var targetRef = world.GetEntity(targetId);

        if (leaderRef is null || targetRef is null)
        {
            return false;
        }

        if (!leaderRef.Has<LeaderComponent>())
        {
            return false;
        }

        if (!targetRef.Has<LeaderAssignmentTargetComponent>())
        {
            return false;
        }

        ref var leader = ref leaderRef.Get<LeaderComponent>();
        ref var target = ref targetRef.Get<LeaderAssignmentTargetComponent>();

        if (!leader.IsActive)
        {
            return false;
        }

        return ValidateRequirements(world, leaderId, target.Requirement);
    }

    /// <summary>
    /// Gets the assignment for a leader.
    /// </summary>
    public static EntityId GetLeaderAssignment(IWorld world, EntityId leaderId)
    {
        // A missing leader, or one without the component, yields EntityId.Invalid, the same value
        // an unassigned leader holds after UnassignLeader.
        var leaderRef = world.GetEntity(leaderId);
        if (leaderRef is null)
        {
            return EntityId.Invalid;
        }

        if (!leaderRef.Has<LeaderAssignmentComponent>())
        {
            return EntityId.Invalid;
        }

        ref var assignment = ref leaderRef.Get<LeaderAssignmentComponent>();
        return assignment.CurrentAssignment;
    }

    /// <summary>
    /// An id counts as assigned only when it is neither EntityId.Invalid nor has Id 0, so a
    /// default-initialised EntityId is treated as empty as well.
    /// </summary>
    private static bool HasAssignedEntity(EntityId entityId)
    {
        return entityId != EntityId.Invalid && entityId.Id != 0;
    }

    private static EntityId ResolveRaceId(IWorld world, EntityId targetId)
    {
        // A colony gives its OwnerRaceId directly. For other targets, the code follows the
        // target's current leader to that leader's CurrentAssignment and takes its OwnerRaceId if
        // that entity is a colony. Every other case yields EntityId.Invalid.
        var targetRef = world.GetEntity(targetId);
        if (targetRef is null)
        {
            return EntityId.Invalid;
        }

        if (targetRef.Has<ColonyComponent>())
        {
            var colony = targetRef.Get<ColonyComponent>();
            return colony.OwnerRaceId;
        }

        if (targetRef.Has<LeaderAssignmentTargetComponent>())
        {
            var target = targetRef.Get<LeaderAssignmentTargetComponent>();
            var adminLeaderId = target.CurrentLeader;
            if (HasAssignedEntity(adminLeaderId))
            {
                var adminRef = world.GetEntity(adminLeaderId);
                if (adminRef is not null && adminRef.Has<LeaderAssignmentComponent>())
                {
                    var adminAssignment = adminRef.Get<LeaderAssignmentComponent>();
                    var colonyId = adminAssignment.CurrentAssignment;
                    if (HasAssignedEntity(colonyId))
                    {
                        var colonyRef = world.GetEntity(colonyId);
                        if (colonyRef is not null && colonyRef.Has<ColonyComponent>())
                        {
                            var colony = colonyRef.Get<ColonyComponent>();
                            return colony.OwnerRaceId;
                        }
                    }
                }
            }
        }

        return EntityId.Invalid;
    }

    private static void ClearCurrentAssignment(IWorld world, IEntityRef leaderEntity, ref LeaderAssignmentComponent assignment)
    {
        // Works on the caller's ref, so the caller's copy of the component is reset as well, and
        // then stores it back with Set. The old target's CurrentLeader is cleared when that target
        // still exists.
        var currentTargetId = assignment.CurrentAssignment;
        var currentTargetRef = world.GetEntity(currentTargetId);
        if (currentTargetRef is not null && currentTargetRef.Has<LeaderAssignmentTargetComponent>())
        {
            ref var currentTarget = ref currentTargetRef.Get<LeaderAssignmentTargetComponent>();
            currentTarget.CurrentLeader = EntityId.Invalid;
        }

        // For a commandant post, matched by AssignmentType case-insensitively, the colony's
        // ColonyAcademyComponent is reset to no commandant with type NavalCommander and stored
        // with Set. This check must run before AssignmentType is emptied below.
        if (string.Equals(assignment.AssignmentType.ToString(), "Academy Commandant", StringComparison.OrdinalIgnoreCase)
            && currentTargetRef is not null
            && currentTargetRef.Has<Academy.Components.ColonyAcademyComponent>())
        {
            ref var academy = ref currentTargetRef.Get<Academy.Components.ColonyAcademyComponent>();
            academy.CommandantId = EntityId.Invalid;
            academy.CommandantType = LeaderType.NavalCommander;
            currentTargetRef.Set(academy);
        }

        assignment.CurrentAssignment = EntityId.Invalid;
        assignment.AssignmentType = string.Empty;
        assignment.AssignmentDurationSeconds = 0;
        leaderEntity.Set(assignment);
        AddHistoryEntry(world, leaderEntity.Id, "Relieved of command");
    }

    private static void AddHistoryEntry(IWorld world, EntityId leaderId, string eventText)
    {
        // Reads the game clock by visiting every GameTimeComponent; the last one visited wins, and
        // the time stays 0 when none exists.
        var gameTime = 0d;
        world.ForEach<GameTimeComponent>((id, ref gt) => gameTime = gt.TotalTime);
        LeaderInitializationHelper.AddHistoryEntry(world, leaderId, gameTime, eventText);
    }

    private static void EmitAssignmentEvent(IWorld world, EntityId leaderId, string message, EntityId raceId)
    {
        var gameTime = 0d;
        world.ForEach<GameTimeComponent>((id, ref gt) => gameTime = gt.TotalTime);
        // Nothing is written when EventLogFeature.System is null. Every assignment event is filed
        // under EventCategory.Commander with the given race and leader, invalid ids and zeros in
        // the other slots, and the current game time.
        EventLogFeature.System?.WriteEvent(
            EventCommanderUpdate,
            message,
            raceId,
            EntityId.Invalid,
            EntityId.Invalid,
            leaderId,
            0,
            0,
            EventCategory.Commander,
            false,
            gameTime);
    }

    private static string GetLeaderDisplayName(IWorld world, EntityId leaderId)
    {
        var leaderRef = world.GetEntity(leaderId);
        if (leaderRef is null)
        {
            return "Commander";
        }
        if (leaderRef.Has<CustomNameComponent>())
        {
            return leaderRef.Get<CustomNameComponent>().CustomName.ToString();
        }
        if (leaderRef.Has<MetadataComponent>())
        {
            return leaderRef.Get<MetadataComponent>().Name.ToString();
        }
        return "Commander";
    }

    /// <summary>
    /// Unassigns all active, assigned naval commanders, setting them back to free.
    /// Academy commandants and naval admin commanders are kept.
    /// </summary>
    public static int UnassignAllNavalCommanders(IWorld world, long raceId)
    {
        // Counts each commander it relieves. Only active NavalCommander leaders whose post belongs
        // to raceId are relieved. "Academy Commandant" and "Naval Admin Commands" holders are kept
        // whatever their race.
        int count = 0;
        world.ForEach<LeaderComponent, LeaderAssignmentComponent>((leaderId, ref leader, ref assignment) =>
        {
            if (!leader.IsActive) return;
            if (leader.Type != LeaderType.NavalCommander) return;

            // Skip academy-assigned commandants
            var assignType = assignment.AssignmentType.ToString();
            if (string.Equals(assignType, "Academy Commandant", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(assignType, "Naval Admin Commands", StringComparison.OrdinalIgnoreCase)) return;

            if (!HasAssignedEntity(assignment.CurrentAssignment)) return;

            // A ship post is matched by ShipInstance.RaceEntityId, and other posts by the Id from
            // ResolveRaceId. Example: with raceId 7, a commander on a race-7 ship is relieved and
            // one on a race-8 ship is kept.
            var postRef = world.GetEntity(assignment.CurrentAssignment);
            long postRaceId = postRef is not null && postRef.Has<ShipInstance>()
                ? postRef.Get<ShipInstance>().RaceEntityId
                : ResolveRaceId(world, assignment.CurrentAssignment).Id;
            if (postRaceId != raceId) return;

            UnassignLeader(world, leaderId);
            count++;
        });
        return count;
    }

    /// <summary>
    /// Automated naval assignment algorithm for a single race.
    /// Ships are grouped by the rank their size calls for; each ship gets the free commander
    /// of suitable rank with the best bonus for the ship's role.
    /// </summary>
    public static int RunAutomatedNavalAssignment(IWorld world, long raceId, bool reassignAll = false)
    {
        // Reset assignments if requested
        if (reassignAll)
        {
            // With reassignAll, eligible commanders of the race are freed first. The ship list
            // below then keeps ships that had commanders, and those commanders rejoin the free
            // pool.
            UnassignAllNavalCommanders(world, raceId);
        }

        // Collect all non-commercial, non-fighter ships
        var ships = new List<(EntityId shipId, int rank, int primaryRole, int cmdPriority)>();
        world.ForEach<ShipInstance, ShipClassRef>((shipId, ref ship, ref classRef) =>
        {
            // Keeps only surviving ships of this race whose class entity resolves to a ShipClass
            // that is neither commercial nor fighter. Each kept ship records the rank its size
            // calls for, its class MainFunction and its CommanderPriority.
            if (ship.Destroyed) return;
            if (ship.RaceEntityId != raceId) return;

            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId));
            if (classEntity is null) return;
            if (!classEntity.Has<ClassDesign.Components.ShipClass>()) return;
            ref var sc = ref classEntity.Get<ClassDesign.Components.ShipClass>();
            if (sc.Commercial || sc.FighterClass) return;

            int estimatedRank = EstimateRankFromSize(sc.TotalSize, sc.SeniorCO);
            ships.Add((shipId, estimatedRank, sc.MainFunction, sc.CommanderPriority));
        });

        if (ships.Count == 0) return 0;

        // Remove already-assigned ships if not reassigning
        if (!reassignAll)
        {
            // Without reassignAll, ships already pointed at by an active naval commander are
            // dropped. The set holds the raw Ids of all such posts, ships or not.
            var assignedShipIds = new HashSet<long>();
            world.ForEach<LeaderComponent, LeaderAssignmentComponent>((id, ref leader, ref asg) =>
            {
                if (!leader.IsActive) return;
                if (leader.Type != LeaderType.NavalCommander) return;
                if (HasAssignedEntity(asg.CurrentAssignment))
                {
                    assignedShipIds.Add(asg.CurrentAssignment.Id);
                }
            });
            ships.RemoveAll(s => assignedShipIds.Contains(s.shipId.Id));
        }

        if (ships.Count == 0) return 0;

        // Sort ships by commander priority, then most senior rank first.
        ships.Sort((a, b) =>
        {
            // Sorts ascending by CommanderPriority, so lower values come first, then by ascending
            // rank number, which puts senior ranks first. GroupBy keeps this order inside each
            // rank group, so within a group the lower priority values are served first.
            int priorityCompare = a.cmdPriority.CompareTo(b.cmdPriority);
            if (priorityCompare != 0) return priorityCompare;
            return a.rank.CompareTo(b.rank);
        });

        // Collect all free (unassigned) naval commanders
        var freeCommanders = new List<(EntityId leaderId, int rank, float score)>();
        // The free pool holds active, unassigned NavalCommander leaders for which
        // NpcResearchDecisionSystem.IsScientistOfRace returns true for this race.
        world.ForEach<LeaderComponent, LeaderAssignmentComponent>((leaderId, ref leader, ref assignment) =>
        {
            if (!leader.IsActive) return;
            if (leader.Type != LeaderType.NavalCommander) return;
            if (HasAssignedEntity(assignment.CurrentAssignment)) return;
            if (!Npc.Systems.NpcResearchDecisionSystem.IsScientistOfRace(world, leaderId, new EntityId(raceId))) return;

            freeCommanders.Add((leaderId, leader.RankLevel, 0f));
        });

        // With no free commanders nothing can be assigned, so the method returns 0 before
        // grouping.
        if (freeCommanders.Count == 0) return 0;

        int assignedCount = 0;
        int tankerLimit = 2;

        // Process ships grouped by required rank, most senior first
        foreach (var rankGroup in ships
            .GroupBy(s => s.rank)
            .OrderBy(g => g.Key))
        {
            // Groups are visited in ascending rank number, so all rank-2 ships come before rank-3
            // ships and the most senior posts pick from the pool first.
            int groupRank = rankGroup.Key;
            var shipsInGroup = rankGroup.ToList();
            // Only part of each group is staffed. A group of two or more takes Count / tankerLimit
            // ships by integer division, and a one-ship group takes its ship. Example: 5 ships
            // give 2 assignments, 2 give 1, 1 gives 1, always the first ships in sorted order.
            int maxForGroup = shipsInGroup.Count >= 2 ? shipsInGroup.Count / tankerLimit : shipsInGroup.Count;

            foreach (var (shipId, rank, primaryRole, cmdPriority) in shipsInGroup.Take(maxForGroup))
            {
                int bestCommanderIndex = -1;
                float bestScore = float.MinValue;

                for (int ci = 0; ci < freeCommanders.Count; ci++)
                {
                    var cmd = freeCommanders[ci];
                    // In this first pass, a commander whose rank number exceeds the group's, so
                    // more junior than the ship calls for, is skipped. Score is the bonus in the
                    // category ShipRoleBonusMapping maps MainFunction to, plus a tenth of the
                    // bonus in category 14. Example: role bonus 1.2 and category-14 bonus 3 give
                    // 1.5. Ties keep the earliest commander in the pool.
                    if (cmd.rank > groupRank) continue;

                    float roleBonus = LeaderBonusLookup.GetBonus(world, cmd.leaderId, ShipRoleBonusMapping.GetPrimaryBonusCategory(primaryRole));
                    float tacticalSkill = LeaderBonusLookup.GetBonus(world, cmd.leaderId, 14);
                    float score = roleBonus + tacticalSkill * 0.1f;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestCommanderIndex = ci;
                    }
                }

                // When no commander of suitable rank exists, the same score is recomputed over the
                // whole pool with no rank limit, so a more junior commander is used rather than
                // leaving the ship empty.
                if (bestCommanderIndex < 0)
                {
                    for (int ci = 0; ci < freeCommanders.Count; ci++)
                    {
                        var cmd = freeCommanders[ci];
                        float roleBonus = LeaderBonusLookup.GetBonus(world, cmd.leaderId, ShipRoleBonusMapping.GetPrimaryBonusCategory(primaryRole));
                        float tacticalSkill = LeaderBonusLookup.GetBonus(world, cmd.leaderId, 14);
                        float score = roleBonus + tacticalSkill * 0.1f;

                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestCommanderIndex = ci;
                        }
                    }
                }

                if (bestCommanderIndex < 0) continue;

                var chosen = freeCommanders[bestCommanderIndex];
                // The chosen commander leaves the pool before the entity lookup. A commander whose
                // entity no longer exists is therefore dropped, and that ship gets no commander in
                // this run.
                freeCommanders.RemoveAt(bestCommanderIndex);

                var commander = world.GetEntity(chosen.leaderId);
                if (commander == null) continue;

                var commanderName = "Commander";
                if (commander.Has<CustomNameComponent>())
                    commanderName = commander.Get<CustomNameComponent>().CustomName.ToString();
                else if (commander.Has<MetadataComponent>())
                    commanderName = commander.Get<MetadataComponent>().Name.ToString();

                // TryAssignToShip relieves any other commander on the ship, writes both ends of
                // the link and emits the assignment event.
                TryAssignToShip(world, chosen.leaderId, shipId, commanderName);
                assignedCount++;

                // Both loops stop as soon as the pool is empty, leaving the remaining ships and
                // groups unassigned.
                if (freeCommanders.Count == 0) break;
            }

            if (freeCommanders.Count == 0) break;
        }

        return assignedCount;
    }

    /// <summary>
    /// Maps hull size to a rank number, where lower means more senior, and SeniorCO forces 2.
    /// Boundaries are exclusive: size 1001 gives 2, 1000 gives 3, 500 gives 4, and 50 gives 6.
    /// </summary>
    private static int EstimateRankFromSize(double totalSize, bool seniorCO)
    {
        if (seniorCO) return 2;
        if (totalSize > 1000) return 2;
        if (totalSize > 500) return 3;
        if (totalSize > 200) return 4;
        if (totalSize > 50) return 5;
        return 6;
    }

    /// <summary>
    /// Automated governor assignment algorithm for a single race.
    /// </summary>
    public static int RunAutomatedGovernorAssignment(IWorld world, long raceId, bool reassignAll)
    {
        // Only colonies of the race with AutoAssign equal to 1 are considered. The three bonus
        // preferences are stored as category numbers, with 0 meaning none.
        var colonies = new List<(EntityId colonyId, int importance, int reqBonusCat, int secBonusCat, int terBonusCat)>();
        world.ForEach<ColonyComponent, ColonyGovernorPreferencesComponent>((entityId, ref colony, ref prefs) =>
        {
            if (colony.OwnerRaceId.Id != raceId) return;
            if (prefs.AutoAssign != 1) return;

            int reqBonus = TryParseBonusCategory(prefs.RequiredBonus.ToString());
            int secBonus = TryParseBonusCategory(prefs.SecondaryBonus.ToString());
            int terBonus = TryParseBonusCategory(prefs.TertiaryBonus.ToString());

            colonies.Add((entityId, prefs.Importance, reqBonus, secBonus, terBonus));
        });

        if (colonies.Count == 0) return 0;

        // Colonies are sorted by descending Importance, so more important colonies are served
        // first. Importance is also the minimum admin rating used below.
        colonies.Sort((a, b) => b.importance.CompareTo(a.importance));

        // With reassignAll, the current leader of each listed colony is relieved through
        // UnassignLeader and may rejoin the free pool below if it passes its filters. Without it,
        // colonies that already have a leader or lack a LeaderAssignmentTargetComponent are
        // removed.
        if (reassignAll)
        {
            foreach (var (colonyId, importance, reqBonus, secBonus, terBonus) in colonies)
            {
                var colonyRef = world.GetEntity(colonyId);
                if (colonyRef != null && colonyRef.Has<LeaderAssignmentTargetComponent>())
                {
                    var target = colonyRef.Get<LeaderAssignmentTargetComponent>();
                    if (HasAssignedEntity(target.CurrentLeader))
                    {
                        UnassignLeader(world, target.CurrentLeader);
                    }
                }
            }
        }
        else
        {
            colonies.RemoveAll(c =>
            {
                var colonyRef = world.GetEntity(c.colonyId);
                if (colonyRef == null || !colonyRef.Has<LeaderAssignmentTargetComponent>()) return true;
                return HasAssignedEntity(colonyRef.Get<LeaderAssignmentTargetComponent>().CurrentLeader);
            });
        }

        if (colonies.Count == 0) return 0;

        var freeAdmins = new List<(EntityId leaderId, int adminRating, bool isSectorGov)>();
        // The pool holds active, unassigned CivilianAdministrator leaders that have a
        // LeaderSkillsComponent, pass IsScientistOfRace for this race and are not sector
        // governors. The adminRating copied here is the one used for all filtering below.
        world.ForEach<LeaderComponent, LeaderSkillsComponent, LeaderAssignmentComponent>((leaderId, ref leader, ref skills, ref assignment) =>
        {
            if (leader.Type != LeaderType.CivilianAdministrator) return;
            if (!leader.IsActive) return;
            if (HasAssignedEntity(assignment.CurrentAssignment)) return;
            if (!Npc.Systems.NpcResearchDecisionSystem.IsScientistOfRace(world, leaderId, new EntityId(raceId))) return;
            if (skills.IsSectorGovernor) return;

            freeAdmins.Add((leaderId, skills.AdministrationRating, false));
        });

        if (freeAdmins.Count == 0) return 0;

        int assignedCount = 0;

        foreach (var (colonyId, importance, reqBonusCat, secBonusCat, terBonusCat) in colonies)
        {
            var colonyRef = world.GetEntity(colonyId);
            if (colonyRef == null) continue;

            // An admin qualifies when the admin rating is at least the colony's Importance. If a
            // required category is set, the bonus there must also exceed that category's default
            // value. Example: Importance 3 with ratings 2, 4 and 5 leaves the 4 and 5 admins.
            var eligibleAdmins = freeAdmins.Where(a => a.adminRating >= importance).ToList();
            if (reqBonusCat > 0)
            {
                eligibleAdmins = eligibleAdmins
                    .Where(a => LeaderBonusLookup.GetBonus(world, a.leaderId, reqBonusCat) > LeaderBonusTypeRegistry.GetDefaultValue(reqBonusCat))
                    .ToList();
            }
            if (eligibleAdmins.Count == 0) continue;

            // The highest bonus in the required category wins, or the highest admin rating when
            // none is set. Ties fall to the secondary, then tertiary bonus, and remaining ties
            // keep pool order because LINQ ordering is stable. Example without categories: ratings
            // 4 and 5 pick the 5.
            var bestAdmin = eligibleAdmins
                .OrderByDescending(a => reqBonusCat > 0 ? LeaderBonusLookup.GetBonus(world, a.leaderId, reqBonusCat) : a.adminRating)
                .ThenByDescending(a => secBonusCat > 0 ? LeaderBonusLookup.GetBonus(world, a.leaderId, secBonusCat) : 0f)
                .ThenByDescending(a => terBonusCat > 0 ? LeaderBonusLookup.GetBonus(world, a.leaderId, terBonusCat) : 0f)
                .ToList()[0];

            var adminName = "Administrator";
            var adminRef = world.GetEntity(bestAdmin.leaderId);
            if (adminRef != null)
            {
                if (adminRef.Has<CustomNameComponent>())
                    adminName = adminRef.Get<CustomNameComponent>().CustomName.ToString();
                else if (adminRef.Has<MetadataComponent>())
                    adminName = adminRef.Get<MetadataComponent>().Name.ToString();
            }

            // Assignment goes through the full checks of TryAssignLeaderWithReason. On failure the
            // admin stays in the pool for later colonies and this colony is left open; on success
            // the admin is removed and not offered again.
            var assignResult = TryAssignLeaderWithReason(world, bestAdmin.leaderId, colonyId, adminName);
            if (assignResult.success)
            {
                assignedCount++;
                freeAdmins.Remove(bestAdmin);
            }
        }

        return assignedCount;
    }

    /// <summary>
    /// Blank or non-numeric text gives 0, which callers treat as no category, and "12" gives 12. A
    /// negative value such as "-3" passes through but also counts as none, since callers only use
    /// values above zero.
    /// </summary>
    private static int TryParseBonusCategory(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        if (!int.TryParse(value, out int result)) return 0;
        return result;
    }
}
