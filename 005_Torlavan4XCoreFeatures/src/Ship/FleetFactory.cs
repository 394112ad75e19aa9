/*
 * Creates a fleet entity at a colony's position and links it to the star found by walking up the
 * colony's orbit chain. CreateFleet first normalizes the incoming ids. It then reads the colony's
 * position and asks ResolveSystemEntityId for the star. Last, it creates the entity and attaches
 * fleet, position, metadata and replication components. Normalization rebuilds each valid id with
 * 0 as its second field before that id's Id is stored.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan.Api.State;

namespace Torlavan4X.Core.Features.Ship;

public static class FleetFactory
{
    public static EntityId CreateFleet(IWorld world, string name, EntityId raceEntity, EntityId adminCommandEntity, EntityId colonyEntity)
    {
        ArgumentNullException.ThrowIfNull(world);

        var resolvedRaceEntity = NormalizeEntityId(raceEntity);
        var resolvedAdminCommandEntity = NormalizeEntityId(adminCommandEntity);
        var resolvedColonyEntity = NormalizeEntityId(colonyEntity);

        var colony = world.GetEntity(resolvedColonyEntity);
        // If the colony lookup returns null or the colony has no PositionComponent, the fleet is
        // placed at (0, 0).
        var (x, y) = ResolvePosition(colony);
        var systemEntityId = ResolveSystemEntityId(world, resolvedColonyEntity);

        var fleet = world.CreateEntity();
        // OrbitBodyId takes the colony's numeric id, or 0 when the colony lookup returned null;
        // Speed and ShipCount start at 0.
        fleet.Set(new FleetComponent
        {
            Name = name,
            RaceEntityId = resolvedRaceEntity.Id,
            AdminCommandEntityId = resolvedAdminCommandEntity.Id,
            SystemEntityId = systemEntityId.Id,
            X = x,
            Y = y,
            Speed = 0,
            OrbitBodyId = colony?.Id.Id ?? 0,
            ShipCount = 0
        });
        fleet.Set(new PositionComponent
        {
            X = (float)x,
            Y = (float)y
        });
        fleet.Set(new MetadataComponent
        {
            Name = ToMetadataName(name)
        });
        fleet.Set(new ReplicationGroup
        {
            GroupId = 0
        });

        return NormalizeEntityId(fleet.Id);
    }

    internal static EntityId ResolveSystemEntityId(IWorld world, EntityId colonyEntityId)
    {
        var currentEntityId = NormalizeEntityId(colonyEntityId);
        if (currentEntityId == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        var activeEntityId = currentEntityId;

        // Follows at most 16 parent links. For moon, planet, star, the star is returned on the
        // second pass. A missing entity, a missing OrbitComponent, an invalid parent or no star
        // within 16 links all give Invalid.
        for (var hop = 0; hop < 16; hop++)
        {
            var entity = world.GetEntity(activeEntityId);
            if (entity is null ||
                !entity.Has<OrbitComponent>())
            {
                return EntityId.Invalid;
            }

            var parentEntityId = entity.Get<OrbitComponent>().Parent;
            if (parentEntityId == EntityId.Invalid)
            {
                return EntityId.Invalid;
            }

            var parentEntity = world.GetEntity(parentEntityId);
            if (parentEntity is null)
            {
                return EntityId.Invalid;
            }

            if (parentEntity.Has<CelestialBodyComponent>() &&
                parentEntity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return NormalizeEntityId(parentEntity.Id);
            }

            activeEntityId = parentEntity.Id;
        }

        return EntityId.Invalid;
    }

    private static (double X, double Y) ResolvePosition(IEntityRef? colonyEntity)
    {
        if (colonyEntity is not null && colonyEntity.Has<PositionComponent>())
        {
            var position = colonyEntity.Get<PositionComponent>();
            return (position.X, position.Y);
        }

        return (0d, 0d);
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        // Invalid passes through unchanged; any other id keeps its Id and gets 0 as the second
        // constructor argument.
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }

    private static string ToMetadataName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Null or blank names become empty; names longer than 32 characters keep only their first
        // 32.
        return value.Length <= 32 ? value : value[..32];
    }
}
