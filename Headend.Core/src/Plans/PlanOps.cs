using Headend.Core.Common;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Headend.Core.Plans;

/// <summary>The plan's overhead operations, kept pure so the behavior can't drift between faces.</summary>
public static class PlanOps
{
    /// <summary>An axis-aligned box in plan feet.</summary>
    public readonly record struct Box(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>
        /// The edges are inclusive, so boxes that only touch along an edge or at a corner still
        /// count as overlapping.
        /// </summary>
        public bool Overlaps(Box o) => X0 <= o.X1 && o.X0 <= X1 && Y0 <= o.Y1 && o.Y0 <= Y1;
    }

    /// <summary>Scales a plan's geometry, its underlay, and its dropped doors and devices by realFeet / Pt.Distance(a, b) —
    /// the two picked points take the real distance, everything else proportions. The underlay's feet/pixel and offsets
    /// scale by the factor and it is marked calibrated; entity points and text heights scale uniformly, as do the
    /// placements on this plan. Returns the applied factor.</summary>
    public static double Calibrate(Plan plan, IEnumerable<PlanPlacement> placements, Pt a, Pt b, double realFeet)
    {
        double d = Pt.Distance(a, b);
        // A near-zero pick distance would make the factor blow up, so coincident picks are
        // rejected before dividing.
        if (d <= 1e-9 || realFeet <= 0) throw new ArgumentException("Pick two different points and a distance above zero.");
        // For example, picks 50 units apart with a real distance of 25 ft give k = 0.5, and every
        // coordinate halves.
        double k = realFeet / d;
        // The offsets scale with the feet per pixel, so the underlay stays registered with the
        // entities scaled below.
        if (plan.Underlay is { } u) { u.FeetPerPixel *= k; u.OffsetX *= k; u.OffsetY *= k; u.Calibrated = true; }
        foreach (var e in plan.Entities) { e.Points = e.Points.Select(p => p * k).ToList(); e.TextHeight *= k; }
        // Only placements on this plan move. Placements for other plans in the sequence are left
        // untouched.
        foreach (var pl in placements.Where(p => p.PlanId == plan.Id)) { pl.X *= k; pl.Y *= k; }
        return k;
    }

    /// <summary>The smallest box that holds an entity's reach: its points' box grown by the glyph's padding
    /// (the circle radius from its rim point, or the text/symbol bounds). What a selection frame and a hit
    /// both want — the part clicks land on.</summary>
    public static Box Reach(CadEntity e)
    {
        var pts = e.Points;
        // An entity with no points gets a zero-size box at the origin.
        if (pts.Count == 0) return new Box(0, 0, 0, 0);
        double x0 = pts[0].X, y0 = pts[0].Y, x1 = x0, y1 = y0;
        for (int i = 1; i < pts.Count; i++)
        {
            var p = pts[i];
            // The else-if is sound because a point can never be both below the current minimum and
            // above the current maximum.
            if (p.X < x0) x0 = p.X; else if (p.X > x1) x1 = p.X;
            if (p.Y < y0) y0 = p.Y; else if (p.Y > y1) y1 = p.Y;
        }
        // The pad is added to every side. For example, text of height 1 reading "AB" pads 1 × 1.5
        // × 3 = 4.5 ft.
        double pad = e.Kind switch
        {
            CadKind.Circle => pts.Count >= 2 ? Pt.Distance(pts[0], pts[1]) : 0,
            CadKind.Text => e.TextHeight * 1.5 * (e.Text.Length + 1),
            CadKind.Symbol => e.Size * 2 + (e.Text.Length > 0 ? e.Size * 0.3 * (e.Text.Length + 2) : 0),
            CadKind.Cloud => 2.0,
            CadKind.Dimension => e.TextHeight * 3 + (pts.Count >= 2 ? Pt.Distance(pts[0], pts[1]) * 0.1 : 0),
            _ => 0.0
        };
        return new Box(x0 - pad, y0 - pad, x1 + pad, y1 + pad);
    }

    /// <summary>The distance from a point to segment ab.</summary>
    public static double DistanceToSegment(Pt p, Pt a, Pt b)
    {
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        // A zero-length segment is just its start point.
        if (len2 < 1e-12) return Pt.Distance(p, a);
        // Clamping t keeps the foot of the projection on the segment. For a = (0,0), b = (10,0)
        // and p = (15,3), t = 1.5 clamps to 1, giving a distance of 3.
        double t = Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2, 0, 1);
        return Pt.Distance(p, a + ab * t);
    }

    /// <summary>The point on segment ab nearest to p — what the snap returns when a crosshair lands on a stroke.</summary>
    public static Pt NearestOnSegment(Pt p, Pt a, Pt b)
    {
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        if (len2 < 1e-12) return a;
        double t = Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2, 0, 1);
        return a + ab * t;
    }

    /// <summary>The stroked segments of an entity as plan-foot pairs — a line's endpoints, a polyline's
    /// or cloud's edges with its closing edge when closed, a rect's or image's four edges (corners in
    /// presentation order), a dimension's laid lines, symbol strokes. Other kinds yield none. The
    /// hit-test and the snap both read it.</summary>
    public static IEnumerable<(Pt A, Pt B)> Segments(CadEntity e)
    {
        var pts = e.Points;
        switch (e.Kind)
        {
            case CadKind.Line:
                if (pts.Count >= 2) yield return (pts[0], pts[1]);
                break;
            case CadKind.Polyline:
            case CadKind.Cloud:
                if (pts.Count >= 2)
                {
                    for (int i = 0; i < pts.Count - 1; i++)
                        yield return (pts[i], pts[i + 1]);
                    // A closed entity gets the edge back to its first point. With only two points,
                    // that edge retraces the single one.
                    if (e.Closed) yield return (pts[^1], pts[0]);
                }
                break;
            case CadKind.Rect:
            case CadKind.Image:
                if (pts.Count >= 2)
                {
                    var c = RectCorners(pts[0], pts[1]);
                    for (int i = 0; i < 4; i++)
                        yield return (c[i], c[(i + 1) % 4]);
                }
                break;
            case CadKind.Dimension:
                // A dimension needs three points before it is laid out. Its segments come from the
                // same layout, formatted with FeetInches.
                if (pts.Count >= 3) foreach (var s in Dimensions.Lay(e, FeetInches).Lines) yield return s;
                break;
            case CadKind.Symbol:
                foreach (var st in Symbols.Strokes(e))
                {
                    for (int i = 0; i < st.Points.Count - 1; i++)
                        yield return (st.Points[i], st.Points[i + 1]);
                    // A symbol stroke closes only with three or more points, so a closed two-point
                    // stroke is not doubled back.
                    if (st.Closed && st.Points.Count > 2) yield return (st.Points[^1], st.Points[0]);
                }
                break;
        }
    }

    /// <summary>The rect corners in presentation order — the same order Segments walks,
    /// so drawing and hit-testing agree on which corner comes first.</summary>
    public static Pt[] RectCorners(Pt a, Pt b) =>
        new[] { a, new Pt(b.X, a.Y), b, new Pt(a.X, b.Y) };

    /// <summary>The distance from a point to an entity's stroke — text its glyph box, a circle only
    /// its rim, an image its edges (capped inside it by a share of its size), everything else its
    /// nearest stroke.</summary>
    public static double Distance(Pt p, CadEntity e)
    {
        switch (e.Kind)
        {
            case CadKind.Circle:
                return e.Points.Count >= 2
                    ? Math.Abs(Pt.Distance(p, e.Points[0]) - Pt.Distance(e.Points[0], e.Points[1]))
                    : double.MaxValue;
            case CadKind.Text:
                return e.Points.Count >= 1 ? TextDistance(p, e) : double.MaxValue;
            case CadKind.Image:
                // Inside an image, the distance is the nearer of its edges or 0.6 of its longer
                // side, so a click inside can still hit it.
                return e.Points.Count >= 2
                    ? (Inside(p, e.Points[0], e.Points[1])
                        ? Math.Min(EdgeDistance(p, e.Points[0], e.Points[1]),
                            0.6 * Math.Max(Math.Abs(e.Points[1].X - e.Points[0].X), Math.Abs(e.Points[1].Y - e.Points[0].Y)))
                        : EdgeDistance(p, e.Points[0], e.Points[1]))
                    : double.MaxValue;
            default:
                // An entity with no segments yields MaxValue rather than throwing on an empty Min.
                return Segments(e).Select(s => DistanceToSegment(p, s.A, s.B)).DefaultIfEmpty(double.MaxValue).Min();
        }
    }
    private static bool Inside(Pt p, Pt a, Pt b) =>
        p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
        && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);

    private static double EdgeDistance(Pt p, Pt a, Pt b)
    {
        var c = RectCorners(a, b);
        return Enumerable.Range(0, 4)
            .Min(i => DistanceToSegment(p, c[i], c[(i + 1) % 4]));
    }

    /// <summary>Distance to a text's layout box — its rotated edges, 0 inside; a degenerate box
    /// falls back to distance from the text's anchor point.</summary>
    private static double TextDistance(Pt p, CadEntity e)
    {
        var c = DetailOps.TextCorners(e);
        var u = c[1] - c[0]; var v = c[3] - c[0];
        double lu = u.Length, lv = v.Length;
        // This fallback reads Points[0], which Distance only calls for once the entity has a
        // point.
        if (lu < 1e-9 || lv < 1e-9) return Pt.Distance(p, e.Points[0]);
        var d = p - c[0];
        // These are the projections onto the box's own axes. du and dv are zero within each span,
        // so a point inside gives 0.
        double pu = (d.X * u.X + d.Y * u.Y) / lu, pv = (d.X * v.X + d.Y * v.Y) / lv;
        double du = pu < 0 ? -pu : pu > lu ? pu - lu : 0;
        double dv = pv < 0 ? -pv : pv > lv ? pv - lv : 0;
        return Math.Sqrt(du * du + dv * dv);
    }

    /// <summary>The contact points an entity presents to the snap — center for a circle, the anchor
    /// for text, the two measured points for a dimension, pins and center for a symbol, endpoints
    /// and segment midpoints for everything else.</summary>
    public static IEnumerable<(Pt At, SnapKind Kind)> SnapPoints(CadEntity e)
    {
        if (e.Kind == CadKind.Circle && e.Points.Count >= 1) yield return (e.Points[0], SnapKind.Center);
        else if (e.Kind == CadKind.Text && e.Points.Count >= 1) yield return (e.Points[0], SnapKind.Endpoint);
        else if (e.Kind == CadKind.Dimension)
        { foreach (var p in e.Points.Take(2)) yield return (p, SnapKind.Endpoint); }
        else if (e.Kind == CadKind.Symbol)
        {
            foreach (var p in Symbols.Pins(e)) yield return (p, SnapKind.Endpoint);
            if (e.Points.Count > 0) yield return (e.Points[0], SnapKind.Center);
        }
        else
        {
            // Shared vertices come out once per adjoining segment, so the snap sees duplicate
            // endpoints.
            foreach (var (a, b) in Segments(e))
            {
                yield return (a, SnapKind.Endpoint);
                yield return (b, SnapKind.Endpoint);
                yield return (new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2), SnapKind.Midpoint);
            }
        }
    }

    /// <summary>The orthogonal end of a run from one point to another — the longer axis wins,
    /// so a near-axis drag lands dead straight.</summary>
    public static Pt Ortho(Pt from, Pt to) =>
        Math.Abs(to.X - from.X) >= Math.Abs(to.Y - from.Y) ? new Pt(to.X, from.Y) : new Pt(from.X, to.Y);

    /// <summary>The scratch-pad distance reading — feet and inches, rounded to the quarter inch the entry takes back.</summary>
    public static string FeetInches(double feet)
    {
        // The value is counted in quarter inches. For example, 5.3 ft is 63.6 in, which gives
        // 254.4 quarters, rounding to 254, or 63.5 in, shown as 5'-3.5".
        double total = Math.Round(Math.Abs(feet) * 12 * 4) / 4;
        // Rounding can carry into the feet, so 5.999 ft becomes 72 in and prints as 6'-0".
        int ft = (int)(total / 12);
        double inches = total - ft * 12;
        string sign = feet < 0 ? "-" : "";
        string inchText = inches % 1 == 0 ? $"{inches:0}" : $"{inches:0.##}";
        return $"{sign}{ft}'-{inchText}\"";
    }

    /// <summary>Reads the distance entry back into feet — feet and inches in the crew's own shape.</summary>
    public static double? ParseFeet(string text)
    {
        // A whole and a fraction ("6 1/2") become a decimal ("6.5") first; then spaces are
        // stripped, so "5' 3" reads the same as "5'3".
        var t = Regex.Replace(text.Trim(), @"(\d+)\s+(\d+)/(\d+)", m => (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
            + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture)).Replace(" ", "");
        if (t.Length == 0) return null;
        // This accepts 5', 5'3, 5'-3", 5'3.5" and 5'-6 1/2". The hyphen is only a separator, and
        // inches divide by 12 and take the feet's sign, so -6'-6" is -6.5 ft.
        var fi = Regex.Match(t, @"^(-?\d+(?:\.\d+)?)'(?:-?(\d+(?:\.\d+)?)""?)?$");
        if (fi.Success) return double.Parse(fi.Groups[1].Value, CultureInfo.InvariantCulture)
            + (fi.Groups[1].Value.StartsWith('-') ? -1 : 1)
            * (fi.Groups[2].Success ? double.Parse(fi.Groups[2].Value, CultureInfo.InvariantCulture) / 12 : 0);
        var inches = Regex.Match(t, @"^(-?\d+(?:\.\d+)?)""$");
        // A bare inch entry divides by 12, so 30" gives 2.5 ft.
        if (inches.Success) return double.Parse(inches.Groups[1].Value, CultureInfo.InvariantCulture) / 12;
        // A plain number is taken as feet. The invariant culture means a comma decimal does not
        // parse, and anything unmatched returns null.
        return double.TryParse(t, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
