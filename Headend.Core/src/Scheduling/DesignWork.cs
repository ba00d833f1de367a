using Headend.Core.Jobs;

namespace Headend.Core.Scheduling;

/// <summary>A deliverable the generator may create, and whether it comes by default.</summary>
public sealed record DesignDeliverable(string Key, string Title, int Days, bool Include = true, string AssignedTo = "");

/// <summary>
/// The design phase the crew can see, so "we owe the customer drawings" lives in the schedule
/// instead of in someone's desk drawer. The tasks themselves are <see cref="JobTask"/> with
/// <see cref="JobTask.Track"/> = Design, created by the generator (so they can see what is
/// already on the list and add only what is missing) and progress that is read off the document
/// itself rather than reported.
/// </summary>
public static class DesignWork
{
    /// <summary>
    /// Phase these belong to in the task list. Everything else about them — the trade, the state,
    /// who is assigned — is ordinary and can be changed.
    /// </summary>
    public const string Phase = "Design";

    /// <summary>
    /// The deliverables and the dependencies between them, in the order a job proceeds. The
    /// defaults are deliberately generous — the duration is whatever the author actually spends,
    /// not what they bill — and the reviewer's boxes are in. A user who does not do drawing at all
    /// unticks it once.
    /// </summary>
    public static List<DesignDeliverable> Defaults(JobDesign job)
    {
        var list = new List<DesignDeliverable>
        {
            new("design:doors", "Door list and hardware schedule", 3),
            new("design:plans", "Device locations on floor plans", 5),
            new("design:risers", "Risers, panel layouts and port schedules", 3),
            new("design:battery", "Battery and power calculations", 1),
        };
        // Camera and network deliverables are offered only when the job has at least one
        // standalone camera.
        if (job.StandaloneDevices.Any(d => d.TypeKey == "camera"))
        {
            list.Add(new("design:cameras", "Camera locations and views", 3));
            list.Add(new("design:network", "IP addresses and switch port schedule", 1));
        }
        if (job.Equipment().Any(d => d.TypeKey is "multiplexer" or "encoder" or "decoder" or "signal-processing"))
            list.Add(new("design:racks", "Rack elevations", 1));
        // Entries are added in job order, and Build chains tasks in the order given, so reordering
        // this list reorders the schedule.
        list.Add(new("submittal-send", "Build and send product data submittal", 2));
        list.Add(new("design:review", "Drawing set for review", 2));
        list.Add(new("design:comments", "Answer review comments", 2));
        list.Add(new("design:ifc", "Issue for construction (IFC) drawings", 1));
        // As-builts are listed but off by default, so Build skips them unless the user ticks them.
        list.Add(new("as-builts", "As-built drawings", 2, false));
        return list;
    }

    /// <summary>
    /// The design tasks to add: one per deliverable not already on the list. They run back to back
    /// from <paramref name="start"/> with a dependency between each, so the order on the schedule
    /// is the order of the work; the author reshuffles in the list when a real job overlaps.
    /// </summary>
    public static List<JobTask> Build(JobDesign job, IReadOnlyList<JobTask> existing,
        IEnumerable<DesignDeliverable> picked, DateOnly start, string user, int firstSortOrder)
    {
        // Tasks without a generated key were made by hand and never block a deliverable; keyed
        // ones block re-adding, so running Build twice adds nothing new.
        var have = existing.Where(t => t.GeneratedKey.Length > 0).Select(t => t.GeneratedKey).ToHashSet();
        var added = new List<JobTask>();
        // Sort order is pre-incremented, so the first task gets firstSortOrder + 1.
        var sort = firstSortOrder;
        JobTask? previous = null;
        foreach (var d in picked.Where(d => d.Include && !have.Contains(d.Key)))
        {
            var task = new JobTask
            {
                JobId = job.Job.Id, CompanyId = job.Job.CompanyId, CreatedBy = user, UpdatedBy = user,
                Track = TaskTrack.Design,
                Phase = d.Key == "as-builts" ? "Closeout" : Phase,
                Title = d.Title, Trade = "Us", AssignedTo = d.AssignedTo.Trim(),
                Duration = Math.Max(1, d.Days), GeneratedKey = d.Key, SortOrder = ++sort,
                DependsOn = previous is null ? [] : [previous.Id],
                Start = previous is null ? start : null,
            };
            added.Add(task);
            previous = task;
        }
        return added;
    }

    /// <summary>
    /// How complete a deliverable is, read off the document. A number a person doesn't have to
    /// keep is a number that stays true — the door list is "done" when the doors are in it, not
    /// when someone ticks a checkbox they will forget.
    /// </summary>
    public static string Progress(JobTask task, JobDesign job, Library.PartIndex parts)
    {
        var closets = job.Closets.ToList();
        switch (task.GeneratedKey)
        {
            case "design:doors":
            {
                if (job.Doors.Count == 0) return "No doors entered yet";
                var unplaced = job.Doors.Count(d => d.ClosetId is null);
                // Only items the installer supplies count toward missing parts; items others
                // provide are ignored.
                var noPart = job.Doors.SelectMany(job.DevicesOn).Count(d => d.PartId is null && d.Responsibility == Responsibility.Us);
                return $"{job.Doors.Count} doors" + (unplaced > 0 ? $" · {unplaced} without a closet" : "") +
                    (noPart > 0 ? $" · {noPart} items without a part" : " · all items have parts");
            }
            case "design:plans":
            {
                var placeable = job.Doors.Count + job.StandaloneDevices.Count();
                if (placeable == 0) return "";
                // Distinct targets stop a door placed on two plans from counting twice, and the
                // Min caps the count at the total if placements point at removed items.
                var placed = job.Placements.Select(p => p.TargetId).Distinct().Count();
                // Detail sheets are excluded from the plan count.
                return $"{Math.Min(placed, placeable)} of {placeable} doors and devices placed on {job.Plans.Count(p => !p.IsDetailSheet)} plan(s)";
            }
            case "design:risers":
            {
                // Head-end equipment and items with no port needs are left out, so the count
                // covers only items that must be wired to a board.
                var needing = job.Devices.Where(d => d.Type.Scope != ComponentScope.HeadEnd
                    && Design.PortNeeds.For(d, parts).Count > 0).ToList();
                var connected = needing.Count(d => job.Assignments.Any(a => a.DeviceId == d.Id));
                var boards = closets.Count(c => job.Equipment(c.Id).Any(e => e.TypeKey == ComponentTypes.Controller.Key));
                var problems = Design.DesignCheck.Run(job, parts).Count(p => p.Severity == Design.Severity.Error);
                return $"{connected} of {needing.Count} items connected to a board · {boards} of {closets.Count} closets have a controller"
                    + (problems > 0 ? $" · {problems} design errors" : "");
            }
            case "design:battery":
            {
                // A closet with zero amp-hours provided is not counted as meeting battery, even if
                // the check passes.
                var ok = closets.Select(c => Design.PowerCalculator.ForCloset(job, parts, c.Id)).Count(r => r.MeetsBattery && r.ProvidedAh > 0);
                return closets.Count == 0 ? "" : $"{ok} of {closets.Count} closets have enough battery";
            }
            case "design:cameras":
            {
                var cams = job.StandaloneDevices.Where(d => d.TypeKey == "camera").ToList();
                var placed = cams.Count(c => job.Placements.Any(p => p.DeviceId == c.Id));
                return $"{placed} of {cams.Count} cameras placed on plans";
            }
            case "design:network":
            {
                var net = job.Devices.Where(d => d.TypeKey is "camera" or "controller" or "intercom-station").ToList();
                return net.Count == 0 ? "" : $"{net.Count(d => d.IpAddress.Length > 0)} of {net.Count} network devices have an IP address";
            }
            case "submittal-send":
            {
                // The last submittal in the list is taken as the latest.
                var latest = job.Job.Submittals.LastOrDefault();
                return latest is null ? "No submittal built yet" : $"Submittal {latest.Label} {Submittals.SubmittalStatuses.Text(latest.Status).ToLowerInvariant()} ({latest.Date.LocalDateTime:M/d})";
            }
            case "design:review" or "design:ifc" or "as-builts":
            {
                // The review task accepts any issue, so its empty filter matches the newest issue
                // of any status; IFC and as-builts look for their word in the status, ignoring
                // case.
                var want = task.GeneratedKey switch { "design:ifc" => "CONSTRUCTION", "as-builts" => "AS-BUILT", _ => "" };
                var issue = job.Job.Issues.LastOrDefault(i => want.Length == 0 || i.Status.Contains(want, StringComparison.OrdinalIgnoreCase));
                return issue is null ? "Not issued yet" : $"Rev {issue.Label} issued {issue.Date.LocalDateTime:M/d} ({issue.Status.ToLowerInvariant()})";
            }
            // Tasks with no generated key, or a key not listed here, show no progress.
            default: return "";
        }
    }
}
