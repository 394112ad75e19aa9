/*
 * Builds the colony-management screen for one connection. It clones the "colony_management" widget
 * asset and binds the UI-state entity as its data context. It then rebuilds the colony tree,
 * grouped by star system and filtered by the stored search text, the abandoned-colony choice and
 * the viewer's race scope. Next it fills only the selected tab's contents and hands the stored UI
 * state to ColonyManagementLayoutStateApplier. Anchors are resolved last. Breadcrumbs are derived
 * from the finished tree, so the tree must be built before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ColonySummary;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.CivilianShipping.UI;
using Torlavan4X.Core.Features.CivilianShipping;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.UI;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Research;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Shipyard;
using Torlavan4X.Core.Features.Shipyard.UI;
using Torlavan4X.Core.Features.Programs;

using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.UI;

using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Ruins.UI;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.UI;


namespace Torlavan4X.Core.Features.Shared.UI
{
    internal static class ColonyManagementLayoutBuilder
    {
        /// <summary>
        /// Returns null, after logging an error, when the asset store has no "colony_management"
        /// widget; otherwise returns the anchor-resolved layout. maybeState may be null, and then
        /// the summary tab is hydrated and no stored state is applied.
        /// </summary>
        internal static WidgetDefinition? CreateLayoutSnapshot(
            IFeatureContext featureContext,
            EntityId uiStateEntityId,
            ColonyManagementUiStateComponent? maybeState,
            IGameLogger logger,
            string connectionId)
        {
            var assets = featureContext.Assets;
            var asset = assets.Get<WidgetDefinition>("colony_management");
            if (asset == null)
            {
                logger.Error("Colony", "Missing UI asset: colony_management");
                return null;
            }

            // Everything below edits the widget returned by CloneWidget, never the asset object
            // fetched from the store.
            var layout = WidgetUtils.CloneWidget(asset);
            BindDataContext(layout, uiStateEntityId);
            PopulateColonyTree(layout, featureContext.World, featureContext.Registry, connectionId);
            // The tab choice comes from maybeState, while the colony tree reads state from the
            // world through ColonyManagementUiStateAccessor.
            PopulateActiveTabSnapshot(layout, featureContext, maybeState, connectionId);

            if (maybeState != null)
            {
                // Runs after the tree and tab contents are filled, so the tab index, enablement,
                // visibility and prompt text it sets are the last writes before anchor resolution.
                ColonyManagementLayoutStateApplier.ApplyStateToLayout(layout, maybeState.Value);
            }

            // Anchor / resolve.
            layout = AnchorResolution.ResolveLayout(layout, featureContext, connectionId);
            // ResolveLayout may return a different root, which is why layout is reassigned from
            // its result.
            return layout;
        }

        /// <summary>
        /// Each tab's populate call runs only when ShouldHydrateTab matches the selected index.
        /// Tabs whose feature UI is null (the ?. calls) are silently skipped. SpaceMaster button
        /// visibility is applied afterwards whatever tab is open.
        /// </summary>
        internal static void PopulateActiveTabSnapshot(
            WidgetDefinition layout,
            IFeatureContext featureContext,
            ColonyManagementUiStateComponent? maybeState,
            string connectionId)
        {
            // No stored state means tab 0, so the summary is hydrated by default.
            int selectedTabIndex = maybeState?.SelectedTabIndex ?? 0;

            // Only the selected tab (plus its shipyard sibling) is hydrated.
            if (ShouldHydrateTab(selectedTabIndex, 0))
            {
                ColonySummaryUiController.PopulateSummary(layout, featureContext);
            }

            if (ShouldHydrateTab(selectedTabIndex, 2))
            {
                MiningFeature.Ui?.PopulateMining(layout, featureContext, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 1))
            {
                IndustryFeature.Ui?.PopulateIndustry(layout, featureContext.World);
            }

            if (ShouldHydrateTab(selectedTabIndex, 5))
            {
                ResearchFeature.Ui?.PopulateResearchTab(layout, featureContext, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 6))
            {
                GUTrainingColonyUiController.PopulateGUTTrainingTab(
                    layout, featureContext.World, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 7))
            {
                EconomyFeature.Ui?.PopulateWealthTab(layout, featureContext, connectionId);
            }

            // Tab 4 has no call of its own: with selected index 4, ShouldHydrateTab(4, 3) is true,
            // so the shipyard tab content is filled for either shipyard tab.
            if (ShouldHydrateTab(selectedTabIndex, 3))
            {
                ShipyardFeature.Ui?.PopulateShipyardTab(layout, featureContext);
            }

            if (ShouldHydrateTab(selectedTabIndex, 10))
            {
                TerraformFeature.Ui?.PopulateTab(layout, featureContext);
            }

            if (ShouldHydrateTab(selectedTabIndex, 9))
            {
                // Tab 9 fills two sections, ground training and the ground-unit stockpile, in this
                // order.
                GroundTrainingColonyUiController.PopulateGroundTrainingTab(
                    layout, featureContext.World, connectionId);
                GroundCombat.UI.GUStockpileColonyUiController.PopulateStockpileTab(
                    layout, featureContext.World, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 8))
            {
                CivilianTabUiController.PopulateCivilianTab(layout, featureContext, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 11))
            {
                Leaders.UI.GovernorColonyUiController.PopulateTab(layout, featureContext.World, featureContext.Registry, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 12))
            {
                PowColonyUiController.PopulateTab(layout, featureContext, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 13))
            {
                Features.Mining.UI.EmpireMiningColonyUiController.PopulateTab(layout, featureContext, connectionId);
            }

            if (ShouldHydrateTab(selectedTabIndex, 14))
            {
                Features.Ruins.UI.AncientConstructsColonyUiController.PopulateTab(layout, featureContext);
            }

            // Checked per connection, so one viewer's SpaceMaster mode does not decide another's
            // button visibility.
            var isSpaceMaster = SpaceMasterModeState.IsSpaceMasterMode(connectionId);
            SpaceMasterButtonHelper.ApplyVisibility(layout, isSpaceMaster);
        }

        /// <summary>
        /// Tabs 3 and 4 form one group: a target of 3 or 4 matches a selection of 3 or 4. For
        /// example (4, 3) gives true and (3, 4) gives true. Any other target needs an exact match,
        /// so (2, 5) gives false.
        /// </summary>
        internal static bool ShouldHydrateTab(int selectedTabIndex, int targetTabIndex)
        {
            if (targetTabIndex == 3 || targetTabIndex == 4)
            {
                return selectedTabIndex == 3
                    || selectedTabIndex == 4;
            }
            return selectedTabIndex == targetTabIndex;
        }

        /// <summary>
        /// Returns without change when the layout has no "colony_tree" widget. Otherwise it
        /// replaces all tree nodes with one node per star system, ordered by total population
        /// descending. Each system node holds its colonies, with non-abandoned colonies first, then
        /// population descending. The method also syncs the search box, the abandoned checkbox and
        /// the breadcrumbs.
        /// </summary>
        internal static void PopulateColonyTree(WidgetDefinition root, IWorld world, IGameRegistry registry, string? connectionId)
        {
            if (WidgetUtils.FindById(root, "colony_tree") is not TreeDefinition tree)
            {
                return;
            }

            // Nodes may be null in the asset; it is created if needed and always emptied, so the
            // tree is rebuilt from scratch on every call.
            tree.Nodes ??= new List<TreeNodeDefinition>();
            tree.Nodes.Clear();

            // Without stored state no colony is selected, abandoned colonies are shown and no name
            // filter applies.
            var selectedId = EntityId.Invalid;
            var showAbandonedColonies = true;
            var filterText = string.Empty;
            if (ColonyManagementUiStateAccessor.TryGetState(world, out var state))
            {
                selectedId = state.SelectedColonyId;
                showAbandonedColonies = state.ShowAbandonedColonies;
                // Trimming means a filter of only spaces counts as no filter.
                filterText = state.ColonyTreeFilterText.ToString().Trim();
            }

            // The search box and the checkbox show the stored filter and choice.
            if (WidgetUtils.FindById(root, "input_colony_tree_search") is InputDefinition searchInput)
            {
                searchInput.Value = filterText;
            }

            if (WidgetUtils.FindById(root, "checkbox_colony_show_abandoned") is CheckboxDefinition showAbandonedCheckbox)
            {
                showAbandonedCheckbox.IsChecked = showAbandonedColonies;
            }

            // Viewer scope filter: when there's an active connection, only
            // colonies that belong to a race the viewer can see get rendered.
            // Without a connectionId everything is shown.
            var filterByViewer = !string.IsNullOrEmpty(connectionId);
            // When not filtering, scope stays default and is never consulted, because the && check
            // below short-circuits on filterByViewer.
            var scope = filterByViewer
                ? ActiveRaceResolver.ResolveViewerScope(world, connectionId!)
                : default;

            // Colonies are grouped under the star found by ResolveSystemStarId. systemTotals holds
            // the summed population per star and decides system order.
            var bySystem = new Dictionary<EntityId, List<(EntityId colonyId, long pop, FixedString32 name, bool abandoned, EntityId ownerRaceId)>>();
            var systemTotals = new Dictionary<EntityId, long>();

            world.ForEach((EntityId colonyId, ref ColonyComponent colony, ref MetadataComponent meta) =>
            {
                var entity = world.GetEntity(colonyId);
                // A colony whose entity lookup returns null counts as not abandoned, and further
                // down it gets population 0.
                var isAbandoned = entity != null && entity.Has<AbandonedTag>();
                if (isAbandoned && !showAbandonedColonies)
                {
                    return;
                }

                // The filter keeps colonies whose name holds the text, ignoring case.
                if (filterText.Length > 0 && !meta.Name.ToString().Contains(filterText, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (filterByViewer && !scope.CanSee(colony.OwnerRaceId))
                {
                    return;
                }

                var systemStarId = ResolveSystemStarId(world, colonyId);
                // Colonies whose orbit chain reaches no star within 16 hops are left out of the
                // tree entirely.
                if (systemStarId == EntityId.Invalid)
                {
                    return;
                }

                long pop = entity != null && entity.Has<PopulationComponent>()
                    ? entity.Get<PopulationComponent>().Count
                    : 0;
                if (!bySystem.TryGetValue(systemStarId, out var list))
                {
                    list = new List<(EntityId, long, FixedString32, bool, EntityId)>();
                    bySystem[systemStarId] = list;
                }

                list.Add((colonyId, pop, meta.Name, isAbandoned, colony.OwnerRaceId));

                // TryGetValue leaves running at 0 for a system's first colony. For example,
                // colonies of 300 and 200 give a total of 500.
                systemTotals.TryGetValue(systemStarId, out var running);
                systemTotals[systemStarId] = running + pop;
            });

            // ToList fixes the order before nodes are built. Example: system A totals 500 and B
            // 1200, so B's node is added first.
            foreach (var systemStarId in systemTotals
                         .OrderByDescending(kvp => kvp.Value)
                         .Select(kvp => kvp.Key)
                         .ToList())
            {
                var starEntity = world.GetEntity(systemStarId);
                // A star that no longer resolves to an entity is skipped together with all its
                // colonies.
                if (starEntity == null)
                {
                    continue;
                }

                var systemName = starEntity.Has<MetadataComponent>()
                    ? starEntity.Get<MetadataComponent>().Name.ToString()
                    : string.Empty;
                systemTotals.TryGetValue(systemStarId, out var systemTotal);
                var systemNode = new TreeNodeDefinition
                {
                    Id = $"colony_system_{systemStarId}",
                    Text = systemName,
                    MetaText = PopulationFormatter.FormatMillions(systemTotal),
                    IsExpanded = true,
                    // Pins the system's star ID into the node's binding
                    // context, the same shape colony rows use below.
                    DataContext = new { Id = systemStarId.Id, Generation = 0 },
                    Children = new List<TreeNodeDefinition>()
                };

                // false sorts before true, so owned colonies come first. Example: abandoned 900
                // and owned 100 and 400 list as 400, 100, then the abandoned 900.
                foreach (var colony in bySystem[systemStarId]
                             .OrderBy(c => c.abandoned)
                             .ThenByDescending(c => c.pop))
                {
                    var colonyName = colony.name.ToString();
                    if (colony.abandoned)
                    {
                        // PopulateBreadcrumbs searches node text for "[Abandoned]", so this suffix
                        // and that search must stay identical.
                        colonyName += " [Abandoned]";
                    }

                    // Colony type drives the tooltip severity. Defaults to
                    // Planet when the body component is missing.
                    var colonyEntityRef = world.GetEntity(colony.colonyId);
                    var colonyType = CelestialType.Planet;
                    if (colonyEntityRef != null
                        && colonyEntityRef.Has<Torlavan4X.Core.Components.CelestialBodyComponent>())
                    {
                        colonyType = colonyEntityRef.Get<Torlavan4X.Core.Components.CelestialBodyComponent>().Type;
                    }

                    // Owning race's SpeciesComponent is passed to the tooltip
                    // builder when the owner race entity carries one.
                    SpeciesComponent? ownerSpecies = null;
                    if (colony.ownerRaceId != EntityId.Invalid)
                    {
                        var ownerEntity = world.GetEntity(colony.ownerRaceId);
                        if (ownerEntity != null && ownerEntity.Has<SpeciesComponent>())
                        {
                            ownerSpecies = ownerEntity.Get<SpeciesComponent>();
                        }
                    }

                    // A colony row counts as surveyed and shows no deposit count.
                    var tooltipChildren = BodyTooltipBuilder.BuildTooltip(
                        world,
                        registry,
                        bodyId: colony.colonyId,
                        viewerRaceId: colony.ownerRaceId,
                        selectedSpecies: ownerSpecies,
                        isSurveyed: true,
                        visibleDepositCount: 0);

                    // Selection compares only the Id part, so a colony row matches the stored
                    // selection even if its generation differs.
                    systemNode.Children.Add(new TreeNodeDefinition
                    {
                        Id = $"colony_{colony.colonyId}",
                        Text = colonyName,
                        MetaText = PopulationFormatter.FormatMillions(colony.pop),
                        Style = colony.abandoned ? "muted" : null,
                        IsSelected = selectedId != EntityId.Invalid && selectedId.Id == colony.colonyId.Id,
                        Command = "core.select_colony",
                        CommandPayload = new { Id = colony.colonyId.Id, Generation = 0 },
                        DataContext = new { Id = colony.colonyId.Id, Generation = 0 },
                        // Right-click menu.
                        ContextMenuItems = new List<MenuItemDefinition>
                        {
                            new MenuItemDefinition
                            {
                                // Carries the same colony Id payload as the row's select command,
                                // for the map-focus command.
                                Text = "Show on map",
                                Icon = "🗺\uFE0F",
                                Command = "core.colony_show_on_map",
                                CommandPayload = new { Id = colony.colonyId.Id, Generation = 0 },
                            },
                        },
                        // Tooltip built by the shared celestial-body builder.
                        TooltipChildren = tooltipChildren,
                        TooltipSeverity = BodyTooltipBuilder.GetSeverity(colonyType, isColony: true),
                    });
                }

                tree.Nodes.Add(systemNode);
            }

            // Must run after the loop above, because the breadcrumbs are read from the IsSelected
            // flags on the finished nodes.
            PopulateBreadcrumbs(root, tree, selectedId);
        }

        /// <summary>
        /// Writes at most two crumbs, the system then the colony, taken from the first tree node
        /// marked selected. The path stays empty when no colony is selected or none of the tree
        /// rows matches.
        /// </summary>
        private static void PopulateBreadcrumbs(
            WidgetDefinition root,
            TreeDefinition tree,
            EntityId selectedColonyId)
        {
            if (WidgetUtils.FindById(root, "colony_breadcrumbs") is not BreadcrumbsDefinition breadcrumbs)
            {
                return;
            }

            // Cleared before the early return so that clearing the selection also removes the
            // previous crumbs.
            breadcrumbs.Path.Clear();
            if (selectedColonyId == EntityId.Invalid)
            {
                return;
            }

            foreach (var systemNode in tree.Nodes)
            {
                foreach (var colonyNode in systemNode.Children)
                {
                    if (!colonyNode.IsSelected)
                    {
                        continue;
                    }

                    var systemLabel = systemNode.Text;
                    breadcrumbs.Path.Add(new BreadcrumbItemDefinition
                    {
                        Label = systemLabel
                    });

                    var colonyLabel = colonyNode.Text;
                    var abandonedTagIndex = colonyLabel.IndexOf("[Abandoned]", StringComparison.Ordinal);
                    // The suffix is stripped only when it follows a name (index above 0). For
                    // example, "Ares [Abandoned]" becomes "Ares", and the crumb is then disabled
                    // by the check below.
                    if (abandonedTagIndex > 0)
                    {
                        colonyLabel = colonyLabel.Substring(0, abandonedTagIndex).TrimEnd();
                    }

                    var colonyIsAbandoned = colonyNode.Text.Contains("[Abandoned]");
                    breadcrumbs.Path.Add(new BreadcrumbItemDefinition
                    {
                        Label = colonyLabel,
                        IsDisabled = colonyIsAbandoned
                    });
                    // Stops at the first selected colony, so only one system/colony pair is ever
                    // added.
                    return;
                }
            }
        }

        /// <summary>
        /// Sets the UI-state entity, including its real generation, as data context on the root and
        /// on "colony_details_root" when that widget exists.
        /// </summary>
        private static void BindDataContext(WidgetDefinition layout, EntityId uiStateEntityId)
        {
            layout.DataContext = new { Id = uiStateEntityId.Id, Generation = uiStateEntityId.Generation };
            var detailsRoot = WidgetUtils.FindById(layout, "colony_details_root");
            if (detailsRoot != null)
            {
                detailsRoot.DataContext = new { Id = uiStateEntityId.Id, Generation = uiStateEntityId.Generation };
            }
        }

        /// <summary>
        /// Walks up OrbitComponent parents from the colony until a parent is a star-type body, and
        /// returns that parent's Id. The colony entity itself is never tested as a star. Example:
        /// moon, then planet, then star: hop 0 finds the planet (not a star), and hop 1 returns the
        /// star. It returns EntityId.Invalid when an entity or its orbit is missing, the parent is
        /// invalid or unresolved, or no star is met within maxHops.
        /// </summary>
        private static EntityId ResolveSystemStarId(IWorld world, EntityId colonyId)
        {
            var current = colonyId;
            // The cap ends the walk even if parent links form a cycle.
            const int maxHops = 16;

            for (var hops = 0; hops < maxHops; hops++)
            {
                var entityRef = world.GetEntity(current);
                if (entityRef == null || !entityRef.Has<OrbitComponent>())
                {
                    return EntityId.Invalid;
                }

                var parentId = entityRef.Get<OrbitComponent>().Parent;
                if (parentId == EntityId.Invalid)
                {
                    return EntityId.Invalid;
                }

                var parentRef = world.GetEntity(parentId);
                if (parentRef == null)
                {
                    return EntityId.Invalid;
                }

                if (parentRef.Has<CelestialBodyComponent>() &&
                    parentRef.Get<CelestialBodyComponent>().Type == CelestialType.Star)
                {
                    return parentRef.Id;
                }

                current = parentRef.Id;
            }

            return EntityId.Invalid;
        }
    }
}
