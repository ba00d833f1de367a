using System.Text.Json;
using System.Text.Json.Nodes;
using Headend.Core.Plans;
using Headend.Data.Api;

namespace Headend.Client;

/// <summary>
/// The wire form of a plan.
/// <para>
/// <see cref="Rest"/> is the plan's non-entity fields as a JSON text, the
/// input the rest hash is computed over.
/// </para>
/// <para>
/// <see cref="Order"/> + <see cref="Shapes"/> are the entity list, one entity's
/// serialized shape per entry. The order travels as its own list because a
/// diff has to SAY reordering.
/// </para>
/// </summary>
public sealed class PlanSnap
{
    public string Rest { get; init; } = "";
    public List<Guid> Order { get; init; } = new();
    public Dictionary<Guid, string> Shapes { get; init; } = new();

    /// <summary>The one place a plan becomes wire text.</summary>
    public static readonly JsonSerializerOptions RestJson = MakeRestJson();

    // A copy of the shared ApiJson.Options; the shared options are never written to.
    private static JsonSerializerOptions MakeRestJson() => new(ApiJson.Options)
    {
        // No entities in the rest.
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                t => { if (t.Type == typeof(Plan))
                    for (int i = t.Properties.Count - 1; i >= 0; i--)
                        if (t.Properties[i].Name == "entities")
                            t.Properties.RemoveAt(i); },
            },
        },
    };

    /// <summary>One entity's wire shape — the per-entity hash input.</summary>
    public static string ShapeJson(CadEntity e) => JsonSerializer.Serialize(e, ApiJson.Options);

    public static PlanSnap Of(Plan p)
    {
        var s = new PlanSnap { Rest = JsonSerializer.Serialize(p, RestJson) };
        // Only the first entity with a given id is kept, so Order and Shapes always hold the same
        // ids once each.
        foreach (var e in p.Entities) if (s.Shapes.TryAdd(e.Id, ShapeJson(e))) s.Order.Add(e.Id);
        return s;
    }

    /// <summary>The same plan with the given <c>meta</c> entries written over
    /// its rest.</summary>
    public PlanSnap WithMeta(JsonObject meta)
    {
        // Rest that parses to a non-object is replaced by an empty object before the meta entries
        // are written.
        var obj = JsonNode.Parse(Rest) as JsonObject ?? new JsonObject();
        // Values are deep-cloned because a JsonNode can have only one parent; the caller's meta
        // object stays intact.
        foreach (var (k, v) in meta) obj[k] = v?.DeepClone();
        // Through the typed round trip like every snapshot's rest.
        return new PlanSnap { Rest = Normalize(obj), Order = Order, Shapes = Shapes };
    }

    /// <summary>A working copy with its own order list and shape map.</summary>
    public PlanSnap Copy() => new()
    {
        Rest = this.Rest,
        Order = Order.ToList(),
        Shapes = new Dictionary<Guid, string>(Shapes),
    };

    /// <summary>The surgeon. Null = nothing changed. Changed entities travel as
    /// "set" leaf diffs keyed by their id; add and del move an entity's whole
    /// existence, and a changed order travels as "$order".</summary>
    public static JsonObject? Diff(PlanSnap before, PlanSnap after)
    {
        var root = before.Rest == after.Rest
            ? new JsonObject()
            : JsonMerge.Diff(JsonNode.Parse(before.Rest), JsonNode.Parse(after.Rest), true) as JsonObject
              ?? new JsonObject();
        var items = new JsonArray();
        string? prev = null;
        foreach (var id in after.Order)
        {
            var now = after.Shapes[id];
            if (before.Shapes.TryGetValue(id, out var was))
            {
                // Strings are compared first so unchanged entities skip two parses and a diff.
                if (was != now && JsonMerge.Diff(JsonNode.Parse(was), JsonNode.Parse(now), false) is { } d)
                    items.Add(new JsonObject { ["id"] = id.ToString(), ["op"] = "set", ["d"] = d });
            }
            else
                items.Add(new JsonObject
                {
                    ["id"] = id.ToString(), ["op"] = "add", ["v"] = JsonNode.Parse(now), ["after"] = prev,
                });
            // An add's "after" anchor is the previous id in the new order, whether that entity was
            // new, changed or untouched; null means insert at the front.
            prev = id.ToString();
        }
        // Deletes are emitted after all sets and adds, walking the old order.
        foreach (var id in before.Order)
            if (!after.Shapes.ContainsKey(id))
                items.Add(new JsonObject
                {
                    ["id"] = id.ToString(), ["op"] = "del", ["b"] = JsonNode.Parse(before.Shapes[id]),
                });

        // Reordering compares only ids present on both sides, so adds and deletes alone never
        // count as a reorder; e.g. [A,B,C] to [B,A] is reordered, [A,B,C] to [A,C] is not.
        bool reordered = !before.Order.Where(after.Shapes.ContainsKey)
            .SequenceEqual(after.Order.Where(before.Shapes.ContainsKey));
        // Non-short-circuit OR; both operands are already computed, so the result is the same as
        // with ||.
        if (items.Count > 0 | reordered)
        {
            var ents = new JsonObject { ["$items"] = items };
            if (reordered)
                ents["$order"] = new JsonArray(after.Order
                    .Select(g => (JsonNode?)JsonValue.Create(g.ToString())).ToArray());
            root["entities"] = ents;
        }
        // An empty root means neither the rest nor any entity changed, which callers read as no
        // patch.
        return root.Count != 0 ? root : null;
    }

    public (PlanSnap Snap, HashSet<Guid> Touched) Apply(JsonObject patch, List<string> conflicts)
    {
        var b = JsonNode.Parse(Rest) as JsonObject ?? new JsonObject();
        var sub = (JsonObject)patch.DeepClone();
        var ents = sub["entities"];
        sub.Remove("entities");
        // With only entity changes the rest string is reused as is, skipping a normalize round
        // trip.
        var outRest = sub.Count == 0 ? Rest : Normalize(JsonMerge.Apply(b, sub, conflicts, ""));

        var touched = new HashSet<Guid>();
        // Copy gives fresh order and shape collections, so splices and the "$v" replacement never
        // reach this snapshot's lists.
        var o = Copy(); // the caller's snap stays untouched; the working copy is built here
        var snap = new PlanSnap { Rest = outRest, Order = o.Order, Shapes = o.Shapes };
        // "$items" is the per-entity diff; "$v" replaces the whole list.
        if (ents is JsonObject item && item.ContainsKey("$items"))
            JsonMerge.ApplyItems(new SnapItems(snap, touched), item, conflicts, "");
        else if (ents is JsonObject eo && eo.ContainsKey("$v"))
        {
            // A whole-list replacement clears first; every incoming entity is marked touched, even
            // if its shape is unchanged.
            snap.Order.Clear(); snap.Shapes.Clear();
            var ls = JsonSerializer.Deserialize<List<CadEntity>>(eo["$v"], ApiJson.Options) ?? new();
            // Duplicate ids in the incoming list keep the first entity and drop the rest.
            foreach (var e in ls) if (snap.Shapes.TryAdd(e.Id, ShapeJson(e)))
            { snap.Order.Add(e.Id); touched.Add(e.Id); }
        }
        return (snap, touched);
    }

    /// <summary>A plan JSON normalized through the typed record, re-serialized
    /// through <see cref="RestJson"/>.</summary>
    public static string Normalize(JsonNode rest) =>
        JsonSerializer.Serialize(
            JsonSerializer.Deserialize<Plan>(rest, ApiJson.Options), RestJson);

    /// <summary>The view handshake's question, as one comparison. A null hash
    /// means the entity must not exist.</summary>
    public bool Matches(string restHash, Dictionary<Guid, string> shapes)
    {
        // An empty rest hash skips the rest check, so callers can ask about entities alone.
        if (restHash.Length > 0
            && JsonMerge.Fingerprint(JsonNode.Parse(Rest)) != restHash) return false;
        // A null shape map is treated as no entity conditions.
        foreach (var (id, h) in shapes ?? new())
        {
            var has = Shapes.TryGetValue(id, out var s);
            // A null hash passes only when the entity is absent; otherwise the entity must exist
            // and its fingerprint must match.
            if (h == null ? has : !has || JsonMerge.Fingerprint(JsonNode.Parse(s!)) != h) return false;
        }
        return true;
    }

    // The in-place vector JsonMerge's list writer talks to: the snap's order
    // is a plain List and the shapes are a Dictionary.
    private sealed class SnapItems(PlanSnap snap, HashSet<Guid> touched) : JsonMerge.IItems
    {
        private Dictionary<string, int>? _index;
        // Rebuilt after every structural splice.
        private Dictionary<string, int> Index
        {
            get
            {
                // The cached map is dropped by every splice (Insert, RemoveAt, Reorder) and
                // rebuilt lazily here; Set leaves ids and positions alone, so it keeps the cache.
                if (_index != null) return _index;
                _index = new Dictionary<string, int>();
                for (int i = 0; i < snap.Order.Count; i++)
                    _index.TryAdd(snap.Order[i].ToString(), i); // first wins
                return _index;
            }
        }
        public int Count => snap.Order.Count;
        public int IndexOf(string id) => Index.TryGetValue(id, out var i) ? i : -1;
        public string IdAt(int index) => snap.Order[index].ToString();
        public JsonNode Get(int index) => JsonNode.Parse(snap.Shapes[snap.Order[index]])!;
        public void Set(int index, JsonNode value)
        {
            // The stored id wins: an "id" edited inside the shape must not be
            // able to retarget an entity.
            var id = snap.Order[index];
            var e = JsonSerializer.Deserialize<CadEntity>(value, ApiJson.Options)!;
            e.Id = id;
            snap.Shapes[id] = ShapeJson(e);
            touched.Add(id);
        }
        public void Insert(int index, string id, JsonNode value)
        {
            var e = JsonSerializer.Deserialize<CadEntity>(value, ApiJson.Options)!;
            // The id comes from the op, not from the shape, so an "id" inside the value cannot
            // choose the key.
            e.Id = Guid.Parse(id); // ids travel with the op
            snap.Order.Insert(index, e.Id);
            snap.Shapes[e.Id] = ShapeJson(e);
            _index = null;
            touched.Add(e.Id);
        }
        public void RemoveAt(int index)
        {
            var id = snap.Order[index];
            snap.Order.RemoveAt(index);
            snap.Shapes.Remove(id);
            _index = null;
            touched.Add(id);
        }
        public void Reorder(IReadOnlyList<int> order)
        {
            var old = snap.Order.ToList();
            snap.Order.Clear();
            snap.Order.AddRange(order.Select(i => old[i]));
            _index = null;
            // order itself travels in the entities diff, not in touched ids.
        }
    }
}
