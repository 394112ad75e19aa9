/*
 * On each simulation step, walks ground formations that sit on a population and are not aboard a
 * ship. Attacking frontline formations have every element's fortification reset to 1, and
 * defending frontline ones grow it at a daily rate scaled to the elapsed time. Other positions are
 * left alone. For each formation, elements are found by scanning all element entities.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

/// <summary>
/// Applies formation-level fortification growth to defending formations and
/// resets the fortification of attacking formations.
/// </summary>
[ModSystem(SystemGroup.CoreGameplay)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(-77)]
public sealed class GroundFortificationSystem : ISystem
{
	private const double SecondsPerDay = 86400d;

	/// <summary>
	/// Updates fortification for every ground formation stationed on a population.
	/// </summary>
	public void Update(IWorld world, GameTime time)
	{
		if (time.DeltaTime <= 0d)
		{
			return;
		}

		world.ForEach((EntityId formationEntityId, ref GroundFormation formation) =>
		{
			// A PopulationId of zero or less means the formation is on no population, and a set
			// ShipEntityId means it is embarked; either one skips it.
			if (formation.PopulationId <= 0 || formation.ShipEntityId != EntityId.Invalid)
			{
				return;
			}

			if (formation.FieldPosition == GroundFieldPosition.FrontlineAttack)
			{
				world.ForEach((EntityId _, ref GroundFormationElement element) =>
				{
					if (element.FormationEntityId == formationEntityId)
					{
						element.FortificationLevel = 1f;
					}
				});
				return;
			}

			if (formation.FieldPosition != GroundFieldPosition.FrontlineDefence)
			{
				return;
			}

			GroundTerrainTypeDefinition terrain = GroundCombatSupport.ResolveTerrain(world, formation.PopulationId);
			float leaderBonus = GroundCombatSupport.ResolveLeaderBonus(
				world,
				new EntityId(formation.PopulationId, 0),
				33);
			// The daily growth is 0.2 × terrain modifier × leader bonus, with the bonus floored at
			// 0.5. For example, a modifier of 1, a bonus of 1 and one hour (3600 s) gives 0.2 ×
			// 3600 / 86400 ≈ 0.0083.
			float deltaFortification =
				(float)(0.2d * terrain.FortificationModifier * Math.Max(0.5f, leaderBonus) *
				        time.DeltaTime / SecondsPerDay);

			world.ForEach((EntityId _, ref GroundFormationElement element) =>
			{
				if (element.FormationEntityId != formationEntityId || element.UnitCount <= 0)
				{
					return;
				}

				IEntityRef? unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
				if (unitClassEntity == null || !unitClassEntity.Has<GroundUnitClassDef>())
				{
					return;
				}

				GroundUnitClassDef unitClass = unitClassEntity.Get<GroundUnitClassDef>();
				// Clamped to between 1 and max(1, MaxSelfFort), so a class with MaxSelfFort of 1
				// or less stays at 1.
				element.FortificationLevel = Math.Clamp(
					element.FortificationLevel + deltaFortification,
					1f,
					Math.Max(1f, unitClass.MaxSelfFort));
			});
		});
	}
}
