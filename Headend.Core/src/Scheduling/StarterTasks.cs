/*
 * Builds the task list for a job's starter schedule from its design and the tasks it already has.
 * It creates each task only when its key is not already taken. AreaOf places each door or
 * standalone device in a building or floor, and Build groups the work by those areas. Build then
 * chains the preconstruction, per-area, programming and closeout tasks through DependsOn ids, and
 * the caller gets back only the new ones.
 */
using Headend.Core.Jobs;

namespace Headend.Core.Scheduling;

/// <summary>
/// Generates a starter schedule from the design: kickoff and submittal, equipment ordering and lead time,
/// GC milestones for each area, programming, punch list and closeout. Idempotent — re-running adds only
/// what is missing, via GeneratedKey.
/// </summary>
public static class StarterTasks
{
    /// <summary>
    /// The array lists the six phases in schedule order.
    /// </summary>
    public static readonly string[] Phases = {
        PhasePrecon, PhaseRough, PhaseTrim, PhaseHeadEnd, PhaseTest, PhaseCloseout
    };

    public const string PhasePrecon = "Preconstruction";
    public const string PhaseRough = "Rough-in";
    public const string PhaseTrim = "Trim-out";
    public const string PhaseHeadEnd = "Head-end";
    public const string PhaseTest = "Programming & testing";
    public const string PhaseCloseout = "Closeout";

    /// <summary>The area a door/device belongs to — the nearest enclosing area above its room, else above its closet, else the closet.</summary>
    public static Location AreaOf(JobDesign job, System.Guid? roomId, System.Guid? closetId)
    {
        // The room is tried first and the closet second, so a room inside a building or floor wins
        // over the closet's area.
        foreach (var cid in new[] { roomId, closetId })
        {
            var n = job.FindLocation(cid);
            // The walk starts at the location itself, so a room that is itself a Floor is
            // returned. The 20-step cap ends the climb on very deep or looping parent chains.
            for (int i = 0; n != null && i < 20; n = job.FindLocation(n.ParentId), i++)
                if (n.Kind is LocationKind.Building or LocationKind.Floor)
                    return n;
        }

        // When neither chain reaches a Building or Floor, the closet location itself is the
        // answer.
        return job.FindLocation(closetId);
    }

    /// <summary>
    /// The start date is given only to the kickoff task. A non-empty platform is put into the
    /// programming task's title.
    /// </summary>
    public static List<JobTask> Build(JobDesign job, IReadOnlyList<JobTask> existing, string user,
        System.DateOnly start, string platform)
    {
        // Existing tasks with an empty GeneratedKey are ignored. Two existing tasks with the same
        // key would make ToDictionary throw.
        var have = existing.Where(t => t.GeneratedKey.Length > 0).ToDictionary(t => t.GeneratedKey);
        var added = new List<JobTask>();
        // New tasks are numbered after the highest existing SortOrder. For example, if the highest
        // is 7, the first task added gets 8. With no existing tasks, numbering starts at 1.
        int order = existing.Select(t => t.SortOrder).DefaultIfEmpty(0).Max();

        JobTask GetOrAdd(string key, string phase, string title, string? trade, int days,
            System.Collections.Generic.IEnumerable<JobTask> after,
            System.Collections.Generic.IEnumerable<string>? checklist = null,
            System.Guid? location = null, bool milestone = false, System.DateOnly? startOn = null)
        {
            // A matching existing task is returned unchanged, so new tasks can depend on its Id.
            if (have.TryGetValue(key, out var t)) return t;
            t = new JobTask
            {
                JobId = job.Job.Id,
                CompanyId = job.Job.CompanyId,
                CreatedBy = user,
                UpdatedBy = user,
                GeneratedKey = key,
                Phase = phase,
                Title = title,
                Trade = trade,
                Duration = milestone ? 0 : System.Math.Max(1, days),
                Milestone = milestone,
                LocationId = location,
                SortOrder = ++order,
                Start = startOn,
                DependsOn = after.OfType<JobTask>().Select(a => a.Id).Distinct().ToList(),
                Checklist = (checklist ?? System.Array.Empty<string>())
                    .Select(c => new ChecklistItem { Text = c }).ToList(),
            };
            // Storing the new task makes a repeat of the same key in this run return this same
            // instance.
            have[key] = t;
            added.Add(t);
            return t;
        }

        // A door with no resolvable area gets Guid.Empty, which puts it in a single "Whole job"
        // bucket.
        System.Guid Area(Door d) => AreaOf(job, d.RoomId, d.ClosetId)?.Id ?? System.Guid.Empty;
        System.Guid AreaDev(Device d) => AreaOf(job, d.RoomId, d.ClosetId)?.Id ?? System.Guid.Empty;
        // The result is a ceiling with a floor of 1. For example, 45 items at 20 per day gives
        // ceil(2.25) = 3 days, and 0 items gives 1 day.
        int Days(int count, int perDay) => System.Math.Max(1, (int)System.Math.Ceiling(count / (double)perDay));

        // Ids that FindLocation cannot resolve sort after every real location.
        int AreaOrder(System.Guid id) => job.FindLocation(id)?.SortOrder ?? int.MaxValue;
        string AreaPath(System.Guid id) => job.PathOf(id);
        string AreaName(System.Guid id) => id == System.Guid.Empty ? "Whole job" : job.PathOf(id);

        // Only the group keys are used from this, so each area with at least one door is counted
        // once.
        var doorsByArea = job.Doors.OrderBy(d => d.SortOrder).GroupBy(Area).ToList();
        var devsByArea = job.StandaloneDevices.GroupBy(AreaDev).ToDictionary(g => g.Key, g => g.ToList());
        // This merges the areas that have doors with the areas that have standalone devices. Ties
        // in location order are broken by path.
        var areas = doorsByArea.Select(g => g.Key)
            .Concat(devsByArea.Keys)
            .Distinct()
            .OrderBy(AreaOrder)
            .ThenBy(AreaPath)
            .ToList();
        var closets = job.Closets.ToList();

        // ── Preconstruction ──────────────────────────────────────────────────
        var kickoff = GetOrAdd("kickoff", PhasePrecon, "Kickoff / coordination meeting with GC", "Us", 1, System.Array.Empty<JobTask>(),
            new[] { "Get GC schedule and area turnover dates", "Confirm who supplies and installs door hardware",
                    "Confirm power at each closet", "Confirm owner IT contact for network", "Exchange contact list" },
            startOn: start);
        var submittalSend = GetOrAdd("submittal-send", PhasePrecon, "Build and send product data submittal", "Us", 3, new[] { kickoff });
        var submittal = GetOrAdd("submittal-approved", PhasePrecon, "Submittal approved", "Engineer / architect", 0,
            new[] { submittalSend }, milestone: true);
        var orderTask = GetOrAdd("order", PhasePrecon, "Order equipment", "Us", 1, new[] { submittal });
        // Lead time is a fixed 15 days between ordering and the equipment arriving on site.
        var lead = GetOrAdd("lead-time", PhasePrecon, "Equipment lead time", "Distributor", 15, new[] { orderTask });
        var onSite = GetOrAdd("on-site", PhasePrecon, "Equipment on site", "Distributor", 0, new[] { lead }, milestone: true);

        // Each door with devices supplied by others becomes one checklist line, such as its tag
        // followed by those devices' short labels.
        var others = job.Doors.Where(d => job.DevicesOn(d).Any(x => x.Responsibility == Responsibility.Others))
            .Select(d => "Door " + d.Tag + ": " + string.Join(", ", job.DevicesOn(d)
                .Where(x => x.Responsibility == Responsibility.Others).Select(x => x.Type.ShortLabel)))
            .ToList();
        // The coordination task is created only when at least one such door exists.
        if (others.Count > 0)
            GetOrAdd("hardware-coord", PhasePrecon, "Coordinate door hardware supplied by others", "Us", 2, new[] { kickoff }, others);
        var network = GetOrAdd("network-info", PhasePrecon, "Network info from owner IT (IP addresses, VLAN, switch ports)", "Owner IT", 10, new[] { kickoff });
        // Each closet's label becomes one checklist item.
        if (closets.Count > 0)
            GetOrAdd("power-circuits", PhasePrecon, "Dedicated power circuit at each closet", "Electrician", 10, new[] { kickoff },
                closets.Select(c => c.Label));

        // ── Rough-in: GC milestones for each area ──
        foreach (var areaId in areas)
        {
            var name = AreaName(areaId);
            // The whole-job bucket gets no LocationId.
            var loc = areaId == System.Guid.Empty ? null : (System.Guid?)areaId;
            // The area Guid is part of each key, so every area gets its own three milestones, and
            // a rerun finds them again.
            var ready = GetOrAdd($"area-ready:{areaId}", PhaseRough, "Area ready for rough-in – " + name, "GC", 0, new[] { kickoff }, milestone: true, location: loc);
            GetOrAdd($"ceilings:{areaId}", PhaseRough, "Ceilings close – " + name, "GC", 0, new[] { ready }, milestone: true, location: loc);
            GetOrAdd($"doors-hung:{areaId}", PhaseTrim, "Doors, frames and hardware installed – " + name, "Door hardware", 0, new[] { ready }, milestone: true, location: loc);
        }

        // Programming takes one day per 20 doors, rounded up, plus one day. For example, 30 doors
        // gives 2 + 1 = 3 days. It waits on both the network info and the equipment on site.
        int doorCount = System.Math.Max(1, job.Doors.Count);
        // Programming follows equipment arrival and the network info.
        var program = GetOrAdd("program", PhaseTest, "Program " + (platform.Length > 0 ? platform : "the system"), "Us",
            Days(doorCount, 20) + 1, new[] { network, onSite },
            new[] {
                "Doors / readers entered", "Card formats", "Access levels and schedules",
                "Alarm monitoring", "Owner cardholder import",
            });
        var punch = GetOrAdd("punch", PhaseTest, "Punch list walk with GC / owner", "Us", 1, new[] { program });
        var training = GetOrAdd("training", PhaseCloseout, "Owner training", "Us", 1, new[] { punch });
        // Training, as-builts and O&M all start after the punch list and can run side by side.
        // Final acceptance waits for all three.
        var asBuilts = GetOrAdd("as-builts", PhaseCloseout, "As-built drawings", "Us", 2, new[] { punch });
        var om = GetOrAdd("om", PhaseCloseout, "O&M manuals and warranty letter", "Us", 2, new[] { punch });
        GetOrAdd("final", PhaseCloseout, "Final acceptance", "Owner", 0, new[] { training, asBuilts, om }, milestone: true);

        // Tag the tasks the starter just made with the lane that owns them.
        foreach (var task in added)
            task.Track = task.GeneratedKey switch
            {
                "submittal-send" or "as-builts" => TaskTrack.Design,
                "program" or "training" => TaskTrack.TechServices,
                _ => TaskTrack.Coordination,
            };

        // Existing tasks that were reused are not returned. Their Track is also left as it was.
        return added;
    }
}
