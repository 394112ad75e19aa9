using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.Rules;

namespace Torlavan4X.Core.Features.Terraforming;

/// <summary>
/// Edits a body's atmosphere directly (scenario setup and Space Master tools). Each gas is its own
/// entity, linked to the body by AtmosphereBodyLink; the body's AtmosphereComponent holds the total
/// pressure.
/// </summary>
public static class AtmosphereUtility
{
    /// <summary>
    /// Drops every gas of the body and gives it exactly the gases given, then recalculates the
    /// total pressure and the percentages.
    /// </summary>
    public static void ReplaceAtmosphere(IWorld world, IEntityRef body, IEnumerable<GasEntry> gases)
    {
        foreach (var gasEntityId in CollectGasEntities(world, body.Id))
        {
            world.DestroyEntity(gasEntityId);
        }

        foreach (var gas in gases)
        {
            CreateGasEntity(world, body.Id, gas);
        }

        RecalculateTotalPressure(world, body.Id);
    }

    /// <summary>
    /// Replaces the body's entry of the same gas, or adds the gas when the body has none of it.
    /// </summary>
    public static void UpsertGasEntry(IWorld world, IEntityRef body, GasEntry entry)
    {
        EntityId existing = EntityId.Invalid;
        world.ForEach<GasEntry, AtmosphereBodyLink>((EntityId gasEntityId, ref GasEntry gas, ref AtmosphereBodyLink link) =>
        {
            if (existing == EntityId.Invalid && link.BodyEntityId == body.Id.Id && gas.GasId == entry.GasId)
            {
                existing = gasEntityId;
            }
        });

        if (existing != EntityId.Invalid)
        {
            world.GetEntity(existing)?.Set(entry);
        }
        else
        {
            CreateGasEntity(world, body.Id, entry);
        }
    }

    /// <summary>
    /// Sets the body's total pressure to the sum of its unfrozen gases and each gas's percentage to
    /// its share of that total.
    /// </summary>
    public static void RecalculateTotalPressure(IWorld world, EntityId bodyId)
    {
        var gasEntityIds = CollectGasEntities(world, bodyId);
        var gases = new List<GasEntry>(gasEntityIds.Count);
        foreach (var gasEntityId in gasEntityIds)
        {
            gases.Add(world.GetEntity(gasEntityId)!.Get<GasEntry>());
        }

        AtmosphereRules.RecomputePercentages(gases);
        for (int i = 0; i < gases.Count; i++)
        {
            world.GetEntity(gasEntityIds[i])!.Set(gases[i]);
        }

        IEntityRef? body = world.GetEntity(bodyId);
        if (body is null)
        {
            return;
        }

        var atmosphere = body.Has<AtmosphereComponent>() ? body.Get<AtmosphereComponent>() : default;
        atmosphere.TotalPressureAtm = AtmosphereRules.ComputeTotalPressure(gases);
        body.Set(atmosphere);
    }

    private static List<EntityId> CollectGasEntities(IWorld world, EntityId bodyId)
    {
        // Collected before any change, so no entity is created or destroyed during the walk.
        var gasEntityIds = new List<EntityId>();
        world.ForEach<GasEntry, AtmosphereBodyLink>((EntityId gasEntityId, ref GasEntry _, ref AtmosphereBodyLink link) =>
        {
            if (link.BodyEntityId == bodyId.Id)
            {
                gasEntityIds.Add(gasEntityId);
            }
        });
        return gasEntityIds;
    }

    private static void CreateGasEntity(IWorld world, EntityId bodyId, GasEntry gas)
    {
        IEntityRef gasEntity = world.CreateEntity();
        gasEntity.Set(new AtmosphereBodyLink { BodyEntityId = bodyId.Id });
        gasEntity.Set(gas);
    }
}
