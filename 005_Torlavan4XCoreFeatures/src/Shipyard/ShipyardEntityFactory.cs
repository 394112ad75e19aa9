using Torlavan.Api;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Shipyard;

/// <summary>
/// Creates shipyard and shipyard-task entities. Callers name a new yard themselves and fill in a
/// task's build cost and minerals after it is created.
/// </summary>
public static class ShipyardEntityFactory
{
    /// <summary>Capacity in hull tons of a newly created yard; callers may raise it afterwards.</summary>
    public const int DefaultCapacity = 1000;

    /// <summary>Slipway count of a newly created yard.</summary>
    public const int DefaultSlipways = 1;

    /// <summary>
    /// Creates an idle, untooled yard of the given type at a colony, owned by the race.
    /// </summary>
    public static EntityId CreateShipyard(IWorld world, EntityId colonyId, EntityId raceId, ShipyardType type)
    {
        ArgumentNullException.ThrowIfNull(world);

        var entity = world.CreateEntity();
        entity.Set(new Components.Shipyard
        {
            ColonyId = colonyId,
            RaceId = raceId,
            Type = type,
            Capacity = DefaultCapacity,
            Slipways = DefaultSlipways
        });
        return entity.Id;
    }

    /// <summary>
    /// Queues a task at the end of the yard's queue. The task takes the yard's colony and race;
    /// its build points start at 0. A non-blank <paramref name="requestedName"/> names the task
    /// (and the ship it builds).
    /// </summary>
    public static EntityId CreateTask(
        IWorld world,
        IEntityRef shipyardEntity,
        ShipyardTaskType taskType,
        EntityId shipId = default,
        EntityId shipClassId = default,
        EntityId refitClassId = default,
        EntityId fleetId = default,
        EntityId adminId = default,
        bool useExistingComponents = true,
        bool isCommercial = false,
        bool isFreighter = false,
        string? requestedName = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(shipyardEntity);

        var shipyardId = shipyardEntity.Id;
        var yard = shipyardEntity.Has<Components.Shipyard>() ? shipyardEntity.Get<Components.Shipyard>() : new Components.Shipyard();

        // Priorities are dense from 0 per yard, so the next free slot is the number of its tasks.
        int priority = 0;
        world.ForEach<ShipyardTask>((EntityId _, ref ShipyardTask existing) =>
        {
            if (existing.ShipyardId.Id == shipyardId.Id)
                priority++;
        });

        var entity = world.CreateEntity();
        entity.Set(new ShipyardTask
        {
            ShipyardId = shipyardId,
            ColonyId = yard.ColonyId,
            RaceId = yard.RaceId,
            TaskType = taskType,
            ShipId = shipId,
            ClassId = shipClassId,
            RefitClassId = refitClassId,
            FleetId = fleetId,
            AdminId = adminId,
            UseComponents = useExistingComponents,
            IsCommercial = isCommercial,
            IsFreighter = isFreighter,
            Priority = priority
        });

        if (!string.IsNullOrWhiteSpace(requestedName))
            ShipyardCommandSupport.ApplyEntityName(entity, requestedName);

        return entity.Id;
    }
}
