/*
 * Turns job tasks and their schedule issues into display text and flags for a weekly work board.
 * BoardTaskVm presents one task and BoardJobVm sums up one job. Both keep the lists and the
 * "today" date given to their constructors and work out every property again each time it is read,
 * so the values follow the current contents of those lists.
 */
using Headend.Core.Jobs;
using Headend.Core.Scheduling;

namespace Headend.Desktop.ViewModels;

/// <summary>One task whose work window starts in the week being looked at.</summary>
public sealed class BoardTaskVm
{
    private readonly List<ScheduleIssue> _issues;
    private readonly DateOnly _today;
    public BoardTaskVm(Job job, JobTask task, int number, string area,
        List<ScheduleIssue> issues, DateOnly today)
    {
        _issues = issues;
        _today = today;
        Job = job;
        Task = task;
        Number = number;
        Area = area;
    }

    public Job Job { get; }
    public JobTask Task { get; }
    public int Number { get; }
    public string JobName => Job.DisplayName;
    public string Title => Task.Milestone ? "◆ " + Task.Title : Task.Title;
    public string Area { get; }
    public string Who => Task.AssignedTo.Length > 0 ? Task.Trade + " · " + Task.AssignedTo : Task.Trade;
    public string Start => Task.Start?.ToString("ddd M/d") ?? "";
    public string Finish => Task.Milestone ? "" : Task.Finish?.ToString("ddd M/d") ?? "";
    public string Status => Task.IsDone ? "Done"
        : Task.Checklist.Count > 0 ? $"{Headend.Core.Scheduling.LookAhead.StatusText(Task.Status)} · {Task.PercentDone}%"
        : Headend.Core.Scheduling.LookAhead.StatusText(Task.Status);
    public bool IsLate => _issues.Any(i => i.Kind == ScheduleIssueKind.Late);
    public bool PastGc => _issues.Any(i => i.Kind == ScheduleIssueKind.PastGc);
    /// <summary>
    /// Supersedes issues don't raise the warning flag, yet Warning below still joins their
    /// messages.
    /// </summary>
    public bool HasWarning => _issues.Any(i => i.Kind != ScheduleIssueKind.Supersedes);
    public string Warning => string.Join("\n", _issues.Select(i => i.Message));
    /// <summary>
    /// The task must overlap the span from today to six days after the start of today's week. A
    /// null Start or Finish makes the comparison false, so undated tasks never count.
    /// </summary>
    public bool ThisWeek => !Task.IsDone && Task.Start <= Headend.Core.Scheduling.LookAhead.WeekOf(_today).AddDays(6) && Task.Finish >= _today;

    /// <summary>"3 days late" · "due in 2 days" · "starts tomorrow" — the day the
    /// task leans on, in human words.</summary>
    public string When
    {
        get
        {
            if (Task.IsDone)
                return Task.CompletedAt is { } done ? $"done {done.LocalDateTime:M/d}" : "done";
            // Finish wins over Start, so the wording follows the due date. For example, with today
            // 5/10 and finish 5/7, days is -3, which gives "3 days late".
            var day = Task.Finish ?? Task.Start;
            if (day is null) return "";
            int days = day.Value.DayNumber - _today.DayNumber;
            if (days < 0)
                return $"{-days} day{(days == -1 ? "" : "s")} late";
            // A task whose start has come counts down to its finish. With finish 5/12 and today
            // 5/10, this gives "due in 2 days".
            if (Task.Start is { } start && start <= _today)
                return days == 0 ? "due today" : $"due in {days} day{(days == 1 ? "" : "s")}";
            // When Start is set, it is after today here, so gap is at least 1.
            int gap = Task.Start!.Value.DayNumber - _today.DayNumber;
            return gap == 1 ? "starts tomorrow" : $"starts in {gap} days";
        }
    }
}

/// <summary>One job's slice of the look-ahead window, in the strip.</summary>
public sealed class BoardJobVm
{
    private readonly List<JobTask> _tasks;
    private readonly List<ScheduleIssue> _issues;
    private readonly DateOnly _today;
    public BoardJobVm(Job job, List<JobTask> tasks, List<ScheduleIssue> issues, DateOnly today)
    {
        _tasks = tasks;
        _issues = issues;
        _today = today;
        Job = job;
    }

    public Job Job { get; }
    public string Name => Job.DisplayName;
    public int Open => _tasks.Count(t => !t.IsDone);
    public int Late => _issues.Count(i => i.Kind == ScheduleIssueKind.Late);
    public int PastGc => _issues.Count(i => i.Kind == ScheduleIssueKind.PastGc);
    public int Blocked => _tasks.Count(t => t.Status == JobTaskStatus.Blocked);
    /// <summary>
    /// Integer division truncates, so 2 done out of 3 tasks shows "66%".
    /// </summary>
    public string Done => _tasks.Count > 0 ? $"{100 * _tasks.Count(t => t.IsDone) / _tasks.Count}%" : "";
    /// <summary>
    /// The null comparison drops tasks with no Start, and the earliest remaining start wins.
    /// </summary>
    public string NextGcDate => _tasks.Where(t => t.Trade != "Us" && t.Milestone && !t.IsDone && t.Start >= _today)
        .OrderBy(t => t.Start).Select(t => $"{t.Start:M/d} {t.Title}").FirstOrDefault() ?? "";
    /// <summary>
    /// Max skips null finishes and returns null when none are set, which shows as "".
    /// </summary>
    public string Finish => _tasks.Select(t => t.Finish).Max() is { } f ? f.ToString("M/d/yyyy") : "";
    public bool HasTrouble => Late + PastGc + Blocked > 0;
}
