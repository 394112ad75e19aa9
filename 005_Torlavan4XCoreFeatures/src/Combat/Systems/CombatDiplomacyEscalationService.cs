/*
 * Turns combat damage between ships of two different races into a loss of diplomatic points on
 * both sides of their relation. ApplyCombatDamagePenalty finds each ship's owning race and checks
 * that a non-fixed relation exists. It then weights the damage into one penalty, and ApplyToFace
 * subtracts that penalty from each race's own view of the other. A view that falls below the
 * hostility threshold is switched to Hostile, and if an event bus is given, a warning event is
 * published for the viewing race.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.EventLog.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Applies diplomatic damage-caused penalties for hostile actions during combat.
/// </summary>
public static class CombatDiplomacyEscalationService
{
    /// <summary>
    /// Points must drop strictly below this value, so a view at exactly -100 does not become
    /// Hostile.
    /// </summary>
    public const double HostilityThreshold = -100.0;
    /// <summary>
    /// Compared with ShipClass.MainFunction to pick out targets whose penalty is tripled.
    /// </summary>
    private const int MainFunctionDiplomaticShip = 26;
    private const int DiplomaticStatusChangeEventTypeId = 1005;

    public static void ApplyCombatDamagePenalty(
        IWorld world,
        EntityId attackerShipId,
        EntityId targetShipId,
        double shieldDamage,
        double armorDamage,
        double penetratingDamage,
        double scale,
        IEventBus? eventBus = null,
        double gameTime = 0.0)
    {
        var attackerRace = ResolveOwnerRace(world, attackerShipId);
        var targetRace = ResolveOwnerRace(world, targetShipId);
        if (!attackerRace.HasValue || !targetRace.HasValue)
        {
            return;
        }

        if (attackerRace.Value == targetRace.Value)
        {
            return;
        }

        // Only the target's view is checked here; if that view is missing or fixed, neither side's
        // relation is changed.
        DiplomaticRelation? relation = DiplomaticRelationRegistry.GetRelation(world, targetRace.Value, attackerRace.Value);
        if (!relation.HasValue)
        {
            return;
        }

        if (relation.Value.IsFixedRelation)
        {
            return;
        }

        // Diplomacy-ship penalties are tripled.
        var diplomacyMultiplier = IsDiplomacyShip(world, targetShipId) ? 3 : 1;
        // Shield damage counts fully, armor at a tenth and penetrating damage at a quarter. For
        // example, 10 shield, 20 armor and 4 penetrating at scale 0.5 against a diplomacy ship
        // gives (10 + 2 + 1) × 0.5 × 3 = 19.5.
        var penalty = ((shieldDamage * 1.0) + (armorDamage * 0.1) + (penetratingDamage * 0.25)) * scale * diplomacyMultiplier;
        // A total of zero or less, such as with scale 0 or no damage, leaves both relations
        // untouched.
        if (penalty <= 0)
        {
            return;
        }

        ApplyToFace(world, targetRace.Value, attackerRace.Value, penalty, eventBus, gameTime);
        // Both views lose the same amount, but each crosses the threshold on its own, depending on
        // its starting points.
        ApplyToFace(world, attackerRace.Value, targetRace.Value, penalty, eventBus, gameTime);
    }

    private static void ApplyToFace(IWorld world, EntityId viewer, EntityId other, double penalty, IEventBus? eventBus, double gameTime)
    {
        IEntityRef? relationEntity = DiplomaticRelationRegistry.GetRelationEntity(world, viewer, other);
        if (relationEntity == null || !relationEntity.Has<DiplomaticRelation>())
        {
            return;
        }

        var relation = relationEntity.Get<DiplomaticRelation>();
        relation.DiplomaticPoints -= penalty;
        // Accumulates the weighted penalty, not the raw damage dealt.
        relation.DamageCausedByOtherRace += penalty;

        // Only the transition into Hostile fires an event; a relation that is already Hostile
        // keeps losing points silently.
        bool hostileThresholdCrossed = relation.DiplomaticStatus != DiplomaticStatus.Hostile
            && relation.DiplomaticPoints < HostilityThreshold;

        if (hostileThresholdCrossed)
        {
            relation.DiplomaticStatus = DiplomaticStatus.Hostile;
            EmitHostilityEvent(eventBus, viewer, other, gameTime);
        }

        // DiplomaticRelation is a value type, so the edited copy must be written back or the
        // changes are lost.
        relationEntity.Set(relation);
    }

    private static void EmitHostilityEvent(IEventBus? eventBus, EntityId viewer, EntityId other, double gameTime)
    {
        if (eventBus == null)
        {
            return;
        }

        eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = DiplomaticStatusChangeEventTypeId,
            Message = "Diplomatic relations have collapsed into hostility following combat.",
            EventDescription = "Combat damage forced a transition to Hostile diplomatic status.",
            RaceId = viewer,
            Category = EventCategory.Diplomacy,
            Timestamp = gameTime,
            NotificationLevel = "Warning"
        });
    }

    private static EntityId? ResolveOwnerRace(IWorld world, EntityId shipId)
    {
        IEntityRef? shipEntity = world.GetEntity(shipId);
        if (shipEntity == null || !shipEntity.Has<ShipInstance>())
        {
            return null;
        }

        long raceId = shipEntity.Get<ShipInstance>().RaceEntityId;
        // A RaceEntityId of 0 is treated as having no owner, which stops the whole penalty.
        return raceId != 0 ? new EntityId(raceId) : null;
    }

    private static bool IsDiplomacyShip(IWorld world, EntityId shipId)
    {
        IEntityRef? shipEntity = world.GetEntity(shipId);
        if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
        {
            return false;
        }

        // A missing class entity or ShipClass component yields false, so the multiplier stays 1.
        EntityId shipClassId = new(shipEntity.Get<ShipClassRef>().ClassEntityId);
        IEntityRef? shipClassEntity = world.GetEntity(shipClassId);
        return shipClassEntity != null
            && shipClassEntity.Has<ShipClass>()
            && shipClassEntity.Get<ShipClass>().MainFunction == MainFunctionDiplomaticShip;
    }
}
