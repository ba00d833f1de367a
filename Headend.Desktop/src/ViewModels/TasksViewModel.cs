/*
 * Keeps a job's task table and its timeline in step with the workspace's live task list. Refresh
 * runs Recalculate, then filters and searches the tasks into rows and restores the selection by
 * task id. Recalculate reflows the schedule, numbers the tasks by SortOrder, sizes the timeline
 * window and rebuilds the summary line. Commands that add, delete or move tasks rewrite SortOrder
 * as 1..n, call Refresh and then ws.Changed. Opening one planner (field, design or tech services,
 * GC import) clears the others, and IsPlanning and IsListing follow from them.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Scheduling;
using Headend.Desktop.Services;

namespace Headend.Desktop.ViewModels;

/// <summary>The job's task list: an editable table beside a timeline drawn from the same tasks.</summary>
public sealed partial class TasksViewModel : ObservableObject
{
    readonly JobWorkspaceViewModel ws;
    /// <summary>
    /// The whole day span is scaled into this many pixels, so PxPerDay is 380 divided by the span's
    /// day count.
    /// </summary>
    public const double TimelineWidth = 380;

    public TasksViewModel(JobWorkspaceViewModel ws)
    {
        this.ws = ws;
        // Issues and NumberOf stay empty until Recalculate first runs.
        Issues = [];
        NumberOf = [];
    }

    internal JobWorkspaceViewModel Ws => ws;
    internal List<ScheduleIssue> Issues { get; private set; }
    /// <summary>
    /// Maps each task id to its 1-based position in SortOrder order and is rebuilt on every
    /// Recalculate.
    /// </summary>
    internal Dictionary<Guid, int> NumberOf { get; private set; }
    internal DateOnly WindowStart { get; private set; }
    internal double PxPerDay { get; private set; } = 1;
    /// <summary>
    /// Read fresh from the local clock on each access, not cached.
    /// </summary>
    internal DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Falls back to a new default WorkCalendar when the standards carry none.
    /// </summary>
    internal WorkCalendar Calendar => ws.Services.Standards.Calendar ?? new WorkCalendar();

    [ObservableProperty] public partial List<TaskRowVm>? Rows { get; set; } = [];
    [ObservableProperty] public partial TaskRowVm? Selected { get; set; }
    /// <summary>The full set of selected table rows when more than one is ticked — for bulk edits.
    /// Set by the view, which owns the selection.</summary>
    public Func<List<JobTask>>? ReadSelection { get; set; }
    /// <summary>The editor for the selected task; null when nothing's selected.</summary>
    [ObservableProperty] public partial TaskEditorVm? Editor { get; set; }
    [ObservableProperty] public partial string Summary { get; set; } = "";

    /// <summary>The table's filter choices.</summary>
    public static IReadOnlyList<string> Filters { get; } =
        ["All", "Open", "Late or at risk", "This week", "Next 3 weeks",
         "Field work", "Design work", "TS (programming / start-up)", "Coordination & GC dates", "Other trades", "Done"];
    /// <summary>
    /// Refresh matches this against the literal entries in Filters, so a value outside that list
    /// shows every task.
    /// </summary>
    [ObservableProperty] public partial string Filter { get; set; } = "All";
    [ObservableProperty] public partial string Search { get; set; } = "";

    [ObservableProperty] public partial string TimelineHeader { get; set; } = "";
    [ObservableProperty] public partial double TodayLeft { get; set; } = -10;

    /// <summary>Non-null while planning field work. Only one planner is up at a time.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPlanning), nameof(IsListing))]
    public partial FieldPlannerVm? FieldPlanner { get; set; }

    /// <summary>Same, for design work or tech services.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPlanning), nameof(IsListing))]
    public partial DesignPlannerVm? DesignPlanner { get; set; }

    /// <summary>Non-null while previewing the GC's schedule to import.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPlanning), nameof(IsListing))]
    public partial GcImportVm? GcImport { get; set; }

    /// <summary>Whether any planner is up.</summary>
    public bool IsPlanning => FieldPlanner is not null || DesignPlanner is not null || GcImport is not null;
    public bool IsListing => !IsPlanning;

    /// <summary>Reads a schedule the GC sent and opens a preview of it.</summary>
    [RelayCommand] private async Task ImportGcScheduleAsync()
    {
        // Returns quietly when planning isn't allowed or no dialog service is attached.
        if (!CanPlan || ws.Dialogs is not { } d) return;
        var path = await d.PickFileAsync("Choose the GC's schedule",
            "Schedule (MS Project XML, P6 XER / XML, Excel, CSV)", "*.xml", "*.xer", "*.xlsx", "*.csv", "*.mpp", "*.xls");
        if (path is not 
            null) {
            List<GcActivity> activities;
            // Only these four exception kinds become a message; any other exception propagates out
            // of the command.
            try { activities = Headend.Integrations.Schedule.GcScheduleReader.Read(path); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or System.Xml.XmlException or UnauthorizedAccessException)
            {
                await d.ShowMessageAsync("Can't read that schedule", ex.Message); return;
            }
            if (activities.Count == 0) { await d.ShowMessageAsync("No activities found", "That file has no activities with dates."); return; }
            // Brings Issues, NumberOf and the timeline window up to date before the preview, which
            // is handed this view model, is built.
            Recalculate();

            // Clearing the other planners keeps one up at a time; each assignment also raises
            // IsPlanning and IsListing.
            FieldPlanner = null;
            DesignPlanner = null;
            GcImport = new GcImportVm(this, Path.GetFileName(path), activities);
        }
    }

    /// <summary>Opens the field planner.</summary>
    [RelayCommand] private void PlanField()
    {
        if (!CanPlan) return;
        GcImport = null;
        DesignPlanner = null;
        FieldPlanner = new FieldPlannerVm(this);
    }

    /// <summary>Opens the design planner.</summary>
    [RelayCommand] private void PlanDesign()
    {
        if (!CanPlan) return;
        FieldPlanner = null;
        GcImport = null;
        // false opens it for design work; PlanTechServices passes true.
        DesignPlanner = new DesignPlannerVm(this, false);
    }

    /// <summary>Opens the design planner for tech services.</summary>
    [RelayCommand] private void PlanTechServices()
    {
        if (!CanPlan) return;
        FieldPlanner = null;
        GcImport = null;
        DesignPlanner = new DesignPlannerVm(this, true);
    }

    /// <summary>
    /// Every editing command checks this first; the two exports do not.
    /// </summary>
    public bool CanPlan => ws.Services.CanPlan;

    /// <summary>A design or tech-services task's live progress; empty for other tracks.</summary>
    public static string LiveOf(JobTask t, JobWorkspaceViewModel ws, IReadOnlyList<JobTask> all) => t.Track switch
    {
        TaskTrack.Design => DesignWork.Progress(t, ws.Design, ws.Services.PartIndex),
        TaskTrack.TechServices => TechServicesWork.Progress(t, ws.Design, all),
        _ => "",
    };
    public bool IsEmpty => ws.Design.Tasks.Count == 0;

    /// <summary>
    /// The workspace's own list, so adding or removing here changes ws.Design directly.
    /// </summary>
    public List<JobTask> Tasks => ws.Design.Tasks;
    public void Refresh()
    {
        Recalculate();
        // The id is kept so the selection can be found again once the rows are rebuilt.
        var keep = Selected?.Task.Id;
        var today = Today;
        // The last day of the week that holds today, six days after WeekOf's start.
        var weekEnd = LookAhead.WeekOf(today).AddDays(6);
        // Only late, GC-date and blocked issues make a task risky; other issue kinds don't.
        var risky = Issues.Where(i => i.Kind is ScheduleIssueKind.LateVsPlan
            or ScheduleIssueKind.BreaksGcDate or ScheduleIssueKind.Blocked).Select(i => i.TaskId).ToHashSet();
        // An empty search gives no words, so the All check below is true and nothing is excluded.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A null Start compares false here, so undated tasks never show under This week or Next 3
        // weeks; This week also needs a Finish on or after today. Next 3 weeks reaches 14 days
        // past weekEnd. Each search word must appear, case-insensitive, in the title, phase,
        // trade, assignee or location label.
        Rows = Ordered().Where(t => Filter switch
        {
            "Open" => !t.IsDone,
            "Late or at risk" => risky.Contains(t.Id),
            "This week" =>  !t.IsDone && t.Start <= weekEnd && t.Finish is { } f && f >= today, //Use today, not LookAhead.WeekOf's frozen Monday.
            "Next 3 weeks" => !t.IsDone && t.Start <= weekEnd.AddDays(14),
            "Field work" => t.Track == TaskTrack.Field,
            "Design work" => t.Track == TaskTrack.Design,
            "TS (programming / start-up)" => t.Track == TaskTrack.TechServices,
            "Coordination & GC dates" => t.Track == TaskTrack.Coordination,
            "Other trades" => t.Trade != "Us",
            "Done" => t.IsDone,
            _ => true,
        }).Where(t => words.All(w => $"{t.Title} {t.Phase} {t.Trade} {t.AssignedTo} {ws.Design.FindLocation(t.LocationId)?.Label}"
            .Contains(w, StringComparison.OrdinalIgnoreCase))).Select(t => new TaskRowVm(this, t)).ToList();
        // If the kept task is filtered out or gone, Selected becomes null, which also clears
        // Editor.
        Selected = Rows.FirstOrDefault(r => r.Task.Id == keep);
        // IsEmpty has no backing field, so its change is raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// OrderBy is stable, so tasks with equal SortOrder keep their list order.
    /// </summary>
    internal IEnumerable<JobTask> Ordered() => Tasks.OrderBy(t => t.SortOrder);
    void Recalculate()
    {
        // Runs over the live list with today's date; the returned issues replace the previous set.
        Issues = Schedule.Reflow(Tasks, Calendar, Today);
        // Tasks with SortOrder 5, 2 and 9 get numbers 2, 1 and 3. ToDictionary throws if two tasks
        // share an Id.
        NumberOf = Ordered().Select((t, i) => (t.Id, i + 1)).ToDictionary(x => x.Id, x => x.Item2);

        // The window starts the week of the earliest dated task, spans at least two weeks,
        // and grows to reach every end.
        var dated = Tasks.Where(t => t.Start.HasValue).ToList();
        // The earliest Start, or today when nothing is dated, snapped to its week by WeekOf.
        WindowStart = LookAhead.WeekOf(dated.Select(t => t.Start!.Value).DefaultIfEmpty(Today).Min());
        // A task's end is its Finish, or its Start when it has none; with no dated tasks the end
        // is 30 days out.
        var latest = dated.Select(t => t.Finish ?? t.Start!.Value).DefaultIfEmpty(Today.AddDays(30)).Max();
        // Span plus a week, at least 14 days: a latest end 20 days after WindowStart gives 27
        // days, about 14.07 px per day.
        var days = Math.Max(14, latest.DayNumber - WindowStart.DayNumber + 7);
        PxPerDay = TimelineWidth / days;
        TimelineHeader = $"{WindowStart:M/d/yy}  →  {WindowStart.AddDays(days):M/d/yy}";
        // Negative or past TimelineWidth when today lies outside the window.
        TodayLeft = (Today.DayNumber - WindowStart.DayNumber) * PxPerDay;

        var done = Tasks.Count(t => t.IsDone);
        // The soonest milestone of another trade that isn't done and starts today or later.
        var next = Tasks.Where(IsUpcomingTradeDate)
            .OrderBy(t => t.Start).FirstOrDefault();
        // Empty when there are no tasks; each issue count appears only when non-zero, and the
        // finish date only when it falls after today.
        Summary = Tasks.Count == 0 ? ""
            : $"{Tasks.Count} tasks · {done} done" +
              $"{(Count(ScheduleIssueKind.LateVsPlan) > 0 ? $" · {Count(ScheduleIssueKind.LateVsPlan)} late" : "")}" +
              $"{(Count(ScheduleIssueKind.BreaksGcDate) > 0 ? $" · {Count(ScheduleIssueKind.BreaksGcDate)} running past a GC date" : "")}" +
              $"{(Count(ScheduleIssueKind.Blocked) > 0 ? $" · {Count(ScheduleIssueKind.Blocked)} blocked" : "")}" +
              $"{(latest > Today ? $" · finishes {latest:M/d/yyyy}" : "")}" +
              $"{(next is null ? "" : $" · next {next.Trade} date: {next.Title} {next.Start:M/d}")}";
    }

    int Count(ScheduleIssueKind k) => Issues.Count(i => i.Kind == k);
    /// <summary>
    /// "Us" is the trade value for our own work, also used by the Other trades filter.
    /// </summary>
    bool IsUpcomingTradeDate(JobTask t) => t.Trade != "Us" && t.Milestone && !t.IsDone && t.Start >= Today;

    /// <summary>
    /// Called after in-place edits: reflows, updates each existing row without rebuilding or
    /// refiltering, then marks the workspace changed. Rows is assumed non-null.
    /// </summary>
    internal void Edited() { Recalculate(); foreach (var r in Rows!) r.Update(); ws.Changed(); }

    /// <summary>Adds a task after the selected one, seeded from it and waiting on it.</summary>
    [RelayCommand] private void AddTask()
    {
        if (!CanPlan) return;
        // With nothing selected the task takes the defaults, goes last and waits on nothing.
        var after = Selected?.Task;
        var t = new JobTask
        {
            JobId = ws.Job.Id, CompanyId = ws.Job.CompanyId, CreatedBy = ws.Services.CurrentUser, UpdatedBy = ws.Services.CurrentUser,
            Title = "New task", Phase = after?.Phase ?? "Preconstruction",
            LocationId = after?.LocationId,
            Track = after?.Track ?? TaskTrack.Coordination, AssignedTo = after?.AssignedTo ?? "",
            DependsOn = after is null ? [] : [after.Id],
        };
        Insert(t, after);
        Refresh();
        // If the filter or search hides the new task, nothing ends up selected.
        Selected = Rows!.FirstOrDefault(r => r.Task.Id == t.Id);
        ws.Changed();
    }

    void Insert(JobTask t, JobTask? after)
    {
        var ordered = Ordered().ToList();
        // With three tasks and the second selected, the new task goes to index 2 and becomes
        // number 3, and the old third becomes 4.
        ordered.Insert(after is null ? ordered.Count : ordered.IndexOf(after) + 1, t);
        // Appended to the live list; its place comes from SortOrder, not list position.
        Tasks.Add(t);
        for (var i = 0; i < ordered.Count; i++) ordered[i].SortOrder = i + 1;
    }

    [RelayCommand] private async Task DeleteTaskAsync()
    {
        if (!CanPlan || ws.Dialogs is not { } d) return;
        // Everything ticked, plus the row being edited.
        var picked = ReadSelection?.Invoke() ?? [];
        // The row in the editor is included even when it isn't ticked.
        if (Selected?.Task is { } one && !picked.Contains(one)) picked.Add(one); 
        if (picked.Count == 0) return;

        var what = picked.Count == 1 ? $"\"{picked[0].Title}\"" : $"{picked.Count} tasks";
        if (!await d.ConfirmAsync(picked.Count == 1 ? "Delete task" : "Delete tasks", $"Delete {what}? Tasks that waited on them will wait on what they waited on instead.", "Delete", danger: true)) return;
        foreach (var t in picked) ws.Design.RemoveTask(t);
        // Cleared first so the editor lets go of a deleted task before the rows are rebuilt.
        Selected = null;
        Refresh();
        ws.Changed(); 
    }
    [RelayCommand] private async Task MoveToAsync()
    {
        if (!CanPlan || Selected?.Task is not { } t || ws.Dialogs is not { } d) return;
        // The current number is offered as the default answer.
        var ask = await d.AskTextAsync("Move task", $"Move \"{t.Title}\" to position # (1–{Tasks.Count}):", Selected.Number.ToString());
        // A cancelled or non-numeric answer changes nothing.
        if (int.TryParse(ask, out var n) == false) return;
        // The list has one fewer item after Remove, so the clamp spans 1 to the original count:
        // with 5 tasks, 9 puts it last and 0 puts it first.
        var ordered = Ordered().ToList(); ordered.Remove(t); ordered.Insert(Math.Clamp(n, 1, ordered.Count + 1) - 1, t);
        for (var i = 0; i < ordered.Count; i++) ordered[i].SortOrder = i + 1;
        Refresh();
        ws.Changed();
    }
    [RelayCommand] private void MoveUp() => Move(-1);
    [RelayCommand] private void MoveDown() => Move(1);
    void Move(int by)
    {
        if (!CanPlan || Selected?.Task is not { } t) return;
        var ordered = Ordered().ToList(); var i = ordered.IndexOf(t);
        // Moving the first row up or the last row down clamps to the same index and does nothing.
        var j = Math.Clamp(i + by, 0, ordered.Count - 1); if (i == j) return;
        (ordered[i], ordered[j]) = (ordered[j], ordered[i]);
        for (var k = 0; k < ordered.Count; k++) ordered[k].SortOrder = k + 1;
        Refresh();
        ws.Changed();
    }

    /// <summary>Adds the starter GC and coordination dates; additive only, safe to press twice.</summary>
    [RelayCommand] private async Task BuildStarterAsync()
    {
        if (!CanPlan || ws.Dialogs is not { } d) return;
        // Starts from the first working day on or after tomorrow, by the job's calendar.
        var first = Calendar.OnOrAfter(Today.AddDays(1));
        var added = StarterTasks.Build(ws.Design, Tasks, ws.Services.CurrentUser, first, ws.Job.AccessPlatform);
        if (added.Count == 0) { await d.ShowMessageAsync("Nothing to add",
            "These are already here. New floors or areas get their GC dates when you run this again."); return; }
        // Counts generated area-ready markers by ordinal prefix, only for the confirmation text.
        var areaMarkers = added.Count(t => t.GeneratedKey.StartsWith("area-ready:", StringComparison.Ordinal));
        if (!await d.ConfirmAsync("Add GC and coordination dates",
            $"Adds {added.Count} tasks: kickoff, submittal, ordering and lead time, door hardware by others, owner IT, closet power, " +
            $"GC dates for {areaMarkers} work area(s) (area ready, ceilings close, doors hung), programming, punch and closeout.\n\n" +
            "GC dates start as estimates: enter the GC's real dates and tick \"Date set by GC\". Then use Plan field work for the techs' order; it hooks onto these dates.",
            "Add tasks", danger: false)) return;
        // Tasks are added only after confirmation; cancelling discards what Build returned.
        Tasks.AddRange(added);
        // Runs after the starter tasks are in the list, so every field task is linked against the
        // new dates.
        FieldPlan.Link(ws.Design, Tasks, [.. Tasks.Where(t => t.Track == TaskTrack.Field)]);
        Refresh();
        ws.Changed();
    }

    /// <summary>Save and open a PDF: the week's crews, what's late, what's next.</summary>
    [RelayCommand] private async Task ExportLookAheadAsync()
    {
        if (ws.Dialogs is not { } d) return;
        Recalculate();
        // Splitting on invalid file-name characters and concatenating drops them, so "12/34"
        // becomes "1234".
        var safe = string.Concat($"{ws.Job.JobNumber} Look-ahead {Today:yyyy-MM-dd}".Split(Path.GetInvalidFileNameChars()));
        
        var path = await d.SaveFileAsync("Save the 3-week look-ahead", $"{safe}.pdf", "PDF", "pdf");
        if (path is null) return;
        
        try
        {
            // 3 is the number of weeks the look-ahead spans.
            var sheets = LookAhead.Sheets(ws.Design, Tasks, Issues, Today,
                    3, ws.Services.Standards.CompanyName);
            Output.SkiaSheetRenderer.WritePdf(sheets, path, safe, ws.Services.CurrentUserName);
            // The file is opened only after it was written without error.
            d.OpenFile(path);
        }
        catch (IOException ex) { await d.ShowMessageAsync("Can't save the PDF", ex.Message + "\n\nIf it's open in a PDF viewer, close it and try again."); }
    }

    [RelayCommand] private async Task ExportCsvAsync()
    {
        if (ws.Dialogs is not { } d) return;
        Recalculate();
        var safe = string.Concat($"{ws.Job.JobNumber} Schedule {Today:yyyy-MM-dd}".Split(Path.GetInvalidFileNameChars()));
        var pickedPath = await d.SaveFileAsync("Save the schedule for Excel", $"{safe}.csv", "CSV (Excel)", "csv");
        if (pickedPath is null) return;
        try
        {
            // UTF8Encoding(true) writes a byte order mark, which lets Excel read the file as
            // UTF-8.
            await File.WriteAllTextAsync(pickedPath, LookAhead.Csv(ws.Design, Tasks, Issues), new System.Text.UTF8Encoding(true));
            d.OpenFile(pickedPath);
        }
        catch (IOException ex) { await d.ShowMessageAsync("Can't save the file", ex.Message + "\n\nIf it's open in Excel, close it and try again."); }
    }

    /// <summary>Marks a generated task done today; a task the user's already checked off
    /// is left alone (their date, not ours).</summary>
    public void CompleteGenerated(string key)
    {
        // The first task carrying this generated key; none found means nothing happens.
        var t = Tasks.FirstOrDefault(t => t.GeneratedKey == key);
        if (t is null || t.IsDone) return;
        t.MarkDone(true, ws.Services.CurrentUser, Today);
        // Only Recalculate runs; rows aren't rebuilt and ws.Changed isn't called here.
        Recalculate();
    }

    /// <summary>
    /// Each selection gets a fresh editor; clearing the selection clears the editor.
    /// </summary>
    partial void OnSelectedChanged(TaskRowVm? value) => Editor = value is null ? null : new TaskEditorVm(this, value.Task);

    partial void OnFilterChanged(string value) => Refresh();
    /// <summary>
    /// Refreshes on every change to the search text, so each keystroke rebuilds the rows.
    /// </summary>
    partial void OnSearchChanged(string value) => Refresh();
}
