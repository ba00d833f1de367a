/*
 * Builds the review of a GC schedule file before anything is applied. The constructor asks
 * GcScheduleSync.Plan to pair the file's activities with the owner's tasks and wraps each pairing
 * as a GcLineVm. Refresh filters that full list into Lines by the Show choice and the search
 * words, then recounts. Ticking only sets Use on a line. ApplyAsync turns the ticks into each
 * line's Action, passes every line to GcScheduleSync.Apply, then closes the import on the owner
 * and refreshes it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core;
using Headend.Core.Scheduling;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The GC's schedule brought in from a file: activities are ticked to add, update or tie to our
/// tasks. Nothing applies until the button. The first import ticks the likely activities.
/// </summary>
public sealed partial class GcImportVm : ObservableObject
{
    private readonly TasksViewModel _owner;
    private readonly List<GcLineVm> _all;

    public GcImportVm(TasksViewModel owner, string fileName, List<GcActivity> activities)
    {
        _owner = owner;
        FileName = fileName;

        // Tasks whose Trade is "Us" are left out of the link choices. A task with no entry in
        // NumberOf shows as "#0".
        var ours = owner.Tasks.Where(t => t.Trade != "Us").OrderBy(t => t.SortOrder).ToList();
        LinkChoices = [LinkChoice.AddNew,
            .. ours.Select(t => new LinkChoice(t, $"#{owner.NumberOf.GetValueOrDefault(t.Id, 0)} {t.Title}"))];

        _all = GcScheduleSync.Plan(owner.Tasks, activities).Select(l => new GcLineVm(this, l)).ToList();

        // A first import (nothing linked yet) ticks the likely activities.
        if (_all.All(l => l.Line.Linked == null && l.Line.LinkTo == null))
            foreach (var l in _all.Where(l => l.Line.LooksRelevant)) l.Use = true;

        // If any activity is already linked, the view opens on date changes; otherwise it opens on
        // likely activities. Setting Show also runs Refresh through OnShowChanged.
        Show = _all.Any(l => l.Line.Linked != null) ? "Date changes" : "Likely for our work";
        Refresh();
    }

    public string FileName { get; }

    /// <summary>"create a work order task for the GC" plus the tasks, by number and name</summary>
    public List<LinkChoice> LinkChoices { get; }

    [ObservableProperty] private List<GcLineVm> lines = [];
    [ObservableProperty] private string? show;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private string summary = "";

    public static IReadOnlyList<string> ShowChoices { get; } =
        ["Likely for our work", "Ticked", "Date changes", "All"];

    partial void OnShowChanged(string? value) => Refresh();

    partial void OnSearchChanged(string value) => Refresh();

    private void Refresh()
    {
        // Every search word must appear, ignoring case, in the id, name and group joined by
        // spaces. For example, "door 2" matches a line named "Door hardware" in group "Phase 2".
        // An empty search keeps all lines.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The "Likely" view also keeps linked and ticked lines, so ticking a line doesn't hide it.
        // A null or "All" Show keeps every line.
        Lines = _all
            .Where(l => Show switch
            {
                "Likely for our work" => l.Line.LooksRelevant || l.Line.Linked != null || l.Use,
                "Ticked" => l.Use,
                "Date changes" => l.Line.DatesChanged,
                _ => true,
            })
            .Where(l => words.All(w => $"{l.Id} {l.Name} {l.Group}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        Counts();
    }

    /// <summary>The summary counts, over all activities whether shown or not</summary>
    internal void Counts()
    {
        // Counts run over _all, so lines hidden by the filter still count.
        var ticked = _all.Where(l => l.Use).ToList();
        Summary = $"{_all.Count} activities in the file · {_all.Count(l => l.Line.Linked != null)} already tied to our tasks · " +
            $"{_all.Count(l => l.Line.DatesChanged)} with new dates · ticked: {ticked.Count(l => l.Kind == GcImportAction.Add)} to add, " +
            $"{ticked.Count(l => l.Kind == GcImportAction.Update)} to update, {ticked.Count(l => l.Kind == GcImportAction.Link)} to tie";
    }

    /// <summary>
    /// Bulk tick and untick touch only the lines the filter shows. Hidden lines keep their state.
    /// </summary>
    [RelayCommand] private void TickShown() { foreach (var l in Lines) l.Use = true; Counts(); }
    [RelayCommand] private void UntickShown() { foreach (var l in Lines) l.Use = false; Counts(); }
    [RelayCommand] private void Cancel() => _owner.GcImport = null;

    [RelayCommand]
    private async Task ApplyAsync()
    {
        var ticked = _all.Where(l => l.Use).ToList();
        if (ticked.Count == 0)
        {
            if (_owner.Ws.Dialogs is { } d) await d.ShowMessageAsync("Nothing ticked", "Tick the activities to bring in first.");
            return;
        }

        // Each line gets an Action before Apply runs, with Skip for unticked lines, so Apply sees
        // the full list with every choice set.
        foreach (var l in _all) l.Line.Action = l.Use ? l.Kind : GcImportAction.Skip;
        var job = _owner.Ws.Job;
        var done = GcScheduleSync.Apply(_owner.Tasks, _all.Select(l => l.Line), job.Id, job.CompanyId, _owner.Ws.Services.CurrentUser);
        // Update and Link lines both count as updated tasks. done.Count supplies the number of
        // added GC dates.
        var updated = ticked.Count(l => l.Kind is GcImportAction.Update or GcImportAction.Link);

        _owner.GcImport = null;
        _owner.Refresh();
        _owner.Edited();
        if (_owner.Ws.Dialogs is { } dlg)
            await dlg.ShowMessageAsync("GC schedule brought in",
                $"{done.Count} GC date(s) added and {updated} task(s) updated from {FileName}.\n\n" +
                "GC dates are fixed: scheduling never moves them and warns when our work runs past one. " +
                "Make our tasks depend on them (Depends on) so our dates follow the GC's.");
    }
}
