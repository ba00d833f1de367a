using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core;
using Headend.Core.Scheduling;
using Headend.Desktop.Services;
using System.Collections.ObjectModel;

namespace Headend.Desktop.ViewModels;

public sealed partial class FieldItemVm : ObservableObject
{
    public FieldItemVm(Guid id, string name, string sortKey) { Id = id; Name = name; SortKey = sortKey; Include = true; }
    public Guid Id { get; }
    public string Name { get; }
    public string SortKey { get; }
    [ObservableProperty] public partial bool Include { get; set; }
}

public sealed partial class FieldStepVm : ObservableObject
{
    public FieldStepVm(string name) { Name = name; Include = true; }
    public string Name { get; }
    [ObservableProperty] public partial bool Include { get; set; }
}

/// <summary>Alnum sort: numeric runs compared as numbers, so F1 comes before F2 and F10 after F9.</summary>
public sealed class NaturalOrder : System.Collections.Generic.IComparer<string>
{
    public static readonly NaturalOrder Instance = new();
    public int Compare(string? a, string? b)
    {
        // Null is treated as empty, so null and "" compare equal and both sort before any text.
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                var s = i; while (i < a.Length && char.IsDigit(a[i])) i++;
                var t = j; while (j < b.Length && char.IsDigit(b[j])) j++;
                // Each digit run is parsed whole as a number, so "F010" and "F10" compare equal
                // here and the loop goes on past them; a run longer than decimal's range (about 29
                // digits) throws OverflowException.
                int n = decimal.Parse(a[s..i]).CompareTo(decimal.Parse(b[t..j]));
                if (n != 0) return n;
            }
            else
            {
                // Non-digit characters compare case-insensitively by UTF-16 code, not culture, so
                // "f2" and "F2" are equal and letters sort after digits.
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c; i++; j++;
            }
        }
        // Once one side runs out, the string with fewer characters left sorts first, so a shared
        // prefix puts "F1" before "F1a"; equal tails return 0.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}

/// <summary>
/// "Make design tasks": pick the deliverables, who does each, how many work days. They run back to back from
/// the start date, and anyone can pin a due date on a task afterwards.
/// </summary>
public sealed partial class DesignPlannerVm : ObservableObject
{
    public DesignPlannerVm(TasksViewModel owner, bool techServices)
    {
        _owner = owner;
        TechServices = techServices;
        // Keys of tasks already generated mark which rows start greyed out and unticked.
        var keys = owner.Tasks.Select(t => t.GeneratedKey).ToHashSet();
        var days = techServices
            ? TechServicesWork.Defaults(owner.Ws.Design)
            : DesignWork.Defaults(owner.Ws.Design);
        foreach (var d in days) Rows.Add(new DesignRowVm(d, keys.Contains(d.Key)));
        // The default start is the first working day after today, per the owner's calendar.
        Start = owner.Calendar.OnOrAfter(owner.Today.AddDays(1)).ToDateTime(TimeOnly.MinValue);
    }

    private readonly TasksViewModel _owner;
    /// <summary>The same planner with TS work instead: defaults, wording and the created tasks' wiring all come from TechServicesWork.</summary>
    public bool TechServices { get; }
    public string Heading => TechServices ? "Plan TS work (programming / start-up)" : "Plan design work";
    public string Help => TechServices
        ? "Tick the Technical Services work, which TS tech does each and how many work days. They run one after another from the start date, and Headend ties them to what's already on the schedule: bench staging after equipment is on site, database and cameras after network info from owner IT, on-site programming after the field powers up each closet, punch after testing."
        : "Tick the deliverables, who does each and how many work days. They run one after another from the start date; pin a due date on any task afterward. Headend shows each one's real progress from the design (doors entered, devices placed, risers connected, submittal status, drawings issued).";
    public string WhoLabel => TechServices ? "TS tech for all empty rows" : "Engineer for all empty rows";
    public string CreateLabel => TechServices ? "Make TS tasks" : "Make design tasks";
    public ObservableCollection<DesignRowVm> Rows { get; } = new();
    [ObservableProperty] public partial DateTime? Start { get; set; }
    [ObservableProperty] public partial string Everyone { get; set; } = "";

    /// <summary>One click to set everyone: empty assigned-to cells get the name in Everyone.</summary>
    [RelayCommand]
    private void FillWho()
    {
        // Only rows whose name is blank after trimming are overwritten; names already typed stay.
        foreach (var r in Rows.Where(r => r.AssignedTo.Trim().Length == 0)) r.AssignedTo = Everyone;
    }

    [RelayCommand] private void Cancel() => _owner.DesignPlanner = null;

    [RelayCommand]
    private async Task CreateAsync()
    {
        var dlg = _owner.Ws.Dialogs;
        // With no dialog service or no start date the command does nothing.
        if (dlg is null || Start is null) return;
        // Rows already on the schedule are skipped even if ticked, so running the planner twice
        // never duplicates a deliverable key.
        var picked = Rows.Where(r => r.Include && !r.Exists)
            .Select(r => new DesignDeliverable(r.Key, r.Title.Trim(), (int)(r.Days ?? 1m), true, r.AssignedTo)).ToList();
        if (picked.Count == 0) { await dlg.ShowMessageAsync("Nothing to add", "Tick the deliverables to add. Ones already on the schedule are greyed out."); return; }
        var start = DateOnly.FromDateTime(Start.Value);
        // The highest existing sort order, or 0 on an empty schedule, is passed so new tasks can
        // be numbered after everything already there.
        var order = _owner.Tasks.Select(t => t.SortOrder).DefaultIfEmpty(0).Max();
        var build = TechServices ? TechServicesWork.Build(_owner.Ws.Design, _owner.Tasks, picked, start, _owner.Ws.Services.CurrentUser, order)
            : DesignWork.Build(_owner.Ws.Design, _owner.Tasks, picked, start, _owner.Ws.Services.CurrentUser, order);
        _owner.Tasks.AddRange(build);
        // TS work is tied to what's already on the schedule (equipment on site, network info, closet power-up)
        // by the rules in TechServicesWork.Link.
        if (TechServices) TechServicesWork.Link(_owner.Tasks, build);
        // Closing the planner, setting the filter and refreshing come before Changed so the list
        // already shows the new tasks when the change is announced.
        _owner.DesignPlanner = null;
        _owner.Filter = TechServices ? "TS (programming / start-up)" : "Design work";
        _owner.Refresh();
        _owner.Ws.Changed();
    }
}

public sealed partial class DesignRowVm : ObservableObject
{
    public DesignRowVm(DesignDeliverable d, bool exists)
    {
        Key = d.Key; Exists = exists;
        Include = d.Include && !exists; Title = d.Title; AssignedTo = d.AssignedTo; Days = d.Days;
    }
    public string Key { get; }
    public bool Exists { get; }
    public bool CanPick => !Exists;
    public string Note => Exists ? "already on the schedule" : "";
    [ObservableProperty] public partial bool Include { get; set; }
    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty] public partial string AssignedTo { get; set; } = "";
    [ObservableProperty] public partial decimal? Days { get; set; }
}

/// <summary>
/// "Plan field work": the closets the crew works from (the stops), in the order they go, the steps at
/// each, and how to sequence them. Create builds the linked field tasks (FieldPlan) and hooks them onto
/// the GC dates; planning again replaces the field tasks planned before.
/// </summary>
public sealed partial class FieldPlannerVm : ObservableObject
{
    public FieldPlannerVm(TasksViewModel owner)
    {
        _owner = owner;
        // Reopening starts from the stops and item order of the field tasks already planned.
        foreach (var stop in FieldPlan.Remembered(owner.Ws.Design, owner.Tasks))
        {
            var label = owner.Ws.Design.FindLocation(stop.ClosetId)?.Label ?? "";
            Stops.Add(new FieldItemVm(stop.ClosetId, label, label));
            _items[stop.ClosetId] = stop.ItemIds;
        }
        foreach (var step in FieldPlan.Steps) Steps.Add(new FieldStepVm(step));
        Start = owner.Calendar.OnOrAfter(owner.Today.AddDays(1)).ToDateTime(TimeOnly.MinValue);
    }

    private readonly TasksViewModel _owner;
    private readonly Dictionary<Guid, List<Guid>> _items = new();

    public ObservableCollection<FieldItemVm> Stops { get; } = new();
    public ObservableCollection<FieldStepVm> Steps { get; } = new();
    public static IReadOnlyList<FieldOrder> Orders { get; } = Enum.GetValues<FieldOrder>();
    [ObservableProperty] public partial FieldItemVm? SelectedStop { get; set; }
    [ObservableProperty] public partial FieldOrder Order { get; set; }
    /// <summary>Doors or devices per task on the per-door steps; 0 keeps a stop's step whole.</summary>
    [ObservableProperty] public partial decimal? DoorsPerTask { get; set; } = 10;
    [ObservableProperty] public partial DateTime? Start { get; set; }
    [ObservableProperty] public partial string Crew { get; set; } = "";

    [RelayCommand] private void MoveStopUp() => MoveStop(-1);
    [RelayCommand] private void MoveStopDown() => MoveStop(1);
    private void MoveStop(int by)
    {
        if (SelectedStop is not { } s) return;
        var i = Stops.IndexOf(s);
        var j = Math.Clamp(i + by, 0, Stops.Count - 1);
        if (i != j) Stops.Move(i, j);
    }

    /// <summary>Puts the stops in name order, numbers as numbers (HE-2 before HE-10).</summary>
    [RelayCommand]
    private void SortStops()
    {
        var sorted = Stops.OrderBy(s => s.SortKey, NaturalOrder.Instance).ToList();
        for (var i = 0; i < sorted.Count; i++) Stops.Move(Stops.IndexOf(sorted[i]), i);
    }

    [RelayCommand] private void Cancel() => _owner.FieldPlanner = null;

    [RelayCommand]
    private async Task CreateAsync()
    {
        var dlg = _owner.Ws.Dialogs;
        if (dlg is null || Start is null) return;
        var stops = Stops.Where(s => s.Include).Select(s => new FieldStop(s.Id, _items[s.Id])).ToList();
        var steps = Steps.Where(s => s.Include).Select(s => s.Name).ToList();
        if (stops.Count == 0 || steps.Count == 0)
        {
            await dlg.ShowMessageAsync("Nothing to plan", "Tick at least one closet and one step.");
            return;
        }
        var design = _owner.Ws.Design;
        var old = _owner.Tasks.Where(t => t.GeneratedKey.StartsWith(FieldPlan.KeyPrefix, StringComparison.Ordinal)).ToList();
        if (old.Count > 0 && !await dlg.ConfirmAsync("Plan field work",
                $"This replaces the {old.Count} field tasks planned before.", "Replace", danger: true)) return;
        foreach (var t in old) design.RemoveTask(t);
        var order = _owner.Tasks.Select(t => t.SortOrder).DefaultIfEmpty(0).Max();
        var built = FieldPlan.Build(design, new FieldPlanOptions(stops, steps, Order, (int)(DoorsPerTask ?? 0),
            DateOnly.FromDateTime(Start.Value), Crew), _owner.Ws.Services.CurrentUser, order);
        _owner.Tasks.AddRange(built);
        FieldPlan.Link(design, _owner.Tasks, built);
        _owner.FieldPlanner = null;
        _owner.Filter = "Field work";
        _owner.Refresh();
        _owner.Ws.Changed();
    }
}
