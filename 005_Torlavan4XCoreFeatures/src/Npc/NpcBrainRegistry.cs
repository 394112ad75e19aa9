/*
 * Keeps one brain per generic type T; registering again under the same T replaces the earlier one,
 * and Get returns null when none is stored.
 */
using System;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>Registry of NPC brain implementations keyed by type. Not thread-safe.</summary>
public sealed class NpcBrainRegistry : INpcBrainRegistry
{
    private readonly Dictionary<Type, object> _brains = new();

    public void Register<T>(T brain) where T : class
    {
        ArgumentNullException.ThrowIfNull(brain);
        _brains[typeof(T)] = brain;
    }

    public T? Get<T>() where T : class
        => _brains.TryGetValue(typeof(T), out var obj) ? obj as T : null;
}
