/*
 * Decides whether a requested shipyard action may go ahead. It returns either success or a failure
 * that carries an error code, a message and the name of the field at fault. Each public validator
 * runs its checks in a fixed order and returns on the first failure, so callers only ever see the
 * earliest problem. An id counts as unselected when it is null, default or EntityId.Invalid.
 * Construction and refit checks use class data and refit-cost figures from ShipyardRefitAnalysis.
 * Checks that block ship-based shipyards look at the shipyard's ParentShipId.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Shipyard
{
    public static class ShipyardValidation
    {
        /// <summary>
        /// The entity is only looked up when blockShipBased is true. With the default false, any
        /// two selected ids pass, even if the shipyard entity no longer exists.
        /// </summary>
        public static ShipyardValidationResult ValidateShipyardAction(IWorld world, EntityId? colonyId, EntityId? shipyardId, bool blockShipBased = false)
        {
            if (!IsSelected(colonyId))
            {
                return ShipyardValidationResult.Failure("POPULATION_NOT_SELECTED", "Please select a population", "colonyId");
            }

            if (!IsSelected(shipyardId))
            {
                return ShipyardValidationResult.Failure("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId");
            }

            if (!blockShipBased)
            {
                return ShipyardValidationResult.Success();
            }

            IEntityRef? shipyardEntity = GetShipyardEntity(world, shipyardId);
            // A selected id whose entity cannot be found is reported the same way as no selection,
            // so the user sees a single "select a shipyard" prompt.
            if (shipyardEntity == null)
            {
                return ShipyardValidationResult.Failure("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId");
            }

            Components.Shipyard shipyard = shipyardEntity.Get<Components.Shipyard>();
            // ParentShipId equal to EntityId.Invalid means the shipyard is not attached to a ship.
            // Any other value marks it as ship-based, and it is rejected.
            if (shipyard.ParentShipId == EntityId.Invalid)
            {
                return ShipyardValidationResult.Success();
            }

            return ShipyardValidationResult.Failure("SHIPYARD_SHIP_BASED", $"{GetEntityName(shipyardEntity)} is ship-based and cannot be modified", "shipyardId");
        }

        /// <summary>
        /// Runs the base check with blockShipBased left false, so ship-based shipyards are accepted
        /// here. The task id is only checked once the colony and shipyard ids have passed.
        /// </summary>
        public static ShipyardValidationResult ValidateTaskAction(IWorld world, EntityId? colonyId, EntityId? shipyardId, EntityId? taskId)
        {
            ShipyardValidationResult baseResult = ValidateShipyardAction(world, colonyId, shipyardId);
            if (!baseResult.IsValid)
            {
                return baseResult;
            }

            if (!IsSelected(taskId))
            {
                return ShipyardValidationResult.Failure("TASK_NOT_SELECTED", "Please select a shipyard task", "taskId");
            }

            return ShipyardValidationResult.Success();
        }

        /// <summary>
        /// Checks run in this order: shipyard entity, class selection and existence, prototype
        /// components, fleet or admin target when that mode is on, name uniqueness, capacity, and
        /// finally whether the current tooling can build the class without retooling.
        /// </summary>
        public static ShipyardValidationResult ValidateConstruction(
            IWorld world,
            EntityId classId,
            IEntityRef shipyardEntity,
            EntityId raceId,
            string? shipName = null,
            EntityId? fleetId = null,
            EntityId? adminId = null,
            bool useFleetMode = false,
            bool useAdminMode = false)
        {
            ShipyardValidationResult shipyardResult = ValidateSelectedShipyardEntity(shipyardEntity);
            if (!shipyardResult.IsValid)
            {
                return shipyardResult;
            }

            if (!IsSelected(classId))
            {
                return ShipyardValidationResult.Failure("CLASS_NOT_SELECTED", "Please select a class to construct", "classId");
            }

            // classInfo is used later for the capacity test, the retool comparison and the
            // fallback class name in name-clash messages.
            if (!TryGetClassEntity(world, classId, out IEntityRef classEntity, out ShipClass classInfo))
            {
                return ShipyardValidationResult.Failure("CLASS_NOT_SELECTED", "Please select a class to construct", "classId");
            }

            if (ClassHasPrototypeComponents(world, classId))
            {
                return ShipyardValidationResult.Failure("PROTOTYPE_COMPONENTS", "A ship cannot be built if it contains prototype components", "classId");
            }

            if (useFleetMode && !IsSelected(fleetId))
            {
                return ShipyardValidationResult.Failure("TARGET_FLEET_NOT_SELECTED", "Please select a target fleet", "fleetId");
            }

            if (useAdminMode && !IsSelected(adminId))
            {
                return ShipyardValidationResult.Failure("TARGET_ADMIN_NOT_SELECTED", "Please select a target naval administration command", "adminId");
            }

            // A blank or missing name skips the uniqueness check. A given name is trimmed before
            // the case-insensitive comparison, so " Vega " clashes with an existing "vega".
            if (!string.IsNullOrWhiteSpace(shipName))
            {
                ShipyardValidationResult uniqueNameResult = ValidateUniqueShipName(world, raceId, shipName.Trim(), classInfo.ClassName.ToString());
                if (!uniqueNameResult.IsValid)
                {
                    return uniqueNameResult;
                }
            }

            // Taken by ref because FitsCapacity takes the shipyard component by ref. The same
            // reference is then read for the tooled class id.
            ref Components.Shipyard targetShipyard = ref shipyardEntity.Get<Components.Shipyard>();
            if (!ShipyardClassEligibility.FitsCapacity(ref targetShipyard, classInfo.TotalSize))
            {
                return ShipyardValidationResult.Failure("SHIP_CLASS_EXCEEDS_CAPACITY", "Ship class exceeds shipyard capacity", "classId");
            }

            // A shipyard with no tooled class cannot build anything until it is retooled.
            if (targetShipyard.TooledClassId == EntityId.Invalid)
            {
                return ShipyardValidationResult.Failure("SHIPYARD_RETOOL_REQUIRED", "Shipyard must be retooled for this class", "classId");
            }

            // If the tooled class entity has gone or lacks ShipClass, the tooling is treated as
            // unusable and a retool is required.
            if (!TryGetClassEntity(world, targetShipyard.TooledClassId, out _, out ShipClass tooledClassInfo))
            {
                return ShipyardValidationResult.Failure("SHIPYARD_RETOOL_REQUIRED", "Shipyard must be retooled for this class", "classId");
            }

            // Builds the inputs for CanBuildWithoutRetool: the cost of refitting the tooled class
            // into the requested class, and the full build cost of the tooled class. Together with
            // the two class sizes, these decide whether the existing tooling is close enough.
            double tooledTotalBuildCost = GetClassTotalBuildCost(world, targetShipyard.TooledClassId);
            double refitCost = ComputeRefitCost(world, targetShipyard.TooledClassId, classId);
            if (!ShipyardClassEligibility.CanBuildWithoutRetool(tooledClassInfo.TotalSize, classInfo.TotalSize, refitCost, tooledTotalBuildCost))
            {
                return ShipyardValidationResult.Failure("SHIPYARD_RETOOL_REQUIRED", "Shipyard must be retooled for this class", "classId");
            }

            return ShipyardValidationResult.Success();
        }

        /// <summary>
        /// classId is the ship's current class and refitClassId is the target. Only the target
        /// class is checked for existence, and the refit cost is measured from the current class to
        /// the target.
        /// </summary>
        public static ShipyardValidationResult ValidateRefit(IWorld world, EntityId shipId, EntityId classId, EntityId refitClassId, IEntityRef shipyardEntity)
        {
            ShipyardValidationResult shipyardResult = ValidateSelectedShipyardEntity(shipyardEntity);
            if (!shipyardResult.IsValid)
            {
                return shipyardResult;
            }

            if (!IsSelected(shipId) || world.GetEntity(shipId) == null)
            {
                return ShipyardValidationResult.Failure("SHIP_NOT_SELECTED", "No Ship Selected", "shipId");
            }

            if (!IsSelected(refitClassId) || !TryGetClassEntity(world, refitClassId, out _, out _))
            {
                return ShipyardValidationResult.Failure("RETOOL_CLASS_NOT_SELECTED", "Please select a refit class", "refitClassId");
            }

            // Equal ids are rejected before the cost is computed, so refitting a class to itself
            // gets its own message rather than the zero-cost error.
            if (classId == refitClassId)
            {
                return ShipyardValidationResult.Failure("SAME_REFIT_CLASS", "You cannot refit a class to the same class", "refitClassId");
            }

            if (ClassHasPrototypeComponents(world, refitClassId))
            {
                return ShipyardValidationResult.Failure("REFIT_PROTOTYPE_COMPONENTS", "A ship cannot be refitted to a class that contains prototype components", "refitClassId");
            }

            // A refit whose computed cost is zero or negative is rejected, because no refit task
            // may be created with zero cost.
            if (ComputeRefitCost(world, classId, refitClassId) <= 0d)
            {
                return ShipyardValidationResult.Failure("ZERO_REFIT_COST", "Cannot create refit tasks that have zero cost", "refitClassId");
            }

            return ShipyardValidationResult.Success();
        }

        /// <summary>
        /// Repair and scrap only need a selected ship id that still resolves to an entity.
        /// </summary>
        public static ShipyardValidationResult ValidateRepairScrap(IWorld world, EntityId shipId)
        {
            if (!IsSelected(shipId) || world.GetEntity(shipId) == null)
            {
                return ShipyardValidationResult.Failure("SHIP_NOT_SELECTED", "No Ship Selected", "shipId");
            }

            return ShipyardValidationResult.Success();
        }

        /// <summary>
        /// Passes blockShipBased: true, so every upgrade type is refused for shipyards attached to
        /// a ship. Types other than Retool and Continual pass once the shipyard check succeeds.
        /// </summary>
        public static ShipyardValidationResult ValidateUpgrade(
            IWorld world,
            IEntityRef shipyardEntity,
            ShipyardUpgradeType upgradeType,
            EntityId? retoolClassId = null,
            int? targetCapacity = null)
        {
            ShipyardValidationResult shipyardResult = ValidateSelectedShipyardEntity(shipyardEntity, blockShipBased: true);
            if (!shipyardResult.IsValid)
            {
                return shipyardResult;
            }

            ref Components.Shipyard targetShipyard = ref shipyardEntity.Get<Components.Shipyard>();

            if (upgradeType == ShipyardUpgradeType.Retool)
            {
                // The message and error code reuse the refit-class wording, but the field reported
                // is retoolClassId.
                if (!IsSelected(retoolClassId))
                {
                    return ShipyardValidationResult.Failure("RETOOL_CLASS_NOT_SELECTED", "Please select a refit class", "retoolClassId");
                }

                if (!TryGetClassEntity(world, retoolClassId!.Value, out _, out ShipClass retoolClassInfo))
                {
                    return ShipyardValidationResult.Failure("RETOOL_CLASS_NOT_SELECTED", "Please select a refit class", "retoolClassId");
                }

                if (!ShipyardClassEligibility.FitsCapacity(ref targetShipyard, retoolClassInfo.TotalSize))
                {
                    return ShipyardValidationResult.Failure("SHIP_CLASS_EXCEEDS_CAPACITY", "Ship class exceeds shipyard capacity", "retoolClassId");
                }
            }

            if (upgradeType == ShipyardUpgradeType.Continual)
            {
                // The target must be strictly above the current capacity. With a capacity of 5000,
                // a target of 5000 fails and 5001 passes. A missing target fails with the same
                // message.
                if (!targetCapacity.HasValue || targetCapacity.Value <= targetShipyard.Capacity)
                {
                    return ShipyardValidationResult.Failure("TARGET_CAPACITY_TOO_LOW", "Target Capacity is less than current capacity", "targetCapacity");
                }
            }

            return ShipyardValidationResult.Success();
        }

        /// <summary>
        /// Searches two sources for a name clash within the same race: existing ships, then queued
        /// construction tasks. ForEach cannot stop early, so once duplicateError is set, every
        /// later callback returns at once and the first match found wins.
        /// </summary>
        private static ShipyardValidationResult ValidateUniqueShipName(IWorld world, EntityId raceId, string shipName, string fallbackClassName)
        {
            ValidationError? duplicateError = null;

            world.ForEach(
                (EntityId existingShipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
                {
                    if (duplicateError.HasValue)
                    {
                        return;
                    }

                    // Ships store the race as a raw id, so it is compared with raceId.Id rather
                    // than the whole EntityId.
                    if (ship.RaceEntityId != raceId.Id)
                    {
                        return;
                    }

                    if (!string.Equals(ship.ShipName.ToString(), shipName, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // The message names the class of the existing ship. The class being built is
                    // used instead when that ship's class entity cannot be resolved.
                    string className = ResolveShipClassName(world, classRef.ClassEntityId, fallbackClassName);
                    duplicateError = new ValidationError(
                        "SHIP_NAME_IN_USE",
                        $"That name is already in use for a unit of the {className} class",
                        "shipName");
                });

            world.ForEach(
                (EntityId taskId, ref ShipyardTask task) =>
                {
                    if (duplicateError.HasValue)
                    {
                        return;
                    }

                    // Only construction tasks for the same race count, because those will produce
                    // new ships carrying their names. Refits and other task types are ignored.
                    if (task.TaskType != ShipyardTaskType.Construction || task.RaceId != raceId)
                    {
                        return;
                    }

                    // The task entity is looked up again so that its name can be read through
                    // ShipyardCommandSupport.ResolveEntityName.
                    IEntityRef? taskEntity = world.GetEntity(taskId);
                    if (taskEntity == null || !taskEntity.Has<ShipyardTask>())
                    {
                        return;
                    }

                    if (!string.Equals(ShipyardCommandSupport.ResolveEntityName(taskEntity), shipName, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    string className = ResolveShipClassName(world, task.ClassId.Id, fallbackClassName);
                    duplicateError = new ValidationError(
                        "SHIP_NAME_IN_USE",
                        $"That name is already in use for a unit of the {className} class",
                        "shipName");
                });

            if (!duplicateError.HasValue)
            {
                return ShipyardValidationResult.Success();
            }

            // Failure built directly from the captured error, since the error object already holds
            // the code, message and field.
            return new ShipyardValidationResult(false, duplicateError);
        }

        /// <summary>
        /// Rebuilds an EntityId from the raw class id, with 0 as its second argument, to look up
        /// the class. Returns the fallback when the entity is missing or has no ShipClass.
        /// </summary>
        private static string ResolveShipClassName(IWorld world, long classEntityId, string fallbackClassName)
        {
            IEntityRef? classEntity = world.GetEntity(new EntityId(classEntityId, 0));
            if (classEntity == null || !classEntity.Has<ShipClass>())
            {
                return fallbackClassName;
            }

            return classEntity.Get<ShipClass>().ClassName.ToString();
        }

        /// <summary>
        /// True as soon as any component design in the class is flagged IsPrototype. A class with
        /// no component designs returns false.
        /// </summary>
        private static bool ClassHasPrototypeComponents(IWorld world, EntityId classId)
        {
            foreach ((EntityId _, ComponentDesign design, int _) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
            {
                if (design.IsPrototype)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Thin pass-through, so all cost figures come from ShipyardRefitAnalysis.
        /// </summary>
        private static double GetClassTotalBuildCost(IWorld world, EntityId classId)
        {
            return ShipyardRefitAnalysis.GetClassTotalBuildCost(world, classId);
        }

        private static double ComputeRefitCost(IWorld world, EntityId originalClassId, EntityId targetClassId)
        {
            return ShipyardRefitAnalysis.ComputeRefitCost(world, originalClassId, targetClassId);
        }

        /// <summary>
        /// Succeeds only when the entity exists and carries ShipClass. On failure shipClass is
        /// default, and classEntity may be null despite its non-nullable type.
        /// </summary>
        private static bool TryGetClassEntity(IWorld world, EntityId classId, out IEntityRef classEntity, out ShipClass shipClass)
        {
            classEntity = world.GetEntity(classId);
            if (classEntity == null || !classEntity.Has<ShipClass>())
            {
                shipClass = default;
                return false;
            }

            shipClass = classEntity!.Get<ShipClass>();
            return true;
        }

        /// <summary>
        /// Returns null for an unselected id. It does not check that the entity carries a Shipyard
        /// component.
        /// </summary>
        internal static IEntityRef? GetShipyardEntity(IWorld world, EntityId? shipyardId)
        {
            if (!IsSelected(shipyardId))
            {
                return null;
            }

            return world.GetEntity(shipyardId!.Value);
        }

        /// <summary>
        /// Same ship-based check as ValidateShipyardAction, but for an entity already resolved by
        /// the caller. It also requires the Shipyard component, so a wrong kind of entity is
        /// reported as no shipyard selected.
        /// </summary>
        private static ShipyardValidationResult ValidateSelectedShipyardEntity(IEntityRef? shipyardEntity, bool blockShipBased = false)
        {
            if (shipyardEntity == null || !shipyardEntity.Has<Components.Shipyard>())
            {
                return ShipyardValidationResult.Failure("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId");
            }

            if (!blockShipBased)
            {
                return ShipyardValidationResult.Success();
            }

            Components.Shipyard shipyard = shipyardEntity!.Get<Components.Shipyard>();
            if (shipyard.ParentShipId == EntityId.Invalid)
            {
                return ShipyardValidationResult.Success();
            }

            return ShipyardValidationResult.Failure("SHIPYARD_SHIP_BASED", $"{GetEntityName(shipyardEntity)} is ship-based and cannot be modified", "shipyardId");
        }

        /// <summary>
        /// Gives the shipyard name used in the ship-based message, or "Shipyard" when there is no
        /// metadata or the name is blank.
        /// </summary>
        private static string GetEntityName(IEntityRef entity)
        {
            if (entity.Has<MetadataComponent>())
            {
                string? name = entity.Get<MetadataComponent>().Name.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name!;
                }
            }

            return "Shipyard";
        }

        /// <summary>
        /// Both default and EntityId.Invalid are tested, because either one may mean "nothing
        /// selected" depending on where the id came from.
        /// </summary>
        private static bool IsSelected(EntityId? entityId)
        {
            return entityId.HasValue && entityId.Value != default && entityId.Value != EntityId.Invalid;
        }

        private static bool IsSelected(EntityId entityId)
        {
            return entityId != default && entityId != EntityId.Invalid;
        }
    }
}
