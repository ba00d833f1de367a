using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Scheduling;

namespace Headend.Desktop.ViewModels;

/// <summary>One task in the task editor: its columns as editable values, its checklist
/// rows and the field changes linked to it. Edits are reported back to the task list,
/// and a first tick on the checklist flips a task that hasn't started to In progress.</summary>
public sealed partial class TaskEditorVm : ObservableObject
{
    private readonly TasksViewModel _owner;
    public JobTask Task { get; }

    public ObservableCollection<ChecklistRowVm> Checklist { get; } = new();

    public TaskEditorVm(TasksViewModel owner, JobTask task)
    {
        _owner = owner;
        Task = task;
        // The None choice comes first so a task with no place still has an entry to show.
        var locations = new List<LocationOption> { LocationOption.None };
        locations.AddRange(owner.Ws.Design.Locations
            // Tasks are scheduled by building, floor, area and closet — the rooms
            // they're in are the detail underneath, in the room-by-room list.
            .Where(l => l.Kind is LocationKind.Building or LocationKind.Floor or LocationKind.Area || l.IsCloset)
            .OrderBy(l => owner.Ws.Design.PathOf(l.Id))
            .Select(l => new LocationOption(l.Id, owner.Ws.Design.PathOf(l.Id))));
        AreaOptions = locations;
        foreach (var c in task.Checklist) Checklist.Add(new ChecklistRowVm(this, c));
        FieldChangeLinks = owner.Ws.Design.FieldChangesFor(task.Id)
            .Select(f => new LinkedChangeVm(owner.Ws, f)).ToList();
    }

    /// <summary>Field changes linked to this task — normally just one.</summary>
    public List<LinkedChangeVm> FieldChangeLinks { get; }

    public bool HasFieldChanges => FieldChangeLinks.Count > 0;

    [RelayCommand]
    private void NewFieldChange()
    {
        var ws = _owner.Ws;
        var item = ws.Design.SingleItemOf(Task);
        // A single item that is a door goes into the door field; any other single item goes into
        // the device field.
        var isDoor = item is { } id && ws.Design.Doors.Any(d => d.Id == id);
        // Switches to the field changes tab before adding, so the new change opens where it can be
        // edited.
        ws.SelectedTab = JobWorkspaceViewModel.TabFieldChanges;
        ws.FieldChanges.AddFor(fc =>
        {
            fc.TaskId = Task.Id;
            fc.DoorId = isDoor ? item : null;
            fc.DeviceId = isDoor ? null : item;
            fc.LocationId = Task.LocationId;
            // The affected items start empty — you tick the ones you want, so a
            // change to one door doesn't come with all the rest.
        });
    }

    public bool CanPlan => _owner.CanPlan;

    public static IReadOnlyList<string> Phases { get; } = StarterTasks.Phases;
    public static IReadOnlyList<string> TradeChoices { get; } = Trades.All;
    public static IReadOnlyList<string> StatusChoices { get; } =
        Enum.GetValues<JobTaskStatus>().Select(LookAhead.StatusText).ToList();

    public static IReadOnlyList<string> TrackChoices { get; } =
        ["Coordination", "Design", "Field", "TS (programming / start-up)"];

    public string Track
    {
        get => Task.Track switch
        { TaskTrack.Design => "Design", TaskTrack.Field => "Field", TaskTrack.TechServices => TrackChoices[3], _ => "Coordination" };
        // Any text that isn't a known track, including null, falls back to Coordination.
        set => Plan(() => Task.Track = value switch
        { "Design" => TaskTrack.Design, "Field" => TaskTrack.Field, _ when value == TrackChoices[3] => TaskTrack.TechServices, _ => TaskTrack.Coordination });
    }

    /// <summary>Headend's live answer on a task that names its door (or a layout item)
    /// — whose it is, its host, strike — from what the site and tasks hold today.
    /// Empty when the task names no subject.</summary>
    public string Live => TasksViewModel.LiveOf(Task, _owner.Ws, _owner.Tasks);
    public bool HasLive => Live.Length > 0;

    public List<LocationOption> AreaOptions { get; }

    /// <summary>Applies an edit when planning is allowed and reports it to the task list.</summary>
    private void Plan(Action apply, [CallerMemberName] string? name = null)
    {
        // With planning locked, raising the change for the edited property makes the bound control
        // read the unchanged value again, so the typed edit is dropped instead of shown as if it
        // stuck.
        if (!CanPlan) { OnPropertyChanged(name); return; }  // bounce back to the saved value
        apply();
        _owner.Edited();
        // An empty property name refreshes every binding, because one edit can move others: a
        // start change can shift the finish, a milestone change can reset the duration.
        OnPropertyChanged(string.Empty);                    // other columns move too
    }

    public string Title { get => Task.Title; set => Plan(() => Task.Title = value ?? "", nameof(Title)); }
    public string Phase { get => Task.Phase; set => Plan(() => Task.Phase = value ?? "", nameof(Phase)); }
    /// <summary>
    /// A blank trade is ignored rather than stored, and no change is raised, so the control keeps
    /// its typed text.
    /// </summary>
    public string Trade { get => Task.Trade; set { if (!string.IsNullOrWhiteSpace(value)) Plan(() => Task.Trade = value.Trim(), nameof(Trade)); } }
    public string AssignedTo { get => Task.AssignedTo; set => Plan(() => Task.AssignedTo = value ?? "", nameof(AssignedTo)); }
    public string GcActivityId { get => Task.GcActivityId; set => Plan(() => Task.GcActivityId = value ?? "", nameof(GcActivityId)); }
    public string Notes { get => Task.Notes; set => Plan(() => Task.Notes = value ?? "", nameof(Notes)); }

    public LocationOption Area
    {
        // A location no longer in the list shows as None, without changing the stored id.
        get => AreaOptions.FirstOrDefault(o => o.Id == Task.LocationId) ?? LocationOption.None;
        set { if (value is not null) Plan(() => Task.LocationId = value.Id, nameof(Area)); }
    }

    public bool Milestone
    {
        get => Task.Milestone;
        set => Plan(() =>
        {
            Task.Milestone = value;
            // Turning milestone on keeps the stored duration as it is.
            if (value) return;
            // Coming off milestone, the marker gets its one-day floor back.
            if (Task.Duration < 1) Task.Duration = 1;
        }, nameof(Milestone));
    }

    /// <summary>The opposite of <see cref="Milestone"/>, for the start/end columns.</summary>
    public bool IsWork => !Task.Milestone;

    /// <summary>True when FS logic should not move this task.</summary>
    public bool FixedDates
    {
        get => Task.FixedDates;
        set => Plan(() => Task.FixedDates = value, nameof(FixedDates));
    }

    /// <summary>Start and finish as calendar dates — the editable view of
    /// <see cref="JobTask.StartWhen"/>. Editing start moves the line; editing finish
    /// changes its length.</summary>
    public DateTime? StartDate
    {
        get => Task.Start?.ToDateTime(TimeOnly.MinValue);
        set
        {
            if (value is null) return;
            var d = DateOnly.FromDateTime(value.Value);
            if (d == Task.Start) return;
            Plan(() =>
            {
                // A task's dates are owned by the logic once it has a predecessor —
                // set them here and the first recompute puts them back (the scheduler
                // earns the date, it's not entered). So moving a dependent line is
                // "a date you're setting by hand": mark it fixed. A task with
                // nothing to follow keeps its dates as typed.
                if (Task.DependsOn.Count > 0) Task.FixedDates = true;
                // The duration is read before the start is written so the finish can keep the same
                // number of working days from the new start.
                var oldDuration = Task.Duration;
                Task.Start = d;
                // A milestone's finish is left alone here; only a fixed work task has its finish
                // recomputed from the new start and the old length.
                if (Task.FixedDates && !Task.Milestone)
                    Task.Finish = _owner.Calendar.FinishOf(d, oldDuration);   // hold its length
            }, nameof(StartDate));
        }
    }

    public DateTime? FinishDate
    {
        get => Task.Finish?.ToDateTime(TimeOnly.MinValue);
        set
        {
            if (value is null || Task.Start is not { } s) return;
            var f = DateOnly.FromDateTime(value.Value);
            // A finish before the start, or the same finish, is refused; raising the change puts
            // the control back on the stored finish.
            if (f == Task.Finish || f < s) { OnPropertyChanged(nameof(FinishDate)); return; }
            Plan(() =>
            {
                // Duration is at least one working day even when the finish lands on the start or
                // the calendar counts no work days between them.
                Task.Duration = Math.Max(1, _owner.Calendar.WorkDaysBetween(s, f));
                // When dates aren't fixed only the length is stored and the finish is left to the
                // scheduler; when fixed, the typed finish is kept as is rather than derived from
                // the length.
                if (Task.FixedDates) Task.Finish = f;   // store exactly what was typed when fixed
            }, nameof(FinishDate));
        }
    }

    public decimal? Duration
    {
        get => Task.Duration;
        set
        {
            // Empty input counts as one day and anything outside 1 to 999 is clamped, so 0 becomes
            // 1 and 1500 becomes 999; fractions are cut off, so 2.7 becomes 2.
            var d = (int)Math.Clamp(value ?? 1, 1, 999);
            if (d == Task.Duration) return;
            Plan(() =>
            {
                Task.Duration = d;
                if (Task.FixedDates && Task.Start is { } s)
                    Task.Finish = _owner.Calendar.FinishOf(s, d);
            }, nameof(Duration));
        }
    }

    /// <summary>"3, 7, 12" — the numbers you put in the column.</summary>
    public string DependsOnText
    {
        // Ids with no number (0 from the lookup) are hidden, and the rest are sorted, so the text
        // never shows removed predecessors.
        get => string.Join(", ", Task.DependsOn.Select(id => _owner.NumberOf.GetValueOrDefault(id)).Where(n => n > 0).Order());
        set
        {
            if (!CanPlan) { OnPropertyChanged(nameof(DependsOnText)); return; }
            // Inverts number-to-id so typed task numbers can be looked up; this assumes no two
            // tasks share a number, since a duplicate key would throw here.
            var byNumber = _owner.NumberOf.ToDictionary(kv => kv.Value, kv => kv.Key);
            var ids = new List<Guid>();
            var skipped = new List<string>();
            foreach (var raw in (value ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
            {
                // Anything that isn't a whole number or isn't a current task number goes into the
                // note instead of the list, so "3, x, 99" keeps 3 and reports x and 99.
                if (!int.TryParse(raw, out var n) || !byNumber.TryGetValue(n, out var id)) { skipped.Add(raw); continue; }

                // Putting a loop back in isn't what anyone meant by typing a number
                var target = _owner.Tasks.First(t => t.Id == id);
                // Each candidate is checked against the saved task list, so two numbers that only
                // loop with each other are each tested alone.
                if (Headend.Core.Scheduling.Schedule.WouldLoop(_owner.Tasks, Task, target)) { skipped.Add($"{n} (would make a loop)"); continue; }

                ids.Add(id);
            }
            DependsNote = skipped.Count > 0 ? "Left out: " + string.Join(", ", skipped) : "";
            // Duplicates are dropped, so "3, 3" stores one link. The note is set before Plan, so
            // it still shows the refused numbers even though the good ones apply.
            Plan(() => Task.DependsOn = ids.Distinct().ToList(), nameof(DependsOnText));
        }
    }

    /// <summary>What the scheduler just refused — typing a number that isn't a task,
    /// or one that would loop. Cleared on the next good edit.</summary>
    [ObservableProperty] public partial string DependsNote { get; set; } = "";

    /// <summary>"Survey (ends 5/4)" — what the predecessors column reads as.</summary>
    public string DependsList => string.Join("\n", Task.DependsOn.Select(id => _owner.Tasks.FirstOrDefault(t => t.Id == id))
        .OfType<JobTask>().Select(t => $"{_owner.NumberOf.GetValueOrDefault(t.Id)}. {t.Title} ({(t.Milestone ? "" : "ends ")}{t.Finish:M/d})"));

    /// <summary>What the inspector's Constraints tab reads — none means no tab.</summary>
    public string Warning => string.Join("\n", _owner.Issues.Where(i => i.TaskId == Task.Id).Select(i => i.Message));
    public bool HasWarning => Warning.Length > 0;

    /// <summary>A pick list value for the status column.</summary>
    public string Status
    {
        get => LookAhead.StatusText(Task.Status);
        set
        {
            // A value matching no status text yields the enum's default, which is then compared
            // with the current status like any pick.
            var wanted = Enum.GetValues<JobTaskStatus>().FirstOrDefault(x => LookAhead.StatusText(x) == value);
            if (value is null || wanted == Task.Status) return;
            // Done goes through MarkDone so who and when are recorded; any other status clears
            // those completion fields. This setter does not go through Plan, so it isn't blocked
            // when planning is locked.
            if (wanted == JobTaskStatus.Done) Task.MarkDone(true, _owner.Ws.Services.CurrentUser, _owner.Today);
            else { Task.Status = wanted; Task.CompletedAt = null; Task.CompletedBy = ""; }
            _owner.Edited();
            OnPropertyChanged(string.Empty);
        }
    }

    public bool IsBlocked => Task.Status == JobTaskStatus.Blocked;

    public string BlockedReason
    {
        get => Task.BlockedReason;
        // The reason is stored and reported without the planning check, like status.
        set { Task.BlockedReason = value ?? ""; _owner.Edited(); }
    }

    public string ChecklistSummary => Task.Checklist.Count == 0 ? "" : $"{Task.ChecklistDone} of {Task.Checklist.Count} done";

    [ObservableProperty] public partial string NewItem { get; set; } = "";

    [RelayCommand]
    private void AddItem()
    {
        var text = NewItem.Trim();
        if (text.Length == 0) return;
        var item = new ChecklistItem { Text = text };
        // A new list is assigned instead of adding in place, so the task sees its checklist
        // replaced.
        Task.Checklist = [.. Task.Checklist, item];
        Checklist.Add(new ChecklistRowVm(this, item));
        NewItem = "";
        ChecklistEdited();
    }

    [RelayCommand]
    private void RemoveItem(ChecklistRowVm? row)
    {
        // Removing is refused when planning is locked; adding and ticking are not.
        if (row is null || !CanPlan) return;
        Task.Checklist = Task.Checklist.Where(c => c.Id != row.Item.Id).ToList();
        Checklist.Remove(row);
        ChecklistEdited();
    }

    [RelayCommand]
    private void TickAll()
    {
        foreach (var row in Checklist) row.SetDone(true);
        ChecklistEdited();
    }

    /// <summary>Adds a saved field checklist — its wording, not one tied to
    /// this task. Lines already on the checklist are skipped, so picking twice does
    /// nothing. The picker calls this "Use template…" since that's the noun people use.</summary>
    [RelayCommand]
    private async Task UseTemplateAsync()
    {
        if (_owner.Ws.Dialogs is not { } dialogs) return;
        var templates = _owner.Ws.Services.Standards.TemplatesOrStarters()
            .Where(t => t.Name.Trim().Length > 0).OrderBy(t => t.Name).ToList();
        if (templates.Count == 0)
        {
            await dialogs.ShowMessageAsync("No checklist templates yet",
                "Fill in a checklist and click \"Save as template…\", or add templates in Settings.");
            return;
        }
        var pick = await dialogs.ChooseAsync("Use a checklist template",
            "Adds its lines to this task's checklist. Lines already here are kept.",
            [.. templates.Select(t => $"{t.Name}  ({t.Items.Count} lines)")]);
        // A cancelled pick or an index outside the list returns without changing the checklist.
        if (pick is not { } i || i < 0 || i >= templates.Count) return;

        Task.Checklist = ChecklistTemplates.Apply(Task.Checklist, templates[i], out var added);
        // The rows are rebuilt from the merged list so each row wraps the item now held by the
        // task.
        Checklist.Clear();
        foreach (var item in Task.Checklist) Checklist.Add(new ChecklistRowVm(this, item));
        // Nothing is reported as an edit when every template line was already present.
        if (added == 0)
        {
            await dialogs.ShowMessageAsync("Nothing added", "Every line in that template is already on this checklist.");
            return;
        }
        ChecklistEdited();
    }

    /// <summary>Whether this session may save a template for everyone: an admin
    /// role on the server, or locally where there's no server at all.</summary>
    public bool CanSaveTemplate =>
        !_owner.Ws.Services.IsServerMode || _owner.Ws.Services.IsAdmin;

    /// <summary>Saves this task's checklist as a named template, so anyone can pull
    /// the same field checklist onto any task. Loads the latest saved standards
    /// and saves a copy of them with the template added, so templates someone else
    /// saved in between are kept.</summary>
    [RelayCommand]
    private async Task SaveAsTemplateAsync()
    {
        if (_owner.Ws.Dialogs is not { } dialogs) return;
        if (Task.Checklist.Count == 0)
        {
            await dialogs.ShowMessageAsync("Checklist is empty", "Add some lines first, then save them as a template.");
            return;
        }
        if (!CanSaveTemplate)
        {
            await dialogs.ShowMessageAsync("Admins only",
                "Only an admin can save company checklist templates. Ask an admin, or use one that's already saved.");
            return;
        }
        var asked = await dialogs.AskTextAsync("Save as checklist template",
            "Template name (anyone can then use it on any task):", Task.Title);
        var name = asked?.Trim();
        if (string.IsNullOrEmpty(name)) return;

        var services = _owner.Ws.Services;
        try
        {
            // Standards are loaded fresh and cloned before changing, so templates saved by others
            // since the session started are kept and the loaded object isn't edited in place.
            var latest = (await services.Company.LoadStandardsAsync()).Clone();
            // Standards with no templates yet start from the starters, so saving the first one
            // doesn't lose them.
            latest.ChecklistTemplates ??= ChecklistTemplates.Starters();
            // Names match trimmed and ignoring case, so "Rough-in" and " rough-in " count as the
            // same template.
            if (latest.ChecklistTemplates.Any(t => t.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                && !await dialogs.ConfirmAsync("Replace template",
                    $"There's already a template named \"{name}\". Replace its lines with this checklist?",
                    "Replace", danger: false))
                return;

            ChecklistTemplates.AddOrReplace(latest.ChecklistTemplates,
                ChecklistTemplates.From(name, Task.Checklist));
            await services.SaveStandardsAsync(latest);
            await dialogs.ShowMessageAsync("Template saved",
                $"\"{name}\" is saved. Use it on any task with \"Use template…\". Edit or delete it in Settings.");
        }
        catch (Exception ex) when (ex is Headend.Client.ServerException or IOException or HttpRequestException)
        {
            await dialogs.ShowMessageAsync("Couldn't save the template", ex.Message);
        }
    }

    internal void ChecklistEdited()
    {
        // Copying the list gives the task a new reference, so the change is raised even when only
        // a tick changed inside an item.
        Task.Checklist = [.. Task.Checklist];               // a new list, so the change is raised
        // Only a task not yet started moves to In progress on a tick; blocked or done tasks keep
        // their status.
        if (Task.Status == JobTaskStatus.NotStarted && Task.ChecklistDone > 0)
            Task.Status = JobTaskStatus.InProgress;
        _owner.Edited();
        OnPropertyChanged(nameof(ChecklistSummary));
        OnPropertyChanged(nameof(Status));
    }

    internal string User => _owner.Ws.Services.CurrentUser;
}
