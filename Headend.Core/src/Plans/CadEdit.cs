namespace Headend.Core.Plans;

/// <summary>Edit helpers for CAD entities: copy, transform, array, offset, trim, extend.</summary>
public static class CadEdit
{
    /// <summary>A 2D affine transform over column points: X' = A·x + B·y + Tx, Y' = C·x + D·y + Ty.</summary>
    public readonly record struct Xform(double A, double B, double C, double D, double Tx, double Ty)
    {
        public Pt Apply(Pt p) => new(A * p.X + B * p.Y + Tx, C * p.X + D * p.Y + Ty);
        /// <summary>Negative determinant: a reflection.</summary>
        public bool Flips => A * D - B * C < 0;
        /// <summary>Uniform scale factor (magnitude).</summary>
        public double Factor => Math.Sqrt(Math.Abs(A * D - B * C));
        /// <summary>The linear part's rotation, in degrees.</summary>
        public double Angle => Math.Atan2(C, A) * 180 / Math.PI;
        /// <summary>True when the linear part keeps the axes on the axes, so an axis-aligned rectangle stays one.</summary>
        public bool KeepsSquare => Math.Abs(B) < 1e-9 && Math.Abs(C) < 1e-9
                                   || Math.Abs(A) < 1e-9 && Math.Abs(D) < 1e-9;

        public static Xform Move(Pt d) => new(1, 0, 0, 1, d.X, d.Y);
        public static Xform Rotate(Pt center, double degrees)
        {
            var r = degrees * Math.PI / 180;
            double c = Math.Cos(r), s = Math.Sin(r);
            // Snapping tiny values to zero keeps quarter turns exactly axis-aligned, so
            // KeepsSquare still sees them and rectangles stay rectangles.
            if (Math.Abs(c) < 1e-12) c = 0;
            if (Math.Abs(s) < 1e-12) s = 0;
            return new(c, -s, s, c, center.X - c * center.X + s * center.Y, center.Y - s * center.X - c * center.Y);
        }
        public static Xform Scale(Pt center, double k) =>
            new(k, 0, 0, k, center.X * (1 - k), center.Y * (1 - k));
        /// <summary>Reflection across the line through <paramref name="a"/> and
        /// <paramref name="b"/>.</summary>
        public static Xform Mirror(Pt a, Pt b)
        {
            var d = b - a;
            var n = d.X * d.X + d.Y * d.Y;
            // Two equal points give no axis, so the identity is returned.
            if (n < 1e-12) return Move(new Pt(0, 0));
            double K = d.X * d.X / n, L = d.Y * d.Y / n, b2 = d.X * d.Y / n;
            double A = K - L, B = 2 * b2, C = 2 * b2, D = L - K;
            // Clearing near-zero terms keeps mirrors across horizontal, vertical and 45° lines
            // exact, for the same KeepsSquare test.
            if (Math.Abs(B) < 1e-12) { B = 0; C = 0; }
            if (Math.Abs(A) < 1e-12) { A = 0; D = 0; }
            return new(A, B, C, D, a.X - A * a.X - B * a.Y, a.Y - C * a.X - D * a.Y);
        }
    }

    /// <summary>One entity transformed/copied/arrayed by a 2D affine transform.</summary>
    public static CadEntity Transformed(CadEntity e, Xform m)
    {
        var c = e.Clone();
        var k = m.Factor;
        // A rectangle only stays a rectangle when the transform keeps it axis-aligned;
        // anything else turns it into its outline polyline.
        if (e.Kind == CadKind.Rect && !m.KeepsSquare && c.Points.Count >= 2)
        {
            c.Kind = CadKind.Polyline;
            c.Closed = true;
            c.Points = [.. PlanOps.RectCorners(e.Points[0], e.Points[1]).Select(m.Apply)];
            return c;
        }
        // An image keeps its two corners axis-aligned: its center moves with the
        // transform and its half-size scales by the factor.
        if (e.Kind == CadKind.Image && c.Points.Count >= 2)
        {
            var center = (e.Points[0] + e.Points[1]) * 0.5;
            // Images don't rotate or shear; only their size follows the scale factor, and a flip
            // leaves the corner order as it was.
            var half = (e.Points[1] - e.Points[0]) * (0.5 * k);
            var mc = m.Apply(center);
            c.Points = [mc - half, mc + half];
            return c;
        }
        c.Points = [.. e.Points.Select(m.Apply)];
        // A horizontal or vertical dimension swaps its kind when a quarter turn sends X onto Y (A
        // ≈ 0); any other non-axis transform leaves it only meaningful as aligned.
        if (e.Kind == CadKind.Dimension && e.DimKind != DimKind.Aligned)
            c.DimKind = m.KeepsSquare
                ? Math.Abs(m.A) < 1e-9
                    ? (e.DimKind == DimKind.Horizontal ? DimKind.Vertical : DimKind.Horizontal)
                    : e.DimKind
                : DimKind.Aligned;
        c.TextHeight *= k;
        c.Size *= k;
        // Rigid motions rotate text/symbols by the matrix angle; a reflection's
        // orientation is applied as mirror + residual rotation (a rotation by
        // the matrix angle after the flip would mirror the reading direction).
        if (e.Kind is CadKind.Text or CadKind.Symbol)
        {
            if (m.Flips)
            {
                // A reflection turns a rotation of r into 2·axis − r; for a mirror across the Y
                // axis (axis 90°) text at 30° ends up at 150°.
                var na = Normal(2 * MirrorAngle(m) - e.Rotation);
                // Text that would read upside down is turned a half turn and its left/right anchor
                // swapped, so it still reads left to right and sits on the same side.
                if (e.Kind == CadKind.Text && na is > 90.001 or <= -90)
                {
                    na = Normal(na + 180);
                    c.Anchor = e.Anchor switch
                    {
                        TextAnchor.BottomLeft => TextAnchor.BottomRight,
                        TextAnchor.BottomRight => TextAnchor.BottomLeft,
                        var a => a,
                    };
                }
                c.Rotation = (na + 360) % 360;
            }
            else
                c.Rotation = ((e.Rotation + m.Angle) % 360 + 360) % 360;
        }
        return c;
    }

    private static double Normal(double deg)
    {
        deg %= 360;
        if (deg > 180) deg -= 360;
        if (deg <= -180) deg += 360;
        return deg;
    }

    /// <summary>The angle of the reflection axis the transform applies.</summary>
    private static double MirrorAngle(Xform m) => Math.Atan2(m.C, m.A) * 90 / Math.PI;

    /// <summary>Transforms a column's placement pose by a move/rotate.</summary>
    public static void Transform(PlanPlacement p, Xform m)
    {
        var np = m.Apply(p.Position);
        p.X = np.X;
        p.Y = np.Y;
        var rot = m.Flips ? 2 * MirrorAngle(m) - p.Rotation : p.Rotation + m.Angle;
        p.Rotation = Math.Round(((rot % 360) + 360) % 360, 6);
    }

    /// <summary>Deep copies transformed by <paramref name="m"/>, fresh ids. Group
    /// ids are remapped consistently so a copied group stays together; with
    /// <paramref name="keepGroups"/> false the copy is ungrouped.</summary>
    public static List<CadEntity> Copy(IEnumerable<CadEntity> shapes, Xform m, bool keepGroups)
    {
        var newGroups = new Dictionary<Guid, Guid>();
        return [.. shapes.Select(s =>
        {
            var c = Transformed(s, m);
            c.Id = Guid.NewGuid();
            // A copy is not tied to the original's location.
            c.LocationId = null;
            // The same old group id always maps to the same new id within one call, so members
            // copied together land in one new group.
            if (s.Group is { } g)
                c.Group = keepGroups
                    ? (newGroups.TryGetValue(g, out var ng) ? ng : newGroups[g] = Guid.NewGuid())
                    : null;
            return c;
        })];
    }

    /// <summary>A grid: copies of <paramref name="shapes"/> stepped along X and Y.</summary>
    public static List<CadEntity> RectangularArray(IReadOnlyList<CadEntity> shapes,
        int rows, int columns, double rowSpacing, double columnSpacing, bool keepGroups)
    {
        var copies = new List<CadEntity>();
        for (var r = 0; r < Math.Max(1, rows); r++)
            for (var col = 0; col < Math.Max(1, columns); col++)
            {
                // Index (0,0) is the original itself, so it is skipped; rows or columns under 1
                // still count as one.
                if (r == 0 && col == 0) continue; // the original already is (0,0)
                copies.AddRange(Copy(shapes,
                    Xform.Move(new Pt(col * columnSpacing, r * rowSpacing)), keepGroups));
            }
        return copies;
    }

    /// <summary>Copies spaced evenly around a center. When the fill is the full
    /// circle the last one stops short of closing back on the first.</summary>
    public static List<CadEntity> PolarArray(IReadOnlyList<CadEntity> shapes, Pt center,
        int count, double fillDegrees, bool keepGroups)
    {
        var copies = new List<CadEntity>();
        // Fewer than two leaves only the original, so there is nothing to add.
        if (count < 2) return copies;
        var full = Math.Abs(Math.Abs(fillDegrees) - 360) < 1e-6;
        // A full circle divides into count equal gaps since the last copy would land on the first;
        // a partial fill puts the last copy at the fill's end, so 4 copies over 90° step 30°.
        var step = fillDegrees / (full ? count : count - 1);
        for (var k = 1; k < count; k++)
            copies.AddRange(Copy(shapes, Xform.Rotate(center, step * k), keepGroups));
        return copies;
    }

    /// <summary>An offset copy at <paramref name="distance"/> towards the clicked
    /// side. Rectangles and circles stay the shape; lines and polylines offset as a
    /// polyline with adjacent lines extended to their mutual intersection. Null if
    /// the shape can't be offset or would shrink away.</summary>
    public static CadEntity? Offset(CadEntity e, double distance, Pt side)
    {
        if (distance <= 0) return null;
        var copy = e.Clone();
        copy.Id = Guid.NewGuid();
        copy.Group = null;

        // A click inside the circle shrinks it, outside grows it.
        if (e.Kind == CadKind.Circle && e.Points.Count >= 2)
        {
            var r = Pt.Distance(e.Points[0], e.Points[1]);
            var nr = Pt.Distance(side, e.Points[0]) < r ? r - distance : r + distance;
            if (nr <= 1e-9) return null;
            copy.Points = [e.Points[0], e.Points[0] + new Pt(nr, 0)];
            return copy;
        }
        // Rectangles keep their right angles: a click inside shrinks them, outside grows them.
        if (e.Kind == CadKind.Rect && e.Points.Count >= 2)
        {
            double x0 = Math.Min(e.Points[0].X, e.Points[1].X), x1 = Math.Max(e.Points[0].X, e.Points[1].X);
            double y0 = Math.Min(e.Points[0].Y, e.Points[1].Y), y1 = Math.Max(e.Points[0].Y, e.Points[1].Y);
            var d = side.X > x0 && side.X < x1 && side.Y > y0 && side.Y < y1 ? -distance : distance;
            // Shrinking by twice the distance must leave a positive width and height; a 10 by 4
            // rectangle shrunk by 2 would be null.
            if (x1 - x0 + 2 * d <= 1e-9 || y1 - y0 + 2 * d <= 1e-9) return null;
            copy.Points = [new Pt(x0 - d, y0 - d), new Pt(x1 + d, y1 + d)];
            return copy;
        }
        if (e.Kind is not (CadKind.Line or CadKind.Polyline) || e.Points.Count < 2) return null;

        var pts = e.Points;
        var closed = e.Kind == CadKind.Polyline && e.Closed;
        // Only the segment nearest the click decides the side; for a closed polyline that includes
        // the closing segment.
        var seg = Enumerable.Range(0, closed ? pts.Count : pts.Count - 1)
            .Select(i => (a: pts[i], b: pts[(i + 1) % pts.Count])).ToList()
            .OrderBy(s => PlanOps.DistanceToSegment(side, s.a, s.b)).First();
        // The side of the segment nearest the click decides the offset direction.
        var sign = Cross(seg.b - seg.a, side - seg.a) >= 0 ? distance : -distance;

        var path = OffsetPath(pts, closed, sign);
        if (path is null) return null;
        copy.Points = path;
        return copy;
    }

    private static double Cross(Pt a, Pt b) => a.X * b.Y - a.Y * b.X;

    private static List<Pt>? OffsetPath(List<Pt> pts, bool closed, double d)
    {
        var src = new List<Pt>();
        foreach (var p in pts)
            if (src.Count == 0 || Pt.Distance(src[^1], p) > 1e-9) src.Add(p);
        if (closed && src.Count > 1 && Pt.Distance(src[0], src[^1]) < 1e-9) src.RemoveAt(src.Count - 1);
        if (src.Count < 2) return null;

        int segs = closed ? src.Count : src.Count - 1;
        var lines = new List<(Pt A, Pt B)>();
        for (var i = 0; i < segs; i++)
        {
            var a = src[i];
            var b = src[(i + 1) % src.Count];
            var dir = b - a;
            var len = dir.Length;
            var n = new Pt(-dir.Y / len, dir.X / len) * d;
            lines.Add((a + n, b + n));
        }
        var outp = new List<Pt>();
        for (var v = 0; v < src.Count; v++)
        {
            // Open ends take the offset segment's own end rather than a corner meet.
            if (!closed && v == 0) { outp.Add(lines[0].A); continue; }
            if (!closed && v == src.Count - 1) { outp.Add(lines[^1].B); continue; }
            var prev = lines[(v - 1 + segs) % segs];
            var cur = lines[v % segs];
            // Parallel neighbours don't meet, so the end of the previous offset segment is used
            // instead.
            outp.Add(Meet(prev.A, prev.B, cur.A, cur.B) ?? prev.B);
        }
        return outp;
    }

    private static Pt? Meet(Pt a, Pt b, Pt c, Pt d)
    {
        var r = b - a;
        var s = d - c;
        double den = Cross(r, s);
        if (Math.Abs(den) < 1e-12) return null;
        // t is the position along a→b where the two lines meet; a value outside 0..1 is an
        // extension past b, which is what joins offset corners.
        var t = Cross(c - a, s) / den;
        return a + r * t;
    }

    /// <summary>
    /// The unclicked pieces of a line/polyline/rect cut at the edges it meets.
    /// Null if the shape isn't a line, polyline or rect; empty if nothing crosses
    /// it or nothing is left.
    /// </summary>
    public static List<CadEntity>? Trim(CadEntity e, Pt clicked, Edges edges)
    {
        var path = PathOf(e, out var closed);
        if (path is null) return null;
        var lengths = new List<double> { 0 };
        for (var i = 1; i < path.Count; i++)
            lengths.Add(lengths[^1] + Pt.Distance(path[i - 1], path[i]));
        var total = lengths[^1];
        if (total < 1e-9) return [];

        var cuts = new List<double>();
        var at = 0.0;
        var best = double.MaxValue;
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var a = path[i];    var b = path[i + 1];
            var base0 = lengths[i];
            var len = lengths[i + 1] - lengths[i];
            if (len < 1e-12) continue;
            foreach (var t in edges.Crossings(a, b))
                cuts.Add(base0 + Math.Clamp(t, 0, 1) * len);
            var d = PlanOps.DistanceToSegment(clicked, a, b);
            if (d < best)
            {
                best = d;
                var np = PlanOps.NearestOnSegment(clicked, a, b);
                at = base0 + Pt.Distance(a, np);
            }
        }
        var tol = total * 1e-7 + 1e-9;
        // A closed path starts and ends at the same point, so a cut at the very end is the same
        // place as a cut at 0 and is folded onto it; an open path drops cuts at its own ends,
        // since cutting there leaves nothing.
        var cs = Unique(closed ? cuts.Select(c => c >= total - tol ? 0 : c) : cuts.Where(c => c > tol && c < total - tol), tol);
        if (cs.Count == 0) return [];

        if (closed)
        {
            if (cs.Count < 2) return [];
            // On a closed path the clicked piece runs between the nearest cut past the click and
            // the nearest one before it; when the click lies past the last cut or before the
            // first, the search wraps by one full length.
            var from = cs.FirstOrDefault(c => c > at, cs[0] + total);
            var to = cs.LastOrDefault(c => c < at, cs[^1] - total);
            // The kept piece runs from the cut after the click round to the cut before it, which
            // is one lap further on, so total is added to the end.
            var pts = Piece(path, lengths, from, to + total, total);
            return pts.Count < 2 ? [] : [AsPolyline(e, pts, keepId: false)];
        }

        // The removed piece lies between the nearest cuts on either side of the click, with the
        // path's own ends standing in when no cut lies on that side.
        var lo = cs.LastOrDefault(c => c < at - tol, 0);
        var hi = cs.FirstOrDefault(c => c > at + tol, total);
        var a2 = lo > tol ? Piece(path, lengths, 0, lo, total) : [];
        var b2 = hi < total - tol ? Piece(path, lengths, hi, total, total) : [];
        var outp = new List<CadEntity>();
        if (a2.Count >= 2) outp.Add(AsPolyline(e, a2, keepId: true));
        // The first surviving piece keeps the original id, so a trim that only shortens a line
        // still leaves the same entity.
        if (b2.Count >= 2) outp.Add(AsPolyline(e, b2, keepId: outp.Count == 0));
        return outp;
    }

    private static List<double> Unique(IEnumerable<double> values, double tol)
    {
        var outp = new List<double>();
        foreach (var v in values.OrderBy(v => v))
            if (outp.Count == 0 || v - outp[^1] > tol * 10) outp.Add(v);
        return outp;
    }

    private static List<Pt>? PathOf(CadEntity e, out bool closed)
    {
        closed = false;
        switch (e.Kind)
        {
            case CadKind.Line when e.Points.Count >= 2:
                return [e.Points[0], e.Points[1]];
            case CadKind.Polyline when e.Points.Count >= 2:
                closed = e.Closed;
                return e.Closed ? [.. e.Points, e.Points[0]] : [.. e.Points];
            case CadKind.Rect when e.Points.Count >= 2:
                closed = true;
                var c = PlanOps.RectCorners(e.Points[0], e.Points[1]);
                return [.. c, c[0]];
            default: return null;
        }
    }

    private static List<Pt> Piece(List<Pt> path, List<double> lengths, double from, double to, double total)
    {
        Pt At(double s)
        {
            // The very end of the path is its last point (wrapping would give the first).
            if (Math.Abs(s - total) <= 1e-12) return path[^1];
            // Positions wrap modulo the total length, so a piece running past the end of a closed
            // path continues from its start.
            s = ((s % total) + total) % total;
            if (s >= total - 1e-12) return path[^1];
            for (var i = 0; i + 1 < path.Count; i++)
            {
                if (s <= lengths[i + 1])
                {
                    var seg = lengths[i + 1] - lengths[i];
                    return seg < 1e-12 ? path[i] : path[i] + (path[i + 1] - path[i]) * ((s - lengths[i]) / seg);
                }
            }
            return path[^1];
        }
        var outp = new List<Pt> { At(from) };
        // Each interior vertex is tried both at its own position and one lap on (k = 1), so a
        // piece that wraps past the start still picks up the corners between its ends.
        for (var k = 0; k <= 1; k++)
            for (var i = 1; i < path.Count - 1 + (k == 1 ? 0 : 1); i++)
            {
                var s = lengths[i] + k * total;
                if (s > from + 1e-9 && s < to - 1e-9) outp.Add(path[i]);
            }
        outp.Add(At(to));
        var pruned = new List<Pt>();
        foreach (var p in outp)
            if (pruned.Count == 0 || Pt.Distance(pruned[^1], p) > 1e-9) pruned.Add(p);
        return pruned;
    }

    private static CadEntity AsPolyline(CadEntity e, List<Pt> pts, bool keepId)
    {
        var c = e.Clone();
        if (!keepId) c.Id = Guid.NewGuid();
        c.Kind = pts.Count == 2 ? CadKind.Line : CadKind.Polyline;
        c.Closed = false;
        c.Hatch = HatchPattern.None;
        c.Filled = false;
        c.Points = pts;
        return c;
    }

    /// <summary>
    /// Lengthens a line or open polyline at the end nearer the click until it meets
    /// the first edge the ray along that end's direction hits. Null if nothing's in the way.
    /// </summary>
    public static CadEntity? Extend(CadEntity e, Pt clicked, Edges edges)
    {
        if (e.Kind is not (CadKind.Line or CadKind.Polyline) || e.Points.Count < 2) return null;
        if (e.Kind == CadKind.Polyline && e.Closed) return null;
        var pts = e.Points;
        // On a tie the end of the line is the one extended.
        var fromStart = Pt.Distance(clicked, pts[0]) < Pt.Distance(clicked, pts[^1]);
        Pt tip, anchor;
        if (fromStart) { tip = pts[0]; anchor = pts[1]; }
        else { tip = pts[^1]; anchor = pts[^2]; }
        var dir = tip - anchor;
        if (dir.Length < 1e-12) return null;

        // Only hits strictly beyond the current tip count, t being measured from anchor (0) to tip
        // (1); the smallest is the first edge the end runs into.
        var hits = edges.Crossings(anchor, tip, ray: true).Where(t => t > 1.0000001).ToList();
        if (hits.Count == 0) return null;
        var newTip = anchor + dir * hits.Min();
        var c = e.Clone();
        c.Points = [.. pts];
        if (fromStart) c.Points[0] = newTip; else c.Points[^1] = newTip;
        return c;
    }

    /// <summary>The edges Trim and Extend stop at: every drawable other than text.</summary>
    public sealed class Edges
    {
        internal readonly List<(Pt, Pt)> Segments = new();
        internal readonly List<(Pt, double)> Circles = new();

        public static Edges From(IEnumerable<CadEntity> shapes, Func<CadEntity, bool>? skip = null)
        {
            var e = new Edges();
            foreach (var s in shapes)
            {
                if (skip != null && skip(s)) continue;
                if (s.Kind == CadKind.Text) continue;
                if (s.Kind == CadKind.Circle && s.Points.Count >= 2)
                    e.Circles.Add((s.Points[0], Pt.Distance(s.Points[0], s.Points[1])));
                else e.Segments.AddRange(PlanOps.Segments(s));
            }
            return e;
        }

        /// <param name="ray">Report hits past the segment's own end; Extend's question,
        /// not Trim's.</param>
        internal IEnumerable<double> Crossings(Pt a, Pt b, bool ray = false)
        {
            var d = b - a;
            foreach (var (p0, p1) in Segments)
            {
                var e = p1 - p0;
                double den = Cross(d, e);
                if (Math.Abs(den) < 1e-12) continue;
                var t = Cross(p0 - a, e) / den;
                var u = Cross(p0 - a, d) / den;
                // u places the hit on the edge segment itself; t places it along a→b, and only a
                // ray may go past b.
                if (u < -1e-9 || u > 1 + 1e-9) continue;
                if (t < -1e-9) continue;
                if (!ray && t > 1 + 1e-9) continue;
                yield return t;
            }
            foreach (var (c, r) in Circles)
            {
                var f = a - c;
                double qa = d.X * d.X + d.Y * d.Y;
                double qb = 2 * (f.X * d.X + f.Y * d.Y);
                double qc = f.X * f.X + f.Y * f.Y - r * r;
                double disc = qb * qb - 4 * qa * qc;
                // A zero-length segment (qa = 0) has no direction, and a negative discriminant
                // means the line misses the circle.
                if (qa < 1e-18 || disc < 0) continue;
                var sq = Math.Sqrt(disc);
                // Both roots are reported, so a line passing through a circle can be cut or
                // stopped on either side.
                foreach (var t in new[] { (-qb - sq) / (2 * qa), (-qb + sq) / (2 * qa) })
                {
                    if (t < -1e-9) continue;
                    if (!ray && t > 1 + 1e-9) continue;
                    yield return t;
                }
            }
        }
    }
}
