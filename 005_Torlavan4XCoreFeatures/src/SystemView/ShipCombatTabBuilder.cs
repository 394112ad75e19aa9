/*
 * Builds the tree-node and context-menu definitions for a ship's combat tab from read-model
 * snapshots of its fire controls, weapons, contacts and loaded ordnance. BuildAssignmentTree lays
 * out fire controls with their targets, point-defence summaries and assigned weapons, then decoy,
 * unassigned-weapon and missile sections. BuildTargetsTree adds a palette of draggable
 * point-defence settings and the potential targets grouped by race. Node ids follow a
 * "shipcombat:Kind:number" pattern, and each clickable node carries a command name and payload.
 * When an engagement ship id is passed, the commands switch from the naval_org set to the
 * engagement set, whose payloads also carry that ship id.
 */
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.ReadModels;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.SystemView;

internal static class ShipCombatTabBuilder
{
    /// <summary>
    /// Indexed directly by a fire control's point-defence mode number, so position 0 is mode 0; the
    /// palette also uses each index as the mode value it sends.
    /// </summary>
    private static readonly string[] PdModeLabels =
    [
        "Off",
        "Fleet Defense",
        "Range Limited",
        "Point Blank",
        "Self Point Blank",
        "Fleet AMM x1",
        "Fleet AMM x2",
        "Fleet AMM x3",
        "Fleet AMM x4",
        "Fleet AMM x5"
    ];

    /// <summary>
    /// Position p holds the label for priority p + 1, so valid priorities run from 1 to the array
    /// length.
    /// </summary>
    private static readonly string[] PdPriorityLabels =
    [
        "Priority 1",
        "Priority 2",
        "Priority 3",
        "Priority 4",
        "Priority 5"
    ];

    /// <summary>
    /// Pairs each allowed shots-per-target value with its label; the values are not contiguous, so
    /// lookups scan for a match instead of indexing, and 1000 is shown as "Unlimited".
    /// </summary>
    private static readonly (int Value, string Label)[] PdConcentrationOptions =
    [
        (1, "Shots Per Target: 1"),
        (2, "Shots Per Target: 2"),
        (3, "Shots Per Target: 3"),
        (4, "Shots Per Target: 4"),
        (5, "Shots Per Target: 5"),
        (6, "Shots Per Target: 6"),
        (8, "Shots Per Target: 8"),
        (10, "Shots Per Target: 10"),
        (12, "Shots Per Target: 12"),
        (1000, "Shots Per Target: Unlimited")
    ];

    /// <summary>
    /// Returns the top-level nodes in a fixed order: fire controls (only when the ship has any),
    /// decoys, unassigned weapons, then missiles (only when any are loaded); selectedFcId marks the
    /// matching fire-control node as selected.
    /// </summary>
    public static List<TreeNodeDefinition> BuildAssignmentTree(
        IWorld world,
        EntityId shipId,
        EntityId selectedFcId = default,
        EntityId? engagementShipId = null)
    {
        // Both lists are read once up front; the weapon list is filtered per fire control below,
        // and the fire-control list is reused to build every weapon's assign menu.
        List<FireControlInfo> fireControls = CombatEngagementReadModel.CollectFireControls(world, shipId);
        List<WeaponInfo> weapons = CombatEngagementReadModel.CollectWeapons(world, shipId);
        List<TreeNodeDefinition> nodes = [];

        if (fireControls.Count > 0)
        {
            TreeNodeDefinition fireControlSection = new()
            {
                Text = "Fire Controls",
                Icon = "◎",
                Style = "tree-node--section",
                IsExpanded = true
            };

            foreach (FireControlInfo fc in fireControls)
            {
                // Fire-control nodes accept drops, and their ids encode the kind, e.g. a beam fire
                // control with id 42 becomes "shipcombat:BeamFC:42"; the display index is shifted
                // to count from 1.
                TreeNodeDefinition fcNode = new()
                {
                    Id = $"shipcombat:{FcKind(fc.FireControlType)}:{fc.EntityId.Id}",
                    Text = $"{fc.DesignName} #{fc.Index + 1}",
                    Icon = "◆",
                    Style = fc.OpenFire ? "tree-node--fc-armed" : "tree-node--fc-cease",
                    MetaText = $"{(fc.FireControlType == FireControlType.Beam ? "Beam FC" : "Missile FC")}{(fc.OpenFire ? " • Armed" : " • Cease Fire")}",
                    DataId = fc.EntityId.Id,
                    IsExpanded = true,
                    IsSelected = fc.EntityId.Id == selectedFcId.Id,
                    IsDropTarget = true,
                    Command = "core.system_view.select_ship_combat_fc",
                    CommandPayload = new { fcId = fc.EntityId.Id },
                    ContextMenuItems = BuildShipCombatFcContextMenu(fc, engagementShipId)
                };

                // A target child appears only when a target is set; double-clicking it clears that
                // target through whichever command set the engagement id selects.
                if (fc.TargetEntityId != EntityId.Invalid)
                {
                    string targetName = CombatEngagementReadModel.ResolveEntityName(world, fc.TargetEntityId);
                    fcNode.Children.Add(new TreeNodeDefinition
                    {
                        Text = "Target:  " + (string.IsNullOrWhiteSpace(targetName) ? "Unknown contact" : targetName),
                        Icon = "◉",
                        Style = "tree-node--target",
                        Id = $"shipcombat:FcTarget:{fc.EntityId.Id}",
                        DoubleClickCommand = engagementShipId.HasValue
                            ? "core.engagement.clear_target"
                            : "core.naval_org.ship_combat_clear_target",
                        DoubleClickPayload = engagementShipId.HasValue
                            ? new { shipId = engagementShipId.Value.Id, fcId = fc.EntityId.Id }
                            : (object?)new { fcId = fc.EntityId.Id }
                    });
                }

                // Guards the array index below so an out-of-range mode never reads past
                // PdModeLabels.
                bool validPdMode = fc.PointDefenceMode >= 0 && fc.PointDefenceMode < PdModeLabels.Length;
                // Beam fire controls always get a point-defence line; missile fire controls get
                // one only for a valid non-zero mode.
                if (fc.FireControlType == FireControlType.Beam || (fc.PointDefenceMode != 0 && validPdMode))
                {
                    // An invalid mode on a beam fire control falls back to the "Off" label instead
                    // of failing.
                    string summary = $"Point Defence:  {(validPdMode ? PdModeLabels[fc.PointDefenceMode] : PdModeLabels[0])}";
                    if (fc.FireControlType == FireControlType.Beam)
                    {
                        // Beam lines add priority and concentration; missile lines add a minimum
                        // range only when it is positive, e.g. mode 5 with 12.34 reads "Point
                        // Defence:  Fleet AMM x1, Minimum Range 12.3 km".
                        summary += $", {PdPriorityLabel(fc.PointDefencePriority)}, {PdConcentrationLabel(fc.PdFireConcentration)}";
                    }
                    else if (fc.MinimumAmmRange > 0)
                    {
                        summary += $", Minimum Range {fc.MinimumAmmRange:0.#} km";
                    }

                    fcNode.Children.Add(new TreeNodeDefinition
                    {
                        Text = summary,
                        Icon = "🛡",
                        Style = "tree-node--pd",
                        Id = $"shipcombat:PdInfo:{fc.EntityId.Id}"
                    });
                }

                // Lists only weapons whose assigned fire control is this one; a weapon tied to a
                // fire control missing from the list shows up neither here nor among the
                // unassigned weapons.
                foreach (WeaponInfo weapon in weapons.Where(w => w.AssignedFireControlId == fc.EntityId))
                {
                    // Weapon nodes can be dragged onto a fire control or the unassigned section,
                    // and double-clicking one unassigns it.
                    TreeNodeDefinition weaponNode = new()
                    {
                        Id = $"shipcombat:{WeaponKind(weapon.FireControlType)}:{weapon.EntityId.Id}",
                        Text = $"{weapon.DesignName} #{weapon.Index + 1}",
                        Icon = "•",
                        Style = "tree-node--weapon",
                        MetaText = BuildWeaponMeta(world, in weapon),
                        DataId = weapon.EntityId.Id,
                        IsDraggable = true,
                        DoubleClickCommand = engagementShipId.HasValue
                            ? "core.engagement.unassign_weapon"
                            : "core.naval_org.ship_combat_unassign_weapon",
                        DoubleClickPayload = engagementShipId.HasValue
                            ? new { shipId = engagementShipId.Value.Id, weaponId = weapon.EntityId.Id }
                            : (object?)new { weaponId = weapon.EntityId.Id },
                        ContextMenuItems = BuildWeaponContextMenu(fireControls, shipId.Id, weapon.EntityId.Id, weapon.AssignedFireControlId, weapon.FireControlType)
                    };
                    fcNode.Children.Add(weaponNode);
                }

                fireControlSection.Children.Add(fcNode);
            }

            nodes.Add(fireControlSection);
        }

        // The decoy section is always added and carries only the ship's threshold in its text,
        // with no children.
        double decoyThreshold = ShipCombatService.GetDecoyThreshold(world, shipId);
        nodes.Add(new TreeNodeDefinition
        {
            Id = "shipcombat:Decoy:0",
            Text = $"Decoy Launchers. Threshold: {decoyThreshold:0.#} MSP",
            Icon = "◈",
            Style = "tree-node--section",
            IsExpanded = true
        });

        // Weapons with no fire control; the section below is added even when empty so it stays a
        // drop target.
        List<WeaponInfo> unassigned = weapons.Where(w => w.AssignedFireControlId == EntityId.Invalid).ToList();
        TreeNodeDefinition unassignedSection = new()
        {
            Id = "shipcombat:Unassigned:0",
            Text = "Unassigned Weapons",
            Icon = "⋃",
            Style = "tree-node--section",
            IsExpanded = true,
            IsDropTarget = true
        };
        foreach (WeaponInfo weapon in unassigned)
        {
            // Unlike the nodes under a fire control, these have no double-click command, since
            // there is nothing to unassign.
            unassignedSection.Children.Add(new TreeNodeDefinition
            {
                Id = $"shipcombat:{WeaponKind(weapon.FireControlType)}:{weapon.EntityId.Id}",
                Text = $"{weapon.DesignName} #{weapon.Index + 1}",
                Icon = "•",
                Style = "tree-node--weapon",
                MetaText = BuildWeaponMeta(world, in weapon),
                DataId = weapon.EntityId.Id,
                IsDraggable = true,
                ContextMenuItems = BuildWeaponContextMenu(fireControls, shipId.Id, weapon.EntityId.Id, weapon.AssignedFireControlId, weapon.FireControlType)
            });
        }
        nodes.Add(unassignedSection);

        // Each loaded ordnance entry becomes a plain text row of quantity and resolved design
        // name, with no id or command.
        IReadOnlyList<OrdnanceCargoOperationService.LoadedOrdnanceEntry> ordnanceEntries = OrdnanceCargoOperationService.GetLoadedOrdnanceEntries(world, shipId);
        if (ordnanceEntries.Count > 0)
        {
            TreeNodeDefinition missilesSection = new()
            {
                Id = "shipcombat:Missiles:0",
                Text = "Available Missiles",
                Icon = "▲",
                Style = "tree-node--section",
                IsExpanded = true
            };

            foreach (OrdnanceCargoOperationService.LoadedOrdnanceEntry ordnanceEntry in ordnanceEntries)
            {
                string designName = NavalOrganizationQueries.ResolveOrdnanceDesignName(world, ordnanceEntry.DesignHandle);
                missilesSection.Children.Add(new TreeNodeDefinition
                {
                    Text = $"{ordnanceEntry.Quantity}x {designName}",
                    Icon = "▲",
                    Style = "tree-node--missile"
                });
            }

            nodes.Add(missilesSection);
        }

        return nodes;
    }

    /// <summary>
    /// The point-defence palette is added only when the ship has at least one fire control; the
    /// potential-targets section is always added.
    /// </summary>
    public static List<TreeNodeDefinition> BuildTargetsTree(IWorld world, EntityId shipId)
    {
        List<TreeNodeDefinition> nodes = [];

        int fcCount = CombatEngagementReadModel.CountFireControls(world, shipId);
        if (fcCount > 0)
        {
            nodes.Add(BuildPointDefenceNode());
        }

        nodes.Add(BuildPotentialTargetsNode(world, shipId));
        return nodes;
    }

    /// <summary>
    /// Builds three groups of draggable options; each option's payload repeats its own node id, so
    /// a drop or click sends the same "shipcombat:PdX:value" string that identifies the node.
    /// </summary>
    private static TreeNodeDefinition BuildPointDefenceNode()
    {
        TreeNodeDefinition pdSection = new()
        {
            Text = "Point Defence",
            Icon = "🛡",
            Style = "tree-node--section",
            IsExpanded = true
        };

        TreeNodeDefinition modeGroup = new()
        {
            Text = "Mode",
            Icon = "▾",
            Style = "tree-node--pd-group",
            IsExpanded = true
        };

        // Mode options send their array index, e.g. "Fleet AMM x2" is "shipcombat:PdMode:6".
        for (int i = 0; i < PdModeLabels.Length; i++)
        {
            modeGroup.Children.Add(new TreeNodeDefinition
            {
                Id = $"shipcombat:PdMode:{i}",
                Text = PdModeLabels[i],
                Icon = "○",
                DataId = i,
                IsDraggable = true,
                Command = "core.naval_org.ship_combat_apply_pd",
                CommandPayload = new { dropPayload = $"shipcombat:PdMode:{i}" }
            });
        }

        TreeNodeDefinition priorityGroup = new()
        {
            Text = "BFC Engagement Priority (1 = Highest)",
            Icon = "▾",
            Style = "tree-node--pd-group",
            IsExpanded = true
        };

        // Priority options send the 1-based priority, so the first label is
        // "shipcombat:PdPriority:1".
        for (int p = 0; p < PdPriorityLabels.Length; p++)
        {
            priorityGroup.Children.Add(new TreeNodeDefinition
            {
                Id = $"shipcombat:PdPriority:{p + 1}",
                Text = PdPriorityLabels[p],
                Icon = "○",
                DataId = p + 1,
                IsDraggable = true,
                Command = "core.naval_org.ship_combat_apply_pd",
                CommandPayload = new { dropPayload = $"shipcombat:PdPriority:{p + 1}" }
            });
        }

        TreeNodeDefinition concentrationGroup = new()
        {
            Text = "BFC Fire Concentration (Attacks per Inbound)",
            Icon = "▾",
            Style = "tree-node--pd-group",
            IsExpanded = true
        };

        // Concentration options send the listed value rather than the position, e.g. the
        // "Unlimited" row sends "shipcombat:PdConcentration:1000".
        foreach ((int value, string label) in PdConcentrationOptions)
        {
            concentrationGroup.Children.Add(new TreeNodeDefinition
            {
                Id = $"shipcombat:PdConcentration:{value}",
                Text = label,
                Icon = "○",
                DataId = value,
                IsDraggable = true,
                Command = "core.naval_org.ship_combat_apply_pd",
                CommandPayload = new { dropPayload = $"shipcombat:PdConcentration:{value}" }
            });
        }

        pdSection.Children.Add(modeGroup);
        pdSection.Children.Add(priorityGroup);
        pdSection.Children.Add(concentrationGroup);
        return pdSection;
    }

    /// <summary>
    /// Groups contacts by race and sorts both races and contacts by label, ignoring case, so the
    /// tree order does not depend on the read model's order.
    /// </summary>
    private static TreeNodeDefinition BuildPotentialTargetsNode(IWorld world, EntityId shipId)
    {
        TreeNodeDefinition targetsSection = new()
        {
            Text = "Potential Targets",
            Icon = "◉",
            Style = "tree-node--section",
            IsExpanded = true
        };

        List<ContactInfo> contacts = CombatEngagementReadModel.CollectContacts(world, shipId);
        List<FireControlInfo> fireControls = CombatEngagementReadModel.CollectFireControls(world, shipId);
        // The case-insensitive comparer merges races that differ only in case under the first
        // spelling seen.
        Dictionary<string, List<ContactInfo>> byRace = new(StringComparer.OrdinalIgnoreCase);
        const string unknownRace = "Unknown";

        foreach (ContactInfo contact in contacts)
        {
            // Contacts with a blank race name are grouped under "Unknown".
            string raceName = string.IsNullOrWhiteSpace(contact.RaceName) ? unknownRace : contact.RaceName;
            if (!byRace.TryGetValue(raceName, out List<ContactInfo>? list))
            {
                // Creates each race's list on first sight and stores it in the dictionary, so
                // later contacts of that race add to the same list.
                byRace[raceName] = list = [];
            }

            list.Add(contact);
        }

        foreach (string race in byRace.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            TreeNodeDefinition raceNode = new()
            {
                Text = race,
                Icon = "▶",
                Style = "tree-node--race",
                IsExpanded = true
            };

            foreach (ContactInfo contact in byRace[race].OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase))
            {
                // Target nodes can be dragged onto a fire control, and their context menu lists
                // every fire control so the target can be assigned or unassigned there.
                raceNode.Children.Add(new TreeNodeDefinition
                {
                    Id = $"shipcombat:Target:{contact.TargetEntityId.Id}",
                    Text = contact.Label,
                    Icon = "◉",
                    Style = "tree-node--target",
                    DataId = contact.TargetEntityId.Id,
                    IsDraggable = true,
                    Command = "core.naval_org.ship_combat_assign_target",
                    CommandPayload = new { targetId = contact.TargetEntityId.Id },
                    ContextMenuItems = BuildTargetContextMenu(fireControls, shipId.Id, contact.TargetEntityId.Id)
                });
            }

            targetsSection.Children.Add(raceNode);
        }

        return targetsSection;
    }

    /// <summary>
    /// Every item shares one payload, which includes the engagement ship id only when one was
    /// given; without it the payload holds just the fire-control id.
    /// </summary>
    private static List<MenuItemDefinition> BuildShipCombatFcContextMenu(FireControlInfo fc, EntityId? engagementShipId = null)
    {
        long? eid = engagementShipId?.Id;
        string setTarget = engagementShipId.HasValue ? "core.engagement.open_fire_fc" : "core.naval_org.ship_combat_open_fire_fc";
        string setTargetFaw = engagementShipId.HasValue ? "core.engagement.fire_at_will" : "core.naval_org.ship_combat_fire_at_will_fc";
        string clearTarget = engagementShipId.HasValue ? "core.engagement.clear_target" : "core.naval_org.ship_combat_clear_target";
        long fcId = fc.EntityId.Id;
        object payload = eid.HasValue ? new { shipId = eid, fcId } : new { fcId };
        return
        [
            new MenuItemDefinition
            {
                // The label depends on the current open-fire state, but both labels send the same
                // command.
                Text = fc.OpenFire ? "Cease Fire" : "Open Fire",
                Command = setTarget,
                CommandPayload = payload
            },
            new MenuItemDefinition
            {
                Text = "Fire at Will",
                Command = setTargetFaw,
                CommandPayload = payload
            },
            MenuItemDefinition.Separator(),
            new MenuItemDefinition
            {
                Text = "Clear Target",
                IsDisabled = fc.TargetEntityId == EntityId.Invalid,
                Command = clearTarget,
                CommandPayload = payload
            }
        ];
    }

    /// <summary>
    /// One entry per fire control: a direct "Unassign" item when that fire control already targets
    /// this contact, otherwise a submenu with "Assign"; the result is null when there are no fire
    /// controls.
    /// </summary>
    private static List<MenuItemDefinition> BuildTargetContextMenu(
        List<FireControlInfo> fireControls,
        long shipId,
        long targetId)
    {
        List<MenuItemDefinition> menu = [];
        foreach (FireControlInfo fc in fireControls)
        {
            string fcLabel = $"{fc.DesignName} #{fc.Index + 1}";
            if (fc.TargetEntityId.Id == targetId)
            {
                menu.Add(new MenuItemDefinition
                {
                    Text = $"{fcLabel} — Unassign",
                    Command = "core.engagement.clear_target",
                    CommandPayload = new { shipId, fcId = fc.EntityId.Id }
                });
            }
            else
            {
                menu.Add(new MenuItemDefinition
                {
                    Text = fcLabel,
                    Items =
                    [
                        new MenuItemDefinition
                        {
                            Text = "Assign",
                            Command = "core.engagement.assign_target",
                            CommandPayload = new { shipId, fcId = fc.EntityId.Id, targetId }
                        }
                    ]
                });
            }
        }

        return menu.Count > 0 ? menu : null;
    }

    /// <summary>
    /// Only fire controls whose type matches the weapon are offered, so a beam weapon never lists
    /// missile fire controls; the one it is assigned to gets "Unassign", the rest an "Assign"
    /// submenu, and the result is null when nothing matches.
    /// </summary>
    private static List<MenuItemDefinition> BuildWeaponContextMenu(
        List<FireControlInfo> fireControls,
        long shipId,
        long weaponId,
        EntityId assignedFcId,
        FireControlType weaponType)
    {
        List<MenuItemDefinition> menu = [];
        foreach (FireControlInfo fc in fireControls.Where(f => f.FireControlType == weaponType))
        {
            string fcLabel = $"{fc.DesignName} #{fc.Index + 1}";
            if (fc.EntityId == assignedFcId)
            {
                menu.Add(new MenuItemDefinition
                {
                    Text = $"{fcLabel} — Unassign",
                    Command = "core.engagement.unassign_weapon",
                    CommandPayload = new { shipId, weaponId }
                });
            }
            else
            {
                menu.Add(new MenuItemDefinition
                {
                    Text = fcLabel,
                    Items =
                    [
                        new MenuItemDefinition
                        {
                            Text = "Assign",
                            Command = "core.engagement.assign_weapon",
                            CommandPayload = new { shipId, weaponId, fcId = fc.EntityId.Id }
                        }
                    ]
                });
            }
        }

        return menu.Count > 0 ? menu : null;
    }

    /// <summary>
    /// Joins the optional missile name and recharge time with " • ", giving an empty string when
    /// neither applies.
    /// </summary>
    private static string BuildWeaponMeta(IWorld world, in WeaponInfo weapon)
    {
        List<string> parts = [];
        string loadedMissile = ResolveLoadedMissileForWeapon(world, in weapon);
        if (!string.IsNullOrWhiteSpace(loadedMissile))
        {
            parts.Add($"MSL: {loadedMissile}");
        }

        // Recharge times of 0.05 seconds or less are left out; e.g. 4.5 shows "Recharge 4.5s" and
        // 10.0 shows "Recharge 10s".
        if (weapon.RechargeSeconds > 0.05)
        {
            parts.Add($"Recharge {weapon.RechargeSeconds:0.#}s");
        }

        return string.Join(" • ", parts);
    }

    private static string ResolveLoadedMissileForWeapon(IWorld world, in WeaponInfo weapon)
    {
        return string.Empty;
    }

    /// <summary>
    /// Out-of-range priorities, including 0, display as "Priority 3"; e.g. 2 maps to
    /// PdPriorityLabels[1].
    /// </summary>
    private static string PdPriorityLabel(int priority)
        => priority >= 1 && priority <= PdPriorityLabels.Length
            ? PdPriorityLabels[priority - 1]
            : "Priority 3";

    /// <summary>
    /// Scans for an exact value match; a value not in the table, such as 7, falls back to the first
    /// label, "Shots Per Target: 1".
    /// </summary>
    private static string PdConcentrationLabel(int concentration)
    {
        foreach ((int value, string label) in PdConcentrationOptions)
        {
            if (value == concentration)
            {
                return label;
            }
        }

        return PdConcentrationOptions[0].Label;
    }

    /// <summary>
    /// These kind strings form the middle segment of fire-control and weapon node ids; any non-beam
    /// type is treated as missile.
    /// </summary>
    private static string FcKind(FireControlType type) => type == FireControlType.Beam ? "BeamFC" : "MissileFC";
    private static string WeaponKind(FireControlType type) => type == FireControlType.Beam ? "BeamWeapon" : "MissileWeapon";
}
