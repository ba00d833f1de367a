/*
 * Reads and writes jobs, door presets and detail templates through contexts made by the openDb
 * factory. Most methods open their own context, run one query or save, and dispose it before
 * returning. OpenAsync instead loads a job's full design with tracking and hands the still-open
 * context to a JobSession, which the caller then owns and disposes. Every method that writes
 * through SaveChanges first sets CurrentUser to the user given at construction.
 */
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Core.Scheduling;
using Microsoft.EntityFrameworkCore;

namespace Headend.Data;

/// <summary>
/// Job storage: list, create, delete, then open a job and work a
/// <see cref="JobSession"/>.
/// </summary>
public sealed class JobStore(Func<HeadendDbContext> openDb, string user) : IJobsBackend
{
    public async Task<List<Job>> ListAsync(CancellationToken ct = default)
    {
        await using var db = openDb();
        // All jobs are loaded first; the newest-UpdatedAt-first ordering is then done in memory.
        var jobs = await db.Jobs.AsNoTracking().ToListAsync(ct);
        return jobs.OrderByDescending(j => j.UpdatedAt).ToList();
    }

    public async Task<Job> CreateAsync(Job job, CancellationToken ct = default)
    {
        await using var db = openDb();
        db.CurrentUser = user;
        // Both creator and updater start as the current user, and the same instance that was added
        // is returned.
        job.CreatedBy = job.UpdatedBy = user;
        db.Jobs.Add(job);
        await db.SaveChangesAsync(ct);
        return job;
    }

    public async Task DeleteAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var db = openDb();
        // ExecuteDeleteAsync issues set-based deletes that bypass change tracking, so no
        // SaveChanges is needed. Each table is cleared by JobId in turn, and the Jobs row itself
        // goes last.
        await db.SoldItems.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        // Remaining tasks too — everything is tied to a job.
        await db.JobTasks.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.FieldChanges.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.PlanPlacements.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.PlanShapes.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.Plans.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.PortAssignments.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.Devices.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.Doors.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.Locations.Where(d => d.JobId == jobId).ExecuteDeleteAsync(ct);
        await db.Jobs.Where(d => d.Id == jobId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Every task across every job, with its building's label so the UI
    /// can say <i>where</i> a task belongs without another round-trip per row.
    /// </summary>
    public async Task<TaskBoard> ListAllTasksAsync(CancellationToken ct = default)
    {
        await using var db = openDb();
        var tasks = await db.JobTasks.AsNoTracking().ToListAsync(ct);
        // Only tasks that have a location contribute an id, and the HashSet drops duplicates.
        // Tasks without a location get no label.
        var ids = tasks.Where(t => t.LocationId is not null).Select(t => t.LocationId!.Value).ToHashSet();
        // The id set becomes an IN filter, so only the referenced locations are fetched. A task
        // whose location row no longer exists simply has no entry in the dictionary.
        var labels = (await db.Locations.AsNoTracking()
                .Where(l => ids.Contains(l.Id))
                .ToListAsync(ct))
            .ToDictionary(l => l.Id, l => l.Label);
        return new TaskBoard(tasks, labels);
    }

    /// <summary>
    /// Every recorded change across every job, with each one's subject
    /// resolved to its current name, so the overview can say which door,
    /// device or task was touched.
    /// </summary>
    public async Task<FieldChangeBoard> ListAllFieldChangesAsync(CancellationToken ct = default)
    {
        await using var db = openDb();
        var changes = await db.FieldChanges.AsNoTracking().ToListAsync(ct);
        // A change may point at a door, a device and/or a task. OfType<Guid> drops the null ids,
        // leaving one set to look up across all three tables.
        var ids = changes
            .SelectMany(c => new Guid?[] { c.DoorId, c.DeviceId, c.TaskId })
            .OfType<Guid>().ToHashSet();
        var names = new Dictionary<Guid, string>();
        // Later loops overwrite earlier ones for the same id, so a device name wins over a door
        // name, and a door name wins over a task name.
        foreach (var t in await db.JobTasks.AsNoTracking().Where(t => ids.Contains(t.Id)).ToListAsync(ct))
            names[t.Id] = t.Title;
        foreach (var d in await db.Doors.AsNoTracking().Where(d => ids.Contains(d.Id)).ToListAsync(ct))
            names[d.Id] = "Door " + d.Tag;
        foreach (var d in await db.Devices.AsNoTracking().Where(d => ids.Contains(d.Id)).ToListAsync(ct))
            names[d.Id] = d.Tag.Length > 0 ? d.Tag : d.Type.Label;
        return new FieldChangeBoard(changes, names);
    }

    /// <summary>An open database for the interface; the client disposes it when done.</summary>
    async Task<IJobSession> IJobsBackend.OpenAsync(Guid jobId, CancellationToken ct) => await OpenAsync(jobId, ct);

    public async Task<JobSession> OpenAsync(Guid jobId, CancellationToken ct = default)
    {
        // The context is not disposed here on success, because the returned JobSession takes it
        // over along with every tracked entity loaded below.
        var db = openDb();
        db.CurrentUser = user;
        try
        {
            // SingleAsync throws when no job has this id. That exception reaches the catch, which
            // disposes the context before rethrowing.
            var job = await db.Jobs.SingleAsync(j => j.Id == jobId, ct);
            // These queries track their results, unlike the list methods, so edits made through
            // the session can be saved on this same context.
            var locations = await db.Locations.Where(x => x.JobId == jobId).ToListAsync(ct);
            var doors = await db.Doors.Where(x => x.JobId == jobId)
                .OrderBy(x => x.SortOrder).ToListAsync(ct);
            var devices = await db.Devices.Where(x => x.JobId == jobId)
                .OrderBy(x => x.SortOrder).ToListAsync(ct);
            var assignments = await db.PortAssignments.Where(x => x.JobId == jobId).ToListAsync(ct);
            var plans = await db.Plans.Where(x => x.JobId == jobId)
                .OrderBy(x => x.SortOrder).ToListAsync(ct);
            // Shapes for the plans just loaded are fetched through the same context before the
            // design is assembled.
            await PlanShapes.LoadIntoAsync(db, plans, ct);
            var placements = await db.PlanPlacements.Where(x => x.JobId == jobId).ToListAsync(ct);
            var sold = await db.SoldItems.Where(x => x.JobId == jobId).ToListAsync(ct);
            var tasks = await db.JobTasks.Where(x => x.JobId == jobId)
                .OrderBy(x => x.SortOrder).ToListAsync(ct);
            // Changes are kept in Number order, while doors, devices, plans and tasks follow
            // SortOrder.
            var changes = await db.FieldChanges.Where(x => x.JobId == jobId)
                .OrderBy(x => x.Number).ToListAsync(ct);

            return new JobSession(db, new JobDesign(
                job, locations, doors, devices, assignments, plans, placements,
                sold, tasks, changes));
        }
        catch
        {
            // Any failure while loading disposes the context so it is not left open, and the
            // original exception is still thrown.
            await db.DisposeAsync();
            throw;
        }
    }

    // -- door presets --------------------------------------------------------

    /// <summary>Every saved door preset, by name.</summary>
    public async Task<List<DoorPreset>> ListPresetsAsync(CancellationToken ct = default)
    {
        await using var db = openDb();
        var rows = await db.DoorPresets.AsNoTracking().ToListAsync(ct);
        // The string sort uses the default comparer, whereas details below sort by ordinal
        // case-insensitive name.
        return rows.OrderBy(p => p.Name).ToList();
    }

    /// <summary>Create the preset, or replace its name and item list.</summary>
    public async Task SavePresetAsync(DoorPreset preset, CancellationToken ct = default)
    {
        await using var db = openDb();
        db.CurrentUser = user;
        // This is a tracked lookup, so changes to an existing preset are saved by SaveChanges
        // without calling Update.
        var existing = await db.DoorPresets.SingleOrDefaultAsync(p => p.Id == preset.Id, ct);
        if (existing is null)
        {
            // A new preset's items are given its id before the whole graph is added.
            foreach (var item in preset.Items) item.PresetId = preset.Id;
            db.DoorPresets.Add(preset);
        }
        else
        {
            existing.Name = preset.Name;
            existing.DoorType = preset.DoorType;
            // The stored items are removed and rebuilt from the incoming ones. Only the TypeKey,
            // PartId, Quantity and Responsibility fields are copied, so the caller's item objects
            // are never attached.
            db.RemoveRange(existing.Items);
            existing.Items = preset.Items.Select(i => new DoorPresetItem
            {
                PresetId = existing.Id, TypeKey = i.TypeKey, PartId = i.PartId,
                Quantity = i.Quantity, Responsibility = i.Responsibility,
            }).ToList();
            db.AddRange(existing.Items);
        }
        await db.SaveChangesAsync(ct);
    }

    // -- detail library -------------------------------------------------------

    public async Task<List<DetailTemplate>> ListDetailsAsync(CancellationToken ct = default)
    {
        await using var db = openDb();
        return (await db.DetailTemplates.AsNoTracking().ToListAsync(ct))
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Create the detail, or replace what it holds.
    /// Returns the stored row.</summary>
    public async Task<DetailTemplate> SaveDetailAsync(DetailTemplate detail, CancellationToken ct = default)
    {
        await using var db = openDb();
        db.CurrentUser = user;
        var existing = await db.DetailTemplates.SingleOrDefaultAsync(d => d.Id == detail.Id, ct);
        if (existing is null)
        {
            // A non-empty CreatedBy on the incoming detail is kept; only an empty one is filled
            // with the current user.
            detail.CreatedBy = detail.CreatedBy.Length > 0 ? detail.CreatedBy : user;
            detail.Stamp(user);
            db.DetailTemplates.Add(detail);
            await db.SaveChangesAsync(ct);
            return detail;
        }
        existing.Name = detail.Name;
        existing.Notes = detail.Notes;
        // The lists are copied and each entity is cloned, so the stored row does not share list
        // instances with the caller.
        existing.PartIds = detail.PartIds.ToList();
        existing.DoorItems = detail.DoorItems.ToList();
        existing.LockWords = detail.LockWords;
        existing.Entities = detail.Entities.Select(e => e.Clone()).ToList();
        existing.Width = detail.Width;
        existing.Height = detail.Height;
        existing.Source = detail.Source;
        existing.Touch(user);
        await db.SaveChangesAsync(ct);
        // The tracked stored row is returned, not the detail that was passed in.
        return existing;
    }

    public async Task DeleteDetailAsync(Guid detailId, CancellationToken ct = default)
    {
        await using var db = openDb();
        // An unknown id is a no-op, with nothing removed and nothing saved.
        var row = await db.DetailTemplates.SingleOrDefaultAsync(x => x.Id == detailId, ct);
        if (row is not null)
        {
            db.Remove(row);
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task DeletePresetAsync(Guid presetId, CancellationToken ct = default)
    {
        await using var db = openDb();
        // As with details, a preset id that matches no row leaves the database untouched.
        var row = await db.DoorPresets.SingleOrDefaultAsync(x => x.Id == presetId, ct);
        if (row is not null)
        {
            db.Remove(row);
            await db.SaveChangesAsync(ct);
        }
    }
}
