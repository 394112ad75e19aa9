/*
 * Keeps a race's ground-force organization as a forest of node entities, each pointing to a parent
 * node and sometimes to a formation template, and turns that forest into UI trees, stat summaries
 * and built formations. Walks find children by parent id, either by rescanning all
 * GroundOrganizationNode components in CollectDescendants or through a parent-to-children map that
 * BuildChildrenMap builds once per operation. The editing helpers create, copy, move, delete and
 * reposition nodes, and IsAncestorOf keeps moves from forming loops. ConstructOrganization queues
 * training tasks per template node, while InstantOrganization creates formations and their
 * elements at once against a build-point budget.
 */
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared.UI;
using System.Globalization;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

/// <summary>
/// Holds no state of its own: everything is read from and written to world components, so each call
/// reflects the world as it is at that moment.
/// </summary>
internal static class GroundOrganizationSupport
{
    /// <summary>
    /// Gathers the race's nodes once, with their metadata names, then splits the roots. Roots
    /// without a template become container trees built recursively, and roots with one become
    /// template entries that list their template's elements. Both lists are sorted by node name.
    /// IsSelected is set only on the node whose id equals selectedNodeId, so an id that is not in
    /// the tree selects nothing.
    /// </summary>
    internal static (List<TreeNodeDefinition> Containers, List<TreeNodeDefinition> Templates) BuildTrees(
        IWorld world,
        EntityId raceId,
        EntityId selectedNodeId)
    {
        // This snapshot is handed down to BuildContainerNode, which filters it for each
        // container's children, so organization nodes are scanned only once per build.
        var allNodes = new List<(EntityId Id, GroundOrganizationNode Node, string Name)>();

        world.ForEach<GroundOrganizationNode>((id, ref node) =>
        {
            if (node.RaceEntityId != raceId)
                return;
            allNodes.Add((id, node, ResolveEntityName(world, id)));
        });

        // A root is a node whose parent is EntityId.Invalid. Only containers look up their
        // children, so a non-root node is shown only when its parent is a container that is itself
        // shown.
        var rootNodesList = allNodes
            .Where(x => x.Node.ParentOrganizationNodeEntityId == EntityId.Invalid)
            .ToList();

        var containers = new List<TreeNodeDefinition>();
        foreach (var (id, node, name) in rootNodesList
            .Where(x => x.Node.FormationTemplateEntityId == EntityId.Invalid)
            .OrderBy(x => x.Name))
        {
            containers.Add(BuildContainerNode(world, id, node, name, selectedNodeId, allNodes));
        }

        var templates = new List<TreeNodeDefinition>();
        foreach (var (id, node, name) in rootNodesList
            .Where(x => x.Node.FormationTemplateEntityId != EntityId.Invalid)
            .OrderBy(x => x.Name))
        {
            // Root template entries are labelled from their template rather than from the node's
            // own name. They can be dragged but are not marked as drop targets.
            var templateNode = new TreeNodeDefinition
            {
                Id = OrgNodeId(id),
                Text = BuildTemplateNodeText(world, in node),
                Command = "ground.forces.select_org_node",
                CommandPayload = new { entityId = id.Id },
                IsSelected = id == selectedNodeId,
                IsDraggable = true,
                Children = new()
            };

            // Fills the empty Children list with one read-only row per element of the template.
            AppendTemplateElementChildren(world, node.FormationTemplateEntityId, templateNode);
            templates.Add(templateNode);
        }

        return (containers, templates);
    }

    /// <summary>
    /// Recursively builds a container and everything under it from the allNodes snapshot, filtering
    /// children by parent id and sorting them by name at each level. Containers keep their stored
    /// expanded state. Template children are drop targets, unlike root template entries. Only
    /// parent links are followed, so recursion depth equals the deepest chain of nested containers.
    /// </summary>
    private static TreeNodeDefinition BuildContainerNode(
        IWorld world,
        EntityId id,
        GroundOrganizationNode node,
        string name,
        EntityId selectedNodeId,
        List<(EntityId Id, GroundOrganizationNode Node, string Name)> allNodes)
    {
        var containerNode = new TreeNodeDefinition
        {
            Id = OrgNodeId(id),
            Text = name,
            Command = "ground.forces.select_org_node",
            CommandPayload = new { entityId = id.Id },
            IsSelected = id == selectedNodeId,
            IsExpanded = node.NodeExpanded,
            IsDropTarget = true,
            IsDraggable = true,
            Children = new()
        };

        foreach (var (childId, childNode, childName) in allNodes
            .Where(x => x.Node.ParentOrganizationNodeEntityId == id)
            .OrderBy(x => x.Name))
        {
            TreeNodeDefinition childDef;
            // A child with a template is shown as an entry labelled from its template, and its own
            // child nodes are not looked up here.
            if (childNode.FormationTemplateEntityId != EntityId.Invalid)
            {
                childDef = new TreeNodeDefinition
                {
                    Id = OrgNodeId(childId),
                    Text = BuildTemplateNodeText(world, in childNode),
                    Command = "ground.forces.select_org_node",
                    CommandPayload = new { entityId = childId.Id },
                    IsSelected = childId == selectedNodeId,
                    IsDraggable = true,
                    IsDropTarget = true,
                    Children = new()
                };
            }
            else
            {
                childDef = BuildContainerNode(world, childId, childNode, childName, selectedNodeId, allNodes);
            }

            // Both branches above set Children, so this always runs. For a container child the
            // template id is Invalid, and AppendTemplateElementChildren returns without adding
            // rows.
            if (childDef.Children is not null)
                AppendTemplateElementChildren(world, childNode.FormationTemplateEntityId, childDef);

            containerNode.Children!.Add(childDef);
        }

        return containerNode;
    }

    /// <summary>
    /// Builds the label from the template entity, not from the node's own metadata: abbreviation, a
    /// space, the template name, then a field tag led by two spaces. For abbreviation Inf, name
    /// Rifle Company and Support it gives "Inf Rifle Company  (SP)". With no abbreviation it gives
    /// "Rifle Company  (SP)". Positions other than the three listed get no tag, and a template
    /// without metadata is named Unknown.
    /// </summary>
    private static string BuildTemplateNodeText(IWorld world, in GroundOrganizationNode node)
    {
        var templateRef = world.GetEntity(node.FormationTemplateEntityId);
        if (templateRef is null)
            return ResolveEntityName(world, default);

        var name = templateRef.Has<MetadataComponent>()
            ? templateRef.Get<MetadataComponent>().Name.ToString()
            : "Unknown";
        var abbreviation = templateRef.Has<GroundFormationTemplate>()
            ? templateRef.Get<GroundFormationTemplate>().Abbreviation.ToString()
            : "";

        var fieldTag = node.FieldPosition switch
        {
            GroundFieldPosition.FrontlineAttack => "  (FA)",
            GroundFieldPosition.Support => "  (SP)",
            GroundFieldPosition.RearEchelon => "  (RE)",
            _ => ""
        };

        return string.IsNullOrEmpty(abbreviation)
            ? $"{name}{fieldTag}"
            : $"{abbreviation} {name}{fieldTag}";
    }

    /// <summary>
    /// Adds one row per GroundFormationTemplateElement that belongs to templateId, in the order the
    /// world enumerates them. The rows carry no command and cannot be dragged. An element of 12
    /// units whose class is named Rifleman reads "Rifleman x12".
    /// </summary>
    private static void AppendTemplateElementChildren(IWorld world, EntityId templateId, TreeNodeDefinition parent)
    {
        // Nodes with Children null get no rows from this path. BuildTrees gives root template
        // nodes an empty list before it calls this.
        if (templateId == EntityId.Invalid || parent.Children is null)
            return;

        // Every element component in the world is scanned and filtered by template id, so the cost
        // grows with all elements and not only with this template's.
        world.ForEach<GroundFormationTemplateElement>((_, ref element) =>
        {
            if (element.FormationTemplateEntityId != templateId)
                return;

            var className = ResolveEntityName(world, element.UnitClassDefEntityId);
            parent.Children!.Add(new TreeNodeDefinition
            {
                Id = $"gf_org_elem_{templateId.Id}_{element.UnitClassDefEntityId.Id}",
                Text = $"{className} x{element.Units}",
                IsDraggable = false
            });
        });
    }

    /// <summary>
    /// Totals the per-unit values of every element in the node's subtree, each multiplied by its
    /// unit count, and returns them as one untitled property section. An element with Size 5 and 10
    /// units adds 50 tons. Only template nodes contribute, so a container's totals are the sum of
    /// the template nodes beneath it, and a template reached through two nodes is counted twice.
    /// </summary>
    internal static List<PropertySection> BuildSummary(IWorld world, EntityId nodeId)
    {
        // An Invalid id yields no aggregates, so every total is reported as zero.
        var aggregates = CollectSubtreeElements(world, nodeId);

        double totalSize = 0, totalCost = 0, totalHp = 0, totalSupply = 0;
        double totalSto = 0, totalShots = 0, totalFfd = 0, totalConstruction = 0;
        double totalGeosurvey = 0, totalXeno = 0, totalDecon = 0, totalLogistics = 0;
        int totalUnits = 0;

        foreach (var agg in aggregates)
        {
            totalSize += agg.Size * agg.Units;
            totalCost += agg.Cost * agg.Units;
            totalHp += agg.HitPoints * agg.Units;
            totalSupply += agg.Supply * agg.Units;
            // Sto holds the number of STO components on one unit, so this total is the count of
            // STO components across all units.
            totalSto += agg.StoWeapons * agg.Units;
            totalShots += agg.Shots * agg.Units;
            totalFfd += agg.Ffd * agg.Units;
            totalConstruction += agg.Construction * agg.Units;
            totalGeosurvey += agg.Geosurvey * agg.Units;
            totalXeno += agg.Xenoarchaeology * agg.Units;
            totalDecon += agg.Decontamination * agg.Units;
            totalLogistics += agg.Logistics * agg.Units;
            // Counts units, not elements: two elements of 10 and 5 units give 15.
            totalUnits += agg.Units;
        }

        return PropertyGridBuilder.Create()
            .Section(null)
            .Field("Total Size", $"{FormatNum(totalSize)} tons", null)
            .Field("Total Cost", $"{FormatNum(totalCost)} BP", null)
            .Field("Total Units", totalUnits.ToString(CultureInfo.InvariantCulture), null)
            .Field("Total HP", FormatNum(totalHp), null)
            .Field("Total STO", FormatNum(totalSto), null)
            .Field("Total Shots", FormatNum(totalShots), null)
            .Field("Total FFD", FormatNum(totalFfd), null)
            .Field("Total Construction", FormatNum(totalConstruction), null)
            .Field("Total Geo", FormatNum(totalGeosurvey), null)
            .Field("Total Xeno", FormatNum(totalXeno), null)
            .Field("Total Decon", FormatNum(totalDecon), null)
            .Field("Total Logistics", FormatNum(totalLogistics), null)
            .Field("Total Supply", FormatNum(totalSupply), null)
            .Build();
    }

    /// <summary>
    /// Holds the statistics of a single unit of one template element, together with that element's
    /// unit count. BuildSummary scales the stat fields by Units only when it adds them up.
    /// </summary>
    public readonly record struct ElementAggregate(
        double Size,
        double Cost,
        double HitPoints,
        double Supply,
        double StoWeapons,
        double Shots,
        double Ffd,
        double Construction,
        double Geosurvey,
        double Xenoarchaeology,
        double Decontamination,
        double Logistics,
        int Units);

    /// <summary>
    /// Returns one aggregate per matching template element for each template node in the subtree
    /// rooted at nodeId, the node itself included. Nodes that are missing, lack the organization
    /// component or have no template add nothing. Elements whose class entity lacks
    /// GroundUnitClassDef are skipped.
    /// </summary>
    internal static List<ElementAggregate> CollectSubtreeElements(IWorld world, EntityId nodeId)
    {
        var result = new List<ElementAggregate>();

        if (nodeId == EntityId.Invalid)
            return result;

        var subtree = new HashSet<EntityId>();
        CollectDescendants(world, nodeId, subtree);

        foreach (var nodeEntityId in subtree)
        {
            var nodeEntity = world.GetEntity(nodeEntityId);
            if (nodeEntity is null || !nodeEntity.Has<GroundOrganizationNode>())
                continue;

            var node = nodeEntity.Get<GroundOrganizationNode>();
            if (node.FormationTemplateEntityId == EntityId.Invalid)
                continue;

            // All template elements are rescanned for every template node in the subtree, so the
            // cost is roughly nodes times elements.
            world.ForEach<GroundFormationTemplateElement>((_, ref element) =>
            {
                if (element.FormationTemplateEntityId != node.FormationTemplateEntityId)
                    return;

                var classRef = world.GetEntity(element.UnitClassDefEntityId);
                if (classRef is null || !classRef.Has<GroundUnitClassDef>())
                    return;

                var cls = classRef.Get<GroundUnitClassDef>();
                // Component stats are recomputed for every element, even when the same class
                // appears more than once.
                var components = SumComponentStats(in cls);
                result.Add(new ElementAggregate(
                    cls.Size,
                    cls.Cost,
                    cls.HitPoints,
                    cls.UnitSupplyCost,
                    components.Sto,
                    components.Shots,
                    components.Ffd,
                    components.Construction,
                    components.Geosurvey,
                    components.Xenoarchaeology,
                    components.Decontamination,
                    components.Logistics,
                    element.Units));
            });
        }

        return result;
    }

    /// <summary>
    /// Adds up the stats of the class's four component slots, looking up each type by id in
    /// GroundCombatDataRegistry. Ids of zero or below mark empty slots and are skipped. STO is
    /// counted rather than summed: two STO components and one other give 2. Shots, fire direction
    /// and the rates are added per component.
    /// </summary>
    private static (double Sto, double Shots, double Ffd, double Construction,
        double Geosurvey, double Xenoarchaeology, double Decontamination, double Logistics) SumComponentStats(
        in GroundUnitClassDef cls)
    {
        double sto = 0, shots = 0, ffd = 0, con = 0, geo = 0, xeno = 0, decon = 0, log = 0;
        var componentIds = new[] { cls.ComponentA, cls.ComponentB, cls.ComponentC, cls.ComponentD };

        foreach (var componentId in componentIds)
        {
            if (componentId <= 0)
                continue;

            var type = GroundCombatDataRegistry.GetComponentType(componentId);
            if (type.IsSto)
                sto += 1;

            shots += type.Shots;
            ffd += type.FireDirection;
            con += type.ConstructionRate;
            geo += type.GeosurveyRate;
            xeno += type.XenoarchaeologyRate;
            decon += type.DecontaminationRate;
            log += type.LogisticsPoints;
        }

        return (sto, shots, ffd, con, geo, xeno, decon, log);
    }

    /// <summary>
    /// Adds nodeId, then, depth first, every node whose parent chain leads back to it. nodeId is
    /// added even if no such entity exists, and race is not checked. Each level rescans all
    /// organization nodes, so a subtree of k nodes costs k full scans. The acc check keeps a
    /// collected node from being entered again, which also ends any loop in the parent links.
    /// </summary>
    private static void CollectDescendants(IWorld world, EntityId nodeId, HashSet<EntityId> acc)
    {
        acc.Add(nodeId);

        world.ForEach<GroundOrganizationNode>((id, ref node) =>
        {
            if (node.ParentOrganizationNodeEntityId == nodeId && !acc.Contains(id))
                CollectDescendants(world, id, acc);
        });
    }

    /// <summary>
    /// Creates a node with no template under parentNodeId; EntityId.Invalid makes it a root. The
    /// parent is not checked for existence or race. New nodes start at FrontlineDefence and
    /// collapsed, and the name is stored in MetadataComponent, which BuildTrees shows as the
    /// container's label.
    /// </summary>
    internal static EntityId CreateContainerNode(IWorld world, EntityId raceId, EntityId parentNodeId, string name)
    {
        var entity = world.CreateEntity();
        entity.Set(new GroundOrganizationNode
        {
            RaceEntityId = raceId,
            ParentOrganizationNodeEntityId = parentNodeId,
            FormationTemplateEntityId = EntityId.Invalid,
            FieldPosition = GroundFieldPosition.FrontlineDefence,
            NodeExpanded = false
        });
        entity.Set(new MetadataComponent { Name = name });
        return entity.Id;
    }

    /// <summary>
    /// Works like CreateContainerNode but links the node to templateId, which is stored as given.
    /// The tree labels template nodes from the template, so the stored name shows up only where
    /// node metadata is read, such as when copying.
    /// </summary>
    internal static EntityId CreateTemplateNode(
        IWorld world,
        EntityId raceId,
        EntityId parentNodeId,
        EntityId templateId,
        string name)
    {
        var entity = world.CreateEntity();
        entity.Set(new GroundOrganizationNode
        {
            RaceEntityId = raceId,
            ParentOrganizationNodeEntityId = parentNodeId,
            FormationTemplateEntityId = templateId,
            FieldPosition = GroundFieldPosition.FrontlineDefence,
            NodeExpanded = false
        });
        entity.Set(new MetadataComponent { Name = name });
        return entity.Id;
    }

    /// <summary>
    /// Destroys nodeId and every node beneath it. Template entities and their elements are not
    /// touched, and neither are other entities that refer to these nodes by id.
    /// </summary>
    internal static void DeleteNode(IWorld world, EntityId nodeId)
    {
        var subtree = new HashSet<EntityId>();
        CollectDescendants(world, nodeId, subtree);

        foreach (var id in subtree)
            world.DestroyEntity(id);
    }

    /// <summary>
    /// Duplicates the source node and its subtree under newParentId, with the copies in the
    /// source's race. A missing source, or one without the organization component, does nothing.
    /// The children map is built before any copy exists, so new copies are never picked up as
    /// children to copy, even when the target lies inside the source subtree.
    /// </summary>
    internal static void CopySubtree(IWorld world, EntityId sourceNodeId, EntityId newParentId)
    {
        var sourceEntity = world.GetEntity(sourceNodeId);
        if (sourceEntity is null || !sourceEntity.Has<GroundOrganizationNode>())
            return;

        var raceId = sourceEntity.Get<GroundOrganizationNode>().RaceEntityId;
        var childrenByParent = BuildChildrenMap(world, raceId);

        CopySubtreeInternal(world, sourceNodeId, newParentId, true, childrenByParent, new HashSet<EntityId>());
    }

    /// <summary>
    /// Groups the race's nodes by parent id in one scan, with roots listed under EntityId.Invalid.
    /// Each list keeps the world's enumeration order, which sets the order of copies and of built
    /// formations. Nodes of other races are left out, so they are never reached through this map.
    /// </summary>
    private static Dictionary<EntityId, List<EntityId>> BuildChildrenMap(IWorld world, EntityId raceId)
    {
        var map = new Dictionary<EntityId, List<EntityId>>();

        world.ForEach<GroundOrganizationNode>((id, ref node) =>
        {
            if (node.RaceEntityId != raceId)
                return;

            if (!map.TryGetValue(node.ParentOrganizationNodeEntityId, out var list))
            {
                list = new List<EntityId>();
                map[node.ParentOrganizationNodeEntityId] = list;
            }
            list.Add(id);
        });

        return map;
    }

    private static void CopySubtreeInternal(
        IWorld world,
        EntityId sourceNodeId,
        EntityId newParentId,
        bool isRootOfCopy,
        Dictionary<EntityId, List<EntityId>> childrenByParent,
        HashSet<EntityId> visited)
    {
        // The visited set keeps a node that turns up twice in the walk from being copied twice.
        if (!visited.Add(sourceNodeId))
            return;

        var sourceEntity = world.GetEntity(sourceNodeId);
        if (sourceEntity is null || !sourceEntity.Has<GroundOrganizationNode>())
            return;

        var sourceNode = sourceEntity.Get<GroundOrganizationNode>();
        // A node without metadata is copied under the name Organization.
        var sourceName = sourceEntity.Has<MetadataComponent>()
            ? sourceEntity.Get<MetadataComponent>().Name.ToString()
            : "Organization";

        // Only a container at the top of the copy gets the suffix: copying container Alpha yields
        // Alpha (Copy), while inner containers and all template nodes keep their names.
        var newEntityId = sourceNode.FormationTemplateEntityId == EntityId.Invalid
            ? CreateContainerNode(world, sourceNode.RaceEntityId, newParentId, isRootOfCopy ? sourceName + " (Copy)" : sourceName)
            : CreateTemplateNode(world, sourceNode.RaceEntityId, newParentId, sourceNode.FormationTemplateEntityId, sourceName);

        // The create helpers always start a node at FrontlineDefence and collapsed, so the
        // source's position and expanded state are written back through the component reference.
        var newEntity = world.GetEntity(newEntityId);
        if (newEntity is not null && newEntity.Has<GroundOrganizationNode>())
        {
            ref var newNode = ref newEntity.Get<GroundOrganizationNode>();
            newNode.FieldPosition = sourceNode.FieldPosition;
            newNode.NodeExpanded = sourceNode.NodeExpanded;
        }

        // Children are attached to the new copy's id, so the copy reproduces the source's
        // structure.
        if (childrenByParent.TryGetValue(sourceNodeId, out var children))
        {
            foreach (var childId in children)
            {
                CopySubtreeInternal(world, childId, newEntityId, false, childrenByParent, visited);
            }
        }
    }

    /// <summary>
    /// Reparents a node in place, keeping its id, field position and subtree. Returns false when
    /// the new parent is the node itself or lies below it, or when the source is missing. The new
    /// parent's existence and race are not checked, and EntityId.Invalid makes the node a root.
    /// </summary>
    internal static bool MoveNode(IWorld world, EntityId sourceNodeId, EntityId newParentId)
    {
        if (IsAncestorOf(world, sourceNodeId, newParentId))
            return false;

        var sourceEntity = world.GetEntity(sourceNodeId);
        if (sourceEntity is null || !sourceEntity.Has<GroundOrganizationNode>())
            return false;

        sourceEntity.Get<GroundOrganizationNode>().ParentOrganizationNodeEntityId = newParentId;
        return true;
    }

    /// <summary>
    /// Walks parent links upward from descendantId and returns true when it meets ancestorId,
    /// including when the two ids are equal. The walk ends at a root, a missing entity or an entity
    /// without the component. With C under B under A, IsAncestorOf(A, C) visits C, B, A and returns
    /// true, while IsAncestorOf(C, A) goes from A to Invalid and returns false.
    /// </summary>
    internal static bool IsAncestorOf(IWorld world, EntityId ancestorId, EntityId descendantId)
    {
        var current = descendantId;
        while (current != EntityId.Invalid)
        {
            if (current == ancestorId)
                return true;

            var entity = world.GetEntity(current);
            if (entity is null || !entity.Has<GroundOrganizationNode>())
                break;

            current = entity.Get<GroundOrganizationNode>().ParentOrganizationNodeEntityId;
        }

        return false;
    }

    /// <summary>
    /// Sets the field position of one node or, with includeDescendants, of the node and everything
    /// beneath it. Ids without the organization component are skipped silently. Both build paths
    /// copy this stored position onto what they create.
    /// </summary>
    internal static void SetFieldPosition(
        IWorld world,
        EntityId nodeId,
        GroundFieldPosition position,
        bool includeDescendants)
    {
        if (!includeDescendants)
        {
            var entity = world.GetEntity(nodeId);
            if (entity is not null && entity.Has<GroundOrganizationNode>())
                entity.Get<GroundOrganizationNode>().FieldPosition = position;
            return;
        }

        var subtree = new HashSet<EntityId>();
        CollectDescendants(world, nodeId, subtree);

        foreach (var id in subtree)
        {
            var entity = world.GetEntity(id);
            if (entity is not null && entity.Has<GroundOrganizationNode>())
                entity.Get<GroundOrganizationNode>().FieldPosition = position;
        }
    }

    /// <summary>
    /// Queues one training task per resolvable template node in the subtree of rootNodeId, parents
    /// before children, and returns how many were queued. The race comes from the colony's owner,
    /// not from the node, and only that race's nodes are reached as children. Templates that
    /// GroundTrainingSupport cannot resolve queue nothing, but their children are still visited.
    /// </summary>
    internal static (int Count, string? Error) ConstructOrganization(
        IWorld world,
        EntityId rootNodeId,
        EntityId colonyId,
        bool enterNames,
        Dictionary<EntityId, string>? names)
    {
        names ??= new Dictionary<EntityId, string>();

        var colonyRef = world.GetEntity(colonyId);
        if (colonyRef is null || !colonyRef.Has<ColonyComponent>())
            return (0, "Select a colony with a ground force construction complex.");

        var raceId = colonyRef.Get<ColonyComponent>().OwnerRaceId;
        var created = 0;
        var childrenByParent = BuildChildrenMap(world, raceId);

        // The root receives EntityId.Invalid as its parent link.
        ConstructNodeRecursive(world, rootNodeId, colonyId, raceId, EntityId.Invalid, enterNames, names, ref created,
            childrenByParent);

        return (created, null);
    }

    private static void ConstructNodeRecursive(
        IWorld world,
        EntityId nodeId,
        EntityId colonyId,
        EntityId raceId,
        EntityId parentOrgNodeId,
        bool enterNames,
        Dictionary<EntityId, string> names,
        ref int count,
        Dictionary<EntityId, List<EntityId>> childrenByParent)
    {
        var nodeEntity = world.GetEntity(nodeId);
        if (nodeEntity is null || !nodeEntity.Has<GroundOrganizationNode>())
            return;

        var node = nodeEntity.Get<GroundOrganizationNode>();

        // Container nodes queue nothing, but their children still receive them as parent link.
        if (node.FormationTemplateEntityId != EntityId.Invalid)
        {
            var templateId = node.FormationTemplateEntityId;
            var resolution = GroundTrainingSupport.ResolveTemplate(world, templateId);
            if (resolution.IsValid)
            {
                string formationName;
                // A custom name is used only when names are enabled and this node has a non-blank
                // entry. It is trimmed, so " Alpha " becomes "Alpha". Otherwise
                // GroundTrainingSupport supplies the next default name.
                if (enterNames && names.TryGetValue(nodeId, out var customName) && !string.IsNullOrWhiteSpace(customName))
                {
                    formationName = customName.Trim();
                }
                else
                {
                    formationName = GroundTrainingSupport.BuildNextFormationName(world, templateId);
                }

                // Create GroundTrainingTask entity with OrganizationLinkEntityId and ParentLinkEntityId set
                var taskEntity = world.CreateEntity();
                // Each task starts with no BP completed, is queued at once and carries the node's
                // field position.
                taskEntity.Set(new GroundTrainingTask
                {
                    RaceEntityId = raceId,
                    PopulationId = (int)colonyId.Id,
                    FormationTemplateEntityId = templateId,
                    FormationName = formationName,
                    QueueIndex = GroundTrainingSupport.GetNextQueuedIndex(world, colonyId),
                    TotalBP = resolution.TotalBp,
                    CompletedBP = 0f,
                    TaskPercentage = 100f,
                    FieldPosition = node.FieldPosition,
                    Queued = true,
                    OrganizationLinkEntityId = nodeId,
                    ParentLinkEntityId = parentOrgNodeId
                });

                count++;
            }
        }

        if (childrenByParent.TryGetValue(nodeId, out var children))
        {
            foreach (var childId in children)
            {
                // Each child receives this node's id as its parent link, whether or not this node
                // queued a task.
                ConstructNodeRecursive(world, childId, colonyId, raceId, nodeId, enterNames, names, ref count,
                    childrenByParent);
            }
        }
    }

    /// <summary>
    /// Builds formations at once for the subtree of rootNodeId, spending from instantBuildPoints,
    /// and returns how many were built and how many points were spent. With a limited budget, the
    /// points left over are written back to the caller. With an unlimited one, the caller's value
    /// is left as it was and Consumed stays zero, because spending is recorded only against a
    /// finite budget.
    /// </summary>
    internal static (int Created, double Consumed, string? Error) InstantOrganization(
        IWorld world,
        EntityId rootNodeId,
        EntityId colonyId,
        bool enterNames,
        Dictionary<EntityId, string>? names,
        ref double instantBuildPoints)
    {
        names ??= new Dictionary<EntityId, string>();

        var colonyRef = world.GetEntity(colonyId);
        if (colonyRef is null || !colonyRef.Has<ColonyComponent>())
            return (0, 0, "Select a colony with a ground force construction complex.");

        var raceId = colonyRef.Get<ColonyComponent>().OwnerRaceId;
        var created = 0;
        double consumed = 0;

        var childrenByParent = BuildChildrenMap(world, raceId);

        // A budget of zero or less means no limit, and is passed down as infinity.
        var unlimited = instantBuildPoints <= 0;
        var budget = unlimited ? double.PositiveInfinity : instantBuildPoints;
        // With a budget of 1000 and formations costing 400, 700 and 300 met in that order: 400 is
        // spent, 700 is more than the 600 left and is skipped with its subtree, then 300 fits. 300
        // is written back and 700 is reported as consumed.
        InstantNodeRecursive(world, rootNodeId, colonyId, raceId, EntityId.Invalid, enterNames, names,
            ref budget, ref created, ref consumed, childrenByParent);
        if (!unlimited)
            instantBuildPoints = budget;

        return (created, consumed, null);
    }

    /// <summary>
    /// Walks the subtree parents first. For each affordable template node it creates a
    /// GroundFormation plus one GroundFormationElement per template element. parentFormationId is
    /// the nearest formation built above, so containers and unresolvable templates are passed over,
    /// and their children attach to that formation.
    /// </summary>
    private static void InstantNodeRecursive(
        IWorld world,
        EntityId nodeId,
        EntityId colonyId,
        EntityId raceId,
        EntityId parentFormationId,
        bool enterNames,
        Dictionary<EntityId, string> names,
        ref double instantBuildPoints,
        ref int created,
        ref double consumed,
        Dictionary<EntityId, List<EntityId>> childrenByParent)
    {
        var nodeEntity = world.GetEntity(nodeId);
        if (nodeEntity is null || !nodeEntity.Has<GroundOrganizationNode>())
            return;

        var node = nodeEntity.Get<GroundOrganizationNode>();
        // Stays the incoming parent unless a formation is built here; in that case the children
        // hang under the new formation.
        var currentParentId = parentFormationId;

        if (node.FormationTemplateEntityId != EntityId.Invalid)
        {
            var templateId = node.FormationTemplateEntityId;
            var resolution = GroundTrainingSupport.ResolveTemplate(world, templateId);
            if (resolution.IsValid)
            {
                var totalBp = resolution.TotalBp;

                // An unlimited budget arrives here as infinity. When the formation costs more than what
                // is left, this node and its whole subtree are skipped, while later siblings are
                // still tried.
                if (totalBp > instantBuildPoints)
                    return;

                // The template's FormationsTrained count gives the sequence number for the default
                // name: with 3 already trained, this one is named as number 4. The counter rises
                // even when a custom name is used.
                var templateRef = world.GetEntity(templateId);
                var formationCount = templateRef is not null && templateRef.Has<GroundFormationTemplate>()
                    ? templateRef.Get<GroundFormationTemplate>().FormationsTrained
                    : 0;

                string formationName;
                if (enterNames && names.TryGetValue(nodeId, out var customName) && !string.IsNullOrWhiteSpace(customName))
                {
                    formationName = customName.Trim();
                }
                else
                {
                    formationName = GroundTrainingSupport.BuildFormationName(world, templateId, formationCount + 1);
                }

                // Increment template's FormationsTrained counter
                if (templateRef is not null && templateRef.Has<GroundFormationTemplate>())
                    templateRef.Get<GroundFormationTemplate>().FormationsTrained++;

                var formationEntity = world.CreateEntity();
                // Related entities are stored as entity ids cast to int, with 0 for none, so a
                // top-level formation gets ParentFormationId 0. Rank and replacement settings come
                // from the template, and UseForReplacements is true only when the template names a
                // replacement template.
                formationEntity.Set(new GroundFormation
                {
                    FormationTemplateId = (int)templateId.Id,
                    RaceEntityId = raceId,
                    PopulationId = (int)colonyId.Id,
                    ShipEntityId = EntityId.Invalid,
                    ParentFormationId = parentFormationId == EntityId.Invalid ? 0 : (int)parentFormationId.Id,
                    AssignedFormationId = 0,
                    FieldPosition = node.FieldPosition,
                    RequiredRank = templateRef is not null && templateRef.Has<GroundFormationTemplate>()
                        ? templateRef.Get<GroundFormationTemplate>().RequiredRank
                        : 0,
                    ActiveSensorsOn = false,
                    Civilian = false,
                    DoNotRecover = false,
                    ReplacementTemplateId = templateRef is not null && templateRef.Has<GroundFormationTemplate>()
                        ? (int)templateRef.Get<GroundFormationTemplate>().ReplacementTemplateEntityId.Id
                        : 0,
                    UseForReplacements = templateRef is not null && templateRef.Has<GroundFormationTemplate>()
                        && templateRef.Get<GroundFormationTemplate>().ReplacementTemplateEntityId != EntityId.Invalid,
                    ReplacementPriority = templateRef is not null && templateRef.Has<GroundFormationTemplate>()
                        ? templateRef.Get<GroundFormationTemplate>().ReplacementPriority
                        : 0
                });
                formationEntity.Set(new MetadataComponent { Name = formationName });

                // Create child element entities for each unit class in the template
                for (var e = 0; e < resolution.Elements.Count; e++)
                {
                    // The element stores the class that
                    // GroundCombatSupport.ResolveClassForProduction returns for the template's
                    // class, not the template's class id directly.
                    var templateElement = resolution.Elements[e];
                    var classId = GroundCombatSupport.ResolveClassForProduction(world, templateElement.UnitClassDefEntityId);

                    var elementEntity = world.CreateEntity();
                    // New elements start at morale 100, fortification level 1 and supply 10, with
                    // STO targeting taken from the defaults for the class.
                    elementEntity.Set(new GroundFormationElement
                    {
                        FormationEntityId = formationEntity.Id,
                        UnitClassDefEntityId = classId,
                        UnitCount = templateElement.Units,
                        SpeciesEntityId = EntityId.Invalid,
                        Morale = 100,
                        FortificationLevel = 1f,
                        CurrentSupply = 10,
                        StoTargetSelection = GroundCombatSupport.DefaultStoTargetingForClass(world, classId)
                    });
                }

                currentParentId = formationEntity.Id;

                // Nothing is subtracted from an unlimited budget, which is why consumed stays zero
                // in that case.
                if (!double.IsPositiveInfinity(instantBuildPoints))
                {
                    instantBuildPoints -= totalBp;
                    consumed += totalBp;
                }

                created++;
            }
        }

        if (childrenByParent.TryGetValue(nodeId, out var children))
        {
            foreach (var childId in children)
            {
                // The budget is shared by reference, so later siblings still run after a skipped
                // subtree, using whatever points are left.
                InstantNodeRecursive(world, childId, colonyId, raceId, currentParentId,
                    enterNames, names, ref instantBuildPoints, ref created, ref consumed, childrenByParent);
            }
        }
    }

    /// <summary>
    /// Lists the race's colonies that have metadata and at least one ground force construction
    /// complex, sorted by ordinal name comparison, so uppercase names come before lowercase ones.
    /// </summary>
    internal static List<(EntityId Id, string Name)> GetGfccColonies(IWorld world, EntityId raceId)
    {
        var result = new List<(EntityId Id, string Name)>();

        world.ForEach<ColonyComponent, MetadataComponent>((id, ref colony, ref meta) =>
        {
            if (colony.OwnerRaceId != raceId)
                return;

            if (HasGroundForceConstructionComplex(world, id))
                result.Add((id, meta.Name.ToString()));
        });

        result.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return result;
    }

    /// <summary>
    /// Scans every capacity component looking for the one on this colony. Once it is found, the
    /// flag makes the remaining callbacks return early, though the scan still runs to its end. A
    /// colony with no capacity component counts as having none.
    /// </summary>
    private static bool HasGroundForceConstructionComplex(IWorld world, EntityId colonyId)
    {
        var found = false;
        world.ForEach<ColonyIndustryCapacityComponent>((id, ref capacity) =>
        {
            if (found || id != colonyId)
                return;
            if (capacity.GroundForceConstructionComplexCount > 0)
                found = true;
        });
        return found;
    }

    /// <summary>
    /// Returns the first root node of the race linked to templateId and creates one only when none
    /// exists, so repeated calls return the same node. The name is used only on creation, and an
    /// existing node keeps its own name.
    /// </summary>
    internal static EntityId EnsureTemplateRootNode(IWorld world, EntityId raceId, EntityId templateId, string name)
    {
        var existing = EntityId.Invalid;
        world.ForEach<GroundOrganizationNode>((id, ref node) =>
        {
            if (existing != EntityId.Invalid)
                return;

            if (node.RaceEntityId == raceId
                && node.ParentOrganizationNodeEntityId == EntityId.Invalid
                && node.FormationTemplateEntityId == templateId)
            {
                existing = id;
            }
        });

        if (existing != EntityId.Invalid)
            return existing;

        return CreateTemplateNode(world, raceId, EntityId.Invalid, templateId, name);
    }

    /// <summary>
    /// Drops sourceNodeId onto targetNodeId and returns a message for the user, or null when there
    /// is nothing to say. A missing source is ignored without a message. Dropping a node onto
    /// itself or onto one of its descendants is refused.
    /// </summary>
    internal static string? ApplyDrag(IWorld world, EntityId sourceNodeId, EntityId targetNodeId)
    {
        var sourceEntity = world.GetEntity(sourceNodeId);
        if (sourceEntity is null || !sourceEntity.Has<GroundOrganizationNode>())
            return null;

        if (IsAncestorOf(world, sourceNodeId, targetNodeId))
            return "You cannot drag a node to a lower level of its own organization. This would create an endless hierarchy.";

        var isRootNode = sourceEntity.Get<GroundOrganizationNode>().ParentOrganizationNodeEntityId == EntityId.Invalid;
        // Root nodes are copied and the original root stays in place; nested nodes are moved
        // instead. MoveNode's result can be ignored here, because its ancestor check and source
        // lookup already passed above.
        if (isRootNode)
            CopySubtree(world, sourceNodeId, targetNodeId);
        else
            MoveNode(world, sourceNodeId, targetNodeId);

        return null;
    }

    /// <summary>
    /// A node's tree id is the prefix gf_org_ followed by the entity id, so id 42 becomes
    /// gf_org_42; TryParseOrgNodeId reverses this.
    /// </summary>
    internal static string OrgNodeId(EntityId id) => $"gf_org_{id.Id}";

    /// <summary>
    /// Accepts only ids in the OrgNodeId form and sets id to 0 on failure. Element rows such as
    /// gf_org_elem_7_3 share the prefix, but the remainder elem_7_3 fails to parse, so they return
    /// false.
    /// </summary>
    internal static bool TryParseOrgNodeId(string? nodeId, out long id)
    {
        id = 0;
        if (string.IsNullOrEmpty(nodeId) || !nodeId.StartsWith("gf_org_"))
            return false;

        return long.TryParse(nodeId[("gf_org_".Length)..], out id);
    }

    /// <summary>
    /// Resolves a display name: EntityId.Invalid gives an empty name, and a missing entity or one
    /// without metadata gives Unknown.
    /// </summary>
    private static string ResolveEntityName(IWorld world, EntityId nodeEntityId)
    {
        if (nodeEntityId == EntityId.Invalid)
            return "";

        var entity = world.GetEntity(nodeEntityId);
        if (entity is null || !entity.Has<MetadataComponent>())
            return "Unknown";

        return entity.Get<MetadataComponent>().Name.ToString();
    }

    /// <summary>
    /// Rounds to a whole number and groups thousands with commas whatever the current culture, so
    /// 1234567.8 becomes 1,234,568.
    /// </summary>
    private static string FormatNum(double value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
