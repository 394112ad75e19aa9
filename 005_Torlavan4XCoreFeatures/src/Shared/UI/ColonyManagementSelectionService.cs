/*
 * Chooses and maintains which colony the colony management screen shows as selected, kept in one
 * shared UI state component. Auto-selection runs only when nothing is selected. It groups colonies
 * by the star their orbit chain leads to, picks the system with the largest summed population, and
 * then picks that system's most populous colony. Visibility clearing drops a selection whose owner
 * the viewer's scope cannot see. Both paths refresh the display fields through
 * UpdateSelectedColonyDerivedFields before they set the selection flags and run the UI state
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;

namespace Torlavan4X.Core.Features.Shared.UI;

internal static class ColonyManagementSelectionService
{
    /// <summary>
    /// Returns an existing selection untouched. An empty connectionId makes every colony a
    /// candidate instead of only those the viewer can see. Returns EntityId.Invalid when no colony
    /// resolves to a star system.
    /// </summary>
    internal static EntityId AutoSelectTopmostColonyIfNoneSelected(IWorld world, string connectionId = "")
    {
        var uiStateEntity = ColonyManagementUiStateAccessor.EnsureEntity(world);
        ref var state = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();

        if (state.SelectedColonyId != EntityId.Invalid)
            return state.SelectedColonyId;

        var topmostColonyId = TryGetTopmostColonyId(world, connectionId);
        if (topmostColonyId == EntityId.Invalid)
            return EntityId.Invalid;

        // The selection is stored with generation 0, the same form that PrepareUiState in the
        // coordinator gives any stored id.
        state.SelectedColonyId = new EntityId(topmostColonyId.Id, 0);
        // Derived fields are filled before the flags are set and ApplyDerivedState runs, so the
        // rules see a complete state.
        UpdateSelectedColonyDerivedFields(world, ref state);
        state.HasSelectedColony = true;
        state.NoColonySelected = false;
        ColonyManagementUiStateRules.ApplyDerivedState(ref state);
        return state.SelectedColonyId;
    }

    /// <summary>
    /// Does nothing for an empty connectionId or when nothing is selected, so callers can run it
    /// before auto-selection on every refresh.
    /// </summary>
    internal static void ClearSelectionIfInvisible(IWorld world, string connectionId)
    {
        if (string.IsNullOrEmpty(connectionId))
            return;

        var uiStateEntity = ColonyManagementUiStateAccessor.EnsureEntity(world);
        ref var state = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
        if (state.SelectedColonyId == EntityId.Invalid)
            return;

        var scope = ActiveRaceResolver.ResolveViewerScope(world, connectionId);
        var selectedColony = world.GetEntity(state.SelectedColonyId);
        // A selected colony that no longer exists, or no longer has a ColonyComponent, yields an
        // Invalid owner. Whether it stays selected then depends on what CanSee returns for that
        // owner.
        var selectedOwner = selectedColony?.Has<ColonyComponent>() == true
            ? selectedColony.Get<ColonyComponent>().OwnerRaceId
            : EntityId.Invalid;

        if (scope.CanSee(selectedOwner))
            return;

        state.SelectedColonyId = EntityId.Invalid;
        UpdateSelectedColonyDerivedFields(world, ref state);
        state.HasSelectedColony = false;
        state.NoColonySelected = true;
        ColonyManagementUiStateRules.ApplyDerivedState(ref state);
    }

    /// <summary>
    /// Copies the selected colony into display fields. With no selection, or when the selected
    /// entity is gone or no longer a colony, the fields reset to empty text and false flags.
    /// </summary>
    internal static void UpdateSelectedColonyDerivedFields(
        IWorld world,
        ref ColonyManagementUiStateComponent state)
    {
        if (state.SelectedColonyId == EntityId.Invalid)
        {
            state.SelectedColonyName = string.Empty;
            state.SelectedColonyPopulation = string.Empty;
            state.SelectedColonyIsAbandoned = false;
            state.SelectedColonyIsHomeworld = false;
            return;
        }

        var selectedColony = world.GetEntity(state.SelectedColonyId);
        if (selectedColony == null || !selectedColony.Has<ColonyComponent>())
        {
            state.SelectedColonyName = string.Empty;
            state.SelectedColonyPopulation = string.Empty;
            state.SelectedColonyIsAbandoned = false;
            state.SelectedColonyIsHomeworld = false;
            return;
        }

        var name = selectedColony.Has<MetadataComponent>()
            ? selectedColony.Get<MetadataComponent>().Name.ToString()
            : string.Empty;
        // Displayed population adds GrowthAccumulator to Count. For example, Count 12 with
        // accumulator 0.4 passes 12.4 to the formatter, whereas the ranking in
        // TryGetTopmostColonyId uses Count alone.
        var population = selectedColony.Has<PopulationComponent>()
            ? selectedColony.Get<PopulationComponent>().Count
                + selectedColony.Get<PopulationComponent>().GrowthAccumulator
            : 0d;

        state.SelectedColonyName = name;
        state.SelectedColonyPopulation = Torlavan.Api.UI.PopulationFormatter.Format(population);
        state.SelectedColonyIsAbandoned = selectedColony.Has<AbandonedTag>();
        state.SelectedColonyIsHomeworld = selectedColony.Has<HomeworldTag>();
    }

    /// <summary>
    /// Ranks systems first and colonies second. Example: system A with colonies of 5 and 3 (total
    /// 8) beats system B with one colony of 7, so the colony of 5 is chosen even though B's colony
    /// is larger.
    /// </summary>
    private static EntityId TryGetTopmostColonyId(IWorld world, string connectionId)
    {
        var filterByViewer = !string.IsNullOrEmpty(connectionId);
        // The loop only reads scope when filterByViewer is true, because the && short-circuits, so
        // the default value is never queried.
        var scope = filterByViewer
            ? ActiveRaceResolver.ResolveViewerScope(world, connectionId)
            : default;
        var bySystem = new Dictionary<EntityId, List<(EntityId ColonyId, long Population)>>();
        var systemTotals = new Dictionary<EntityId, long>();

        // Visits only entities that have both ColonyComponent and MetadataComponent. Colonies
        // whose orbit chain does not reach a star are skipped entirely.
        world.ForEach<ColonyComponent, MetadataComponent>((colonyId, ref colonyComponent, ref _) =>
        {
            if (filterByViewer && !scope.CanSee(colonyComponent.OwnerRaceId))
                return;

            var systemId = ResolveSystemStarId(world, colonyId);
            if (systemId == EntityId.Invalid)
                return;

            var colonyEntity = world.GetEntity(colonyId);
            // A missing PopulationComponent counts as 0, so such a colony still joins its system
            // but adds nothing to its total.
            var population = colonyEntity?.Has<PopulationComponent>() == true
                ? colonyEntity.Get<PopulationComponent>().Count
                : 0L;

            if (!bySystem.TryGetValue(systemId, out var systemEntries))
            {
                systemEntries = new List<(EntityId, long)>();
                bySystem[systemId] = systemEntries;
            }

            systemEntries.Add((colonyId, population));
            systemTotals.TryGetValue(systemId, out var total);
            systemTotals[systemId] = total + population;
        });

        if (systemTotals.Count == 0)
            return EntityId.Invalid;

        var topmostSystemId = systemTotals
            .OrderByDescending(static kvp => kvp.Value)
            .Select(static kvp => kvp.Key)
            .FirstOrDefault();
        if (topmostSystemId == EntityId.Invalid)
            return EntityId.Invalid;
        if (!bySystem.TryGetValue(topmostSystemId, out var colonies) || colonies.Count == 0)
            return EntityId.Invalid;

        return colonies
            .OrderByDescending(static item => item.Population)
            .Select(static item => item.ColonyId)
            .FirstOrDefault();
    }

    /// <summary>
    /// Walks OrbitComponent.Parent links upward and returns the first parent that is a star; the
    /// starting entity itself is never tested. A missing entity, a missing orbit or an Invalid
    /// parent ends the walk with Invalid. For example, colony → moon → planet → star resolves on
    /// the third hop.
    /// </summary>
    private static EntityId ResolveSystemStarId(IWorld world, EntityId colonyId)
    {
        var current = colonyId;
        // Caps the walk so that a cyclic or very deep orbit chain returns Invalid instead of
        // looping without end.
        const int maxHops = 16;

        for (var hop = 0; hop < maxHops; hop++)
        {
            var entity = world.GetEntity(current);
            if (entity == null || !entity.Has<OrbitComponent>())
                return EntityId.Invalid;

            var parent = entity.Get<OrbitComponent>().Parent;
            if (parent == EntityId.Invalid)
                return EntityId.Invalid;

            var parentEntity = world.GetEntity(parent);
            if (parentEntity == null)
                return EntityId.Invalid;

            if (parentEntity.Has<CelestialBodyComponent>()
                && parentEntity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return parentEntity.Id;
            }

            current = parentEntity.Id;
        }

        return EntityId.Invalid;
    }
}
