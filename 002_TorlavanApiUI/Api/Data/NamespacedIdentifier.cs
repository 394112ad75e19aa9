namespace Torlavan.Api.Data;

/// <summary>
/// A registry id with an optional namespace, written <c>namespace:id</c> (e.g. <c>Core:Duranium</c>).
/// </summary>
public readonly record struct NamespacedIdentifier(string? Namespace, string Id)
{
    public const char Separator = ':';

    public bool HasNamespace => !string.IsNullOrEmpty(Namespace);

    /// <summary>
    /// Reads <c>namespace:id</c> or a bare id; a bare id takes <paramref name="defaultNamespace"/>.
    /// False for a blank text or an empty namespace or id part.
    /// </summary>
    public static bool TryParse(string? text, out NamespacedIdentifier identifier, string? defaultNamespace = null)
    {
        identifier = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        var separator = trimmed.IndexOf(Separator);
        if (separator < 0)
        {
            identifier = new NamespacedIdentifier(string.IsNullOrWhiteSpace(defaultNamespace) ? null : defaultNamespace.Trim(), trimmed);
            return true;
        }

        var ns = trimmed[..separator].Trim();
        var id = trimmed[(separator + 1)..].Trim();
        if (ns.Length == 0 || id.Length == 0)
        {
            return false;
        }

        identifier = new NamespacedIdentifier(ns, id);
        return true;
    }

    /// <exception cref="FormatException">The text is not an identifier.</exception>
    public static NamespacedIdentifier Parse(string text, string? defaultNamespace = null)
        => TryParse(text, out var identifier, defaultNamespace)
            ? identifier
            : throw new FormatException($"'{text}' is not a namespaced identifier.");

    /// <summary><c>namespace:id</c> when a namespace is present and asked for, else the id.</summary>
    public string ToString(bool includeNamespaceWhenPresent)
        => includeNamespaceWhenPresent && HasNamespace ? $"{Namespace}{Separator}{Id}" : Id;

    public override string ToString() => ToString(true);
}
