/*
 * Computes a structural delta between two JSON states and later replays it three-way against a
 * current state that may have changed since. Diff recurses through objects key by key. It turns
 * arrays whose elements all carry a string id into per-id add/set/del entries plus an optional
 * $order, and replaces anything else with a $b/$v pair holding both the old and new value. Apply
 * walks a patch the same way: a $b/$v pair takes effect only where current still equals $b, and
 * list patches go through ApplyItems against an IItems store, which NodeItems backs for plain
 * JsonArrays. Disagreements keep the current value and add a readable path, built by Join and
 * Label, to the caller's conflicts list.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Headend.Data.Api;

public static class JsonMerge
{
    /// <summary>Server-owned metadata: left out of top-level diffs and of fingerprints.</summary>
    private static readonly HashSet<string> Meta =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "revision", "updatedAt", "updatedBy", "createdAt", "createdBy", "companyId",
        };

    /// <summary>Stable hex fingerprint of a node (first 12 hash bytes), ignoring server metadata.</summary>
    public static string Fingerprint(JsonNode? node)
    {
        // Works on a clone so stripping metadata leaves the caller's node intact; only top-level
        // keys are stripped, so nested metadata still affects the hash.
        var n = node?.DeepClone();
        if (n is JsonObject o)
        {
            // Keys are copied with ToList first because removing them while enumerating the object
            // would break the enumeration.
            foreach (var k in o.Select(p => p.Key).Where(Meta.Contains).ToList())
            {
                o.Remove(k);
            }
        }

        // A null node hashes the text "null". Key order matters, since ToJsonString writes keys in
        // insertion order.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(n?.ToJsonString() ?? "null"));
        // Keeps 12 of SHA-256's 32 bytes, giving 24 uppercase hex characters.
        return Convert.ToHexString(bytes, 0, 12);
    }

    /// <summary>
    /// Minimal delta turning <paramref name="before"/> into <paramref name="after"/>:
    /// a JSON merge-patch with <c>$items</c> (id-keyed list) and <c>$b</c>/<c>$v</c>
    /// (scalar or whole-array replacement). <c>null</c> when equal.
    /// </summary>
    public static JsonNode? Diff(JsonNode? before, JsonNode? after, bool top = true)
    {
        if (JsonNode.DeepEquals(before, after))
        {
            return null;
        }

        if (before is JsonObject ob && after is JsonObject oa)
        {
            var d = new JsonObject();
            // The key union covers removed and added keys; a missing key reads as null through the
            // indexer, so missing versus explicit null compares equal and yields no entry.
            foreach (var k in ob.Select(p => p.Key).Union(oa.Select(p => p.Key)))
            {
                // Metadata is skipped only at the top level; a nested "revision" key is diffed
                // like any other.
                if (top && Meta.Contains(k))
                {
                    continue;
                }

                // Example: before {"a":1,"b":{"c":2}} and after {"a":1,"b":{"c":3}} give
                // {"b":{"c":{"$b":2,"$v":3}}}.
                var child = Diff(ob[k], oa[k], false);
                if (child != null)
                {
                    d[k] = child;
                }
            }

            // Can be empty when only top-level metadata differs.
            return d.Count == 0 ? null : d;
        }

        // An empty array passes IsIdList, so [] turning into [{"id":"A"}] becomes a single add
        // item.
        if (before is JsonArray ab && after is JsonArray aa &&
            IsIdList(ab) && IsIdList(aa) &&
            (ab.Count > 0 || aa.Count > 0))
        {
            return DiffItems(ab, aa);
        }

        // Scalars, nulls, shape changes, non-id lists: replace wholesale.
        return new JsonObject { ["$b"] = before?.DeepClone(), ["$v"] = after?.DeepClone() };
    }

    private static JsonObject DiffItems(JsonArray before, JsonArray after)
    {
        var beforeById = new Dictionary<string, JsonNode?>();
        foreach (var n in before)
        {
            // TryAdd keeps the first row when before repeats an id.
            beforeById.TryAdd(IdOf(n), n);
        }

        var items = new JsonArray();
        var afterIds = new HashSet<string>();
        // Id of the previous distinct row in after, whether changed or not; an added row records
        // it as "after", and null means it goes first.
        string? prior = null;
        foreach (var n in after)
        {
            var id = IdOf(n);
            if (!afterIds.Add(id))
            {
                continue; // duplicate-id rows: the first one wins
            }

            if (beforeById.TryGetValue(id, out var b))
            {
                var d = Diff(b, n, false);
                if (d != null)
                {
                    items.Add(new JsonObject { ["id"] = id, ["op"] = "set", ["d"] = d });
                }
            }
            else
            {
                // Example: before [A,B], after [A,X,B] emits add X with after "A".
                items.Add(new JsonObject { ["id"] = id, ["op"] = "add", ["v"] = n.DeepClone(), ["after"] = prior });
            }

            prior = id;
        }

        foreach (var (id, b) in beforeById.Where(p => !afterIds.Contains(p.Key)))
        {
            // A deleted row carries its full before value, so ApplyItems removes it only if it is
            // still unchanged.
            items.Add(new JsonObject { ["id"] = id, ["op"] = "del", ["b"] = b!.DeepClone() });
        }

        var dItems = new JsonObject { ["$items"] = items };
        // Compares the relative order of ids present on both sides, so adds and deletes alone
        // never emit $order. Example: before [A,B,C], after [C,A] gives [A,C] versus [C,A], so
        // $order is written.
        var survived = before.Select(IdOf).Where(afterIds.Contains).ToList();
        var newOrder = after.Select(IdOf).Distinct().Where(beforeById.ContainsKey).ToList();
        if (!survived.SequenceEqual(newOrder))
        {
            // $order lists every id of after, added ones included.
            dItems["$order"] = new JsonArray(after.Select(IdOf).Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        }

        return dItems;
    }

    /// <summary>
    /// Three-way merge: applies <paramref name="patch"/> onto the
    /// <paramref name="current"/> state. Where the current value still equals the
    /// patch's base, the patch applies; where it was changed to something else,
    /// the current value stands and the path is recorded as a conflict.
    /// </summary>
    public static JsonNode? Apply(JsonNode? current, JsonNode? patch, List<string> conflicts, string path = "")
    {
        // A non-object or null patch means no change; current is returned as a copy.
        if (patch is not JsonObject p)
        {
            return current?.DeepClone();
        }

        if (p.ContainsKey("$v") || p.ContainsKey("$b"))
        {
            // Current still matches the base, so the new value applies; a $v of null comes back as
            // null, which the caller treats as removing the key.
            if (JsonNode.DeepEquals(current, p["$b"]))
            {
                return p["$v"]?.DeepClone();
            }

            // Current already holds the target value, e.g. the same patch applied twice, which is
            // not a conflict.
            if (JsonNode.DeepEquals(current, p["$v"]))
            {
                return current?.DeepClone();
            }

            conflicts.Add(path);
            return current?.DeepClone();
        }

        if (p.ContainsKey("$items"))
        {
            // A list patch meeting an object or scalar means the shape changed underneath; current
            // stands and the path is a conflict.
            if (current != null && current is not JsonArray)
            {
                conflicts.Add(path);
                return current.DeepClone();
            }

            return ApplyItems(current as JsonArray, p, conflicts, path);
        }

        // An object patch meeting a scalar or array is a conflict; a missing or null value starts
        // from an empty object so nested additions can land.
        if (current is not JsonObject co)
        {
            if (current != null)
            {
                conflicts.Add(path);
                return current.DeepClone();
            }

            co = new JsonObject();
        }

        // Writes go to a clone while recursion reads co, so merging one key never affects how a
        // later key is read.
        var result = (JsonObject)co.DeepClone();
        foreach (var (k, v) in p)
        {
            var merged = Apply(co[k], v, conflicts, Join(path, k));
            if (merged == null)
            {
                // A null merge result drops the key instead of storing JSON null.
                result.Remove(k);
            }
            else
            {
                result[k] = merged;
            }
        }

        return result;
    }

    private static JsonArray ApplyItems(JsonArray? current, JsonObject p, List<string> conflicts, string path)
    {
        var arr = current ?? [];
        // Null entries in the current array are dropped before the list patch runs.
        var nodes = new NodeItems(arr.Where(n => n != null).Select(n => n!.DeepClone()));
        ApplyItems(nodes, p, conflicts, path);
        return new JsonArray(nodes.Nodes.ToArray());
    }

    /// <summary>
    /// Id-keyed list patch (<c>$items</c>/<c>$order</c>) against any backing store.
    /// </summary>
    public static void ApplyItems(IItems list, JsonObject p, List<string> conflicts, string path)
    {
        // Without $items no item operations run, but $order still applies.
        var items = p["$items"]?.AsArray().OfType<JsonObject>() ?? [];
        foreach (var item in items)
        {
            var id = item["id"]!.GetValue<string>();
            var idx = list.IndexOf(id);
            switch ((string?)item["op"])
            {
                case "add":
                    if (idx >= 0)
                    {
                        continue; // already present (our own earlier add)
                    }

                    // New items go right after their predecessor: first when there is
                    // none, last when the predecessor is gone.
                    var afterId = (string?)item["after"];
                    // IndexOf gives -1 for a missing predecessor, which makes at 0; the check
                    // below turns that into the end. Example: "A" at index 2 inserts at 3, while a
                    // missing "Z" inserts at Count.
                    var at = afterId == null ? 0 : list.IndexOf(afterId) + 1;
                    if (afterId != null && at == 0)
                    {
                        at = list.Count;
                    }

                    list.Insert(at, id, item["v"]!.DeepClone());
                    break;
                case "del":
                    if (idx < 0)
                    {
                        continue; // already deleted
                    }

                    // Human change on a row we deleted: record a conflict, keep human edit.
                    var cur = list.Get(idx);
                    // The row is removed only if it still equals the value recorded when the delta
                    // was made.
                    if (JsonNode.DeepEquals(cur, item["b"]))
                    {
                        list.RemoveAt(idx);
                    }
                    else
                    {
                        conflicts.Add(Join(path, Label(cur)));
                    }

                    break;
                case "set":
                    if (idx < 0)
                    {
                        // The row is gone, so the conflict is labelled from the delta, or the id
                        // when no label is found.
                        conflicts.Add(Join(path, Label(item["d"]) ?? id));
                        break;
                    }

                    var curItem = list.Get(idx);
                    // The current row's label extends the path so nested conflicts name the row.
                    list.Set(idx, Apply(curItem, item["d"], conflicts, Join(path, Label(curItem))));
                    break;
            }
        }

        if (p["$order"] is JsonArray ord)
        {
            // Items not listed keep their relative position at the end.
            var rank = new Dictionary<string, int>();
            foreach (var o in ord)
            {
                // A repeated id in $order keeps its first rank.
                rank.TryAdd(o!.GetValue<string>(), rank.Count);
            }

            // Stable sort by rank, with unlisted rows last in their existing order. Example:
            // [X,A,B] with $order [B,A] ranks B 0, A 1, X max, giving perm [2,1,0] and result
            // [B,A,X].
            var perm = Enumerable.Range(0, list.Count)
                .OrderBy(ix => rank.TryGetValue(list.IdAt(ix), out var r) ? r : int.MaxValue)
                .ThenBy(ix => ix)
                .ToList();
            // Skips Reorder when the permutation is the identity.
            if (!perm.SequenceEqual(Enumerable.Range(0, list.Count)))
            {
                list.Reorder(perm);
            }
        }
    }

    /// <summary>
    /// Id-keyed list accessor that the list patch runs against.
    /// </summary>
    public interface IItems
    {
        int Count { get; }
        /// <summary>
        /// ApplyItems treats a negative result as absent.
        /// </summary>
        int IndexOf(string id);
        string IdAt(int index);
        JsonNode? Get(int index);
        void Set(int index, JsonNode? value);
        void Insert(int index, string id, JsonNode? value);
        void RemoveAt(int index);
        /// <summary>
        /// Position i of the new list receives the element previously at order[i].
        /// </summary>
        void Reorder(IReadOnlyList<int> order);
    }

    private sealed class NodeItems(IEnumerable<JsonNode> nodes) : IItems
    {
        public readonly List<JsonNode> Nodes = nodes.ToList();

        /// <summary>
        /// Lazy id-to-index cache; Insert, RemoveAt and Reorder clear it so the next lookup
        /// rebuilds it.
        /// </summary>
        private Dictionary<string, int>? _index;

        private Dictionary<string, int> Index => _index ??= BuildIndex();

        public int Count => Nodes.Count;

        public int IndexOf(string id) => Index.TryGetValue(id, out var i) ? i : -1;

        public string IdAt(int index) => IdOf(Nodes[index]);

        public JsonNode? Get(int index) => Nodes[index];

        public void Set(int index, JsonNode? value) => Nodes[index] = value!;

        public void Insert(int index, string id, JsonNode? value)
        {
            Nodes.Insert(index, value!);
            _index = null;
        }

        public void RemoveAt(int index)
        {
            Nodes.RemoveAt(index);
            _index = null;
        }

        public void Reorder(IReadOnlyList<int> order)
        {
            var old = Nodes.ToList();
            Nodes.Clear();
            Nodes.AddRange(order.Select(i => old[i]));
            _index = null;
        }

        private Dictionary<string, int> BuildIndex()
        {
            var m = new Dictionary<string, int>();
            for (var i = 0; i < Nodes.Count; i++)
            {
                // With duplicate ids, the first position is indexed.
                m.TryAdd(IdOf(Nodes[i]), i);
            }

            return m;
        }
    }

    /// <summary>Item ids a patch upserts and deletes.</summary>
    public static (HashSet<string> Upserted, HashSet<string> Deleted) Touches(JsonObject p)
    {
        var up = new HashSet<string>();
        var del = new HashSet<string>();
        foreach (var item in p["$items"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var id = item["id"]!.GetValue<string>();
            // Every op other than "del", including unknown ones, counts as an upsert.
            if ((string?)item["op"] == "del")
            {
                del.Add(id);
            }
            else
            {
                up.Add(id);
            }
        }

        return (up, del);
    }

    /// <summary>
    /// An empty array counts as an id list because All holds for no elements.
    /// </summary>
    private static bool IsIdList(JsonArray a) => a.All(
        n => n is JsonObject o && o["id"] is JsonValue v && v.TryGetValue<string>(out _));

    /// <summary>
    /// Assumes an object with a string id; Diff only reaches it after IsIdList passes.
    /// </summary>
    private static string IdOf(JsonNode? n) => n!["id"]!.GetValue<string>();

    /// <summary>A human-readable handle for a conflicted item.</summary>
    private static string? Label(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }

        // The first non-empty string among these keys wins, cut to 40 characters plus an ellipsis.
        foreach (var k in new[] { "name", "number", "tag", "title", "text" })
        {
            if (o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
            {
                return s.Length <= 40 ? s : s[..40] + "…";
            }
        }

        // Items without a natural handle label by kind.
        if (o["kind"] is JsonValue kv && kv.TryGetValue<string>(out var kind))
        {
            return kind.ToLowerInvariant();
        }

        return null;
    }

    /// <summary>
    /// Example: Join("", "items") gives "items", Join("items", "Door 3") gives "items › Door 3",
    /// and a null or empty part leaves the path unchanged.
    /// </summary>
    private static string Join(string path, string? part) =>
        string.IsNullOrEmpty(part) ? path : path.Length == 0 ? part : $"{path} › {part}";
}
