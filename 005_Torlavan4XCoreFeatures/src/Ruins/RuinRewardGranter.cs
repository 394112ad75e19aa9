/*
 * Picks and applies a random reward for an exploited ruin. RollDiscoveryType draws a reward
 * category by weight. GrantReward then rolls a 1–5 multiplier and dispatches to a per-category
 * grant, which adds wealth to the faction or adds minerals, fuel, MSP, installations or research
 * progress to the colony. Every grant returns a short text describing what was given. The fuel,
 * MSP and installation grants return a "colony not found" text and change nothing when the colony
 * entity is missing. The research grant gives wealth instead when the colony has no running
 * project.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Ruins.Components;

namespace Torlavan4X.Core.Features.Ruins;

public static class RuinRewardGranter
{
    /// <summary>
    /// The weights add up to 100, so each weight is that category's percent chance; for example,
    /// Minerals comes up 20% of the time.
    /// </summary>
    private static readonly (RuinDiscoveryType Type, int Weight)[] DiscoveryWeights =
    [
        (RuinDiscoveryType.Wealth, 10),
        (RuinDiscoveryType.Minerals, 20),
        (RuinDiscoveryType.Fuel, 20),
        (RuinDiscoveryType.MSP, 20),
        (RuinDiscoveryType.Installation, 15),
        (RuinDiscoveryType.ResearchPoints, 15),
    ];

    /// <summary>
    /// Min and Max bound the number of installations granted, both inclusive. The weights also add
    /// up to 100, so a Mine is picked 30% of the time.
    /// </summary>
    private static readonly (InstallationType Type, int Min, int Max, int Weight)[] InstallationWeights =
    [
        (InstallationType.Mine, 1, 10, 30),
        (InstallationType.ConstructionFactory, 1, 5, 20),
        (InstallationType.FuelRefinery, 1, 5, 15),
        (InstallationType.MaintenanceFacility, 1, 5, 15),
        (InstallationType.FinancialCentre, 1, 3, 10),
        (InstallationType.ResearchFacility, 1, 3, 10),
    ];

    // Resource handles 0-10
    private const int MineralHandleCount = 11;

    /// <summary>
    /// Walks the running total of weights until it reaches the roll. With roll 25, the total is 10
    /// after Wealth and 30 after Minerals, so Minerals is returned.
    /// </summary>
    public static RuinDiscoveryType RollDiscoveryType()
    {
        int totalWeight = 0;
        for (int i = 0; i < DiscoveryWeights.Length; i++)
            totalWeight += DiscoveryWeights[i].Weight;

        // The upper bound of Next is exclusive, so the +1 makes the roll run from 1 to totalWeight
        // inclusive.
        int roll = Random.Shared.Next(1, totalWeight + 1);
        int cumulative = 0;
        for (int i = 0; i < DiscoveryWeights.Length; i++)
        {
            cumulative += DiscoveryWeights[i].Weight;
            if (roll <= cumulative)
                return DiscoveryWeights[i].Type;
        }

        // While every weight is positive, the last running total equals totalWeight, so the loop
        // always returns before this line is reached.
        return DiscoveryWeights[^1].Type;
    }

    public static string GrantReward(
        IWorld world,
        IEntityRef bodyEntity,
        EntityId colonyEntityId,
        EntityId factionEntityId,
        RuinDiscoveryType type,
        double timestamp)
    {
        // Gives 1 to 5 inclusive. The installation grant ignores it and rolls its own count.
        int multiplier = Random.Shared.Next(1, 6);

        return type switch
        {
            RuinDiscoveryType.Wealth => GrantWealth(world, factionEntityId, multiplier, timestamp),
            RuinDiscoveryType.Minerals => GrantMinerals(world, colonyEntityId, multiplier),
            RuinDiscoveryType.Fuel => GrantFuel(world, colonyEntityId, multiplier),
            RuinDiscoveryType.MSP => GrantMSP(world, colonyEntityId, multiplier),
            RuinDiscoveryType.Installation => GrantInstallation(world, colonyEntityId),
            RuinDiscoveryType.ResearchPoints => GrantResearchPoints(world, colonyEntityId, factionEntityId, multiplier, timestamp),
            _ => "unknown reward",
        };
    }

    /// <summary>
    /// Grants 200 to 1000 wealth. The faction's wealth entity is created if needed, and the amount
    /// is booked as income under the ruins category with the converted timestamp.
    /// </summary>
    internal static string GrantWealth(IWorld world, EntityId factionEntityId, int multiplier, double timestamp)
    {
        int amount = multiplier * 200;
        IEntityRef factionEntity = WealthEntityResolver.EnsureForRace(world, factionEntityId);
        WealthLedger.ApplyIncome(factionEntity, WealthUseCategory.RecoveredFromRuins, amount, WealthLedger.ToTimestamp(timestamp));

        return $"{amount} wealth";
    }

    internal static string GrantMinerals(
        IWorld world,
        EntityId colonyEntityId,
        int multiplier)
    {
        int amount = multiplier * 200;
        // Picks a mineral handle from 0 to 10; the upper bound of 11 is exclusive.
        int resourceHandle = Random.Shared.Next(0, MineralHandleCount);

        // Finds or creates one stockpile entity per colony and handle. The amount is added through
        // a ref, so the stored component itself changes.
        IEntityRef stockpileEntity = FindOrCreateStockpile(world, colonyEntityId, resourceHandle);
        ref ColonyStockpileComponent stock = ref stockpileEntity.Get<ColonyStockpileComponent>();
        stock.Amount += amount;

        return $"{amount} tons of mineral #{resourceHandle}";
    }

    internal static string GrantFuel(
        IWorld world,
        EntityId colonyEntityId,
        int multiplier)
    {
        // Grants 200,000 to 1,000,000 fuel. A default reserve component is attached first if the
        // colony has none.
        double amount = multiplier * 200000.0;
        IEntityRef colonyEntity = world.GetEntity(colonyEntityId);
        if (colonyEntity == null)
            return $"{amount} fuel (colony not found)";

        if (!colonyEntity.Has<ColonyFuelReserves>())
            colonyEntity.Set(ColonyFuelReserves.CreateDefault());

        colonyEntity.Get<ColonyFuelReserves>().FuelAmount += amount;

        return $"{(long)amount} fuel";
    }

    internal static string GrantMSP(
        IWorld world,
        EntityId colonyEntityId,
        int multiplier)
    {
        // Grants 200 to 1000 MSP, attaching a default stockpile component when the colony lacks
        // one.
        double amount = multiplier * 200.0;
        IEntityRef colonyEntity = world.GetEntity(colonyEntityId);
        if (colonyEntity == null)
            return $"{amount} MSP (colony not found)";

        if (!colonyEntity.Has<ColonyMSPStockpile>())
            colonyEntity.Set(ColonyMSPStockpile.CreateDefault());

        colonyEntity.Get<ColonyMSPStockpile>().MSPAmount += amount;

        return $"{amount} MSP";
    }

    /// <summary>
    /// Uses the same running-total walk as RollDiscoveryType. The count is rolled before the colony
    /// lookup, so the not-found text still names a count and type.
    /// </summary>
    internal static string GrantInstallation(IWorld world, EntityId colonyEntityId)
    {
        int totalWeight = 0;
        for (int i = 0; i < InstallationWeights.Length; i++)
            totalWeight += InstallationWeights[i].Weight;

        int roll = Random.Shared.Next(1, totalWeight + 1);
        int cumulative = 0;
        (InstallationType Type, int Min, int Max, int Weight) selected = InstallationWeights[0];
        for (int i = 0; i < InstallationWeights.Length; i++)
        {
            cumulative += InstallationWeights[i].Weight;
            if (roll <= cumulative)
            {
                selected = InstallationWeights[i];
                break;
            }
        }

        // Inclusive count; a Mine gives 1 to 10, a Financial Centre 1 to 3.
        int count = Random.Shared.Next(selected.Min, selected.Max + 1);

        IEntityRef colonyEntity = world.GetEntity(colonyEntityId);
        if (colonyEntity == null)
            return $"{count} {selected.Type} (colony not found)";

        // A colony without industry capacity gets a default component, so the counter below has
        // something to add to.
        if (!colonyEntity.Has<ColonyIndustryCapacityComponent>())
            colonyEntity.Set<ColonyIndustryCapacityComponent>(default);

        ref ColonyIndustryCapacityComponent capacity = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        IndustryInstallationCounter.AddInstallationCount(ref capacity, selected.Type, count);

        string typeName = FormatInstallationType(selected.Type);
        return $"{count} {typeName}";
    }

    /// <summary>
    /// Adds 50 to 250 RP to one active, unpaused project of this colony. If there is none, it
    /// grants wealth at four times the multiplier, which is 800 to 4000.
    /// </summary>
    internal static string GrantResearchPoints(
        IWorld world,
        EntityId colonyEntityId,
        EntityId factionEntityId,
        int multiplier,
        double timestamp)
    {
        double amount = multiplier * 50.0;

        ResearchProjectAssignment? activeProject = null;
        EntityId activeProjectEntityId = EntityId.Invalid;

        // The first match is always taken, and each later match replaces it with even odds. With
        // three matching projects, the last is chosen with chance 1/2 and the first two with 1/4
        // each.
        world.ForEach<ResearchProjectAssignment>((entityId, ref project) =>
        {
            if (project.ColonyId != colonyEntityId)
                return;
            if (!project.IsActive || project.IsPaused)
                return;
            if (activeProject == null || Random.Shared.Next(0, 2) == 0)
            {
                activeProject = project;
                activeProjectEntityId = entityId;
            }
        });

        if (activeProject == null)
        {
            // Fallback: grant wealth instead if no active research project
            return GrantWealth(world, factionEntityId, multiplier * 4, timestamp);
        }

        // The progress is written through the entity looked up by id, not through activeProject,
        // which only marks whether a project was found.
        IEntityRef projectEntity = world.GetEntity(activeProjectEntityId);
        if (projectEntity != null)
        {
            ref ResearchProjectAssignment proj = ref projectEntity.Get<ResearchProjectAssignment>();
            proj.ProgressRPFraction += amount;
        }

        return $"{amount} RP";
    }

    /// <summary>
    /// Scans every stockpile component and keeps the first one matching both colony and handle. If
    /// none matches, it creates a new entity starting at zero amount and zero reserve.
    /// </summary>
    private static IEntityRef FindOrCreateStockpile(
        IWorld world,
        EntityId colonyEntityId,
        int resourceHandle)
    {
        EntityId existingId = EntityId.Invalid;

        world.ForEach<ColonyStockpileComponent>((entityId, ref stock) =>
        {
            if (stock.ColonyId == colonyEntityId && stock.ResourceHandle == resourceHandle
                && existingId == EntityId.Invalid)
            {
                existingId = entityId;
            }
        });

        if (existingId != EntityId.Invalid)
            return world.GetEntity(existingId)!;

        IEntityRef newEntity = world.CreateEntity();
        newEntity.Set(new ColonyStockpileComponent
        {
            ColonyId = colonyEntityId,
            ResourceHandle = resourceHandle,
            Amount = 0,
            Reserve = 0,
        });

        return newEntity;
    }

    /// <summary>
    /// Plural display names for the reward text; any other value falls back to the enum name.
    /// </summary>
    private static string FormatInstallationType(InstallationType type) => type switch
    {
        InstallationType.Mine => "Mines",
        InstallationType.ConstructionFactory => "Construction Factories",
        InstallationType.FuelRefinery => "Fuel Refineries",
        InstallationType.MaintenanceFacility => "Maintenance Facilities",
        InstallationType.FinancialCentre => "Financial Centres",
        InstallationType.ResearchFacility => "Research Labs",
        _ => type.ToString(),
    };
}
