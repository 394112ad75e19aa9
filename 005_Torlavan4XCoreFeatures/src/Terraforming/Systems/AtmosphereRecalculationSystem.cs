/*
 * Recalculates a body's atmosphere, temperature and surface state from its linked gas entities.
 * The scheduled Update does no work; the recalculation runs only through the static
 * RecalculateAtmosphere, which TerraformExecutionSystem calls after it writes changed gases back.
 * The method reads the gases into a local list and iterates temperature and freeze status until
 * they settle. It then writes the gases, total pressure, hydro extent and oxygen fraction back to
 * the world.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.Rules;

namespace Torlavan4X.Core.Features.Terraforming.Systems;

[ModSystem(SystemGroup.Colony)]
[RunPhase(SystemRunPhase.BeforeAgents)]
[RunOrder(-250)]
public sealed class AtmosphereRecalculationSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
    }

    public static AtmosphereRecalculationResult RecalculateAtmosphere(IWorld world, IEntityRef bodyEntity)
    {
        // Without an environment nothing is read or written, and the result is 0 iterations, not
        // converged and 0 atm.
        if (!bodyEntity.Has<BodyEnvironmentComponent>())
        {
            return new AtmosphereRecalculationResult(0, false, 0.0);
        }

        // gasEntityIds and gases are filled in the same order, so index i in one matches index i
        // in the other when the gases are written back below.
        var gasEntityIds = new List<EntityId>();
        var gases = new List<GasEntry>();
        world.ForEach<GasEntry, AtmosphereBodyLink>((entityId, ref gas, ref link) =>
        {
            if (link.BodyEntityId != bodyEntity.Id.Id)
            {
                return;
            }

            gasEntityIds.Add(entityId);
            gases.Add(gas);
        });

        // Writes to environment go through this reference, so the temperature and pressure changes
        // land on the body's stored component.
        ref var environment = ref bodyEntity.Get<BodyEnvironmentComponent>();
        // A non-positive albedo is replaced by 1.0 before the hydrosphere adjustment.
        double baseAlbedo = environment.Albedo > 0.0 ? environment.Albedo : 1.0;
        double previousTotal = bodyEntity.Has<AtmosphereComponent>()
            ? bodyEntity.Get<AtmosphereComponent>().TotalPressureAtm
            : environment.AtmosphericPressure;
        bool converged = false;
        int iterations = 0;

        // There are at most five passes. If none settles, the method returns converged false with
        // 5 iterations.
        for (int pass = 0; pass < 5; pass++)
        {
            iterations = pass + 1;
            double totalPressure = AtmosphereRules.ComputeTotalPressure(gases);
            // The albedo uses the SurfaceTemperature from the previous pass, so each pass feeds
            // its temperature into the next one.
            double adjustedAlbedo = HydrosphereRules.ComputeHydrosphereAdjustedAlbedo(
                baseAlbedo,
                environment.HydroExtent,
                environment.SurfaceTemperature);
            TemperatureResult thermal = TemperatureRules.ComputeSurfaceTemperature(
                in environment,
                totalPressure,
                gases,
                adjustedAlbedo);
            environment.GHFactor = thermal.GHFactor;
            environment.AGHFactor = thermal.AGHFactor;
            environment.SurfaceTemperature = thermal.SurfaceTemperature;

            // The reference pressure follows the current total unless that total falls to a
            // twentieth of it or below. For example, with a previous value of 1.0, a total of 0.5
            // replaces it, but 0.04 does not, so 1.0 is still passed to UpdateFrozenStatus.
            if (totalPressure > previousTotal / 20.0)
            {
                previousTotal = totalPressure;
            }

            bool freezeChanged = AtmosphereRules.UpdateFrozenStatus(
                gases,
                environment.SurfaceTemperature,
                previousTotal);
            // Settled means the freeze update changed no flags and left the total pressure within
            // 1e-9 of its value before the update.
            bool stable = Math.Abs(AtmosphereRules.ComputeTotalPressure(gases) - totalPressure) < 1e-9;
            if (!freezeChanged && stable)
            {
                converged = true;
                break;
            }
        }

        double waterPressure = 0.0;
        for (int i = 0; i < gases.Count; i++)
        {
            if (!gases[i].FrozenOut && gases[i].GasId == 5)
            {
                waterPressure += gases[i].PartialPressureAtm;
            }
        }

        if (waterPressure > 0.0)
        {
            // Non-frozen pressure of gas id 5 raises HydroExtent to 100 times that pressure,
            // capped at 100, but never lowers it. For example, 0.3 atm gives 30, and an existing
            // 45 stays 45.
            double mm = Math.Min(100.0, waterPressure * 100.0);
            environment.HydroExtent = Math.Max(environment.HydroExtent, mm);
        }

        for (int i = 0; i < gasEntityIds.Count; i++)
        {
            // Entities that no longer exist are skipped.
            world.GetEntity(gasEntityIds[i])?.Set(gases[i]);
        }

        double totalPressureAtm = AtmosphereRules.ComputeTotalPressure(gases);
        bodyEntity.Set(new AtmosphereComponent
        {
            TotalPressureAtm = totalPressureAtm
        });
        environment.AtmosphericPressure = totalPressureAtm;

        double oxygenPressure = 0.0;
        for (int i = 0; i < gases.Count; i++)
        {
            if (!gases[i].FrozenOut && gases[i].GasId == 10)
            {
                oxygenPressure += gases[i].PartialPressureAtm;
            }
        }

        // Only non-frozen gas id 10 counts. For example, 0.2 atm out of 1.0 atm gives 0.2, and a
        // total of zero gives 0 instead of dividing.
        environment.OxygenFraction = totalPressureAtm > 0.0
            ? oxygenPressure / totalPressureAtm
            : 0.0;

        return new AtmosphereRecalculationResult(iterations, converged, totalPressureAtm);
    }
}
