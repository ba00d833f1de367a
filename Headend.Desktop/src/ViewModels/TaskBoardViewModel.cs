/*
 * Builds a task board from the job service: LoadAsync fetches jobs, drops closed ones, groups the
 * remaining jobs' tasks by job, runs a dry reflow per job to collect issues, and caches the
 * resulting task rows in _all alongside per-job summary rows. Apply derives the visible Rows from
 * _all using the dropdown filter, the job filter and the search words, and reruns whenever any of
 * those three properties changes, so nothing shows until a load has filled _all. Opening a task is
 * handed to the openTask callback supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Client;
using Headend.Core.Jobs;
using Headend.Core.Scheduling;
using Headend.Desktop.Services;
using Headend.Data;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Every task on every live job, as one flat list. "My tasks" = where my name
/// appears in Assigned to; anyone can override the filter since it's the same
/// data for everyone.
/// </summary>
public sealed partial class TaskBoardViewModel : ObservableObject
{
    /// <summary>What the dropdown offers.</summary>
    public static IReadOnlyList<string> Filters { get; } =
    [
        "My tasks", "Late or at risk", "This week", "Next 3 weeks",
        "Design work (open)", "Field work (open)", "TS work (open)",
        "Other trades' dates (next 3 weeks)", "All open", "Done in the last 7 days",
    ];

    /// <summary>
    /// Sentinel entry in JobChoices meaning no job filter; it is always the first choice and the
    /// fallback when the chosen job disappears.
    /// </summary>
    private const string AllJobs = "All jobs";

    private readonly AppServices services;
    private readonly Func<Guid, Guid, Task> openTask;

    /// <summary>
    /// Unfiltered rows from the last successful load; Apply only reads it.
    /// </summary>
    private List<BoardTaskVm> _all = new();

    [ObservableProperty] private List<BoardJobVm> jobRows = new();
    [ObservableProperty] private List<BoardTaskVm> rows = new();
    [ObservableProperty] private BoardTaskVm? selected;
    [ObservableProperty] private string filter = "This week";
    [ObservableProperty] private List<string> jobChoices = [AllJobs];
    [ObservableProperty] private string jobFilter = AllJobs;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private string summary = "";
    [ObservableProperty] private string status = "";

    public TaskBoardViewModel(AppServices services, Func<Guid, Guid, Task> openTask)
    {
        this.services = services;
        this.openTask = openTask;
    }

    public bool IsEmpty => Rows.Count == 0;

    public string Me => services.CurrentUserName;

    /// <summary>
    /// Reads the same data the shell already does. No new endpoint,
    /// no shared-server write protocol.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        Status = "Loading…";
        try
        {
            var jobsAll = await services.Jobs.ListAsync();
            // Closed jobs are left out of this dictionary, so the ContainsKey check below drops
            // their tasks.
            var jobs = jobsAll.Where(j => j.Status != JobStatus.Closed).ToDictionary(j => j.Id);
            var board = await services.Jobs.ListAllTasksAsync();

            // Today's date from the clock, read once per load.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Falls back to a default WorkCalendar when the standards supply none.
            var cal = services.Standards.Calendar ?? new WorkCalendar();

            var rows = new List<BoardTaskVm>();
            var perJob = new List<BoardJobVm>();
            foreach (var jobTasks in board.Tasks.Where(t => jobs.ContainsKey(t.JobId)).GroupBy(t => t.JobId))
            {
                // Numbering below is the 1-based position in SortOrder within one job, so each
                // job's tasks restart at 1.
                var tasks = jobTasks.OrderBy(t => t.SortOrder).ToList();
                // Dry run: what a reflow would flag. Nothing written.
                var issues = Schedule.Reflow(tasks, cal, today);
                var job = jobs[jobTasks.Key];
                // A task with no LocationId is looked up under Guid.Empty, and an unknown place
                // gives an empty area.
                for (var i = 0; i < tasks.Count; i++)
                    rows.Add(new BoardTaskVm(job, tasks[i], i + 1,
                        board.Places.GetValueOrDefault(tasks[i].LocationId ?? Guid.Empty, ""),
                        issues.Where(x => x.TaskId == tasks[i].Id).ToList(), today));
                perJob.Add(new BoardJobVm(job, tasks, issues, today));
            }
            // The cache is replaced only after every job is built, so a failed load keeps the
            // previous rows.
            _all = rows;
            // Jobs with the most late or overrunning tasks first, then by job number.
            JobRows = perJob
                .OrderByDescending(j => j.Late + j.PastGc)
                .ThenBy(j => j.Job.JobNumber)
                .ToList();

            var names = new List<string> { AllJobs };
            names.AddRange(perJob.Select(j => j.Name).Order());
            JobChoices = names;
            // Resetting JobFilter here already triggers Apply through OnJobFilterChanged; the
            // Apply call below runs it again with the new data.
            if (!JobChoices.Contains(JobFilter)) JobFilter = AllJobs;

            Summary = rows.Count == 0
                ? ""
                : $"{perJob.Count} job(s) with schedules · {rows.Count(t => t.IsLate)} late · "
                  + $"{rows.Count(t => t.PastGc)} running past a GC date · "
                  + $"{rows.Count(t => t.Task.Status == JobTaskStatus.Blocked)} blocked · "
                  + $"{rows.Count(t => t.ThisWeek)} this week";
            Status = "";
            Apply();
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException or IOException)
        {
            Status = $"Couldn't load tasks: {ex.Message}";
        }
    }

    private void Apply()
    {
        // Today is read again here, while IsLate, PastGc and ThisWeek were fixed at load time.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The "next 3 weeks" cutoff is weekEnd plus 14 days: if the week starts on day W, weekEnd
        // is W+6 and the cutoff is W+20, i.e. this week and two more.
        var weekEnd = LookAhead.WeekOf(today).AddDays(6);
        // Blank identities are dropped because Contains with an empty string matches every
        // assignee.
        var me = new[] { services.CurrentUserName, services.CurrentUser, services.User.Initials }
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // Every search word must appear somewhere in the combined text; an empty search gives no
        // words, so All passes every row.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A null Start compares false with <=, so undated tasks never pass the three-week filters;
        // "All open" and any unknown filter fall to the default branch, and undated tasks sort
        // last.
        Rows = _all
            .Where(r => JobFilter == AllJobs || r.JobName == JobFilter)
            .Where(r => Filter switch
            {
                "My tasks" => !r.Task.IsDone
                    && me.Any(m => r.Task.AssignedTo.Contains(m, StringComparison.OrdinalIgnoreCase)),
                "Late or at risk" => !r.Task.IsDone
                    && (r.IsLate || r.PastGc || r.Task.Status == JobTaskStatus.Blocked),
                "This week" => r.ThisWeek,
                "Next 3 weeks" => !r.Task.IsDone && r.Task.Start <= weekEnd.AddDays(14),
                "Other trades' dates (next 3 weeks)" => !r.Task.IsDone && r.Task.Trade != "Us"
                    && r.Task.Start <= weekEnd.AddDays(14),
                "Design work (open)" => !r.Task.IsDone && r.Task.Track == TaskTrack.Design,
                "TS work (open)" => !r.Task.IsDone && r.Task.Track == TaskTrack.TechServices,
                "Field work (open)" => !r.Task.IsDone && r.Task.Track == TaskTrack.Field,
                "Done in the last 7 days" => r.Task.IsDone
                    && r.Task.CompletedAt >= DateTimeOffset.UtcNow.AddDays(-7),
                _ => !r.Task.IsDone,
            })
            .Where(r => words.All(w =>
                $"{r.JobName} {r.Title} {r.Area} {r.Who}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(r => r.Task.Start ?? DateOnly.MaxValue).ThenBy(r => r.JobName).ThenBy(r => r.Number)
            .ToList();
        // IsEmpty is computed from Rows, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private async Task OpenAsync(BoardTaskVm? row)
    {
        // Uses the command parameter if given, otherwise the current selection, and does nothing
        // when both are null.
        row ??= Selected;
        if (row is null) return;
        await openTask(row.Job.Id, row.Task.Id);
    }

    /// <summary>Narrows the list to one job's open tasks.</summary>
    [RelayCommand]
    private void ShowJob(BoardJobVm? row)
    {
        if (row is null) return;
        // Each assignment triggers Apply, so the list is rebuilt twice.
        JobFilter = row.Name;
        Filter = "All open";
    }

    /// <summary>
    /// Each of the three filter inputs rebuilds Rows as soon as it changes.
    /// </summary>
    partial void OnFilterChanged(string value) => Apply();

    partial void OnJobFilterChanged(string value) => Apply();

    partial void OnSearchChanged(string value) => Apply();
}
