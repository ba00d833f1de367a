using Headend.Core.Common;

namespace Headend.Core.Jobs;

/// <summary>
/// A piece of headend equipment on a job. Kept separate from the catalog so the job's
/// data stands on its own: the part list can change underneath it without rewriting the
/// design, and a job saved years ago doesn't change when the catalog did.
/// </summary>
public sealed class Device : Entity
{
    public Guid JobId { get; set; }

    /// <summary>
    /// Set when this device drops out a door, so field counts can roll it up under the door.
    /// </summary>
    public Guid? DoorId { get; set; }

    // --------------------------- What it is ---------------------------

    /// <summary>Part-list entry for this device, when there is one.</summary>
    public Guid? PartId { get; set; }
    /// <summary>
    /// An unknown key still reaches ComponentTypes.Get through Type. Whatever that does with a
    /// missing key decides what Type returns.
    /// </summary>
    public string TypeKey { get; set; } = ComponentTypes.Other.Key;
    public Responsibility Responsibility { get; set; }

    /// <summary>Room id on the plan. Nothing here resolves it, that's the application's job.</summary>
    public Guid? RoomId { get; set; }

    /// <summary>
    /// The closet this device is built into, independent of the room it sits in.
    /// </summary>
    public Guid? ClosetId { get; set; }

    /// <summary>
    /// This defaults to the enum's zero value on a new device.
    /// </summary>
    public DeviceStatus Status { get; set; }

    /// <summary>Tag on the unit. What the drawings call it, so never autonumber this.</summary>
    public string Tag { get; set; } = "";

    /// <summary>Free text description, spec says straight from the manual: "power supply"</summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// How many of this unit.
    /// </summary>
    public int Quantity { get; set; } = 1;

    // --------------------------- Device record fields ---------------------------
    // Stored now, shown later.

    public string SerialNumber { get; set; } = "";
    /// <summary>
    /// The network identity fields are kept as plain text with no format check here, so a blank
    /// string means "not recorded".
    /// </summary>
    public string MacAddress { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Subnet { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string Hostname { get; set; } = "";

    public string Notes { get; set; } = "";

    // --------------------------- Rough cut ---------------------------

    /// <summary>
    /// Which enclosure this unit lives in.
    /// </summary>
    public Guid? EnclosureId { get; set; }

    /// <summary>
    /// The unit this one rides on. A power supply's enclosure IS the vertical runner channel,
    /// so its parent is the head unit it sits under; a reader sits on its panel's bracket.
    /// </summary>
    public Guid? ParentId { get; set; }

    /// <summary>
    /// The bus address, only on units that are numbered. Power supplies, fans and the
    /// switch are not, and their addresses are left empty.
    /// </summary>
    public int? BusAddress { get; set; }

    /// <summary>
    /// Where the unit's bottom edge sits in the enclosure, in inches from the bottom.
    /// </summary>
    public int? RackUnit { get; set; }

    /// <summary>
    /// How many inches the unit takes up. Stored on the device so it is still right after
    /// the parts have been changed on a job that's already been built.
    /// </summary>
    public int? RackHeight { get; set; }

    /// <summary>
    /// This decides display order within the job. It is independent of Tag and BusAddress.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// This is worked out again on every read from TypeKey and is not stored. Changing TypeKey
    /// changes the result straight away.
    /// </summary>
    public ComponentType Type => ComponentTypes.Get(TypeKey);
}
