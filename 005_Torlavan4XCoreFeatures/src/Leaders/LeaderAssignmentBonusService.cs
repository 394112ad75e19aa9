/*
 * Turns the leader assigned to a colony, ship or fleet into a bonus value, and derives a
 * research-lab cap and a population cap from a leader's own components. Each assignment lookup
 * reads LeaderAssignmentTargetComponent.CurrentLeader. A missing entity, a missing component or an
 * unassigned leader gets a fallback value instead of the leader's. Colony bonuses pass a numeric
 * category to LeaderBonusLookup and fall back to LeaderBonusTypeRegistry's default for that
 * category. Ship and fleet bonuses ask LeaderAbilityService for a named ability and fall back to
 * 1.
 */
using System;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Leaders;

public static class LeaderAssignmentBonusService
{
    /// <summary>
    /// The five colony getters differ only in the category number they pass to GetColonyBonus.
    /// </summary>
    [Obsolete("Use LeaderBonusLookup or category-specific bonus wiring instead.")]
    public static float GetMiningBonus(IWorld world, EntityId colonyId) =>
        GetColonyBonus(world, colonyId, 6);

    [Obsolete("Use LeaderBonusLookup or category-specific bonus wiring instead.")]
    public static float GetIndustryBonus(IWorld world, EntityId colonyId) =>
        GetColonyBonus(world, colonyId, 5);

    [Obsolete("Use LeaderBonusLookup or category-specific bonus wiring instead.")]
    public static float GetShipbuildingBonus(IWorld world, EntityId colonyId) =>
        GetColonyBonus(world, colonyId, 4);

    [Obsolete("Use LeaderBonusLookup or category-specific bonus wiring instead.")]
    public static float GetWealthBonus(IWorld world, EntityId colonyId) =>
        GetColonyBonus(world, colonyId, 20);

    [Obsolete("Use LeaderBonusLookup or category-specific bonus wiring instead.")]
    public static float GetTerraformingBonus(IWorld world, EntityId colonyId) =>
        GetColonyBonus(world, colonyId, 9);

    public static float GetCrewTrainingBonus(IWorld world, EntityId shipOrFleetId)
    {
        // Returns 1 when the ship or fleet has no assignment slot or no leader; otherwise it
        // returns the leader's Crew_Training ability bonus.
        IEntityRef? entity = world.GetEntity(shipOrFleetId);
        if (entity == null || !entity.Has<LeaderAssignmentTargetComponent>())
        {
            return 1f;
        }

        ref LeaderAssignmentTargetComponent assignment = ref entity.Get<LeaderAssignmentTargetComponent>();
        // A slot with no leader in it gets the same 1 as an entity that has no slot at all.
        if (!HasAssignedEntity(assignment.CurrentLeader))
        {
            return 1f;
        }

        return LeaderAbilityService.GetAbilityBonus(world, assignment.CurrentLeader, "Crew_Training");
    }

    public static float GetFleetInitiativeBonus(IWorld world, EntityId shipOrFleetId)
    {
        IEntityRef? entity = world.GetEntity(shipOrFleetId);
        if (entity == null || !entity.Has<LeaderAssignmentTargetComponent>())
        {
            return 1f;
        }

        // Same lookup as the crew training bonus, with the Fleet_Initiative ability name and the
        // same fallback of 1.
        ref LeaderAssignmentTargetComponent assignment = ref entity.Get<LeaderAssignmentTargetComponent>();
        if (!HasAssignedEntity(assignment.CurrentLeader))
        {
            return 1f;
        }

        return LeaderAbilityService.GetAbilityBonus(world, assignment.CurrentLeader, "Fleet_Initiative");
    }

    public static int GetMaxResearchLabs(IWorld world, EntityId scientistId)
    {
        IEntityRef? entity = world.GetEntity(scientistId);
        if (entity == null)
        {
            return 1;
        }

        // A specialization component takes priority over skills whenever it is present. Both paths
        // floor at 1, so a MaxLabs or AdministrationRating of 0 or below still allows one lab.
        if (entity.Has<ResearchSpecializationComponent>())
        {
            return Math.Max(1, entity.Get<ResearchSpecializationComponent>().MaxLabs);
        }

        if (!entity.Has<LeaderSkillsComponent>())
        {
            return 1;
        }

        ref LeaderSkillsComponent skills = ref entity.Get<LeaderSkillsComponent>();
        return Math.Max(1, skills.AdministrationRating);
    }

    public static long GetMaxGovernablePopulation(IWorld world, EntityId administratorId)
    {
        IEntityRef? entity = world.GetEntity(administratorId);
        if (entity == null)
        {
            return 10_000_000L;
        }

        if (!entity.Has<LeaderSkillsComponent>())
        {
            return 10_000_000L;
        }

        LeaderSkillsComponent skills = entity.Get<LeaderSkillsComponent>();
        int band = skills.AdministrationRating;

        // Only ratings 1 to 5 raise the cap. Zero, negative or higher ratings fall through to the
        // 10,000,000 floor: rating 3 gives 50,000,000, and rating 6 gives 10,000,000.
        return band switch
        {
            1 => 10_000_000L,
            2 => 25_000_000L,
            3 => 50_000_000L,
            4 => 100_000_000L,
            5 => 250_000_000L,
            _ => 10_000_000L,
        };
    }

    /// <summary>
    /// When the colony or its leader is missing, this falls back to the registry default for the
    /// given category, not to a fixed number.
    /// </summary>
    private static float GetColonyBonus(IWorld world, EntityId colonyId, int categoryId)
    {
        IEntityRef? entity = world.GetEntity(colonyId);
        if (entity == null || !entity.Has<LeaderAssignmentTargetComponent>())
        {
            return LeaderBonusTypeRegistry.GetDefaultValue(categoryId);
        }

        EntityId leaderId = entity.Get<LeaderAssignmentTargetComponent>().CurrentLeader;
        if (!HasAssignedEntity(leaderId))
        {
            return LeaderBonusTypeRegistry.GetDefaultValue(categoryId);
        }

        return LeaderBonusLookup.GetBonus(world, leaderId, categoryId);
    }

    /// <summary>
    /// A leader counts as assigned only if the id is not EntityId.Invalid and its Id is nonzero, so
    /// an Id of 0 is treated as an empty slot.
    /// </summary>
    private static bool HasAssignedEntity(EntityId entityId) =>
        entityId != EntityId.Invalid && entityId.Id != 0;
}
