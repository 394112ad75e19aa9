/*
 * Holds the shared helpers behind shipyard commands: naming yards, tasks and ships, looking up
 * class, fleet and command ids, copying build costs onto tasks, and computing upgrade credit. Ship
 * names for construction tasks are chosen in order: the requested name, then the first unused name
 * from a naming theme, then the class name with a three-digit sequence number. A name counts as
 * taken if a ship or a construction task of the same race already uses it, ignoring case.
 * ShipyardConfirmationService keeps pending yes/no prompts in memory: Queue stores one and tells
 * the client, and Resolve later takes it out and reports the answer.
 */
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan.Api;
using Torlavan.Api.Data;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Shipyard;

internal static class ShipyardCommandSupport
{
    /// <summary>
    /// Builds an anonymous object with the id and generation, the form used when sending entity ids
    /// to a client.
    /// </summary>
    internal static object CreateEntityPayload(EntityId entityId)
    {
        return new
        {
            value = entityId.Id,
            generation = entityId.Generation
        };
    }

    /// <summary>
    /// Tries the custom name, then the fleet name, then the metadata name; blank custom or fleet
    /// names fall through to the next source, and an entity with none of these gets an empty
    /// string.
    /// </summary>
    internal static string ResolveEntityName(IEntityRef entity)
    {
        if (entity.Has<CustomNameComponent>())
        {
            string customName = entity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
            {
                return customName;
            }
        }

        if (entity.Has<FleetComponent>())
        {
            string fleetName = entity.Get<FleetComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(fleetName))
            {
                return fleetName;
            }
        }

        return entity.Has<MetadataComponent>()
            ? entity.Get<MetadataComponent>().Name.ToString()
            : string.Empty;
    }

    /// <summary>
    /// Same fallback order as ResolveEntityName, but with the ship instance's own name in place of
    /// the fleet name; a null entity gives an empty string.
    /// </summary>
    internal static string ResolveShipDisplayName(IEntityRef? shipEntity)
    {
        if (shipEntity == null)
        {
            return string.Empty;
        }

        if (shipEntity.Has<CustomNameComponent>())
        {
            string customName = shipEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
            {
                return customName;
            }
        }

        if (shipEntity.Has<ShipInstance>())
        {
            string shipName = shipEntity.Get<ShipInstance>().ShipName.ToString();
            if (!string.IsNullOrWhiteSpace(shipName))
            {
                return shipName;
            }
        }

        return shipEntity.Has<MetadataComponent>()
            ? shipEntity.Get<MetadataComponent>().Name.ToString()
            : string.Empty;
    }

    /// <summary>
    /// Blank or whitespace input becomes "No Name", and other input is trimmed. The name goes into
    /// both the custom name and the metadata name so every lookup above returns the same value.
    /// </summary>
    internal static void ApplyEntityName(IEntityRef entity, string name)
    {
        string normalizedName = string.IsNullOrWhiteSpace(name)
            ? "No Name"
            : name.Trim();
        entity.Set(new CustomNameComponent { CustomName = normalizedName });
        if (!entity.Has<MetadataComponent>())
        {
            entity.Set(new MetadataComponent { Name = normalizedName });
        }
        else
        {
            // Assigns through the returned reference rather than calling Set, relying on Get to
            // return the stored component by reference.
            entity.Get<MetadataComponent>().Name = normalizedName;
        }
    }

    /// <summary>
    /// The generated company name wins if it isn't blank. Otherwise the colony's metadata name plus
    /// the yard type label is used, for example "Tarsis Naval Yard", and "No Name" is the last
    /// resort.
    /// </summary>
    internal static string GenerateShipyardName(IEntityRef colonyEntity, ShipyardType shipyardType)
    {
        string generated = ComponentDesignerUiFeature.GetCompanyNameGenerator().Generate(1).Trim();
        if (!string.IsNullOrWhiteSpace(generated))
        {
            return generated;
        }

        string colonyName = colonyEntity?.Has<MetadataComponent>() == true
            ? colonyEntity.Get<MetadataComponent>().Name.ToString()
            : string.Empty;

        if (!string.IsNullOrWhiteSpace(colonyName))
        {
            return $"{colonyName} {GetShipyardTypeLabel(shipyardType)}";
        }

        return "No Name";
    }

    /// <summary>
    /// A requested name is trimmed and used as is, without checking whether it is taken. Otherwise
    /// a unique generated name is used, and if that is blank the plain class display name is
    /// returned.
    /// </summary>
    internal static string ResolveRequestedOrGeneratedTaskName(
        IFeatureContext featureContext,
        EntityId raceId,
        EntityId classId,
        string? requestedName)
    {
        if (!string.IsNullOrWhiteSpace(requestedName))
        {
            return requestedName.Trim();
        }

        string generatedShipName = GenerateUniqueTaskShipName(featureContext.World, featureContext.Registry, raceId, classId);
        if (!string.IsNullOrWhiteSpace(generatedShipName))
        {
            return generatedShipName;
        }

        return ResolveClassDisplayName(featureContext.World, classId);
    }

    /// <summary>
    /// Theme names are tried in the order the registry returns them, and the first one not yet used
    /// by this race is returned. If the theme has no free names, or no theme applies, the class
    /// name gets a sequence suffix instead.
    /// </summary>
    internal static string GenerateUniqueTaskShipName(
        IWorld world,
        IGameRegistry registry,
        EntityId raceId,
        EntityId classId)
    {
        int themeHandle = ResolveTaskNameThemeHandle(world, registry, raceId, classId);
        if (themeHandle >= 0)
        {
            foreach (string candidate in Naming.NamingThemeRegistry.GetThemeNames(registry, themeHandle))
            {
                string normalizedCandidate = candidate?.Trim();
                if (string.IsNullOrWhiteSpace(normalizedCandidate))
                {
                    continue;
                }

                if (!IsShipNameInUse(world, raceId, normalizedCandidate))
                {
                    return normalizedCandidate;
                }
            }
        }

        string baseName = ResolveClassDisplayName(world, classId);
        // A blank class name is returned unchanged, since a suffix alone would not make a useful
        // name.
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return baseName;
        }

        IEntityRef? classEntity = world.GetEntity(classId);
        // Without a ShipClass component the counting starts at 1 and only the in-use check below
        // moves it forward.
        int sequence = 1;
        if (classEntity != null && classEntity.Has<ShipClass>())
        {
            // The starting number sits past every ship already built and every pending
            // construction task of this class. It is then raised above the highest number already
            // used in a pending task name. Example: TotalBuilt 4 and 2 pending tasks give 7, and a
            // pending "Corsair 009" raises it to 10.
            sequence = classEntity.Get<ShipClass>().TotalBuilt
                       + CountPendingConstructionTasks(world, raceId, classId)
                       + 1;
            sequence = Math.Max(sequence, GetHighestPendingConstructionSequence(world, raceId, classId, baseName) + 1);
        }

        // Numbers keep rising until a free name is found. D3 pads to at least three digits, so 10
        // becomes "Corsair 010" and 1000 stays "1000".
        while (sequence < int.MaxValue)
        {
            string candidateWithSequence = $"{baseName} {sequence:D3}";
            if (!IsShipNameInUse(world, raceId, candidateWithSequence))
            {
                return candidateWithSequence;
            }

            sequence++;
        }

        return baseName;
    }

    /// <summary>
    /// Counts this race's construction tasks whose normalized class id equals classId; other task
    /// types and other races are skipped.
    /// </summary>
    internal static int CountPendingConstructionTasks(IWorld world, EntityId raceId, EntityId classId)
    {
        int count = 0;
        world.ForEach<ShipyardTask>((EntityId taskId, ref ShipyardTask task) =>
        {
            if (task.TaskType != ShipyardTaskType.Construction || task.RaceId != raceId)
            {
                return;
            }

            // The component is checked again through the entity reference, and tasks whose entity
            // cannot be fetched this way are not counted.
            IEntityRef? taskEntity = world.GetEntity(taskId);
            if (taskEntity == null || !taskEntity.Has<ShipyardTask>())
            {
                return;
            }

            EntityId normalizedTaskClassId = ShipyardCommandPayloads.NormalizeEntityId(task.ClassId);
            if (normalizedTaskClassId == classId)
            {
                count++;
            }
        });

        return count;
    }

    /// <summary>
    /// Scans this race's construction tasks of the given class and returns the largest number
    /// parsed from names shaped like "baseName N". It returns 0 when none match, so the caller's "+
    /// 1" starts at 1.
    /// </summary>
    internal static int GetHighestPendingConstructionSequence(
        IWorld world,
        EntityId raceId,
        EntityId classId,
        string baseName)
    {
        int highest = 0;
        world.ForEach<ShipyardTask>((EntityId taskId, ref ShipyardTask task) =>
        {
            if (task.TaskType != ShipyardTaskType.Construction || task.RaceId != raceId)
            {
                return;
            }

            EntityId normalizedTaskClassId = ShipyardCommandPayloads.NormalizeEntityId(task.ClassId);
            if (normalizedTaskClassId != classId)
            {
                return;
            }

            IEntityRef? taskEntity = world.GetEntity(taskId);
            if (taskEntity == null || !taskEntity.Has<ShipyardTask>())
            {
                return;
            }

            string candidateName = ResolveEntityName(taskEntity);
            if (!TryParseSequentialShipNumber(candidateName, baseName, out int sequence))
            {
                return;
            }

            if (sequence > highest)
            {
                highest = sequence;
            }
        });

        return highest;
    }

    /// <summary>
    /// The prefix is baseName plus one space and is matched ignoring case. The rest must parse as
    /// an int, so "Corsair 012" with base "corsair" gives 12, and "Corsair 12a" or "Corsair" alone
    /// give false with sequence 0.
    /// </summary>
    internal static bool TryParseSequentialShipNumber(
        string? candidate,
        string baseName,
        out int sequence)
    {
        sequence = 0;
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(baseName))
        {
            return false;
        }

        string prefix = baseName + " ";
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(candidate[prefix.Length..], out sequence);
    }

    /// <summary>
    /// The class's own theme is used only when it is non-negative and registered as a ship-name
    /// theme. Otherwise the race's default ship-name theme is returned as stored, without that
    /// check, and -1 means no theme applies.
    /// </summary>
    internal static int ResolveTaskNameThemeHandle(
        IWorld world,
        IGameRegistry registry,
        EntityId raceId,
        EntityId classId)
    {
        IEntityRef? classEntity = world.GetEntity(classId);
        if (classEntity != null && classEntity.Has<ShipClass>())
        {
            ShipClass shipClass = classEntity.Get<ShipClass>();
            if (shipClass.NameThemeHandle >= 0 && IsValidShipNameTheme(registry, shipClass.NameThemeHandle))
            {
                return shipClass.NameThemeHandle;
            }
        }

        IEntityRef? raceEntity = world.GetEntity(raceId);
        if (raceEntity != null && raceEntity.Has<DefaultNamingPolicyComponent>())
        {
            return raceEntity.Get<DefaultNamingPolicyComponent>().ShipNameThemeHandle;
        }

        return -1;
    }

    /// <summary>
    /// Linear search through all ship-name themes in the registry; negative handles are rejected
    /// before the registry is asked.
    /// </summary>
    private static bool IsValidShipNameTheme(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return false;
        }

        IReadOnlyList<int> shipNameThemes = Naming.NamingThemeRegistry.GetThemesByCategory(
            registry,
            Naming.NamingThemeCategory.ShipName);
        foreach (int themeHandle in shipNameThemes)
        {
            if (themeHandle == handle)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lists the theme names a player could pick for this task. A name is kept if no ship or
    /// construction task of the race uses it, or if it is this task's own current name, which would
    /// otherwise count as taken.
    /// </summary>
    internal static List<string> BuildAvailableTaskNames(IFeatureContext featureContext, IEntityRef taskEntity)
    {
        ShipyardTask task = taskEntity.Get<ShipyardTask>();
        var names = new List<string>();
        int themeHandle = ResolveTaskNameThemeHandle(
            featureContext.World,
            featureContext.Registry,
            task.RaceId,
            task.ClassId);

        if (themeHandle >= 0)
        {
            foreach (string name in Naming.NamingThemeRegistry.GetThemeNames(featureContext.Registry, themeHandle))
            {
                string normalized = name?.Trim();
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                if (!IsShipNameInUse(featureContext.World, task.RaceId, normalized)
                    || string.Equals(normalized, ResolveEntityName(taskEntity), StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(normalized);
                }
            }
        }

        // If nothing is offered, the task's current name is the only entry, and an unnamed task
        // gets an empty list.
        if (names.Count == 0)
        {
            string currentName = ResolveEntityName(taskEntity);
            if (!string.IsNullOrWhiteSpace(currentName))
            {
                names.Add(currentName);
            }
        }

        return names;
    }

    /// <summary>
    /// Copies a class's mineral build cost onto the task. Tasks lacking either the task or the
    /// minerals component are left untouched.
    /// </summary>
    internal static void PopulateTaskMinerals(IWorld world, IEntityRef taskEntity)
    {
        if (!taskEntity.Has<ShipyardTask>() || !taskEntity.Has<ShipyardTaskMinerals>())
        {
            return;
        }

        ShipyardTask task = taskEntity.Get<ShipyardTask>();
        // Refit and auto-refit tasks are charged for the class they turn into; every other task
        // type uses its own class.
        EntityId buildClassId = task.TaskType == ShipyardTaskType.Refit || task.TaskType == ShipyardTaskType.AutoRefit
            ? ShipyardCommandPayloads.NormalizeEntityId(task.RefitClassId)
            : ShipyardCommandPayloads.NormalizeEntityId(task.ClassId);

        IEntityRef? classEntity = world.GetEntity(buildClassId);
        if (classEntity == null || !classEntity.Has<ClassBuildCost>())
        {
            // An unknown class, or one without a build cost, resets the task's minerals to a fresh
            // empty component instead of leaving old values in place.
            taskEntity.Set(new ShipyardTaskMinerals());
            return;
        }

        ClassBuildCost mineralCost = classEntity.Get<ClassBuildCost>();
        taskEntity.Set(new ShipyardTaskMinerals
        {
            Duranium = mineralCost.Duranium,
            Neutronium = mineralCost.Neutronium,
            Corbomite = mineralCost.Corbomite,
            Tritanium = mineralCost.Tritanium,
            Boronide = mineralCost.Boronide,
            Mercassium = mineralCost.Mercassium,
            Vendarite = mineralCost.Vendarite,
            Sorium = mineralCost.Sorium,
            Uridium = mineralCost.Uridium,
            Corundium = mineralCost.Corundium,
            Gallicite = mineralCost.Gallicite
        });
    }

    /// <summary>
    /// Checks ship instances first and then construction tasks, both for this race only and
    /// ignoring case. Once a match is found the flag makes every later callback return at once,
    /// although ForEach still visits the remaining entities.
    /// </summary>
    internal static bool IsShipNameInUse(IWorld world, EntityId raceId, string candidate)
    {
        bool inUse = false;

        world.ForEach<ShipInstance>((EntityId _, ref ShipInstance ship) =>
        {
            // Ships store the race as a raw id number, so only the id is compared here, not the
            // generation.
            if (inUse || ship.RaceEntityId != raceId.Id)
            {
                return;
            }

            if (string.Equals(ship.ShipName.ToString(), candidate, StringComparison.OrdinalIgnoreCase))
            {
                inUse = true;
            }
        });

        world.ForEach<ShipyardTask>((EntityId taskId, ref ShipyardTask task) =>
        {
            // Tasks are compared by full EntityId, and only construction tasks count, since other
            // task types act on ships that already exist.
            if (inUse || task.TaskType != ShipyardTaskType.Construction || task.RaceId != raceId)
            {
                return;
            }

            IEntityRef? taskEntity = world.GetEntity(taskId);
            if (taskEntity == null || !taskEntity.Has<ShipyardTask>())
            {
                return;
            }

            if (string.Equals(ResolveEntityName(taskEntity), candidate, StringComparison.OrdinalIgnoreCase))
            {
                inUse = true;
            }
        });

        return inUse;
    }

    /// <summary>
    /// Builds a one-line label such as "Build Corsair" or "Refit Corsair to Corsair II"; any other
    /// task type shows the task's own name.
    /// </summary>
    internal static string DescribeTask(IWorld world, IEntityRef taskEntity)
    {
        ShipyardTask task = taskEntity.Get<ShipyardTask>();
        return task.TaskType switch
        {
            ShipyardTaskType.Construction => $"Build {ResolveClassDisplayName(world, task.ClassId)}",
            ShipyardTaskType.Repair => $"Repair {ResolveShipDisplayName(world.GetEntity(task.ShipId))}",
            ShipyardTaskType.Scrap => $"Scrap {ResolveShipDisplayName(world.GetEntity(task.ShipId))}",
            ShipyardTaskType.Refit => $"Refit {ResolveClassDisplayName(world, task.ClassId)} to {ResolveClassDisplayName(world, task.RefitClassId)}",
            ShipyardTaskType.AutoRefit => $"Auto Refit {ResolveClassDisplayName(world, task.ClassId)} to {ResolveClassDisplayName(world, task.RefitClassId)}",
            _ => ResolveEntityName(taskEntity)
        };
    }

    /// <summary>
    /// Returns false both when the ship has no class reference and when the resolved id is invalid.
    /// </summary>
    internal static bool TryResolveShipClassId(IWorld world, EntityId shipId, out EntityId classId)
    {
        IEntityRef? shipEntity = world.GetEntity(shipId);
        if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
        {
            classId = EntityId.Invalid;
            return false;
        }

        classId = ResolveShipClassId(shipEntity);
        return classId != EntityId.Invalid;
    }

    /// <summary>
    /// The class reference holds only a raw id, so it is wrapped with generation 0 and passed to
    /// NormalizeEntityId before use.
    /// </summary>
    internal static EntityId ResolveShipClassId(IEntityRef? shipEntity)
    {
        if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
        {
            return EntityId.Invalid;
        }

        return ShipyardCommandPayloads.NormalizeEntityId(new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0));
    }

    /// <summary>
    /// Same raw-id wrapping as ResolveShipClassId, applied to the fleet reference.
    /// </summary>
    internal static EntityId GetShipFleetId(IEntityRef? shipEntity)
    {
        if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
        {
            return EntityId.Invalid;
        }

        return ShipyardCommandPayloads.NormalizeEntityId(new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId, 0));
    }

    /// <summary>
    /// Follows ship to fleet to admin command, and returns Invalid as soon as any link is missing.
    /// </summary>
    internal static EntityId GetShipAdminCommandId(IWorld world, IEntityRef? shipEntity)
    {
        EntityId fleetId = GetShipFleetId(shipEntity);
        if (fleetId == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        IEntityRef? fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
        {
            return EntityId.Invalid;
        }

        return ShipyardCommandPayloads.NormalizeEntityId(new EntityId(fleetEntity.Get<FleetComponent>().AdminCommandEntityId, 0));
    }

    /// <summary>
    /// An invalid id shows "No Class Assigned"; a missing class or a blank class name shows "Class
    /// #" plus the numeric id, for example "Class #42".
    /// </summary>
    internal static string ResolveClassDisplayName(IWorld world, EntityId classId)
    {
        if (classId == EntityId.Invalid)
        {
            return "No Class Assigned";
        }

        IEntityRef? classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            return $"Class #{classId.Id}";
        }

        ShipClass shipClass = classEntity.Get<ShipClass>();
        string name = shipClass.ClassName.ToString();
        return string.IsNullOrWhiteSpace(name) ? $"Class #{classId.Id}" : name;
    }

    internal static string GetShipyardTypeLabel(ShipyardType shipyardType)
    {
        return shipyardType switch
        {
            ShipyardType.Naval => "Naval Yard",
            ShipyardType.Commercial => "Commercial Yard",
            ShipyardType.Repair => "Repair Yard",
            _ => "Shipyard"
        };
    }

    /// <summary>
    /// Gives the share of a capacity upgrade already earned, rounded down to whole hundreds of BP.
    /// Example with floating-point BP values: 430 of 1000 required on an Add1000 upgrade gives 0.43
    /// × 1000 = 430, which becomes 400. Zero or negative progress, and upgrade types without a
    /// fixed amount, give 0.
    /// </summary>
    internal static int ResolvePartialCapacityCredit(ref Components.Shipyard shipyard)
    {
        if (shipyard.RequiredBP <= 0 || shipyard.CompletedBP <= 0)
        {
            return 0;
        }

        double upgradeBp = shipyard.UpgradeType switch
        {
            ShipyardUpgradeType.Add500 => 500,
            ShipyardUpgradeType.Add1000 => 1000,
            ShipyardUpgradeType.Add2000 => 2000,
            ShipyardUpgradeType.Add5000 => 5000,
            ShipyardUpgradeType.Add10000 => 10000,
            _ => 0
        };

        if (upgradeBp <= 0)
        {
            return 0;
        }

        double creditedBp = Math.Floor((shipyard.CompletedBP / shipyard.RequiredBP) * upgradeBp / 100.0) * 100.0;
        return creditedBp > 0 ? (int)creditedBp : 0;
    }

    /// <summary>
    /// A rate that is zero or negative falls back to 1, so callers always get a positive
    /// multiplier.
    /// </summary>
    internal static double GetShipyardOperationsRate(IWorld world, EntityId colonyId)
    {
        RaceProductionRates rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyId);
        return rates.ShipyardOperationsRate > 0 ? rates.ShipyardOperationsRate : 1d;
    }

    /// <summary>
    /// Passes straight through to ShipyardRefitAnalysis so command handlers only need this class.
    /// </summary>
    internal static double ComputeRetoolCost(
        IWorld world,
        ref Components.Shipyard shipyard,
        EntityId retoolClassId,
        double shipyardOps)
    {
        return ShipyardRefitAnalysis.ComputeRetoolCost(world, ref shipyard, retoolClassId, shipyardOps);
    }

    internal static double ComputeRefitCost(
        IWorld world,
        EntityId originalClassId,
        EntityId targetClassId)
    {
        return ShipyardRefitAnalysis.ComputeRefitCost(world, originalClassId, targetClassId);
    }

    /// <summary>
    /// On failure the out entity keeps whatever GetEntity returned, possibly null, and shipClass is
    /// default; check the return value before using either.
    /// </summary>
    internal static bool TryGetClassEntity(
        IWorld world,
        EntityId classId,
        out IEntityRef classEntity,
        out ShipClass shipClass)
    {
        classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            shipClass = default;
            return false;
        }

        shipClass = classEntity.Get<ShipClass>();
        return true;
    }
}

/// <summary>
/// Holds confirmations between the prompt sent to the client and its answer. Entries live only in
/// memory and are dropped by Clear or by being resolved.
/// </summary>
internal sealed class ShipyardConfirmationService
{
    /// <summary>
    /// Concurrent and keyed by confirmation id with ordinal comparison, so ids differing only in
    /// case are separate entries.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PendingShipyardConfirmation> _pendingConfirmations = new(StringComparer.Ordinal);

    public void Clear()
    {
        _pendingConfirmations.Clear();
    }

    /// <summary>
    /// An entry with the same id replaces the earlier one. The prompt goes only to the given
    /// connection, and the id is also stored as the colony UI state's pending confirmation.
    /// </summary>
    public string Queue(
        IFeatureContext featureContext,
        string connectionId,
        PendingShipyardConfirmation pending)
    {
        _pendingConfirmations[pending.ConfirmationId] = pending;
        featureContext.Network.SendToConnection(
            connectionId,
            "Shipyard.ConfirmationRequested",
            new
            {
                confirmationId = pending.ConfirmationId,
                kind = pending.Kind.ToString(),
                shipyardId = ShipyardCommandSupport.CreateEntityPayload(pending.ShipyardId),
                taskId = ShipyardCommandSupport.CreateEntityPayload(pending.TaskId),
                message = pending.Message
            });
        var uiState = ColonyManagementUiStateAccessor.EnsureState(featureContext.World);
        uiState.ShipyardPendingConfirmationId = pending.ConfirmationId;
        return pending.ConfirmationId;
    }

    /// <summary>
    /// A missing "accepted" value counts as a decline. A blank id, an unknown id and an id owned by
    /// another connection all give an Invalid result, and the last two share one message.
    /// </summary>
    public ShipyardConfirmationResolution Resolve(
        IFeatureContext featureContext,
        string connectionId,
        object payload)
    {
        string confirmationId = ShipyardCommandPayloads.TryGetStringProperty(payload, "confirmationId")?.Trim() ?? string.Empty;
        bool accepted = ShipyardCommandPayloads.TryGetBooleanProperty(payload, "accepted") ?? false;
        if (string.IsNullOrWhiteSpace(confirmationId))
        {
            return ShipyardConfirmationResolution.Invalid("Confirmation request was invalid.");
        }

        // The entry is removed before the connection check, so a request from another connection
        // also discards it and it cannot be resolved afterwards.
        if (!_pendingConfirmations.TryRemove(confirmationId, out PendingShipyardConfirmation pending))
        {
            return ShipyardConfirmationResolution.Invalid("Confirmation request was not found.");
        }

        if (!string.Equals(pending.ConnectionId, connectionId, StringComparison.Ordinal))
        {
            return ShipyardConfirmationResolution.Invalid("Confirmation request was not found.");
        }

        // The client is told of the outcome before Success hands the pending entry and the answer
        // back to the caller.
        featureContext.Network.SendToConnection(
            connectionId,
            "Shipyard.ConfirmationResolved",
            new
            {
                confirmationId,
                accepted,
                kind = pending.Kind.ToString()
            });

        return ShipyardConfirmationResolution.Success(pending, accepted);
    }
}
