/*
 * Provides SpaceMaster console commands that set a race's ship build points, change one component
 * property on an entity, delete an entity, or print a summary of an entity's components. Each
 * command first checks that the calling player's profile has the SpaceMaster role and active SM
 * mode, then works on the world captured in OnEnable. Edits and deletes take a snapshot of the
 * supported components before and after the change with CaptureEntityState, and send both
 * snapshots out as an entity_changed event through the network service. Components that mirror
 * each other are kept in step by the edit helpers: Position and Fleet share coordinates, and
 * Metadata and Fleet share a name. Validation and parse failures come back as text starting with
 * "Error:" and are not thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.SpaceMaster;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.SpaceMasterEdit;

[Feature("torlavan4x.core.spacemaster.edit")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class SpaceMasterEditFeature : IFeature
{
    /// <summary>
    /// World reference set in OnEnable and cleared in OnDisable. Every command checks it for null
    /// before reading entities, so commands run while the feature is disabled return an error.
    /// </summary>
    private IWorld? _world;
    /// <summary>
    /// Network service used only by BroadcastEntityChange. When it is null, broadcasts are skipped
    /// silently and edits still succeed.
    /// </summary>
    private INetworkService? _network;

    public void OnEnable(IFeatureContext context)
    {
        // Both references are kept from the context so the command handlers, which only receive a
        // ConsoleCommandContext, can reach the world and network later.
        _world = context.World;
        _network = context.Network;
    }

    public void OnDisable()
    {
        // Clearing both references makes any later command call report "World not available"
        // instead of touching a world that is no longer active.
        _world = null;
        _network = null;
    }

    [ConsoleCommand("dev.set_build_points", "Sets ship build points for the player's race", "dev.set_build_points <amount>", PlayerRole.SpaceMaster)]
    public string SetBuildPoints(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Role and mode are checked before the world or arguments, so a player who is not
        // permitted never learns whether the arguments were valid.
        if (!ValidateSpaceMasterMode(ctx, out string? error))
        {
            return error!;
        }

        if (_world == null)
        {
            return "Error: World not available.";
        }

        // Negative amounts are rejected along with missing or unparsable ones. Zero is allowed and
        // sets the points to 0.
        if (args.Count < 1 || !double.TryParse(args[0], out double shipBuildPoints) || shipBuildPoints < 0)
        {
            return "Error: Usage: dev.set_build_points <amount>\nExample: dev.set_build_points 25000";
        }

        // Find the first race entity
        EntityId? raceId = null;
        // The callback keeps only the first id that ForEach visits. Later races are still iterated
        // but ignored, so with several races the one changed depends on the world's iteration
        // order.
        _world.ForEach((EntityId id, ref RaceComponent _) =>
        {
            if (raceId == null)
            {
                raceId = id;
            }
        });

        if (raceId == null)
        {
            return "Error: No race found in the world.";
        }

        var raceEntity = _world.GetEntity(raceId.Value);
        if (raceEntity == null)
        {
            return $"Error: Race entity {raceId} not found.";
        }

        // Get or create the RaceStartingResourcesComponent
        if (raceEntity.Has<RaceStartingResourcesComponent>())
        {
            // Taken by ref so the assignment below writes into the stored component, not into a
            // copy. The old value is read first so the reply can report it.
            ref var resources = ref raceEntity.Get<RaceStartingResourcesComponent>();
            double oldValue = resources.ShipBuildPoints;
            resources.ShipBuildPoints = shipBuildPoints;
            return $"Ship build points set to {shipBuildPoints} (was {oldValue}) for race entity {raceId.Value.Id},{raceId.Value.Generation}.";
        }
        else
        {
            // Create the component with the new value
            raceEntity.Set(new RaceStartingResourcesComponent { ShipBuildPoints = shipBuildPoints });
            // When the component is missing, Set adds a fresh component with only ShipBuildPoints
            // filled in. All other fields keep their default values.
            return $"Ship build points set to {shipBuildPoints} for race entity {raceId.Value.Id},{raceId.Value.Generation} (component created).";
        }
    }

    [ConsoleCommand("core.edit_entity", "Edits an entity's component property", "core.edit_entity <entityId> <componentType> <propertyName> <value>", PlayerRole.SpaceMaster)]
    public string EditEntity(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!ValidateSpaceMasterMode(ctx, out string? error))
        {
            return error!;
        }

        if (args.Count < 4)
        {
            // Only the first four arguments are used. Any further arguments are ignored.
            return "Error: Usage: core.edit_entity <entityId> <componentType> <propertyName> <value>\nExample: core.edit_entity 42,0 Position X 150.5";
        }

        if (!TryParseEntityId(args[0], out EntityId entityId))
        {
            return "Error: entityId must be a valid entity ID in format 'id,generation' (e.g., '42,0').";
        }

        string componentType = args[1];
        string propertyName = args[2];
        string value = args[3];

        // Argument parsing happens here, while the world lookup, edit, snapshot and broadcast are
        // all done by EditEntityComponent.
        return EditEntityComponent(ctx, entityId, componentType, propertyName, value);
    }

    [ConsoleCommand("core.delete_entity", "Deletes an entity from the world", "core.delete_entity <entityId>", PlayerRole.SpaceMaster)]
    public string DeleteEntity(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!ValidateSpaceMasterMode(ctx, out string? error))
        {
            return error!;
        }

        if (args.Count < 1)
        {
            return "Error: Usage: core.delete_entity <entityId>";
        }

        if (!TryParseEntityId(args[0], out EntityId entityId))
        {
            return "Error: entityId must be a valid entity ID in format 'id,generation' (e.g., '42,0').";
        }

        // DeleteEntityById does the lookup, the refusal of player entities, the destruction and
        // the broadcast.
        return DeleteEntityById(ctx, entityId);
    }

    [ConsoleCommand("core.select_entity", "Returns a component summary for an entity", "core.select_entity <entityId>", PlayerRole.SpaceMaster)]
    public string SelectEntity(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Unlike the other commands, this one validates and parses through the shared
        // SpaceMasterCommandSupport helpers instead of this class's private copies.
        if (!SpaceMasterCommandSupport.ValidateSpaceMasterMode(ctx, out string? error))
        {
            return error!;
        }

        if (_world == null)
        {
            return "Error: World not available.";
        }

        if (args.Count < 1)
        {
            return "Error: Usage: core.select_entity <entityId>";
        }

        if (!SpaceMasterCommandSupport.TryParseEntityId(args[0], out EntityId entityId))
        {
            return "Error: entityId must be a valid entity ID in format 'id,generation' or a bare entity ID.";
        }

        // The parsed id is normalized before lookup. The result is read-only, so no snapshot or
        // broadcast is made.
        entityId = SpaceMasterCommandSupport.NormalizeEntityId(entityId);

        var entity = _world.GetEntity(entityId);
        if (entity == null)
        {
            return $"Error: Entity {entityId} not found or has been destroyed.";
        }

        return BuildEntitySummary(entity);
    }

    /// <summary>
    /// Validates that the player has the SpaceMaster role and SM mode is active.
    /// </summary>
    private bool ValidateSpaceMasterMode(ConsoleCommandContext ctx, [NotNullWhen(false)] out string? error)
    {
        error = null;

        // Get player persistence service
        var service = ctx.Services.GetService(typeof(IPlayerPersistence));
        // The service is looked up per call rather than stored at enable time. A missing
        // registration is reported as an error instead of throwing.
        if (service is not IPlayerPersistence persistence)
        {
            error = "Error: PlayerPersistence service not available.";
            return false;
        }

        // Get player profile from context
        string playerId = ctx.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            error = "Error: Player ID not found in context.";
            return false;
        }

        try
        {
            // The asynchronous profile lookup is blocked on synchronously because console handlers
            // return a string directly. Any exception it raises is caught below and turned into an
            // error message.
            var profile = persistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile == null)
            {
                error = "Error: Player profile not found.";
                return false;
            }

            // Roles is treated as a flag set. For example, a profile with SpaceMaster plus another
            // role still passes, because masking with SpaceMaster leaves exactly SpaceMaster.
            if ((profile.Roles & PlayerRole.SpaceMaster) != PlayerRole.SpaceMaster)
            {
                error = "Error: You must have the SpaceMaster role to use this command.";
                return false;
            }

            // Holding the role is not enough: SM mode must also be switched on in the profile.
            if (!profile.IsSmModeActive)
            {
                error = "Error: Space Master mode is not active. Use 'sm.toggle' to activate it.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"Error: Failed to validate Space Master mode - {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Attempts to parse an entity ID from a string.
    /// </summary>
    private bool TryParseEntityId(string idArg, out EntityId entityId)
    {
        entityId = EntityId.Invalid;
        
        // The text must be exactly two comma-separated parts. "42,0" becomes EntityId(42, 0),
        // while "42" or "42,0,1" fail and leave entityId as EntityId.Invalid.
        var parts = idArg.Split(',');
        if (parts.Length != 2)
        {
            return false;
        }

        if (!long.TryParse(parts[0], out long id)) return false;
        if (!int.TryParse(parts[1], out int generation)) return false;

        entityId = new EntityId(id, generation);
        return true;
    }

    /// <summary>
    /// Edits a specific entity's component property.
    /// </summary>
    private string EditEntityComponent(ConsoleCommandContext ctx, EntityId entityId, string componentType, string propertyName, string value)
    {
        // The world is checked again here because this helper reads it directly and can be reached
        // independently of the command's own checks.
        if (_world == null)
        {
            return "Error: World not available.";
        }

        try
        {
            // The lookup uses both id and generation, so an id whose generation no longer matches
            // is reported as not found.
            var entity = _world.GetEntity(entityId);
            if (entity == null)
            {
                return $"Error: Entity {entityId} not found or has been destroyed.";
            }

            // Capture state before edit
            var previousState = CaptureEntityState(entity);

            // Apply the edit
            if (!EditComponentByType(entity, componentType, propertyName, value))
            {
                // A false result covers several cases: an unknown type, an unknown property, an
                // entity lacking that component, a value that failed to parse, or a value outside
                // the allowed range. All of them produce this same message.
                return $"Error: Unknown component type '{componentType}' or property '{propertyName}'. " +
                       $"Supported types: Position, Metadata, Fleet, CelestialBody, Colony, Population.";
            }

            // Broadcast entity changed event
            BroadcastEntityChange(ctx, entityId, "edit", previousState, CaptureEntityState(entity));

            // Logging and the success reply happen only after the broadcast call returns.
            // Broadcast failures are swallowed inside it, so they do not turn a completed edit
            // into an error.
            ctx.Logger.Info("SpaceMasterEdit", $"Entity {entityId} edited: {componentType}.{propertyName} = {value}");
            return $"Entity {entityId} edited successfully: {componentType}.{propertyName} = {value}";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("SpaceMasterEdit", $"Failed to edit entity: {ex.Message}");
            return $"Error: Failed to edit entity - {ex.Message}";
        }
    }

    /// <summary>
    /// Edits a specific component property using type and property names.
    /// </summary>
    private bool EditComponentByType(IEntityRef entity, string componentType, string propertyName, string value)
    {
        // Component names are matched without regard to case, underscores or hyphens, so
        // "Celestial_Body" and "celestial-body" both become "celestialbody". Property names are
        // only lowercased, so "ship_count" does not match "shipcount".
        string compTypeLower = componentType.ToLowerInvariant().Replace("_", "").Replace("-", "");
        string propLower = propertyName.ToLowerInvariant();

        return compTypeLower switch
        {
            "position" => EditPositionComponent(entity, propLower, value),
            "metadata" => EditMetadataComponent(entity, propLower, value),
            "fleet" => EditFleetComponent(entity, propLower, value),
            "celestialbody" => EditCelestialBodyComponent(entity, propLower, value),
            "colony" => EditColonyComponent(entity, propLower, value),
            "population" => EditPopulationComponent(entity, propLower, value),
            _ => false
        };
    }

    /// <summary>
    /// Deletes an entity from the world, refusing player entities.
    /// </summary>
    private string DeleteEntityById(ConsoleCommandContext ctx, EntityId entityId)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        try
        {
            var entity = _world.GetEntity(entityId);
            if (entity == null)
            {
                return $"Error: Entity {entityId} not found or has been destroyed.";
            }

            // The snapshot is taken before destruction because the entity can no longer be read
            // afterwards. It becomes the previousState of the delete event.
            var previousState = CaptureEntityState(entity);

            // Entities with a ConnectionStatusComponent are refused and left untouched, and no
            // event is sent for them.
            if (entity.Has<ConnectionStatusComponent>())
            {
                return "Error: Cannot delete player entities. Use player management commands instead.";
            }

            _world.DestroyEntity(entityId);

            // A null newState marks the event as a deletion for receivers of entity_changed.
            BroadcastEntityChange(ctx, entityId, "delete", previousState, null);

            ctx.Logger.Info("SpaceMasterEdit", $"Entity {entityId} deleted");
            return $"Entity {entityId} deleted successfully.";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("SpaceMasterEdit", $"Failed to delete entity: {ex.Message}");
            return $"Error: Failed to delete entity - {ex.Message}";
        }
    }

    /// <summary>
    /// Edits a Position component property.
    /// Position has X and Y float fields shared with FleetComponent,
    /// so edits propagate to Fleet.X/Y if the entity is a fleet.
    /// </summary>
    private bool EditPositionComponent(IEntityRef entity, string propertyName, string value)
    {
        // Returns false when the entity has no Position, even if the property name is valid, so
        // the caller reports the generic unknown-type error.
        if (!entity.Has<PositionComponent>()) return false;

        ref var pos = ref entity.Get<PositionComponent>();
        // The value is parsed as float to match PositionComponent. If parsing fails, the branch is
        // skipped and the method falls through to return false.
        if (propertyName == "x" && float.TryParse(value, out float x))
        {
            pos.X = x;
            if (entity.Has<FleetComponent>())
            {
                ref var fleet = ref entity.Get<FleetComponent>();
                // The fleet's double coordinate gets the same float value, so the two components
                // do not drift apart after an edit made through either one.
                fleet.X = x;
            }
            return true;
        }
        if (propertyName == "y" && float.TryParse(value, out float y))
        {
            pos.Y = y;
            if (entity.Has<FleetComponent>())
            {
                ref var fleet = ref entity.Get<FleetComponent>();
                fleet.Y = y;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Edits a Metadata component property.
    /// </summary>
    private bool EditMetadataComponent(IEntityRef entity, string propertyName, string value)
    {
        if (!entity.Has<MetadataComponent>()) return false;

        ref var meta = ref entity.Get<MetadataComponent>();
        if (propertyName == "name")
        {
            // The same text is written to Metadata.Name and, for fleets, to Fleet.Name, matching
            // the reverse sync done in EditFleetComponent.
            meta.Name = new FixedString32(value);
            if (entity.Has<FleetComponent>())
            {
                ref var fleet = ref entity.Get<FleetComponent>();
                fleet.Name = new FixedString128(value);
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Edits a Fleet component property.
    /// </summary>
    private bool EditFleetComponent(IEntityRef entity, string propertyName, string value)
    {
        if (!entity.Has<FleetComponent>()) return false;

        ref var fleet = ref entity.Get<FleetComponent>();
        // Ship count must be a non-negative int, so "0" is accepted and "-1" is rejected.
        if (propertyName == "shipcount" && int.TryParse(value, out int shipCount))
        {
            if (shipCount < 0) return false;
            fleet.ShipCount = shipCount;
            return true;
        }
        if (propertyName == "name")
        {
            fleet.Name = new FixedString128(value);
            if (entity.Has<MetadataComponent>())
            {
                ref var meta = ref entity.Get<MetadataComponent>();
                meta.Name = new FixedString32(value);
            }
            return true;
        }
        // Speed must be at least 1, so "0" is rejected along with negative values.
        if (propertyName == "speed" && int.TryParse(value, out int speed))
        {
            if (speed < 1) return false;
            fleet.Speed = speed;
            return true;
        }

        // These fields hold only the numeric id. The value is given as "id,generation" to reuse
        // the parser, and its generation is discarded, so "7,3" stores 7.
        if (propertyName == "raceentityid" && TryParseEntityId(value, out EntityId raceEntityId))
        {
            fleet.RaceEntityId = raceEntityId.Id;
            return true;
        }
        if (propertyName == "admincommandentityid" && TryParseEntityId(value, out EntityId adminCommandEntityId))
        {
            fleet.AdminCommandEntityId = adminCommandEntityId.Id;
            return true;
        }
        if (propertyName == "systementityid" && TryParseEntityId(value, out EntityId systemEntityId))
        {
            fleet.SystemEntityId = systemEntityId.Id;
            return true;
        }
        // Fleet coordinates are doubles while Position holds floats. The cast can round the
        // mirrored value, for example a high-precision double loses digits in Position.X.
        if (propertyName == "x" && double.TryParse(value, out double x))
        {
            fleet.X = x;
            if (entity.Has<PositionComponent>()) { ref var pos = ref entity.Get<PositionComponent>(); pos.X = (float)x; }
            return true;
        }
        if (propertyName == "y" && double.TryParse(value, out double y))
        {
            fleet.Y = y;
            if (entity.Has<PositionComponent>()) { ref var pos = ref entity.Get<PositionComponent>(); pos.Y = (float)y; }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Edits a CelestialBody component property.
    /// </summary>
    private bool EditCelestialBodyComponent(IEntityRef entity, string propertyName, string value)
    {
        if (!entity.Has<CelestialBodyComponent>()) return false;

        ref var body = ref entity.Get<CelestialBodyComponent>();
        // Celestial type names are parsed without regard to case. Mass and radius must be strictly
        // positive, so zero is rejected.
        if (propertyName == "type" && Enum.TryParse<CelestialType>(value, ignoreCase: true, out var type))
        {
            body.Type = type;
            return true;
        }
        if (propertyName == "mass" && double.TryParse(value, out double mass))
        {
            if (mass <= 0) return false;
            body.Mass = mass;
            return true;
        }
        if (propertyName == "radius" && double.TryParse(value, out double radius))
        {
            if (radius <= 0) return false;
            body.Radius = radius;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Edits a Colony component property.
    /// </summary>
    private bool EditColonyComponent(IEntityRef entity, string propertyName, string value)
    {
        if (!entity.Has<ColonyComponent>()) return false;

        ref var colony = ref entity.Get<ColonyComponent>();
        if (propertyName == "ownerraceid" && TryParseEntityId(value, out EntityId ownerRaceId))
        {
            // Unlike the fleet's id fields, OwnerRaceId keeps the full EntityId, including its
            // generation.
            colony.OwnerRaceId = ownerRaceId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Edits a Population component property.
    /// </summary>
    private bool EditPopulationComponent(IEntityRef entity, string propertyName, string value)
    {
        if (!entity.Has<PopulationComponent>()) return false;

        ref var population = ref entity.Get<PopulationComponent>();
        // Count must be non-negative. GrowthAccumulator accepts any parsable double, including
        // negative values.
        if (propertyName == "count" && long.TryParse(value, out long count))
        {
            if (count < 0) return false;
            population.Count = count;
            return true;
        }
        if (propertyName == "growthaccumulator" && double.TryParse(value, out double growth))
        {
            population.GrowthAccumulator = growth;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Captures the entity's state for before/after comparison.
    /// </summary>
    private EntityEditState? CaptureEntityState(IEntityRef entity)
    {
        // Any exception while reading components gives a null snapshot instead of failing the
        // edit. The broadcast then carries null for that state.
        try
        {
            // Only the six editable component types are recorded, each as a name-to-value map, so
            // the before and after snapshots of an edit can be compared key by key.
            var state = new EntityEditState
            {
                EntityId = entity.Id,
                Components = new Dictionary<string, Dictionary<string, object?>>()
            };

            if (entity.Has<PositionComponent>())
            {
                ref var pos = ref entity.Get<PositionComponent>();
                state.Components["Position"] = new Dictionary<string, object?> { { "X", pos.X }, { "Y", pos.Y } };
            }

            if (entity.Has<MetadataComponent>())
            {
                ref var meta = ref entity.Get<MetadataComponent>();
                // Metadata is recorded through the component's own ToString rather than through
                // its Name field.
                state.Components["Metadata"] = new Dictionary<string, object?> { { "Name", meta.ToString() } };
            }

            if (entity.Has<FleetComponent>())
            {
                ref var fleet = ref entity.Get<FleetComponent>();
                // All editable fleet fields are recorded, so a name or coordinate change mirrored
                // from Metadata or Position also appears in the fleet entry.
                state.Components["Fleet"] = new Dictionary<string, object?> { { "Name", fleet.Name.ToString() }, { "RaceEntityId", fleet.RaceEntityId }, { "AdminCommandEntityId", fleet.AdminCommandEntityId }, { "SystemEntityId", fleet.SystemEntityId }, { "X", fleet.X }, { "Y", fleet.Y }, { "Speed", fleet.Speed }, { "ShipCount", fleet.ShipCount } };
            }

            if (entity.Has<CelestialBodyComponent>())
            {
                ref var body = ref entity.Get<CelestialBodyComponent>();
                state.Components["CelestialBody"] = new Dictionary<string, object?> { { "Type", body.Type.ToString() }, { "Mass", body.Mass }, { "Radius", body.Radius } };
            }

            if (entity.Has<ColonyComponent>())
            {
                ref var colony = ref entity.Get<ColonyComponent>();
                state.Components["Colony"] = new Dictionary<string, object?> { { "OwnerRaceId", colony.OwnerRaceId.ToString() } };
            }

            if (entity.Has<PopulationComponent>())
            {
                ref var pop = ref entity.Get<PopulationComponent>();
                state.Components["Population"] = new Dictionary<string, object?> { { "Count", pop.Count }, { "GrowthAccumulator", pop.GrowthAccumulator } };
            }

            return state;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one "Name: details" line per supported component present, plus a header line with the
    /// entity id. It covers the editable types and also read-only research, mining and survey
    /// components. For example, an entity with only a Position at 150.5, 20 gives "EntityId: 42,0"
    /// followed by "Position: X=150.5, Y=20".
    /// </summary>
    private static string BuildEntitySummary(IEntityRef entity)
    {
        var summary = new System.Text.StringBuilder();
        summary.AppendLine($"EntityId: {FormatEntityId(entity.Id)}");

        // Counts the components listed so that an entity with none of them gets an explanatory
        // line instead of just the header.
        int componentCount = 0;

        if (entity.Has<PositionComponent>())
        {
            ref var pos = ref entity.Get<PositionComponent>();
            AppendSummaryLine(summary, "Position", $"X={FormatNumber(pos.X)}, Y={FormatNumber(pos.Y)}");
            componentCount++;
        }

        if (entity.Has<MetadataComponent>())
        {
            ref var meta = ref entity.Get<MetadataComponent>();
            AppendSummaryLine(summary, "Metadata", $"Name={meta.Name}");
            componentCount++;
        }

        if (entity.Has<FleetComponent>())
        {
            ref var fleet = ref entity.Get<FleetComponent>();
            AppendSummaryLine(summary, "Fleet", $"Name={fleet.Name}, ShipCount={fleet.ShipCount}, Speed={fleet.Speed}, X={FormatNumber(fleet.X)}, Y={FormatNumber(fleet.Y)}, RaceEntityId={FormatEntityId(fleet.RaceEntityId)}");
            componentCount++;
        }

        if (entity.Has<CelestialBodyComponent>())
        {
            ref var body = ref entity.Get<CelestialBodyComponent>();
            AppendSummaryLine(summary, "CelestialBody", $"Type={body.Type}, Mass={FormatNumber(body.Mass)}, Radius={FormatNumber(body.Radius)}");
            componentCount++;
        }

        if (entity.Has<ColonyComponent>())
        {
            ref var colony = ref entity.Get<ColonyComponent>();
            AppendSummaryLine(summary, "Colony", $"OwnerRaceId={FormatEntityId(colony.OwnerRaceId)}");
            componentCount++;
        }

        if (entity.Has<PopulationComponent>())
        {
            ref var population = ref entity.Get<PopulationComponent>();
            AppendSummaryLine(summary, "Population", $"Count={population.Count}, GrowthAccumulator={FormatNumber(population.GrowthAccumulator)}");
            componentCount++;
        }

        if (entity.Has<ResearchProjectAssignment>())
        {
            ref var assignment = ref entity.Get<ResearchProjectAssignment>();
            AppendSummaryLine(summary, nameof(ResearchProjectAssignment), $"TechnologyId={assignment.TechnologyId}, ProgressRP={assignment.ProgressRP}, TotalCostRP={assignment.TotalCostRP}, IsActive={assignment.IsActive}");
            componentCount++;
        }

        if (entity.Has<MineralDepositComponent>())
        {
            ref var deposit = ref entity.Get<MineralDepositComponent>();
            AppendSummaryLine(summary, "MineralDeposit", $"MineralId={deposit.MineralId}, CurrentAmount={FormatNumber(deposit.CurrentAmount)}, Accessibility={FormatNumber(deposit.Accessibility)}");
            componentCount++;
        }

        if (entity.Has<GeoSurveyProgressComponent>())
        {
            ref var geoSurvey = ref entity.Get<GeoSurveyProgressComponent>();
            AppendSummaryLine(summary, "GeoSurveyProgress", $"FactionEntityId={FormatEntityId(geoSurvey.FactionEntityId)}, BodyEntityId={FormatEntityId(geoSurvey.BodyEntityId)}, Completed={geoSurvey.Completed}");
            componentCount++;
        }

        if (entity.Has<GravSurveyProgressComponent>())
        {
            ref var gravSurvey = ref entity.Get<GravSurveyProgressComponent>();
            AppendSummaryLine(summary, "GravSurveyProgress", $"FactionEntityId={FormatEntityId(gravSurvey.FactionEntityId)}, LocationEntityId={FormatEntityId(gravSurvey.LocationEntityId)}, Completed={gravSurvey.Completed}");
            componentCount++;
        }

        if (entity.Has<MineralHiddenComponent>())
        {
            AppendSummaryLine(summary, "MineralHidden", "Present=True");
            componentCount++;
        }

        if (componentCount == 0)
        {
            summary.Append("No supported SpaceMaster summary components found.");
        }

        // TrimEnd removes the newline left by the final AppendLine, so the reply does not end with
        // a blank line.
        return summary.ToString().TrimEnd();
    }

    private static void AppendSummaryLine(System.Text.StringBuilder summary, string componentName, string details)
    {
        summary.Append(componentName);
        summary.Append(": ");
        summary.AppendLine(details);
    }

    private static string FormatEntityId(EntityId entityId)
    {
        return $"{entityId.Id},{entityId.Generation}";
    }

    /// <summary>
    /// Overload for components that hold the id as a bare long. The generation is always printed as
    /// 0, so 7 becomes "7,0".
    /// </summary>
    private static string FormatEntityId(long entityId)
    {
        return $"{entityId},0";
    }

    /// <summary>
    /// The invariant culture keeps the decimal point fixed regardless of server locale, so 150.5
    /// always prints as "150.5".
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Broadcasts an entity_changed event to all connected game session clients.
    /// </summary>
    private void BroadcastEntityChange(ConsoleCommandContext ctx, EntityId entityId, string changeType, EntityEditState? previousState, EntityEditState? newState)
    {
        try
        {
            if (_network == null)
            {
                return;
            }

            // Anonymous payload handed to the network service. The entity id is sent in the same
            // "id,generation" text form that the commands accept, and the timestamp is taken in
            // UTC.
            var json = new
            {
                entityId = $"{entityId.Id},{entityId.Generation}",
                changeType,
                previousState,
                newState,
                playerId = ctx.PlayerId,
                timestamp = DateTime.UtcNow
            };

            // Blocks until the broadcast finishes, so the command's reply follows the send
            // attempt. Exceptions are caught and logged but not rethrown.
            _network.BroadcastEventAsync("entity_changed", json).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("SpaceMasterEdit", $"Failed to broadcast entity change: {ex.Message}");
        }
    }

    /// <summary>
    /// Entity state captured around a modification for before/after comparison.
    /// </summary>
    private class EntityEditState
    {
        /// <summary>
        /// Kept alongside the component map so each snapshot identifies its entity even when sent
        /// on its own in the event payload.
        /// </summary>
        public EntityId EntityId { get; set; }
        /// <summary>
        /// Keyed by component name, then by field name. Components the entity lacks are simply
        /// absent, not present with empty values.
        /// </summary>
        public Dictionary<string, Dictionary<string, object?>> Components { get; set; } = new();
    }
}
