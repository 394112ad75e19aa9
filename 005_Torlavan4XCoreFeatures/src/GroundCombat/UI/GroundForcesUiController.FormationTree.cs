/*
 * Builds the order-of-battle tree for the ground forces panel in two shapes. The location view
 * nests formations under star system, then population or ship, then their command hierarchy. The
 * hierarchy forest roots formations that have no known parent. Both shapes find a formation's
 * place through ResolveFormationLocationInfo and ResolveShipLocation. They hand each root to
 * BuildFormationNode and AppendChildren, which recurse down ParentFormationId links. Session state
 * toggles decide whether ship groups, element counts and label parts appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    private static List<TreeNodeDefinition> BuildLocationTree(
        IWorld world,
        List<(EntityId FormationId, GroundFormation Formation)> formations,
        Dictionary<long, (EntityId FormationId, GroundFormation Formation)> byId,
        EntityId selectedFormationId,
        GroundForcesSessionState state
    )
    {
        // Resolves each formation's location once up front, so the grouping and sorting below read
        // stored values instead of querying the world again.
        var enriched = new List<(EntityId FormationId, GroundFormation Formation, EntityId LocationEntityId, long LocationKey, string LocationName, bool IsEmbarked)>(formations.Count);
        foreach (var entry in formations)
        {
            var (locationEntityId, locationKey, locationName, isEmbarked) = ResolveFormationLocationInfo(world, entry.Formation);
            enriched.Add((entry.FormationId, entry.Formation, locationEntityId, locationKey, locationName, isEmbarked));
        }

        var result = new List<TreeNodeDefinition>();

        // Formations with no resolvable system are left out here and collected under Unassigned at
        // the end. Systems sort by display name, ignoring case.
        foreach (var locationGroup in enriched
            .Where(x => x.LocationEntityId != EntityId.Invalid)
            .GroupBy(x => x.LocationEntityId.Id)
            .OrderBy(g => ResolveEntityName(world, new EntityId(g.Key)), StringComparer.OrdinalIgnoreCase))
        {
            var locationEntityId = new EntityId(locationGroup.Key);
            // The sys, col and ship prefixes keep node ids apart even when a system, a population
            // and a ship share the same numeric id.
            var locationNode = new TreeNodeDefinition
            {
                Id = $"gf_oob_sys_{locationGroup.Key}",
                Text = ResolveEntityName(world, locationEntityId),
                IsExpanded = true,
                Children = new List<TreeNodeDefinition>()
            };

            // Ground-side formations are grouped by population id (their LocationKey), so each
            // population in the system gets its own node.
            foreach (var colocationGroup in locationGroup
                .Where(x => !x.IsEmbarked)
                .GroupBy(x => x.LocationKey)
                .OrderBy(g => g.First().LocationName, StringComparer.OrdinalIgnoreCase))
            {
                // Only population nodes carry a selection command, and its payload is the
                // population id.
                var colocationNode = new TreeNodeDefinition
                {
                    Id = $"gf_oob_col_{colocationGroup.Key}",
                    Text = colocationGroup.First().LocationName,
                    IsExpanded = true,
                    Command = "ground.forces.select_oob_location",
                    CommandPayload = new { RootEntityId = colocationGroup.Key },
                    Children = new List<TreeNodeDefinition>()
                };

                // Passing the population key lets IsLocationRoot promote a formation to root here
                // when its parent sits at another location.
                AppendFormationSubtree(world, colocationNode.Children, colocationGroup.ToList(), byId, selectedFormationId, colocationGroup.Key, false, state);

                // A group that produces no nodes is dropped, so an empty heading never shows.
                if (colocationNode.Children.Count > 0)
                    locationNode.Children.Add(colocationNode);
            }

            // When OobShowShips is off, embarked formations in a located system are hidden
            // entirely. Embarked formations without a resolvable system still land in Unassigned
            // below.
            if (state.OobShowShips)
            {
                foreach (var shipGroup in locationGroup
                    .Where(x => x.IsEmbarked)
                    .GroupBy(x => x.LocationKey)
                    .OrderBy(g => g.First().LocationName, StringComparer.OrdinalIgnoreCase))
                {
                    var shipNode = new TreeNodeDefinition
                    {
                        Id = $"gf_oob_ship_{shipGroup.Key}",
                        Text = shipGroup.First().LocationName,
                        IsExpanded = true,
                        Children = new List<TreeNodeDefinition>()
                    };

                    AppendFormationSubtree(world, shipNode.Children, shipGroup.ToList(), byId, selectedFormationId, shipGroup.Key, true, state);

                    if (shipNode.Children.Count > 0)
                        locationNode.Children.Add(shipNode);
                }
            }

            // A system gets no node when all its groups came out empty, or when it has only
            // embarked formations and ships are hidden.
            if (locationNode.Children.Count > 0)
                result.Add(locationNode);
        }

        // Covers formations with neither ship nor population. It also covers embarked formations
        // whose ship or fleet can't be resolved to a system.
        var unassigned = enriched.Where(x => x.LocationEntityId == EntityId.Invalid).ToList();
        if (unassigned.Count > 0)
        {
            var unassignedNode = new TreeNodeDefinition
            {
                Id = "gf_oob_unassigned",
                Text = "Unassigned",
                IsExpanded = true,
                Children = new List<TreeNodeDefinition>()
            };

            // Location key 0 matches the key of formations with no ship or population, so such a
            // child stays nested under its parent. A child whose parent is on a ship or population
            // becomes a root here.
            AppendFormationSubtree(world, unassignedNode.Children, unassigned, byId, selectedFormationId, 0, false, state);

            if (unassignedNode.Children.Count > 0)
                result.Add(unassignedNode);
        }

        return result;
    }

    /// <summary>
    /// Builds the command hierarchy without regard to location. A formation is a root when its
    /// parent is 0 or absent from byId. Passing the full byId lets children be found wherever they
    /// are stationed.
    /// </summary>
    private static List<TreeNodeDefinition> BuildHierarchyForest(
        IWorld world,
        List<(EntityId FormationId, GroundFormation Formation)> formations,
        Dictionary<long, (EntityId FormationId, GroundFormation Formation)> byId,
        EntityId selectedFormationId,
        GroundForcesSessionState state
    )
    {
        var roots = new List<TreeNodeDefinition>();

        // Unlike IsLocationRoot, a negative parent id makes a root only when byId has no entry for
        // it.
        foreach (var root in formations.Where(f => f.Formation.ParentFormationId == 0 || !byId.ContainsKey(f.Formation.ParentFormationId)))
        {
            var node = BuildFormationNode(world, root.FormationId, root.Formation, selectedFormationId, state);
            AppendChildren(world, node, root.FormationId.Id, byId, selectedFormationId, state);
            roots.Add(node);
        }

        return roots;
    }

    /// <summary>One OOB colocation/ship subtree: its top-level formations, each with the
    /// formations beneath it.</summary>
    private static void AppendFormationSubtree(
        IWorld world,
        List<TreeNodeDefinition> sink,
        List<(EntityId FormationId, GroundFormation Formation, EntityId LocationEntityId, long LocationKey, string LocationName, bool IsEmbarked)> atLocation,
        Dictionary<long, (EntityId FormationId, GroundFormation Formation)> byId,
        EntityId selectedFormationId,
        long locationKey,
        bool isEmbarked,
        GroundForcesSessionState state
    )
    {
        // Both lookups are keyed by formation id, and ToDictionary throws if one id appears twice
        // in a group. The second lookup, in the byId shape, confines AppendChildren to this group.
        // A child at another location is therefore not repeated here; it shows as a root in its
        // own group.
        var atLocationById = atLocation.ToDictionary(x => x.FormationId.Id, x => x);
        var atLocationLookup = atLocation.ToDictionary(x => x.FormationId.Id, x => (x.FormationId, x.Formation));

        foreach (var root in atLocation.Where(x => IsLocationRoot(world, x, atLocationById, byId, locationKey, isEmbarked)))
        {
            var node = BuildFormationNode(world, root.FormationId, root.Formation, selectedFormationId, state);
            AppendChildren(world, node, root.FormationId.Id, atLocationLookup, selectedFormationId, state);
            sink.Add(node);
        }
    }

    /// <summary>A top-level formation within a location: it has no parent, its parent is
    /// missing, or the parent resolves to a different location.</summary>
    private static bool IsLocationRoot(
        IWorld world,
        (EntityId FormationId, GroundFormation Formation, EntityId LocationEntityId, long LocationKey, string LocationName, bool IsEmbarked) entry,
        Dictionary<long, (EntityId FormationId, GroundFormation Formation, EntityId LocationEntityId, long LocationKey, string LocationName, bool IsEmbarked)> atLocationById,
        Dictionary<long, (EntityId FormationId, GroundFormation Formation)> byId,
        long locationKey,
        bool isEmbarked
    )
    {
        // A zero or negative parent id means top level.
        if (entry.Formation.ParentFormationId <= 0)
            return true;

        // A parent id with no entry in the full formation lookup also makes this a root.
        if (!byId.TryGetValue(entry.Formation.ParentFormationId, out var parent))
            return true;

        // Only the parent's LocationKey is compared. Example: parent at population 42 and child at
        // population 42 gives false, so AppendChildren adds the child under its parent. A child on
        // ship 17 gives true and becomes a root in that ship group.
        return ResolveFormationLocationInfo(world, parent.Formation).LocationKey != locationKey;
    }

    /// <summary>
    /// Works depth first: each matching child is built and fully expanded before it is attached.
    /// Child formations therefore come before the element summary leaf in every node.
    /// </summary>
    private static void AppendChildren(
        IWorld world,
        TreeNodeDefinition parent,
        long parentId,
        Dictionary<long, (EntityId FormationId, GroundFormation Formation)> byId,
        EntityId selectedFormationId,
        GroundForcesSessionState state
    )
    {
        // This walks every formation in the lookup at each level; the location view passes a lookup
        // holding only the current location group. A cycle in parent ids would recurse without end.
        foreach (var child in byId.Values.Where(f => f.Formation.ParentFormationId == parentId))
        {
            var childNode = BuildFormationNode(world, child.FormationId, child.Formation, selectedFormationId, state);
            AppendChildren(world, childNode, child.FormationId.Id, byId, selectedFormationId, state);
            parent.Children.Add(childNode);
        }

        if (state.OobShowElements)
        {
            // Elements are counted for the formation itself. Every formation node, roots included,
            // gets its own leaf when the count is positive, because both tree builders call this
            // for their roots.
            var directChildren = CountFormationElements(world, new EntityId(parentId));
            if (directChildren > 0)
            {
                // The summary leaf has no command and no Children list.
                parent.Children.Add(new TreeNodeDefinition
                {
                    Id = $"gf_oob_elem_{parentId}",
                    Text = $"Formation Elements ({directChildren.ToString(System.Globalization.CultureInfo.InvariantCulture)})"
                });
            }
        }
    }

    /// <summary>
    /// The command payload carries the raw formation id. IsSelected compares the whole EntityId
    /// with the current selection.
    /// </summary>
    private static TreeNodeDefinition BuildFormationNode(
        IWorld world,
        EntityId formationId,
        GroundFormation formation,
        EntityId selectedFormationId,
        GroundForcesSessionState state
    )
    {
        return new TreeNodeDefinition
        {
            Id = $"gf_formation_{formationId.Id}",
            Text = BuildFormationLabel(world, formationId, formation, state),
            Command = "ground.forces.select_formation",
            CommandPayload = new { FormationEntityId = formationId.Id },
            IsSelected = formationId == selectedFormationId,
            Children = new List<TreeNodeDefinition>()
        };
    }

    /// <summary>
    /// One-line composition label: name, then <c>(FA)/(SP)/(RE)(P*)(A)(DNR)</c> and
    /// <c> ---&gt; assigned</c>. The field position, priority and assignment parts follow
    /// the state's toggles.
    /// </summary>
    internal static string BuildFormationLabel(
        IWorld world,
        EntityId formationId,
        GroundFormation formation,
        GroundForcesSessionState? state = null
    )
    {
        // Without a state, field position and assignment show and priority is hidden. Priority
        // follows the OobAmountPopup flag, and assignment follows the OobIncludeSupport flag.
        var showFieldPosition = state?.OobShowFieldPosition ?? true;
        var showPriority = state?.OobAmountPopup ?? false;
        var showAssignment = state?.OobIncludeSupport ?? true;

        var label = ResolveEntityName(world, formationId);

        if (showFieldPosition)
        {
            // Field position codes start with two spaces. Positions other than the three listed
            // add nothing.
            label += formation.FieldPosition switch
            {
                GroundFieldPosition.FrontlineAttack => "  (FA)",
                GroundFieldPosition.Support => "  (SP)",
                GroundFieldPosition.RearEchelon => "  (RE)",
                _ => string.Empty
            };
        }

        // Priority 10 is left out and any other value shows, so priority 3 gives " (P3)".
        if (showPriority && formation.ReplacementPriority != 10)
            label += $" (P{formation.ReplacementPriority.ToString(System.Globalization.CultureInfo.InvariantCulture)})";

        // The sensor and do-not-recover markers ignore the state toggles. Example: a formation
        // named Alpha in Support, priority 3, sensors on, assigned to Beta, with all toggles on,
        // gives "Alpha  (SP) (P3) (A) ---> Beta".
        if (formation.ActiveSensorsOn)
            label += " (A)";

        if (formation.DoNotRecover)
            label += " (DNR)";

        // An assigned id of zero or below means no assignment. Otherwise the target appears by its
        // resolved name.
        if (showAssignment && formation.AssignedFormationId > 0)
            label += $" ---> {ResolveEntityName(world, new EntityId(formation.AssignedFormationId))}";

        return label;
    }

    /// <summary>Where a formation sits for OOB placement: its ship or population, and the
    /// star system that lies in.</summary>
    private static (EntityId LocationEntityId, long LocationKey, string LocationName, bool IsEmbarked) ResolveFormationLocationInfo(IWorld world, GroundFormation formation)
    {
        // A ship takes precedence over a population. A formation with both is treated as embarked
        // and keyed by ship id.
        if (formation.ShipEntityId.Id > 0)
        {
            var (systemEntityId, shipName) = ResolveShipLocation(world, formation.ShipEntityId);
            return (systemEntityId, formation.ShipEntityId.Id, shipName, true);
        }

        // Population formations are keyed by population id and placed in that population's system.
        if (formation.PopulationId > 0)
        {
            var populationEntityId = new EntityId(formation.PopulationId);
            var systemEntityId = FleetFactory.ResolveSystemEntityId(world, populationEntityId);
            return (systemEntityId, formation.PopulationId, ResolveEntityName(world, populationEntityId), false);
        }

        // With neither set, the invalid system sends the formation to the Unassigned group.
        return (EntityId.Invalid, 0, "Unassigned", false);
    }

    /// <summary>A ship's star system (taken from its fleet) and display name.</summary>
    private static (EntityId SystemEntityId, string ShipName) ResolveShipLocation(IWorld world, EntityId shipEntityId)
    {
        // A missing ship still yields a group named Embarked, but its invalid system puts the
        // formation under Unassigned.
        var ship = world.GetEntity(shipEntityId);
        if (ship is null)
            return (EntityId.Invalid, "Embarked");

        // Prefers the ShipInstance name and falls back to the entity's resolved name.
        var shipName = ship.Has<ShipInstance>()
            ? ship.Get<ShipInstance>().ShipName.ToString()
            : ResolveEntityName(world, shipEntityId);

        // The system is known only through the fleet. A ship without a fleet reference, or whose
        // fleet lacks FleetComponent, gets an invalid system.
        if (ship.Has<ShipFleetRef>())
        {
            var fleetId = new EntityId(ship.Get<ShipFleetRef>().FleetEntityId);
            var fleet = world.GetEntity(fleetId);
            if (fleet is not null && fleet.Has<FleetComponent>())
                return (new EntityId(fleet.Get<FleetComponent>().SystemEntityId), shipName);
        }

        return (EntityId.Invalid, shipName);
    }

    private static List<SelectOptionDefinition> BuildFieldPositionOptions()
    {
        // Distinct collapses enum names that share a value, which GetValues would otherwise list
        // twice. The option value is the enum name, and the label is its formatted form.
        return Enum.GetValues<GroundFieldPosition>().Distinct()
            .Select(value => new SelectOptionDefinition
            {
                Label = FormatEnum(value.ToString()),
                Value = value.ToString()
            })
            .ToList();
    }

}
