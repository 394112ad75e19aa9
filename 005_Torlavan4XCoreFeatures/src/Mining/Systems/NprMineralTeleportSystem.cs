/*
 * Keeps the colony stockpiles of each race with an NpcDesignPhilosophyComponent level, mineral by
 * mineral. Each update rebuilds three field dictionaries in order: NPR colonies keyed by the Id
 * part of the body, their stockpile entities by handle, and the largest positive finite amount per
 * race and handle. All maxima are gathered before anything is written, so the overwrite pass and
 * the creation pass both use the amounts as they stood at the start of the update.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Npc;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// NPR only: each frame, sets each owned <see cref="ColonyStockpileComponent"/>.<see cref="ColonyStockpileComponent.Amount"/> to the largest
/// <see cref="ColonyStockpileComponent.Amount"/> currently held for that mineral across that race's colonies, creating missing stockpiles.
/// Other races are unchanged.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunOrder(-40)]
public sealed class NprMineralTeleportSystem : ISystem
{
    /// <summary>
    /// Id part of the body mapped to the Id part of the owner race, for NPR colonies only.
    /// </summary>
    private readonly Dictionary<long, long> _nprColonyRace = new();
    private readonly Dictionary<long, Dictionary<int, EntityId>> _colonyStockByHandle = new();
    /// <summary>
    /// For each race and handle, the largest positive amount seen in this update.
    /// </summary>
    private readonly Dictionary<long, Dictionary<int, double>> _raceMineralMax = new();

    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0)
            return;

        _nprColonyRace.Clear();
        world.ForEach((EntityId bodyId, ref ColonyComponent colony) =>
        {
            IEntityRef? ownerRace = world.GetEntity(colony.OwnerRaceId);
            if (ownerRace != null && ownerRace.Has<NpcDesignPhilosophyComponent>())
                _nprColonyRace[bodyId.Id] = colony.OwnerRaceId.Id;
        });

        // With no NPR colony, the other two dictionaries are left uncleared, but nothing reads
        // them.
        if (_nprColonyRace.Count == 0)
            return;

        _colonyStockByHandle.Clear();
        _raceMineralMax.Clear();

        world.ForEach((EntityId stockEntityId, ref ColonyStockpileComponent stock) =>
        {
            var body = stock.ColonyId.Id;
            if (!_nprColonyRace.TryGetValue(body, out var race))
                return;

            if (!_colonyStockByHandle.TryGetValue(body, out var byH))
            {
                byH = new Dictionary<int, EntityId>();
                _colonyStockByHandle[body] = byH;
            }

            // A duplicate stockpile for the same handle replaces the earlier one here, so only the
            // last one seen is overwritten.
            byH[stock.ResourceHandle] = stockEntityId;

            if (!_raceMineralMax.TryGetValue(race, out var maxByHandle))
            {
                maxByHandle = new Dictionary<int, double>();
                _raceMineralMax[race] = maxByHandle;
            }

            // Non-finite amounts count as 0, and amounts of 0 or less are never recorded, so a
            // mineral that no colony of the race holds gets no maximum and its stockpiles are left
            // unchanged.
            var amt = double.IsFinite(stock.Amount) ? stock.Amount : 0d;
            if (amt <= 0)
                return;

            if (!maxByHandle.TryGetValue(stock.ResourceHandle, out var torch) || amt > torch)
                maxByHandle[stock.ResourceHandle] = amt;
        });

        foreach (var kvp in _colonyStockByHandle)
        {
            var body = kvp.Key;
            var byHandle = kvp.Value;
            // This lookup always succeeds, because only stockpiles of NPR bodies were indexed.
            var race = _nprColonyRace[body];
            if (!_raceMineralMax.TryGetValue(race, out var maxByHandle))
                continue;

            foreach (var pair in byHandle)
            {
                var handle = pair.Key;
                var stockEntityId = pair.Value;
                if (!maxByHandle.TryGetValue(handle, out var targetAmt))
                    continue;
                if (!double.IsFinite(targetAmt) || targetAmt < 0 || targetAmt >= double.MaxValue)
                    continue;

                IEntityRef? stockRef = world.GetEntity(stockEntityId);
                if (stockRef != null && stockRef.Has<ColonyStockpileComponent>())
                    stockRef.Get<ColonyStockpileComponent>().Amount = targetAmt;
            }
        }

        // Example: colony A holds iron 50 and copper 10, and colony B holds iron 120 and no
        // copper; the pass above set both iron stockpiles to 120, and this pass gives B a new
        // copper stockpile of 10.
        foreach (var kvp in _nprColonyRace)
        {
            var body = kvp.Key;
            var race = kvp.Value;
            if (!_raceMineralMax.TryGetValue(race, out var maxByHandle))
                continue;

            // existing is null for a colony with no stockpile at all, so every mineral with a
            // maximum is created for it.
            _colonyStockByHandle.TryGetValue(body, out var existing);
            foreach (var pointer in maxByHandle)
            {
                var handle = pointer.Key;
                var maximum = pointer.Value;
                if (existing != null && existing.ContainsKey(handle))
                    continue;

                IEntityRef stockEntity = world.CreateEntity();
                stockEntity.Set(new ColonyStockpileComponent
                {
                    ColonyId = new EntityId(body, 0),
                    ResourceHandle = handle,
                    Amount = double.IsFinite(maximum) && maximum > 0 ? maximum : 0d,
                    LastAmount = 0d,
                    Reserve = 0d
                });
            }
        }
    }
}
