/*
 * Turns a JSON Patch array into an ordered list of Operation records and applies them one after
 * another to a JsonNode tree. FromJson checks only the shape of each entry: op names, pointer
 * syntax, 'value' and 'from' are checked later, when Apply reaches that entry. Apply passes the
 * current root through ApplyOperation, which dispatches on the lowercased op name. Each handler
 * returns the root, which is replaced only when a value is written at the empty pointer. Paths are
 * resolved through JsonPointer, and every inserted value is a fresh copy from DeepClone. The first
 * failing operation throws with its index, and edits made by earlier operations stay in the
 * target.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torlavan.Engine.Data.Patching;

/// <summary>
/// RFC 6902 JSON Patch — https://datatracker.ietf.org/doc/html/rfc6902
///
/// Parses an array of operations and applies them in sequence to a <see cref="JsonNode"/>
/// tree, returning the result.
///
/// Supported ops: add, remove, replace, move, copy, test — all six.
/// </summary>
public sealed class JsonPatchDocument
{
    /// <summary>
    /// Operations in patch order. ToList in the constructor takes a copy, so later changes to the
    /// caller's sequence do not affect this document.
    /// </summary>
    private readonly List<Operation> _operations;

    public JsonPatchDocument(IEnumerable<Operation> operations)
    {
        _operations = operations?.ToList() ?? throw new ArgumentNullException(nameof(operations));
    }

    public static JsonPatchDocument FromJson(JsonNode patchNode)
    {
        if (patchNode is not JsonArray arr)
            throw new FormatException("RFC6902 patch must be a JSON array.");

        var ops = new List<Operation>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject obj)
                throw new FormatException($"RFC6902 patch operation at index {i} must be an object.");

            // A missing key gives null through the null-conditional, and GetValue<string> requires
            // a JSON string when the key is present.
            var op = obj["op"]?.GetValue<string>();
            var path = obj["path"]?.GetValue<string>();
            // A blank op is rejected here, but an unknown name still passes and only fails in
            // ApplyOperation.
            if (string.IsNullOrWhiteSpace(op))
                throw new FormatException($"RFC6902 patch operation at index {i} is missing 'op'.");
            // An empty path is accepted because it points at the whole document.
            if (path is null)
                throw new FormatException($"RFC6902 patch operation at index {i} is missing 'path'.");

            var from = obj["from"]?.GetValue<string>();
            // The value node is still attached to the patch object. Handlers insert copies from
            // DeepClone instead, because a node that already has a parent cannot be added under
            // another one.
            var value = obj.ContainsKey("value") ? obj["value"] : null;

            // Only op is trimmed. Path and from keep their exact text, because whitespace inside a
            // pointer token is part of the key.
            ops.Add(new Operation(op.Trim(), path, value, from));
        }

        return new JsonPatchDocument(ops);
    }

    /// <summary>
    /// Apply the ordered operations to <paramref name="target"/> and return the new root.
    /// </summary>
    public JsonNode Apply(JsonNode target)
    {
        if (target is null) throw new ArgumentNullException(nameof(target));

        var root = target;
        // Each operation runs against the root returned by the previous one, so later paths see
        // earlier edits. For example, add at /a/- followed by remove /a/0 works on the already
        // grown array.
        for (int i = 0; i < _operations.Count; i++)
        {
            var op = _operations[i];
            root = ApplyOperation(root, op, i);
        }
        return root;
    }

    private static JsonNode ApplyOperation(JsonNode root, Operation op, int index)
    {
        // Lowercasing makes op names case-insensitive, so "Add" and "ADD" both reach ApplyAdd.
        var action = op.Op.ToLowerInvariant();
        return action switch
        {
            "add"     => ApplyAdd(root, op, index),
            "remove"  => ApplyRemove(root, op, index),
            "replace" => ApplyReplace(root, op, index),
            "move"    => ApplyMove(root, op, index),
            "copy"    => ApplyCopy(root, op, index),
            "test"    => ApplyTest(root, op, index),
            _         => throw new InvalidOperationException($"Unsupported JSON Patch op '{op.Op}' at index {index}.")
        };
    }

    private static JsonNode ApplyAdd(JsonNode root, Operation op, int index)
    {
        if (op.Value is null) throw new InvalidOperationException($"JSON Patch 'add' requires 'value' (op index {index}).");
        var ptr = JsonPointer.Parse(op.Path);
        // An empty path makes a copy of value the new document, and the old root is dropped.
        if (ptr.IsRoot) return DeepClone(op.Value);
        // Only the parent has to exist here. The last token names a key or slot that may not exist
        // yet.
        if (!ptr.TryResolveParent(root, out var parent, out var lastToken) || parent is null || lastToken is null)
            throw new InvalidOperationException($"JSON Patch 'add' path '{op.Path}' does not resolve (op index {index}).");

        // `add` inserts a missing key. Per RFC 6902, `add` on an existing key replaces it.
        if (parent is JsonObject o)
        {
            // Indexer assignment creates the key if it is absent and overwrites it if it is
            // present.
            o[lastToken] = DeepClone(op.Value);
            return root;
        }
        if (parent is JsonArray a)
        {
            // "-" maps to a.Count, which appends. For a 3-element array, /arr/3 and /arr/- both
            // append, while /arr/4 fails the range check.
            if (!JsonPointer.TryParseArrayIndex(lastToken, a.Count, allowAppend: true, out var arrayIndex))
                throw new InvalidOperationException($"JSON Patch 'add' has invalid array index token '{lastToken}' (op index {index}).");
            if (arrayIndex < 0 || arrayIndex > a.Count)
                throw new InvalidOperationException($"JSON Patch 'add' index {arrayIndex} out of range for array length {a.Count} (op index {index}).");
            // Insert shifts later items right: inserting at 1 into [a,b] gives [a,new,b].
            a.Insert(arrayIndex, DeepClone(op.Value));
            return root;
        }
        throw new InvalidOperationException($"JSON Patch 'add' parent at '{op.Path}' is not a container (op index {index}).");
    }

    private static JsonNode ApplyRemove(JsonNode root, Operation op, int index)
    {
        var ptr = JsonPointer.Parse(op.Path);
        // The root has no parent to remove it from, so this is an error rather than an empty
        // result.
        if (ptr.IsRoot) throw new InvalidOperationException($"JSON Patch 'remove' cannot target document root (op index {index}).");
        if (!ptr.TryResolveParent(root, out var parent, out var lastToken) || parent is null || lastToken is null)
            throw new InvalidOperationException($"JSON Patch 'remove' path '{op.Path}' does not resolve (op index {index}).");

        if (parent is JsonObject o)
        {
            // Remove returns false for an absent key, and that is reported as a path that does not
            // exist.
            if (!o.Remove(lastToken))
                throw new InvalidOperationException($"JSON Patch 'remove' path '{op.Path}' does not exist (op index {index}).");
            return root;
        }
        if (parent is JsonArray a)
        {
            // There is no append form here. "-" fails to parse, and the index must be below Count.
            if (!JsonPointer.TryParseArrayIndex(lastToken, a.Count, allowAppend: false, out var arrayIndex))
                throw new InvalidOperationException($"JSON Patch 'remove' has invalid array index token '{lastToken}' (op index {index}).");
            if (arrayIndex < 0 || arrayIndex >= a.Count)
                throw new InvalidOperationException($"JSON Patch 'remove' index {arrayIndex} out of range for array length {a.Count} (op index {index}).");
            a.RemoveAt(arrayIndex);
            return root;
        }
        throw new InvalidOperationException($"JSON Patch 'remove' parent at '{op.Path}' is not a container (op index {index}).");
    }

    private static JsonNode ApplyReplace(JsonNode root, Operation op, int index)
    {
        if (op.Value is null) throw new InvalidOperationException($"JSON Patch 'replace' requires 'value' (op index {index}).");
        var ptr = JsonPointer.Parse(op.Path);
        // Replacing the root returns a copy of value without the kind check used below.
        if (ptr.IsRoot) return DeepClone(op.Value);
        if (!ptr.TryResolveParent(root, out var parent, out var lastToken) || parent is null || lastToken is null)
            throw new InvalidOperationException($"JSON Patch 'replace' path '{op.Path}' does not resolve (op index {index}).");

        if (parent is JsonObject o)
        {
            // A key that is present but holds JSON null fails the next check as well, so a null
            // slot counts as missing.
            if (!o.ContainsKey(lastToken))
                throw new InvalidOperationException($"JSON Patch 'replace' path '{op.Path}' does not exist (op index {index}).");
            var existing = o[lastToken];
            if (existing is null)
                throw new InvalidOperationException($"JSON Patch 'replace' path '{op.Path}' does not exist (op index {index}).");
            // The new value must be the same kind of node as the old one. A number may become a
            // string, but it cannot become an object or an array.
            if (!IsReplaceTypeCompatible(existing, op.Value))
                throw new InvalidOperationException(
                    $"JSON Patch 'replace' type mismatch at '{op.Path}' (op index {index}). " +
                    $"Existing is {DescribeNodeType(existing)}, new value is {DescribeNodeType(op.Value)}.");

            o[lastToken] = DeepClone(op.Value);
            return root;
        }
        if (parent is JsonArray a)
        {
            if (!JsonPointer.TryParseArrayIndex(lastToken, a.Count, allowAppend: false, out var arrayIndex))
                throw new InvalidOperationException($"JSON Patch 'replace' has invalid array index token '{lastToken}' (op index {index}).");
            if (arrayIndex < 0 || arrayIndex >= a.Count)
                throw new InvalidOperationException($"JSON Patch 'replace' index {arrayIndex} out of range for array length {a.Count} (op index {index}).");
            // A JSON null array element is treated as missing, just like a null object property.
            var existingArray = a[arrayIndex];
            if (existingArray is null)
                throw new InvalidOperationException($"JSON Patch 'replace' path '{op.Path}' does not exist (op index {index}).");
            if (!IsReplaceTypeCompatible(existingArray, op.Value))
                throw new InvalidOperationException(
                    $"JSON Patch 'replace' type mismatch at '{op.Path}' (op index {index}). " +
                    $"Existing is {DescribeNodeType(existingArray)}, new value is {DescribeNodeType(op.Value)}.");

            a[arrayIndex] = DeepClone(op.Value);
            return root;
        }
        throw new InvalidOperationException($"JSON Patch 'replace' parent at '{op.Path}' is not a container (op index {index}).");
    }

    /// <summary>
    /// Compares only the node kind: object for object, array for array, and any scalar for any
    /// scalar.
    /// </summary>
    private static bool IsReplaceTypeCompatible(JsonNode existing, JsonNode replacement)
    {
        if (existing is JsonObject) return replacement is JsonObject;
        if (existing is JsonArray) return replacement is JsonArray;
        return replacement is JsonValue;
    }

    /// <summary>
    /// Gives the kind name used in type-mismatch messages. For any other node it falls back to the
    /// runtime type name.
    /// </summary>
    private static string DescribeNodeType(JsonNode node)
    {
        return node switch
        {
            JsonObject => "object",
            JsonArray  => "array",
            JsonValue  => "value",
            _          => node.GetType().Name
        };
    }

    private static JsonNode ApplyMove(JsonNode root, Operation op, int index)
    {
        // 'from' is required only by move and copy, so it is checked here rather than in FromJson.
        if (string.IsNullOrWhiteSpace(op.From))
            throw new InvalidOperationException($"JSON Patch 'move' requires 'from' (op index {index}).");

        var fromPtr = JsonPointer.Parse(op.From);
        // The source must exist and must not be JSON null.
        if (!fromPtr.TryResolve(root, out var value) || value is null)
            throw new InvalidOperationException($"JSON Patch 'move' from '{op.From}' does not resolve (op index {index}).");

        // The copy is taken before the source is removed. Because the remove runs first, path
        // indices apply to the shrunken array: moving /a/0 to /a/2 in [x,y,z] gives [y,z] and then
        // [y,z,x].
        var clone = DeepClone(value);
        // The sub-operations reuse this op's index, so their error messages point at the move.
        root = ApplyRemove(root, new Operation("remove", op.From, null, null), index);
        root = ApplyAdd(root, new Operation("add", op.Path, clone, null), index);
        return root;
    }

    private static JsonNode ApplyCopy(JsonNode root, Operation op, int index)
    {
        if (string.IsNullOrWhiteSpace(op.From))
            throw new InvalidOperationException($"JSON Patch 'copy' requires 'from' (op index {index}).");

        var fromPtr = JsonPointer.Parse(op.From);
        if (!fromPtr.TryResolve(root, out var value) || value is null)
            throw new InvalidOperationException($"JSON Patch 'copy' from '{op.From}' does not resolve (op index {index}).");

        // The source stays in place. The copy follows add rules, including overwriting an existing
        // key or appending via "-".
        root = ApplyAdd(root, new Operation("add", op.Path, DeepClone(value), null), index);
        return root;
    }

    private static JsonNode ApplyTest(JsonNode root, Operation op, int index)
    {
        if (op.Value is null) throw new InvalidOperationException($"JSON Patch 'test' requires 'value' (op index {index}).");
        var ptr = JsonPointer.Parse(op.Path);
        // A path that holds JSON null counts as not existing here.
        if (!ptr.TryResolve(root, out var actual) || actual is null)
            throw new InvalidOperationException($"JSON Patch 'test' path '{op.Path}' does not exist (op index {index}).");

        // Test never changes the tree. A mismatch throws, which stops every later operation.
        if (!JsonNode.DeepEquals(actual, op.Value))
        {
            // Both sides are written as compact JSON so the message shows the exact compared
            // values.
            var expectedJson = op.Value!.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            var actualJson   = actual.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            throw new InvalidOperationException($"JSON Patch 'test' failed at '{op.Path}' (op index {index}). Expected {expectedJson}, got {actualJson}.");
        }
        return root;
    }

    /// <summary>
    /// Round-trips through JSON text, which yields a detached node with no parent that can be
    /// inserted anywhere.
    /// </summary>
    private static JsonNode DeepClone(JsonNode node)
        => JsonNode.Parse(node.ToJsonString())!;

    /// <summary>
    /// Value is read by add, replace and test, and From by move and copy, which is why both default
    /// to null.
    /// </summary>
    public sealed record Operation(string Op, string Path, JsonNode? Value = null, string? From = null);
}
