/*
 * Applies each colony's terraforming target to its body's gases every tick. The amount moved is
 * annual capacity times elapsed years. For each colony with target and rate components, auto mode
 * picks a target, then the gas list is changed and written back. Then
 * AtmosphereRecalculationSystem.RecalculateAtmosphere is run. Auto targets are re-picked from the
 * recalculated state, while manual targets that reach their level publish a completion event and
 * are cleared.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.Rules;

namespace Torlavan4X.Core.Features.Terraforming.Systems;

[ModSystem(SystemGroup.Colony)]
[RunPhase(SystemRunPhase.BeforeAgents)]
[RunOrder(-89)]
public sealed class TerraformExecutionSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0.0)
        {
            return;
        }

        // 31,536,000 is 365 × 86,400, so this divides DeltaTime by that count to get years.
        double years = time.DeltaTime / 31_536_000.0;
        if (years <= 0.0)
        {
            return;
        }

        // Colony ids are gathered first and processed after ForEach returns. Because of this, the
        // entity creation and destruction in SyncGasEntries happens outside that iteration.
        var colonyIds = new List<EntityId>();
        world.ForEach<ColonyComponent, TerraformTargetComponent, TerraformRateComponent>((colonyId, ref _, ref _, ref _) =>
        {
            colonyIds.Add(colonyId);
        });

        for (int i = 0; i < colonyIds.Count; i++)
        {
            IEntityRef colonyEntity = world.GetEntity(colonyIds[i]);
            if (colonyEntity is null || !colonyEntity.Has<BodyEnvironmentComponent>())
            {
                continue;
            }

            ref TerraformTargetComponent target = ref colonyEntity.Get<TerraformTargetComponent>();
            ref BodyEnvironmentComponent environment = ref colonyEntity.Get<BodyEnvironmentComponent>();
            TerraformRateComponent rate = colonyEntity.Get<TerraformRateComponent>();

            // Below 0.1 gravity or with no capacity, nothing is applied. Only auto targets have
            // their gas and level cleared; manual targets and every Mode are left as they are.
            if (environment.SurfaceGravity < 0.1 || rate.AnnualCapacityAtm <= 0.0)
            {
                if (target.AutoTerraform)
                {
                    target.TargetGasId = 0;
                    target.TargetAtmLevel = 0.0;
                }

                continue;
            }

            var gasEntityIds = new List<EntityId>();
            List<GasEntry> gases = CollectGases(world, colonyEntity.Id, gasEntityIds);

            if (target.AutoTerraform)
            {
                SpeciesComponent species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, colonyEntity, out _);
                TerraformSelection selection = AutoTerraformSystem.SelectNextTarget(
                    gases,
                    in species,
                    in environment);
                ApplySelection(ref target, selection);
            }

            // A gas id of zero or less means no target, either manual or one that auto selection
            // found nothing for.
            if (target.TargetGasId <= 0)
            {
                continue;
            }

            // For example, 0.1 atm per year over a tenth of a year moves 0.01 atm.
            double availableAtm = rate.AnnualCapacityAtm * years;
            if (availableAtm <= 0.0)
            {
                continue;
            }

            bool stopManual;
            if (target.Mode == TerraformMode.Add)
            {
                AtmosphereRules.AddGas(gases, target.TargetGasId, availableAtm);
                // A manual Add with no positive target level never stops on its own.
                stopManual = !target.AutoTerraform
                    && target.TargetAtmLevel > 0.0
                    && GetPartialPressure(gases, target.TargetGasId) >= target.TargetAtmLevel;
            }
            else
            {
                // The last argument is true only for gas id 5 on a body with positive HydroExtent.
                AtmosphereRules.RemoveGas(
                    gases,
                    target.TargetGasId,
                    availableAtm,
                    target.TargetGasId == 5 && environment.HydroExtent > 0.0);
                double remaining = GetPartialPressure(gases, target.TargetGasId);
                // Without a positive target level, a manual removal stops only when none of the
                // gas is left.
                stopManual = !target.AutoTerraform
                    && (target.TargetAtmLevel > 0.0 ? remaining <= target.TargetAtmLevel : remaining <= 0.0);
            }

            // The gases must be written back first, because RecalculateAtmosphere reads them again
            // from the world.
            SyncGasEntries(world, colonyEntity.Id, gasEntityIds, gases);

            // The returned result is not used here.
            AtmosphereRecalculationSystem.RecalculateAtmosphere(world, colonyEntity);

            if (target.AutoTerraform)
            {
                // The environment and gases are read again after the recalculation, so the next
                // auto target reflects the new temperature and freeze status.
                BodyEnvironmentComponent updatedEnvironment = colonyEntity.Get<BodyEnvironmentComponent>();
                List<GasEntry> updatedGases = CollectGases(world, colonyEntity.Id);
                SpeciesComponent species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, colonyEntity, out _);
                ApplySelection(ref target, AutoTerraformSystem.SelectNextTarget(updatedGases, in species, in updatedEnvironment));
            }
            else if (stopManual)
            {
                // fullyRemoved is judged on the list changed this tick, before the recalculation's
                // freeze updates.
                PublishCompletionEvent(world, colonyEntity, time.TotalTime, in target, target.Mode == TerraformMode.Remove
                    && GetPartialPressure(gases, target.TargetGasId) <= 0.0);
                target.TargetGasId = 0;
                target.TargetAtmLevel = 0.0;
            }
        }
    }

    /// <summary>
    /// When gasEntityIds is given, it is filled in the same order as the returned list, ready for
    /// SyncGasEntries.
    /// </summary>
    private static List<GasEntry> CollectGases(
        IWorld world,
        EntityId bodyId,
        List<EntityId>? gasEntityIds = null)
    {
        var gases = new List<GasEntry>();
        world.ForEach<GasEntry, AtmosphereBodyLink>((entityId, ref gas, ref link) =>
        {
            if (link.BodyEntityId != bodyId.Id)
            {
                return;
            }

            gasEntityIds?.Add(entityId);
            gases.Add(gas);
        });
        return gases;
    }

    /// <summary>
    /// Gas i is written to existing entity i, so the pairing is purely by position. Extra gases get
    /// new entities linked to the body, and surplus entities past the end of the list are
    /// destroyed.
    /// </summary>
    private static void SyncGasEntries(
        IWorld world,
        EntityId bodyId,
        IReadOnlyList<EntityId> existingGasEntityIds,
        IReadOnlyList<GasEntry> gases)
    {
        for (int i = 0; i < gases.Count; i++)
        {
            if (i < existingGasEntityIds.Count)
            {
                world.GetEntity(existingGasEntityIds[i])?.Set(gases[i]);
            }
            else
            {
                IEntityRef entity = world.CreateEntity();
                entity.Set(new AtmosphereBodyLink { BodyEntityId = bodyId.Id });
                entity.Set(gases[i]);
            }
        }

        for (int i = gases.Count; i < existingGasEntityIds.Count; i++)
        {
            world.DestroyEntity(existingGasEntityIds[i]);
        }
    }

    private static void ApplySelection(ref TerraformTargetComponent target, TerraformSelection selection)
    {
        target.TargetGasId = selection.GasId;
        target.Mode = selection.Mode;
        target.TargetAtmLevel = selection.TargetAtmLevel;
    }

    /// <summary>
    /// Frozen entries are included in the sum, and the result is 0 when the gas is absent.
    /// </summary>
    private static double GetPartialPressure(IReadOnlyList<GasEntry> gases, int gasId)
    {
        double total = 0.0;
        for (int i = 0; i < gases.Count; i++)
        {
            if (gases[i].GasId == gasId)
            {
                total += gases[i].PartialPressureAtm;
            }
        }

        return total;
    }

    private void PublishCompletionEvent(
        IWorld world,
        IEntityRef colonyEntity,
        double timestamp,
        in TerraformTargetComponent target,
        bool fullyRemoved)
    {
        GasType gas = GasCatalog.GetById(target.TargetGasId);
        string colonyName = ResolveColonyName(colonyEntity);
        string message = target.Mode == TerraformMode.Add
            ? $"Addition of {gas.Name} to the atmosphere of {colonyName} has reached the required level"
            : fullyRemoved
                ? $"All traces of {gas.Name} have been removed from the atmosphere of {colonyName}"
                : $"Removal of {gas.Name} from the atmosphere of {colonyName} has reached the required level";
        // The event id is 76 when the gas was fully removed and 77 otherwise. The message text is
        // chosen by the same mode and flag.
        int eventId = fullyRemoved ? 76 : 77;
        EntityId ownerRaceId = colonyEntity.Has<ColonyComponent>()
            ? colonyEntity.Get<ColonyComponent>().OwnerRaceId
            : EntityId.Invalid;
        // If EventLogFeature.System is null, no event is written. Missing owner or position data
        // falls back to EntityId.Invalid and 0.0.
        EventLogFeature.System?.WriteEvent(
            eventId,
            message,
            ownerRaceId,
            EntityId.Invalid,
            colonyEntity.Id,
            EntityId.Invalid,
            colonyEntity.Has<PositionComponent>() ? colonyEntity.Get<PositionComponent>().X : 0.0,
            colonyEntity.Has<PositionComponent>() ? colonyEntity.Get<PositionComponent>().Y : 0.0,
            EventCategory.PopEnvironment,
            false,
            timestamp);
    }

    /// <summary>
    /// The trimmed metadata name is used when it is not blank; otherwise the name falls back to
    /// "Colony" followed by the numeric entity id.
    /// </summary>
    private static string ResolveColonyName(IEntityRef colonyEntity)
    {
        if (colonyEntity.Has<MetadataComponent>())
        {
            string name = colonyEntity.Get<MetadataComponent>().Name.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        return $"Colony {colonyEntity.Id.Id}";
    }
}
