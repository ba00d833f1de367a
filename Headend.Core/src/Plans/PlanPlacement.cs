using Headend.Core.Common;

namespace Headend.Core.Plans;

/// <summary>A real door or device dropped onto a floor plan — stored in feet.
/// Its feet position and rotation are where the field crew put it.</summary>
public sealed class PlanPlacement : Entity
{
    public Guid JobId { get; set; }
    public Guid PlanId { get; set; }
    /// <summary>The door or the device dropped; the door wins when both are set.</summary>
    public Guid? DoorId { get; set; }
    /// <summary>
    /// DoorId takes precedence, so DeviceId only identifies the target when DoorId is null. With
    /// neither set, TargetId is Guid.Empty.
    /// </summary>
    public Guid? DeviceId { get; set; }
    /// <summary>
    /// Position is in plan feet. Calibrate rescales X and Y, but leaves Rotation and IconScale
    /// alone.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Rotation { get; set; }
    /// <summary>Which symbol stands for it — a palette key, or a One-Lines
    /// device's own symbol. Empty means the kind's conventional shape.</summary>
    public string Icon { get; set; } = "";
    /// <summary>
    /// Multiplies the symbol's drawn size, so 1 draws it at its normal size.
    /// </summary>
    public double IconScale { get; set; } = 1;

    /// <summary>The door or device this placement stands for.</summary>
    public Guid TargetId => DoorId ?? DeviceId ?? Guid.Empty;

    public Pt Position => new(X, Y);
}
