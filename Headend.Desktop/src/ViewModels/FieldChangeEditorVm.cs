using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// One voice note as the editor shows it: the words or a play link, when recorded, by whom.
/// </summary>
public sealed class VoiceNoteVm
{
    private readonly VoiceNote v;

    public VoiceNoteVm(FieldChangeEditorVm owner, VoiceNote v)
    {
        this.v = v;
        PlayCommand = new AsyncRelayCommand(() => owner.PlayAsync(v));
    }

    /// <summary>
    /// An empty transcript means the phone produced no words, so the row points the user to
    /// playback instead of showing blank quotes.
    /// </summary>
    public string Transcript => v.Transcript.Length > 0 ? "“" + v.Transcript + "”"
        : "(the phone couldn't write this one out: play it)";

    /// <summary>
    /// For example, 75 seconds shows as 1:15; minutes past 59 are not rolled into hours by this
    /// format.
    /// </summary>
    public string Info => $"{TimeSpan.FromSeconds(v.Seconds):m\\:ss} · {v.RecordedBy} · {v.RecordedAt.LocalDateTime:M/d h:mm tt}";

    public IAsyncRelayCommand PlayCommand { get; }
}

/// <summary>
/// A photo saved with the change, as the editor row shows it: its file name and a link that
/// opens the photo.
/// </summary>
public sealed class FieldPhotoVm
{
    private readonly FieldChangeEditorVm owner;
    private readonly FieldPhoto p;

    public FieldPhotoVm(FieldChangeEditorVm owner, FieldPhoto p)
    {
        this.owner = owner;
        this.p = p;
        OpenCommand = new AsyncRelayCommand(() => owner.OpenPhotoAsync(p));
    }

    public FieldPhoto Photo => p;
    public string Name => p.FileName;
    public bool CanChange => owner.CanChange;

    public IAsyncRelayCommand OpenCommand { get; }
    /// <summary>
    /// Each read builds a new command, so the row holds no state of its own for removal.
    /// </summary>
    public IRelayCommand RemoveCommand => new RelayCommand(() => owner.RemovePhoto(this));
}

/// <summary>
/// One edit row in the field change dialog, with a part list for part swaps. Rows change the
/// edit in memory.
/// </summary>
public sealed class FieldEditRowVm : ObservableObject
{
    private readonly FieldChangeEditorVm owner;
    private readonly FieldEdit e;

    public FieldEditRowVm(FieldChangeEditorVm owner, FieldEdit e)
    {
        this.owner = owner;
        this.e = e;
    }

    public FieldEdit Edit => e;
    public bool CanChange => owner.CanChange;

    /// <summary>The choices the editor offers for this edit.</summary>
    public IReadOnlyList<string> Choices => owner.EditChoices;

    public List<PartOption> Parts => owner.Owner.Parts;
    public List<LocationOption> Rooms => owner.Owner.Rooms;
    public List<LocationOption> Closets => owner.Owner.ClosetOptions;

    /// <summary>
    /// Relabel, quantity and add all take free text, so they share one text box.
    /// </summary>
    public bool IsText => e.Kind is FieldEditKind.Tag or FieldEditKind.Quantity or FieldEditKind.Notes;
    public bool IsPart => e.Kind == FieldEditKind.Part;
    public bool IsRoom => e.Kind == FieldEditKind.Room;
    public bool IsCloset => e.Kind == FieldEditKind.Closet;
    public bool IsRemove => e.Kind == FieldEditKind.Remove;

    /// <summary>
    /// Adds and removes have no prior value to show, so "was:" is left off for them.
    /// </summary>
    public string Before => e.Kind is FieldEditKind.Notes or FieldEditKind.Remove ? "" : e.Before.Length > 0 ? "was: " + e.Before : "was: (none)";

    public RelayCommand RemoveCommand => new(() => owner.RemoveEdit(this));

    public string What
    {
        get => FieldChanges.EditText(e.Kind);
        set
        {
            // An unknown label falls to the enum's first value here, which is why null is checked
            // before the kind is used.
            var kind = Enum.GetValues<FieldEditKind>().FirstOrDefault(x => FieldChanges.EditText(x) == value);
            if (value == null || kind == e.Kind || !owner.CanChange) return;
            e.Kind = kind;
            // A new kind makes the old value meaningless, so both the stored value and the shown
            // after are cleared.
            e.Value = ""; e.After = "";
            CaptureBefore();
            Changed(nameof(What), nameof(IsText), nameof(IsPart), nameof(IsRoom), nameof(IsCloset), nameof(IsRemove), nameof(Text), nameof(Part), nameof(Room), nameof(Closet), nameof(Before));
        }
    }

    public string? Text
    {
        get => e.Value;
        set
        {
            if (!owner.CanChange || value == e.Value) return;
            // For text edits the value and the after are the same string; null is stored as empty.
            e.Value = value ?? ""; e.After = e.Value;
            Changed(nameof(Text));
        }
    }

    public PartOption? Part
    {
        // The stored value is a part id as text; anything that does not parse as a Guid shows no
        // part chosen.
        get => Guid.TryParse(e.Value, out var id) ? Parts.FirstOrDefault(p => p.Part.Id == id) : null;
        set
        {
            if (!owner.CanChange || value == null) return;
            e.Value = value.Part.Id.ToString();
            // Trim keeps the after tidy when either the manufacturer or the part number is empty.
            e.After = (value.Part.Manufacturer + " " + value.Part.PartNumber).Trim();
            Changed(nameof(Part));
        }
    }

    public LocationOption Room
    {
        // A value matching no room, including an empty one, shows as the None choice rather than
        // null.
        get => Rooms.FirstOrDefault(r => r.Id?.ToString() == e.Value) ?? LocationOption.None;
        set => SetLocation(value, nameof(Room));
    }

    public LocationOption Closet
    {
        get => Closets.FirstOrDefault(r => r.Id?.ToString() == e.Value) ?? LocationOption.None;
        set => SetLocation(value, nameof(Closet));
    }

    private void SetLocation(LocationOption value, string name)
    {
        if (!owner.CanChange || value == null) return;
        e.Value = value.Id?.ToString() ?? "";
        // Choosing None stores an empty value and records "none" as the after, so a cleared
        // location still reads clearly.
        e.After = value.Id == null ? "none" : value.Label;
        Changed(name);
    }

    /// <summary>Captures the current value of the thing the edit changes, shown as "was:".
    /// Edits without a before keep it empty.</summary>
    internal void CaptureBefore()
    {
        var design = owner.Owner.Ws.Design;

        // The thing it changes: the edit's target, else the change's device or door
        var id = e.TargetId ?? owner.Change.DeviceId ?? owner.Change.DoorId;
        // Both lookups use the same id; whichever list holds it supplies the current value, with
        // doors tried first.
        var door = design.Doors.FirstOrDefault(x => x.Id == id);
        var device = design.Devices.FirstOrDefault(x => x.Id == id);
        e.Before = e.Kind switch
        {
            FieldEditKind.Tag => door?.Tag ?? device?.Tag ?? "",
            FieldEditKind.Part => owner.Owner.Ws.Services.PartIndex.Get(device?.PartId) is { } p
                ? (p.Manufacturer + " " + p.PartNumber).Trim() : "",
            FieldEditKind.Room => design.FindLocation(door?.RoomId ?? (device is not null ? design.RoomOf(device) : null))?.Label ?? "",
            FieldEditKind.Closet => design.FindLocation(door?.ClosetId ?? (device is not null ? design.ClosetOf(device) : null))?.Label ?? "",
            FieldEditKind.Quantity => device?.Quantity.ToString() ?? "",
            _ => "",
        };
    }

    /// <summary>The edit moved to another thing: the before is that thing's current value again.</summary>
    internal void TargetChanged()
    {
        CaptureBefore();
        // Choices is raised with Before because the target it applies to has changed.
        Changed(nameof(Choices), nameof(Before));
    }

    private void Changed(params string[] names)
    {
        foreach (var n in names) OnPropertyChanged(n);
        // Every row change is reported to the editor, so it learns of edits through this one
        // place.
        owner.EditChanged();
    }
}
