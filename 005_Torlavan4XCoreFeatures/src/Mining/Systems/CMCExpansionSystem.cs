using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// Annually gives every race with ≥1 CMC colony a 1 / (CmcColonies × 100)
/// chance to expand by one. New CMCs are added to an existing CMC colony of
/// that race and token quantities are not changed. Per-race total
/// saturates at the 400 cap. Runs every 31,557,600 simulated seconds.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.LateLogicComponents)]
[RunOrder(-49)]
public sealed class CMCExpansionSystem : ISystem
{
    private const double SecondsPerYear = 31_557_600.0;
    internal const int ExpansionCap = 400;

    private readonly Func<double> _nextDouble;
    private double _yearAccumulator;
    private bool _enabled = true;

    public CMCExpansionSystem(Func<double>? nextDouble = null)
    {
        // A supplied delegate replaces the shared generator, so the rolls can be made repeatable.
        _nextDouble = nextDouble ?? System.Random.Shared.NextDouble;
        _yearAccumulator = 0.0;
    }

    public void Update(IWorld world, GameTime time)
    {
        // A disabled system or a zero or negative delta leaves the accumulator unchanged.
        if (!_enabled || time.DeltaTime <= 0.0)
            return;

        _yearAccumulator += time.DeltaTime;
        // A loop rather than an if, so a single large delta covering several years runs one
        // expansion per year. The leftover seconds carry into the next update.
        while (_yearAccumulator >= SecondsPerYear)
        {
            _yearAccumulator -= SecondsPerYear;
            ProcessAnnualExpansion(world);
        }
    }

    internal void ProcessAnnualExpansion(IWorld world)
    {
        // Snapshot the race ids first so that the per-race work runs after
        // the race iteration has finished.
        var races = new List<EntityId>();
        world.ForEach<RaceComponent>((EntityId id, ref RaceComponent _) => races.Add(id));

        foreach (var raceId in races)
            TryExpandForRace(world, raceId);
    }

    private void TryExpandForRace(IWorld world, EntityId raceId)
    {
        var totalCMCs = 0;
        var cmcColonies = new List<EntityId>();

        world.ForEach<ColonyComponent, ColonyIndustryCapacityComponent, CmcColonyTag>(
            (EntityId colonyId,
             ref ColonyComponent colony,
             ref ColonyIndustryCapacityComponent cap,
             ref CmcColonyTag _) =>
            {
                if (colony.OwnerRaceId != raceId) return;
                totalCMCs += cap.CivilianMiningComplexCount;
                // Tagged colonies with zero CMCs add nothing to the total and are never chosen as
                // hosts.
                if (cap.CivilianMiningComplexCount > 0)
                    cmcColonies.Add(colonyId);
            });

        // There must be a host colony and room under the cap before any roll is made.
        if (cmcColonies.Count == 0 || totalCMCs >= ExpansionCap)
            return;

        // 1 / (CmcColonies × 100); CmcColonies ≥ 1 since the list is non-empty.
        var chance = 1.0 / (cmcColonies.Count * 100.0);
        // The roll passes only when the draw is below the chance. With 4 CMC colonies the chance
        // is 1 / 400 = 0.0025, so more colonies means a lower yearly chance.
        if (_nextDouble() >= chance)
            return;

        // The modulo keeps the index in range even if the delegate returns 1.0. With 3 colonies, a
        // draw of 0.7 picks index 2.
        var pick = (int)(_nextDouble() * cmcColonies.Count) % cmcColonies.Count;
        var hostId = cmcColonies[pick];

        var hostEntity = world.GetEntity(hostId);
        if (hostEntity is null || !hostEntity.Has<ColonyIndustryCapacityComponent>())
            return;

        ref var hostCap = ref hostEntity.Get<ColonyIndustryCapacityComponent>();
        if (totalCMCs >= ExpansionCap)
            return;

        hostCap.CivilianMiningComplexCount++;
        hostEntity.Set(hostCap);
    }
}
