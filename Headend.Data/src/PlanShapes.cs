/*
 * Stores each plan's CAD entities as one database row per entity, with the row data in one JSON
 * form and an API JSON form used for patching and fingerprints. LoadIntoAsync reads every row of
 * several plans in one query. ReplaceAllAsync rewrites one plan's rows from scratch. ApplyAsync
 * applies a JSON patch through RowItems, which loads only the rows it needs and keeps list
 * position in fractional Ord values. No method here calls SaveChanges.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Headend.Core.Plans;
using Headend.Data.Api;
using Microsoft.EntityFrameworkCore;

namespace Headend.Data;

/// Item IO for a plan's shapes: one PlanShapeRow per shape, its data the entity's JSON,
/// kept in Ord order within the plan.
public static class PlanShapes
{
    public static string ToRow(CadEntity e) => System.Text.Json.JsonSerializer.Serialize(e, JsonColumn.Options);
    public static CadEntity FromRow(string data) => System.Text.Json.JsonSerializer.Deserialize<CadEntity>(data, JsonColumn.Options)!;

    public static JsonNode ToApi(CadEntity e) => System.Text.Json.JsonSerializer.SerializeToNode(e, ApiJson.Options)!;
    public static CadEntity FromApi(JsonNode n) => n.Deserialize<CadEntity>(ApiJson.Options)!;

    /// <summary>
    /// Fingerprints are taken on the API form, so they match the ones Set and Insert compute on API
    /// nodes.
    /// </summary>
    public static string Fingerprint(CadEntity e) => JsonMerge.Fingerprint(ToApi(e));

    /// Fills each plan's Entities from its rows, in Ord order; plans without rows get an
    /// empty list.
    public static async Task LoadIntoAsync(HeadendDbContext db, IReadOnlyList<Plan> plans, CancellationToken ct = default)
    {
        if (plans.Count == 0) return;
        var ids = plans.Select(p => p.Id).ToList();
        // Sorting by plan, then by Ord, lets GroupBy below keep each plan's entities in Ord order.
        var rows = await db.PlanShapes.AsNoTracking()
            .Where(r => ids.Contains(r.PlanId))
            .OrderBy(r => r.PlanId).ThenBy(r => r.Ord)
            .Select(r => new { r.PlanId, r.Data })
            .ToListAsync(ct);
        var byPlan = rows.GroupBy(r => r.PlanId).ToDictionary(g => g.Key, g => g.Select(r => FromRow(r.Data)).ToList());
        foreach (var p in plans)
            p.Entities = byPlan.TryGetValue(p.Id, out var es) ? es : [];
    }

    /// Replaces all of a plan's rows with its current Entities, skipping repeated ids.
    public static async Task ReplaceAllAsync(HeadendDbContext db, Plan plan, bool isNew, CancellationToken ct = default)
    {
        // ExecuteDeleteAsync bypasses the change tracker, so tracked rows for this plan are
        // detached first; otherwise adding new rows with the same Id would clash with the
        // instances still tracked.
        foreach (var x in db.ChangeTracker.Entries<PlanShapeRow>().Where(x => x.Entity.PlanId == plan.Id).ToList())
            x.State = EntityState.Detached;
        // The delete runs in the database at once, while the adds below wait for a save.
        if (!isNew) await db.PlanShapes.Where(r => r.PlanId == plan.Id).ExecuteDeleteAsync(ct);
        // On a repeated id the first entity wins, and Ord counts only kept entities. With ids A,
        // B, A, C the rows get Ords 0, 1, 2 for A, B, C.
        var seen = new HashSet<Guid>();
        var ord = 0;
        foreach (var e in plan.Entities)
            if (seen.Add(e.Id))
                db.PlanShapes.Add(new PlanShapeRow { PlanId = plan.Id, Id = e.Id, JobId = plan.JobId, Ord = ord++, Data = ToRow(e) });
    }

    /// <summary>
    /// Reads only Id and Ord for all of the plan's rows, in Ord order. It returns each changed id
    /// mapped to its new fingerprint, or to null if it was removed.
    /// </summary>
    public static async Task<Dictionary<Guid, string?>> ApplyAsync(HeadendDbContext db, Plan plan,
        JsonObject patch, List<string> conflicts, string? path, CancellationToken ct = default)
    {
        var order = (await db.PlanShapes.Where(r => r.PlanId == plan.Id).OrderBy(r => r.Ord)
            .Select(r => new { r.Id, r.Ord }).ToListAsync(ct))
            .Select(o => (o.Id, o.Ord)).ToList();
        var items = new RowItems(db, plan, order);
        await items.LoadAsync(JsonMerge.Touches(patch), ct);
        JsonMerge.ApplyItems(items, patch, conflicts, path);
        return items.Finish();
    }

    /// <summary>
    /// The order list is changed in place and is the single source of position for every
    /// index-based member.
    /// </summary>
    private sealed class RowItems(HeadendDbContext db, Plan plan, List<(Guid Id, double Ord)> order) : JsonMerge.IItems
    {
        private readonly Dictionary<Guid, PlanShapeRow> _rows = [];
        private readonly Dictionary<Guid, JsonNode> _nodes = [];
        private readonly HashSet<Guid> _added = [];
        private readonly Dictionary<Guid, string?> _result = [];
        private Dictionary<string, int>? _index;
        private bool _renumber;

        // Loads the rows the patch touches, in chunks; any other row is fetched on demand.
        public async Task LoadAsync((HashSet<string>, HashSet<string>) ids, CancellationToken ct)
        {
            // Ids are matched in Guid.ToString() form. Ids in the patch that are not already in
            // the plan are not fetched.
            Guid[] touched = [.. order.Select(o => o.Id)
                .Where(id => ids.Item1.Contains(id.ToString()) || ids.Item2.Contains(id.ToString()))];
            // Each chunk becomes one query, which keeps the Contains id list at 400 or fewer.
            foreach (var chunk in touched.Chunk(400))
            {
                var rows = await db.PlanShapes
                    .Where(r => r.PlanId == plan.Id && chunk.Contains(r.Id)).ToListAsync(ct);
                foreach (var r in rows) _rows[r.Id] = r;
            }
        }

        /// <summary>
        /// Built lazily and set back to null whenever order changes. TryAdd keeps the first
        /// position if an id repeats.
        /// </summary>
        private Dictionary<string, int> Index
        {
            get
            {
                if (_index != null) return _index;
                _index = [];
                for (var i = 0; i < order.Count; i++)
                    _index.TryAdd(order[i].Id.ToString(), i);
                return _index;
            }
        }

        public int Count => order.Count;
        public int IndexOf(string id) => Index.TryGetValue(id, out var i) ? i : -1;
        public string IdAt(int index) => order[index].Id.ToString();

        public JsonNode Get(int index)
        {
            var id = order[index].Id;
            if (_nodes.TryGetValue(id, out var node)) return node;
            // A row that was not preloaded is fetched synchronously and cached, so later edits go
            // to the same tracked instance.
            var row = _rows.TryGetValue(id, out var r) ? r : db.PlanShapes.Single(x => x.PlanId == plan.Id && x.Id == id);
            _rows[id] = row;
            return _nodes[id] = ToApi(FromRow(row.Data));
        }

        // The element may omit `id`; identity is forced to the slot.
        public void Set(int index, JsonNode value)
        {
            var id = order[index].Id;
            var e = FromApi(value);
            e.Id = id;
            // The node is rebuilt from the entity, so the cached node and fingerprint carry the
            // forced id.
            _nodes[id] = ToApi(e);
            var r = _rows.TryGetValue(id, out var rr) ? rr : db.PlanShapes.Single(x => x.PlanId == plan.Id && x.Id == id);
            _rows[id] = r;
            r.Data = ToRow(e);
            _result[id] = JsonMerge.Fingerprint(_nodes[id]);
        }

        public void Insert(int index, string id, JsonNode value)
        {
            var e = FromApi(value);
            e.Id = Guid.Parse(id);
            // New items take the midpoint Ord of their neighbours. Between 3 and 4 this gives 3.5.
            // Before a first Ord of 0 it gives lo -2, hi 0 and mid -1. After a last Ord of 5 it
            // gives 6. In an empty list it gives 1.
            var lo = index > 0 ? order[index - 1].Ord : order.Count > 0 ? order[0].Ord - 2 : 0;
            var hi = index < order.Count ? order[index].Ord : lo + 2;
            var mid = (lo + hi) / 2;
            // When neighbours are too close in double precision, mid equals one end. The item
            // keeps that Ord for now, and Finish renumbers everything.
            if (!(mid > lo && mid < hi)) _renumber = true;
            order.Insert(index, (e.Id, mid));
            _index = null;
            var row = new PlanShapeRow { PlanId = plan.Id, Id = e.Id, JobId = plan.JobId, Ord = mid, Data = ToRow(e) };
            db.PlanShapes.Add(row);
            _rows[e.Id] = row;
            _nodes[e.Id] = ToApi(e);
            _added.Add(e.Id);
            _result[e.Id] = JsonMerge.Fingerprint(_nodes[e.Id]);
        }

        public void RemoveAt(int index)
        {
            var id = order[index].Id;
            order.RemoveAt(index);
            _index = null;
            // A row added in this session is only dropped from the context. Any other row is
            // fetched if needed and marked deleted.
            if (_added.Remove(id)) db.PlanShapes.Remove(_rows[id]);
            else db.PlanShapes.Remove(_rows.TryGetValue(id, out var r) ? r : db.PlanShapes.Single(x => x.PlanId == plan.Id && x.Id == id));
            _rows.Remove(id);
            _nodes.Remove(id);
            _result[id] = null;
        }

        public void Reorder(IReadOnlyList<int> newOrder)
        {
            // newOrder[i] is the old index that moves to position i. For example, [A,B,C] with
            // [2,0,1] becomes [C,A,B].
            var old = order.ToList();
            order.Clear();
            order.AddRange(newOrder.Select(i => old[i]));
            _index = null;
            _renumber = true;
        }

        public Dictionary<Guid, string?> Finish()
        {
            if (_renumber)
            {
                for (var i = 0; i < order.Count; i++)
                {
                    var id = order[i].Id;
                    // Renumbering writes Ords 0..n-1. A row that was not loaded is attached as a
                    // stub with only its keys and Ord, and only Ord is marked modified, so nothing
                    // else is overwritten.
                    if (_rows.TryGetValue(id, out var r)) r.Ord = i;
                    else
                    {
                        var row = new PlanShapeRow { PlanId = plan.Id, Id = id, Ord = i };
                        db.PlanShapes.Attach(row);
                        db.Entry(row).Property(x => x.Ord).IsModified = true;
                    }
                }
            }
            // Only Set, Insert and RemoveAt add entries. A pure reorder reports nothing.
            return _result;
        }
    }
}
