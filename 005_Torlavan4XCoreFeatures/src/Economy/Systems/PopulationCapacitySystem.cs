using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Economy.Systems;

/// <summary>
/// Recalculates <see cref="ColonyCostComponent.PopulationCapacity"/> on every colony from the diameter of its body
/// and its <see cref="ColonyCostComponent.ColonyCost"/>. Runs once per tick.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PreSimulation)]
[RunOrder(-250)]
public sealed class PopulationCapacitySystem : ISystem
{
	/// <summary>
	/// Reused across ticks so the per-tick collection does not allocate; cleared at the start of
	/// each Update.
	/// </summary>
	private readonly List<(EntityId Id, ColonyCostComponent Comp)> _pendingUpdates = [];

	/// <summary>
	/// Execute the fixed-step simulation update for this system.
	/// </summary>
	/// <param name="world">The ECS world containing all entities, archetypes and components.</param>
	/// <param name="time">The current game time information for this frame.</param>
	public void Update(IWorld world, GameTime time)
	{
		_pendingUpdates.Clear();

		// Writes are deferred to the second loop so components are not set on entities while
		// ForEach is iterating them.
		world.ForEach<ColonyComponent>((Torlavan.Api.EntityId colonyId, ref ColonyComponent colony) =>
		{
			IEntityRef? colonyEntity = world.GetEntity(colonyId);
			if (colonyEntity == null) { return; }

			IEntityRef? bodyEntity = PopulationGrowthRules.ResolveColonyBody(world, colonyEntity);
			double diameterInKm = ResolveDiameterInKm(bodyEntity);

			// A colony without ColonyCostComponent starts from default values and gains the
			// component when the pending update is applied.
			ColonyCostComponent comp = colonyEntity.Has<ColonyCostComponent>()
				? colonyEntity.Get<ColonyCostComponent>()
				: default;

			comp.PopulationCapacity = PopulationGrowthRules.ComputePopulationCapacity(diameterInKm, comp.ColonyCost);
			_pendingUpdates.Add((colonyId, comp));
		});

		for (int i = 0; i < _pendingUpdates.Count; i++)
		{
			(EntityId targetId, ColonyCostComponent comp) = _pendingUpdates[i];
			// The entity may have been removed since it was queued; a null reference skips the
			// write.
			world.GetEntity(targetId)?.Set(comp);
		}
	}

	private static double ResolveDiameterInKm(IEntityRef? bodyEntity)
	{
		// Diameter 0 is the fallback for a missing body or one with neither dimensions nor
		// celestial data.
		if (bodyEntity == null) { return 0.0; }
		if (bodyEntity.Has<DimensionsComponent>()) { return Math.Max(0.0, bodyEntity.Get<DimensionsComponent>().DiameterInKm); }
		// Only reached when DimensionsComponent is absent. Radius 3,000 gives diameter 6,000;
		// negative values clamp to 0.
		if (bodyEntity.Has<CelestialBodyComponent>()) { return Math.Max(0.0, bodyEntity.Get<CelestialBodyComponent>().Radius * 2.0); }
		return 0.0;
	}
}
