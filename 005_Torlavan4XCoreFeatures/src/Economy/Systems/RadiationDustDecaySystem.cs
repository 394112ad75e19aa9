using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.Rules;
using Torlavan4X.Core.Features.Terraforming.Systems;

namespace Torlavan4X.Core.Features.Economy.Systems
{
	/// <summary>
	/// Decays BodyEnvironmentComponent.RadiationLevel and DustLevel each tick, time-scaled against GameTime.
	/// When AtmosphereComponent is present, surface temperature recalculation is left to AtmosphereRecalculationSystem.
	/// Legacy fallback: recomputes directly via TemperatureRules.
	/// </summary>
	[ModSystem(SystemGroup.Simulation)]
	[RunPhase(SystemRunPhase.PreSimulation)]
	[RunOrder(-105)]
	public sealed class RadiationDustDecaySystem : ISystem
	{
		/// <summary>
		/// Base proportional radiation decay rate per year, added to the body's annual terraform capacity.
		/// </summary>
		public const double RadiationBaseDecayRate = 0.1;

		/// <summary>
		/// Floor on radiation decay, per year.
		/// </summary>
		public const double RadiationMinDecayRate = 100;

		/// <summary>
		/// Fixed dust decay rate, per year. Dust has no terraform interaction.
		/// </summary>
		public const double DustDecayRate = 250;

		/// <summary>
		/// DustChanged here carries only whether AtmosphereRecalculationSystem must be invoked
		/// after the write, not every dust change.
		/// </summary>
		private readonly List<(EntityId Id, BodyEnvironmentComponent Env, bool DustChanged)> _pendingUpdates = [];

		/// <summary>
		/// Execute the fixed-step simulation update for this system.
		/// Applies exponential-linear decay to RadiationLevel and DustLevel, using TerraformRateComponent for radiation.
		/// </summary>
		public void Update(IWorld world, GameTime time)
		{
			if (time.DeltaTime <= 0)
			{
				return;
			}

			// One day of 86,400 s gives 86,400 / 31,536,000 ≈ 0.00274 years.
			double yearsElapsed = time.DeltaTime / WealthGenerationSystem.SecondsPerYear;
			if (yearsElapsed <= 0)
			{
				return;
			}
			_pendingUpdates.Clear();

			world.ForEach((Torlavan.Api.EntityId bodyId, ref BodyEnvironmentComponent environment) =>
			{
				BodyEnvironmentComponent previous = environment;
				IEntityRef? bodyEntity = world.GetEntity(bodyId);
				bool environmentChanged = false;
				bool dustChanged = false;

				if (previous.RadiationLevel > 0)
				{
					double avgTerraformCapacity = bodyEntity != null && bodyEntity.Has<TerraformRateComponent>()
						? Math.Max(0, bodyEntity.Get<TerraformRateComponent>().AnnualCapacityAtm)
						: 0;
					// Proportional decay with a floor. Radiation 500 with capacity 0: 500 × 0.1 =
					// 50, which is raised to 100 per year. Radiation 5,000: 500 per year.
					double decayPerYear = Math.Max(
						previous.RadiationLevel * (avgTerraformCapacity + RadiationBaseDecayRate),
						RadiationMinDecayRate);
					double decay = decayPerYear * yearsElapsed;
					// Clamped so a large step cannot drive radiation negative.
					double radiationLevel = Math.Max(0, previous.RadiationLevel - decay);
					// Flags only changes larger than double.Epsilon, so bodies whose levels did
					// not move are not written back.
					environmentChanged |= Math.Abs(radiationLevel - previous.RadiationLevel) > double.Epsilon;
					previous.RadiationLevel = radiationLevel;
				}

				if (previous.DustLevel > 0)
				{
					// Linear decay: dust 1,000 loses 250 per year and reaches 0 after four years.
					double dustLevel = Math.Max(0, previous.DustLevel - DustDecayRate * yearsElapsed);
					dustChanged = Math.Abs(dustLevel - previous.DustLevel) > double.Epsilon;
					environmentChanged |= dustChanged;
					previous.DustLevel = dustLevel;

					if (dustChanged)
					{
						// Only recompute temperature directly when AtmosphereComponent is absent.
						// When present, AtmosphereRecalculationSystem owns surface temperature recalculation.
						if (bodyEntity == null || !bodyEntity.Has<AtmosphereComponent>())
						{
							// Temperature is recalculated from the updated dust level, so this
							// must follow the assignment to DustLevel.
							previous = RecalculateLegacyTemperature(in previous);
						}
					}
				}

				// Bodies with no change are not queued, so Set is not called for them.
				if (!environmentChanged)
				{
					return;
				}

				// When dust changed and AtmosphereComponent is present, queue for AtmosphereRecalculationSystem.
				bool queueAtmosphereRecalc = dustChanged && bodyEntity != null && bodyEntity.Has<AtmosphereComponent>();
				_pendingUpdates.Add((bodyId, previous, queueAtmosphereRecalc));
			});

			for (int i = 0; i < _pendingUpdates.Count; i++)
			{
				// Applied after ForEach completes, for the same reason as the queued writes in the
				// capacity system.
				var (bodyId, env, needsAtmosphereRecalc) = _pendingUpdates[i];
				IEntityRef? bodyEntity = world.GetEntity(bodyId);
				if (bodyEntity == null) { continue; }
				bodyEntity.Set(env);
				if (needsAtmosphereRecalc)
				{
					// Runs after Set so the recalculation reads the decayed dust level.
					AtmosphereRecalculationSystem.RecalculateAtmosphere(world, bodyEntity);
				}
			}
		}

		/// <summary>
		/// Legacy fallback: recomputes body surface temperature when no AtmosphereComponent is present.
		/// </summary>
		private static BodyEnvironmentComponent RecalculateLegacyTemperature(in BodyEnvironmentComponent environment)
		{
			BodyEnvironmentComponent updated = environment;
			TemperatureResult temp = TemperatureRules.ComputeSurfaceTemperature(
				in environment,
				environment.AtmosphericPressure,
				Array.Empty<GasEntry>(),
				environment.Albedo > 0 ? environment.Albedo : 1.0);
			updated.SurfaceTemperature = temp.SurfaceTemperature;
			updated.GHFactor = temp.GHFactor;
			updated.AGHFactor = temp.AGHFactor;
			return updated;
		}
	}
}
