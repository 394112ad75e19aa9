/*
 * Recomputes the shipyard preview fields of the colony-management UI state from the live world
 * once per pre-simulation tick. UpdateDerivedState first checks the selected colony, shipyard and
 * task, and drops any that no longer exist or belong to another colony. It then lines up the
 * upgrade choices with whatever upgrade the shipyard is running, fills in the upgrade and task
 * cost and completion previews, and finally calls ColonyManagementUiStateRules.ApplyDerivedState.
 * Entity ids are compared with their generation forced to zero, and a lookup retries with the
 * zero-generation id when the exact id is gone. Costs are in build points, and completion dates
 * are simulation seconds: remaining cost divided by a yearly rate, scaled by SecondsPerYear.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan4X.Core.Features.Shipyard.Systems;

using Shipyard = Torlavan4X.Core.Features.Shipyard.Components.Shipyard;

/// <summary>
/// Refreshes shared shipyard UI preview values after the colony-management flows have
/// resolved the live shipyard and task selections in <c>ColonyManagementUiStateComponent</c>.
/// Keeping the workflow-specific derived snapshot here removes repeated shipyard preview
/// math from the colony-management and production-queue UI paths.
/// </summary>
[ModSystem(SystemGroup.PreSimulation)]
public sealed class ShipyardUiStateSystem : Torlavan.Api.ISystem
{
    /// <summary>
    /// A 365-day year in seconds (31,536,000). It turns "years of work" (cost divided by a per-year
    /// rate) into an offset that is added to the simulation clock.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 24.0 * 60.0 * 60.0;

    public void Update(IWorld world, GameTime time)
    {
        // The id may still point at a missing entity, or at one without the component, so the null
        // and Has checks below decide whether anything is refreshed this tick.
        EntityId uiStateEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiStateEntity = world.GetEntity(uiStateEntityId);
        if (uiStateEntity == null || !uiStateEntity.Has<ColonyManagementUiStateComponent>())
            return;

        // Taken by ref so every write in UpdateDerivedState lands directly in the stored
        // component.
        ref ColonyManagementUiStateComponent state = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
        UpdateDerivedState(world, ref state);
    }

    internal static void UpdateDerivedState(IWorld world, ref ColonyManagementUiStateComponent state)
    {
        // With no colony selected, both the shipyard and task selections are cleared. The derived
        // rules still run so that dependent flags settle to their empty state.
        if (state.SelectedColonyId == EntityId.Invalid)
        {
            ClearSelectedShipyardState(ref state);
            ClearSelectedTaskState(ref state);
            ColonyManagementUiStateRules.ApplyDerivedState(ref state);
            return;
        }

        // Generation-free form, so it compares equal to the normalized ColonyId values on
        // shipyards and tasks.
        EntityId colonyId = NormalizeEntityId(state.SelectedColonyId);
        // On failure shipyardEntity is null and the upgrade preview is zeroed. Task normalization
        // below still runs, but UpdateTaskPreview will leave the task cost and date at zero.
        if (!TryResolveShipyardEntity(world, state.SelectedShipyardId, colonyId, out IEntityRef? shipyardEntity))
            ClearSelectedShipyardState(ref state);

        if (shipyardEntity != null)
        {
            // Stores the id that was actually found, which may be the zero-generation fallback
            // rather than the id the UI held.
            state.SelectedShipyardId = shipyardEntity.Id;
            state.ShipyardSelected = true;

            ref readonly Shipyard shipyard = ref shipyardEntity.Get<Shipyard>();
            // When nothing is picked but the shipyard already has an upgrade running, that upgrade
            // is preselected so the preview shows the job in progress.
            if (state.SelectedUpgradeType == (int)ShipyardUpgradeType.None && shipyard.UpgradeType != ShipyardUpgradeType.None)
                state.SelectedUpgradeType = (int)shipyard.UpgradeType;

            ShipyardUpgradeType previewType = ClampUpgradeType(state.SelectedUpgradeType);
            // The retool class survives only while retool is being previewed or the shipyard
            // itself is retooling.
            if (previewType != ShipyardUpgradeType.Retool
                && shipyard.UpgradeType != ShipyardUpgradeType.Retool)
            {
                state.SelectedRetoolClassId = EntityId.Invalid;
            }

            if (previewType == ShipyardUpgradeType.Continual)
            {
                // The floor is max(CapacityTarget, Capacity). Example: Capacity 1000,
                // CapacityTarget 1500, UI target 0 gives 1500. A UI target of 1200 is above
                // Capacity, so it is kept even though it is below CapacityTarget.
                int minimumContinualTarget = shipyard.CapacityTarget > shipyard.Capacity
                    ? shipyard.CapacityTarget
                    : shipyard.Capacity;
                if (state.ContinualTargetCapacity <= shipyard.Capacity)
                    state.ContinualTargetCapacity = minimumContinualTarget;
            }
            else if (shipyard.UpgradeType != ShipyardUpgradeType.Continual)
            {
                // The target is kept when the shipyard is running a continual upgrade, even if
                // another type is being previewed.
                state.ContinualTargetCapacity = 0;
            }

            UpdateUpgradePreview(world, shipyardEntity, ref state);
        }

        NormalizeSelectedTaskState(world, colonyId, ref state);
        UpdateTaskPreview(world, shipyardEntity, ref state);
        ColonyManagementUiStateRules.ApplyDerivedState(ref state);
    }

    /// <summary>
    /// Every GameTimeComponent is visited, and the last one seen wins. With none present, or a
    /// negative time, the result is 0.
    /// </summary>
    internal static double GetCurrentSimulationTime(IWorld world)
    {
        double currentTime = 0.0;
        world.ForEach<GameTimeComponent>((EntityId _, ref GameTimeComponent gameTime) =>
        {
            currentTime = gameTime.TotalTime;
        });

        return Math.Max(0.0, currentTime);
    }

    /// <summary>
    /// Product of four factors, each clamped at zero, so any zero or negative factor yields a zero
    /// rate. Example: 1.0 × 1.2 × 0.9 × 1.0 = 1.08.
    /// </summary>
    internal static double ComputeColonyShipbuildingRate(IWorld world, IEntityRef colonyEntity)
    {
        RaceProductionRates ratesComp = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        ColonyProductionModifiers modifiers = ColonyProductionModifiers.FromEntity(colonyEntity);

        return Math.Max(0.0, ratesComp.ShipbuildingRate)
            * Math.Max(0.0, modifiers.GovernorShipbuildingBonus)
            * Math.Max(0.0, modifiers.ColonyEfficiency)
            * Math.Max(0.0, modifiers.EconomicProdModifier);
    }

    /// <summary>
    /// Returns 0 for a missing shipyard or the None type. Continual is priced by capacity gain and
    /// Retool needs a valid class. Every other type goes to ShipyardUpgradeCost.Compute with the
    /// current capacity, slipways and commercial flag.
    /// </summary>
    internal static double ComputeUpgradePreviewCost(
        IWorld world,
        IEntityRef? shipyardEntity,
        ShipyardUpgradeType previewType,
        EntityId retoolClassId,
        int targetCapacity)
    {
        if (shipyardEntity == null
            || !shipyardEntity.Has<Shipyard>()
            || previewType == ShipyardUpgradeType.None)
        {
            return 0.0;
        }

        ref Shipyard shipyard = ref shipyardEntity.Get<Shipyard>();
        double shipyardOps = GetShipyardOperationsRate(world, shipyard.ColonyId);
        if (shipyardOps <= 0.0)
            return 0.0;

        if (previewType == ShipyardUpgradeType.Continual)
            return ComputeContinualPreviewCost(ref shipyard, shipyardOps, targetCapacity);

        if (previewType == ShipyardUpgradeType.Retool)
        {
            if (retoolClassId == EntityId.Invalid)
                return 0.0;

            return ComputeRetoolCost(world, ref shipyard, retoolClassId, shipyardOps);
        }

        return ShipyardUpgradeCost.Compute(
            previewType,
            shipyard.Capacity,
            shipyard.Slipways,
            shipyardOps,
            shipyard.Type == ShipyardType.Commercial);
    }

    /// <summary>
    /// Unknown integers, such as a stale UI value, fall back to None rather than producing an
    /// undefined enum.
    /// </summary>
    internal static ShipyardUpgradeType ClampUpgradeType(int rawValue)
    {
        return Enum.IsDefined(typeof(ShipyardUpgradeType), rawValue)
            ? (ShipyardUpgradeType)rawValue
            : ShipyardUpgradeType.None;
    }

    /// <summary>
    /// Unknown integers fall back to Construction.
    /// </summary>
    internal static ShipyardTaskType ClampTaskType(int rawValue)
    {
        return Enum.IsDefined(typeof(ShipyardTaskType), rawValue)
            ? (ShipyardTaskType)rawValue
            : ShipyardTaskType.Construction;
    }

    /// <summary>
    /// Refit and AutoRefit tasks report the class being refitted to. Every other task type reports
    /// its own class.
    /// </summary>
    internal static EntityId ResolveTaskDisplayClassId(ShipyardTask task)
    {
        return task.TaskType == ShipyardTaskType.Refit || task.TaskType == ShipyardTaskType.AutoRefit
            ? NormalizeEntityId(task.RefitClassId)
            : NormalizeEntityId(task.ClassId);
    }

    /// <summary>
    /// Returns 0 when the shipyard, the class or the owning colony cannot be found. Otherwise the
    /// class TotalSize and the colony's shipbuilding rate go to ShipyardBuildRate.ComputeClassRate.
    /// </summary>
    internal static double ComputeTaskBuildRate(IWorld world, IEntityRef? shipyardEntity, EntityId classId, bool isCommercial)
    {
        if (shipyardEntity == null || !shipyardEntity.Has<Shipyard>())
            return 0.0;

        if (!TryGetClassEntity(world, classId, out _, out ShipClass shipClass))
            return 0.0;

        ref Shipyard shipyard = ref shipyardEntity.Get<Shipyard>();
        IEntityRef? colonyEntity = world.GetEntity(shipyard.ColonyId);
        if (colonyEntity == null)
            return 0.0;

        double shipbuildingRate = ComputeColonyShipbuildingRate(world, colonyEntity);
        return ShipyardBuildRate.ComputeClassRate(ref shipyard, shipClass.TotalSize, isCommercial, shipbuildingRate);
    }

    internal static double ComputeTaskBuildRate(IWorld world, IEntityRef? shipyardEntity, ShipyardTask task)
    {
        return ComputeTaskBuildRate(world, shipyardEntity, ResolveTaskDisplayClassId(task), task.IsCommercial);
    }

    /// <summary>
    /// Construction names its class, and the refit variants name both the source and target
    /// classes. Any unlisted enum value is printed via ToString.
    /// </summary>
    internal static string DescribeTask(IWorld world, ShipyardTask task)
    {
        return task.TaskType switch
        {
            ShipyardTaskType.Construction => $"Build {ResolveClassDisplayName(world, task.ClassId)}",
            ShipyardTaskType.Repair => "Repair",
            ShipyardTaskType.Scrap => "Scrap",
            ShipyardTaskType.Refit => $"Refit {ResolveClassDisplayName(world, task.ClassId)} to {ResolveClassDisplayName(world, task.RefitClassId)}",
            ShipyardTaskType.AutoRefit => $"Auto Refit {ResolveClassDisplayName(world, task.ClassId)} to {ResolveClassDisplayName(world, task.RefitClassId)}",
            _ => task.TaskType.ToString()
        };
    }

    /// <summary>
    /// A missing owning colony zeroes both upgrade outputs before any rate work is done.
    /// </summary>
    private static void UpdateUpgradePreview(IWorld world, IEntityRef shipyardEntity, ref ColonyManagementUiStateComponent state)
    {
        IEntityRef? colonyEntity = world.GetEntity(shipyardEntity.Get<Shipyard>().ColonyId);
        if (colonyEntity == null)
        {
            state.ShipyardUpgradeCost = 0.0;
            state.ShipyardUpgradeCompletionDate = 0.0;
            return;
        }

        ref Shipyard shipyard = ref shipyardEntity.Get<Shipyard>();
        ShipyardUpgradeType previewType = ClampUpgradeType(state.SelectedUpgradeType);
        // True whenever the shipyard has any upgrade running, not only a continual one.
        bool isContinualInProgress = shipyard.UpgradeType != ShipyardUpgradeType.None;

        double currentTime = GetCurrentSimulationTime(world);
        double shipbuildingRate = ComputeColonyShipbuildingRate(world, colonyEntity);
        double modificationRate = ShipyardBuildRate.ComputeModificationRate(ref shipyard, shipbuildingRate);

        double bpCost;
        double remainingBp;
        if (previewType == ShipyardUpgradeType.None)
        {
            bpCost = 0.0;
            remainingBp = 0.0;
        }
        else if (isContinualInProgress && previewType == shipyard.UpgradeType)
        {
            if (previewType == ShipyardUpgradeType.Continual)
            {
                bpCost = ComputeContinualPreviewCost(ref shipyard, GetShipyardOperationsRate(world, shipyard.ColonyId), shipyard.CapacityTarget);
                remainingBp = bpCost;
            }
            else
            {
                bpCost = Math.Max(0.0, shipyard.RequiredBP);
                remainingBp = Math.Max(0.0, shipyard.RequiredBP - shipyard.CompletedBP);
            }
        }
        else
        {
            bpCost = ComputeUpgradePreviewCost(world, shipyardEntity, previewType, NormalizeEntityId(state.SelectedRetoolClassId), state.ContinualTargetCapacity);
            // Custom capacity cost scales linearly with the requested amount relative to 500.
            // Example: an amount of 1500 triples the base cost.
            if (previewType == ShipyardUpgradeType.CustomCapacity && bpCost > 0 && state.SelectedCapacityAmount > 0)
            {
                double scalabilityCost = state.SelectedCapacityAmount / 500.0;
                bpCost *= scalabilityCost;
            }
            remainingBp = bpCost;
        }

        state.ShipyardUpgradeCost = Math.Max(0.0, bpCost);
        // No date is shown when nothing remains, the rate is zero or the shipyard is paused.
        // Example: 250 BP remaining at 100 BP per year is 2.5 years, so the date is now +
        // 78,840,000 seconds.
        state.ShipyardUpgradeCompletionDate = remainingBp <= 0.0 || modificationRate <= 0.0 || shipyard.Paused
            ? 0.0
            : currentTime + (remainingBp / modificationRate) * SecondsPerYear;
    }

    /// <summary>
    /// Uses the same exact-then-zero-generation lookup as the shipyard. A task is kept only if it
    /// exists and belongs to the selected colony.
    /// </summary>
    private static void NormalizeSelectedTaskState(IWorld world, EntityId colonyId, ref ColonyManagementUiStateComponent state)
    {
        if (state.SelectedShipyardTaskId == EntityId.Invalid)
        {
            state.ShipyardTaskSelected = false;
            return;
        }

        IEntityRef? taskEntity = world.GetEntity(state.SelectedShipyardTaskId);
        if (taskEntity == null && state.SelectedShipyardTaskId.Generation != 0)
            taskEntity = world.GetEntity(new EntityId(state.SelectedShipyardTaskId.Id, 0));

        if (taskEntity == null || !taskEntity.Has<ShipyardTask>())
        {
            ClearSelectedTaskState(ref state);
            return;
        }

        if (NormalizeEntityId(taskEntity.Get<ShipyardTask>().ColonyId) != colonyId)
        {
            ClearSelectedTaskState(ref state);
            return;
        }

        state.SelectedShipyardTaskId = taskEntity.Id;
        state.ShipyardTaskSelected = true;
    }

    /// <summary>
    /// The outputs are reset first so that every early return leaves a zero cost and no date.
    /// </summary>
    private static void UpdateTaskPreview(IWorld world, IEntityRef? shipyardEntity, ref ColonyManagementUiStateComponent state)
    {
        state.ShipyardTaskCost = 0.0;
        state.ShipyardTaskCompletionDate = 0.0;

        if (shipyardEntity == null || !shipyardEntity.Has<Shipyard>())
            return;

        ShipyardTaskType previewType = ClampTaskType(state.SelectedTaskType);
        EntityId selectedClassId = NormalizeEntityId(state.SelectedTaskClassId);
        EntityId selectedShipId = NormalizeEntityId(state.SelectedTaskShipId);

        EntityId rateClassId = EntityId.Invalid;
        double taskCost = 0.0;
        bool isCommercial = false;

        switch (previewType)
        {
            // The cost is the class's total build cost. The rate uses the same class.
            case ShipyardTaskType.Construction:
            {
                rateClassId = selectedClassId;
                if (TryGetClassEntity(world, rateClassId, out _, out ShipClass constructionClass))
                {
                    taskCost = GetClassTotalBuildCost(world, rateClassId);
                    isCommercial = constructionClass.Commercial;
                }
                break;
            }
            // The cost is the ship's recorded DamageCost, or 0 without maintenance state, in which
            // case no date is computed.
            case ShipyardTaskType.Repair:
            {
                if (TryResolveShipClass(world, selectedShipId, out rateClassId, out ShipClass repairClass, out IEntityRef? repairShip))
                {
                    taskCost = repairShip.Has<ShipMaintenanceState>()
                        ? Math.Max(0.0, repairShip.Get<ShipMaintenanceState>().DamageCost)
                        : 0.0;
                    isCommercial = repairClass.Commercial;
                }
                break;
            }
            case ShipyardTaskType.Scrap:
            {
                if (TryResolveShipClass(world, selectedShipId, out rateClassId, out ShipClass scrapClass, out _))
                {
                    // A quarter of the class TotalSize. Example: 4000 gives 1000 BP.
                    taskCost = Math.Abs(scrapClass.TotalSize * 0.25);
                    isCommercial = scrapClass.Commercial;
                }
                break;
            }
            case ShipyardTaskType.Refit:
            case ShipyardTaskType.AutoRefit:
            {
                // Both the ship's current class and the chosen target class must resolve. The cost
                // spans the two, while the build rate uses the target class.
                if (TryResolveShipClass(world, selectedShipId, out EntityId originalClassId, out ShipClass _, out _) &&
                    TryGetClassEntity(world, selectedClassId, out _, out ShipClass targetClass))
                {
                    rateClassId = selectedClassId;
                    taskCost = ComputeRefitCost(world, originalClassId, selectedClassId);
                    isCommercial = targetClass.Commercial;
                }
                break;
            }
        }

        state.ShipyardTaskCost = Math.Max(0.0, taskCost);
        // A date needs both a positive cost and a class to rate it. The cost is still published
        // when the date cannot be computed.
        if (taskCost <= 0.0 || rateClassId == EntityId.Invalid)
            return;

        double rate = ComputeTaskBuildRate(world, shipyardEntity, rateClassId, isCommercial);
        if (rate <= 0.0)
            return;

        state.ShipyardTaskCompletionDate = GetCurrentSimulationTime(world) + (taskCost / rate) * SecondsPerYear;
    }

    /// <summary>
    /// Returns false with a null entity when the id is Invalid, unresolved, lacks a Shipyard
    /// component, or belongs to a colony other than colonyId.
    /// </summary>
    private static bool TryResolveShipyardEntity(
        IWorld world,
        EntityId selectedShipyardId,
        EntityId colonyId,
        out IEntityRef? shipyardEntity)
    {
        shipyardEntity = null;
        if (selectedShipyardId == EntityId.Invalid)
            return false;

        shipyardEntity = world.GetEntity(selectedShipyardId);
        if (shipyardEntity == null && selectedShipyardId.Generation != 0)
            shipyardEntity = world.GetEntity(new EntityId(selectedShipyardId.Id, 0));

        if (shipyardEntity == null || !shipyardEntity.Has<Shipyard>())
        {
            shipyardEntity = null;
            return false;
        }

        if (NormalizeEntityId(shipyardEntity.Get<Shipyard>().ColonyId) != colonyId)
        {
            shipyardEntity = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// A non-positive race rate is replaced by 1.0, so the upgrade cost math downstream never
    /// divides by zero.
    /// </summary>
    private static double GetShipyardOperationsRate(IWorld world, EntityId colonyId)
    {
        RaceProductionRates ratesComp = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyId);
        return ratesComp.ShipyardOperationsRate > 0.0 ? ratesComp.ShipyardOperationsRate : 1.0;
    }

    /// <summary>
    /// BP needed to raise capacity to targetCapacity. A target at or below the current capacity
    /// costs nothing.
    /// </summary>
    private static double ComputeContinualPreviewCost(ref Shipyard shipyard, double shipyardOps, int targetCapacity)
    {
        if (targetCapacity <= shipyard.Capacity)
            return 0.0;

        double capacityGainPerBp = ComputeContinualCapacityGainPerBp(ref shipyard, shipyardOps);
        if (capacityGainPerBp <= 0.0)
            return 0.0;

        return (targetCapacity - shipyard.Capacity) / capacityGainPerBp;
    }

    /// <summary>
    /// Capacity gained per BP is divisor / (120 × slipways × ops), with a divisor of 5000 for
    /// commercial yards and 500 otherwise. Example: a naval yard with 2 slipways at ops 1.0 gains
    /// about 2.083 per BP, so going from 1000 to 1500 costs 240 BP; a commercial yard would cost 24
    /// BP.
    /// </summary>
    private static double ComputeContinualCapacityGainPerBp(ref Shipyard shipyard, double shipyardOps)
    {
        if (shipyard.Slipways <= 0 || shipyardOps <= 0.0)
            return 0.0;

        bool isCommercial = shipyard.Type == ShipyardType.Commercial;
        double rateDivisor = isCommercial ? 5000.0 : 500.0;
        return rateDivisor / (120.0 * shipyard.Slipways * shipyardOps);
    }

    private static double ComputeRetoolCost(
        IWorld world,
        ref Shipyard shipyard,
        EntityId retoolClassId,
        double shipyardOps)
    {
        return ShipyardRefitAnalysis.ComputeRetoolCost(world, ref shipyard, retoolClassId, shipyardOps);
    }

    private static double ComputeRefitCost(IWorld world, EntityId originalClassId, EntityId targetClassId)
    {
        return ShipyardRefitAnalysis.ComputeRefitCost(world, originalClassId, targetClassId);
    }

    private static double GetClassTotalBuildCost(IWorld world, EntityId classId)
    {
        return ShipyardRefitAnalysis.GetClassTotalBuildCost(world, classId);
    }

    /// <summary>
    /// Rejects Invalid or negative-Id ids without a lookup. On any failure the out entity is null
    /// and the class is default.
    /// </summary>
    private static bool TryGetClassEntity(
        IWorld world,
        EntityId classId,
        out IEntityRef classEntity,
        out ShipClass shipClass)
    {
        if (classId == EntityId.Invalid || classId.Id < 0)
        {
            classEntity = null!;
            shipClass = default;
            return false;
        }

        classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            shipClass = default;
            return false;
        }

        shipClass = classEntity.Get<ShipClass>();
        return true;
    }

    private static bool TryResolveShipClass(
        IWorld world,
        EntityId shipId,
        out EntityId classId,
        out ShipClass shipClass,
        [NotNullWhen(true)] out IEntityRef? shipEntity)
    {
        if (shipId == EntityId.Invalid || shipId.Id < 0)
        {
            shipEntity = null;
            classId = EntityId.Invalid;
            shipClass = default;
            return false;
        }

        shipEntity = world.GetEntity(shipId);
        if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
        {
            classId = EntityId.Invalid;
            shipClass = default;
            return false;
        }

        // ShipClassRef stores a raw id, which is wrapped with generation zero before the class
        // lookup.
        classId = NormalizeEntityId(new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0));
        return TryGetClassEntity(world, classId, out _, out shipClass);
    }

    /// <summary>
    /// Falls back to "Class #id" when the class entity is missing or its name is blank.
    /// </summary>
    private static string ResolveClassDisplayName(IWorld world, EntityId classId)
    {
        if (classId == EntityId.Invalid)
            return "No Class Assigned";

        IEntityRef? classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
            return $"Class #{classId.Id}";

        ShipClass shipClass = classEntity.Get<ShipClass>();
        string name = shipClass.ClassName.ToString();
        return string.IsNullOrWhiteSpace(name) ? $"Class #{classId.Id}" : name;
    }

    /// <summary>
    /// Clearing also zeroes the upgrade cost and date, so no stale preview remains for a dropped
    /// shipyard.
    /// </summary>
    private static void ClearSelectedShipyardState(ref ColonyManagementUiStateComponent state)
    {
        state.SelectedShipyardId = EntityId.Invalid;
        state.ShipyardSelected = false;
        state.SelectedUpgradeType = (int)ShipyardUpgradeType.None;
        state.SelectedRetoolClassId = EntityId.Invalid;
        state.ContinualTargetCapacity = 0;
        state.ShipyardUpgradeCost = 0.0;
        state.ShipyardUpgradeCompletionDate = 0.0;
    }

    /// <summary>
    /// Only the selection is cleared. The task cost and date are reset by UpdateTaskPreview on
    /// every pass.
    /// </summary>
    private static void ClearSelectedTaskState(ref ColonyManagementUiStateComponent state)
    {
        state.SelectedShipyardTaskId = EntityId.Invalid;
        state.ShipyardTaskSelected = false;
    }

    /// <summary>
    /// Invalid stays Invalid. Any other id loses its generation, so ids captured at different
    /// generations compare equal.
    /// </summary>
    internal static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }
}
