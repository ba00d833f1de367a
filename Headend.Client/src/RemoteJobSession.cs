using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Headend.Data;
using Headend.Data.Api;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Core.Scheduling;

namespace Headend.Client;

/// <summary>An in-memory copy of a job, kept up to date with the server.</summary>
public sealed class RemoteJobSession : IJobSession, IAsyncDisposable
{
    private readonly ServerConnection _server;
    private readonly RemoteFilesBackend? _files;
    private HubConnection? _hub;
    private long _seq;

    // everything we're holding a copy of, as the whole record it was,
    // serialized. comparing against what's here now is how we know what's new
    private readonly Dictionary<Guid, string> _snapshot = new();

    // plans are edited bit by bit, so one changed by somebody else has to land
    // bit by bit too, underneath whatever we just changed ourselves
    private readonly Dictionary<Guid, PlanSnap> _plans = new();
    // what we last heard of the server, not merely what we applied
    private long _heard;

    // saves and pulls go one at a time
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _rotation;

    /// <summary>How many changes are waiting to be sent.</summary>
    public int Waiting()
    {
        var n = 0;
        foreach (var e in All())
        {
            if (e is Plan p)
            {
                if (!_plans.TryGetValue(p.Id, out var was) || PlanSnap.Diff(was, PlanSnap.Of(p)) != null) n++;
                continue;
            }
            // count only what's actually different — a change that reduces to
            // nothing isn't waiting to be sent
            if (_snapshot.TryGetValue(e.Id, out var snapshotJson) && (snapshotJson == Serialize(e)
                || JsonMerge.Diff(JsonNode.Parse(snapshotJson)!, JsonNode.Parse(Serialize(e))!, true) == null)) continue;
            n++;
        }
        // Removals are counted as they stand, including ones the server never saw, so this can run
        // above what a save actually sends.
        return n + Design.Removed.Count;
    }

    /// <summary>How many records had to be fetched whole because a diff didn't
    /// apply cleanly.</summary>
    public int Refetches { get; private set; }

    /// <summary>Pick a working copy back up, including where it stood against the
    /// server's.</summary>
    public static RemoteJobSession Restore(ServerConnection server, OfflineCopy copy, RemoteFilesBackend? files = null)
    {
        var s = new RemoteJobSession(server, copy.Payload, files);
        s._snapshot.Clear();
        foreach (var (id, json) in copy.Snapshot) s._snapshot[id] = json;
        s._plans.Clear();
        foreach (var (id, snap) in copy.Plans) s._plans[id] = snap;
        s._seq = s._heard = copy.Seq;
        // so the first save looks at every plan
        s.Design.TouchedPlans.Add(Guid.Empty);
        return s;
    }

    /// <summary>The working copy as it stands, to be picked back up later.</summary>
    public OfflineCopy Export() => new(
        new JobPayload(Design.Job, Design.Locations.ToList(), Design.Doors.ToList(),
            Design.Devices.ToList(), Design.Assignments.ToList(), Design.Plans.ToList(), Design.Placements.ToList(),
            _seq, Design.SoldItems.ToList(), Design.Tasks.ToList(), Design.FieldChanges.ToList()),
        _seq,
        new Dictionary<Guid, string>(_snapshot),
        new Dictionary<Guid, PlanSnap>(_plans));

    public event Action<string>? ChangedElsewhere;
    public event Action<JobUpdate>? Updated;

    public JobDesign Design { get; }
    public RemoteJobSession(ServerConnection server, JobPayload p, RemoteFilesBackend? files = null)
    {
        _server = server;
        _files = files;
        _seq = _heard = p.Seq;
        Design = new JobDesign(p.Job, p.Locations, p.Doors, p.Devices, p.Assignments,
            p.Plans, p.Placements, p.SoldItems ?? [], p.Tasks ?? [], p.FieldChanges ?? []);
        foreach (var entity in All())
        {
            if (entity is Plan plan) _plans[plan.Id] = PlanSnap.Of(plan);
            else _snapshot[entity.Id] = Serialize(entity);
        }
    }

    /// <summary>Everything the design holds, the job first.</summary>
    private IEnumerable<Entity> All() => new Entity[] { Design.Job }
        .Concat(Design.Locations).Concat(Design.Doors)
        .Concat(Design.Devices).Concat(Design.Assignments)
        .Concat(Design.Plans).Concat(Design.Placements)
        .Concat(Design.SoldItems).Concat(Design.Tasks).Concat(Design.FieldChanges);
    private static string Serialize(Entity e) => JsonSerializer.Serialize(e, e.GetType(), ServerConnection.Json);

    private bool Known(Guid id) => _snapshot.ContainsKey(id) || _plans.ContainsKey(id);

    public async Task SaveAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
        var changes = new List<RecordChange>();
        var changed = new List<Entity>();
        var sent = new Dictionary<Guid, string>();
        var sentPlans = new Dictionary<Guid, PlanSnap>();

        // a plan's shapes only say what they moved to, not where they were —
        // knowing which plans were touched is what limits the plans compared
        var force = Design.TouchedPlans.Contains(Guid.Empty);
        // A copy is taken before clearing, so edits made while this save runs are kept for the
        // next one.
        var moved = Design.TouchedPlans.ToHashSet();
        Design.TouchedPlans.Clear();
        // unless every plan is looked at anyway, a few more are each time, in turn
        if (!force && Design.Plans.Count > 0)
            for (int i = 0; i < 3; i++) moved.Add(Design.Plans[_rotation++ % Design.Plans.Count].Id);

        foreach (var e in All())
        {
            var type = JobChangeApplier.TypeName(e);
            if (e is Plan plan && _plans.TryGetValue(plan.Id, out var was))
            {
                if (!force && !moved.Contains(plan.Id)) continue;
                var now = PlanSnap.Of(plan);
                var body = PlanSnap.Diff(was, now);
                if (body == null) continue;
                // Existing records go as a diff at their current revision. The whole-record slot
                // is the JSON null.
                changes.Add(new RecordChange(type, e.Id, e.Revision, Null,
                    JsonSerializer.SerializeToElement(body)));
                sentPlans[e.Id] = now;
                changed.Add(e);
                continue;
            }
            var json = Serialize(e);
            if (_snapshot.TryGetValue(e.Id, out var old))
            {
                if (old == json) continue;
                var diff = JsonMerge.Diff(JsonNode.Parse(old)!, JsonNode.Parse(json)!, true);
                if (diff == null)
                {
                    // no difference that counts — not a change at all,
                    // only a sensitivity to something serialization normalizes
                    _snapshot[e.Id] = json;
                    continue;
                }
                changes.Add(new RecordChange(type, e.Id, e.Revision, Null,
                    JsonSerializer.SerializeToElement(diff)));
                sent[e.Id] = json;
            }
            else
            {
                // something this user just made
                changes.Add(new RecordChange(type, e.Id, 0,
                    JsonSerializer.SerializeToElement(e, e.GetType(), ServerConnection.Json), default));
                if (e is Plan fresh) sentPlans[e.Id] = PlanSnap.Of(fresh); else sent[e.Id] = json;
            }
            changed.Add(e);
        }
        // Only deletions of records the server already knows are sent; something made and removed
        // here never reached it.
        var deletes = Design.Removed.OfType<Entity>().Where(e => Known(e.Id))
            .Select(e => new RecordDelete(JobChangeApplier.TypeName(e), e.Id, e.Revision)).ToList();
        // Removed is cleared even when nothing is sent, so deletions of never-saved records do not
        // pile up.
        if (changes.Count == 0 && deletes.Count == 0)
        {
            Design.Removed.Clear();
            // even with nothing to say it still catches up on what the live feed announced
            if (_heard > _seq) await PullCoreAsync(null, null, null, ct);
            return;
        }

        var result = await _server.PostAsync<ChangeResult>($"api/jobs/{Design.Job.Id}/changes",
            new ChangeSet(changes, deletes), ct);
        foreach (var entity in changed)
        {
            // Only ids the server returned get a new revision; the others keep the one they had.
            if (result.Revisions.TryGetValue(entity.Id, out var rev)) entity.Revision = rev;
            // a fresh one is remembered as it stood once saved, one that existed as it was sent
            // A plan always has a sentPlans entry here, because both the diff and the creation
            // branches add one.
            if (entity is Plan) _plans[entity.Id] = sentPlans[entity.Id];
            else _snapshot[entity.Id] = Known(entity.Id) ? sent[entity.Id] : Serialize(entity);
        }
        foreach (var d in deletes) { _snapshot.Remove(d.Id); _plans.Remove(d.Id); }
        Design.Removed.Clear();

        // The sequence this save produced is passed in, so the pull skips our own changes.
        await PullCoreAsync(sent, sentPlans, result.Conflicts, ct, result.Seq);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Catch up on what others changed since the last pull.</summary>
    public async Task PullAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await PullCoreAsync(null, null, null, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task PullCoreAsync(Dictionary<Guid, string>? sent, Dictionary<Guid, PlanSnap>? sentPlans,
        List<string>? notes, CancellationToken ct, long own = 0)
    {
        // The skip value is the sequence our own save produced; the server leaves those changes
        // out so they are not merged back onto themselves.
        var u = await _server.GetAsync<JobUpdates>($"api/jobs/{Design.Job.Id}/changes?since={_seq}&skip={own}", ct);
        // our own save's changes are skipped, so the cursor has to move past them too
        if (own > 0 && u.Seq < own) u = u with { Seq = own };
        if (u.Full)
        {
            // the job was changed outright elsewhere; say so rather than patch it
            _seq = Math.Max(_seq, u.Seq);
            // surface the conflicts from what we just sent rather than dropping them
            if (notes != null && notes.Count > 0) Updated?.Invoke(new JobUpdate(new HashSet<Guid>(), new HashSet<string>(), [], notes, false));
            ChangedElsewhere?.Invoke(string.Join(", ", u.By));
            return;
        }

        var conflicts = new List<string>(notes ?? []);
        var changed = new HashSet<Guid>();
        var types = new HashSet<string>();
        var added = false;
        // Ids we deleted locally but have not saved yet; records coming down with these ids are
        // not added back.
        var removedIds = Design.Removed.OfType<Entity>().Select(e => e.Id).ToHashSet();
        var records = new Dictionary<Guid, string>();
        var plans = new Dictionary<Guid, (PlanSnap Snap, HashSet<Guid>? Shapes)>();
        // what a record has to come out matching before we'll trust the result
        var check = new Dictionary<Guid, (string Type, string Hash, Dictionary<Guid, string>? Shapes)>();
        // records whose diffs didn't apply cleanly, refetched whole
        var refetch = new HashSet<(string Type, Guid Id)>();

        // what each changed record would be if applied as-is, before we decide how
        // it merges with what we've got locally
        foreach (var p in u.Patches ?? [])
        {
            // Once a record is queued for a whole fetch, its later patches in the same batch are
            // useless; they would only build on a base we gave up on.
            if (refetch.Contains((p.Type, p.Id))) continue;
            // the field-value diff
            var obj = (JsonNode.Parse(p.Patch.GetRawText()) as JsonObject)!;
            // the server's own values beside the diff, laid on top once it is applied
            var meta = p.Meta is { ValueKind: JsonValueKind.Object } m ? JsonNode.Parse(m.GetRawText()) as JsonObject : null;

            if (p.Type == "plan")
            {
                // a plan's diff is applied to its snapshot, then checked against the
                // server's sums; one that doesn't match is fetched whole
                (PlanSnap? Snap, HashSet<Guid>? Shapes) start = plans.TryGetValue(p.Id, out var pp) ? pp
                    : _plans.TryGetValue(p.Id, out var had) ? (had, new HashSet<Guid>()) : (null, null);
                if (start.Snap == null) { refetch.Add((p.Type, p.Id)); continue; }
                var (applied, conflicting) = start.Snap.Apply(obj, new());
                if (meta is not null) applied = applied.WithMeta(meta);
                if (!applied.Matches(p.Hash, p.Shapes))
                {
                    refetch.Add((p.Type, p.Id));
                    continue;
                }
                // A null shapes set means every shape is compared later, so it stays null and is
                // not narrowed.
                conflicting.UnionWith(start.Shapes ?? []);
                plans[p.Id] = (applied, start.Shapes == null ? null : conflicting);
                continue;
            }

            // Later patches to the same record apply on top of the earlier result rather than the
            // stale snapshot.
            var local = records.TryGetValue(p.Id, out var earlier) ? JsonNode.Parse(earlier)
                : _snapshot.TryGetValue(p.Id, out var was) ? JsonNode.Parse(was) : null;
            if (local == null || !JobChangeApplier.Types.TryGetValue(p.Type, out var type))
            { refetch.Add((p.Type, p.Id)); continue; }
            var result = JsonMerge.Apply(local, obj, new(), "");
            if (meta is not null && result is JsonObject ro) foreach (var (k, v) in meta) ro[k] = v?.DeepClone();
            records[p.Id] = Serialize((Entity)JsonSerializer.Deserialize(result, type, ServerConnection.Json)!);
            check[p.Id] = (p.Type, p.Hash, null);
        }
        foreach (var (id, expect) in check)
        {
            // An empty hash means the server sent nothing to check, so the patched record is
            // trusted as it stands.
            if (expect.Hash.Length == 0 || !records.TryGetValue(id, out var text)) continue;
            // a record whose fingerprint doesn't match the server's is fetched whole
            if (JsonMerge.Fingerprint(JsonNode.Parse(text)!) != expect.Hash) refetch.Add((expect.Type, id));
        }

        // records we couldn't apply a diff cleanly to are fetched whole instead
        var whole = u.Records.ToList();
        if (refetch.Count > 0)
        {
            Refetches += refetch.Count;
            whole.AddRange(await _server.PostAsync<List<RecordChange>>(
                $"api/jobs/{Design.Job.Id}/records",
                refetch.Select(r => new RecordDelete(r.Type, r.Id, 0)).ToList(), ct));
        }

        // records that came down whole, by id
        var newOnes = new Dictionary<Guid, Entity>();
        foreach (var r in whole)
        {
            if (!JobChangeApplier.Types.TryGetValue(r.Type, out var type)) continue;
            var entity = (Entity)JsonSerializer.Deserialize(r.Data, type, ServerConnection.Json)!;
            newOnes[entity.Id] = entity;
            // Null shapes means every shape of a wholly fetched plan gets compared.
            if (entity is Plan plan) plans[entity.Id] = (PlanSnap.Of(plan), null);
            else records[entity.Id] = Serialize(entity);
        }

        // every record that came down, as the whole thing it now is on the server
        foreach (var (id, json) in records)
        {
            // a patched record's type is known from the patch; a whole one's from the entity
            var t = check.TryGetValue(id, out var c) ? c.Type : JobChangeApplier.TypeName(newOnes[id]);
            var current = Find(t, id);
            if (current == null)
            {
                // a record we don't hold; if we've already deleted it here it stays deleted
                _snapshot[id] = json;
                // The snapshot is still updated, so a delete we have not sent yet is not resent as
                // a fresh record.
                if (removedIds.Contains(id)) continue;
                var made = newOnes.TryGetValue(id, out var explicitNew) ? explicitNew : (Entity)JsonSerializer.Deserialize(json, JobChangeApplier.Types[t], ServerConnection.Json)!;
                ListOf(t)?.Add(made);
                added = true; types.Add(t); changed.Add(id);
                continue;
            }
            var local = Serialize(current);
            // The base for our local edits is what we just sent, if we sent this record, so edits
            // already on the server are not diffed and reapplied a second time.
            var start = sent != null && sent.TryGetValue(id, out var asSent) ? asSent : _snapshot.GetValueOrDefault(id);
            string final;
            // With no base, or with no local edit since the base, the server's version is taken as
            // it is.
            if (start == null || local == start) final = json;
            else
            {
                // our own edits since the last copy are laid back on top of theirs;
                // where both touched the same field, theirs is kept
                var lost = new List<string>();
                var merged = JsonSerializer.Deserialize(JsonMerge.Apply(
                    JsonNode.Parse(json)!, JsonMerge.Diff(JsonNode.Parse(start)!, JsonNode.Parse(local)!, true)!, lost, ""),
                    current.GetType(), ServerConnection.Json)!;
                final = Serialize((Entity)merged);
                // Fields lost on a record we sent ourselves are not reported, because that save's
                // own conflicts already came back in the notes.
                if (lost.Count > 0 && (sent?.ContainsKey(id) != true))
                    conflicts.Add($"{Describe(current)}: someone else changed " +
                        string.Join(", ", lost.Distinct().Take(4).Select(h => h.Length == 0 ? "it" : h)) + " at the same time, so theirs was kept");
            }
            // The snapshot always records the server's version, not the merged one, so local edits
            // laid on top still show as unsent on the next save.
            _snapshot[id] = json;
            // When the merged result equals what we hold, nothing is copied and nothing is
            // reported.
            if (final == local) continue;
            // in place, rather than swapping in a new one: everything pointing at
            // the old object has to still see the change rather than go stale
            InPlace.Copy(current, JsonSerializer.Deserialize(final, current.GetType(), ServerConnection.Json)!);
            // only count it as changed when its fingerprint differs
            if (Headend.Data.Api.JsonMerge.Fingerprint(JsonNode.Parse(final)!) != Headend.Data.Api.JsonMerge.Fingerprint(JsonNode.Parse(local)!)) { changed.Add(id); types.Add(t); }
        }

        foreach (var (id, (snap, compare)) in plans)
        {
            var local = Design.Plans.FirstOrDefault(p => p.Id == id);
            if (local == null)
            {
                _plans[id] = snap;
                if (removedIds.Contains(id)) continue;
                // a whole missing plan
                var made = newOnes.TryGetValue(id, out var newPlan) ? (Plan)newPlan : Materialize(snap);
                Design.Plans.Add(made);
                await FetchFilesAsync(made, ct);
                added = true; types.Add("plan"); changed.Add(id);
                continue;
            }
            // edits of ours that aren't in what came down are laid back on top of theirs
            var was = sentPlans != null && sentPlans.TryGetValue(id, out var justSent) ? justSent : _plans.GetValueOrDefault(id);
            PlanSnap now = snap;
            // Guid.Empty in TouchedPlans stands for every plan being touched.
            var pendingEdit = (sentPlans?.ContainsKey(id) ?? false) || Design.TouchedPlans.Contains(id) || Design.TouchedPlans.Contains(Guid.Empty);
            // Local plan edits are reapplied only when a save is pending for this plan or its
            // shape order moved. Otherwise a plan we left untouched takes the server's version
            // straight.
            if (was != null && (pendingEdit || ShapesMoved(local, was)))
            {
                var body = PlanSnap.Diff(was, PlanSnap.Of(local));
                if (body != null)
                {
                    var lost = new List<string>();
                    var (merged, moved) = snap.Apply(body, lost);
                    now = merged;
                    // Shapes our merge moved are added to the compared set, so ApplyInPlace also
                    // writes them and not just the ones the server changed.
                    compare?.UnionWith(moved);
                    if (lost.Count > 0 && sentPlans?.ContainsKey(id) != true)
                        conflicts.Add($"Plan {local.Name}: someone else changed " +
                            string.Join(", ", lost.Distinct().Take(4).Select(h => h.Length == 0 ? "it" : h)) + " at the same time, so theirs was kept");
                }
            }
            // As with records, the snapshot keeps the server's plan, not the merged plan, so our
            // unsent edits stay visible as a diff.
            _plans[id] = snap;
            if (ApplyInPlace(local, now, compare))
            {
                // underlays and background images arrive as file keys — listed on the
                // plan, so catching up a plan downloads the files it references along with it
                await FetchFilesAsync(local, ct);
                changed.Add(id); types.Add("plan");
            }
        }

        foreach (var d in u.Deleted)
        {
            _snapshot.Remove(d.Id);
            _plans.Remove(d.Id);
            var local = Find(d.Type, d.Id);
            if (local == null) continue;
            ListOf(d.Type)?.Remove(local);
            added = true; types.Add(d.Type); changed.Add(d.Id);
        }

        // Max keeps the cursor from moving backwards if the server answers with an older sequence
        // than one already applied.
        _seq = Math.Max(_seq, u.Seq);
        // Heard can never trail the applied sequence, so once a pull is done, heard greater than
        // seq only means a notice newer than this pull.
        _heard = Math.Max(_heard, _seq);
        var by = u.By.Where(b => !string.Equals(b, _server.User?.Email, StringComparison.OrdinalIgnoreCase)).ToList();
        if (changed.Count > 0 || conflicts.Count > 0)
            Updated?.Invoke(new JobUpdate(changed, types, by, conflicts, added));
    }

    /// <summary>
    /// Whether the local plan's shape order or count differs from what we started from (last pulled).
    /// </summary>
    private static bool ShapesMoved(Plan local, PlanSnap start)
    {
        // Any difference in count or position means the local order no longer matches the base.
        if (local.Entities.Count != start.Order.Count) return true;
        for (int i = 0; i < start.Order.Count; i++)
            if (local.Entities[i].Id != start.Order[i]) return true;
        return false;
    }
    private static Plan Materialize(PlanSnap snap)
    {
        var plan = JsonSerializer.Deserialize<Plan>(snap.Rest, ServerConnection.Json)!;
        plan.Entities = snap.Order.Select(id => JsonSerializer.Deserialize<CadEntity>(snap.Shapes[id], ServerConnection.Json)!).ToList();
        return plan;
    }

    /// <summary>Writes the plan over itself piecewise, not all at once: plain properties
    /// first, then every shape that already exists, then the order and count last.
    /// Returns whether anything changed.</summary>
    private static bool ApplyInPlace(Plan local, PlanSnap target, HashSet<Guid>? compare)
    {
        var changed = false;
        var prior = JsonSerializer.Serialize(local, PlanSnap.RestJson);
        if (prior != target.Rest)
        {
            // Entities is left out, so the shape objects survive and are updated individually
            // below.
            InPlace.Copy(local, JsonSerializer.Deserialize<Plan>(target.Rest, ServerConnection.Json)!, nameof(Plan.Entities));
            // only a difference in fingerprint counts as a change
            changed = Headend.Data.Api.JsonMerge.Fingerprint(JsonNode.Parse(prior)!) != Headend.Data.Api.JsonMerge.Fingerprint(JsonNode.Parse(target.Rest)!);
        }
        var have = new Dictionary<Guid, CadEntity>();
        // TryAdd keeps the first shape when an id appears twice, rather than throwing.
        foreach (var e in local.Entities) have.TryAdd(e.Id, e);
        var sameOrder = local.Entities.Count == target.Order.Count
            && local.Entities.Select(e => e.Id).SequenceEqual(target.Order);
        // null means every shape counts
        foreach (var id in compare ?? target.Order.ToHashSet())
        {
            // Shapes missing on either side are skipped here; the reorder below adds or drops
            // them.
            if (!target.Shapes.TryGetValue(id, out var json) || !have.TryGetValue(id, out var current)) continue;
            if (PlanSnap.ShapeJson(current) == json) continue;
            InPlace.Copy(current, JsonSerializer.Deserialize<CadEntity>(json, ServerConnection.Json)!);
            changed = true;
        }
        if (!sameOrder)
        {
            // Existing shape objects are reused, so anything referencing them still sees the
            // updates.
            var ordered = target.Order.Select(id => have.TryGetValue(id, out var e) ? e
                : JsonSerializer.Deserialize<CadEntity>(target.Shapes[id], ServerConnection.Json)!).ToList();
            local.Entities.Clear();
            local.Entities.AddRange(ordered);
            changed = true;
        }
        return changed;
    }

    private static string Describe(Entity e) => e switch
    {
        Door d => $"Door {d.Tag}", Device d => $"Device {d.Tag}", Location l => $"Location {l.Name}",
        Plan p => $"Plan {p.Name}", Job => "Job info", _ => "An item",
    };

    /// <summary>Files a plan references — its background images and its underlay —
    /// fetched along with the plan; a file the server can't give is skipped.</summary>
    private async Task FetchFilesAsync(Entity e, CancellationToken ct)
    {
        if (_files == null || e is not Plan plan) return;
        var keys = plan.Entities.Where(x => x.Kind == CadKind.Image && x.Text.Length > 0)
            .Select(x => x.Text).ToList();
        if (plan.Underlay is { } under
            && under.FileKey is { Length: > 0 } underlayKey)
            keys.Add(underlayKey);
        foreach (var key in keys.Distinct())
        {
            // A file the server cannot give is skipped, so one missing file does not block
            // catching up.
            try { await _files.EnsureLocalAsync(key, ct); }
            catch (ServerException) { }
        }
    }

    private Entity? Find(string type, Guid id) => type switch
    {
        "job" => Design.Job.Id == id ? Design.Job : null,
        _ => ListOf(type)?.OfType<Entity>().FirstOrDefault(e => e.Id == id),
    };

    private System.Collections.IList? ListOf(string type) => type switch
    {
        "location" => Design.Locations, "door" => Design.Doors, "device" => Design.Devices,
        "assignment" => Design.Assignments, "plan" => Design.Plans, "placement" => Design.Placements,
        "sold" => Design.SoldItems, "task" => Design.Tasks,
        "fieldchange" => Design.FieldChanges, _ => null,
    };

    /// <summary>A JSON null, for a change that carries no whole record.</summary>
    private static readonly JsonElement Null = JsonSerializer.SerializeToElement<object?>(null);

    /// <summary>Raised when the live feed says someone changed the job — the caller
    /// decides whether that's news worth surfacing.</summary>
    public event Action<string>? Poked;

    /// <summary>Joins the job's live feed: other people's changes each turn into a
    /// poke, instead of waiting out the polling interval.</summary>
    public async Task ConnectLiveAsync()
    {
        try
        {
            _hub = new HubConnectionBuilder()
                .WithUrl(_server.BaseUrl + "/hubs/jobs", o =>
                {
                    // SignalR does its own fetching rather than going through the
                    // one this connection configured, so it gets the same handler
                    // and certificate check
                    o.AccessTokenProvider = _server.AccessTokenAsync;
                    o.HttpMessageHandlerFactory = _ => _server.CreateHandler();
                    o.WebSocketConfiguration = ws =>
                        ws.RemoteCertificateValidationCallback =
                            (_, cert, _, errors) => _server.ValidateCertificate(cert, errors);
                })
                .WithAutomaticReconnect().Build();
            // the sequence comes with the word: anything we've already applied is
            // ignored, and the rest is remembered as heard
            _hub.On<Guid, string, long>("JobChanged", (jobId, by, seq) =>
            {
                // Notices at or below the applied sequence are already in the copy. Only the newer
                // ones raise the heard mark, which makes an otherwise empty save pull.
                if (jobId != Design.Job.Id || seq <= _seq) return;
                _heard = Math.Max(_heard, seq);
                Poked?.Invoke(by);
            });
            _hub.On<Guid, string>("JobDeleted", (jobId, by) =>
            { if (jobId == Design.Job.Id) ChangedElsewhere?.Invoke(by + " (deleted the job)"); });
            // reconnecting without the room would mean nothing further was ever heard,
            // and anything missed meanwhile has to be pulled
            _hub.Reconnected += async _ => { await _hub.InvokeAsync("Join", Design.Job.Id); _heard = long.MaxValue; Poked?.Invoke(""); };
            // Join is also sent on reconnect, since a new connection is not in the job's group.
            await _hub.StartAsync();
            await _hub.InvokeAsync("Join", Design.Job.Id);
        }
        catch { /* no live feed — polling still gets there, just later */ }
    }

    public async ValueTask DisposeAsync()
    {
        if (_hub != null)
        {
            // Leave can fail on a dropped connection; disposal has to go ahead anyway.
            try { await _hub.InvokeAsync("Leave", Design.Job.Id); } catch { }
            await _hub.DisposeAsync();
        }
    }
}
