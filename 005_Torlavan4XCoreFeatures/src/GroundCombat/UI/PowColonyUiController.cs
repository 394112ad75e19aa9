/*
 * Fills the prisoners-of-war grid with one row per prisoner group held at a colony of the
 * connection's active race. It reads the view mode and selected colony from the shared
 * ColonyManagementUiStateComponent and syncs the view radio group to that mode. It builds lookups
 * of the player's colony names, system names and naval headquarters, plus all race names, and then
 * walks every PrisonerGroupComponent. Population view lists only groups at the selected colony,
 * while empire view lists those at every player colony.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static class PowColonyUiController
{
    internal static void PopulateTab(WidgetDefinition layout, IFeatureContext featureContext, string connectionId)
    {
        // Without the grid there is nothing to fill, so no state is read.
        var grid = WidgetUtils.FindById(layout, "datagrid_pows") as DataGridDefinition;
        if (grid is null)
            return;

        var world = featureContext.World;
        // Rows can be null here, so a list is created before Clear and Add use it.
        grid.Rows ??= [];

        // Always clear before repopulating
        grid.Rows.Clear();

        // Each return after the clear leaves the grid empty rather than showing stale rows.
        var sharedState = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var sharedStateEntity = world.GetEntity(sharedState);
        if (sharedStateEntity is null)
            return;

        ref var sharedStateComp = ref sharedStateEntity.Get<ColonyManagementUiStateComponent>();
        // Any mode text other than "empire", including an empty one, counts as population view.
        bool isPopulationView = sharedStateComp.PowViewMode.ToString() != "empire";
        var selectedColonyId = sharedStateComp.SelectedColonyId;
        if (WidgetUtils.FindById(layout, "radio_pows_view") is RadioGroupDefinition viewGroup)
            viewGroup.SelectedValue = isPopulationView ? "population" : "empire";

        // ── Find player faction ──────────────────────────────────────────
        // The player race is the connection's active race. A default race id reads as none found.
        var playerRaceId = ActiveRaceResolver.GetActiveRaceId(world, connectionId);

        if (playerRaceId == default)
            return;

        // ── Build lookups ────────────────────────────────────────────────
        var colonyNames = new Dictionary<EntityId, string>();
        var colonySystems = new Dictionary<EntityId, string>();
        var colonyNavalHq = new HashSet<EntityId>();

        // Only colonies with both a ColonyComponent and a MetadataComponent are visited. A player
        // colony without metadata is therefore absent from colonyNames, and its prisoners are
        // skipped below.
        world.ForEach<ColonyComponent, MetadataComponent>(
            (EntityId colonyId, ref ColonyComponent colony, ref MetadataComponent meta) =>
            {
                if (colony.OwnerRaceId != playerRaceId)
                    return;

                var colonyEntity = world.GetEntity(colonyId);
                colonyNames[colonyId] = meta.Name.ToString();

                // System name
                var systemId = FleetFactory.ResolveSystemEntityId(world, colonyId);
                // When no system is resolved, or the system has no metadata, the system column
                // shows "???".
                if (systemId != EntityId.Invalid)
                {
                    var sysEntity = world.GetEntity(systemId);
                    if (sysEntity is not null && sysEntity.Has<MetadataComponent>())
                        colonySystems[colonyId] = sysEntity.Get<MetadataComponent>().Name.ToString();
                }

                // Naval HQ
                if (colonyEntity is not null && colonyEntity.Has<ColonyIndustryCapacityComponent>())
                {
                    // A colony with at least one naval headquarters gets a check mark in the nhq
                    // column.
                    if (colonyEntity.Get<ColonyIndustryCapacityComponent>().NavalHQCount > 0)
                        colonyNavalHq.Add(colonyId);
                }
            });

        var raceNames = new Dictionary<EntityId, string>();
        // Every race is named, not just the player's, so prisoner groups of any race get a name. A
        // race without metadata shows "???".
        world.ForEach<RaceComponent, MetadataComponent>(
            (EntityId raceId, ref RaceComponent _, ref MetadataComponent meta) =>
            {
                raceNames[raceId] = meta.Name.ToString();
            });

        // ── Populate rows ────────────────────────────────────────────────
        world.ForEach<PrisonerGroupComponent>((EntityId prisonerId, ref PrisonerGroupComponent prisoner) =>
        {
            var locationId = prisoner.HoldingColonyId;

            // Population view compares against the selected colony's full id, generation included.
            if (isPopulationView && locationId != selectedColonyId)
                return;

            // Groups held anywhere other than a named player colony are not listed.
            if (!colonyNames.ContainsKey(locationId))
                return;

            string location = colonyNames.TryGetValue(locationId, out var n) ? n : "???";
            string nhq = colonyNavalHq.Contains(locationId) ? "✓" : "";
            string system = colonySystems.TryGetValue(locationId, out var s) ? s : "???";
            string race = raceNames.TryGetValue(prisoner.PrisonerRaceId, out var r) ? r : "???";

            // The row id is the prisoner entity's Id without its generation, and both prisoner
            // counts are stored as raw numbers.
            grid.Rows.Add(new Dictionary<string, object>
            {
                ["id"] = prisonerId.Id,
                ["location"] = location,
                ["nhq"] = nhq,
                ["system"] = system,
                ["race"] = race,
                ["enlisted_prisoners"] = prisoner.NumPrisoners,
                ["processed"] = prisoner.NumProcessed
            });
        });
    }
}
