using Headend.Core.Common;

namespace Headend.Core.Scheduling;

/// <summary>
/// A unit of work to build and install on a job — one per location, deliberately not one per
/// device: a unit is a machine, an install is a trip, and the schedule answers "what happens
/// at this location, and what's owed by whom" — not "route every device there". Devices live
/// on the bill of materials, where they always did.
///
/// Duration is DAYS, on the calendar, fixed when you schedule it.
///
/// Dates live here (Start/Finish) but the behavior lives in <see cref="ProjectPlanner"/>: a
/// pure function from (tasks, calendar, today) to truth. Stored dates are what you last saw;
/// computed dates are what's true.
/// </summary>
public sealed class JobTask : Entity
{
    public Guid JobId { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// Which track the work sits on — build or coordination — so a stalled equipment build
    /// can't hide a late GC inspection, and vice versa.
    /// </summary>
    public TaskTrack Track { get; set; }

    /// <summary>
    /// Which phase this belongs to — rollups, progress %, and how the sheet is sectioned.
    /// Free text. Empty files under "Unassigned".
    /// </summary>
    public string Phase { get; set; } = "";
    /// <summary>
    /// Per-location work. Null = general work for the job: it lands in "unassigned" and needs
    /// no place.
    /// </summary>
    public Guid? LocationId { get; set; }

    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>Who does it — <see cref="Trades.Us"/> or a named external trade.</summary>
    public string Trade { get; set; } = Trades.Us;
    /// <summary>For "Us" work: who specifically (a user). Empty when the crew works as one.</summary>
    public string AssignedTo { get; set; } = "";

    /// <summary>DAYS the work takes — the scheduling unit. Contractors think in days; the
    /// schedule answers "what happens tomorrow" and "where are we three weeks from now", and
    /// both are day questions.</summary>
    public int Duration { get; set; } = 1;
    /// <summary>Tasks that must finish before this one starts.</summary>
    public List<Guid> DependsOn { get; set; } = [];
    /// <summary>Computed by <see cref="ProjectPlanner"/>; also writable directly.</summary>
    public string BlockedReason { get; set; } = "";

    /// <summary>
    /// When — on the job's own work calendar.
    /// </summary>
    public DateOnly? Start { get; set; }
    public DateOnly? Finish { get; set; }
    /// <summary>
    /// You scheduled this (day / week / two weeks / month): its dates are PINS — the planner
    /// keeps their length and doesn't slide them. Off by default: most tasks are
    /// duration-driven and the planner sets their dates.
    /// </summary>
    public bool FixedDates { get; set; }
    /// <summary>A point, not a span — inspections, handoffs.</summary>
    public bool Milestone { get; set; }

    // --- done vs blocked vs pending: three different facts, three columns ------------------
    // (never blur them: "clamp not yet installed" is pending, "customer hasn't approved" is
    // blocked, "installed" is done. An all-one-state schedule is a checklist with extra steps,
    // and stalls control nothing.)
    public JobTaskStatus Status { get; set; }
    /// <summary>When it was finished — for history and for "done last week" summaries.</summary>
    public DateTimeOffset? CompletedAt { get; set; }
    /// <summary>Who marked it done — a user name.</summary>
    public string CompletedBy { get; set; } = "";

    /// <summary>The work itself — the install/commission steps (mount the clamp, mount the
    /// conduit, terminate, test, token) with done columns.</summary>
    public List<ChecklistItem> Checklist { get; set; } = [];

    /// <summary>The GC preconstruction schedule activity this task is — the import matcher's
    /// join key, so a re-imported schedule updates the task it came from instead of
    /// duplicating it. Empty for tasks that never came from a schedule.</summary>
    public string GcActivityId { get; set; } = "";

    /// <summary>
    /// The generator task this came from — see <see cref="JobTaskGenerator"/>. One per
    /// LAYOUT JOB (equipment, powering, fiber), not per location: the job's locations live in
    /// its checklist, which is what keeps the task list the same shape whether the job has 3
    /// locations or 82. "equipment:install", not "equipment:install:{guid}".
    /// </summary>
    public string GeneratedKey { get; set; } = "";
    /// <summary>
    /// Only Done counts; a task with every checklist line ticked but still InProgress is not done.
    /// </summary>
    public bool IsDone => Status == JobTaskStatus.Done;
    /// <summary>How far along it is. Done is done; otherwise the checklist speaks — N of M
    /// checked off — and an empty checklist answers in halves: started work isn't zero work.</summary>
    public int PercentDone =>
        IsDone ? 100
        : Checklist.Count > 0 ? (int)Math.Round(100d * ChecklistDone / Checklist.Count)
        : Status == JobTaskStatus.InProgress ? 50
        : 0;
    /// <summary>
    /// Counts ticked lines, so the percent is 100 only when all of them are ticked or the status is
    /// Done.
    /// </summary>
    public int ChecklistDone => Checklist.Count(c => c.Done);

    /// <summary>Mark done or back to not started, stamping who and when. A done task also SAYS
    /// when it was finished on the dates: Finish is when the work happened, and if there is no
    /// start or the work started after that, Start steps to match, so the bar never reaches
    /// left of its own finish.</summary>
    public void MarkDone(bool done, string user, DateOnly? today = null)
    {
        // Undoing always lands on NotStarted, even if the task was in progress before it was marked
        // done.
        Status = done ? JobTaskStatus.Done : JobTaskStatus.NotStarted;
        // Stamped in UTC at the moment of the call, not on the day passed in as today.
        CompletedAt = done ? DateTimeOffset.UtcNow : null;
        CompletedBy = done ? user : "";
        // Without today the dates are left alone; only the status and the stamps change.
        if (done && today is { } t)
        {
            // Finish becomes the day of completion, early or late, even on a task with fixed
            // dates.
            Finish = t;
            // A missing start, or one after the finish, is pulled back to that day: start Mar 10,
            // done Mar 5 gives Mar 5 to Mar 5.
            if (Start is not { } s || s > t) Start = t;
        }
    }
}
