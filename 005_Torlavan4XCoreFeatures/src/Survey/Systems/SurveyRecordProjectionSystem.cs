/*
 * Each simulation tick with positive elapsed time, this turns completed geological and
 * gravitational survey progress into faction record entities, making one record per faction and
 * target pair. When a body record is created, the body also gets a ground mineral survey level if
 * it has none. A toast event listing the body's mineral deposits is then published. Both
 * projections first gather the keys of existing records, then scan progress, then create the
 * missing records. Resource names come from the registry and are cached the first time they are
 * needed.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Survey.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.SimulationSystems)]
[RunOrder(15)]
public sealed class SurveyRecordProjectionSystem : ISystem
{
    private static readonly StringComparer stringComparer = StringComparer.OrdinalIgnoreCase;
    private readonly IEventBus _eventBus;
    private readonly IGameRegistry? _registry;
    /// <summary>
    /// Maps a registry index to a resource name. It is null until EnsureResourceNames first runs,
    /// and that method never rebuilds it afterwards.
    /// </summary>
    private Dictionary<int, string>? _resourceNamesByHandle;

    public SurveyRecordProjectionSystem(IGameRegistry? registry = null, IEventBus? eventBus = null)
    {
        _registry = registry;
        _eventBus = eventBus!;
    }

    /// <summary>
    /// With no registry, an empty map is cached, so every deposit falls back to the "Resource {id}"
    /// name. Resources whose index is negative are left out.
    /// </summary>
    private Dictionary<int, string> EnsureResourceNames()
    {
        if (_resourceNamesByHandle != null)
            return _resourceNamesByHandle;

        _resourceNamesByHandle = [];
        if (_registry == null)
            return _resourceNamesByHandle;

        IRegistry<GameResource> registry = _registry.Get<GameResource>();
        foreach (GameResource resource in registry.GetAll())
        {
            int index = registry.GetIndex(resource.Id);
            if (index >= 0)
                _resourceNamesByHandle[index] = resource.Name;
        }

        return _resourceNamesByHandle;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Ticks with zero or negative delta, such as while paused, create no records and publish
        // no events.
        if (time.DeltaTime <= 0)
            return;

        ProjectBodyRecords(world, time.TotalTime);
        ProjectLocationRecords(world);
    }

    private void ProjectBodyRecords(IWorld world, double timestamp)
    {
        // Adding to existingRecords in the second pass both skips pairs that already have records
        // and removes duplicates among several completed progress entities for the same pair in
        // one tick. New entities are created only after both ForEach passes finish.
        HashSet<RecordKey> existingRecords = [];
        List<RecordKey> missingRecords = [];

        world.ForEach((EntityId entityId, ref SurveyedBodyRecordComponent record) =>
        {
            existingRecords.Add(new RecordKey(record.FactionEntityId, record.BodyEntityId));
        });

        world.ForEach((EntityId entityId, ref GeoSurveyProgressComponent progress) =>
        {
            if (!progress.Completed)
                return;

            RecordKey key = new(progress.FactionEntityId, progress.BodyEntityId);
            if (key.IsValid && existingRecords.Add(key))
                missingRecords.Add(key);
        });

        foreach (RecordKey record in missingRecords)
        {
            IEntityRef entity = world.CreateEntity();
            entity.Set(new SurveyedBodyRecordComponent
            {
                FactionEntityId = record.FactionEntityId,
                BodyEntityId = record.TargetEntityId
            });

            // The survey level is assigned before the event is published. The event reads only the
            // deposits, not the level.
            AssignGroundMineralSurvey(world, record.TargetEntityId);
            PublishMineralDiscoveryEvent(world, timestamp, record);
        }
    }

    /// <summary>
    /// This follows the same pattern as ProjectBodyRecords for gravitational surveys, but it only
    /// creates the record entity, with no further effects.
    /// </summary>
    private static void ProjectLocationRecords(IWorld world)
    {
        HashSet<RecordKey> existingRecords = [];
        List<RecordKey> missingRecords = [];

        world.ForEach((EntityId entityId, ref SurveyedLocationRecordComponent record) =>
        {
            existingRecords.Add(new RecordKey(record.FactionEntityId, record.LocationEntityId));
        });

        world.ForEach((EntityId entityId, ref GravSurveyProgressComponent progress) =>
        {
            if (!progress.Completed)
                return;

            RecordKey key = new(progress.FactionEntityId, progress.LocationEntityId);
            if (key.IsValid && existingRecords.Add(key))
                missingRecords.Add(key);
        });

        foreach (RecordKey record in missingRecords)
        {
            IEntityRef entity = world.CreateEntity();
            entity.Set(new SurveyedLocationRecordComponent
            {
                FactionEntityId = record.FactionEntityId,
                LocationEntityId = record.TargetEntityId
            });
        }
    }

    private static void AssignGroundMineralSurvey(IWorld world, long bodyEntityId)
    {
        // A raw id of zero or less can't name a body, so nothing is assigned.
        EntityId normalizedBodyId = NormalizeEntityId(bodyEntityId);
        if (normalizedBodyId == EntityId.Invalid)
            return;

        IEntityRef? body = world.GetEntity(normalizedBodyId);
        // An existing level is never overwritten, so a later survey of the same body by another
        // faction keeps the first roll.
        if (body == null || body.Has<GroundMineralSurveyComponent>())
            return;

        // Radius comes from the celestial body, else half the dimension diameter, else 0. A body
        // with neither component therefore takes the small-body branch and gets level 0.
        double radius = body.Has<CelestialBodyComponent>()
            ? body.Get<CelestialBodyComponent>().Radius
            : body.Has<DimensionsComponent>()
                ? body.Get<DimensionsComponent>().DiameterInKm / 2d
                : 0d;

        int level;
        if (radius < 2500)
        {
            level = 0;
        }
        else
        {
            // Next(100) gives 0–99, split as 0–79 → 0 (80%), 80–89 → 2 (10%), 90–95 → 3 (6%),
            // 96–98 → 4 (3%) and 99 → 5 (1%). For example, a roll of 92 gives level 3. Level 1 is
            // never produced here.
            int roll = Random.Shared.Next(100);
            level = roll < 80
                ? 0
                : roll < 90
                    ? 2
                    : roll < 96
                        ? 3
                        : roll < 99 ? 4 : 5;
        }

        body.Set(new GroundMineralSurveyComponent { Level = level });
    }

    private void PublishMineralDiscoveryEvent(IWorld world, double timestamp, RecordKey record)
    {
        // The constructor's eventBus defaults to null, so publishing is skipped when no bus was
        // supplied.
        if (_eventBus == null)
            return;

        EntityId bodyId = NormalizeEntityId(record.TargetEntityId);
        if (bodyId == EntityId.Invalid)
            return;

        IEntityRef? body = world.GetEntity(bodyId);
        if (body == null)
            return;

        List<SurveyEventTypes.MineralDepositInfo> deposits = CollectMineralDeposits(world, bodyId);
        // A body with no deposits gets its record and survey level but no toast.
        if (deposits.Count == 0)
            return;

        // Without metadata the body is named by its numeric id, for example "Body 42".
        string bodyName = body.Has<MetadataComponent>() ? body.Get<MetadataComponent>().Name.ToString() : $"Body {bodyId.Id}";
        PositionComponent position = body.Has<PositionComponent>() ? body.Get<PositionComponent>() : new PositionComponent();
        EntityId systemId = FleetFactory.ResolveSystemEntityId(world, bodyId);

        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = 108,
            Message = SurveyEventTypes.BuildMineralDiscoveryMessage(bodyName, deposits),
            RaceId = NormalizeEntityId(record.FactionEntityId),
            SystemId = systemId,
            PopulationId = bodyId,
            CommanderId = EntityId.Invalid,
            FleetId = EntityId.Invalid,
            Category = EventCategory.PopMining,
            X = position.X,
            Y = position.Y,
            Timestamp = timestamp,
            ToastAction = $"core.goto_system:body_id:{bodyId.Id}",
            Persistent = false,
            NotificationLevel = "toast_success",
            EventDescription = "Mineral Deposits Discovered",
            DefaultBgColor = "#24180d",
            DefaultFgColor = "#f4c27a"
        });
    }

    /// <summary>
    /// Deposits are matched by their BodyId after normalization. They are then sorted by name,
    /// ignoring case, so the message lists them in the same order whatever order ForEach visits
    /// them in.
    /// </summary>
    private List<SurveyEventTypes.MineralDepositInfo> CollectMineralDeposits(IWorld world, EntityId bodyId)
    {
        EntityId normalizedBodyId = NormalizeEntityId(bodyId);
        List<SurveyEventTypes.MineralDepositInfo> deposits = [];
        Dictionary<int, string> resourceNames = EnsureResourceNames();

        world.ForEach((EntityId depositId, ref MineralDepositComponent deposit) =>
        {
            if (NormalizeEntityId(deposit.BodyId) != normalizedBodyId)
                return;

            // A missing or whitespace-only registry name falls back to the mineral id.
            string name = resourceNames.TryGetValue(deposit.MineralId, out string? resourceName) && !string.IsNullOrWhiteSpace(resourceName)
                ? resourceName
                : $"Resource {deposit.MineralId}";

            deposits.Add(new SurveyEventTypes.MineralDepositInfo(name, deposit.CurrentAmount, deposit.Accessibility));
        });

        deposits.Sort((a, b) => stringComparer.Compare(a.Name, b.Name));
        return deposits;
    }

    /// <summary>
    /// A positive raw id becomes an EntityId with 0 as its second argument. Zero or negative ids
    /// become Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId)
    {
        return entityId > 0L ? new EntityId(entityId, 0) : EntityId.Invalid;
    }

    /// <summary>
    /// This keeps Id and sets the second part to 0, so ids that differ only in that part compare
    /// equal in CollectMineralDeposits.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    private readonly record struct RecordKey(long FactionEntityId, long TargetEntityId)
    {
        /// <summary>
        /// Progress entries whose faction or target id is zero or negative are ignored by both
        /// projections.
        /// </summary>
        public bool IsValid => FactionEntityId > 0L && TargetEntityId > 0L;
    }
}
