using Headend.Core.Jobs;
using Headend.Core.Plans;

namespace Headend.Core.Scheduling;

/// <summary>The systems-integration work every access control, video or intrusion job has: the database, the server, camera setup, commissioning.
/// <para>Each line is its own step, with its own checklist of the names and ids from the design so nothing is looked up on the day.</para>
/// <para>The number of days for each line is worked out from the design: the bench work from the controllers, the database and programming from how many doors there are, the camera setup from how many cameras, the testing from the doors and cameras together.</para></summary>
public static class TechServicesWork
{
    public const string KeyPrefix = "ts:";

    // === The lines the job calls for, with the timing the schedule needs.
    ///<summary>The lines the job calls for, with the timing the schedule needs. Everything keys off the access and video platforms on the job, and whether the job has cameras, intercoms and intrusion devices at all.</summary>
    public static List<DesignDeliverable> Defaults(JobDesign job)
    {
        var access = job.Job.AccessPlatform.Trim();
        var video = job.Job.VideoPlatform.Trim();
        var doors = job.Doors.Count;
        var controllers = job.Equipment().Count(e => e.TypeKey is "controller" or "io-board");
        var cameras = job.StandaloneDevices.Count(d => d.TypeKey == "camera");
        var intercoms = job.Devices.Count(d => d.TypeKey is "intercom" or "intercom-station");
        var intrusion = job.Devices.Any(d => d.TypeKey is "ids-keypad" or "motion" or "glassbreak" or "panic");
        // A server line is added when the design has a server, or when either platform is named
        // even with no server on the plan.
        var standaloneServer = job.Equipment().Any(e => e.TypeKey == "server") || access.Length > 0 || video.Length > 0;
        var platforms = string.Join(" / ", new[] { access, video }.Where(p => p.Length > 0));
        // Rounds up and never drops below one day: 7 controllers at 6 a day is 2 days, and 0 at
        // any rate is still 1.
        int Days(int count, int perDay) => Math.Max(1, (int)Math.Ceiling(count / (double)perDay));
        var list = new List<DesignDeliverable>
        {
            new("ts:bench", "Bench program and stage controllers / panels", Days(Math.Max(1, controllers), 6), true),
        };
        if (standaloneServer)
            list.Add(new("ts:server",
                "Install and license server and software" + (platforms.Length > 0 ? " (" + platforms + ")" : ""),
                2, true));
        list.Add(new DesignDeliverable("ts:database",
            "Build database: doors, readers, card formats, schedules, access levels",
            Days(Math.Max(1, doors), 40), true));
        // "program" and "training" carry no "ts:" prefix, unlike the other keys, and Link and
        // Progress look "program" up by that exact text.
        list.Add(new DesignDeliverable("program",
            "Program " + (access.Length > 0 ? access : "the system") + " and bring doors online",
            Days(Math.Max(1, doors), 20) + 1, true));
        if (cameras > 0)
            list.Add(new DesignDeliverable("ts:cameras",
                $"Camera setup: IP addresses, firmware, recording, views ({cameras} cameras)",
                Days(cameras, 25), true));
        if (intercoms > 0)
            list.Add(new DesignDeliverable("ts:intercom", $"Program intercoms ({intercoms})", Days(intercoms, 15), true));
        if (intrusion)
            list.Add(new DesignDeliverable("ts:intrusion",
                "Program intrusion panel: zones, users, reporting to central station", 1, true));
        // The only line that is not included by default, so Build skips it unless it is switched
        // on.
        list.Add(new DesignDeliverable("ts:integrations", "Integrations (fire alarm release, elevator, video to access)", 2, false));
        // Doors and cameras share one rate here: 45 doors and 20 cameras at 30 a day is 3 days.
        list.Add(new DesignDeliverable("ts:test", "Test every door and device with the owner (commissioning)",
            Days(Math.Max(1, doors + cameras), 30), true));
        list.Add(new DesignDeliverable("training", "Owner training", 1, true));
        list.Add(new DesignDeliverable("ts:handover", "Backups, passwords and system documentation to owner", 1, true));
        return list;
    }

    // === The schedule lines.
    ///<summary>The schedule lines, with the checklists the design calls for, in the order the job is built.</summary>
    public static List<JobTask> Build(JobDesign job, IReadOnlyList<JobTask> existing,
        IEnumerable<DesignDeliverable> picked, DateOnly start, string user, int firstSortOrder)
    {
        // Keys already on the job are skipped, so running this again adds only the lines not yet
        // made.
        var have = existing.Where(t => t.GeneratedKey.Length > 0).Select(t => t.GeneratedKey).ToHashSet();
        var made = new List<JobTask>();
        var order = firstSortOrder;
        JobTask? before = null;
        // Lines that are left out or already on the job are skipped without breaking the chain;
        // the next line made follows the last one made.
        foreach (var line in picked.Where(d => d.Include && !have.Contains(d.Key)))
        {
            var task = new JobTask
            {
                JobId = job.Job.Id,
                CompanyId = job.Job.CompanyId,
                CreatedBy = user,
                UpdatedBy = user,
                Track = TaskTrack.TechServices,
                Phase = line.Key is "training" or "ts:handover" ? "Closeout" : "Programming & testing",
                Title = line.Title,
                Trade = "Us",
                AssignedTo = line.AssignedTo.Trim(),
                Duration = Math.Max(1, line.Days),
                GeneratedKey = line.Key,
                SortOrder = ++order,
                // Each line follows the one before it, so the net finish is the days of programming rather than
                // the days the lines could all be done at once. Start is where each line parts company with it:
                // the first has a date, the rest work it out from the line before.
                DependsOn = before is null ? new List<Guid>() : new List<Guid> { before.Id },
                Start = before is null ? start : null,
                Checklist = Checklist(job, line.Key),
            };
            made.Add(task);
            before = task;
        }
        return made;
    }

    /// <summary>The checklist a line carries, in the terms the design uses: the controllers by name, the cameras by number, the rows the owner is handed.</summary>
    private static List<ChecklistItem> Checklist(JobDesign job, string key)
        => key switch
        {
            "ts:bench" => job.Equipment().Where(e => e.TypeKey is "controller" or "io-board")
                .Select(e => new ChecklistItem { Text = (e.Type.ShortLabel + " " + e.Tag).Trim(), RefId = e.Id }).ToList(),
            "ts:database" => new[] { "Doors / readers entered", "Card formats", "Access levels and schedules", "Alarm monitoring", "Owner cardholder import" }
                .Select(s => new ChecklistItem { Text = s }).ToList(),
            "ts:cameras" => job.StandaloneDevices.Where(d => d.TypeKey == "camera")
                .Select(d => new ChecklistItem { Text = (d.Type.ShortLabel + " " + d.Tag).Trim(), RefId = d.Id }).ToList(),
            "ts:handover" => new[] { "System backup saved", "Admin passwords handed to owner", "IP / port list handed to owner", "Licenses registered to owner" }
                .Select(s => new ChecklistItem { Text = s }).ToList(),
            _ => new List<ChecklistItem>(),
        };

    // === Where each line is built.
    /// <summary>Ties the lines just made to the field work they must follow, and the punch list to the testing. Returns how many links were added.</summary>
    public static int Link(List<JobTask> all, IReadOnlyList<JobTask> made)
    {
        // Where several steps share a key, the first one in the list stands for that key.
        var byKey = all.Where(t => t.GeneratedKey.Length > 0).GroupBy(t => t.GeneratedKey).ToDictionary(g => g.Key, g => g.First());
        var links = 0;
        void DependOn(JobTask? task, JobTask? prerequisite)
        {
            // A link is skipped when either end is missing, when it is already there, or when it
            // would make the schedule wait on itself.
            if (task is null || prerequisite is null || task.DependsOn.Contains(prerequisite.Id) || Schedule.WouldLoop(all, task, prerequisite)) return;
            task.DependsOn = [.. task.DependsOn, prerequisite.Id];
            links++;
        }
        JobTask? ByKey(string k) => byKey.GetValueOrDefault(k);
        // Only the lines made in this run get new links, so links on lines made earlier are left
        // as they stand.
        JobTask? Mine(string k) => made.Any(t => t.GeneratedKey == k) ? ByKey(k) : null;
        // The controllers are benched once the crew is on site; the server, the database and the cameras
        // wait on the network info; the programming waits on every closet the field powers up.
        DependOn(Mine("ts:bench"), ByKey("on-site"));
        DependOn(Mine("ts:server"), ByKey("network-info"));
        DependOn(Mine("ts:database"), ByKey("network-info"));
        DependOn(Mine("ts:cameras"), ByKey("network-info"));
        var program = Mine("program");
        if (program is not null)
            foreach (var powerUp in all.Where(t => t.GeneratedKey.StartsWith("field:", StringComparison.Ordinal)
                && t.Title.StartsWith("Power up and bring online", StringComparison.Ordinal)))
                DependOn(program, powerUp);
        // The punch list is tied to testing only when testing was made in this run.
        DependOn(ByKey("punch"), Mine("ts:test"));
        return links;
    }

    // === How far along each line is.
    /// <summary>How far along each line is: the programming against the closets the field has powered up, the camera setup against the addresses that have come in, and the server and database against the network info from the owner. Other lines report nothing.</summary>
    public static string Progress(JobTask task, JobDesign job, IReadOnlyList<JobTask> all)
    {
        switch (task.GeneratedKey)
        {
            case "program":
            {
                // The programming only brings a door up once it is powered, and the field
                // records that on each power-up line.
                var closets = all.Where(t => t.GeneratedKey.StartsWith("field:", StringComparison.Ordinal)
                    && t.Title.StartsWith("Power up and bring online", StringComparison.Ordinal)).ToList();
                // An empty string means there is nothing to report, and shows the same way as a
                // line that reports nothing.
                return closets.Count == 0 ? "" : $"{closets.Count(t => t.IsDone)} of {closets.Count} closets powered up by the field";
            }
            case "ts:cameras":
            {
                var cameras = job.StandaloneDevices.Where(d => d.TypeKey == "camera").ToList();
                return cameras.Count == 0 ? "" : $"{cameras.Count(c => c.IpAddress.Length > 0)} of {cameras.Count} cameras have an IP address";
            }
            case "ts:server":
            case "ts:database":
            {
                var info = all.FirstOrDefault(t => t.GeneratedKey == "network-info");
                // Server and database read the same "network-info" step; without that step on the
                // job they report nothing.
                return info is null ? "" : info.IsDone ? "Network info from owner IT is in" : "Waiting on network info from owner IT";
            }
            default:
                return "";
        }
    }
}
