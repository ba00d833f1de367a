using Headend.Core.Common;

namespace Headend.Core.Plans;

/// <summary>One stroke of an equipment symbol, in a 1×1 unit box centered on
/// the origin.</summary>
public sealed record SymbolStroke(List<Pt> Points, bool Closed, bool Filled);

/// <summary>A reusable equipment symbol shape with its strokes and pins.
/// Geometry is in a 1×1 box centered on origin.</summary>
public sealed record SymbolDef(string Key, string Name, string Category, string Label,
    List<(List<Pt> pts, bool closed, bool filled)> Strokes, List<Pt> Pins);
