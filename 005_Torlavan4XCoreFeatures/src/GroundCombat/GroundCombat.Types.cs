/*
 * Declares two immutable value records for ground combat: one for a combatant element in a
 * formation, one for an element of a training template.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat;

/// <summary>
/// Record struct equality compares all nine fields by value.
/// </summary>
internal readonly record struct GroundCombatActor(
    EntityId FormationEntityId,
    EntityId ElementEntityId,
    EntityId UnitClassDefEntityId,
    EntityId RaceEntityId,
    EntityId SpeciesEntityId,
    GroundFieldPosition FieldPosition,
    int UnitCount,
    int Morale,
    float FortificationLevel);

/// <summary>
/// Units has no range check here, so zero or negative counts are accepted.
/// </summary>
internal readonly record struct GroundTrainingTemplateElementDefinition(
    EntityId UnitClassDefEntityId,
    int Units);
