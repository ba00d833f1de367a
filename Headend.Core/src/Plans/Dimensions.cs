namespace Headend.Core.Plans;

/// <summary>
/// Dimension layout in feet. One text value is shared by every view so a plan, a print
/// and an export can never disagree.
/// </summary>
public static class Dimensions
{
    /// <summary>
    /// The rendered picture of one dimension. Extension lines start half a text height
    /// off the measured points and run 0.6 text heights past the dim line, which sits at
    /// the through point; the ticks are 45-degree strokes one text height long.
    /// </summary>
    public sealed record Layout(
        List<(Pt A, Pt B)> Lines, Pt TextAt, double TextAngle, string Text, double Measured);

    public static Layout Lay(CadEntity e, Func<double, string> format)
    {
        var p0 = e.Points[0];
        // With one point the dimension measures zero; a third point, when present, sets the dim
        // line offset.
        var p1 = e.Points.Count > 1 ? e.Points[1] : p0;
        var through = e.Points.Count > 2 ? e.Points[2] : p1;

        var along = e.DimKind switch
        {
            DimKind.Horizontal => new Pt(1, 0),
            DimKind.Vertical => new Pt(0, 1),
            _ => Unit(p1 - p0, new Pt(1, 0)),
        };
        // Left-hand perpendicular of along, so a positive offset lies to the left of the measuring
        // direction.
        var across = new Pt(-along.Y, along.X);
        // Signed: measured is negative when p1 lies behind p0 on the axis; the text and Measured
        // use its absolute value.
        var measured = Dot(p1 - p0, along);
        var offset = Dot(through - p0, across);

        var origin = p0 + (across * offset);
        var endB = p0 + (along * measured) + (across * offset);
        // Clamped so a zero or negative text height still gives finite, non-collapsing geometry.
        var textHeight = System.Math.Max(1e-6, e.TextHeight);
        var gap = textHeight * 0.5;
        var beyond = textHeight * 0.6;
        var half = textHeight * 0.5;

        var lines = new List<(Pt, Pt)>();
        void Extension(Pt from, Pt to)
        {
            var run = to - from;
            var len = run.Length;
            if (len < 1e-9) return;
            var u = run * (1 / len);
            // An extension shorter than the gap is dropped, so a dim line drawn right on the
            // points gets no extension lines.
            if (len > gap) lines.Add((from + (u * gap), to + (u * beyond)));
        }
        Extension(p0, origin);
        Extension(p1, endB);

        // The line itself, and a 45-degree tick at each end — the architectural convention.
        lines.Add((origin, endB));
        // Both ticks lean the same way, 45 degrees between along and across; with text height 1
        // each tick is about 1 foot long.
        var diag = Unit(along + across, new Pt(1, 1)) * half;
        lines.Add((origin - diag, origin + diag));
        lines.Add((endB - diag, endB + diag));

        // Text reads from the right or from the bottom, never upside down.
        var angle = System.Math.Atan2(along.Y, along.X) * 180 / System.Math.PI;
        // Folds the angle into the readable half: a run pointing left at 180 becomes 0, and
        // straight down at -90 becomes 90.
        if (angle > 90.001 || angle <= -89.999) angle += 180;
        angle = (angle + 360) % 360;
        if (angle > 180) angle -= 360;
        var radians = angle * System.Math.PI / 180;
        // Unit normal to the text baseline; text sits 0.35 text heights above the dim line
        // midpoint.
        var lift = new Pt(-System.Math.Sin(radians), System.Math.Cos(radians));
        var mid = (origin + endB) * 0.5;

        return new Layout(lines, mid + (lift * (textHeight * 0.35)), angle,
            e.Text.Trim().Length > 0 ? e.Text : format(System.Math.Abs(measured)),
            System.Math.Abs(measured));
    }

    private static double Dot(Pt a, Pt b) => (a.X * b.X) + (a.Y * b.Y);
    private static Pt Unit(Pt v, Pt fallback)
    {
        var n = v.Length;
        return n < 1e-12 ? fallback : v * (1 / n);
    }

    /// <summary>
    /// Which axis a linear dimension measures, by where the dimension-line point falls
    /// outside the points' extents: further above or below than beside measures
    /// horizontally, otherwise vertically. Inside the extents, the longer span of the two
    /// endpoints decides, horizontal on a tie.
    /// </summary>
    public static DimKind LinearKind(Pt p0, Pt p1, Pt through)
    {
        var minX = System.Math.Min(p0.X, p1.X);
        var maxX = System.Math.Max(p0.X, p1.X);
        var minY = System.Math.Min(p0.Y, p1.Y);
        var maxY = System.Math.Max(p0.Y, p1.Y);
        var outsideY = through.Y > maxY ? through.Y - maxY : through.Y < minY ? minY - through.Y : 0;
        var outsideX = through.X > maxX ? through.X - maxX : through.X < minX ? minX - through.X : 0;

        if (outsideY == 0 && outsideX == 0)
        {
            // Point inside the box: a 10 by 4 span measures horizontally, 4 by 10 vertically.
            return System.Math.Abs(p1.X - p0.X) >= System.Math.Abs(p1.Y - p0.Y)
                ? DimKind.Horizontal : DimKind.Vertical;
        }

        // outsideY is the offset above or below the box, outsideX the offset beside it.
        return outsideY >= outsideX ? DimKind.Horizontal : DimKind.Vertical;
    }
}
