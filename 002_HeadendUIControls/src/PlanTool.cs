namespace Headend.UI.Controls;

/// <summary>
/// Order matters wherever tools are stored or compared by numeric value.
/// </summary>
public enum PlanTool { Select, Line, Polyline, Rect, Circle, Text, Cloud, Measure, Calibrate, Place, Symbol, Move, Copy, Rotate, Scale, Mirror, PolarArray, Offset, Trim, Extend, Dim, DimAligned }
