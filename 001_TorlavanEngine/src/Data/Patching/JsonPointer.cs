/*
 * Parses a slash-separated pointer string into unescaped tokens and walks a JsonNode tree with
 * them. TryResolve follows every token to the target node. TryResolveParent stops one token short
 * and returns the container plus the final token, so callers can insert into or delete from a slot
 * that may not exist yet. Both walks return false instead of throwing on a missing key, a JSON
 * null, a scalar in the middle of the path or a bad array index. TryParseArrayIndex is shared with
 * the patch code, so array tokens follow the same rules while walking and while editing.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Torlavan.Engine.Data.Patching;

/// <summary>
/// RFC 6901 JSON Pointer — https://datatracker.ietf.org/doc/html/rfc6901
/// </summary>
public readonly struct JsonPointer
{
    /// <summary>
    /// Tokens are stored already unescaped, and an empty array stands for the whole document.
    /// </summary>
    private readonly string[] _tokens;

    private JsonPointer(string[] tokens) => _tokens = tokens;

    /// <summary>
    /// Parses a JSON Pointer string. Supports the empty string (root).
    /// </summary>
    public static JsonPointer Parse(string pointer)
    {
        if (pointer is null) throw new ArgumentNullException(nameof(pointer));
        if (pointer.Length == 0) return new JsonPointer(Array.Empty<string>());
        // Any non-empty pointer must start with '/', so "a/b" is rejected.
        if (pointer[0] != '/') throw new FormatException($"Invalid JSON Pointer '{pointer}'. Must be empty or start with '/'.");

        // Split keeps empty segments, and the empty part before the leading slash is skipped by
        // starting at 1. So "/" yields one empty-string key, and "/a//b" yields a, "", b.
        var parts = pointer.Split('/');
        var tokens = new string[parts.Length - 1];
        for (int i = 1; i < parts.Length; i++)
            tokens[i - 1] = Unescape(parts[i]);

        return new JsonPointer(tokens);
    }

    public bool IsRoot => _tokens.Length == 0;

    /// <summary>
    /// Resolve the node referenced by this pointer, starting at <paramref name="root"/>.
    /// Returns false if any segment cannot be resolved.
    /// </summary>
    public bool TryResolve(JsonNode root, out JsonNode? value)
    {
        if (root is null) throw new ArgumentNullException(nameof(root));
        var current = root;
        foreach (var token in _tokens)
        {
            if (current is JsonObject o)
            {
                // The found child is written straight into current. A key whose value is JSON null
                // is caught by the next check.
                if (!o.TryGetPropertyValue(token, out current))
                {
                    value = null;
                    return false;
                }

                if (current is null)
                {
                    value = null;
                    return false;
                }
            }
            else if (current is JsonArray arr)
            {
                // "-" is not accepted while resolving, because it names the position past the last
                // element.
                if (!TryParseArrayIndex(token, arr.Count, allowAppend: false, out var idx))
                {
                    value = null;
                    return false;
                }
                if (idx < 0 || idx >= arr.Count)
                {
                    value = null;
                    return false;
                }
                current = arr[idx];
                if (current is null)
                {
                    value = null;
                    return false;
                }
            }
            else
            {
                value = null;
                return false;
            }
        }

        // With no tokens the loop never runs, and the root itself is returned.
        value = current!;
        return true;
    }

    /// <summary>
    /// Resolve the parent container of the target. Returns the container and the last-token
    /// within it. Leaves both null if the parent cannot be resolved.
    /// </summary>
    public bool TryResolveParent(JsonNode root, out JsonNode? parent, out string? lastToken)
    {
        if (root is null) throw new ArgumentNullException(nameof(root));
        // For the root pointer this returns true with both outputs null, so callers must test
        // IsRoot before using them.
        if (_tokens.Length == 0)
        {
            parent = null;
            lastToken = null;
            return true; // root has no parent; caller handles
        }

        var current = root;
        // Walks every token except the last one, which is returned unresolved. For /a/b/0 it walks
        // a and b, then returns the node at b with the token "0".
        for (int i = 0; i < _tokens.Length - 1; i++)
        {
            var token = _tokens[i];
            if (current is JsonObject o)
            {
                if (!o.TryGetPropertyValue(token, out var next) || next is null)
                {
                    parent = null; lastToken = null;
                    return false;
                }
                current = next;
            }
            else if (current is JsonArray arr)
            {
                if (!TryParseArrayIndex(token, arr.Count, allowAppend: false, out var idx))
                {
                    parent = null; lastToken = null;
                    return false;
                }
                if (idx < 0 || idx >= arr.Count)
                {
                    parent = null; lastToken = null;
                    return false;
                }
                var next = arr[idx];
                if (next is null)
                {
                    parent = null; lastToken = null;
                    return false;
                }
                current = next;
            }
            else
            {
                parent = null; lastToken = null;
                return false;
            }
        }

        // The parent may be a scalar here. Callers check whether it is an object or an array
        // themselves.
        parent = current;
        lastToken = _tokens[^1];
        return true;
    }

    internal static bool TryParseArrayIndex(string token, int arrayCount, bool allowAppend, out int index)
    {
        // "-" is allowed only when allowAppend is set, and it maps to arrayCount, one past the
        // last element.
        if (allowAppend && token == "-")
        {
            index = arrayCount;
            return true;
        }

        // NumberStyles.None rejects signs and whitespace, so "-1", "+1" and " 1" fail, and values
        // beyond int.MaxValue fail too. arrayCount is not checked here; callers bound the index.
        if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out index))
        {
            index = -1;
            return false;
        }

        // "0" alone passes, but "01" and "007" fail.
        if (token.Length > 1 && token[0] == '0')
        {
            // RFC 6901: leading zeros are not allowed.
            index = -1;
            return false;
        }

        return true;
    }

    private static string Unescape(string token)
    {
        // Order matters: ~1 → /, then ~0 → ~. Processing ~0 first would turn
        // sequences like ~01 into / instead of the intended ~1.
        if (token.IndexOf('~') < 0) return token;
        return token.Replace("~1", "/", StringComparison.Ordinal)
                    .Replace("~0", "~", StringComparison.Ordinal);
    }
}
