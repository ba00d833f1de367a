using Headend.Core.Common;

namespace Headend.Core.Jobs;

/// <summary>
/// One opening on the job: an entry, a pedestrian gate, a sally port, an elevator door.
/// </summary>
public sealed class Door : Entity
{
    public Guid JobId { get; set; }
    /// <summary>
    /// This defaults to the enum's zero value when it isn't set.
    /// </summary>
    public DoorType DoorType { get; set; }

    public Guid? RoomId { get; set; }

    /// <summary>
    /// The closet this door is run to, independent of the room it's in.
    /// </summary>
    public Guid? ClosetId { get; set; }

    /// <summary>
    /// Tag on the opening as shown on the building plan. It's the same number the wiring
    /// schedule and the cable labels use, so never autonumber it.
    /// Cables are labeled door tag plus letter, e.g. 201A and 201E.
    /// </summary>
    public string Tag { get; set; } = "";

    /// <summary>Free text</summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Goes on the door's own equipment table row: the exact lock hardware, if the part description abbreviates it too far. "Securitron M-427-C, 1200 lb maglock"
    /// Free text, not catalog keyed like type and responsibility. Leave blank until it's known.
    /// </summary>
    public string Detail { get; set; } = "";

    /// <summary>
    /// These notes are separate from Detail. Detail goes on the equipment table row, and nothing
    /// shown prints Notes.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>
    /// This decides display order among the job's doors. It is independent of Tag.
    /// </summary>
    public int SortOrder { get; set; }
}
