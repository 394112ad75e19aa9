namespace Torlavan.Api.Data;

/// <summary>
/// The game's data registries, one per item type.
/// </summary>
public interface IGameRegistry
{
    /// <summary>The registry of <typeparamref name="T"/>, created empty on first request.</summary>
    IRegistry<T> Get<T>() where T : IRegistryItem;

    /// <summary>Ids of every registry containing <paramref name="term"/>, ignoring case.</summary>
    IReadOnlyList<string> SearchIds(string term, int maxResults = 50);
}

/// <summary>
/// The items of one type, keyed by their namespaced id. An id is looked up as given, in its
/// normalized <c>namespace:id</c> form and in the legacy <c>namespace.id</c> form.
/// </summary>
public interface IRegistry<T> where T : IRegistryItem
{
    /// <exception cref="KeyNotFoundException">No item has this id.</exception>
    T Get(string id);

    bool TryGet(string id, out T item);

    IEnumerable<T> GetAll();

    /// <summary>The stored ids in insertion order.</summary>
    IEnumerable<string> GetAllIds();

    void Add(T item);

    bool Remove(string id);

    /// <summary>Adds the item or replaces the one with its id.</summary>
    void Update(T item);

    /// <summary>The insertion position of the item, used as its handle; -1 when absent.</summary>
    int GetIndex(string id);

    /// <summary>
    /// Like <see cref="TryGet(string, out T)"/>; an id that is not found and names no namespace is
    /// looked up again in <paramref name="defaultNamespace"/>.
    /// </summary>
    bool TryGet(string id, string defaultNamespace, out T item)
        => TryGet(id, out item)
           || (NamespacedIdentifier.TryParse(id, out var parsed) && !parsed.HasNamespace
               && TryGet(NamespacedIdentifier.Parse(id, defaultNamespace).ToString(true), out item));

    /// <summary>
    /// Like <see cref="GetIndex(string)"/>; an id that is not found and names no namespace is
    /// looked up again in <paramref name="defaultNamespace"/>.
    /// </summary>
    int GetIndex(string id, string defaultNamespace)
    {
        var index = GetIndex(id);
        if (index < 0 && NamespacedIdentifier.TryParse(id, out var parsed) && !parsed.HasNamespace)
        {
            index = GetIndex(NamespacedIdentifier.Parse(id, defaultNamespace).ToString(true));
        }

        return index;
    }
}

/// <summary>
/// An item a registry holds: its id and the other ids it is found under.
/// </summary>
public interface IRegistryItem
{
    string Id { get; set; }

    string[] Aliases { get; set; }
}
