/*
 * Makes an NPC race's diplomacy decisions from its diplomacy personality, which is found by
 * following the race's design philosophy id through two registries. War declaration compares the
 * relation's diplomatic points with a threshold weighted by the personality. Combat posture
 * compares a strength ratio with the personality's engagement ratio, and treaty thresholds are
 * scaled unless the personality is generous. Nothing is stored between calls.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Npc.Data;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Reference DES decision for diplomacy: war declaration, combat posture
/// and treaty-acceptance thresholds.
/// </summary>
public sealed class DefaultNpcDiplomacyBrain : INpcDiplomacyBrain
{
    /// <summary>Resolves the race's diplomacy personality.</summary>
    public void EvaluateDiplomacy(EntityId raceEntity, EntityId otherRaceEntity, IWorld world)
    {
        GetPersonality(raceEntity, world);
    }

    /// <summary>
    /// Determines whether to declare war. Returns true when diplomatic points fall
    /// below the personality's WarDeclarationThreshold weighted by xenophobia.
    /// </summary>
    public bool ShouldDeclareWar(EntityId raceEntity, EntityId otherRaceEntity, IWorld world)
    {
        // Without a resolvable personality, the race never declares war.
        var personality = GetPersonality(raceEntity, world);
        if (personality is null)
            return false;

        var relation = GetDiplomaticRelation(world, raceEntity, otherRaceEntity);
        if (relation is null)
            return false;

        var rel = relation.Value;

        // War is considered only once communication is established and the two races are not
        // already at war.
        if (rel.CommStatus != CommStatus.Established)
            return false;

        if (rel.DiplomaticStatus == DiplomaticStatus.War)
            return false;

        // Example: a threshold of −50 and a xenophobia of 1.5 give −75, so −80 points trigger war
        // while −70 points do not.
        double threatScore = personality.WarDeclarationThreshold * personality.XenophobiaFactor;
        return rel.DiplomaticPoints < threatScore;
    }

    /// <summary>
    /// Combat decision based on strength comparison and personality.
    /// Interface-compatible overload (EntityId-based).
    /// </summary>
    public CombatDecision DecideCombatAction(
        NpcDiplomacyPersonalityDefinition personality,
        EntityId raceEntity,
        IWorld world,
        double ownStrength,
        double enemyStrength)
    {
        return DecideCombatAction(personality, ownStrength, enemyStrength);
    }

    /// <summary>
    /// Internal overload: testable without IWorld mock.
    /// </summary>
    internal static CombatDecision DecideCombatAction(
        NpcDiplomacyPersonalityDefinition personality,
        double ownStrength,
        double enemyStrength)
    {
        // No enemy strength means engage, which also keeps the division below from dividing by
        // zero.
        if (enemyStrength <= 0)
            return CombatDecision.Engage;

        double ratio = ownStrength / enemyStrength;

        // Example with an engagement ratio of 1.5: 120 vs 80 gives 1.5 and engages. 100 vs 80
        // gives 1.25, at least half of 1.5, so the race holds. 50 vs 80 gives 0.625 and retreats.
        if (ratio >= personality.CombatEngagementRatio)
            return CombatDecision.Engage;

        if (ratio >= personality.CombatEngagementRatio * 0.5)
            return CombatDecision.HoldPosition;

        return CombatDecision.Retreat;
    }

    /// <summary>
    /// Treaty-acceptance threshold multiplied by personality factor.
    /// </summary>
    internal static double GetEffectiveTreatyThreshold(
        NpcDiplomacyPersonalityDefinition personality,
        double baseThreshold)
    {
        // Generous personalities use the base threshold unscaled, while others multiply it, for
        // example 100 × 1.2 = 120.
        if (personality.GenerousTreaties)
            return baseThreshold;

        return baseThreshold * personality.TreatyThresholdMultiplier;
    }

    // ---- Helpers ----

    private static NpcDiplomacyPersonalityDefinition? GetPersonality(EntityId raceEntity, IWorld world)
    {
        var race = world.GetEntity(raceEntity);
        if (race is null || !race.Has<NpcDesignPhilosophyComponent>())
            return null;

        var comp = race.Get<NpcDesignPhilosophyComponent>();
        // The philosophy id is looked up as a string, and an unknown id gives no personality.
        if (!NpcDesignPhilosophyRegistry.TryGetById(comp.PhilosophyId.ToString(), out var phil))
            return null;

        string personalityId = phil.DiplomacyPersonality;
        // A null or empty diplomacy personality id falls back to the "default" entry.
        if (string.IsNullOrEmpty(personalityId))
            personalityId = "default";

        NpcDiplomacyPersonalityRegistry.TryGetById(personalityId, out var personality);
        return personality;
    }

    private static DiplomaticRelation? GetDiplomaticRelation(IWorld world, EntityId raceEntity, EntityId otherRaceEntity)
    {
        DiplomaticRelation? found = null;
        // Scans every relation, and if several match the viewer and other pair, the last one
        // visited is returned.
        world.ForEach<DiplomaticRelation>((EntityId _, ref DiplomaticRelation rel) =>
        {
            if (rel.ViewerRaceId == raceEntity && rel.OtherRaceId == otherRaceEntity)
                found = rel;
        });
        return found;
    }
}
