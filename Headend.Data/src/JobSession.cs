using Headend.Core.Jobs;
using Headend.Core.Plans;
using Microsoft.EntityFrameworkCore;

namespace Headend.Data;

/// <summary>
/// One open job: the design being edited, saved through a single context. Saves are serialized.
/// New entities are added and removed ones deleted. A plan's shape rows are rewritten only when
/// they changed since the last save.
/// </summary>
public sealed class JobSession : IJobSession, IAsyncDisposable
{
    private readonly HeadendDbContext db;
    private readonly Dictionary<Guid, List<string>> _shapes = [];
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JobSession(HeadendDbContext db, JobDesign design)
    {
        this.db = db;
        Design = design;
        // Shape rows are snapshotted at open, so the first save skips any plan whose rows still
        // match what was loaded.
        foreach (var p in design.Plans) _shapes[p.Id] = p.Entities.Select(PlanShapes.ToRow).ToList();
    }

    public JobDesign Design { get; }

    /// <summary>Never fires: this session isn't shared in-process.</summary>
    public event Action<string>? ChangedElsewhere { add { } remove { } }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // Only one save runs at a time, because overlapping saves on one context would interleave
        // tracking and transactions.
        await _gate.WaitAsync(ct);
        try
        {
            foreach (var l in Design.Locations.Where(IsNew)) db.Add(l);
            foreach (var d in Design.Doors.Where(IsNew)) db.Add(d);
            foreach (var h in Design.Devices.Where(IsNew)) db.Add(h);
            foreach (var a in Design.Assignments.Where(IsNew)) db.Add(a);
            foreach (var p in Design.Plans.Where(IsNew)) db.Add(p);
            foreach (var r in Design.Placements.Where(IsNew)) db.Add(r);
            foreach (var s in Design.SoldItems.Where(IsNew)) db.Add(s);
            foreach (var t in Design.Tasks.Where(IsNew)) db.Add(t);
            foreach (var c in Design.FieldChanges.Where(IsNew)) db.Add(c);
            // A removed item that was never saved is still detached, so it is skipped rather than
            // deleted.
            foreach (var r in Design.Removed)
                if (db.Entry(r).State != EntityState.Detached) db.Remove(r);
            // The removed list is cleared before the commit, so a failed save will not retry those
            // deletes.
            Design.Removed.Clear();
            // Change detection runs before the check, so edits to tracked entities count as
            // changes.
            db.ChangeTracker.DetectChanges();

            var shapesChanged = false;
            // The list is materialized before any save, so it compares against the snapshot from
            // the last commit.
            var plansToWrite = PlansWithNewShapes().ToList();
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            if (db.ChangeTracker.HasChanges() || plansToWrite.Count > 0)
            {
                // Any change to the design also rewrites the job row.
                db.Entry(Design.Job).State = db.Entry(Design.Job).State == EntityState.Unchanged ? EntityState.Modified : db.Entry(Design.Job).State;
                await db.SaveChangesAsync(ct);
            }
            foreach (var (plan, rows) in plansToWrite)
            {
                // The last argument tells it whether this plan has no snapshot yet.
                await PlanShapes.ReplaceAllAsync(db, plan, !_shapes.ContainsKey(plan.Id), ct);
                shapesChanged = true;
                // Rewriting shapes also marks the plan modified, so its own row is saved with the
                // shape rows.
                if (db.Entry(plan).State == EntityState.Unchanged) db.Entry(plan).State = EntityState.Modified;
            }
            if (shapesChanged)
                await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // The snapshot is updated only after the commit, so if an earlier step throws it still
            // holds the last committed rows.
            foreach (var (plan, rows) in plansToWrite) _shapes[plan.Id] = rows;
            // Snapshots for plans that have left the design are dropped so the dictionary only
            // tracks current plans.
            foreach (var id in _shapes.Keys.Where(id => Design.Plans.All(p => p.Id != id)).ToList())
                _shapes.Remove(id);
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool IsNew(object e) => db.Entry(e).State == EntityState.Detached;

    private IEnumerable<(Plan Plan, List<string> Rows)> PlansWithNewShapes()
    {
        foreach (var plan in Design.Plans)
        {
            var rows = plan.Entities.Select(PlanShapes.ToRow).ToList();
            if (!_shapes.TryGetValue(plan.Id, out var old) || !old.SequenceEqual(rows))
                yield return (plan, rows);
        }
    }

    public ValueTask DisposeAsync() => db.DisposeAsync();
}
