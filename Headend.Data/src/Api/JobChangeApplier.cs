using Headend.Core.Accounts;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Core.Scheduling;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Headend.Data.Api;

/// <summary>Applies a change set from one client to one job, atomically,
/// and says what it did. A record that moved on since its base revision
/// fails the whole set with a conflict; a patch whose fields moved on keeps
/// theirs and says so. ChangesSinceAsync is the read side: each save's
/// records, since a cursor.</summary>
public static class JobChangeApplier
{
    /// <summary>Record type name: the <see cref="Types"/> key for an entity.</summary>
    public static string TypeName(object entity) => entity switch
    {
        Job => "job", Location => "location", Door => "door", Device => "device",
        PortAssignment => "assignment", Plan => "plan", PlanPlacement => "placement",
        SoldItem => "sold", JobTask => "task", FieldChange => "fieldchange",
        _ => throw new ArgumentException("Not a job record: " + entity.GetType().Name)
    };

    public static readonly IReadOnlyDictionary<string, Type> Types = new Dictionary<string, Type>
    {
        ["job"] = typeof(Job), ["location"] = typeof(Location), ["door"] = typeof(Door),
        ["device"] = typeof(Device), ["assignment"] = typeof(PortAssignment),
        ["plan"] = typeof(Plan), ["placement"] = typeof(PlanPlacement),
        ["sold"] = typeof(SoldItem), ["task"] = typeof(JobTask), ["fieldchange"] = typeof(FieldChange),
    };

    public static async Task<ChangeResult> ApplyAsync(HeadendDbContext db, Guid jobId,
        ChangeSet changes, string user, CancellationToken ct = default)
    {
        db.CurrentUser = user;
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        if (!await db.Jobs.AnyAsync(j => j.Id == jobId, ct))
            throw new KeyNotFoundException("That job no longer exists.");

        var conflicts = new List<Guid>();
        var notes = new List<string>();
        var revisions = new Dictionary<Guid, int>();
        var tracked = new List<Entity>();
        var items = new List<string>();
        var log = new List<ChangeItem>();
        foreach (var up in changes.Upserts)
        {
            if (!Types.TryGetValue(up.Type, out var type)) throw new ArgumentException($"Unknown record type '{up.Type}'.");
            var existing = (Entity?)await db.FindAsync(type, [up.Id], ct);
            items.Add($"{up.Type}:{up.Id}");
            // A patch's job ownership is checked against the stored row before merging; the merged
            // result is checked again below, because the patch itself could carry a different job
            // id.
            if (up.Patch is { ValueKind: JsonValueKind.Object }
                && existing is not null && JobIdOf(existing) != jobId)
                throw new ArgumentException("Record belongs to a different job.");
            if (up.Patch is { ValueKind: JsonValueKind.Object } p)
            {
                // Recovery patch: only the fields present are set, on what the
                // client remembered; fields touched since are conflicts.
                if (existing is null)
                {
                    notes.Add($"{Describe(up.Type, null)} was removed by someone else, so your change to it wasn't saved");
                    continue;
                }
                var fieldConflicts = new List<string>();
                var raw = p.GetRawText();
                var pr = (JsonObject)JsonNode.Parse(raw)!;
                Dictionary<Guid, string>? shapes = null;
                if (existing is Plan pp)
                {
                    // A plan's entities travel apart from its fields: $items
                    // edits them one by one, $v replaces the set whole.
                    var se = pr["entities"];
                    pr.Remove("entities");
                    if (se is JsonObject so && so.ContainsKey("$items"))
                        shapes = await PlanShapes.ApplyAsync(db, pp, so, fieldConflicts, "", ct);
                    else if (se is JsonObject ss && ss.ContainsKey("$v"))
                    {
                        pp.Entities = se["$v"]?.Deserialize<List<CadEntity>>(ApiJson.Options) ?? [];
                        await PlanShapes.ReplaceAllAsync(db, pp, false, ct);
                        shapes = pp.Entities.ToDictionary(e => e.Id, PlanShapes.Fingerprint);
                    }
                }
                var existingJson = JsonSerializer.SerializeToNode(existing, type, ApiJson.Options)!;
                // A plan's entities never go through the field merge: they are applied through
                // PlanShapes above, and leaving them in would let the merge report them as
                // conflicts or overwrite them.
                if (shapes is not null || existing is Plan)
                    ((JsonObject)existingJson).Remove("entities");
                var merged = JsonMerge.Apply(existingJson, pr, fieldConflicts, "");
                var patched = (Entity)(JsonSerializer.Deserialize(merged, type, ApiJson.Options)
                    ?? throw new ArgumentException("Empty record."));
                // The merge may set any field, including Id and the job link, so the result is
                // checked again here.
                if (patched.Id != up.Id || JobIdOf(patched) != jobId)
                    throw new ArgumentException("A change can't move a record to another job.");
                // The applied edit: for a plan the raw patch, otherwise the
                // difference the merge made; hashed without entities.
                var incomingJson = JsonSerializer.SerializeToNode(patched, type, ApiJson.Options)!;
                if (existing is Plan)
                {
                    ((JsonObject)incomingJson).Remove("entities");
                    log.Add(new ChangeItem
                    {
                        T = up.Type, Id = up.Id, Op = "patch", Patch = raw,
                        Hash = JsonMerge.Fingerprint(incomingJson), Shapes = shapes
                    });
                }
                else
                {
                    var applied = JsonMerge.Diff(existingJson, incomingJson, true);
                    if (applied is not null)
                        log.Add(new ChangeItem
                        {
                            T = up.Type, Id = up.Id, Op = "patch",
                            Patch = applied.ToJsonString(),
                            Hash = JsonMerge.Fingerprint(incomingJson)
                        });
                }
                var (createdAt, createdBy, companyId, revision) =
                    (existing.CreatedAt, existing.CreatedBy, existing.CompanyId, existing.Revision);
                // SetValues copies every column from the merged record, so the identity and
                // revision fields are saved first and put back afterwards; a patch can never
                // change who created a record or move its revision.
                db.Entry(existing).CurrentValues.SetValues(patched);
                (existing.CreatedAt, existing.CreatedBy, existing.CompanyId, existing.Revision) =
                    (createdAt, createdBy, companyId, revision);
                // Shapes changed: the plan row counts as modified even when
                // none of its own columns did.
                if (shapes is { Count: > 0 } && db.Entry(existing).State == EntityState.Unchanged)
                    db.Entry(existing).State = EntityState.Modified;
                tracked.Add(existing);
                if (fieldConflicts.Count > 0)
                    notes.Add($"{Describe(up.Type, existing)}: " +
                        $"someone else changed {string.Join(", ",
                            fieldConflicts.Distinct().Take(4).Select(h => h.Length == 0 ? "it" : h))} first, so theirs was kept");
                continue;
            }
            var incoming = (Entity)(JsonSerializer.Deserialize(up.Data, type, ApiJson.Options)
                ?? throw new ArgumentException("Empty record."));
            if (incoming.Id != up.Id) throw new ArgumentException("Record id mismatch.");
            if (JobIdOf(incoming) != jobId) throw new ArgumentException("Record belongs to a different job.");
            // Whole-record upserts log a `new` entry even when they update an existing row, which
            // makes readers fetch the record whole rather than replay fields.
            log.Add(new ChangeItem { T = up.Type, Id = up.Id, Op = "new" });
            if (existing is null)
            {
                // A record the server doesn't have is only created when the client says it never
                // had a revision; with a base revision of, say, 3, it was deleted since, and that
                // counts as a conflict.
                if (up.BaseRevision != 0) { conflicts.Add(up.Id); continue; }
                incoming.Revision = 1;
                incoming.CreatedBy = incoming.CreatedBy.Length > 0 ? incoming.CreatedBy : user;
                incoming.UpdatedBy = user;
                incoming.CreatedAt = incoming.CreatedAt == default ? DateTimeOffset.UtcNow : incoming.CreatedAt;
                db.Add(incoming);
                // A new record carries its whole shape: the plan's shapes.
                if (incoming is Plan newPlan)
                    await PlanShapes.ReplaceAllAsync(db, newPlan, true, ct);
                tracked.Add(incoming);
            }
            else if (existing.Revision != up.BaseRevision) conflicts.Add(up.Id);
            else
            {
                var (createdAt, createdBy, companyId) = (existing.CreatedAt, existing.CreatedBy, existing.CompanyId);
                db.Entry(existing).CurrentValues.SetValues(incoming);          // Id, Created*, Revision keep the row's
                existing.CreatedAt = createdAt;                                // (a patch may not touch identity)
                existing.CreatedBy = createdBy;
                existing.CompanyId = companyId;
                // The client's base revision goes back in as the original value, so if another
                // writer saved first, SaveChanges fails on the concurrency check instead of
                // overwriting.
                existing.Revision = up.BaseRevision;                           // SaveChanges advances it (concurrency token)
                if (incoming is Plan plan) await PlanShapes.ReplaceAllAsync(db, plan, false, ct);
                tracked.Add(existing);
            }
        }
        foreach (var del in changes.Deletes)
        {
            if (!Types.TryGetValue(del.Type, out var type)) throw new ArgumentException($"Unknown record type '{del.Type}'.");
            if (del.Type == "job") throw new ArgumentException("Delete jobs with the jobs API.");
            var row = (Entity?)await db.FindAsync(type, [del.Id], ct);
            if (row is null) continue;                    // already gone: deletes converge
            if (JobIdOf(row) != jobId) throw new ArgumentException("Record belongs to a different job.");
            db.Remove(row);
            items.Add($"-{del.Type}:{del.Id}");
            log.Add(new ChangeItem { T = del.Type, Id = del.Id, Op = "del" });
        }
        // Conflicts are counted across the whole set before anything is saved, so one stale record
        // throws and the transaction is disposed uncommitted; nothing in the set is written.
        if (conflicts.Count > 0)
            throw new ConflictException($"{conflicts.Count} item(s) were changed by someone else since you opened the job.");
        // This first save must run before the journal row is added: SaveChanges advances each
        // tracked record's Revision, and those saved revisions are what the result and the patch
        // entries' Meta report.
        await db.SaveChangesAsync(ct);
        foreach (var e in tracked) revisions[e.Id] = e.Revision;
        // Patch entries carry the saved {revision, updatedAt, updatedBy}, so
        // a replica applying them ends at the server's values.
        var final = tracked.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.Last());
        foreach (var e in log) if (e.Op == "patch" && final.TryGetValue(e.Id, out var f))
            e.Meta = JsonSerializer.Serialize(new { revision = f.Revision, updatedAt = f.UpdatedAt, updatedBy = f.UpdatedBy }, ApiJson.Options);
        var change = new JobChange { JobId = jobId, By = user, Items = items,
            Records = changes.Upserts.Count + changes.Deletes.Count, Patches = log };
        db.JobChanges.Add(change);
        await AuditSaveAsync(db, user, jobId, changes.Upserts.Count, changes.Deletes.Count, ct);
        await db.SaveChangesAsync(ct);
        // History is bounded: exact entries kept only under a generous
        // window; older saves keep who/which/rev but shed their
        // (potentially large) edits.
        if (change.Seq % 500 == 0)
            await db.JobChanges.AsNoTracking()
                .Where(c => c.Seq < change.Seq - 20_000 && c.Seq >= change.Seq - 20_500)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.Patches, _ => new List<ChangeItem>()), ct);
        // Records only: older saves' Items stop
        // naming record keys (unbounded-ish jobs would grow an unbounded
        // column for entries nothing reads), keeping only {by, at, records}.
        // The pre-cutoff newest save per job survives: it is a resync boundary.
        if (change.Seq % 5000 == 0)
        {
            // Every 5,000th save works on everything more than 200,000 back. The UPDATE must run
            // before the DELETE: it blanks each job's newest old entry, and the DELETE then keeps
            // that entry by the same max(Seq) test. Records = 1 makes it read as pruned, so
            // readers whose cursor falls behind it reload the whole job.
            var cut = change.Seq - 200_000;
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"""
                UPDATE JobChanges SET Items = '[]', Patches = '[]', Records = 1
                WHERE Seq IN (SELECT max(Seq) FROM JobChanges WHERE Seq < {cut} GROUP BY JobId)
                """, ct);
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"""
                DELETE FROM JobChanges WHERE Seq < {cut}
                AND Seq NOT IN (SELECT max(Seq) FROM JobChanges WHERE Seq < {cut} GROUP BY JobId)
                """, ct);
        }
        // Commit comes after the journal row, the audit entry and any pruning, so a failure in any
        // of them rolls back the records too and no save is left without its journal entry.
        await tx.CommitAsync(ct);
        return new ChangeResult(revisions, change.Seq, notes.Count > 0 ? notes : null);
    }

    // Audit saves roll up: consecutive saves of the same job by the same
    // person within 10 minutes extend the open "Job saved" entry's counts
    // instead of each adding a row.
    private static async Task AuditSaveAsync(HeadendDbContext db, string user, Guid jobId,
        int changed, int removed, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Only the 500 newest audit rows are searched, so a roll-up entry that has fallen further
        // back is not extended and a new one is started.
        var open = await db.Audit.OrderByDescending(a => a.Id).Take(500)
            .Where(a => a.JobId == jobId && a.User == user && a.Action == "Job saved")
            .FirstOrDefaultAsync(ct);
        var m = open is null ? null : Regex.Match(open.Details, @"^(\d+) saves?: (\d+) changed, (\d+) removed");
        // The counts are read back from the Details text. A row whose text doesn't match the
        // pattern, or that is 10 minutes old or older, starts a new entry.
        if (open is not null && m is { Success: true } && now - open.At < TimeSpan.FromMinutes(10))
        {
            var saves = int.Parse(m.Groups[1].Value) + 1;
            open.Details = $"{saves} saves: {int.Parse(m.Groups[2].Value) + changed} changed, {int.Parse(m.Groups[3].Value) + removed} removed";
            open.At = now;
            return;
        }
        db.Audit.Add(new AuditEntry { User = user, Action = "Job saved", JobId = jobId, At = now,
            Details = $"1 save: {changed} changed, {removed} removed" });
    }

    private static string Describe(string type, Entity? e) => e switch
    {
        // A record still there reads by its tag or name; a removed one by
        // its type.
        Door d => "Door " + d.Tag, Device d => "Device " + d.Tag,
        Location l => "Location " + l.Name, Plan p => "Plan " + p.Name, Job => "Job info",
        _ => (type switch { "door" => "A door", "device" => "A device", "plan" => "A plan",
            "location" => "A location", "task" => "A task", _ => "An item" })
    };

    /// <summary>Journal entries after `since`: the records to send now
    /// (current state), the deletes, and the field patches in sequence
    /// order, plus the cursor to catch up to. Full asks the client to
    /// reload the whole job.</summary>
    // skip: the Seq the client's own save reported; that entry's item keys
    // and `new` entries are left out.
    public static async Task<JobUpdates> ChangesSinceAsync(HeadendDbContext db, Guid jobId,
        long since, long skip = 0, CancellationToken ct = default)
    {
        if (!await db.Jobs.AnyAsync(j => j.Id == jobId, ct))
            throw new KeyNotFoundException("That job no longer exists.");
        var rows = await db.JobChanges.AsNoTracking()
            .Where(c => c.JobId == jobId && c.Seq > since).OrderBy(c => c.Seq).ToListAsync(ct);
        // When nothing is newer, the cursor stays at `since`.
        var seq = rows.Count > 0 ? rows[^1].Seq : since;
        // The skipped save is the client's own: its `new` entries and item
        // keys are dropped (it has those records); a `none` marker keeps it
        // from reading as a records-only entry.
        foreach (var s in rows.Where(r => r.Seq == skip))
        {
            s.Patches = s.Patches.Where(p => p.Op != "new").ToList();
            s.Items = [];
            if (s.Patches.Count == 0) s.Patches = [new ChangeItem { Op = "none" }];
        }
        var by = rows.Select(r => r.By).Distinct().ToList();
        // A pruned entry (no items, no patches) can't be replayed, and too
        // many keys are cheaper as a full reload.
        if (rows.Any(r => r.Items.Count == 0 && r.Patches.Count == 0 && r.Records > 0)
            || rows.Sum(r => r.Items.Count) > 5000)
            return new JobUpdates(seq, Full: true, new(), new(), by);
        // Per record, in sequence order:
        //  - a `new` entry makes it fetched whole (current state) and its
        //    patches don't travel;
        //  - a `del` entry drops any fetch or patches and reports the delete;
        //  - other entries travel as patches unless the record is fetched.
        var fetch = new HashSet<(string T, Guid Id)>();
        var deleted = new HashSet<(string T, Guid Id)>();
        var edits = new Dictionary<(string T, Guid Id), List<ChangeItem>>();  // sequence order
        foreach (var r in rows)
        {
            // An entry with no patches is records-only. Its keys read as "type:id", or "-type:id"
            // for a delete; a malformed key is skipped.
            if (r.Patches.Count == 0)              // records-only entry:
            {                                      // its item keys say fetch
                foreach (var k in r.Items)         // or delete
                {
                    var parts = k.TrimStart('-').Split(':', 2);
                    if (parts.Length != 2 || !Guid.TryParse(parts[1], out var gid)) continue;
                    var key = (parts[0], gid);
                    edits.Remove(key);
                    if (k.StartsWith('-')) { deleted.Add(key); fetch.Remove(key); }
                    else { deleted.Remove(key); fetch.Add(key); }
                }
                continue;
            }
            foreach (var p in r.Patches)
            {
                var key = (p.T, p.Id);
                switch (p.Op)
                {
                    case "del": deleted.Add(key); fetch.Remove(key); edits.Remove(key); break;
                    case "new": deleted.Remove(key); edits.Remove(key); fetch.Add(key); break;
                    case "none": break;            // marker: the skipped own save
                    default:
                        // A record that will be fetched whole already shows every later edit, so
                        // its patches are dropped.
                        if (fetch.Contains(key)) break;
                        if (!edits.TryGetValue(key, out var l)) edits[key] = l = [];
                        l.Add(p);
                        break;
                }
            }
        }
        if (fetch.Count > 5000)
            return new JobUpdates(seq, Full: true, new(), new(), by);
        var records = await LoadRecordsAsync(db, jobId, fetch, ct);
        // A fetched key that returns nothing was deleted or belongs to another job, so it is
        // reported as deleted.
        foreach (var k in fetch)
            if (records.All(r => r.Id != k.Id)) deleted.Add(k);   // gone, or not on this job
        var dels = deleted.Select(k => new RecordDelete(k.T, k.Id, 0)).ToList();
        var pats = edits.SelectMany(kv => kv.Value).Select(ci =>
        {
            // A patch entry with no Patch text travels as an empty object.
            var p = JsonDocument.Parse(ci.Patch ?? "{}").RootElement.Clone();
            return new RecordPatch(ci.T, ci.Id, p, ci.Hash ?? "", ci.Shapes,
                ci.Meta is null ? null : JsonDocument.Parse(ci.Meta).RootElement.Clone());
        }).ToList();
        return new JobUpdates(seq, Full: false, records, dels, by, pats);
    }

    // A job's plans with their full entity geometry, in sort order.
    private static async Task<List<Plan>> PlansWithShapesAsync(HeadendDbContext db, Guid jobId, CancellationToken ct)
    {
        var plans = await db.Plans.AsNoTracking().Where(x => x.JobId == jobId).OrderBy(x => x.SortOrder).ToListAsync(ct);
        await PlanShapes.LoadIntoAsync(db, plans, ct);
        return plans;
    }

    /// <summary>Current state of the named records, for inlining in an
    /// updates response. A key that is gone, of an unknown type, or not part
    /// of the job is left out.</summary>
    public static async Task<List<RecordChange>> LoadRecordsAsync(
        HeadendDbContext db, Guid jobId,
        IEnumerable<(string T, Guid Id)> keys, CancellationToken ct = default)
    {
        var records = new List<RecordChange>();
        foreach (var k in keys)
        {
            if (!Types.TryGetValue(k.T, out var type)) continue;
            var e = (Entity?)await db.FindAsync(type, [k.Id], ct);
            if (e is null) continue;                     // gone: the journal says so
            if (JobIdOf(e) != jobId) continue;           // another job's id reused
            // Detaching keeps these reads out of the change tracker, so a later SaveChanges on the
            // same context never writes them.
            db.Entry(e).State = EntityState.Detached;   // read only: never saved back
            if (e is Plan lp) await PlanShapes.LoadIntoAsync(db, new[] { lp }, ct);
            records.Add(new(k.T, k.Id, e.Revision,
                JsonSerializer.SerializeToElement(e, type, ApiJson.Options)));
        }
        return records;
    }

    /// <summary>
    /// A type with no job link maps to Guid.Empty, which no job id given here matches, so ownership
    /// checks on such a type fail.
    /// </summary>
    private static Guid JobIdOf(Entity e) => e switch
    {
        Job j => j.Id, Location x => x.JobId, Door x => x.JobId, Device x => x.JobId,
        PortAssignment x => x.JobId, Plan x => x.JobId, PlanPlacement x => x.JobId,
        SoldItem x => x.JobId, JobTask x => x.JobId, FieldChange x => x.JobId,
        _ => Guid.Empty
    };

    /// <summary>Everything on one job.</summary>
    public static async Task<JobPayload> LoadAsync(HeadendDbContext db, Guid jobId,
        CancellationToken ct = default)
    {
        var job = await db.Jobs.AsNoTracking().SingleOrDefaultAsync(j => j.Id == jobId, ct)
            ?? throw new KeyNotFoundException("That job no longer exists.");
        // The payload's Seq is the job's newest journal Seq, or 0 when it has none. A client
        // can use it as its `since` cursor.
        var seq = await db.JobChanges.AsNoTracking().Where(c => c.JobId == jobId)
            .Select(c => (long?)c.Seq).MaxAsync(ct) ?? 0;
        var locations = await db.Locations.AsNoTracking().Where(x => x.JobId == jobId).ToListAsync(ct);
        var doors = await db.Doors.AsNoTracking().Where(x => x.JobId == jobId).OrderBy(x => x.SortOrder).ToListAsync(ct);
        var devices = await db.Devices.AsNoTracking().Where(x => x.JobId == jobId).OrderBy(x => x.SortOrder).ToListAsync(ct);
        var assignments = await db.PortAssignments.AsNoTracking().Where(x => x.JobId == jobId).ToListAsync(ct);
        var plans = await PlansWithShapesAsync(db, jobId, ct);
        var placements = await db.PlanPlacements.AsNoTracking().Where(x => x.JobId == jobId).ToListAsync(ct);
        var sold = await db.SoldItems.AsNoTracking().Where(x => x.JobId == jobId).ToListAsync(ct);
        var tasks = await db.JobTasks.AsNoTracking().Where(x => x.JobId == jobId).OrderBy(x => x.SortOrder).ToListAsync(ct);
        var fieldChanges = await db.FieldChanges.AsNoTracking().Where(x => x.JobId == jobId).OrderBy(x => x.Number).ToListAsync(ct);
        return new JobPayload(job, locations, doors, devices, assignments, plans, placements,
            seq, sold, tasks, fieldChanges);
    }
}
