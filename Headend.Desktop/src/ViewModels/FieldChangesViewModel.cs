/*
 * Backs a job screen that lists changes reported from the field, filters them by status and opens
 * the selected one in an editor. Refresh rebuilds the pick lists from the shared workspace's
 * design, filters the changes and lists the highest numbers first, then restores the earlier
 * selection. Each selection builds a fresh editor. Add, delete, reject and edit work on the design
 * and then call the workspace's Changed, while approve applies the edits and then saves and
 * reloads the workspace. Counts keeps the summary line and the open-count properties up to date.
 */
namespace Headend.Desktop.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Scheduling;

/// <summary>
/// Filed design changes from the field: someone on site fills in what to fix and where,
/// we check it and apply it to the design on approval.
/// </summary>
public sealed partial class FieldChangesViewModel : ObservableObject
{
    private readonly JobWorkspaceViewModel _ws;

    public FieldChangesViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
        _rows = new List<FieldChangeRowVm>();
        // The constructor does not call Refresh, so rows and pick lists stay empty until something
        // calls it.
        _filter = "Waiting for review";
        _summary = "";
        Targets = new List<TargetOption>();
        Places = new List<LocationOption>();
        Rooms = new List<LocationOption>();
        ClosetOptions = new List<LocationOption>();
        Parts = new List<PartOption>();
        TaskOptions = new List<TaskOption>();
    }

    /// <summary>
    /// These strings must match the cases in Refresh's switch exactly, because any other text falls
    /// through to the default and shows every change.
    /// </summary>
    public static IReadOnlyList<string> Filters { get; } = new[] { "Waiting for review", "All", "Approved", "Rejected" };
    internal JobWorkspaceViewModel Ws => _ws;
    public bool CanReview => Ws.Services.CanEdit;
    public bool CanLog => true;
    public bool IsEmpty => _ws.Design.FieldChanges.Count == 0;
    public int OpenCount => _ws.Design.FieldChanges.Count(f => f.IsOpen);
    public bool HasOpen => OpenCount > 0;
    [ObservableProperty] private List<FieldChangeRowVm> _rows;
    [ObservableProperty] private FieldChangeRowVm? _selected;
    [ObservableProperty] private FieldChangeEditorVm? _editor;
    [ObservableProperty] private string _filter;
    [ObservableProperty] private string _summary;
    internal List<TargetOption> Targets { get; private set; }
    internal List<LocationOption> Places { get; private set; }
    internal List<LocationOption> Rooms { get; private set; }
    internal List<LocationOption> ClosetOptions { get; private set; }
    internal List<PartOption> Parts { get; private set; }
    internal List<TaskOption> TaskOptions { get; private set; }
    /// <summary>
    /// Every list except Parts starts with a None entry, so the first choice means nothing is
    /// picked.
    /// </summary>
    private void BuildOptions()
    {
        JobDesign design = _ws.Design;
        TaskOptions = new List<TaskOption> { TaskOption.None };
        // Numbering follows SortOrder, not the stored order, so the task with the lowest SortOrder
        // is shown as "1. …".
        TaskOptions.AddRange(design.Tasks.OrderBy(t => t.SortOrder).Select(
            (t, i) => new TaskOption(t.Id, $"{i + 1}. {t.Title}")));
        Targets = new List<TargetOption> { TargetOption.None };
        Targets.AddRange(design.Doors.OrderBy(x => x.SortOrder).Select(
            x => new TargetOption(x.Id, true, design.NameOf(x.Id))));
        // Point-scoped devices without a tag are left out. Devices on a door sort first, because a
        // null DoorId gives them key 1 and the others key 0.
        Targets.AddRange(design.Devices
            .Where(x => x.Type.Scope != ComponentScope.Point || x.Tag.Length > 0)
            .OrderBy(x => x.DoorId is null ? 1 : 0).ThenBy(x => x.SortOrder)
            .Select(x => new TargetOption(x.Id, false, design.NameOf(x.Id))));
        Places = new List<LocationOption> { LocationOption.None };
        // Places are ordered by the same path text they display.
        Places.AddRange(design.Locations.OrderBy(l => design.PathOf(l.Id))
            .Select(l => new LocationOption(l.Id, design.PathOf(l.Id))));
        Rooms = new List<LocationOption> { LocationOption.None };
        // Only rooms that are not closets are offered, ordered by Label but labelled with their
        // path.
        Rooms.AddRange(design.Locations.Where(l => !l.IsCloset && l.Kind == LocationKind.Room).OrderBy(l => l.Label)
            .Select(l => new LocationOption(l.Id, design.PathOf(l.Id))));
        ClosetOptions = new List<LocationOption> { LocationOption.None };
        ClosetOptions.AddRange(design.Closets.Select(l => new LocationOption(l.Id, l.Label)));
        Parts = _ws.PickableParts().Select(p => new PartOption(p)).ToList();
    }

    public void Refresh()
    {
        BuildOptions();
        // The selected id is captured before Rows is replaced. If that change no longer passes the
        // filter, the first row is selected instead, and with no rows Selected becomes null.
        var keep = Selected?.Change.Id;
        Rows = _ws.Design.FieldChanges
            .Where(f => Filter switch
            {
                "Waiting for review" => f.Status == FieldChangeStatus.Proposed,
                "Approved" => f.Status == FieldChangeStatus.Approved,
                "Rejected" => f.Status == FieldChangeStatus.Rejected,
                _ => true
            })
            .OrderByDescending(f => f.Number)
            .Select(f => new FieldChangeRowVm(this, f)).ToList();
        // Rows are new objects, so this always raises OnSelectedChanged and builds a new editor,
        // even when the same change is kept.
        Selected = Rows.FirstOrDefault(r => r.Change.Id == keep) ?? Rows.FirstOrDefault();
        Counts();
    }

    internal void Counts()
    {
        List<FieldChange> all = _ws.Design.FieldChanges;
        // For example, 5 changes with 2 open, 2 approved and 1 rejected give "5 field change(s) ·
        // 2 waiting for review · 2 approved · 1 rejected".
        Summary = all.Count == 0
            ? ""
            : $"{all.Count} field change(s) · {all.Count(f => f.IsOpen)} waiting for review · "
              + $"{all.Count(f => f.Status == FieldChangeStatus.Approved)} approved · "
              + $"{all.Count(f => f.Status == FieldChangeStatus.Rejected)} rejected";
        // These computed properties have no backing field that raises notifications, so they are
        // raised by hand here.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(OpenCount));
        OnPropertyChanged(nameof(HasOpen));
    }

    /// <summary>
    /// Rows are matched by reference, so only rows wrapping this exact object refresh their
    /// display.
    /// </summary>
    internal void Edited(FieldChange fc)
    {
        fc.Stamp(_ws.Services.CurrentUser);
        foreach (FieldChangeRowVm r in Rows.Where(r => ReferenceEquals(r.Change, fc))) r.Update();
        Counts();
        _ws.Changed();
    }

    [RelayCommand]
    private void Add() => AddFor(_ => { });

    /// <summary>
    /// fill runs before Refresh so its values appear in the new row. Setting Filter only triggers a
    /// refresh when the value actually changes, so Refresh is called explicitly as well.
    /// </summary>
    internal void AddFor(Action<FieldChange> fill)
    {
        FieldChange fc = _ws.Design.AddFieldChange(_ws.Services.CurrentUser);
        fc.ReportedBy = _ws.Services.CurrentUserName;
        fill(fc);
        Filter = "Waiting for review";
        Refresh();
        // The new change is found by reference and selected, which replaces whatever Refresh
        // chose.
        Selected = Rows.FirstOrDefault(r => ReferenceEquals(r.Change, fc));
        _ws.Changed();
    }

    public void Show(Guid id)
    {
        // Switching to "All" triggers Refresh through OnFilterChanged, so the row exists
        // afterwards if the id is in the design. An unknown id leaves Selected null.
        if (Rows.All(r => r.Change.Id != id)) Filter = "All";
        Selected = Rows.FirstOrDefault(r => r.Change.Id == id);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        FieldChange? fc = Selected?.Change;
        // Without a dialog service the command does nothing and shows no message.
        if (fc is null || _ws.Dialogs is null) return;
        if (!CanReview)
        {
            await _ws.Dialogs.ShowMessageAsync("Can't delete", "Only an engineer can delete a field change.");
            return;
        }
        string question = fc.Status == FieldChangeStatus.Approved
            ? fc.Label + " was approved and already changed the design. Deleting it removes the record only; "
              + "the design stays as it is."
            : $"Delete {fc.Label} \"{fc.Title}\"?";
        if (!await _ws.Dialogs.ConfirmAsync("Delete field change", question, "Delete", true)) return;
        _ws.Design.RemoveFieldChange(fc);
        Refresh();
        _ws.Changed();
    }

    internal async Task ApproveAsync(FieldChange fc, string note)
    {
        if (!CanReview || _ws.Dialogs is null) return;
        // Each line names the edit's own target, falling back to the change's device and then its
        // door. Notes edits get no arrow, and other edits show After, or Value when After is
        // empty.
        var what = fc.Edits.Count == 0
            ? "It has no design edits, so it's recorded only."
            : "These design edits will be made:\n\n" + string.Join("\n", fc.Edits.Select(e =>
                "• " + _ws.Design.NameOf(e.TargetId ?? fc.DeviceId ?? fc.DoorId)
                + ": " + FieldChanges.EditText(e.Kind)
                + (e.Kind == FieldEditKind.Notes ? "" : " → " + (e.After.Length > 0 ? e.After : e.Value))));
        if (!await _ws.Dialogs.ConfirmAsync(
                "Approve " + fc.Label, what, "Approve and update the design", false)) return;
        // The returned lines describe what the approval did and are shown as bullets.
        List<string> done = _ws.Design.ApproveFieldChange(fc, _ws.Services.PartIndex, _ws.Services.CurrentUser, note);
        await _ws.Dialogs.ShowMessageAsync(fc.Label + " approved",
            string.Join("\n", done.Select(l => "• " + l))
            + "\n\nDrawings show the change now; issue a revision when you're ready.");
        // The whole workspace is saved and reloaded here instead of calling Refresh.
        await _ws.SaveAndReloadAsync(fc.Label + " approved: the design is updated.");
    }

    internal async Task RejectAsync(FieldChange fc, string note)
    {
        if (!CanReview || _ws.Dialogs is null) return;
        // A note made only of whitespace counts as empty, and the note is stored trimmed.
        if (note.Trim().Length == 0)
        {
            await _ws.Dialogs.ShowMessageAsync("Say why",
                "Write a short note for the field on why it's rejected (it shows on the change).");
            return;
        }
        _ws.Design.RejectFieldChange(fc, _ws.Services.CurrentUser, note.Trim());
        Refresh();
        _ws.Changed();
    }

    /// <summary>
    /// A null selection clears the editor.
    /// </summary>
    partial void OnSelectedChanged(FieldChangeRowVm? value) =>
        Editor = value is null ? null : new FieldChangeEditorVm(this, value.Change);

    partial void OnFilterChanged(string value) => Refresh();
}

public sealed record TargetOption(Guid? Id, bool IsDoor, string Label)
{
    /// <summary>
    /// None carries a null Id, which marks that no door or device is chosen.
    /// </summary>
    public static readonly TargetOption None = new(null, false, "— (not one door or device)");
    /// <summary>
    /// Lists that display this option use ToString, so they show the label.
    /// </summary>
    public override string ToString() => Label;
}
