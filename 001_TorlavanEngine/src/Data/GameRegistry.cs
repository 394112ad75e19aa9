/*
 * Keeps one registry per item type, created on first request and keyed by the item's Type, and can
 * search IDs across all of them. Each registry stores items in a concurrent dictionary under a
 * normalized ID. It also keeps those IDs in insertion order in a locked list, which backs
 * GetAllIds and GetIndex. Lookup, removal and index queries try several spellings of the requested
 * ID in turn through GetCandidateIds, so dotted, bare or namespaced forms reach the same stored
 * key.
 */
using Torlavan.Api.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Torlavan.Engine.Data;

public class GameRegistry : IGameRegistry
{
    /// <summary>
    /// Maps an item type to its Registry&lt;T&gt;, held as object because the item types differ.
    /// Get&lt;T&gt; is the only writer, so the cast back always matches T.
    /// </summary>
    private readonly ConcurrentDictionary<Type, object> _registries = new();

    /// <summary>
    /// Returns up to maxResults IDs that contain the trimmed term, ignoring case; a blank term or a
    /// non-positive limit gives an empty list. The scan stops at the limit, so the result is the
    /// first matches in dictionary enumeration order, sorted afterwards. E.g. term " sol " with
    /// limit 2 over "x:solar", "Core:Sol" and "a:b" yields ["Core:Sol", "x:solar"].
    /// </summary>
    public IReadOnlyList<string> SearchIds(string term, int maxResults = 50)
    {
        if (string.IsNullOrWhiteSpace(term) || maxResults <= 0)
        {
            return Array.Empty<string>();
        }

        var normalizedTerm = term.Trim();
        var results = new List<string>();

        foreach (var registry in _registries.Values)
        {
            // The registries are held as object, so GetAllIds is found by reflection. An object
            // without it, or one returning something not enumerable, is skipped.
            var getAllIdsMethod = registry.GetType().GetMethod("GetAllIds", BindingFlags.Public | BindingFlags.Instance);
            if (getAllIdsMethod == null)
            {
                continue;
            }

            if (getAllIdsMethod.Invoke(registry, null) is not System.Collections.IEnumerable idsEnumerable)
            {
                continue;
            }

            foreach (var idObj in idsEnumerable)
            {
                var id = idObj as string;
                if (string.IsNullOrWhiteSpace(id) || !id.Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                results.Add(id);
                if (results.Count >= maxResults)
                {
                    return results
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
        }

        return results
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IRegistry<T> Get<T>() where T : IRegistryItem
    {
        // GetOrAdd creates the registry on the first request for T, and concurrent first calls
        // still share the single instance that gets stored.
        return (IRegistry<T>)_registries.GetOrAdd(typeof(T), _ => new Registry<T>());
    }

    private class Registry<T> : IRegistry<T> where T : IRegistryItem
    {
        private readonly ConcurrentDictionary<string, T> _items = new();
        private readonly List<string> _orderedIds = new();
        /// <summary>
        /// Looked up once per closed type T. It is null when T has no public Id property, and then
        /// TrySetId does nothing.
        /// </summary>
        private static readonly PropertyInfo? IdProperty = typeof(T).GetProperty("Id");

        /// <summary>
        /// Yields lookup keys in priority order: the ID as given, its namespace:id form when it is
        /// dotted, its normalized form, then namespace.id, skipping duplicates of earlier keys. A
        /// bare ID is read as one in the Core namespace, the DataLoader's default, so "foo" also
        /// finds "Core:foo".
        /// </summary>
        private static IEnumerable<string> GetCandidateIds(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                yield break;
            }

            yield return id;

            // A dotted id without ':' is the legacy spelling of namespace:id, e.g.
            // "p4x.sol_system" for "p4x:sol_system".
            var dot = id.IndexOf('.');
            // Only the first dot splits, so "a.b.c" becomes "a", the separator, then "b.c". A
            // leading dot at index 0 produces no extra form.
            if (dot > 0 && id.IndexOf(NamespacedIdentifier.Separator) < 0)
            {
                yield return id[..dot] + NamespacedIdentifier.Separator + id[(dot + 1)..];
            }

            NamespacedIdentifier parsed = default;
            // When the ID cannot be parsed, or parses without a namespace, only the raw and dotted
            // forms are tried.
            if (!NamespacedIdentifier.TryParse(id, out parsed, "Core") || !parsed.HasNamespace)
            {
                yield break;
            }

            var normalized = parsed.ToString(true);
            if (!string.Equals(normalized, id, StringComparison.Ordinal))
            {
                yield return normalized;
            }

            var unqualified = parsed.Namespace + "." + parsed.Id;
            if (!string.Equals(unqualified, id, StringComparison.Ordinal) && !string.Equals(unqualified, normalized, StringComparison.Ordinal))
            {
                yield return unqualified;
            }
        }

        private static string NormalizeStorageId(string id)
        {
            // Unlike GetCandidateIds, no default namespace is passed here. An ID that fails to
            // parse is stored unchanged.
            if (!NamespacedIdentifier.TryParse(id, out var parsed, null))
            {
                return id;
            }

            return parsed.ToString(true);
        }

        /// <summary>
        /// Rewrites the item's own Id to match its storage key. When the property is missing or
        /// read-only, or its setter throws, the item keeps its old Id but is still stored under the
        /// normalized key.
        /// </summary>
        private static void TrySetId(T item, string id)
        {
            if (IdProperty == null || !IdProperty.CanWrite)
            {
                return;
            }

            try
            {
                IdProperty.SetValue(item, id);
            }
            catch
            {
                // Keep registry behavior intact even for immutable item types.
            }
        }

        public T Get(string id)
        {
            foreach (var key in GetCandidateIds(id))
            {
                if (_items.TryGetValue(key, out var item))
                {
                    return item;
                }
            }

            throw new KeyNotFoundException($"Registry item '{id}' not found.");
        }

        public bool TryGet(string id, out T item)
        {
            foreach (var key in GetCandidateIds(id))
            {
                if (_items.TryGetValue(key, out item))
                {
                    return true;
                }
            }

            item = default!;
            return false;
        }

        public IEnumerable<T> GetAll()
        {
            return _items.Values;
        }

        public IEnumerable<string> GetAllIds()
        {
            // Returns a copy taken under the lock, so later additions or removals are not seen.
            lock (_orderedIds)
            {
                return _orderedIds.ToArray();
            }
        }

        public void Add(T item)
        {
            var normalizedId = NormalizeStorageId(item.Id);
            if (!string.Equals(normalizedId, item.Id, StringComparison.Ordinal))
            {
                TrySetId(item, normalizedId);
            }

            // The duplicate check uses the normalized key, so two spellings that normalize alike
            // collide. The ID joins the ordered list only after TryAdd succeeds.
            if (!_items.TryAdd(normalizedId, item))
            {
                throw new InvalidOperationException($"Duplicate registry item of type {typeof(T).Name} with ID '{normalizedId}'.");
            }

            lock (_orderedIds)
            {
                _orderedIds.Add(normalizedId);
            }
        }

        public bool Remove(string id)
        {
            foreach (var key in GetCandidateIds(id))
            {
                if (_items.TryRemove(key, out _))
                {
                    lock (_orderedIds)
                    {
                        // Removing from the list shifts later IDs down, so indices that GetIndex
                        // returned earlier no longer match.
                        _orderedIds.Remove(key);
                    }
                    return true;
                }
            }

            return false;
        }

        public void Update(T item)
        {
            var normalizedId = NormalizeStorageId(item.Id);
            if (!string.Equals(normalizedId, item.Id, StringComparison.Ordinal))
            {
                TrySetId(item, normalizedId);
            }

            // An existing key keeps its original position in the order; only a new key is
            // appended.
            if (!_items.ContainsKey(normalizedId))
            {
                lock (_orderedIds)
                {
                    _orderedIds.Add(normalizedId);
                }
            }
            _items[normalizedId] = item;
        }

        public int GetIndex(string id)
        {
            lock (_orderedIds)
            {
                // The lock is held across all candidate lookups, so the list cannot change between
                // them. The result is the position in insertion order, or -1.
                foreach (var key in GetCandidateIds(id))
                {
                    var index = _orderedIds.IndexOf(key);
                    if (index >= 0)
                    {
                        return index;
                    }
                }

                return -1;
            }
        }
    }
}
