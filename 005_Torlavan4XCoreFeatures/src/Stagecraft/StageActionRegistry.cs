/*
 * Maps trimmed, case-sensitive verbs to stage actions and rejects blank or duplicate verbs at
 * registration. A parallel list keeps registration order for All. Lookups trim the requested verb
 * the same way, so "move " finds an action registered as "move". Clear empties both collections
 * together.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft;

public sealed class StageActionRegistry : IStageActionRegistry
{
    private readonly Dictionary<string, IStageAction> _byVerb = new(StringComparer.Ordinal);
    private readonly List<IStageAction> _ordered = new();

    public void Register(IStageAction action)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));
        if (string.IsNullOrWhiteSpace(action.Verb))
            throw new ArgumentException($"Stage action has an empty verb name.", nameof(action));
        var verb = action.Verb.Trim();
        if (_byVerb.ContainsKey(verb))
            throw new InvalidOperationException($"A Stagecraft verb '{verb}' is already registered.");
        _byVerb[verb] = action;
        _ordered.Add(action);
    }

    public bool TryGet(string verb, out IStageAction action)
    {
        if (string.IsNullOrWhiteSpace(verb))
        {
            action = null!;
            return false;
        }
        return _byVerb.TryGetValue(verb.Trim(), out action!);
    }

    /// <summary>
    /// Returns the live internal list, so later Register or Clear calls show through it.
    /// </summary>
    public IReadOnlyList<IStageAction> All() => _ordered;

    public void Clear()
    {
        _byVerb.Clear();
        _ordered.Clear();
    }
}
