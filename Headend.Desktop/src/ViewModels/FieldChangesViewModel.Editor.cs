using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Desktop.Services;

namespace Headend.Desktop.ViewModels;

/// <summary>A possible task to tie a field change to. Id null = no task.</summary>
public sealed record TaskOption(Guid? Id, string Label)
{
    public static readonly TaskOption None = new(null, "— (no task)");
    public override string ToString() => Label;
}

/// <summary>
/// One change this change depends on, shown under "Needs" with its current
/// state. Clicking it returns to the open field changes and opens that one.
/// </summary>
public sealed class LinkedChangeVm
{
    public LinkedChangeVm(JobWorkspaceViewModel ws, FieldChange fc)
    {
        this.fc = fc;
        OpenCommand = new RelayCommand(() => ws.GoToFieldChange(fc.Id));
    }
    private readonly FieldChange fc;

    /// <summary>
    /// Two spaces separate label and title; an empty title shows a placeholder rather than a bare
    /// label.
    /// </summary>
    public string Text => fc.Label + "  " + (fc.Title.Length > 0 ? fc.Title : "(no title yet)");
    public string Status => FieldChanges.StatusText(fc.Status);
    public IRelayCommand OpenCommand { get; }
}

/// <summary>One filed change, in the left list of Field changes.</summary>
public sealed class FieldChangeRowVm : ObservableObject
{
    public FieldChangeRowVm(FieldChangesViewModel owner, FieldChange fc) { this.owner = owner; this.fc = fc; }
    private readonly FieldChangesViewModel owner;
    private readonly FieldChange fc;

    public FieldChange Change => fc;
    public string Number => fc.Label;
    public string Title => fc.Title.Length > 0 ? fc.Title : "(no title yet)";
    public string About => owner.Ws.Design.TiedToText(fc);
    public string Status => FieldChanges.StatusText(fc.Status);

    /// <summary>
    /// Photo and voice note counts appear only when nonzero, keeping the second line short for bare
    /// reports.
    /// </summary>
    public string Line2 => $"{FieldChanges.KindText(fc.Kind)} · {fc.ReportedBy} · {fc.FoundOn:M/d/yy}"
        + (fc.Photos.Count > 0 ? $" · {fc.Photos.Count} photo(s)" : "")
        + (fc.VoiceNotes.Count > 0 ? $" · {fc.VoiceNotes.Count} voice note(s)" : "");

    // Everything on screen that depends on status has to notice a change.
    public bool IsOpen => fc.IsOpen;
    public bool IsApproved => fc.Status == FieldChangeStatus.Approved;
    public bool IsRejected => fc.Status == FieldChangeStatus.Rejected;

    /// <summary>
    /// Call after any edit or review, since the row holds no copies and these values are recomputed
    /// from the change on each read.
    /// </summary>
    public void Update()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(About));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Line2));
        OnPropertyChanged(nameof(IsOpen));
        OnPropertyChanged(nameof(IsApproved));
        OnPropertyChanged(nameof(IsRejected));
    }
}

/// <summary>
/// What the selected field change shows: what was found, and the picks that
/// tie it to the design. Everything here writes through to the FieldChange.
/// </summary>
public sealed partial class FieldChangeEditorVm : ObservableObject
{
    public FieldChangeEditorVm(FieldChangesViewModel owner, FieldChange fc)
    {
        _owner = owner;
        _fc = fc;
        // The row lists mirror the change's own lists in order; every later add or remove updates
        // both.
        foreach (var e in fc.Edits) Edits.Add(new FieldEditRowVm(this, e));
        foreach (var p in fc.Photos) Photos.Add(new FieldPhotoVm(this, p));
        foreach (var v in fc.VoiceNotes) Voices.Add(new VoiceNoteVm(this, v));
    }

    private readonly FieldChangesViewModel _owner;
    private readonly FieldChange _fc;

    internal FieldChangesViewModel Owner => _owner;
    internal FieldChange Change => _fc;

    public ObservableCollection<VoiceNoteVm> Voices { get; } = new();
    public ObservableCollection<FieldPhotoVm> Photos { get; } = new();

    // What needs it fixed in the design: one line per thing, with the new value,
    // plus the current one underneath when it was there to be compared against.
    public ObservableCollection<FieldEditRowVm> Edits { get; } = new();

    /// <summary>What you may do to this change right now: someone with the job or
    /// the whole of job management. Viewing or following never needs it.</summary>
    public bool CanChange => _fc.IsOpen && _owner.CanLog;

    /// <summary>Approving or rejecting, which only someone who may plan the job does.</summary>
    public bool CanReview => _fc.IsOpen && _owner.CanReview;

    /// <summary>A reviewed change stops being editable, one way or the other.</summary>
    public bool IsReviewed => !_fc.IsOpen;
    public string Heading => _fc.Label ?? "";

    /// <summary>Who approved or rejected it, and when, and the reviewer's note.</summary>
    public string ReviewText => _fc.Status switch
    {
        FieldChangeStatus.Approved => $"Approved by {_fc.ReviewedBy} on {_fc.ReviewedAt?.LocalDateTime:M/d/yyyy}."
            + (_fc.ReviewNote.Length > 0 ? " Note: " + _fc.ReviewNote : ""),
        FieldChangeStatus.Rejected => $"Rejected by {_fc.ReviewedBy} on {_fc.ReviewedAt?.LocalDateTime:M/d/yyyy}: {_fc.ReviewNote}",
        _ => "",
    };

    /// <summary>Once an approved change has been applied, what the approval actually changed.</summary>
    public string AppliedText => string.Join("\n", _fc.AppliedLog.Select(l => "• " + l));
    public bool HasApplied => _fc.AppliedLog.Count > 0;

    public List<TargetOption> Targets => _owner.Targets;
    public List<LocationOption> Places => _owner.Places;

    private void Set(Action apply, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Refused writes still raise the change notification, so a bound control snaps back to the
        // stored value instead of keeping what was typed.
        if (!CanChange) { OnPropertyChanged(name); return; }
        apply();
        OnPropertyChanged(name);
        _owner.Edited(_fc);
    }

    public string? Title { get => _fc.Title; set => Set(() => _fc.Title = value ?? ""); }
    public string? Details { get => _fc.Details; set => Set(() => _fc.Details = value ?? ""); }
    public string? Reason { get => _fc.Reason; set => Set(() => _fc.Reason = value ?? ""); }
    public string? ReportedBy { get => _fc.ReportedBy; set => Set(() => _fc.ReportedBy = value ?? ""); }

    public DateTime? FoundOn
    {
        get => _fc.FoundOn?.ToDateTime(TimeOnly.MinValue);
        // Only the date part is kept; the time of day picked is dropped, and reading back gives
        // midnight.
        set => Set(() => _fc.FoundOn = value is { } d ? DateOnly.FromDateTime(d) : null);
    }

    public string? Kind
    {
        get => FieldChanges.KindText(_fc.Kind);
        // The display text is mapped back to its enum value; text that matches no kind yields the
        // enum's default rather than an error.
        set { if (value is not null) Set(() => _fc.Kind = Enum.GetValues<FieldChangeKind>()
            .FirstOrDefault(k => FieldChanges.KindText(k) == value)); }
    }

    /// <summary>The door or device the report is about.</summary>
    public TargetOption Target
    {
        // A door-tied change has DeviceId null, so the device id wins only when set; the HasValue
        // check keeps a null Id on the None option from matching a change tied to nothing.
        get => Targets.FirstOrDefault(t => t.Id.HasValue && t.Id == (_fc.DeviceId ?? _fc.DoorId)) ?? TargetOption.None;
        set
        {
            if (value is null) return;
            Set(() =>
            {
                // Door and device are exclusive: picking one always clears the other, and the None
                // option (not a door) leaves DoorId null and DeviceId at its null Id.
                _fc.DoorId = value.IsDoor ? value.Id : null;
                _fc.DeviceId = value.IsDoor ? null : value.Id;
            });
            // These notices fire even when Set refused the write, which only re-reads unchanged
            // values.
            OnPropertyChanged(nameof(HasTarget));
            OnPropertyChanged(nameof(TiedNote));
            OnPropertyChanged(nameof(EditChoices));
            // Each edit row is told the target moved, since what it compares against and offers
            // depends on the door or device picked.
            foreach (var e in Edits) e.TargetChanged();
        }
    }

    public LocationOption Place
    {
        get => Places.FirstOrDefault(p => p.Id == _fc.LocationId) ?? LocationOption.None;
        set { if (value is not null) Set(() => _fc.LocationId = value.Id); OnPropertyChanged(nameof(TiedNote)); }
    }

    /// <summary>The tasks on the job schedule, for tying this change to the
    /// visit it came out of.</summary>
    public List<TaskOption> TaskOptions => _owner.TaskOptions;

    public TaskOption TaskPick
    {
        get => TaskOptions.FirstOrDefault(t => t.Id.HasValue && t.Id == _fc.TaskId) ?? TaskOption.None;
        set
        {
            if (value is null) return;
            Set(() => _fc.TaskId = value.Id);
            OnPropertyChanged(nameof(HasTask));
            OnPropertyChanged(nameof(TiedNote));
        }
    }

    /// <summary>
    /// Empty once the change is tied to anything; otherwise a prompt to tie it.
    /// </summary>
    public string TiedNote => HasTarget || HasTask || _fc.LocationId.HasValue ? "" : "Not tied to a door, device, task or place yet.";

    /// <summary>Whether a door or device is picked ("About").</summary>
    public bool HasTarget => _fc.DoorId.HasValue || _fc.DeviceId.HasValue;
    public bool HasTask => _fc.TaskId.HasValue;

    /// <summary>Open whatever this change is tied to, so you can see what it is about.</summary>
    [RelayCommand]
    private async Task GoToItemAsync()
    {
        // Only doors and devices can be opened from here; a change tied only to a task or place
        // does nothing.
        if ((_fc.DeviceId ?? _fc.DoorId) is not { } id) return;
        // GoToItem returning false means the id is no longer in the design; with no dialog service
        // it fails silently.
        if (!_owner.Ws.GoToItem(id) && _owner.Ws.Dialogs is { } d)
            await d.ShowMessageAsync("Not in the design", "That door or device is no longer in the design.");
    }

    [RelayCommand]
    private async Task GoToTaskAsync()
    {
        if (_fc.TaskId is not { } id) return;
        if (!_owner.Ws.GoToTask(id) && _owner.Ws.Dialogs is { } d)
            await d.ShowMessageAsync("Task not found", "That task is no longer on the schedule.");
    }

    public bool HasVoices => Voices.Count > 0;

    /// <summary>Fetch the recording locally, then hand it to the system to play.
    /// One still on the phone can't be played yet.</summary>
    internal async Task PlayAsync(VoiceNote v)
    {
        if (_owner.Ws.Dialogs is not { } d) return;
        try { d.OpenFile(await _owner.Ws.Services.Files.EnsureLocalAsync(v.Key)); }
        catch (Exception ex) when (ex is IOException or ArgumentException or Headend.Client.ServerException)
        {
            // Keys starting with "phone:" name a recording not yet uploaded, so the message
            // explains the wait instead of showing the raw error.
            await d.ShowMessageAsync("Can't play it", v.Key.StartsWith("phone:", StringComparison.Ordinal)
                ? "The recording is still on the tech's phone; it comes up when the phone has signal."
                : ex.Message);
        }
    }

    [RelayCommand]
    private async Task AddPhotoAsync()
    {
        // Checked before the picker opens, so a reviewed change never prompts for a file.
        if (!CanChange || _owner.Ws.Dialogs is not { } d) return;
        var path = await d.PickFileAsync("Add a photo", "Photos and files",
            "*.jpg", "*.jpeg", "*.png", "*.heic", "*.pdf");
        if (path is null) return;
        try
        {
            // The file is stored first; the photo is added to the change and the list only if
            // storing succeeded, so a failure leaves both untouched.
            var key = await _owner.Ws.Services.Files.SaveAsync(path);
            var p = new FieldPhoto { Key = key, FileName = System.IO.Path.GetFileName(path) };
            _fc.Photos.Add(p);
            Photos.Add(new FieldPhotoVm(this, p));
            _owner.Edited(_fc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Headend.Client.ServerException)
        {
            await d.ShowMessageAsync("Couldn't add it", ex.Message);
        }
    }

    internal async Task OpenPhotoAsync(FieldPhoto p)
    {
        if (_owner.Ws.Dialogs is not { } d) return;
        try { d.OpenFile(await _owner.Ws.Services.Files.EnsureLocalAsync(p.Key)); }
        catch (Exception ex) when (ex is IOException or Headend.Client.ServerException)
        { await d.ShowMessageAsync("Can't open it", ex.Message); }
    }

    internal void RemovePhoto(FieldPhotoVm vm)
    {
        // Model and view list are changed together so they keep the same photos in the same order
        // as the constructor built them.
        if (!CanChange) return;
        _fc.Photos.Remove(vm.Photo);
        Photos.Remove(vm);
        _owner.Edited(_fc);
    }

    public bool HasEdits => Edits.Count > 0;

    /// <summary>What can be changed about the thing picked above.</summary>
    public IReadOnlyList<string> EditChoices =>
        (_fc.DoorId.HasValue ? FieldChanges.DoorEdits : FieldChanges.DeviceEdits)
            .Select(FieldChanges.EditText).ToList();

    [RelayCommand]
    private async Task AddEditAsync()
    {
        // Edits need a target, because EditChoices and the starting kind both depend on whether a
        // door or device is picked.
        if (!CanChange) return;
        if (!HasTarget)
        {
            if (_owner.Ws.Dialogs is { } d) await d.ShowMessageAsync(
                "Pick what it's about", "Pick the door or device first (\"About\"), then add what should change in the design.");
            return;
        }
        // The kind starts from what the report was filed as, and is one click
        // away from being wrong.
        var kind = _fc.DoorId.HasValue ? FieldEditKind.Tag
            : _fc.Kind == FieldChangeKind.Removed ? FieldEditKind.Remove
            : _fc.Kind == FieldChangeKind.DifferentPart ? FieldEditKind.Part
            : _fc.Kind == FieldChangeKind.Wiring ? FieldEditKind.Closet
            : FieldEditKind.Tag;
        var edit = new FieldEdit { Kind = kind };
        _fc.Edits.Add(edit);
        var vm = new FieldEditRowVm(this, edit);
        // The current design value is captured when the edit is added, not at review, so later
        // design changes show up as a difference.
        vm.CaptureBefore();   // what is there now, to be compared against at review
        Edits.Add(vm);
        OnPropertyChanged(nameof(HasEdits));
        _owner.Edited(_fc);
    }

    internal void RemoveEdit(FieldEditRowVm row)
    {
        if (!CanChange) return;
        // Removing from both keeps Edits in step with the change's own list, which the constructor
        // mirrored one to one.
        _fc.Edits.Remove(row.Edit);
        Edits.Remove(row);
        OnPropertyChanged(nameof(HasEdits));
        _owner.Edited(_fc);
    }

    internal void EditChanged() => _owner.Edited(_fc);

    public static IReadOnlyList<string> KindChoices { get; } = Enum.GetValues<FieldChangeKind>()
        .Select(FieldChanges.KindText).ToList();

    [ObservableProperty] private string _reviewNote = "";

    [RelayCommand]
    private Task ApproveAsync() => _owner.ApproveAsync(_fc, ReviewNote.Trim());

    [RelayCommand]
    private Task RejectAsync() => _owner.RejectAsync(_fc, ReviewNote);
}
