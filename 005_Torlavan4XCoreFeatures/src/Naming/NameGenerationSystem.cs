/*
 * Names are taken from the profile's theme after blank entries are dropped and the rest trimmed.
 * Entity ids are collected in one walk and named in a second loop, so no component is added while
 * the world is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Naming;

/// <summary>
/// Gives every entity that carries a <see cref="NamingProfileComponent"/> but no custom name a
/// name from its profile's theme: the next one in theme order when the profile is sequential,
/// otherwise a random one.
/// </summary>
[ModSystem(group: SystemGroup.Simulation)]
public sealed class NameGenerationSystem : ISystem
{
    private readonly IGameRegistry _registry;

    public NameGenerationSystem(IGameRegistry registry)
    {
        _registry = registry;
    }

    public void Update(IWorld world, GameTime time)
    {
        var unnamed = new List<EntityId>();
        world.ForEach((EntityId id, ref NamingProfileComponent _) =>
        {
            if (NamingService.ResolveName(world, id).Length == 0)
                unnamed.Add(id);
        });

        foreach (var id in unnamed)
        {
            var entity = world.GetEntity(id);
            if (entity is null)
                continue;

            // Held by ref so the advanced NextIndex is written back into the stored profile.
            ref var profile = ref entity.Get<NamingProfileComponent>();
            var names = NamingThemeRegistry.GetThemeNames(_registry, profile.ThemeHandle)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .ToArray();
            // With no usable names the entity stays unnamed and is tried again on the next update.
            if (names.Length == 0)
                continue;

            string name;
            if (profile.UseSequential)
            {
                // The double modulo keeps the index in range even for a negative NextIndex: with 4
                // names, -1 gives 3, and 9 gives 1 and stores 2.
                var index = ((profile.NextIndex % names.Length) + names.Length) % names.Length;
                profile.NextIndex = index + 1;
                name = names[index];
            }
            else
            {
                name = names[Random.Shared.Next(names.Length)];
            }

            // A custom name makes ResolveName non-empty, so this entity is not picked again.
            entity.Set(new CustomNameComponent { CustomName = name });
        }
    }
}
