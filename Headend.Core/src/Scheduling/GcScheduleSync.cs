/*
 * Matches the activities read from a GC schedule against a job's tasks, then applies the result to
 * the task list. Plan builds one import line per activity. An activity whose id is already on a
 * task becomes Update if its dates differ, or Skip if they match. An unlinked, non-Us task with
 * the same trimmed title (case-insensitive) becomes Link. Anything else is Skip. Plan never picks
 * Add. Apply reads the Linked and LinkTo tasks that Plan filled in, edits them in place, and
 * appends a new GC task for each line whose Action is Add.
 */
namespace Headend.Core.Scheduling;

/// <summary>One activity read from a GC schedule.</summary>
public sealed record GcActivity(string Id, string Name, DateOnly? Start, DateOnly? Finish, bool Milestone, string Group);

/// <summary>One row of a GC schedule import: the activity, what it matched, and what to do.</summary>
public sealed class GcImportLine
{
    public GcImportLine(GcActivity activity)
    {
        Activity = activity;
    }

    public GcActivity Activity { get; }
    /// <summary>The task already carrying this activity's id.</summary>
    public JobTask Linked { get; set; }
    /// <summary>An unlinked external task whose title matches the activity's name.</summary>
    public JobTask LinkTo { get; set; }
    public GcImportAction Action { get; set; }
    public bool LooksRelevant { get; set; }

    /// <summary>
    /// For a milestone, the expected Finish is the activity's Start, so a milestone's own Finish
    /// value is ignored. Two null dates compare equal, so a null on both sides is no change.
    /// </summary>
    public bool DatesChanged =>
        Linked != null
        && (Linked.Start != Activity.Start
            || Linked.Finish != (Activity.Milestone ? Activity.Start : Activity.Finish));
}

/// <summary>
/// Imports a GC schedule: plans what each activity maps to, then applies the chosen actions.
/// </summary>
public static partial class GcScheduleSync
{
    public static readonly string[] RelevantWords =
    [
        "ceiling", "door", "frame", "hardware", "drywall", "gyp", "board", "paint", "rough",
        "above ceiling", "power", "electric", "idf", "mdf", "telecom", "comm", "data", "low volt",
        "security", "access", "card", "camera", "cctv", "intercom", "fire alarm", "elevator",
        "glass", "storefront", "substantial", "occupancy", "tco", "co ", "inspection", "turnover",
        "punch", "closeout", "close-out", "commission", "owner move", "furniture", "millwork",
        "flooring", "mep", "rack", "cabling", "conduit",
    ];

    public static bool IsRelevant(string name)
    {
        // The spaces around the name let entries with a trailing space, like "co ", match a final
        // word: "Final CO" becomes " final co ". Matching is an ordinal substring test on
        // lowercase text, so "door" also hits "doorway".
        var n = " " + name.ToLowerInvariant() + " ";
        return RelevantWords.Any(w => n.Contains(w, StringComparison.Ordinal));
    }

    public static List<GcImportLine> Plan(IReadOnlyList<JobTask> tasks, IEnumerable<GcActivity> activities)
    {
        // When several tasks share an activity id (ignoring case), only the first in list order
        // counts as linked. The others are never matched by this plan.
        var byActivity = tasks
            .Where(t => t.GcActivityId.Length > 0)
            .GroupBy(t => t.GcActivityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var lines = new List<GcImportLine>();
        // Each task can be offered as LinkTo to at most one activity, compared by reference. If
        // two activities share a name, the first links and the second falls through to Skip.
        var claimed = new HashSet<JobTask>(ReferenceEqualityComparer.Instance);
        foreach (var activity in activities)
        {
            var line = new GcImportLine(activity)
            {
                LooksRelevant = IsRelevant(activity.Name) || IsRelevant(activity.Group),
            };
            if (byActivity.TryGetValue(activity.Id, out var linked))
            {
                line.Linked = linked;
                line.Action = line.DatesChanged ? GcImportAction.Update : GcImportAction.Skip;
            }
            else
            {
                // Us tasks and tasks that already carry any activity id are never linked by title.
                var match = tasks.FirstOrDefault(x =>
                    x.GcActivityId.Length == 0
                    && !claimed.Contains(x)
                    && x.Trade != Trades.Us
                    && string.Equals(x.Title.Trim(), activity.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    line.LinkTo = match;
                    claimed.Add(match);
                    line.Action = GcImportAction.Link;
                }
                else
                {
                    line.Action = GcImportAction.Skip;
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Applies the import lines to the task list; returns the tasks it added.</summary>
    public static List<JobTask> Apply(List<JobTask> tasks, IEnumerable<GcImportLine> lines, Guid jobId, Guid companyId, string user)
    {
        var added = new List<JobTask>();
        // Picks up one past the highest existing SortOrder, or 0 for an empty list. For example,
        // orders 0, 3 and 7 give the added tasks 8, 9 and so on.
        var nextSort = tasks.Select(t => t.SortOrder).DefaultIfEmpty(-1).Max() + 1;
        foreach (var line in lines)
        {
            var activity = line.Activity;
            switch (line.Action)
            {
                case GcImportAction.Update:
                    // If the line has no Linked task, Update does nothing. Link behaves the same
                    // way when LinkTo is null.
                    if (line.Linked is { } linked)
                    {
                        SetDates(linked, activity);
                        linked.Stamp(user);
                    }
                    break;
                case GcImportAction.Link:
                    if (line.LinkTo is { } target)
                    {
                        target.GcActivityId = activity.Id;
                        SetDates(target, activity);
                        target.Stamp(user);
                    }
                    break;
                case GcImportAction.Add:
                    // The new task takes the activity's group as its Phase, or "GC schedule" when
                    // the group is empty. It carries the activity id so a later Plan finds it as
                    // Linked.
                    var task = new JobTask
                    {
                        JobId = jobId,
                        CompanyId = companyId,
                        SortOrder = nextSort++,
                        Track = TaskTrack.Coordination,
                        Phase = activity.Group.Length > 0 ? activity.Group : "GC schedule",
                        Title = activity.Name.Trim(),
                        Trade = "GC",
                        GcActivityId = activity.Id,
                        CreatedBy = user,
                        UpdatedBy = user,
                    };
                    SetDates(task, activity);
                    tasks.Add(task);
                    added.Add(task);
                    break;
            }
        }
        return added;
    }
}
