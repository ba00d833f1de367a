namespace Headend.Core.Plans;

/// <summary>Hatch and solid-fill geometry in feet. Clipping is by restricted line segments:
/// each scanline is cut where it crosses the outline's edges, so no boolean shape library is needed.</summary>
public static class Hatching
{
    /// <summary>The outline a shape fills and hatches within.</summary>
    public static List<Pt> Outline(CadEntity e) => e.Kind switch
    {
        CadKind.Rect when e.Points.Count >= 2 => PlanOps.RectCorners(e.Points[0], e.Points[1]).ToList(),
        CadKind.Circle when e.Points.Count >= 2 =>
            Circle(e.Points[0], Pt.Distance(e.Points[0], e.Points[1])),
        CadKind.Polyline when e.Closed && e.Points.Count >= 3 => e.Points.ToList(),
        _ => [],
    };

    /// <summary>
    /// 72 vertices, one every 5 degrees, approximate the circle for clipping.
    /// </summary>
    private static List<Pt> Circle(Pt c, double r) => Enumerable.Range(0, 72)
        .Select(i => c + new Pt(r * Math.Cos(i * Math.PI / 36), r * Math.Sin(i * Math.PI / 36))).ToList();

    /// <summary>Guard against spacings so small a scanline count explodes.</summary>
    public const int MaxLines = 3000;

    /// <summary>
    /// Segments covering the shape: one angle for a single hatch, two for
    /// crosshatch and grid. Each is built in a frame rotated by the angle and filled with a
    /// horizontal even-odd scanline fill, which handles concave outlines too.
    /// </summary>
    public static List<(Pt A, Pt B)> Lines(CadEntity e, double unitsPerPaperInch)
    {
        if (e.Hatch == HatchPattern.None) return [];
        var poly = Outline(e);
        if (poly.Count < 3) return [];

        // Spacing goes from paper inches to feet; at 96 units per inch the default 0.08 gives 7.68
        // feet between lines.
        var spacing = Math.Max(0.01, e.HatchSpacing) * unitsPerPaperInch;
        var result = new List<(Pt A, Pt B)>();
        var angles = e.Hatch switch
        {
            HatchPattern.Diagonal => new[] { 45.0 },
            HatchPattern.Crosshatch => new[] { 45.0, -45.0 },
            HatchPattern.Horizontal => new[] { 0.0 },
            HatchPattern.Vertical => new[] { 90.0 },
            HatchPattern.Grid => new[] { 0.0, 90.0 },
            _ => Array.Empty<double>(),
        };
        foreach (var deg in angles) Fill(poly, deg, spacing, result);
        return result;
    }

    private static void Fill(List<Pt> poly, double deg, double spacing, List<(Pt A, Pt B)> into)
    {
        var r = deg * Math.PI / 180;
        var cos = Math.Cos(r);
        var sin = Math.Sin(r);
        // Rot turns the outline by -deg so the hatch direction becomes horizontal; UnRot turns the
        // segments back.
        Pt Rot(Pt p) => new(p.X * cos + p.Y * sin, -p.X * sin + p.Y * cos);
        Pt UnRot(Pt p) => new(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);

        var rp = poly.Select(Rot).ToList();
        var minY = rp.Min(p => p.Y);
        var maxY = rp.Max(p => p.Y);

        // A tiny target on a huge shape would otherwise ask for a number of scanlines
        // that no sheet could hold — widen the spacing until the fill is sane.
        if ((maxY - minY) / spacing > MaxLines) spacing = (maxY - minY) / MaxLines;

        var xs = new List<double>();
        // Scanlines sit on multiples of the spacing, so neighbouring shapes with the same hatch
        // line up.
        for (var y = Math.Ceiling(minY / spacing) * spacing; y <= maxY; y += spacing)
        {
            xs.Clear();
            for (var i = 0; i < rp.Count; i++)
            {
                var a = rp[i];
                var b = rp[(i + 1) % rp.Count];
                // Half-open test counts a vertex lying on the scanline once and skips horizontal
                // edges, keeping crossings paired.
                if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y))
                    xs.Add(a.X + ((y - a.Y) / (b.Y - a.Y) * (b.X - a.X)));
            }
            xs.Sort();
            // Even-odd rule: crossings pair up as inside spans, which leaves holes in concave or
            // self-overlapping outlines unfilled.
            for (var i = 0; i + 1 < xs.Count; i += 2)
                if (xs[i + 1] - xs[i] > 1e-9)
                    into.Add((UnRot(new Pt(xs[i], y)), UnRot(new Pt(xs[i + 1], y))));
        }
    }
}
