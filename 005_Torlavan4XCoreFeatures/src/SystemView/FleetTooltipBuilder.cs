/*
 * Builds tooltip widget lists and severity strings for fleets, civilian fleets, shipping lines,
 * ships, sub-fleets and squadrons. Every value comes from a NavalOrganizationSnapshot. Each public
 * builder looks up its entity and returns an empty list when the entity is absent. Otherwise it
 * appends rows through TooltipBuilder: a title, tag badges, sections separated by Section(), and a
 * footer hint, all passed to TooltipBuilder.Wrap. Ship membership comes from a recursive walk over
 * direct ships and nested sub-fleets, and counts, class mixes, tags, cargo totals, resource
 * percentages and severities all derive from it. BuildMinimalShipSnapshot fills a snapshot
 * straight from the ECS world with ship and class data only; it adds no fleet, sub-fleet or
 * squadron maps itself.
 */
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Ship.Components;
using System.Linq;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Builds structured WidgetDefinition tooltips for fleet and ship entities in the system view.
/// All tooltips use TooltipBuilder for visual consistency. Zero fine-grained types are exposed.
/// </summary>
internal static class FleetTooltipBuilder
{
    /// <summary>
    /// Builds a structured tooltip for a military fleet showing classification,
    /// ship composition, location, resource status, and maintenance state.
    /// </summary>
    public static List<WidgetDefinition> BuildFleetTooltip(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // An unknown fleet id yields an empty, unwrapped list, so the caller gets no rows at all.
        if (!snapshot.Fleets.TryGetValue(fleetId, out FleetComponent fleet))
            return new List<WidgetDefinition>();

        // Civilian fleets are diverted before any military rows are built. The already-fetched
        // FleetComponent is handed over so it is not looked up again.
        if (snapshot.CivilianFleetIds.Contains(fleetId))
            return BuildCivilianFleetTooltip(snapshot, fleetId, fleet);

        var rows = new List<WidgetDefinition>();

        // Title: fleet name
        string fleetName = ResolveMetadataName(snapshot, fleetId);
        // ResolveMetadataName falls back to "Entity {id}" when the snapshot holds no name for the
        // fleet.
        rows.Add(TooltipBuilder.Title(fleetName));

        // Tag badges
        var badges = BuildFleetTags(snapshot, fleetId);
        if (badges.Count > 0)
            rows.Add(TooltipBuilder.Tags(badges.ToArray()));

        rows.Add(TooltipBuilder.Section());

        // Location
        rows.Add(TooltipBuilder.SectionTitle("Location"));
        rows.Add(TooltipBuilder.FieldRow("System", ResolveMetadataName(snapshot, fleet.SystemEntityId)));
        // An OrbitBodyId of 0 is treated as not orbiting anything, so no Orbit row is added.
        if (fleet.OrbitBodyId != 0)
            rows.Add(TooltipBuilder.FieldRow("Orbit", ResolveMetadataName(snapshot, fleet.OrbitBodyId)));

        rows.Add(TooltipBuilder.Section());

        // Status
        rows.Add(TooltipBuilder.SectionTitle("Status"));
        // Only a positive speed gets a row; a stationary fleet shows no Speed line at all.
        if (fleet.Speed > 0)
            rows.Add(TooltipBuilder.FieldRow("Speed", FormatSpeed(fleet.Speed)));

        // The count covers direct ships plus ships in every nested sub-fleet, because it uses the
        // same recursive walk as the other fleet helpers.
        int shipCount = CountShipsInFleet(snapshot, fleetId);
        rows.Add(TooltipBuilder.FieldRow("Ships", shipCount.ToString()));

        // BuildClassComposition returns null for a fleet with no ships, which suppresses the
        // Classes row.
        string? classList = BuildClassComposition(snapshot, fleetId);
        if (classList != null)
            rows.Add(TooltipBuilder.FieldRow("Classes", classList));

        // Fleet resource aggregates
        var (fleetFuelPct, fleetMspPct) = ComputeFleetResourceAggregates(snapshot, fleetId);
        // Either percentage is null when no ship has both resources and class stats with nonzero
        // capacity. Example: 300 fuel of 1000 capacity gives 30.0%, which gets the plain
        // field-value class from GetProgressValueClass.
        if (fleetFuelPct.HasValue || fleetMspPct.HasValue)
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Resources"));
            if (fleetFuelPct.HasValue)
                rows.Add(TooltipBuilder.FieldRow("Fuel",
                    FormatPercent(fleetFuelPct.Value), GetProgressValueClass(fleetFuelPct.Value)));
            if (fleetMspPct.HasValue)
                rows.Add(TooltipBuilder.FieldRow("MSP",
                    FormatPercent(fleetMspPct.Value), GetProgressValueClass(fleetMspPct.Value)));
        }

        // The cargo helper decides on its own whether to add a separator and section; it appends
        // nothing when the fleet carries no cargo.
        AppendFleetCargoSection(snapshot, fleetId, rows);

        // Footer hint
        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.FooterHint("Click to select fleet"));

        // Wrap is applied last, so every row must already be in the list at this point.
        return TooltipBuilder.Wrap(rows);
    }

    // ====== CIVILIAN FLEET TOOLTIP ======

    /// <summary>
    /// Builds a simplified tooltip for a civilian fleet showing shipping line info,
    /// ship roles, wealth, and location.
    /// </summary>
    public static List<WidgetDefinition> BuildCivilianFleetTooltip(
        NavalOrganizationSnapshot snapshot, long fleetId, FleetComponent fleet)
    {
        // The civilian layout replaces the Status and Resources sections with role badges and
        // shipping-line info.
        var rows = new List<WidgetDefinition>();

        // Title
        string fleetName = ResolveMetadataName(snapshot, fleetId);
        rows.Add(TooltipBuilder.Title(fleetName));

        // Tag badges
        var badges = new List<(string Text, string Variant)> { ("Civilian", "Muted") };

        // Count ship roles
        var shipIds = EnumerateShipIdsForFleet(snapshot, fleetId).ToList();
        // Only ships with a CivilianShips entry are counted by role. Other ships in the fleet add
        // no badge.
        var roleCounts = new Dictionary<CivilianShipRole, int>();
        foreach (var sid in shipIds)
        {
            if (snapshot.CivilianShips.TryGetValue(sid.Id, out var civShip))
            {
                // On a miss, TryGetValue leaves count at 0, so the first ship of a role stores 1.
                roleCounts.TryGetValue(civShip.Role, out int count);
                roleCounts[civShip.Role] = count + 1;
            }
        }

        // Roles are ordered by descending count. OrderByDescending is stable, so ties keep the
        // dictionary's enumeration order.
        foreach (var kvp in roleCounts.OrderByDescending(kvp => kvp.Value))
        {
            // Role values outside the three named cases print their number, for example "Role 7".
            var roleName = kvp.Key switch
            {
                CivilianShipRole.Freighter => "Freighter",
                CivilianShipRole.ColonyShip => "Colony Ship",
                CivilianShipRole.Liner => "Liner",
                _ => $"Role {(int)kvp.Key}",
            };
            // Each badge reads like "3× Freighter".
            badges.Add(($"{kvp.Value}× {roleName}", "Success"));
        }

        // The list always holds the Civilian badge, so this row is always present for civilian
        // fleets.
        rows.Add(TooltipBuilder.Tags(badges.ToArray()));

        // Shipping line info
        var line = ResolveShippingLineForFleet(snapshot, fleetId);
        // ResolveShippingLineForFleet scans every line and returns null when the fleet belongs to
        // none; the whole Shipping Line section is then skipped.
        if (line != null)
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Shipping Line"));
            rows.Add(TooltipBuilder.FieldRow("Company", line.Value.CompanyName.ToString()));
            // A zero balance is hidden here. A negative balance prints in parentheses through
            // FormatCost, for example -12.5 becomes "(12.5)".
            if (line.Value.WealthBalance != 0)
                rows.Add(TooltipBuilder.FieldRow("Wealth", FormatCost(line.Value.WealthBalance)));
            // FormatPercent does not scale its input, so a stored 12.5 prints as "12.5%".
            if (line.Value.TaxRate > 0)
                rows.Add(TooltipBuilder.FieldRow("Tax Rate", FormatPercent(line.Value.TaxRate)));
        }

        // This separator comes before Location whether or not the Shipping Line section was added.
        rows.Add(TooltipBuilder.Section());

        // Location
        rows.Add(TooltipBuilder.SectionTitle("Location"));
        // Civilian fleets put Speed under Location because they have no Status section.
        rows.Add(TooltipBuilder.FieldRow("System", ResolveMetadataName(snapshot, fleet.SystemEntityId)));
        if (fleet.OrbitBodyId != 0)
            rows.Add(TooltipBuilder.FieldRow("Orbit", ResolveMetadataName(snapshot, fleet.OrbitBodyId)));
        if (fleet.Speed > 0)
            rows.Add(TooltipBuilder.FieldRow("Speed", FormatSpeed(fleet.Speed)));

        // Footer hint
        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.FooterHint("Click to select fleet"));

        return TooltipBuilder.Wrap(rows);
    }

    /// <summary>
    /// Builds a tooltip for a shipping line node: company name, wealth balance,
    /// tax rate, home colony, and fleet count. Used when no specific fleet is
    /// hovered on the projection map.
    /// </summary>
    public static List<WidgetDefinition> BuildShippingLineTooltip(
        NavalOrganizationSnapshot snapshot, long shippingLineId)
    {
        // An unknown shipping line id returns an empty list without wrapping.
        if (!snapshot.ShippingLines.TryGetValue(shippingLineId, out var line))
            return new List<WidgetDefinition>();

        var rows = new List<WidgetDefinition>();

        // A blank or whitespace company name falls back to "Shipping Line {id}".
        string displayName = BuildNameOrFallback(
            line.CompanyName.ToString(), $"Shipping Line {shippingLineId}");
        rows.Add(TooltipBuilder.Title(displayName));
        // Shipping lines always carry the single Civilian badge.
        rows.Add(TooltipBuilder.Tags(("Civilian", "Muted")));

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Company Info"));
        // The short name is converted twice, once for the blank check and once for the row; a
        // blank short name produces no row.
        if (!string.IsNullOrWhiteSpace(line.ShortName.ToString()))
            rows.Add(TooltipBuilder.FieldRow("Short Name", line.ShortName.ToString()));
        // Wealth is always shown here, including zero, unlike the civilian fleet tooltip, which
        // hides a zero balance.
        rows.Add(TooltipBuilder.FieldRow("Wealth", FormatCost(line.WealthBalance)));
        if (line.TaxRate > 0)
            rows.Add(TooltipBuilder.FieldRow("Tax Rate", FormatPercent(line.TaxRate)));
        if (line.HomeColonyEntityId != 0)
            rows.Add(TooltipBuilder.FieldRow("Home Colony",
                ResolveMetadataName(snapshot, line.HomeColonyEntityId)));

        // Fleet count
        int fleetCount;
        List<EntityId>? fleetIds;
        // When the line has no fleet entry, fleetIds stays null and the count is 0. The next line
        // relies on that null.
        fleetCount = snapshot.FleetIdsByShippingLine.TryGetValue(shippingLineId, out fleetIds)
            ? fleetIds.Count : 0;
        // Ships are summed over the full recursive walk of every fleet in the line, so ships in
        // nested sub-fleets are included.
        int totalShips = fleetIds != null ? fleetIds.SelectMany(fid => EnumerateShipIdsForFleet(snapshot, fid.Id)).Count() : 0;

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Fleet"));
        rows.Add(TooltipBuilder.FieldRow("Fleets", fleetCount.ToString()));
        rows.Add(TooltipBuilder.FieldRow("Ships", totalShips.ToString()));

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.FooterHint("Click to select"));

        return TooltipBuilder.Wrap(rows);
    }

    /// <summary>
    /// Builds a structured tooltip for a ship showing resources, crew, training,
    /// maintenance, commanding officer, and cargo sections.
    /// </summary>
    public static List<WidgetDefinition> BuildShipTooltip(
        NavalOrganizationSnapshot snapshot, long shipId)
    {
        // An unknown ship id returns an empty list without wrapping.
        if (!snapshot.Ships.TryGetValue(shipId, out ShipInstance ship))
            return new List<WidgetDefinition>();

        var rows = new List<WidgetDefinition>();

        // Title: ship name
        rows.Add(TooltipBuilder.Title(ship.ShipName.ToString()));

        // Subtitle: class name + tonnage
        string className = ResolveShipClassName(snapshot, shipId);
        // The size is in class units and is 0 when the class ref or class is missing. The subtitle
        // then reads, for example, "Unclassified Ship — 0 tons".
        double totalSizeHs = ResolveShipClassSize(snapshot, shipId);
        // FormatTons converts the class size to tons before it is joined with the class name.
        rows.Add(TooltipBuilder.Subtitle(className + " — " + FormatTons(totalSizeHs)));

        // Tags
        var shipClass = ResolveClass(snapshot, shipId);
        // The resolved class, or null, feeds the Commercial, Fighter and Station badges.
        var badges = BuildShipTags(snapshot, shipId, shipClass);
        if (badges.Count > 0)
            rows.Add(TooltipBuilder.Tags(badges.ToArray()));

        // Resources section (fuel, MSP, shields as progress)
        var classStats = ResolveClassStats(snapshot, shipId);
        // The Resources section needs both ship resources and class stats. The shield bar is
        // nested inside it, so a ship lacking either shows no shield bar even when it has shield
        // state.
        if (snapshot.ShipResources.TryGetValue(shipId, out var resources) && classStats is ShipClassStats fuelStats)
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Resources"));

            // The capacity check prevents a division by zero. Example: 250 fuel of 1000 is 25%,
            // which is not below 25, so GetProgressVariant returns "warning".
            if (fuelStats.FuelCapacity > 0)
            {
                double fuelPct = resources.Fuel / fuelStats.FuelCapacity * 100;
                rows.Add(TooltipBuilder.ProgressSection("Fuel",
                    resources.Fuel, fuelStats.FuelCapacity, GetProgressVariant(fuelPct)));
            }

            // MSP progress bar
            if (fuelStats.MSPStored > 0)
            {
                // MSPStored serves as the capacity for maintenance supply points, and a zero value
                // skips the bar.
                double mspPct = resources.MaintSupplyPoints / fuelStats.MSPStored * 100;
                rows.Add(TooltipBuilder.ProgressSection("MSP",
                    resources.MaintSupplyPoints, fuelStats.MSPStored,
                    GetProgressVariant(mspPct)));
            }

            // Shield progress bar
            if (snapshot.ShipShields.TryGetValue(shipId, out var shields) && shields.MaxStrength > 0)
            {
                // The shield bar appears only when MaxStrength is positive. Example: 40 of 50 is
                // 80%, giving "success".
                double shieldPct = shields.CurrentStrength / shields.MaxStrength * 100;
                rows.Add(TooltipBuilder.ProgressSection("Shields",
                    shields.CurrentStrength, shields.MaxStrength,
                    GetProgressVariant(shieldPct)));
            }
        }

        // Crew & Training section (own section with its own separator)
        bool hasCrew = snapshot.ShipCrew.TryGetValue(shipId, out var shipCrew);
        // Both lookups run before the check so their out values are available inside the section.
        bool hasTraining = snapshot.ShipTraining.TryGetValue(shipId, out var training);
        if (hasCrew || hasTraining)
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Crew & Training"));

            // Missing class stats give a total of 0. That hides the Crew row even when crew data
            // exists, while the section title is still added.
            int totalCrew = classStats?.CrewTotal ?? 0;
            if (hasCrew && totalCrew > 0)
            {
                rows.Add(TooltipBuilder.FieldRow("Crew",
                    $"{shipCrew.CurrentCrewTotal} / {totalCrew}"));
            }

            if (hasTraining)
            {
                // Training is measured against a fixed 500 points. Example: 250 points is 50%,
                // which falls in the 50–75 band, so the variant is null.
                rows.Add(TooltipBuilder.ProgressSection("Training",
                    training.TFPoints, 500,
                    GetProgressVariant(training.TFPoints / 500.0 * 100)));
            }
        }

        // Commanding officer
        var assignedLeaderId = NavalOrganizationHierarchyProjection.ResolveAssignedLeaderId(snapshot, shipId);
        // EntityId.Invalid marks a ship with no assigned leader, and the whole Commanding Officer
        // section is then skipped.
        if (assignedLeaderId != EntityId.Invalid)
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Commanding Officer"));
            // The leader's display text comes from the detail builder; "Crew_Training" is passed
            // through as its third argument.
            var coName = NavalOrganizationDetailBuilder.ResolveLeaderDisplayText(
                snapshot, assignedLeaderId, "Crew_Training");
            rows.Add(TooltipBuilder.FieldRow("CO", coName));
        }

        // Maintenance section
        if (snapshot.ShipMaintenance.TryGetValue(shipId, out var maint))
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Maintenance"));

            // Only the numeric states 1 and 2 have names; any other value, 0 included, is shown as
            // Normal.
            var maintState = maint.State switch
            {
                1 => "Overhauling",   // MaintenanceStates.InOverhaul
                2 => "Overdue",       // MaintenanceStates.Overdue
                _ => "Normal",
            };
            // A null class leaves the field value in its default styling.
            var maintColor = maint.State switch
            {
                1 => "ps-tooltip-field-value",          // InOverhaul -> muted grey
                2 => "ps-tooltip-field-value--accent",  // Overdue -> warning amber
                _ => null,                                // Normal -> default accent
            };

            rows.Add(TooltipBuilder.FieldRow("State", maintState, maintColor));

            // A zero or negative rate is hidden. A positive one prints with one decimal, for
            // example "12.5/year".
            if (maint.ClassMspRate > 0)
                rows.Add(TooltipBuilder.FieldRow("MSP Rate",
                    $"{maint.ClassMspRate:N1}/year"));

            // Damage-aware field. Only surface it when outstanding.
            if (maint.DamageCost > 0)
                rows.Add(TooltipBuilder.FieldRow("Damage",
                    $"{maint.DamageCost:N0} BP", "ps-tooltip-field-value--accent"));
        }

        // The ship cargo section is appended after maintenance and only when the ship carries
        // something.
        AppendShipCargoSection(snapshot, shipId, rows);

        // Footer hint
        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.FooterHint("Click to select ship"));

        return TooltipBuilder.Wrap(rows);
    }

    /// <summary>
    /// Builds a structured tooltip for a sub-fleet showing composition.
    /// </summary>
    public static List<WidgetDefinition> BuildSubFleetTooltip(
        NavalOrganizationSnapshot snapshot, long subFleetId)
    {
        // An unknown sub-fleet id returns an empty list without wrapping.
        if (!snapshot.SubFleets.TryGetValue(subFleetId, out var subFleet))
            return new List<WidgetDefinition>();

        var rows = new List<WidgetDefinition>();

        // A blank name falls back to "Sub-Fleet {id}".
        string displayName = BuildNameOrFallback(subFleet.Name.ToString(), $"Sub-Fleet {subFleetId}");
        rows.Add(TooltipBuilder.Title(displayName));

        // The count includes ships in child sub-fleets at any depth.
        int shipCount = CountShipsInSubFleet(snapshot, subFleetId);

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Composition"));
        rows.Add(TooltipBuilder.FieldRow("Ships", shipCount.ToString()));

        // Returns null for an empty sub-fleet, which hides the Classes row.
        string? classList = BuildSubFleetClassComposition(snapshot, subFleetId);
        if (classList != null)
            rows.Add(TooltipBuilder.FieldRow("Classes", classList));

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.FooterHint("Click to select"));

        return TooltipBuilder.Wrap(rows);
    }

    /// <summary>
    /// Builds a structured tooltip for a squadron showing membership.
    /// </summary>
    public static List<WidgetDefinition> BuildSquadronTooltip(
        NavalOrganizationSnapshot snapshot, long squadronId)
    {
        // An unknown squadron id returns an empty list without wrapping.
        if (!snapshot.Squadrons.TryGetValue(squadronId, out var squadron))
            return new List<WidgetDefinition>();

        var rows = new List<WidgetDefinition>();

        string displayName = BuildNameOrFallback(squadron.Name.ToString(), $"Squadron {squadronId}");
        rows.Add(TooltipBuilder.Title(displayName));

        int memberCount;
        List<EntityId>? memberIds;
        // A squadron with no membership entry leaves memberIds null and the count at 0, so the
        // name list below is skipped.
        memberCount = snapshot.ShipIdsBySquadron.TryGetValue(squadronId, out memberIds)
            ? memberIds.Count : 0;

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Members"));
        rows.Add(TooltipBuilder.FieldRow("Count", memberCount.ToString()));

        // List up to 6 ship names
        if (memberIds != null)
        {
            // Members missing from Ships are skipped here but still counted. Example: with 9
            // members, up to six names print, followed by "... +3 more".
            foreach (var shipId in memberIds.Take(6))
            {
                if (snapshot.Ships.TryGetValue(shipId.Id, out var ship))
                    rows.Add(TooltipBuilder.Body($"  • {ship.ShipName}"));
            }
            // The overflow line is based on the member count, not on how many names actually
            // printed.
            if (memberIds.Count > 6)
                rows.Add(TooltipBuilder.Body($"  • ... +{memberIds.Count - 6} more"));
        }

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.FooterHint("Click to select"));

        return TooltipBuilder.Wrap(rows);
    }

    // ====== SEVERITY ASSESSMENT ======

    /// <summary>
    /// Computes the ADR 0033 severity classification for a fleet node.
    /// Returns "danger", "warning", or "info" based on worst constituent ship state.
    /// </summary>
    public static string GetFleetSeverity(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // Damage is checked first, so a fleet with both damaged and overdue ships reports
        // "danger". This path never yields "muted", unlike the sub-fleet and squadron paths, which
        // go through WorstSeverityAmongShips.
        if (HasDamagedShipsInFleet(snapshot, fleetId))
            return "danger";
        if (HasOverdueShipsInFleet(snapshot, fleetId))
            return "warning";
        return "info";
    }

    /// <summary>
    /// Computes the ADR 0033 severity classification for a ship node.
    /// </summary>
    public static string GetShipSeverity(
        NavalOrganizationSnapshot snapshot, long shipId)
    {
        // Maintenance checks come before class checks, so a damaged commercial ship is "danger",
        // not "info".
        if (snapshot.ShipMaintenance.TryGetValue(shipId, out var maint))
        {
            if (maint.DamageCost > 0) return "danger";
            if (maint.State == 2) return "warning"; // MaintenanceStates.Overdue
        }

        var sc = ResolveClass(snapshot, shipId);
        if (sc is ShipClass cls)
        {
            // Commercial is tested before FighterClass, so a class flagged as both yields "info".
            if (cls.Commercial) return "info";
            if (cls.FighterClass) return "muted";
        }

        return "info";
    }

    /// <summary>
    /// Computes the ADR 0033 severity classification for a sub-fleet node.
    /// </summary>
    public static string GetSubFleetSeverity(
        NavalOrganizationSnapshot snapshot, long subFleetId)
    {
        // The sub-fleet walk includes nested child sub-fleets; an empty sub-fleet gives "info".
        return WorstSeverityAmongShips(EnumerateShipIdsForSubFleet(snapshot, subFleetId), snapshot);
    }

    /// <summary>
    /// Computes the ADR 0033 severity classification for a squadron node.
    /// </summary>
    public static string GetSquadronSeverity(
        NavalOrganizationSnapshot snapshot, long squadronId)
    {
        // A squadron with no member entry is "info".
        if (!snapshot.ShipIdsBySquadron.TryGetValue(squadronId, out var members))
            return "info";
        return WorstSeverityAmongShips(members, snapshot);
    }

    // ====== MINIMAL SNAPSHOT FOR LAZY DETAIL RESOLUTION ======

    /// <summary>
    /// Builds a minimal snapshot of all non-destroyed ship entities from the ECS world.
    /// Used by the lazy detail resolution path when the event-driven snapshot
    /// does not contain the hovered entity. Collects ship, class, and metadata
    /// data directly from the world without organizational hierarchy context.
    /// </summary>
    public static NavalOrganizationSnapshot BuildMinimalShipSnapshot(
        IWorld world, IGameRegistry registry)
    {
        // The snapshot is rooted at EntityId.Invalid and holds the world reference. Only the maps
        // filled below have content.
        var snapshot = new NavalOrganizationSnapshot(EntityId.Invalid, registry) { World = world };

        // ForEach visits every ShipInstance. Destroyed ships return immediately and appear in no
        // map.
        world.ForEach<ShipInstance>((EntityId shipId, ref ShipInstance ship) =>
        {
            if (ship.Destroyed) return;
            // The ship is stored before its entity is fetched, so a ship whose entity cannot be
            // fetched stays in Ships with no other data.
            snapshot.Ships[shipId.Id] = ship;

            var entity = world.GetEntity(shipId);
            if (entity == null) return;

            // Each optional component is copied only when present. An absent component leaves no
            // key, and the tooltip builders then skip the matching section.
            if (entity.Has<MetadataComponent>())
                snapshot.MetadataNames[shipId.Id] = entity.Get<MetadataComponent>().Name.ToString();

            if (entity.Has<ShipClassRef>())
                snapshot.ShipClassRefs[shipId.Id] = entity.Get<ShipClassRef>();

            if (entity.Has<ShipResources>())
                snapshot.ShipResources[shipId.Id] = entity.Get<ShipResources>();

            if (entity.Has<ShipShieldState>())
                snapshot.ShipShields[shipId.Id] = entity.Get<ShipShieldState>();

            if (entity.Has<ShipCrew>())
                snapshot.ShipCrew[shipId.Id] = entity.Get<ShipCrew>();

            if (entity.Has<ShipTrainingState>())
                snapshot.ShipTraining[shipId.Id] = entity.Get<ShipTrainingState>();

            if (entity.Has<ShipMaintenanceState>())
                snapshot.ShipMaintenance[shipId.Id] = entity.Get<ShipMaintenanceState>();

            if (entity.Has<ShipArmourDamage>())
                snapshot.ShipArmour[shipId.Id] = entity.Get<ShipArmourDamage>();

            if (entity.Has<ShipTimestamps>())
                snapshot.ShipTimestamps[shipId.Id] = entity.Get<ShipTimestamps>();

            if (entity.Has<ShipInstallationCargo>())
                snapshot.ShipInstallationCargo[shipId.Id] = entity.Get<ShipInstallationCargo>();
            if (entity.Has<ShipComponentCargo>())
                snapshot.ShipComponentCargo[shipId.Id] = entity.Get<ShipComponentCargo>();
            if (entity.Has<ShipOrdnanceCargo>())
                snapshot.ShipOrdnanceCargo[shipId.Id] = entity.Get<ShipOrdnanceCargo>();
            if (entity.Has<ColonistCargoComponent>())
                snapshot.ColonistCargo[shipId.Id] = entity.Get<ColonistCargoComponent>();
        });

        // Collect class data used by the tooltip
        foreach (var kvp in snapshot.ShipClassRefs)
        {
            // Many ships can share a class, so a class already gathered is skipped.
            long classId = kvp.Value.ClassEntityId;
            if (snapshot.Classes.ContainsKey(classId)) continue;

            // The class entity is looked up with generation 0 built from the stored class id.
            var classEntity = world.GetEntity(new EntityId(classId, 0));
            if (classEntity == null) continue;

            if (classEntity.Has<ShipClass>())
                snapshot.Classes[classId] = classEntity.Get<ShipClass>();
            if (classEntity.Has<ShipClassStats>())
                snapshot.ClassStats[classId] = classEntity.Get<ShipClassStats>();
            // An existing MetadataNames entry for the same id is kept rather than overwritten.
            if (classEntity.Has<MetadataComponent>() &&
                !snapshot.MetadataNames.ContainsKey(classId))
                snapshot.MetadataNames[classId] = classEntity.Get<MetadataComponent>().Name.ToString();
        }

        // Cargo entries are separate entities keyed by ShipEntityId. They are gathered without
        // checking whether their ship was kept above.
        world.ForEach<ShipCargoEntry>((EntityId _, ref ShipCargoEntry entry) =>
        {
            long shipId = entry.ShipEntityId.Id;
            if (!snapshot.MineralCargo.TryGetValue(shipId, out var list))
            {
                // A ship's mineral list is created on its first cargo entry and appended to
                // afterwards.
                list = new List<(int ResourceHandle, double Amount)>();
                snapshot.MineralCargo[shipId] = list;
            }
            list.Add((entry.ResourceHandle, entry.Amount));
        });

        return snapshot;
    }

    // ====== HELPERS ======

    /// <summary>
    /// Resolves entity display name from snapshot metadata.
    /// </summary>
    private static string ResolveMetadataName(
        NavalOrganizationSnapshot snapshot, long entityId)
    {
        // A missing name falls back to "Entity {id}".
        if (!snapshot.MetadataNames.TryGetValue(entityId, out var name))
            return $"Entity {entityId}";
        return name;
    }

    /// <summary>
    /// Resolves the ship class name for a given ship via the snapshot.
    /// </summary>
    private static string ResolveShipClassName(
        NavalOrganizationSnapshot snapshot, long shipId)
    {
        // The fallbacks run in order: no class ref gives "Unclassified Ship", an unknown class
        // gives "Class {id}", and a blank class name also gives "Class {id}".
        if (!snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef))
            return "Unclassified Ship";
        if (!snapshot.Classes.TryGetValue(classRef.ClassEntityId, out var cls))
            return $"Class {classRef.ClassEntityId}";
        return BuildNameOrFallback(cls.ClassName.ToString(),
            $"Class {classRef.ClassEntityId}");
    }

    /// <summary>
    /// Returns 0 whenever the class ref or class is missing; FormatTons then prints 0 tons.
    /// </summary>
    private static double ResolveShipClassSize(
        NavalOrganizationSnapshot snapshot, long shipId)
    {
        if (!snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef))
            return 0;
        if (!snapshot.Classes.TryGetValue(classRef.ClassEntityId, out var cls))
            return 0;
        return cls.TotalSize;
    }

    /// <summary>
    /// Returns null when either the class ref or the class is missing; the callers treat null as no
    /// class flags.
    /// </summary>
    private static ShipClass? ResolveClass(
        NavalOrganizationSnapshot snapshot, long shipId)
    {
        if (!snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef))
            return null;
        if (!snapshot.Classes.TryGetValue(classRef.ClassEntityId, out var cls))
            return null;
        return cls;
    }

    /// <summary>
    /// Stats are read from ClassStats rather than Classes, so a class can resolve while its stats
    /// do not.
    /// </summary>
    private static ShipClassStats? ResolveClassStats(
        NavalOrganizationSnapshot snapshot, long shipId)
    {
        if (!snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef))
            return null;
        if (!snapshot.ClassStats.TryGetValue(classRef.ClassEntityId, out var stats))
            return null;
        return stats;
    }

    /// <summary>
    /// Enumerates ship IDs for a fleet, including both direct and sub-fleet members.
    /// </summary>
    private static IEnumerable<EntityId> EnumerateShipIdsForFleet(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // Direct ships are yielded before sub-fleet ships. The iterator is lazy, so each
        // enumeration walks the maps again, and callers that reuse the result call ToList.
        if (snapshot.DirectShipIdsByFleet.TryGetValue(fleetId, out var directShips))
        {
            foreach (var id in directShips)
                yield return id;
        }

        // Only root sub-fleets are listed per fleet; deeper levels are reached through
        // ChildSubFleetIdsByParent in the sub-fleet walk.
        if (snapshot.RootSubFleetIdsByFleet.TryGetValue(fleetId, out var subFleetIds))
        {
            foreach (var subFleetId in subFleetIds)
            {
                foreach (var id in EnumerateShipIdsForSubFleet(snapshot, subFleetId.Id))
                    yield return id;
            }
        }
    }

    /// <summary>
    /// Enumerates ship IDs for a sub-fleet.
    /// </summary>
    private static IEnumerable<EntityId> EnumerateShipIdsForSubFleet(
        NavalOrganizationSnapshot snapshot, long subFleetId)
    {
        // A sub-fleet's own ships are yielded first, then those of each child in list order.
        if (snapshot.ShipIdsBySubFleet.TryGetValue(subFleetId, out var directShips))
        {
            foreach (var id in directShips)
                yield return id;
        }

        if (snapshot.ChildSubFleetIdsByParent.TryGetValue(subFleetId, out var childIds))
        {
            foreach (var childId in childIds)
            {
                // The recursion goes as deep as the sub-fleet nesting.
                foreach (var id in EnumerateShipIdsForSubFleet(snapshot, childId.Id))
                    yield return id;
            }
        }
    }

    private static int CountShipsInFleet(NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // Count forces a full walk of the lazy sequence.
        return EnumerateShipIdsForFleet(snapshot, fleetId).Count();
    }

    private static int CountShipsInSubFleet(NavalOrganizationSnapshot snapshot, long subFleetId)
    {
        return EnumerateShipIdsForSubFleet(snapshot, subFleetId).Count();
    }

    /// <summary>
    /// Builds tag badges for a fleet based on composition heuristics.
    /// </summary>
    private static List<(string Text, string Variant)> BuildFleetTags(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        var badges = new List<(string Text, string Variant)>();

        // The classification badge is always added, so the fleet badge list is never empty.
        var classificationTag = ResolveFleetClassification(snapshot, fleetId);
        badges.Add((classificationTag.Text, classificationTag.Variant));

        // Overdue and Damaged each walk the fleet again, independently of the classification walk.
        if (HasOverdueShipsInFleet(snapshot, fleetId))
            badges.Add(("Overdue", "Warning"));

        if (HasDamagedShipsInFleet(snapshot, fleetId))
            badges.Add(("Damaged", "Danger"));

        // Any stops at the first ship whose class stats report a jump drive; ships without stats
        // count as not jump capable.
        if (EnumerateShipIdsForFleet(snapshot, fleetId).Any(sid =>
        {
            var stats = ResolveClassStats(snapshot, sid.Id);
            return stats is ShipClassStats s && s.HasJumpDrive;
        }))
            badges.Add(("Jump Capable", "Accent"));

        return badges;
    }

    /// <summary>
    /// Builds tag badges for a ship based on maintenance and class type.
    /// </summary>
    private static List<(string Text, string Variant)> BuildShipTags(
        NavalOrganizationSnapshot snapshot, long shipId, ShipClass? shipClass)
    {
        var badges = new List<(string Text, string Variant)>();

        if (snapshot.ShipMaintenance.TryGetValue(shipId, out var maint))
        {
            // The two maintenance states exclude each other, but a damage badge can be added on
            // top of either.
            if (maint.State == 1) // MaintenanceStates.InOverhaul
                badges.Add(("Overhauling", "Muted"));
            if (maint.State == 2) // MaintenanceStates.Overdue
                badges.Add(("Overdue", "Warning"));
            if (maint.DamageCost > 0)
                badges.Add(("Damaged", "Danger"));
        }

        // Class badges are independent, so a commercial station gets both the Commercial and
        // Station badges.
        if (shipClass is ShipClass sc)
        {
            if (sc.Commercial)
                badges.Add(("Commercial", "Success"));
            if (sc.FighterClass)
                badges.Add(("Fighter", "Accent"));
            if (sc.StationClass)
                badges.Add(("Station", "Muted"));
        }

        return badges;
    }

    private static bool HasOverdueShipsInFleet(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // State 2 is the overdue value, as in the other maintenance checks in this class.
        return EnumerateShipIdsForFleet(snapshot, fleetId).Any(sid =>
            snapshot.ShipMaintenance.TryGetValue(sid.Id, out var m) && m.State == 2);
    }

    private static bool HasDamagedShipsInFleet(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // Any positive outstanding damage cost marks the fleet as damaged.
        return EnumerateShipIdsForFleet(snapshot, fleetId).Any(sid =>
            snapshot.ShipMaintenance.TryGetValue(sid.Id, out var m) && m.DamageCost > 0);
    }

    /// <summary>
    /// Determines fleet classification from ship composition.
    /// </summary>
    private static (string Text, string? Variant) ResolveFleetClassification(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // An empty fleet is "Military" with a null variant, unlike a populated military fleet,
        // which gets "Accent".
        var ships = EnumerateShipIdsForFleet(snapshot, fleetId).ToList();
        if (ships.Count == 0)
            return ("Military", null);

        bool hasCombat = false;
        bool hasCommercial = false;

        // A ship whose class cannot be resolved counts as combat. Example: two commercial ships
        // plus one unclassified ship give "Mixed".
        foreach (var sid in ships)
        {
            var sc = ResolveClass(snapshot, sid.Id);
            if (sc is ShipClass cls && cls.Commercial)
                hasCommercial = true;
            else
                hasCombat = true;
        }

        if (hasCombat && hasCommercial)
            return ("Mixed", "Warning");
        if (hasCommercial)
            return ("Commercial", "Success");
        return ("Military", "Accent");
    }

    private static ShippingLine? ResolveShippingLineForFleet(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // The first line whose fleet list contains this fleet and which exists in ShippingLines
        // wins; lines missing from ShippingLines are passed over.
        foreach (var kvp in snapshot.FleetIdsByShippingLine)
        {
            var (lineId, fids) = kvp;
            if (fids.Any(f => f.Id == fleetId) && snapshot.ShippingLines.TryGetValue(lineId, out var line))
                return line;
        }
        return null;
    }

    private static string? BuildClassComposition(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        var ships = EnumerateShipIdsForFleet(snapshot, fleetId).ToList();
        if (ships.Count == 0) return null;

        var counts = new Dictionary<string, int>();
        foreach (var sid in ships)
        {
            // Ships are grouped by resolved name. Unclassified ships share "Unclassified Ship",
            // and distinct classes with the same name merge.
            string name = ResolveShipClassName(snapshot, sid.Id);
            counts.TryGetValue(name, out int c);
            counts[name] = c + 1;
        }

        // The most numerous class comes first, for example "3× Destroyer, 1× Tender".
        var parts = counts
            .OrderByDescending(kvp => kvp.Value)
            .Select(kvp => $"{kvp.Value}× {kvp.Key}")
            .ToList();

        return string.Join(", ", parts);
    }

    private static string? BuildSubFleetClassComposition(
        NavalOrganizationSnapshot snapshot, long subFleetId)
    {
        // Same grouping as the fleet version, but the walk starts at a sub-fleet.
        var ships = EnumerateShipIdsForSubFleet(snapshot, subFleetId).ToList();
        if (ships.Count == 0) return null;

        var counts = new Dictionary<string, int>();
        foreach (var sid in ships)
        {
            string name = ResolveShipClassName(snapshot, sid.Id);
            counts.TryGetValue(name, out int c);
            counts[name] = c + 1;
        }

        var parts = counts
            .OrderByDescending(kvp => kvp.Value)
            .Select(kvp => $"{kvp.Value}× {kvp.Key}")
            .ToList();

        return string.Join(", ", parts);
    }

    private static void AppendFleetCargoSection(
        NavalOrganizationSnapshot snapshot, long fleetId, List<WidgetDefinition> rows)
    {
        // The ship list is materialised because it is walked twice: once for cargo totals and once
        // for component types.
        var shipIds = EnumerateShipIdsForFleet(snapshot, fleetId).ToList();
        // Minerals are totalled per resource handle across all ships in the fleet.
        var fleetMinerals = new Dictionary<int, double>();
        var fleetInstallations = new Dictionary<int, int>();
        int fleetComponentTypes = 0;
        int fleetOrdnance = 0;
        int fleetColonists = 0, fleetColonistCap = 0;
        bool anyCargo = false;

        foreach (var sid in shipIds)
        {
            if (snapshot.MineralCargo.TryGetValue(sid.Id, out var minerals))
            {
                foreach (var (res, amt) in minerals)
                {
                    fleetMinerals.TryGetValue(res, out double prev);
                    fleetMinerals[res] = prev + amt;
                    anyCargo = true;
                }
            }
            if (snapshot.ShipInstallationCargo.TryGetValue(sid.Id, out var inst))
            {
                // A positive installation Count alone marks cargo, even if none of the 16 scanned
                // types has a positive quantity.
                if (inst.Count > 0) anyCargo = true;
                // Only installation types 0 through 15 are read.
                for (int t = 0; t < 16; t++)
                {
                    int qty = inst.GetQuantity((InstallationType)t);
                    if (qty > 0)
                    {
                        fleetInstallations.TryGetValue(t, out int prev);
                        fleetInstallations[t] = prev + qty;
                    }
                }
            }
            if (snapshot.ShipComponentCargo.TryGetValue(sid.Id, out var components) &&
                components.Count > 0)
                anyCargo = true;
            if (snapshot.ShipOrdnanceCargo.TryGetValue(sid.Id, out var ordnance) &&
                ordnance.Count > 0)
            {
                // Ordnance slots 0 through 63 are summed into a running fleet total. Once that
                // total is positive, this check passes for every later ship with ordnance.
                for (int t = 0; t < 64; t++)
                    fleetOrdnance += ordnance.GetQuantity(t);
                if (fleetOrdnance > 0) anyCargo = true;
            }
            if (snapshot.ColonistCargo.TryGetValue(sid.Id, out var colonist))
            {
                // Capacity is summed for every ship with colonist cargo, including empty ones, so
                // the row shows load against full fleet capacity.
                fleetColonists += colonist.CurrentLoad;
                fleetColonistCap += colonist.Capacity;
                // Empty colonist capacity on its own does not create a Cargo section.
                if (colonist.CurrentLoad > 0) anyCargo = true;
            }
        }

        // Nothing at all, not even a separator, is appended when no ship carries cargo.
        if (!anyCargo) return;

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Cargo"));

        if (fleetMinerals.Count > 0)
        {
            // Minerals are listed by descending total tons, each formatted with one decimal.
            foreach (var (res, amt) in fleetMinerals.OrderByDescending(kv => kv.Value))
            {
                string resName = ResolveResourceName(res, snapshot.Registry);
                rows.Add(TooltipBuilder.FieldRow(resName, $"{amt:N1} tons"));
            }
        }
        if (fleetInstallations.Count > 0)
        {
            foreach (var (type, qty) in fleetInstallations.OrderByDescending(kv => kv.Value))
            {
                // The installation label is the enum member name.
                string name = ((InstallationType)type).ToString();
                rows.Add(TooltipBuilder.FieldRow(name, $"{qty}×"));
            }
        }
        // Component type counts are summed per ship, so a type carried on two ships counts twice.
        foreach (var sid in shipIds)
        {
            if (snapshot.ShipComponentCargo.TryGetValue(sid.Id, out var componentCargo))
                fleetComponentTypes += componentCargo.Count;
        }
        if (fleetComponentTypes > 0)
            rows.Add(TooltipBuilder.FieldRow("Ship Components", $"{fleetComponentTypes} type{(fleetComponentTypes != 1 ? "s" : "")}"));
        if (fleetOrdnance > 0)
            rows.Add(TooltipBuilder.FieldRow("Ordnance", $"{fleetOrdnance:N0}"));
        // Colonists are shown only when some are aboard, though the capacity includes every ship.
        if (fleetColonists > 0)
            rows.Add(TooltipBuilder.FieldRow("Colonists", $"{fleetColonists:N0} / {fleetColonistCap:N0}"));
    }

    private static void AppendShipCargoSection(
        NavalOrganizationSnapshot snapshot, long shipId, List<WidgetDefinition> rows)
    {
        bool anyCargo = false;
        // Rows are gathered separately so the separator and title are added only when something is
        // found.
        var cargoRows = new List<WidgetDefinition>();

        if (snapshot.MineralCargo.TryGetValue(shipId, out var minerals) &&
            minerals.Count > 0)
        {
            foreach (var (res, amt) in minerals.OrderByDescending(t => t.Tons))
            {
                string resName = ResolveResourceName(res, snapshot.Registry);
                cargoRows.Add(TooltipBuilder.FieldRow(resName, $"{amt:N1} tons"));
            }
            anyCargo = true;
        }

        if (snapshot.ShipInstallationCargo.TryGetValue(shipId, out var instCargo) &&
            instCargo.Count > 0)
        {
            // As in the fleet version, only installation types 0 through 15 are listed, and only
            // those with a positive quantity.
            for (int t = 0; t < 16; t++)
            {
                int qty = instCargo.GetQuantity((InstallationType)t);
                if (qty > 0)
                {
                    string name = ((InstallationType)t).ToString();
                    cargoRows.Add(TooltipBuilder.FieldRow(name, $"{qty}×"));
                }
            }
            anyCargo = true;
        }

        if (snapshot.ShipComponentCargo.TryGetValue(shipId, out var compCargo) &&
            compCargo.Count > 0)
        {
            // Only the number of distinct component entries is shown, for example "1 type" or "3
            // types".
            cargoRows.Add(TooltipBuilder.FieldRow("Ship Components", $"{compCargo.Count} type{(compCargo.Count != 1 ? "s" : "")}"));
            anyCargo = true;
        }

        // A positive Count can still sum to zero over slots 0–63; no row is added then.
        if (snapshot.ShipOrdnanceCargo.TryGetValue(shipId, out var ordCargo) &&
            ordCargo.Count > 0)
        {
            int total = 0;
            for (int t = 0; t < 64; t++)
                total += ordCargo.GetQuantity(t);
            if (total > 0)
            {
                cargoRows.Add(TooltipBuilder.FieldRow("Ordnance", $"{total:N0}"));
                anyCargo = true;
            }
        }

        // Unlike the fleet version, a ship's colonist row depends on its own load being positive.
        if (snapshot.ColonistCargo.TryGetValue(shipId, out var colonistCargo) &&
            colonistCargo.CurrentLoad > 0)
        {
            cargoRows.Add(TooltipBuilder.FieldRow("Colonists", $"{colonistCargo.CurrentLoad:N0} / {colonistCargo.Capacity:N0}"));
            anyCargo = true;
        }

        // Returning here leaves the caller's rows untouched.
        if (!anyCargo) return;

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Cargo"));
        rows.AddRange(cargoRows);
    }

    /// <summary>
    /// This is a linear scan over all registered resources, matching each registry index to the
    /// handle. With no registry or no match, it returns "Mineral #{handle}".
    /// </summary>
    private static string ResolveResourceName(int resourceHandle, IGameRegistry? registry)
    {
        if (registry is null) return $"Mineral #{resourceHandle}";
        var resRegistry = registry.Get<GameResource>();
        foreach (var res in resRegistry.GetAll())
        {
            if (resRegistry.GetIndex(res.Id) == resourceHandle)
                return res.Name;
        }
        return $"Mineral #{resourceHandle}";
    }

    private static (double? FuelPercent, double? MspPercent) ComputeFleetResourceAggregates(
        NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // An empty fleet gives two nulls, which hides the Resources section.
        var shipIds = EnumerateShipIdsForFleet(snapshot, fleetId).ToList();
        if (shipIds.Count == 0) return (null, null);

        double totalFuel = 0, totalFuelCapacity = 0;
        double totalMsp = 0, totalMspStored = 0;

        foreach (var sid in shipIds)
        {
            // A ship missing either resources or class stats is left out of both the totals and
            // the capacities.
            if (!snapshot.ShipResources.TryGetValue(sid.Id, out var resources)) continue;
            if (ResolveClassStats(snapshot, sid.Id) is not ShipClassStats cap) continue;
            totalFuel += resources.Fuel;
            totalFuelCapacity += cap.FuelCapacity;
            totalMsp += resources.MaintSupplyPoints;
            totalMspStored += cap.MSPStored;
        }

        // The percentages are capacity-weighted across the fleet. Example: 200/500 plus 300/500
        // gives 500/1000, or 50%. A zero total capacity gives null.
        double? fuelPct = totalFuelCapacity > 0 ? totalFuel / totalFuelCapacity * 100 : null;
        double? mspPct = totalMspStored > 0 ? totalMsp / totalMspStored * 100 : null;

        return (fuelPct, mspPct);
    }

    /// <summary>
    /// Returns the worst severity found among a set of ship entity IDs.
    /// </summary>
    private static string WorstSeverityAmongShips(
        IEnumerable<EntityId> shipIds, NavalOrganizationSnapshot snapshot)
    {
        // Severities are ranked so that the highest number seen wins; unknown strings rank as
        // info.
        int worst = 0; // 0=info, 1=muted, 2=warning, 3=danger
        foreach (var sid in shipIds)
        {
            string s = GetShipSeverity(snapshot, sid.Id);
            int val = s switch
            {
                "danger" => 3,
                "warning" => 2,
                "muted" => 1,
                _ => 0,
            };
            if (val > worst) worst = val;
        }
        // The winning rank maps back to its string. An empty ship set stays at 0, giving "info".
        return worst switch
        {
            3 => "danger",
            2 => "warning",
            1 => "muted",
            _ => "info",
        };
    }

    private static string FormatSpeed(double kmPerS)
    {
        // At 1000 km/s or more, decimals are dropped, for example 1234.7 becomes "1,235 km/s".
        // Below that, one decimal is kept, for example "850.3 km/s".
        if (kmPerS >= 1000)
            return $"{kmPerS:N0} km/s";
        return $"{kmPerS:N1} km/s";
    }

    private static string FormatTons(double hs)
    {
        // Size units are multiplied by 50 and rounded up. Example: 2.01 becomes 100.5, which
        // becomes "101 tons".
        double tons = Math.Ceiling(hs * 50);
        return $"{tons:N0} tons";
    }

    private static string FormatCost(double value)
    {
        // Show negative values in parentheses (accountant style)
        if (value < 0)
            return $"({Math.Abs(value):N1})";
        // Non-negative values print with one decimal and group separators.
        return $"{value:N1}";
    }

    private static string FormatPercent(double pct)
    {
        // F1 adds no group separators and does not scale, so callers must already pass a
        // percentage.
        return $"{pct:F1}%";
    }

    /// <summary>
    /// Returns the accent field-value CSS class when pct is critically low (&lt;25)
    /// to draw the eye per the defensive-first display rule, the plain field-value
    /// class when pct is below 50, or null otherwise.
    /// </summary>
    private static string? GetProgressValueClass(double pct)
    {
        // Values below 25 get the accent class and values from 25 to just under 50 get the plain
        // class. Example: 30 returns "ps-tooltip-field-value".
        if (pct < 25.0) return "ps-tooltip-field-value--accent";
        if (pct < 50.0) return "ps-tooltip-field-value"; // muted grey
        return null;
    }

    /// <summary>
    /// Returns the appropriate state variant for progress rows (danger when critical,
    /// warning when low, success when high).
    /// </summary>
    private static string? GetProgressVariant(double pct)
    {
        // Below 25 is "danger" and 25 up to 50 is "warning". The 50–75 band returns null, and 75
        // or more is "success".
        if (pct < 25.0) return "danger";
        if (pct < 50.0) return "warning";
        if (pct >= 75.0) return "success";
        return null;
    }

    private static string BuildNameOrFallback(string name, string fallback)
    {
        // A null, empty or whitespace name falls back.
        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }
}
