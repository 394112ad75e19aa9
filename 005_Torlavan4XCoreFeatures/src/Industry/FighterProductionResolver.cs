/*
 * Turns completed industry output at a colony into ship entities, one ShipFactory.CreateShip call
 * per completed unit. Each entry point checks the colony and its owning race, picks or creates one
 * destination fleet at the colony, then names and creates the ships. Station classes go to a fleet
 * recognised by its name prefix. Other classes go to a fighter fleet: for human-owned races the
 * fleet remembered on the colony, for other races the first fleet at the colony whose ships match
 * the military test. Ids are normalised so the second part is 0 before any comparison, and every
 * lookup scans the whole world.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Industry;

internal static class FighterProductionResolver
{
    /// <summary>
    /// Checked on each axis separately, so the match area is a square: offsets of 0.005 and 0.009
    /// match, but 0.011 on either axis does not.
    /// </summary>
    private const double FleetPositionToleranceKm = 0.01;
    /// <summary>
    /// Trailing space is trimmed when the colony name is blank, giving a fleet named just the
    /// prefix without the space.
    /// </summary>
    private const string FighterFleetBaseNamePrefix = "New Fighters - ";
    /// <summary>
    /// Also used by FindExistingStationFleet to recognise reusable station fleets, so renaming a
    /// fleet away from this prefix stops reuse.
    /// </summary>
    private const string StationFleetBaseNamePrefix = "New Stations - ";

    /// <summary>
    /// The colony and race are checked before the class lookup, so an invalid colony or race never
    /// creates a class entity; the template name becomes the naming fallback.
    /// </summary>
    public static void DeliverFighters(IWorld world, IEntityRef colonyEntity, IndustryTemplateDefinition template, int completedCount, double completionTime)
    {
        if (completedCount <= 0 || !colonyEntity.Has<ColonyComponent>())
            return;

        var colonyId = NormalizeEntityId(colonyEntity.Id);
        var raceEntityId = NormalizeEntityId(colonyEntity.Get<ColonyComponent>().OwnerRaceId);
        if (colonyId == EntityId.Invalid || raceEntityId == EntityId.Invalid)
            return;

        var fighterClassEntityId = ResolveOrCreateFighterClassEntityId(world, template);
        DeliverFightersInternal(world, colonyEntity, fighterClassEntityId, completedCount, completionTime, template.Name);
    }

    /// <summary>
    /// Does not look at ShipClass.StationClass, so any class passed here is delivered into a
    /// fighter fleet; DeliverShipClass is the path that routes stations.
    /// </summary>
    public static void DeliverFighters(IWorld world, IEntityRef colonyEntity, EntityId shipClassEntityId, int completedCount, double completionTime)
    {
        DeliverFightersInternal(world, colonyEntity, shipClassEntityId, completedCount, completionTime, string.Empty);
    }

    /// <summary>
    /// Requires an existing class entity with a ShipClass component; station classes are sent to
    /// station fleets and everything else to fighter fleets.
    /// </summary>
    public static void DeliverShipClass(IWorld world, IEntityRef colonyEntity, EntityId shipClassEntityId, int completedCount, double completionTime)
    {
        if (completedCount <= 0 || !colonyEntity.Has<ColonyComponent>())
            return;

        var normalizedClassId = NormalizeEntityId(shipClassEntityId);
        if (normalizedClassId == EntityId.Invalid)
            return;

        var classEntity = world.GetEntity(normalizedClassId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
            return;

        if (classEntity.Get<ShipClass>().StationClass)
        {
            DeliverStationsInternal(world, colonyEntity, normalizedClassId, completedCount, completionTime);
            return;
        }

        DeliverFightersInternal(world, colonyEntity, normalizedClassId, completedCount, completionTime, string.Empty);
    }

    /// <summary>
    /// A class counts as military when its ShipClassStats has MagazineCapacity above 0; a missing
    /// class entity or missing stats counts as non-military.
    /// </summary>
    private static void DeliverFightersInternal(
        IWorld world,
        IEntityRef colonyEntity,
        EntityId shipClassEntityId,
        int completedCount,
        double completionTime,
        string fallbackName)
    {
        if (completedCount <= 0 || !colonyEntity.Has<ColonyComponent>())
            return;

        var colonyId = NormalizeEntityId(colonyEntity.Id);
        var raceEntityId = NormalizeEntityId(colonyEntity.Get<ColonyComponent>().OwnerRaceId);
        if (colonyId == EntityId.Invalid || raceEntityId == EntityId.Invalid)
            return;

        var normalizedClassId = NormalizeEntityId(shipClassEntityId);
        if (normalizedClassId == EntityId.Invalid)
            return;

        var classEntity = world.GetEntity(normalizedClassId);
        var isMilitaryClass = classEntity != null && classEntity.Has<ShipClassStats>() && classEntity.Get<ShipClassStats>().MagazineCapacity > 0.0;

        // Resolved once before the loop, so every ship in this batch lands in the same fleet.
        var destinationFleetEntityId = ResolveDestinationFleetEntityId(world, colonyEntity, raceEntityId, isMilitaryClass);
        if (destinationFleetEntityId == EntityId.Invalid)
            return;

        for (var i = 0; i < completedCount; i++)
        {
            // fallbackName only matters when the class entity lacks a ShipClass component;
            // otherwise the class name is the prefix.
            var shipName = GenerateShipName(world, raceEntityId, normalizedClassId, fallbackName);
            ShipFactory.CreateShip(
                world,
                registry: null,
                raceEntityId: raceEntityId,
                classEntityId: normalizedClassId,
                colonyEntityId: colonyId,
                shipName: shipName,
                constructedGameTime: completionTime,
                fleetEntityId: destinationFleetEntityId);
        }
    }

    /// <summary>
    /// For human-owned races, the fleet id stored on the colony is reused only while that fleet
    /// still sits at the colony. Otherwise a new fleet is created and its id is written back so
    /// later batches reuse it. isMilitary is ignored here. For other races nothing is stored, so
    /// reuse depends on the military match each time.
    /// </summary>
    private static EntityId ResolveDestinationFleetEntityId(IWorld world, IEntityRef colonyEntity, EntityId raceEntityId, bool isMilitary)
    {
        // Taken by ref so the assignment below updates the colony's component in place instead of
        // a local copy.
        ref var colony = ref colonyEntity.Get<ColonyComponent>();
        var colonyId = NormalizeEntityId(colonyEntity.Id);
        if (colonyId == EntityId.Invalid)
            return EntityId.Invalid;

        if (IsPlayerControlledRace(world, raceEntityId))
        {
            var playerFighterFleetId = NormalizeEntityId(colony.FighterDestFleetEntityId);
            if (playerFighterFleetId != EntityId.Invalid && FleetMatchesColonyPosition(world, playerFighterFleetId, colonyEntity))
                return playerFighterFleetId;

            var createdPlayerFleetId = CreateFighterFleet(world, colonyEntity, raceEntityId);
            colony.FighterDestFleetEntityId = createdPlayerFleetId;
            return createdPlayerFleetId;
        }

        var existingFleetId = FindExistingNprFighterFleet(world, colonyEntity, raceEntityId, isMilitary);
        if (existingFleetId != EntityId.Invalid)
            return existingFleetId;

        return CreateFighterFleet(world, colonyEntity, raceEntityId);
    }

    /// <summary>
    /// Does not repeat the count and ColonyComponent checks, so callers must ensure the colony has
    /// a ColonyComponent; DeliverShipClass does this.
    /// </summary>
    private static void DeliverStationsInternal(
        IWorld world,
        IEntityRef colonyEntity,
        EntityId shipClassEntityId,
        int completedCount,
        double completionTime)
    {
        var colonyId = NormalizeEntityId(colonyEntity.Id);
        var raceEntityId = NormalizeEntityId(colonyEntity.Get<ColonyComponent>().OwnerRaceId);
        if (colonyId == EntityId.Invalid || raceEntityId == EntityId.Invalid)
            return;

        var destinationFleetEntityId = ResolveStationFleetEntityId(world, colonyEntity, raceEntityId);
        if (destinationFleetEntityId == EntityId.Invalid)
            return;

        for (var i = 0; i < completedCount; i++)
        {
            // Stations have no fallback name, so a class without ShipClass would be named with the
            // "Fighter" prefix.
            var shipName = GenerateShipName(world, raceEntityId, shipClassEntityId, string.Empty);
            ShipFactory.CreateShip(
                world,
                registry: null,
                raceEntityId: raceEntityId,
                classEntityId: shipClassEntityId,
                colonyEntityId: colonyId,
                shipName: shipName,
                constructedGameTime: completionTime,
                fleetEntityId: destinationFleetEntityId);
        }
    }

    /// <summary>
    /// Stations go to an existing fleet of the same race at the colony with the station prefix,
    /// otherwise to a new one.
    /// </summary>
    private static EntityId ResolveStationFleetEntityId(IWorld world, IEntityRef colonyEntity, EntityId raceEntityId)
    {
        var existingFleetId = FindExistingStationFleet(world, colonyEntity, raceEntityId);
        if (existingFleetId != EntityId.Invalid)
            return existingFleetId;

        return CreateStationFleet(world, colonyEntity, raceEntityId);
    }

    /// <summary>
    /// Returns the first fleet in ForEach order that belongs to the race, sits at the colony and
    /// passes the military test; once found, later visits return at once.
    /// </summary>
    private static EntityId FindExistingNprFighterFleet(IWorld world, IEntityRef colonyEntity, EntityId raceEntityId, bool isMilitary)
    {
        var match = EntityId.Invalid;

        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            if (match != EntityId.Invalid)
                return;

            // Fleet components hold a raw race id, so it is wrapped with a second part of 0 to
            // compare against the normalised race id.
            if (NormalizeEntityId(new EntityId(fleet.RaceEntityId, 0)) != raceEntityId)
                return;

            var normalizedFleetId = NormalizeEntityId(fleetId);
            if (!FleetMatchesColonyPosition(world, normalizedFleetId, colonyEntity))
                return;

            if (!FleetMatchesMilitaryFlag(world, normalizedFleetId, isMilitary))
                return;

            match = normalizedFleetId;
        });

        return match;
    }

    /// <summary>
    /// Decides from the first non-destroyed ship found in the fleet, with later ships skipped. A
    /// fleet with no live ships gives false, so empty fleets are never reused for non-human races.
    /// Example: a first ship whose class has MagazineCapacity 2.0 is military, so a request with
    /// isMilitary false does not match.
    /// </summary>
    private static bool FleetMatchesMilitaryFlag(IWorld world, EntityId fleetEntityId, bool isMilitary)
    {
        var hasShips = false;
        var matches = false;

        world.ForEach<ShipInstance, ShipFleetRef, ShipClassRef>((_, ref ship, ref fleetRef, ref classRef) =>
        {
            if (hasShips || ship.Destroyed)
                return;

            if (NormalizeEntityId(new EntityId(fleetRef.FleetEntityId, 0)) != fleetEntityId)
                return;

            hasShips = true;
            var classEntity = world.GetEntity(NormalizeEntityId(new EntityId(classRef.ClassEntityId, 0)));
            var classIsMilitary = classEntity != null && classEntity.Has<ShipClassStats>() && classEntity.Get<ShipClassStats>().MagazineCapacity > 0.0;
            matches = classIsMilitary == isMilitary;
        });

        return hasShips && matches;
    }

    /// <summary>
    /// The race's root admin command at this colony is ensured first and becomes the fleet's
    /// commander; the name follows the fighter prefix.
    /// </summary>
    private static EntityId CreateFighterFleet(IWorld world, IEntityRef colonyEntity, EntityId raceEntityId)
    {
        var colonyId = NormalizeEntityId(colonyEntity.Id);
        if (colonyId == EntityId.Invalid)
            return EntityId.Invalid;

        var commanderEntityId = AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceEntityId, colonyId);
        var colonyName = ResolveColonyName(colonyEntity, colonyId);
        var fleetName = GenerateUniqueFleetName(world, raceEntityId, colonyName);
        return FleetFactory.CreateFleet(world, fleetName, raceEntityId, commanderEntityId, colonyId);
    }

    private static EntityId FindExistingStationFleet(IWorld world, IEntityRef colonyEntity, EntityId raceEntityId)
    {
        var colonyId = NormalizeEntityId(colonyEntity.Id);
        var match = EntityId.Invalid;

        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            if (match != EntityId.Invalid)
                return;

            if (NormalizeEntityId(new EntityId(fleet.RaceEntityId, 0)) != raceEntityId)
                return;

            var normalizedFleetId = NormalizeEntityId(fleetId);
            if (!FleetMatchesColonyPosition(world, normalizedFleetId, colonyEntity))
                return;

            // Prefix match is case-insensitive.
            if (!fleet.Name.ToString().StartsWith(StationFleetBaseNamePrefix, StringComparison.OrdinalIgnoreCase))
                return;

            match = normalizedFleetId;
        });

        return match;
    }

    private static EntityId CreateStationFleet(IWorld world, IEntityRef colonyEntity, EntityId raceEntityId)
    {
        var colonyId = NormalizeEntityId(colonyEntity.Id);
        if (colonyId == EntityId.Invalid)
            return EntityId.Invalid;

        var commanderEntityId = AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceEntityId, colonyId);
        var colonyName = ResolveColonyName(colonyEntity, colonyId);
        var fleetName = GenerateUniqueFleetName(world, raceEntityId, colonyName, StationFleetBaseNamePrefix);
        return FleetFactory.CreateFleet(world, fleetName, raceEntityId, commanderEntityId, colonyId);
    }

    /// <summary>
    /// Example for colony "Terra": "New Stations - Terra", then "New Stations - Terra (2)", "(3)"
    /// and so on. If every suffix from 2 to 9999 is taken, the base name is returned even though it
    /// already exists.
    /// </summary>
    private static string GenerateUniqueFleetName(IWorld world, EntityId raceEntityId, string colonyName, string prefix)
    {
        var baseName = string.IsNullOrWhiteSpace(colonyName)
            ? prefix.TrimEnd()
            : $"{prefix}{colonyName}";

        if (!FleetNameExists(world, raceEntityId, baseName))
            return baseName;

        for (var suffix = 2; suffix < 10000; suffix++)
        {
            var candidate = $"{baseName} ({suffix})";
            if (!FleetNameExists(world, raceEntityId, candidate))
                return candidate;
        }

        return baseName;
    }

    private static string GenerateUniqueFleetName(IWorld world, EntityId raceEntityId, string colonyName)
    {
        return GenerateUniqueFleetName(world, raceEntityId, colonyName, FighterFleetBaseNamePrefix);
    }

    /// <summary>
    /// Compares case-insensitively and only among fleets of the given race.
    /// </summary>
    private static bool FleetNameExists(IWorld world, EntityId raceEntityId, string fleetName)
    {
        var exists = false;
        world.ForEach<FleetComponent>((_, ref fleet) =>
        {
            if (exists)
                return;

            if (NormalizeEntityId(new EntityId(fleet.RaceEntityId, 0)) != raceEntityId)
                return;

            if (string.Equals(fleet.Name.ToString(), fleetName, StringComparison.OrdinalIgnoreCase))
                exists = true;
        });

        return exists;
    }

    /// <summary>
    /// Looks up the first ShipClass whose name equals the template name, ignoring case, across all
    /// races. A match has missing defaults filled in. Without a match, a class is created and
    /// marked as a non-commercial fighter with planned deployment 1.0, stats carrying the
    /// template's build cost, and a truncated metadata name.
    /// </summary>
    private static EntityId ResolveOrCreateFighterClassEntityId(IWorld world, IndustryTemplateDefinition template)
    {
        var match = EntityId.Invalid;

        world.ForEach<ShipClass>((classId, ref shipClass) =>
        {
            if (match != EntityId.Invalid)
                return;

            if (!string.Equals(shipClass.ClassName.ToString(), template.Name, StringComparison.OrdinalIgnoreCase))
                return;

            match = NormalizeEntityId(classId);
        });

        if (match != EntityId.Invalid)
        {
            EnsureFighterClassDefaults(world, match, template);
            return match;
        }

        var raw = ClassComponentRegistry.CreateClass(world, 0L, template.Name, 1, 1.0, default(EntityId), null);
        var classEntityId = NormalizeEntityId(raw);
        var classEntity = world.GetEntity(classEntityId);
        // An invalid id here makes DeliverFightersInternal return without building anything.
        if (classEntity == null)
            return EntityId.Invalid;

        ref var shipClassComponent = ref classEntity.Get<ShipClass>();
        shipClassComponent.FighterClass = true;
        shipClassComponent.Commercial = false;
        shipClassComponent.PlannedDeployment = 1.0;

        // MagazineCapacity 1.0 makes template-created classes count as military, which steers
        // deliveries for non-human races to fleets of military ships.
        classEntity.Set(new ShipClassStats
        {
            TotalBuildCost = template.BpCost,
            MagazineCapacity = 1.0
        });

        classEntity.Set(new MetadataComponent
        {
            Name = (FixedString32)ToMetadataName(template.Name)
        });

        return classEntityId;
    }

    /// <summary>
    /// Fighter and non-commercial flags are always forced, and a non-positive deployment becomes
    /// 1.0. Stats and metadata are added only when absent, so an existing class keeps its old build
    /// cost even if the template's cost changes.
    /// </summary>
    private static void EnsureFighterClassDefaults(IWorld world, EntityId fighterClassEntityId, IndustryTemplateDefinition template)
    {
        var classEntity = world.GetEntity(fighterClassEntityId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
            return;

        ref var shipClass = ref classEntity.Get<ShipClass>();
        shipClass.FighterClass = true;
        shipClass.Commercial = false;
        if (shipClass.PlannedDeployment <= 0.0)
            shipClass.PlannedDeployment = 1.0;

        if (!classEntity.Has<ShipClassStats>())
        {
            classEntity.Set(new ShipClassStats
            {
                TotalBuildCost = template.BpCost,
                MagazineCapacity = 1.0
            });
        }

        if (!classEntity.Has<MetadataComponent>())
        {
            classEntity.Set(new MetadataComponent
            {
                Name = (FixedString32)ToMetadataName(template.Name)
            });
        }
    }

    /// <summary>
    /// Prefix order is class name, then templateName, then "Fighter"; numbering starts at
    /// TotalBuilt + 1 and climbs past names in use. Example: class "Dart" with TotalBuilt 4 gives
    /// "Dart 5", or "Dart 6" if a live ship is already named "Dart 5".
    /// </summary>
    private static string GenerateShipName(IWorld world, EntityId raceEntityId, EntityId fighterClassEntityId, string templateName)
    {
        var classEntity = world.GetEntity(fighterClassEntityId);
        var prefix = classEntity != null && classEntity.Has<ShipClass>()
            ? classEntity.Get<ShipClass>().ClassName.ToString()
            : templateName;

        if (string.IsNullOrWhiteSpace(prefix))
            prefix = "Fighter";

        var sequence = classEntity != null && classEntity.Has<ShipClass>()
            ? classEntity.Get<ShipClass>().TotalBuilt + 1
            : 1;

        var candidate = $"{prefix} {sequence}".Trim();
        while (IsShipNameInUse(world, raceEntityId, candidate))
        {
            sequence++;
            candidate = $"{prefix} {sequence}".Trim();
        }

        return candidate;
    }

    /// <summary>
    /// Destroyed ships are skipped, so their names can be handed out again; the comparison ignores
    /// case and is limited to the race.
    /// </summary>
    private static bool IsShipNameInUse(IWorld world, EntityId raceEntityId, string shipName)
    {
        var inUse = false;
        world.ForEach<ShipInstance>((_, ref ship) =>
        {
            if (inUse || ship.Destroyed)
                return;

            if (NormalizeEntityId(new EntityId(ship.RaceEntityId, 0)) != raceEntityId)
                return;

            if (string.Equals(ship.ShipName.ToString(), shipName, StringComparison.OrdinalIgnoreCase))
                inUse = true;
        });

        return inUse;
    }

    /// <summary>
    /// Follows race, then owner player, then PlayerComponent.IsHuman; any missing link gives false,
    /// which sends the race down the non-human fleet path.
    /// </summary>
    private static bool IsPlayerControlledRace(IWorld world, EntityId raceEntityId)
    {
        var raceEntity = world.GetEntity(raceEntityId);
        if (raceEntity == null || !raceEntity.Has<RaceComponent>())
            return false;

        var playerId = NormalizeEntityId(raceEntity.Get<RaceComponent>().OwnerPlayerId);
        if (playerId == EntityId.Invalid)
            return false;

        var playerEntity = world.GetEntity(playerId);
        return playerEntity != null &&
               playerEntity.Has<PlayerComponent>() &&
               playerEntity.Get<PlayerComponent>().IsHuman;
    }

    /// <summary>
    /// A colony without a PositionComponent never matches, even for a fleet orbiting it, because
    /// the position check runs first. A fleet's PositionComponent takes precedence over the X and Y
    /// stored in FleetComponent.
    /// </summary>
    private static bool FleetMatchesColonyPosition(IWorld world, EntityId fleetEntityId, IEntityRef colonyEntity)
    {
        if (!TryGetColonyPosition(colonyEntity, out var colonyX, out var colonyY))
            return false;

        var fleetEntity = world.GetEntity(fleetEntityId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
            return false;

        var fleet = fleetEntity.Get<FleetComponent>();
        // A fleet in orbit of the colony's body is there: production runs after OrbitSystem has moved
        // the body on this step and before FleetMovementSystem carries the fleet along.
        if (NormalizeEntityId(new EntityId(fleet.OrbitBodyId, 0)) == NormalizeEntityId(colonyEntity.Id))
            return true;

        var fleetX = fleet.X;
        var fleetY = fleet.Y;

        if (fleetEntity.Has<PositionComponent>())
        {
            var fleetPosition = fleetEntity.Get<PositionComponent>();
            fleetX = fleetPosition.X;
            fleetY = fleetPosition.Y;
        }

        return Math.Abs(fleetX - colonyX) <= FleetPositionToleranceKm &&
               Math.Abs(fleetY - colonyY) <= FleetPositionToleranceKm;
    }

    /// <summary>
    /// Outputs are zeroed first so callers get defined values on the false path.
    /// </summary>
    private static bool TryGetColonyPosition(IEntityRef colonyEntity, out double colonyX, out double colonyY)
    {
        colonyX = 0.0;
        colonyY = 0.0;

        if (!colonyEntity.Has<PositionComponent>())
            return false;

        var position = colonyEntity.Get<PositionComponent>();
        colonyX = position.X;
        colonyY = position.Y;
        return true;
    }

    /// <summary>
    /// Example fallback for id 12 with no usable metadata name: "Colony 12".
    /// </summary>
    private static string ResolveColonyName(IEntityRef colonyEntity, EntityId colonyId)
    {
        if (colonyEntity.Has<MetadataComponent>())
        {
            var metadataName = colonyEntity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(metadataName))
                return metadataName;
        }

        return $"Colony {colonyId.Id}";
    }

    /// <summary>
    /// Ids equal to Invalid or with Id at or below 0 become Invalid; any other id keeps its Id with
    /// the second part set to 0, so new EntityId(7, 3) becomes new EntityId(7, 0).
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        if (entityId == EntityId.Invalid || entityId.Id <= 0)
            return EntityId.Invalid;

        return new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Keeps at most the first 32 characters for the FixedString32 cast, so a 40-character template
    /// name keeps its first 32; null or whitespace gives an empty string.
    /// </summary>
    private static string ToMetadataName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Length <= 32 ? value : value[..32];
    }
}
