/*
 * Tests the geometry and text rules behind the Plans tab's tools as plain functions on small
 * shapes. PlanOps reads feet-and-inch lengths and calibrates a plan's scale. CadEdit trims,
 * extends, offsets, transforms and arrays entities. Dimensions measures a dimension and formats
 * its text, and Hatching makes fill lines for closed shapes. The two comparers at the end let
 * exact assertions accept floating-point results within 1e-9.
 */
using Headend.Core.Plans;
using Xunit;

namespace Headend.Tests.DesktopPlans;

/// <summary>The drawing rules the Plans tab's tools rest on (Core's PlanOps, CadEdit, Dimensions, Hatching).</summary>
public sealed class PlanRulesTests
{
    /// <summary>
    /// Makes a two-point line with a new entity Id on each call.
    /// </summary>
    private static CadEntity Line(double x0, double y0, double x1, double y1) =>
        new() { Kind = CadKind.Line, Points = [new(x0, y0), new(x1, y1)] };

    [Theory]
    [InlineData("10", 10.0)]
    [InlineData("29'-6\"", 29.5)]
    [InlineData("0'-6.5\"", 6.5 / 12)]
    [InlineData("2'-6 1/2\"", 2 + 6.5 / 12)]
    [InlineData("-6'-6\"", -6.5)]
    [InlineData("forty", null)]
    public void LengthsAreReadInFeet(string text, double? feet)
    {
        var parsed = PlanOps.ParseFeet(text);
        // Parsed values are compared to 6 decimal places, and text that can't be read returns
        // null.
        if (feet is null) Assert.Null(parsed); else Assert.Equal(feet.Value, parsed!.Value, 6);
    }

    [Fact]
    public void CalibratingScalesTheBackgroundShapesAndPinsOfThatPlanOnly()
    {
        var plan = new Plan { Underlay = new Underlay { FeetPerPixel = 0.05, OffsetX = 2 }, Entities = [Line(0, 0, 10, 0)] };
        var here = new PlanPlacement { PlanId = plan.Id, X = 4, Y = 4 };
        var elsewhere = new PlanPlacement { PlanId = Guid.NewGuid(), X = 4, Y = 4 };

        // The picked points are 10 apart and are said to be 30 feet, so the factor is 3. The
        // method returns that factor.
        Assert.Equal(3, PlanOps.Calibrate(plan, [here, elsewhere], new Pt(0, 0), new Pt(10, 0), 30));
        // The underlay scales by the same factor: 0.05 × 3 = 0.15 feet per pixel, and an offset of
        // 2 × 3 = 6.
        Assert.Equal((0.15, 6.0, true), (plan.Underlay.FeetPerPixel, plan.Underlay.OffsetX, plan.Underlay.Calibrated), new Tol());
        Assert.Equal(new Pt(30, 0), plan.Entities[0].Points[1]);
        // Only the placement on this plan scales (4 → 12), while the placement on another plan
        // stays at 4.
        Assert.Equal((12.0, 4.0), (here.X, elsewhere.X));
        // Two identical points give no distance, so calibration throws.
        Assert.Throws<ArgumentException>(() => PlanOps.Calibrate(plan, [], new Pt(1, 1), new Pt(1, 1), 10));
    }

    [Fact]
    public void TrimCutsAwayTheClickedPieceBetweenCrossings()
    {
        var wall = Line(0, 0, 10, 0);
        var edges = CadEdit.Edges.From([Line(4, -1, 4, 1), Line(6, -1, 6, 1)]);

        // The crossings at x = 4 and x = 6 cut the wall into three pieces. Clicking at 5 removes
        // the middle one and leaves two lines, and the first keeps the wall's Id.
        var middle = CadEdit.Trim(wall, new Pt(5, 0), edges)!;
        Assert.Equal(2, middle.Count);
        Assert.Equal([new Pt(0, 0), new Pt(4, 0)], middle[0].Points);
        Assert.Equal([new Pt(6, 0), new Pt(10, 0)], middle[1].Points);
        Assert.Equal(wall.Id, middle[0].Id);

        // A click at 1 removes the piece from the start to the first crossing.
        var end = Assert.Single(CadEdit.Trim(wall, new Pt(1, 0), edges)!);
        Assert.Equal([new Pt(4, 0), new Pt(10, 0)], end.Points);
        Assert.Empty(CadEdit.Trim(wall, new Pt(5, 0), CadEdit.Edges.From([]))!);   // nothing crosses: all of it goes
        // Text has no length to trim, so Trim returns null rather than an empty list.
        Assert.Null(CadEdit.Trim(new CadEntity { Kind = CadKind.Text, Points = [new(0, 0)] }, new Pt(0, 0), edges));
    }

    [Fact]
    public void ExtendRunsTheNearerEndToTheNextEdge()
    {
        var edges = CadEdit.Edges.From([Line(8, -5, 8, 5), Line(12, -5, 12, 5)]);
        // The click at 4.9 is nearer the end at 5, so that end runs to the next edge at x = 8
        // rather than 12.
        Assert.Equal([new Pt(0, 0), new Pt(8, 0)], CadEdit.Extend(Line(0, 0, 5, 0), new Pt(4.9, 0), edges)!.Points);
        Assert.Null(CadEdit.Extend(Line(0, 0, 5, 0), new Pt(0.1, 0), edges));   // nothing behind the start
    }

    [Fact]
    public void OffsetGrowsOrShrinksTowardTheClickedSide()
    {
        var rect = new CadEntity { Kind = CadKind.Rect, Points = [new(0, 0), new(10, 4)] };
        // A click outside the rectangle grows it by 1 on each side, and a click inside shrinks it
        // by 1.
        Assert.Equal([new Pt(-1, -1), new Pt(11, 5)], CadEdit.Offset(rect, 1, new Pt(20, 20))!.Points);
        Assert.Equal([new Pt(1, 1), new Pt(9, 3)], CadEdit.Offset(rect, 1, new Pt(5, 2))!.Points);
        // The rectangle is 4 high, so an inward offset of 2 would leave zero height, and the
        // result is null.
        Assert.Null(CadEdit.Offset(rect, 2, new Pt(5, 2)));   // would shrink away
        // A line moves the given distance toward the click (y = 3 gives y = 2) and becomes a new
        // entity with its own Id.
        var up = CadEdit.Offset(Line(0, 0, 10, 0), 2, new Pt(5, 3))!;
        Assert.Equal([new Pt(0, 2), new Pt(10, 2)], up.Points);
        Assert.NotEqual(up.Id, Line(0, 0, 10, 0).Id);
    }

    [Fact]
    public void MoveRotateMirrorAndArraysMakeNewShapesInPlace()
    {
        var l = Line(1, 0, 2, 0);
        // Rotating 90° about the origin sends (1, 0) to (0, 1). The mirror line through (0, 0) and
        // (0, 1) flips x.
        Assert.Equal([new Pt(0, 1), new Pt(0, 2)], CadEdit.Transformed(l, CadEdit.Xform.Rotate(new Pt(0, 0), 90)).Points, new PtTol());
        Assert.Equal([new Pt(-1, 0), new Pt(-2, 0)], CadEdit.Transformed(l, CadEdit.Xform.Mirror(new Pt(0, 0), new Pt(0, 1))).Points, new PtTol());

        // A 2 × 3 grid holds 6 places, and the original's place is not copied. The farthest copy
        // starts 20 across and 5 up, at (21, 5).
        var grid = CadEdit.RectangularArray([l], 2, 3, 5, 10, keepGroups: false);
        Assert.Equal(5, grid.Count);   // 2 x 3 less the original
        Assert.Contains(grid, e => e.Points[0] == new Pt(21, 5));
        Assert.DoesNotContain(grid, e => e.Id == l.Id);

        // Four places over 360° are 90° apart, so there are 3 copies, and the one at 180° starts
        // at (-1, 0).
        var ring = CadEdit.PolarArray([l], new Pt(0, 0), 4, 360, keepGroups: false);
        Assert.Equal(3, ring.Count);
        Assert.Contains(ring, e => Pt.Distance(e.Points[0], new Pt(-1, 0)) < 1e-9);
    }

    [Fact]
    public void ADimensionReadsItsLengthAlongItsKind()
    {
        var dim = new CadEntity { Kind = CadKind.Dimension, DimKind = DimKind.Horizontal, TextHeight = 1,
            Points = [new(0, 0), new(12.5, 3), new(0, 6)] };
        // A horizontal dimension measures only the x distance: 12.5 feet, shown as 12'-6".
        var lay = Dimensions.Lay(dim, PlanOps.FeetInches);
        Assert.Equal(12.5, lay.Measured, 6);
        Assert.Equal("12'-6\"", lay.Text);
        // For points 1 apart across and 10 apart up and down, the kind chosen is Vertical.
        Assert.Equal(DimKind.Vertical, Dimensions.LinearKind(new Pt(0, 0), new Pt(1, 10), new Pt(5, 5)));
    }

    [Fact]
    public void HatchLinesStayInsideClosedShapesAndOpenShapesGetNone()
    {
        var rect = new CadEntity { Kind = CadKind.Rect, Points = [new(0, 0), new(10, 10)], Hatch = HatchPattern.Horizontal, HatchSpacing = 1 };
        // With spacing 1 in a 10 × 10 square, about ten lines are made. The range allows for lines
        // at either edge.
        var lines = Hatching.Lines(rect, 1);
        Assert.InRange(lines.Count, 9, 11);
        Assert.All(lines, l => Assert.True(l.A.Y == l.B.Y && l.A.X >= -1e-9 && l.B.X <= 10 + 1e-9));
        // An open line has no inside, so any hatch pattern gives no lines.
        Assert.Empty(Hatching.Lines(new CadEntity { Kind = CadKind.Line, Points = [new(0, 0), new(5, 5)], Hatch = HatchPattern.Grid }, 1));
    }

    /// <summary>
    /// Compares tuples with a 1e-9 tolerance on both numbers. The constant hash sends every
    /// comparison to Equals, which is enough for Assert.Equal.
    /// </summary>
    private sealed class Tol : IEqualityComparer<(double, double, bool)>
    {
        public bool Equals((double, double, bool) a, (double, double, bool) b) =>
            Math.Abs(a.Item1 - b.Item1) < 1e-9 && Math.Abs(a.Item2 - b.Item2) < 1e-9 && a.Item3 == b.Item3;
        public int GetHashCode((double, double, bool) o) => 0;
    }

    /// <summary>
    /// Compares points within 1e-9 distance, with the same constant-hash approach.
    /// </summary>
    private sealed class PtTol : IEqualityComparer<Pt>
    {
        public bool Equals(Pt a, Pt b) => Pt.Distance(a, b) < 1e-9;
        public int GetHashCode(Pt p) => 0;
    }
}
