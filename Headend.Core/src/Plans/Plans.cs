/*
 * Declares plan and CAD enums for element kinds, dimensions, hatches, line types, plan kinds and
 * snapping.
 */
namespace Headend.Core.Plans;
public enum CadKind { Line, Polyline, Rect, Circle, Text, Cloud, Symbol, Image, Dimension }
public enum DimKind { Aligned, Horizontal, Vertical }
public enum HatchPattern { None, Diagonal, Crosshatch, Horizontal, Vertical, Grid }
public enum LineType { Continuous, Dashed, Hidden, Center, Dotted, Phantom }
public enum PlanKind { Floor, Details }
public enum SnapKind { None, Endpoint, Midpoint, Center, Nearest, Device }
/// <summary>
/// TextAnchor offers only bottom anchors: left, center and right.
/// </summary>
public enum TextAnchor { BottomLeft, BottomCenter, BottomRight }
