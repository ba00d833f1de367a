/*
 * Names each drawing and editing tool a plan surface can have active.
 */
namespace Headend.UI.Controls;

public enum PlanTool { Select, Line, Polyline, Rectangle, Circle, Text, Cloud, Measure, Calibrate, Place, Symbol, MoveTool, CopyTool, RotateTool, ScaleTool, MirrorTool, PolarArrayTool, OffsetTool, TrimTool, ExtendTool, DimLinear, DimAligned }
