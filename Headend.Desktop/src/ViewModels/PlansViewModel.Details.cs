using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.UI.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Headend.Desktop.ViewModels;

public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    /// <summary>The saved details offered for this job, suggested ones first, each with its tick.</summary>
    [ObservableProperty] private List<DetailChoiceVm> choices = [];
    [ObservableProperty] private List<string> targetChoices = [];
    [ObservableProperty] private string? selectedTarget;

    public bool HasChoices => Choices.Count > 0;

    /// <summary>
    /// Only an engineer or an admin may change the saved details; everyone else may use them.
    /// Computed when asked.
    /// </summary>
    public bool CanEditLibrary => _ws.Services.CanEdit;

    /// <summary>
    /// Loads the saved details this company keeps, then lists the ones the catalogue suggests for this
    /// job plus the ones already on it, the suggested rows at the front. The first time, the suggested
    /// ones arrive ticked.
    /// </summary>
    private async Task LoadLibraryAsync()
    {
        try { Library = await _ws.Services.Jobs.ListDetailsAsync(); }
        catch (Exception ex) { StatusText = "Couldn't load saved details: " + ex.Message; }
        RefreshChoices();
    }

    /// <summary>Rebuilds the detail choices and where the ticked details go: a sheet each, one new sheet, or one already on the job.</summary>
    public void RefreshChoices()
    {
        // Ticks survive a rebuild by template Id, since the choice rows are recreated each time;
        // on the very first build nothing is ticked yet, so suggestions are ticked instead.
        var keep = Choices.Where(c => c.Use).Select(c => c.Template.Id).ToHashSet();
        // Read before Choices is replaced; once any choice exists, later rebuilds keep the user's
        // ticks rather than re-ticking suggestions.
        var first = Choices.Count == 0;
        Choices = DetailPlanner.Suggest(_ws.Design, _ws.Services.PartIndex, Library)
            .Where(s => !s.Template.IsProductDrawing || s.Suggested || s.OnJob)
            .OrderByDescending(s => s.Suggested)
            .ThenBy(s => s.Template.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new DetailChoiceVm(s)
            {
                Use = first ? s.Suggested : keep.Contains(s.Template.Id),
            }).ToList();

        // One choice meaning "add the ticked details" (each on its own sheet), offered first;
        // then a new sheet with them all, then each sheet already on the job.
        var existing = _ws.Design.Plans.Where(p => p.IsDetailSheet).OrderBy(p => p.SortOrder)
            .Select(p => "On " + p.Name);
        TargetChoices = ["Each on its own sheet", "All together on one new sheet", .. existing];
        // The target resets to "Each on its own sheet" when the remembered one vanished, such as a
        // sheet that was removed or renamed.
        if (SelectedTarget == null || !TargetChoices.Contains(SelectedTarget)) SelectedTarget = "Each on its own sheet";
        OnPropertyChanged(nameof(HasChoices));
        RefreshSheetDetails();
    }

    /// <summary>Adds the ticked saved details into the plans and tells the user what on the job is now out of date.</summary>
    [RelayCommand]
    private async Task AddTickedAsync()
    {
        var ticked = Choices.Where(c => c.Use).ToList();
        if (ticked.Count == 0) { StatusText = "Tick the details to add first."; return; }

        var (w, h) = DetailArea();
        Plan? target = null;
        if (SelectedTarget == OneNewSheet)
        {
            var title = await (_ws.Dialogs == null ? Task.FromResult<string?>(null) : _ws.Dialogs.AskTextAsync(
                "New detail sheet", "Sheet title:", ticked.Count == 1 ? "Detail – " + ticked[0].Name : "Wiring Details"));
            // Cancel or a blank title abandons the add before anything changes.
            if (string.IsNullOrWhiteSpace(title)) return;
            target = DetailPlanner.AddSheet(_ws.Design, title.Trim());
        }
        else if (SelectedTarget?.StartsWith("On ") == true)
            target = _ws.Design.Plans.FirstOrDefault(p => p.IsDetailSheet && "On " + p.Name == SelectedTarget);

        // Snapshot of the sheets before adding, so the sheets that Add creates can be found
        // afterwards by set difference and appended to Plans in sort order.
        var before = _ws.Design.Plans.ToHashSet();
        var requests = new List<DetailRequest>();
        foreach (var c in ticked) requests.Add(new DetailRequest(await WithShapesAsync(c.Template), target, c.Covers));
        var stale = DetailPlanner.Add(_ws.Design, requests, w, h).Item2;

        foreach (var p in _ws.Design.Plans.Where(p => !before.Contains(p)).OrderBy(p => p.SortOrder)) Plans.Add(p);
        // A sheet picked from the target list is already in Plans, but a new one made by AddSheet
        // is not in the snapshot difference only if Add didn't create it, so it is added here when
        // missing.
        if (target != null && !Plans.Contains(target)) Plans.Add(target);
        TouchAll();
        OnPropertyChanged(nameof(IsEmpty));
        // Focus goes to the chosen target, else the first newly made sheet, else stays where it
        // was.
        SelectedPlan = target ?? _ws.Design.Plans.Where(p => !before.Contains(p)).OrderBy(p => p.SortOrder).FirstOrDefault() ?? SelectedPlan;
        // Clearing the ticks before RefreshChoices means the rebuild keeps none of them.
        foreach (var c in ticked) c.Use = false;
        RefreshChoices();

        StatusText = $"Added {ticked.Count} detail(s). " + string.Join(" ", stale) +
            " Change anything with the drawing tools; it only changes this job.";
    }

    [ObservableProperty] private List<PlacedDetailVm> sheetDetails = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSheetDetail))]
    private PlacedDetailVm? selectedSheetDetail;
    public bool HasSheetDetail => SelectedSheetDetail != null;

    [ObservableProperty] private List<string> moveChoices = [];
    [ObservableProperty] private string? moveTarget;

    private void RefreshSheetDetails()
    {
        // The selection is carried over by detail Id because the row objects are rebuilt.
        var keep = SelectedSheetDetail?.Detail.Id;
        SheetDetails = SelectedPlan is { IsDetailSheet: true } p
            ? p.Details.Select(d => new PlacedDetailVm(d, Library.FirstOrDefault(t => t.Id == d.TemplateId), this)).ToList()
            : [];
        SelectedSheetDetail = SheetDetails.FirstOrDefault(d => d.Detail.Id == keep);

        var choices = new List<string> { "A new sheet of its own" };
        choices.AddRange(_ws.Design.Plans.Where(p => p.IsDetailSheet && p != SelectedPlan).OrderBy(p => p.SortOrder).Select(p => p.Name));
        MoveChoices = choices;
        // MoveChoices always holds at least the new-sheet entry, so index 0 exists.
        MoveTarget ??= MoveChoices[0];
        if (!MoveChoices.Contains(MoveTarget)) MoveTarget = MoveChoices[0];
    }

    internal void DetailEdited()
    {
        BeginChange();
        // Reassigning the list to a new copy is what marks Details as changed between BeginChange
        // and EndChange.
        SelectedPlan!.Details = SelectedPlan.Details.ToList();
        EndChange();
    }

    [RelayCommand]
    private void SelectDetail()
    {
        if (SelectedSheetDetail == null || SelectedPlan == null || Canvas is null) return;
        Canvas.Selected.Clear();
        foreach (var e in DetailOps.ShapesOf(SelectedPlan, SelectedSheetDetail.Detail.Id)) Canvas.Selected.Add(e.Id);
        SelectionChanged();
        Canvas.InvalidateVisual();
        StatusText = "Detail selected: drag it to move it on the sheet.";
    }

    /// <summary>Takes the selected detail off its sheet (the saved standard is untouched).</summary>
    [RelayCommand]
    private async Task RemoveDetailAsync()
    {
        var sel = SelectedSheetDetail;
        if (sel == null || SelectedPlan == null || _ws.Dialogs == null) return;
        if (!await _ws.Dialogs.ConfirmAsync("Remove detail", "Remove \"" + sel.Name + "\" from this sheet? (The saved standard isn't touched.)", "Remove", true)) return;
        BeginChange();
        DetailOps.Remove(SelectedPlan, sel.Detail.Id);
        EndChange();
        Canvas?.Selected.Clear();
        RefreshChoices();
    }

    /// <summary>
    /// Moves a detail to the sheet picked in the combo, by title, into that sheet's first free spot;
    /// when it doesn't fit there, or no such sheet is picked, it goes on a new sheet.
    /// </summary>
    [RelayCommand]
    private void MoveDetail()
    {
        var sel = SelectedSheetDetail;
        if (sel == null || SelectedPlan == null || MoveTarget == null) return;
        // Where it can go: the first free spot on the chosen sheet, else a new sheet.
        var (w, h) = DetailArea();

        var from = SelectedPlan;
        var (x0, y0, x1, y1) = DetailOps.Bounds(DetailOps.ShapesOf(from, sel.Detail.Id));
        // Sheets are matched by name and the current sheet is excluded; with duplicate names the
        // first in list order wins.
        var to = _ws.Design.Plans.FirstOrDefault(p => p.IsDetailSheet && p.Name == MoveTarget && p != from);
        // Size comes from the detail's current bounds, so edits on this job that grew it are taken
        // into account.
        var where = to == null ? null : DetailOps.FreeSpot(to, x1 - x0, y1 - y0, w, h);
        // Set before the move; the final status overwrites it, so this message is replaced when
        // the move completes.
        if (to != null && where == null) StatusText = "It doesn't fit on " + to.Name + ", so it went on a new sheet.";
        if (where == null)
        {
            to = DetailPlanner.AddSheet(_ws.Design, "Detail – " + sel.Name);
            Plans.Add(to);
            where = DetailOps.FreeSpot(to, x1 - x0, y1 - y0, w, h);
        }
        DetailOps.MoveToSheet(from, to, sel.Detail.Id, where!.Value);
        TouchAll();
        Canvas?.Selected.Clear();
        SelectedPlan = to;
        RefreshChoices();
        StatusText = $"Moved \"{sel.Name}\" to {to.Name}.";
    }

    /// <summary>
    /// Saves the (possibly edited) selected detail back as the company standard, creating a new one
    /// when it isn't linked to a saved detail.
    /// </summary>
    [RelayCommand]
    private async Task SaveDetailBackAsync()
    {
        var sel = SelectedSheetDetail;
        if (sel == null || SelectedPlan == null || _ws.Dialogs == null) return;
        if (!CanEditLibrary)
        { await _ws.Dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins change the saved details."); return; }

        var template = Library.FirstOrDefault(t => t.Id == sel.Detail.TemplateId);
        var shapes = DetailOps.ShapesOf(SelectedPlan, sel.Detail.Id);

        if (template == null)
        {
            await SaveAsNewDetailAsync(shapes, sel.Name, sel.Detail);
            return;
        }

        if (!await _ws.Dialogs.ConfirmAsync("Update the saved detail",
            "Make this job's version of \"" + template.Name + "\" the saved standard?\nJobs that already have it keep their own copy; new jobs get this one.",
            "Update standard")) return;

        var updated = Copy(template);
        // Shapes are stored in paper units, dividing sheet coordinates by FeetPerPaperInch, the
        // inverse of the scale used when placing.
        await StoreShapesAsync(updated, shapes.Select(s => ToUnits(s, 1 / FeetPerPaperInch)).ToList());
        var saved = await _ws.Services.Jobs.SaveDetailAsync(updated);
        // The placed copy now records the revision it matches, and DetailEdited reassigns Details
        // so the change is tracked as an edit.
        sel.Detail.TemplateRevision = saved.Revision;
        DetailEdited();
        await LoadLibraryAsync();
        StatusText = "Saved \"" + saved.Name + "\" as the standard.";
    }

    /// <summary>Replaces this job's copy of the selected detail with the saved standard that it links to.</summary>
    [RelayCommand]
    private async Task RefreshDetailFromStandardAsync()
    {
        var sel = SelectedSheetDetail;
        if (sel == null || SelectedPlan == null || _ws.Dialogs == null) return;
        var listed = Library.FirstOrDefault(t => t.Id == sel.Detail.TemplateId);
        if (listed == null)
        { await _ws.Dialogs.ShowMessageAsync("No saved standard", "This detail isn't linked to a saved detail (it was deleted, or never saved)."); return; }
        if (!await _ws.Dialogs.ConfirmAsync("Use the saved standard",
            "Replace this job's \"" + sel.Name + "\" with the saved standard? Changes made to it on this job will be lost (Undo brings them back).", "Replace", true)) return;

        var master = await WithShapesAsync(listed);
        var (x0, y0, _, _) = DetailOps.Bounds(DetailOps.ShapesOf(SelectedPlan, sel.Detail.Id));
        BeginChange();
        // The old shapes of this detail are dropped and the master's added in one assignment
        // inside BeginChange/EndChange, so Undo restores the job's edited copy as a single step.
        SelectedPlan.Entities = SelectedPlan.Entities
            .Where(e => e.Group != sel.Detail.Id)
            .Concat(master.Entities.Select(e =>
            {
                // Every cloned shape gets a fresh Id so two jobs or two placements never share
                // shape ids, and takes the placed detail's Id as its Group, which ShapesOf and
                // Remove key on.
                var c = ToUnits(e, FeetPerPaperInch).Clone(); c.Id = Guid.NewGuid(); c.Group = sel.Detail.Id;
                // Master shapes are stored in paper units relative to their own origin, so each is
                // scaled back to sheet units and then offset by the old copy's top-left corner
                // (x0, y0). A shape at (2, 1) on a detail whose old bounds began at (30, 10) lands
                // at (30 + 2 × FeetPerPaperInch, 10 + 1 × FeetPerPaperInch).
                c.Points = c.Points.Select(p => p + new Pt(x0, y0)).ToList(); return c;
            }))
            .ToList();
        sel.Detail.TemplateRevision = master.Revision;
        sel.Detail.Name = master.Name;
        SelectedPlan.Details = SelectedPlan.Details.ToList();
        EndChange();

        RefreshSheetDetails();
    }

    /// <summary>Turns the open sheet's current drawing into a saved detail, for future jobs to suggest.</summary>
    [RelayCommand]
    private async Task SaveSelectionAsDetailAsync()
    {
        if (_ws.Dialogs == null) return;
        // Needs an open detail sheet with at least one shape; an empty title falls back to
        // "Detail".
        if (SelectedPlan is not { IsDetailSheet: true } || Plan.Entities.Count == 0)
        { await _ws.Dialogs.ShowMessageAsync("Save as detail", "Open the Details sheet and lay out its drawing first."); return; }
        if (!CanEditLibrary)
        { await _ws.Dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins add details to the saved set."); return; }
        await SaveAsNewDetailAsync(Plan.Entities, Plan.Name != "" ? Plan.Name : "Detail", null);
    }
}
