using Headend.Core.Jobs;

namespace Headend.Core.Scheduling;

// Generate the per-stop field sequence (closet) as linked, phase-tagged tasks, then wire the
// office/field hand-off against them. Tasks are tagged by generated-key prefix: the closet name in
// the title is presentation, the key is what rebuilding matches on.
public static class FieldPlan
{
    public const string KeyPrefix = "field:";
    public const string Phase = "Field work";
    public const string HeadEnd = "Install head-end equipment";
    public const string Pull = "Pull cable";
    public const string Mount = "Mount devices and terminate at doors";
    public const string Panel = "Terminate panel";
    public const string PowerUp = "Power up and bring online";
    public const string Test = "Test doors and devices";

    public static readonly string[] Steps =
    [
        HeadEnd, Pull, Mount, Panel, PowerUp, Test,
    ];

    // Steps whose checklist carries door (and reader) refs and which may split into several tasks
    // when one step holds more than DoorsPerTask doors. Head-end, panel, and power-up stay whole:
    // splitting them would repeat the equipment list or the program link on every task.
    private static readonly HashSet<string> DoorSteps = [Pull, Mount, Test];

    // Head-end devices one crew installs in a day.
    private const double HeadEndDevicesPerCrewDay = 8;

    // How many doors or devices one crew does in a day, by step.
    private static int PerDay(string step) => step switch
    {
        Pull => 6,
        Mount => 8,
        Test => 12,
        Panel => 10,
        _ => 8,
    };

    public static string ItemName(JobDesign job, Guid id)
    {
        var door = job.Doors.FirstOrDefault(d => d.Id == id);

        if (door is null)
        {
            var device = job.Devices.FirstOrDefault(x => x.Id == id);
            // An id that matches neither a door nor a device still yields a name, so titles and
            // checklists never fail on a deleted item.
            return device is null ? "(removed)" : $"{device.Type.ShortLabel} {device.Tag}".Trim();
        }

        // The description in parentheses is left out when it is empty.
        return $"Door {door.Tag}" + (door.Description.Length > 0 ? $" ({door.Description})" : "");
    }

    // A stop's doors, then its standalone devices, in list order.
    public static List<Guid> ItemsOf(JobDesign job, Guid closetId) =>
        [.. job.Doors.Where(d => d.ClosetId == closetId).OrderBy(d => d.SortOrder).Select(d => d.Id),
               .. job.StandaloneDevices.Where(d => d.ClosetId == closetId).OrderBy(d => d.SortOrder).Select(d => d.Id),];

    // Position in a custom order, anything not listed after everything listed, original order within that.
    internal static int Pos(List<Guid> list, Guid id)
    {
        var i = list.IndexOf(id);
        // Ids not in the list sort after every listed id. The caller's ThenBy keeps their original
        // order.
        return i < 0 ? int.MaxValue : i;
    }

    // What to pre-fill when reopening the planner: the stops and door/device order read back off
    // the generated field tasks, in position order. Stops and items not found there follow in
    // their original order.
    public static List<FieldStop> Remembered(JobDesign job, IReadOnlyList<JobTask> tasks)
    {
        var ordered = tasks.Where(t => t.GeneratedKey.StartsWith(KeyPrefix, StringComparison.Ordinal))
                           .OrderBy(t => t.SortOrder).ToList();

        // A closet ranks by its first appearance among the field tasks in position order.
        var closetRank = ordered.Where(t => t.LocationId is not null)
                                .Select(t => t.LocationId!.Value).Distinct().ToList();

        var itemRank = ordered.SelectMany(t => t.Checklist).Where(c => c.RefId is not null)
                              .Select(c => c.RefId!.Value).Distinct().ToList();

        return job.Closets.Select((c, i) => (c, i))
                  .OrderBy(x => Pos(closetRank, x.c.Id)).ThenBy(x => x.i)
                  .Select(x => new FieldStop(x.c.Id, ItemsOf(job, x.c.Id)
                                             .Select((id, i) => (id, i))
                                             .OrderBy(y => Pos(itemRank, y.id)).ThenBy(y => y.i)
                                             .Select(y => y.id).ToList()))
                  .ToList();
    }

    // One task per (stop, step); per-door steps split into runs of DoorsPerTask items when the
    // stop holds more than that. Sequenced per options.Order. Returned in position order for Link.
    public static List<JobTask> Build(JobDesign job, FieldPlanOptions o, string user, int firstSortOrder)
    {
        // Steps always keep the fixed Steps order, whatever order the options list them in.
        var steps = Steps.Where(o.Steps.Contains).ToList();

        var plan = new List<(int stop, int step, int chunk, List<Guid> items)>();
        for (var s = 0; s < o.Stops.Count; s++)
        {
            var stop = o.Stops[s];
            for (var st = 0; st < steps.Count; st++)
            {
                if (!DoorSteps.Contains(steps[st]))
                {
                    // Panel is whole but still lists the stop's doors and devices. Head-end and
                    // power-up get an empty item list here.
                    plan.Add((s, st, 0, steps[st] == Panel ? stop.ItemIds : []));
                    continue;
                }

                // Door steps with no items add nothing, so the chain simply closes over the gap.
                if (stop.ItemIds.Count == 0) continue; // A stop with nothing to mount skips the step.

                // Zero or a negative DoorsPerTask means no splitting, so the whole stop becomes
                // one run. Example: 14 items with DoorsPerTask 6 give chunks 0, 1 and 2, holding
                // 6, 6 and 2 items.
                var per = o.DoorsPerTask <= 0 ? stop.ItemIds.Count : o.DoorsPerTask;
                for (var c = 0; c * per < stop.ItemIds.Count; c++)
                    plan.Add((s, st, c, stop.ItemIds.Skip(c * per).Take(per).ToList()));
            }
        }

        // StepByStep sorts by step first, so every stop finishes a step before any stop
        // starts the next one. Otherwise each stop runs all its steps before the next stop begins.
        // Chunk order is kept in both cases.
        var ordered = o.Order is FieldOrder.StepByStep
                    ? plan.OrderBy(u => u.step).ThenBy(u => u.stop).ThenBy(u => u.chunk)
                    : plan.OrderBy(u => u.stop).ThenBy(u => u.step).ThenBy(u => u.chunk);

        var built = new List<JobTask>();
        JobTask? prev = null;
        var order = firstSortOrder;

        foreach (var (stop, step, chunk, items) in ordered)
        {
            var location = job.FindLocation(o.Stops[stop].ClosetId);
            var label = steps[step];
            // A split title names the run's first and last item instead of a count. This only
            // happens when the stop really holds more than DoorsPerTask items.
            var split = o.DoorsPerTask > 0 && DoorSteps.Contains(label) && o.Stops[stop].ItemIds.Count > o.DoorsPerTask;

            // Each task depends only on the one before it in sorted order, so the result is a
            // single linear chain. Only the first task gets a Start date. SortOrder is
            // pre-incremented, so the first task gets firstSortOrder + 1. The key combines
            // location, step and chunk; rebuilding matches on it, not on the title. Duration
            // examples: 17 head-end devices need ceil(17 / 8) = 3 days. 14 doors at Pull need
            // ceil(14 / 6) = 3 days. An empty list still counts as one item, so no task is shorter
            // than 1 day.
            var t = new JobTask
            {
                JobId = job.Job.Id,
                CompanyId = job.Job.CompanyId,
                CreatedBy = user,
                UpdatedBy = user,
                Track = TaskTrack.Field,
                Phase = Phase,
                LocationId = location?.Id,
                Title = $"{label} – {location?.Label}" + (!DoorSteps.Contains(label) ? ""
                      : !split ? $" ({items.Count} doors / devices)" : $": {ItemName(job, items[0])} to {ItemName(job, items[^1])}"),
                SortOrder = ++order,
                Trade = "Us",
                AssignedTo = o.Crew.Trim(),
                Duration = label is PowerUp ? 1
                         : label is HeadEnd ? Math.Max(1, (int)Math.Ceiling(job.Equipment(location?.Id).Count() / HeadEndDevicesPerCrewDay))
                                            : Math.Max(1, (int)Math.Ceiling((double)Math.Max(1, items.Count) / PerDay(label))),
                DependsOn = prev is null ? [] : [prev.Id],
                Start = prev is null ? o.Start : null,
                GeneratedKey = $"{KeyPrefix}{location?.Id}:{label}:{chunk}",
                // Head-end lists the cabinet equipment; the other steps list their doors and devices.
                Checklist = [.. label == HeadEnd ? job.Equipment(location?.Id).Select(e => new ChecklistItem { Text = $"{e.Type.ShortLabel} {e.Tag}".Trim(), RefId = e.Id })
                                               : items.Select(id => new ChecklistItem { Text = ItemName(job, id), RefId = id })
                ],
            };

            built.Add(t);
            prev = t;
        }

        return built;
    }

    // Office tasks onto the field chain: head-end waits on being on site, pulls on their areas
    // being ready (and those areas' ceilings on the pulls), mounting on being on site and the
    // doors hung in its areas, power-up on the power circuits and network info, programming on
    // power-up, and punch on testing. Returns how many links landed.
    public static int Link(JobDesign job, List<JobTask> all, IReadOnlyList<JobTask> field)
    {
        // When several tasks share a generated key, only the first one in list order is linked to.
        var byKey = all.Where(t => t.GeneratedKey.Length > 0)
                       .GroupBy(t => t.GeneratedKey)
                       .ToDictionary(g => g.Key, g => g.First());

        JobTask? First(string k) => byKey.GetValueOrDefault(k);

        var links = 0;
        void Link(JobTask task, JobTask? first)
        {
            // Null targets, links that already exist, and links that would close a cycle are
            // skipped. Only links actually added are counted.
            if (first is null || task.DependsOn.Contains(first.Id) || Schedule.WouldLoop(all, task, first)) return;
            task.DependsOn = [.. task.DependsOn, first.Id];
            links++;
        }

        // The areas a task's doors and devices sit in.
        IEnumerable<Guid> Areas(JobTask t) =>
            t.Checklist.Where(c => c.RefId is not null).Select(c =>
            {
                var door = job.Doors.FirstOrDefault(d => d.Id == c.RefId);
                var device = door is null ? job.Devices.FirstOrDefault(d => d.Id == c.RefId) : null;
                return StarterTasks.AreaOf(job, door?.RoomId ?? device?.RoomId, door?.ClosetId ?? device?.ClosetId)?.Id ?? Guid.Empty;
            }).Distinct();

        foreach (var t in field)
            switch (Steps.FirstOrDefault(s => t.Title.StartsWith(s, StringComparison.Ordinal)))
            {
                case HeadEnd: Link(t, First("on-site")); break;
                case Pull:
                    foreach (var area in Areas(t))
                    {
                        Link(t, First($"area-ready:{area}"));
                        // This link is reversed: the area's ceilings task waits on the pull, not
                        // the other way round.
                        if (First($"ceilings:{area}") is { } ceilings) Link(ceilings, t);
                    }

                    break;
                case Mount:
                    Link(t, First("on-site"));
                    foreach (var area in Areas(t))
                        Link(t, First($"doors-hung:{area}"));
                    break;
                case PowerUp:
                    Link(t, First("power-circuits"));
                    Link(t, First("network-info"));
                    // Programming waits on power-up, so the program task gets the new dependency.
                    if (First("program") is { } program) Link(program, t);
                    break;
                case Test:
                    // Punch waits on testing.
                    if (First("punch") is { } punch) Link(punch, t);
                    break;
            }

        return links;
    }
}
