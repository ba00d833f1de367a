namespace Headend.Core.Plans;

/// <summary>
/// A device icon: a list of strokes (polylines), each flagged closed and/or filled,
/// with an optional cone half-angle.
/// </summary>
public sealed record DeviceIcon(string Key, string Name, string Group,
    List<(List<Pt> Points, bool Closed, bool Fill)> Strokes, double ConeHalfAngle = 0)
{
    /// <summary>
    /// Pickers and lists show the icon's name.
    /// </summary>
    public override string ToString() => Name;
}
