using System.Globalization;
using Headend.Core.Common;

namespace Headend.Core.Jobs;

/// <summary>
/// A reviewable change: something found in the field (device, door, connection)
/// that's been reported and is waiting for someone in the office.
///
/// One installer, field proposals, one reviewer who approves or rejects.
/// </summary>
public sealed class FieldChange : Entity
{
    /// <summary>
    /// This ties the change to its job. Number is only unique within one job.
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// The number everybody uses to talk about the change.
    /// Assigned when it's added to the job and never changed after.
    /// First change is 1.
    /// </summary>
    public int Number { get; set; }

    /// <summary>In the app text format this reads "FC-14".</summary>
    public string Label => $"FC-{Number}";

    // --------------------------- What it's about ---------------------------

    public Guid? DoorId { get; set; }
    /// <summary>
    /// Any of these may be null. A change can be about a door, a device, a task or a location, or
    /// about none of them.
    /// </summary>
    public Guid? DeviceId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid? LocationId { get; set; }

    public string Title { get; set; } = "";

    public string Details { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>
    /// Other is the default, so an unset kind still shows up as "Other" in KindText.
    /// </summary>
    public FieldChangeKind Kind { get; set; } = FieldChangeKind.Other;
    public DateOnly? FoundOn { get; set; }

    // --------------------------- Who and when ---------------------------

    /// <summary>The installer, name typed on the tablet. No accounts exist yet, so it's just text.</summary>
    public string ReportedBy { get; set; } = "";

    // --------------------------- The actions to perform ---------------------------
    /// <summary>
    /// What the reviewer does when they approve: a checklist of what needs to be done,
    /// not just notes and photos.
    ///
    /// One change can carry more than one action, because in the field one fix is often more than one thing:
    /// a new door is a piece of hardware plus its wiring, and a change to existing equipment are device changes.
    ///
    /// Optional, so a change built on a tablet before this existed still
    /// reads. Old changes just come up empty and read the way they always did.</summary>
    public List<FieldEdit> Edits { get; set; } = new();

    /// <summary>
    /// Photos taken on the tablet for the change: evidence of what it looked like and how the fix
    /// was left.
    /// </summary>
    public List<FieldPhoto> Photos { get; set; } = new();

    /// <summary>
    /// A voice note the installer could not type out, kept as the audio file plus the words
    /// read back to them on the tablet before it was saved.
    /// </summary>
    public List<VoiceNote> VoiceNotes { get; set; } = new();

    public string ReviewedBy { get; set; } = "";
    /// <summary>
    /// This is null until someone reviews the change. It is set together with ReviewedBy and
    /// Status.
    /// </summary>
    public DateTimeOffset? ReviewedAt { get; set; }
    public string ReviewNote { get; set; } = "";
    /// <summary>
    /// What applying the change actually did and left undone, one line per thing
    /// </summary>
    public List<string> AppliedLog { get; set; } = new();
    /// <summary>
    /// This defaults to the enum's zero value. IsOpen is true only while the status is Proposed.
    /// </summary>
    public FieldChangeStatus Status { get; set; }

    /// <summary>
    /// Approved and Rejected both count as closed, and so does any other status value.
    /// </summary>
    public bool IsOpen => Status == FieldChangeStatus.Proposed;
}

/// <summary>
/// One picture taken on a field change, kept away from the database. Only the name used to
/// store it plus whatever comment the taker added.
/// </summary>
public sealed class FieldPhoto
{
    /// <summary>
    /// How the picture is stored.
    /// </summary>
    public string Key { get; set; } = "";
    /// <summary>
    /// This is the name the file had when it was taken. It is separate from Key, which is how the
    /// picture is looked up.
    /// </summary>
    public string FileName { get; set; } = "";
    public string Caption { get; set; } = "";
}

/// <summary>
/// A voice note left on a field change.
/// Kept next to the change as an audio file plus whatever it said once turned into text. The audio
/// is the record, the words are only a reminder of what it said. They never replace it.
/// </summary>
public sealed class VoiceNote
{
    /// <summary>How it's stored on disk.</summary>
    public string Key { get; set; } = "";
    /// <summary>How many seconds the file is, when the entrant sent it along. Zero if it wasn't known.</summary>
    public double Seconds { get; set; }
    /// <summary>What it said once it was read out to them, when it was read at all.
    /// Blank means there was no transcript.</summary>
    public string Transcript { get; set; } = "";
    /// <summary>
    /// This is a typed name, the same as ReportedBy. No account is linked.
    /// </summary>
    public string RecordedBy { get; set; } = "";
    /// <summary>
    /// This is stamped in UTC when the object is built. A JSON reader overwrites it from the stored
    /// value.
    /// </summary>
    public DateTimeOffset RecordedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One change to what's on the job, on a field change. There can be more than one of them
/// on a change. For a door that is the door itself and the wiring onto it. For a device it's one move.
/// </summary>
public sealed class FieldEdit
{
    /// <summary>
    /// FieldChanges.DoorEdits and DeviceEdits limit which kinds apply to each target. Position is
    /// in neither list and is built only through Move.
    /// </summary>
    public FieldEditKind Kind { get; set; }

    /// <summary>
    /// The door or device this edits. Null for a new device, where there isn't one yet.
    /// </summary>
    public Guid? TargetId { get; set; }

    /// <summary>What to give it, as text. The unit's own tag for renumbering, the new
    /// part for a different part, the new room for a room change. Blank where there is no
    /// value (Kind Remove).</summary>
    public string Value { get; set; } = "";

    /// <summary>
    /// What it was before, so the person looking it over can see the change.
    /// </summary>
    public string Before { get; set; } = "";

    /// <summary>
    /// A readable description of the new state. See Value.
    /// </summary>
    public string After { get; set; } = "";
}


/// <summary>
/// These are helpers that build and read FieldEdit values and turn the enums into words for the
/// office.
/// </summary>
public static class FieldChanges
{
    /// <summary>
    /// A new spot on the plan, in the format <see cref="FieldEdit.Value"/> carries.
    /// </summary>
    public static FieldEdit Move(Guid targetId, Plans.PlanPlacement pin, Plans.Pt to, string planName) =>
        new()
        {
            Kind = FieldEditKind.Position,
            TargetId = targetId,
            Value = string.Create(CultureInfo.InvariantCulture,
                                  $"{pin.Id}|{to.X:0.###}|{to.Y:0.###}"),
            Before = string.Create(CultureInfo.InvariantCulture,
                                $"{pin.X:0.#}, {pin.Y:0.#} ft"),
            After = $"new spot on {planName} ({System.Math.Round(Plans.Pt.Distance(pin.Position, to), 1)} ft away)"
        };

    /// <summary>Reads back what Move wrote. False where the value is not one of these.</summary>
    public static bool TryMove(string value, out Guid placementId, out Plans.Pt to)
    {
        // The outputs are set first so they have known values when any parse below fails.
        placementId = Guid.Empty;
        to = default;
        // A Guid's text never contains '|'. An exact count of 3 rejects a value that has an extra
        // separator or is missing one.
        string[] part = value.Split('|');
        // Move wrote the numbers with the invariant culture, so they must be read back the same
        // way. Otherwise "12.5" would misparse on a comma-decimal machine.
        var inv = CultureInfo.InvariantCulture;
        // The coordinate is assigned only after both numbers parse. The trailing "is var _" is
        // always true, so it does nothing except let the assignment sit inside the expression.
        return part.Length == 3
            && Guid.TryParse(part[0], out placementId)
            && double.TryParse(part[1], NumberStyles.Float, inv, out double x)
            && double.TryParse(part[2], NumberStyles.Float, inv, out double y)
            && (to = new Plans.Pt(x, y)) is var _;
    }

    // --------------------------- Display text ---------------------------

    /// <summary>What this change is about, in words someone in the office can follow.</summary>
    public static string KindText(FieldChangeKind k) => k switch
    {
        FieldChangeKind.Moved => "Moved",
        FieldChangeKind.DifferentPart => "Different part",
        FieldChangeKind.Added => "Added",
        FieldChangeKind.Removed => "Removed",
        FieldChangeKind.Retagged => "Renumbered",
        FieldChangeKind.Wiring => "Wiring / homerun",
        _ => "Other",
    };

    /// <summary>Where a change has got to, in words, e.g. "Waiting for review" while Proposed.</summary>
    public static string StatusText(FieldChangeStatus s) => s switch
    {
        FieldChangeStatus.Proposed => "Waiting for review",
        FieldChangeStatus.Approved => "Approved",
        FieldChangeStatus.Rejected => "Rejected",
        _ => s.ToString(),
    };

    /// <summary>What an edit is, in words someone in the office can follow.</summary>
    public static string EditText(FieldEditKind k) => k switch
    {
        FieldEditKind.Tag => "Tag / number",
        FieldEditKind.Part => "Part",
        FieldEditKind.Room => "Room",
        FieldEditKind.Closet => "Homes to closet",
        FieldEditKind.Quantity => "Quantity",
        FieldEditKind.Notes => "Add to notes",
        FieldEditKind.Remove => "Remove it from the design",
        FieldEditKind.Position => "Move it on the plan",
        _ => k.ToString(),
    };

    /// <summary>
    /// What can be edited on a door: tag, room, the closet it's homed to, notes,
    /// or removing it.
    /// </summary>
    public static readonly FieldEditKind[] DoorEdits =
    [
        FieldEditKind.Tag, FieldEditKind.Room, FieldEditKind.Closet, FieldEditKind.Notes, FieldEditKind.Remove
    ];

    /// <summary>What someone can edit on a device.</summary>
    public static readonly FieldEditKind[] DeviceEdits =
    [
        FieldEditKind.Tag, FieldEditKind.Part, FieldEditKind.Room, FieldEditKind.Closet,
       FieldEditKind.Quantity, FieldEditKind.Notes, FieldEditKind.Remove
    ];
}
