/*
 * Builds display rows, select options and tree nodes for a ship's detail pages and for its fleet's
 * standing orders in the naval organization view. Each method reads either the live world or a
 * snapshot, gathers or looks up the values it needs, and returns new collections of string-keyed
 * cells or option and node definitions. Numbers are formatted with the invariant culture. Cargo is
 * grouped by category, with amounts for the same key summed and each category sorted by key.
 * Crew-status and logistics rows combine class stats resolved from the snapshot with per-ship
 * state and fall back to fixed text when a record is missing. The methods share no state, so they
 * can be called in any order.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder {
    /// <summary>
    /// Builds one row per cargo kind in a fixed category order: minerals, installations, component
    /// designs, ordnance designs, then colonists. Each row holds plain strings for category, name
    /// and quantity, not cells. Returns an empty list when the ship entity can't be found.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildShipCargoRows(
        IWorld world,
        EntityId shipId,
        IGameRegistry registry)
    {
        List<Dictionary<string, object>> rows = new();
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null) return rows;

        Dictionary<int, double> mineralTotals = new();
        // Mineral cargo is kept as separate ShipCargoEntry entities rather than on the ship, so
        // every such entry in the world is scanned and filtered by ship id. Entries that share a
        // resource handle are summed, so entries of 10 and 2.5 for one mineral give a single row.
        world.ForEach((EntityId _, ref ShipCargoEntry cargo) => {
            if (cargo.ShipEntityId.Id != shipId.Id) return;

            int mineralId = cargo.ResourceHandle;
            if (!mineralTotals.ContainsKey(mineralId)) {
                mineralTotals[mineralId] = 0d;
            }

            mineralTotals[mineralId] += cargo.Amount;
        });

        // Sorting by handle gives a steady row order, because dictionary enumeration order isn't
        // specified. The "0.##" format keeps at most two decimals and drops trailing zeros, so
        // 3.456 shows as "3.46" and 4.0 as "4".
        foreach (var pair in mineralTotals.OrderBy(kvp => kvp.Key)) {
            int mineralId = pair.Key;
            double quantity = pair.Value;
            rows.Add(new Dictionary<string, object> {
                ["category"] = "Mineral",
                ["name"] = NavalOrganizationQueries.ResolveResourceName(mineralId, registry),
                ["quantity"] = quantity.ToString("0.##", CultureInfo.InvariantCulture)
            });
        }

        Dictionary<int, int> installationTotals = new();
        if (shipRef.Has<ShipInstallationCargo>()) {
            ShipInstallationCargo installationCargo = shipRef.Get<ShipInstallationCargo>();
            for (int i = 0; i < installationCargo.Count; i++) {
                // Entries that can't be read or that hold zero or a negative quantity are skipped,
                // so a category made only of such entries adds no rows.
                if (!installationCargo.TryGetEntry(i, out var type, out int quantity)) continue;
                if (quantity <= 0) continue;

                // Installation types are summed by their integer value and cast back for display,
                // so the row name is the enum member's name.
                int typeId = (int)type;
                installationTotals[typeId] = installationTotals.TryGetValue(typeId, out int existing)
                    ? existing + quantity
                    : quantity;
            }
        }

        foreach (var pair in installationTotals.OrderBy(kvp => kvp.Key)) {
            rows.Add(new Dictionary<string, object> {
                ["category"] = "Installation",
                ["name"] = ((InstallationType)pair.Key).ToString(),
                ["quantity"] = pair.Value.ToString(CultureInfo.InvariantCulture)
            });
        }

        Dictionary<int, double> componentTotals = new();
        if (shipRef.Has<ShipComponentCargo>()) {
            ShipComponentCargo componentCargo = shipRef.Get<ShipComponentCargo>();
            for (int i = 0; i < componentCargo.Count; i++) {
                // Component amounts are doubles and are summed per design handle, the same way as
                // installations.
                if (!componentCargo.TryGetEntry(i, out int designHandle, out double quantity)) continue;
                if (quantity <= 0d) continue;

                componentTotals[designHandle] = componentTotals.TryGetValue(designHandle, out double existing)
                    ? existing + quantity
                    : quantity;
            }
        }

        foreach (var pair in componentTotals.OrderBy(kvp => kvp.Key)) {
            int designHandle = pair.Key;
            double quantity = pair.Value;
            // The name defaults to "Design #<handle>" and is replaced by the trimmed metadata name
            // of the entity with that index and generation 0, but only when that entity exists and
            // its name isn't blank.
            string designName = $"Design #{designHandle}";
            IEntityRef? designRef = world.GetEntity(new EntityId(designHandle, 0));
            if (designRef is not null && designRef.Has<MetadataComponent>()) {
                string? resolvedDesignName = designRef.Get<MetadataComponent>().Name.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(resolvedDesignName)) designName = resolvedDesignName;
            }

            rows.Add(new Dictionary<string, object> {
                ["category"] = "Component",
                ["name"] = designName,
                ["quantity"] = quantity.ToString("0.##", CultureInfo.InvariantCulture)
            });
        }

        Dictionary<int, int> ordnanceTotals = new();
        if (shipRef.Has<ShipOrdnanceCargo>()) {
            ShipOrdnanceCargo ordnanceCargo = shipRef.Get<ShipOrdnanceCargo>();
            for (int i = 0; i < ordnanceCargo.Count; i++) {
                if (!ordnanceCargo.TryGetEntry(i, out int designHandle, out int quantity)) continue;
                if (quantity <= 0) continue;

                ordnanceTotals[designHandle] = ordnanceTotals.TryGetValue(designHandle, out int existing)
                    ? existing + quantity
                    : quantity;
            }
        }

        foreach (var pair in ordnanceTotals.OrderBy(kvp => kvp.Key)) {
            // Ordnance rows get no name lookup, so the name is "Ordnance #<handle>".
            rows.Add(new Dictionary<string, object> {
                ["category"] = "Ordnance",
                ["name"] = $"Ordnance #{pair.Key}",
                ["quantity"] = pair.Value.ToString(CultureInfo.InvariantCulture)
            });
        }

        if (shipRef.Has<ColonistCargoComponent>()) {
            ColonistCargoComponent colonistCargo = shipRef.Get<ColonistCargoComponent>();
            // Colonists appear only when the load is positive, and the count is truncated to a
            // whole number, so 1500.9 shows as "1500".
            if (colonistCargo.CurrentLoad > 0d) {
                rows.Add(new Dictionary<string, object> {
                    ["category"] = "Colonists",
                    ["name"] = "Colonists",
                    ["quantity"] = ((long)colonistCargo.CurrentLoad).ToString(CultureInfo.InvariantCulture)
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// Delegates to BuildShipClassDesignText with the same arguments.
    /// </summary>
    internal static string BuildShipDesignSpecText(NavalOrganizationSnapshot snapshot, long shipId) {
        return BuildShipClassDesignText(snapshot, shipId);
    }

    /// <summary>
    /// Returns rows in a fixed order: Armour, Shields, Engines, Req. Power, Crew Grade, Morale,
    /// Training. Every row is present, with fallback text when its data is missing.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildShipOverviewCrewStatusRows(
        NavalOrganizationSnapshot snapshot,
        long shipId) {
        ShipClassStats? resolvedStats = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId);
        List<Dictionary<string, object>> rows = new();

        if (snapshot.ShipArmour.TryGetValue(shipId, out ShipArmourDamage damage)) {
            int damagedCells = 0;
            int totalCells = damage.ColumnCount;
            
            for (int c = 0; c < totalCells; c++) {
                if (damage.GetDamageAt(c) > 0) {
                    damagedCells++;
                }
            }

            // The percentage counts damaged columns, not how much damage each holds. With 20
            // columns and 3 damaged, (1 - 3/20) * 100 = 85 shows as "85%" in warning style. Zero
            // columns gives 100, and a ship with no armour record shows "100%".
            int armourPercent = totalCells > 0 ? (int)((1.0 - (double)damagedCells / totalCells) * 100.0) : 100;
            rows.Add(BuildDetailRow("Armour", BuildCell($"{armourPercent}%", null, armourPercent < 100 ? "ps-text-warning" : "")));
        } else {
            rows.Add(BuildDetailRow("Armour", BuildCell("100%", null)));
        }

        // The maximum is the larger of the class stat and the live shield state's maximum. Without
        // live shield state the current value comes from the ship's resources, and without either
        // it stays 0.
        double maxShield = resolvedStats?.ShieldStrength ?? 0d;
        double currentShield = 0d;
        if (snapshot.ShipShields.TryGetValue(shipId, out ShipShieldState shieldState)) {
            currentShield = shieldState.CurrentStrength;
            maxShield = Math.Max(maxShield, shieldState.MaxStrength);
        } else if (snapshot.ShipResources.TryGetValue(shipId, out ShipResources resources)) {
            currentShield = resources.ShieldHP;
        }

        if (maxShield > 0d) {
            // The percentage is truncated, so 59 of 60 gives 98 (from 98.33), and values above the
            // maximum can exceed 100. A ship whose maximum is 0 shows "N/A" in muted style.
            int shieldPercent = (int)(currentShield / maxShield * 100.0);
            rows.Add(BuildDetailRow("Shields", BuildCell($"{currentShield:0}/{maxShield:0} ({shieldPercent}%)", null)));
        } else {
            rows.Add(BuildDetailRow("Shields", BuildCell("N/A", null, "ps-text-muted")));
        }

        // Engines and, below, Morale always show the fixed text "100%".
        rows.Add(BuildDetailRow("Engines", BuildCell("100%", null)));

        // Shows the class total engine power as a whole number, or 0 when no stats resolve.
        double requiredPower = resolvedStats?.TotalEnginePower ?? 0d;
        rows.Add(BuildDetailRow("Req. Power", BuildCell(FormatWholeNumber(requiredPower), null)));

        // With an assigned leader, the grade is that leader's display text for Crew_Training.
        // Without one, the training bonus multiplier becomes a percentage: 1.25 gives (int)(0.25 *
        // 100) = 25. A bonus that is zero, negative or within 0.001 of 1.0 shows "0%", and a
        // positive bonus below 1, such as 0.75, shows "-25%".
        EntityId assignedShipLeaderId = NavalOrganizationHierarchyProjection.ResolveAssignedLeaderId(snapshot, shipId);
        if (assignedShipLeaderId != EntityId.Invalid) {
            string gradeText = ResolveLeaderDisplayText(snapshot, assignedShipLeaderId, "Crew_Training");
            rows.Add(BuildDetailRow("Crew Grade", BuildCell(gradeText, null)));
        } else {
            var crewTrainingBonus = LeaderAssignmentBonusService.GetCrewTrainingBonus(snapshot.World, new EntityId(shipId, 0));
            if (crewTrainingBonus > 0 && Math.Abs(crewTrainingBonus - 1.0f) > 0.001f) {
                int bonusPercent = (int)((crewTrainingBonus - 1.0f) * 100f);
                rows.Add(BuildDetailRow("Crew Grade", BuildCell($"{bonusPercent}%", null)));
            } else {
                rows.Add(BuildDetailRow("Crew Grade", BuildCell("0%", null)));
            }
        }

        rows.Add(BuildDetailRow("Morale", BuildCell("100%", null)));

        if (snapshot.ShipTraining.TryGetValue(shipId, out ShipTrainingState trainingState)) {
            // Training points are divided by 5 and rounded, so 250 points show "50%" and 500 show
            // "100%". Ships without a training record show "0%".
            int trainingPercent = (int)Math.Round(trainingState.TFPoints / 5.0);
            rows.Add(BuildDetailRow("Training", BuildCell($"{trainingPercent}%", null)));
        } else {
            rows.Add(BuildDetailRow("Training", BuildCell("0%", null)));
        }

        return rows;
    }

    /// <summary>
    /// Returns rows in a fixed order: Construction Date, Distance Travelled, Deployment Clock,
    /// Maintenance Clock, Current Range, Fuel Amount, Maint. Supply Points, Crew Casualties.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildShipOverviewLogisticsRows(
        NavalOrganizationSnapshot snapshot,
        long shipId) {
        ShipClassStats? resolvedStats = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId);
        List<Dictionary<string, object>> rows = new();

        // A negative construction time shows as "-", the same as a ship with no record.
        if (snapshot.Ships.TryGetValue(shipId, out ShipInstance ship) && ship.ConstructedGameTime >= 0d) {
            string constructDate = GameSecondsToDate(snapshot.World, ship.ConstructedGameTime);
            rows.Add(BuildDetailRow("Construction Date", BuildCell(constructDate, null)));
        } else {
            rows.Add(BuildDetailRow("Construction Date", BuildCell("-", null)));
        }

        double totalDistanceMKm = 0d;
        if (snapshot.Ships.TryGetValue(shipId, out ShipInstance shipForClocks)) {
            totalDistanceMKm = shipForClocks.DistanceTravelled;
        }
        // The stored distance is divided by 1e9 before display, so 2.5e9 shows as "2.5 bkm". A
        // missing ship record shows "0 bkm".
        rows.Add(BuildDetailRow("Distance Travelled", BuildCell((totalDistanceMKm / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + " bkm", null)));

        // The clock starts at construction time, or at 0 when the ship record is missing. It moves
        // to the last overhaul when one is recorded with a positive time.
        double lastMaintGameTime = snapshot.Ships.TryGetValue(shipId, out ShipInstance initialShipForTime) ? initialShipForTime.ConstructedGameTime : 0d;
        if (snapshot.ShipTimestamps.TryGetValue(shipId, out ShipTimestamps timestamps) && timestamps.LastOverhaulGameTime > 0d) {
            lastMaintGameTime = timestamps.LastOverhaulGameTime;
        }
        // Elapsed seconds are clamped at zero and divided by 31,536,000, a 365-day year, so
        // 47,304,000 seconds shows as "1.50". Both clock rows show this one value.
        double yearsElapsed = Math.Max(0d, snapshot.GameTime.TotalTime - lastMaintGameTime) / 31536000.0;
        
        rows.Add(BuildDetailRow("Deployment Clock", BuildCell(yearsElapsed.ToString("0.00", CultureInfo.InvariantCulture), null)));
        rows.Add(BuildDetailRow("Maintenance Clock", BuildCell(yearsElapsed.ToString("0.00", CultureInfo.InvariantCulture), null)));

        double fuelCapacity = resolvedStats?.FuelCapacity ?? 0d;
        double fuelRange = resolvedStats?.FuelRange ?? 0d;
        double fuelStored = ResolveShipFuel(snapshot, shipId);

        // Range scales the class fuel range by the fill fraction, so 300 of 1200 fuel with a range
        // of 40 gives 10. If capacity or range is missing or zero, the row shows "-", which also
        // avoids dividing by zero.
        if (fuelCapacity > 0d && fuelRange > 0d) {
            double currentRangeKm = (fuelStored / fuelCapacity) * fuelRange;
            rows.Add(BuildDetailRow("Current Range", BuildCell(currentRangeKm.ToString("0.##", CultureInfo.InvariantCulture) + " bkm", null)));
        } else {
            rows.Add(BuildDetailRow("Current Range", BuildCell("-", null)));
        }

        // Fuel and maintenance supply are shown as "stored / capacity" in whole numbers, with a
        // capacity of 0 when no class stats resolve.
        rows.Add(BuildDetailRow("Fuel Amount", BuildCell(FormatWholeNumber(fuelStored) + " / " + FormatWholeNumber(fuelCapacity), null)));

        double maintStored = ResolveShipMaintSupply(snapshot, shipId);
        double maintCapacity = resolvedStats?.MSPStored ?? 0d;
        rows.Add(BuildDetailRow("Maint. Supply Points", BuildCell(FormatWholeNumber(maintStored) + " / " + FormatWholeNumber(maintCapacity), null)));

        if (snapshot.ShipCrew.TryGetValue(shipId, out ShipCrew crew)) {
            int expectedCrew = resolvedStats?.CrewTotal ?? 0;
            int currentCrew = crew.CurrentCrewTotal;
            // Casualties are the class crew total minus the current crew: 120 expected and 110
            // current gives 10 in warning style. Without a class total the value is 0. A crew
            // above the class total gives a negative number without warning style.
            int casualties = expectedCrew > 0 ? expectedCrew - currentCrew : 0;
            rows.Add(BuildDetailRow("Crew Casualties", BuildCell($"{casualties}", null, casualties > 0 ? "ps-text-warning" : "")));
        } else {
            rows.Add(BuildDetailRow("Crew Casualties", BuildCell("0", null)));
        }

        return rows;
    }

    /// <summary>
    /// Returns the share of magazine capacity in use, capped at 100. When capacity is zero or
    /// negative it returns 0 before reading the loaded amount, which avoids a division by zero.
    /// </summary>
    internal static double BuildShipOverviewOrdnanceCapacityPercent(IWorld world, EntityId shipId) {
        double capacity = OrdnanceCargoOperationService.GetMagazineCapacityMsp(world, shipId);
        if (capacity <= 0.0) {
            return 0d;
        }

        double loaded = OrdnanceCargoOperationService.GetLoadedMagazineMsp(world, shipId);
        return Math.Min(100.0, (loaded / capacity) * 100.0);
    }

    /// <summary>
    /// Unlike the percent method, this reports both values whatever the capacity, each formatted
    /// with "0.##".
    /// </summary>
    internal static string BuildShipOverviewOrdnanceCapacityText(IWorld world, EntityId shipId) {
        double loaded = OrdnanceCargoOperationService.GetLoadedMagazineMsp(world, shipId);
        double capacity = OrdnanceCargoOperationService.GetMagazineCapacityMsp(world, shipId);
        return $"Magazine usage: {loaded.ToString("0.##", CultureInfo.InvariantCulture)} / {capacity.ToString("0.##", CultureInfo.InvariantCulture)} MSP";
    }

    /// <summary>
    /// Offers at most one option: the colony the ship's fleet is orbiting. Each step returns an
    /// empty list when it fails: the ship with a fleet reference, the fleet with a FleetComponent,
    /// a positive orbit body id, and a body with a ColonyComponent.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildShipOverviewOrdnanceColonyOptions(
        IWorld world,
        EntityId shipId) {
        List<SelectOptionDefinition> options = new();
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipFleetRef>()) {
            return options;
        }

        EntityId fleetId = NavalOrganizationService.NormalizeLongId(shipRef.Get<ShipFleetRef>().FleetEntityId);
        IEntityRef? fleetRef = NavalOrganizationQueries.ResolveEntity(world, fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>()) {
            return options;
        }

        FleetComponent fleet = fleetRef.Get<FleetComponent>();
        if (fleet.OrbitBodyId <= 0L) {
            return options;
        }

        EntityId colonyId = NavalOrganizationService.NormalizeLongId(fleet.OrbitBodyId);
        IEntityRef? colonyRef = NavalOrganizationQueries.ResolveEntity(world, colonyId);
        if (colonyRef is null || !colonyRef.Has<ColonyComponent>()) {
            return options;
        }

        // The label comes from the movement destination label, using zero coordinates and the
        // fleet's race. The value is the colony id as invariant text.
        options.Add(new SelectOptionDefinition {
            Label = NavalOrganizationQueries.ResolveMovementDestinationLabel(
                world,
                colonyId,
                0d,
                0d,
                NavalOrganizationService.NormalizeLongId(fleet.RaceEntityId)),
            Value = colonyId.Id.ToString(CultureInfo.InvariantCulture)
        });

        return options;
    }

    /// <summary>
    /// Lists only the designs in Available state for the ship's race, in the order GetRaceDesigns
    /// returns them. Each label shows the name and total MSP, such as "Name | 12.5 MSP", and each
    /// value is the design entity id.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildShipOverviewOrdnanceDesignOptions(
        IWorld world,
        EntityId shipId) {
        List<SelectOptionDefinition> options = new();
        EntityId raceId = NavalOrganizationQueries.ResolveShipRaceId(world, shipId);
        IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs = OrdnanceDesignerUiFeature.GetRaceDesigns(world, raceId);

        for (int i = 0; i < designs.Count; i++) {
            if (designs[i].Status.State != DesignState.Available) {
                continue;
            }

            options.Add(new SelectOptionDefinition {
                Label = $"{designs[i].DisplayName} | {designs[i].Design.TotalMsp.ToString("0.##", CultureInfo.InvariantCulture)} MSP",
                Value = designs[i].Id.Id.ToString(CultureInfo.InvariantCulture)
            });
        }

        return options;
    }

    /// <summary>
    /// Builds one row per loaded ordnance entry, in the order the service returns them. Each row
    /// holds cells for design name, quantity and total MSP.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildShipOverviewOrdnanceRows(
        NavalOrganizationSnapshot snapshot,
        EntityId shipId) {
        List<Dictionary<string, object>> rows = new();
        IReadOnlyList<OrdnanceCargoOperationService.LoadedOrdnanceEntry> entries =
            OrdnanceCargoOperationService.GetLoadedOrdnanceEntries(snapshot.World, shipId);

        for (int i = 0; i < entries.Count; i++) {
            rows.Add(new Dictionary<string, object> {
                ["design"] = BuildCell(NavalOrganizationQueries.ResolveOrdnanceDesignName(snapshot.World, entries[i].DesignHandle), null),
                ["quantity"] = BuildCell(entries[i].Quantity.ToString(CultureInfo.InvariantCulture), null),
                ["msp"] = BuildCell(entries[i].TotalMsp.ToString("0.##", CultureInfo.InvariantCulture), null)
            });
        }

        return rows;
    }

    /// <summary>
    /// Builds one option per condition in registry order. The value is the condition's integer
    /// value as text, which callers can cast back.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildStandingConditionOptions() {
        return FleetOrderRegistry.GetConditions()
            .Select(condition => new SelectOptionDefinition {
                Label = FleetOrderRegistry.GetDisplayName(condition),
                Value = ((int)condition).ToString(CultureInfo.InvariantCulture)
            })
            .ToList();
    }

    /// <summary>
    /// Lists enabled standing and conditional orders for the fleet together. Rows are sorted by
    /// priority ascending and otherwise keep their enumeration order, because every row has the
    /// same FleetId. The Editable value is collected but not emitted. A row's "id" is its order's
    /// entity id, which the grid's selection sends.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildStandingOrderRows(
        IWorld world,
        EntityId fleetId) {
        // Capability is computed once and used by both passes to decide whether each order type is
        // currently active.
        FleetSurveyCapability capability = SurveyOrderUiSupport.BuildFleetCapability(world, fleetId);
        List<(int Priority, EntityId FleetId, AuroraStandingOrder OrderType, string Condition, string Overrode, string Active, string Editable, EntityId OrderId)> rows = new();

        // Standing and conditional orders live on separate entity kinds, so each is scanned in its
        // own pass. Both passes keep only enabled orders for this fleet and use OrderIndex as the
        // sort priority.
        world.ForEach((EntityId orderId, ref FleetStandingOrder order) => {
            if (order.FleetEntityId != fleetId.Id || !order.IsEnabled) return;

            // A standing order has no condition.
            bool active = NavalOrganizationQueries.IsStandingOrderActive((AuroraStandingOrder)order.StandingOrderType, capability);
            rows.Add((
                order.OrderIndex,
                fleetId,
                (AuroraStandingOrder)order.StandingOrderType,
                "-",
                "-",
                active ? "Yes" : "No",
                "Yes",
                orderId));
        });

        world.ForEach((EntityId orderId, ref FleetConditionalOrder order) => {
            if (order.FleetEntityId != fleetId.Id || !order.IsEnabled) return;

            // Conditional rows show the condition's display name and the order type they override.
            // They show "-" when ResolveStandingOrderType returns null.
            bool active = NavalOrganizationQueries.IsStandingOrderActive((AuroraStandingOrder)order.StandingOrderType, capability);
            rows.Add((
                order.OrderIndex,
                fleetId,
                (AuroraStandingOrder)order.StandingOrderType,
                FleetOrderRegistry.GetDisplayName((AuroraFleetCondition)order.ConditionType),
                NavalOrganizationQueries.ResolveStandingOrderType(order.OverridesOrderType)?.ToString() ?? "-",
                active ? "Yes" : "No",
                "Yes",
                orderId));
        });

        return rows
            .OrderBy(row => row.Priority)
            .ThenBy(row => row.FleetId.Id)
            .Select(row => new Dictionary<string, object> {
                ["id"] = row.OrderId.Id.ToString(CultureInfo.InvariantCulture),
                ["order"] = BuildCell(Torlavan4X.Core.Features.Ship.Data.FleetOrderRegistry.GetDisplayName(row.OrderType), null),
                ["condition"] = BuildCell(row.Condition, null),
                ["overrides"] = BuildCell(row.Overrode, null),
                ["active"] = BuildCell(row.Active, null)
            })
            .ToList();
    }

    /// <summary>
    /// Builds a two-level tree with one expanded group node per catalog group and that group's
    /// orders as children. Node ids are "standing_group:" plus the group, or "standing_order:" plus
    /// the order's integer value. Only a child equal to selectedStandingOrderType is marked
    /// selected, and null selects none. Each child sends the select command with its order type as
    /// text. Group nodes carry no command, and no node accepts drops.
    /// </summary>
    internal static List<TreeNodeDefinition> BuildStandingOrderTreeNodes(
        AuroraStandingOrder? selectedStandingOrderType) {
        return FleetOrderRegistry.GetStandingCatalogGroups()
            .Select(group => new TreeNodeDefinition {
                Id = $"standing_group:{group}",
                Text = Torlavan4X.Core.Features.Ship.Data.FleetOrderRegistry.GetDisplayName(group),
                Icon = "▾",
                Style = "tree-node--admin",
                IsExpanded = true,
                IsDropTarget = false,
                Children = Torlavan4X.Core.Features.Ship.Data.FleetOrderRegistry.GetOrders(group)
                    .Select(orderType => new TreeNodeDefinition {
                        Id = $"standing_order:{(int)orderType}",
                        Text = Torlavan4X.Core.Features.Ship.Data.FleetOrderRegistry.GetDisplayName(orderType),
                        Icon = "•",
                        Style = "tree-node--ship",
                        IsSelected = selectedStandingOrderType == orderType,
                        IsDropTarget = false,
                        Command = "core.system_view.select_naval_standing_catalog_order",
                                CommandPayload = new {
                                    orderType = ((int)orderType).ToString(CultureInfo.InvariantCulture)
                                }
                            })
                        .ToList()
            })
            .ToList();
    }

}
