using Headend.Core.Common;

namespace Headend.Core.Jobs;

/// <summary>
/// A saved arrangement of parts for one door type: which devices go on the door and
/// how many of each; an item could have no part.
/// A preset applies its arrangement onto an existing door over the top, so two doors
/// built from the same preset end up the same.
/// </summary>
public sealed class DoorPreset : Entity
{
    /// <summary>
    /// The preset is meant for doors of this type. Nothing here stops it from being applied to
    /// another type.
    /// </summary>
    public DoorType DoorType { get; set; }
    public string Name { get; set; } = "";

    public List<DoorPresetItem> Items { get; set; } = new();
}

/// <summary>One device line on a preset: a type, a quantity, and the part (if any).</summary>
public sealed class DoorPresetItem
{
    /// <summary>
    /// A new id is made on every construction. A JSON reader overwrites it when it loads a stored
    /// item.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PresetId { get; set; }
    /// <summary>
    /// This is null for a line that names only a type. In that case TypeKey alone says what goes on
    /// the door.
    /// </summary>
    public Guid? PartId { get; set; }

    /// <summary>The part's type key, so "any Reader tagged R2" still works after the part is gone</summary>
    public string TypeKey { get; set; } = "";
    public int Quantity { get; set; } = 1;
    public Responsibility Responsibility { get; set; }
}
