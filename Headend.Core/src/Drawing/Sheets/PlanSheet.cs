/*
 * Turns a job's plans into printable sheets: ordinary plans become fitted, scaled drawings, and
 * detail plans become 1:1 library sheets. Build and BuildDetails each walk their plans in
 * SortOrder, create a sheet through the context, record the plan id as a source, and draw into it.
 * Draw finds the plan's extents, picks a scale and builds one feet-to-sheet mapping P. It hands P
 * to the backdrop, shape and pin drawers so every layer lines up. Shapes are appended in paint
 * order: backdrop, then plan entities, then pins, then the scale note.
 */
using Headend.Core.Plans;

namespace Headend.Core.Drawing.Sheets;

/// <summary>Plan sheets fit the plan to the work area at a clean arch scale, draw each underlay
/// with its layer states, shapes and pins, and note the scale beside the drawing. Detail
/// sheets show the whole detail library with each blowup's name and doors.</summary>
public static class PlanSheet
{
    /// <summary>
    /// Each pair is the number of real inches drawn as one sheet inch, with its label. For example,
    /// 48 gives 12/48 = 0.25 sheet inch per foot, which is 1/4". The list runs from the largest
    /// drawing to the smallest, so the first scale that fits draws the plan biggest.
    /// </summary>
    private static readonly (double Inch, string Text)[] Scales =
    {
        (48, "1/4\" = 1'-0\""),
        (64, "3/16\" = 1'-0\""),
        (96, "1/8\" = 1'-0\""),
        (128, "3/32\" = 1'-0\""),
        (192, "1/16\" = 1'-0\""),
        (384, "1/32\" = 1'-0\""),
        (768, "1/64\" = 1'-0\""),
    };

    /// <summary>
    /// Yields lazily, so no sheet is created or drawn until the caller enumerates the result.
    /// </summary>
    public static IEnumerable<Sheet> Build(SheetContext ctx)
    {
        foreach (var plan in ctx.Job.Plans.Where(p => !p.IsDetailSheet).OrderBy(p => p.SortOrder))
        {
            // The "plan:" key prefix keeps this sheet distinct from the "detail:" sheet key built
            // for a plan id.
            var sheet = ctx.NewSheet($"plan:{plan.Id}", plan.Name, SheetKind.Plan);
            sheet.SourceIds.Add(plan.Id);
            Draw(ctx, sheet, plan);
            yield return sheet;
        }
    }

    private static void Draw(SheetContext ctx, Sheet s, Plan plan)
    {
        var (cx, cy, cw, ch) = s.Content;
        // Pins are gathered once and used twice: for the extents when no underlay is shown, and
        // again by DrawPins.
        var pins = ctx.Job.Placements.Where(p => p.PlanId == plan.Id).ToList();
        double wFt, hFt;
        var pts = new List<Pt>();
        var u = plan.Underlay;
        // A visible underlay alone sets the extents through its Min and Max corners; otherwise
        // every entity point and pin position does.
        if (u is { Visible: true })
        {
            pts.Add(u.Min);
            pts.Add(u.Max);
        }
        else
        {
            pts.AddRange(plan.Entities.SelectMany(e => e.Points));
            pts.AddRange(pins.Select(p => p.Position));
        }
        // With nothing to measure, the sheet gets only a placeholder and ScaleText is never set.
        if (pts.Count == 0)
        {
            s.Text(cx + cw / 2, cy + ch / 2, "(empty plan)", 0.2, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom);
            return;
        }
        double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        // Extents are clamped to at least one foot, so a single point still yields a 1 x 1 ft box
        // and the ratio below never divides by zero.
        wFt = Math.Max(1, maxX - minX); hFt = Math.Max(1, maxY - minY);

        double ratio;
        string scaleText;
        // A scale fits when feet * 12 / Inch, the drawn size in sheet inches, fits the content
        // box. For example, 100 ft at 96 draws 12.5 in, so cw must be at least 12.5.
        var fit = Scales.Where(sc => wFt * 12 / sc.Inch <= cw && hFt * 12 / sc.Inch <= ch).ToList();
        // If no scale matches PrintScale within 0.01, this returns the default tuple, whose null
        // Text is tested next.
        var chosen = Scales.FirstOrDefault(sc => Math.Abs(sc.Inch - plan.PrintScale) < 0.01);
        // Order of preference: the plan's own print scale if it fits, else the largest fitting
        // standard scale, else a custom ratio.
        if (chosen.Text is not null && fit.Contains(chosen))
        {
            ratio = chosen.Inch;
            scaleText = chosen.Text;
        }
        else if (fit.Count > 0)
        {
            ratio = fit[0].Inch;
            scaleText = fit[0].Text;
        }
        else
        {
            // The custom ratio makes the tighter dimension fill its side exactly. For 200 x 100 ft
            // in a 10 x 8 in area, 200*12/10 = 240 beats 100*12/8 = 150, so the ratio is 240 and
            // the width spans exactly 10 in.
            ratio = Math.Max(wFt * 12 / cw, hFt * 12 / ch);
            scaleText = "NOT TO SCALE";
        }
        // This overrides only the label; the chosen ratio still sizes the drawing.
        if (u is { Calibrated: false })
            scaleText = "NOT TO SCALE";  // an uncalibrated backdrop is not trustworthy

        s.ScaleText = scaleText;
        // Sheet inches per real foot, for example 12 / 96 = 0.125 at 1/8".
        double inchPerFoot = 12 / ratio;
        // Centers the extents box in the content area, then shifts so minX lands on that box's
        // left edge. For example, cw 10, 40 ft at 0.125 gives 5 in drawn, a 2.5 in margin, and
        // minX maps to cx + 2.5.
        double ox = cx + (cw - wFt * inchPerFoot) / 2 - minX * inchPerFoot;
        double oy = cy + (ch - hFt * inchPerFoot) / 2 - minY * inchPerFoot;

        (double X, double Y) P(Pt p) => (ox + p.X * inchPerFoot, oy + p.Y * inchPerFoot);
        // The hidden layer set is passed to the backdrop and pin drawers; DrawShapes builds its
        // own from the same plan.
        var hidden = plan.Layers.Where(l => !l.Visible).Select(l => l.Name).ToHashSet();

        // Backdrop first (it sits behind everything), through the same layer-state logic.
        if (u is { Visible: true, IsCad: true })
        {
            // A CAD file that fails to load leaves no backdrop and raises no error.
            if (CadBackground.LoadFile(ctx.FilePath(u.FileKey)) is { } bg)
                DrawBackground(s, bg.On(u), hidden, P, inchPerFoot);
        }
        else if (u is { Visible: true } && ctx.FilePath(u.FileKey) is { } imgPath)
        {
            // The image's corner goes at the underlay offset through P, and its opacity is kept
            // between 0.2 and 1.0.
            var (x, y) = P(new Pt(u.OffsetX, u.OffsetY));
            s.Image(x, y, u.WidthFeet * inchPerFoot, u.HeightFeet * inchPerFoot,
                imgPath, Math.Clamp(u.Opacity, 0.2, 1.0));
        }

        DrawShapes(s, plan, P, inchPerFoot, ctx.FilePath);

        DrawPins(ctx, s, plan, pins, hidden, P);

        // The note sits 0.15 in past the content origin's edge at cy, aligned to the content's
        // left x.
        s.Text(cx, cy - 0.15, "SCALE: " + s.ScaleText, 0.09, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, bold: true);
    }

    public static IEnumerable<Sheet> BuildDetails(SheetContext ctx)
    {
        foreach (var plan in ctx.Job.Plans.Where(p => p.IsDetailSheet).OrderBy(p => p.SortOrder))
        {
            var sheet = ctx.NewSheet($"detail:{plan.Id}", plan.Name, SheetKind.Detail);
            sheet.SourceIds.Add(plan.Id);
            var (cx, cy, cw, ch) = sheet.Content;
            // Detail library at 1:1 inches: the whole library on one sheet, each blowup labeled.
            DrawShapes(sheet, plan, p => new(cx + p.X, cy + p.Y), 1, ctx.FilePath);
            foreach (var d in plan.Details)
            {
                // Details without shapes are skipped, so no label floats over empty space.
                var shapes = DetailOps.ShapesOf(plan, d.Id);
                if (shapes.Count == 0) continue;
                var (l, t, r, b) = DetailOps.Bounds(shapes);
                // Labels center on the detail's horizontal middle. The name sits 0.22 in and the
                // door list 0.38 in from the detail's top coordinate t.
                double mx = cx + (l + r) / 2, top = cy + t;
                sheet.Text(mx, top - 0.22, d.Name.ToUpperInvariant(), 0.12, "E-SEC-TEXT", HAlign.Center,
                    VAlign.Bottom, bold: true);
                if (d.ShowCovers && d.Covers.Length > 0)
                    sheet.Text(mx, top - 0.38, TitleBlock.Fit("Doors: " + d.Covers, Math.Max(2, r - l), 0.08, false),
                        0.08, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom);
            }
            // The placeholder depends on the plan's entity count, not on whether any detail was
            // labeled.
            if (plan.Entities.Count == 0)
                sheet.Text(cx + cw / 2, cy + ch / 2, "(no details yet)", 0.2, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom);
            yield return sheet;
        }
    }

    /// <summary>An uploaded CAD drawing placed as scaled background linework: each entity through the
    /// same layer-state rules as the plan's own geometry.</summary>
    private static void DrawBackground(Sheet s, CadBackground.Placed bg, HashSet<string> hidden,
        Func<Pt, (double X, double Y)> P, double inchPerFoot)
    {
        foreach (var e in bg.Shapes)
        {
            // Background entities on hidden layers, or with no points, draw nothing.
            if (hidden.Contains(e.Layer) || e.Points.Count == 0) continue;
            switch (e.Kind)
            {
                case CadKind.Circle when e.Points.Count >= 2:
                    // The radius is the distance from the center point to the second point. The
                    // circle is approximated by a closed 48-sided polyline in 7.5° steps.
                    double r = Pt.Distance(e.Points[0], e.Points[1]);
                    s.Shapes.Add(new PolylineShape(Enumerable.Range(0, 48).Select(i =>
                        P(new Pt(e.Points[0].X + r * Math.Cos(i * Math.PI / 24), e.Points[0].Y + r * Math.Sin(i * Math.PI / 24)))).ToList(),
                        "X-BKGD", 0.005, true) { Color = "#8C8C8C" });
                    break;
                case CadKind.Text when e.Points.Count > 0:
                    // Text height in feet is scaled to sheet inches. A 1 ft height at 1/8" gives
                    // 0.125 in and is drawn; 0.1 ft gives 0.0125 in and is dropped.
                    double h = e.TextHeight * inchPerFoot;
                    if (h >= 0.02)  // de-clutter: skip text too small to read at this scale
                    {
                        var at = P(e.Points[0]);
                        s.Shapes.Add(new TextShape(at.X, at.Y, e.Text, h, "X-BKGD") { Color = "#8C8C8C", Rotation = e.Rotation });
                    }
                    break;
                default:
                    // All other kinds become polylines that keep their Closed flag; entities with
                    // a single point are skipped.
                    if (e.Points.Count >= 2)
                        s.Shapes.Add(new PolylineShape(e.Points.Select(p => P(p)).ToList(), "X-BKGD", 0.005, e.Closed) { Color = "#8C8C8C" });
                    break;
            }
        }
    }

    /// <summary>Everything a plan (or detail) draws above its backdrop, in display order. Hatching
    /// goes in first so it reads as a wash behind the outline; imagery resolves to an on-disk file
    /// and is skipped without one.</summary>
    private static void DrawShapes(Sheet s, Plan plan, Func<Pt, (double X, double Y)> P,
        double inchPerFoot, Func<string, string?> filePath)
    {
        // The hidden set is computed here because BuildDetails calls this method without one.
        var hidden = plan.Layers.Where(l => !l.Visible).Select(l => l.Name).ToHashSet();
        foreach (var e in plan.Entities.Where(e => !hidden.Contains(e.Layer)))
        {
            string layer = e.Layer;
            // The entity's own weight wins when positive; otherwise E-SEC-PATH gets 0.020 and
            // every other layer 0.012.
            double weight = e.LineWeight > 0 ? e.LineWeight : layer == "E-SEC-PATH" ? 0.020 : 0.012;
            // Only seven-character colours are passed on; anything else leaves Color null.
            string? color = e.Color.Length == 7 ? e.Color : null;
            double[] dash = LineTypes.Pattern(e.LineType);

            // The "is var" pattern always matches. It only names the fill: null when unfilled,
            // else FillColor if seven characters, else the line colour, else black. Hatch spacing
            // is passed as 1/inchPerFoot feet, which is 8 at 1/8".
            if ((e.Filled ? e.FillColor.Length == 7 ? e.FillColor : color ?? "#000000" : null) is var fillWith
                && e.Hatch != HatchPattern.None && e.IsClosedShape && inchPerFoot > 0)
                foreach (var (p1, p2) in Hatching.Lines(e, 1.0 / inchPerFoot))
                {
                    var (ax, ay) = P(p1);
                    var (bx, by) = P(p2);
                    s.Shapes.Add(new LineShape(ax, ay, bx, by, layer, 0.005) { Color = color });
                }

            // This local helper captures the entity's layer, weight, colour and dash, so each case
            // below only supplies points, closure and fill.
            void polylineOf(IEnumerable<Pt> pts, bool closed, string? fill)
                => s.Shapes.Add(new PolylineShape(pts.Select(p => P(p)).ToList(), layer, weight, closed)
                    { Color = color, Dash = dash, FillColor = fill });

            switch (e.Kind)
            {
                case CadKind.Dimension when e.Points.Count >= 3:
                    // Detail sheets label dimensions in decimal inches, for example 2.5 becomes
                    // 2.5"; plans use the feet-and-inches formatter.
                    var d = Dimensions.Lay(e, plan.IsDetailSheet
                        ? v => v.ToString("0.###") + "\"" : PlanOps.FeetInches);
                    foreach (var (q1, q2) in d.Lines)
                    {
                        var (ax, ay) = P(q1);
                        var (bx, by) = P(q2);
                        s.Shapes.Add(new LineShape(ax, ay, bx, by, layer, e.LineWeight > 0 ? e.LineWeight : 0.007)
                            { Color = color });
                    }
                    var (tx, ty) = P(d.TextAt);
                    // Dimension text never drops below 0.05 in on the sheet.
                    s.Shapes.Add(new TextShape(tx, ty, d.Text, Math.Max(0.05, e.TextHeight * inchPerFoot),
                        layer, HAlign.Center, VAlign.Bottom) { Color = color, Rotation = d.TextAngle });
                    break;

                case CadKind.Text when e.Points.Count > 0:
                    var (xx, yy) = P(e.Points[0]);
                    // The minimum text height is 0.030 in on detail sheets and 0.06 on plans.
                    // BottomCenter maps to center, BottomRight to right, and every other anchor to
                    // left.
                    s.Shapes.Add(new TextShape(xx, yy, e.Text, Math.Max(plan.IsDetailSheet ? 0.030 : 0.06,
                        e.TextHeight * inchPerFoot), layer,
                        e.Anchor == TextAnchor.BottomCenter ? HAlign.Center
                            : e.Anchor == TextAnchor.BottomRight ? HAlign.Right : HAlign.Left, VAlign.Bottom,
                        e.Bold) { Color = color, Rotation = e.Rotation });
                    break;

                case CadKind.Image when e.Points.Count >= 2:
                    // The image file is looked up from the entity's Text; if it does not resolve,
                    // the image is left out.
                    if (filePath(e.Text) is not { } img) break;
                    var (ix, iy) = P(e.Points[0]);
                    var (jx, jy) = P(e.Points[1]);
                    // Min and Abs let the two corners come in any order and still give a positive
                    // width and height.
                    s.Shapes.Add(new ImageShape(Math.Min(ix, jx), Math.Min(iy, jy), Math.Abs(jx - ix), Math.Abs(jy - iy),
                        img, 1, layer));
                    break;

                case CadKind.Circle when e.Points.Count >= 2:
                    double rr = Pt.Distance(e.Points[0], e.Points[1]);
                    // Plan circles use 72 segments in 5° steps, finer than the 48 used for
                    // backdrop circles.
                    polylineOf(Enumerable.Range(0, 72).Select(i =>
                        e.Points[0] + new Pt(rr * Math.Cos(i * Math.PI / 36), rr * Math.Sin(i * Math.PI / 36))), true, fillWith);
                    break;

                case CadKind.Cloud:
                    // Cloud receives points already mapped to sheet inches, so its bump size is
                    // fixed on paper whatever the scale.
                    Cloud(s, e.Points.Select(P).ToList(), layer);
                    break;

                case CadKind.Rect when e.Points.Count >= 2:
                    polylineOf(PlanOps.RectCorners(e.Points[0], e.Points[1]), true, fillWith);
                    break;

                case CadKind.Polyline when e.Points.Count >= 2:
                    // Only a closed polyline carries the fill.
                    polylineOf(e.Points, e.Closed, e.Closed ? fillWith : null);
                    break;

                case CadKind.Symbol:
                    // Parametric symbol: drawn from its own geometry, never an asset file, so a
                    // set carries no dead links. Strokes stay in one layer and pick up the same
                    // colour, linetype and visibility as the entity they came from.
                    foreach (var st in Symbols.Strokes(e))
                        polylineOf(st.Points, st.Closed, st.Filled ? color ?? "#000000" : null);
                    // Label height is 0.3 of the symbol Size scaled to the sheet, with a minimum
                    // of 0.05 in.
                    if (e.Text.Length > 0)
                    {
                        var (tx2, ty2) = P(Symbols.LabelAt(e));
                        s.Shapes.Add(new TextShape(tx2, ty2, e.Text, Math.Max(0.05, e.Size * 0.3 * inchPerFoot),
                            layer, HAlign.Left, VAlign.Bottom) { Color = color });
                    }
                    break;

                default:
                    // Kinds without their own case, or lacking enough points for it, are drawn as
                    // plain segments.
                    foreach (var (a1, a2) in PlanOps.Segments(e))
                    {
                        var (ax, ay) = P(a1);
                        var (bx, by) = P(a2);
                        s.Shapes.Add(new LineShape(ax, ay, bx, by, layer, weight) { Color = color, Dash = dash });
                    }
                    break;
            }
        }
    }

    /// <summary>Device pins drawn as schematic icons with their coverage cones, each labeled with
    /// its door tag or device tag.</summary>
    private static void DrawPins(SheetContext ctx, Sheet s, Plan plan, List<PlanPlacement> pins,
        HashSet<string> hidden, Func<Pt, (double X, double Y)> P)
    {
        // Hiding E-SEC-DEVC suppresses every pin, icon, cone and label.
        if (hidden.Contains("E-SEC-DEVC")) return;
        foreach (var pin in pins)
        {
            // Label with the door tag (or the device tag) so design legends read 101.1 / MT-101.
            string label;
            // A door link takes precedence over a device link; a pin that resolves to neither is
            // not drawn at all.
            if (pin.DoorId is Guid doorId && ctx.Job.Doors.FirstOrDefault(d => d.Id == doorId) is { } door)
            {
                label = door.Tag;
                s.SourceIds.Add(door.Id);
            }
            else if (pin.DeviceId is Guid devId && ctx.Job.Devices.FirstOrDefault(d => d.Id == devId) is { } dev)
            {
                // A device without a tag falls back to its type's short label.
                label = dev.Tag.Length > 0 ? dev.Tag : dev.Type.ShortLabel;
                s.SourceIds.Add(dev.Id);
            }
            else continue;

            var (x, y) = P(pin.Position);
            // The base icon is 0.09 sheet inches, multiplied by IconScale when that is positive.
            double size = 0.09 * (pin.IconScale > 0 ? pin.IconScale : 1);
            var icon = DeviceIcons.For(pin, ctx.Job, ctx.Parts);
            // The origin is already in sheet inches, so icon strokes and cone lines are drawn
            // without P.
            var origin = new Pt(x, y);

            foreach (var (pts, closed, _) in DeviceIcons.Strokes(icon, origin, size, pin.Rotation))
                s.Polyline(pts.Select(p => (p.X, p.Y)).ToList(), "E-SEC-DEVC", 0.012, closed);

            // Coverage cone: a camera field of view or speaker beam.
            foreach (var (a1, a2) in DeviceIcons.Cone(icon, origin, size, pin.Rotation))
                s.Line(a1.X, a1.Y, a2.X, a2.Y, "E-SEC-DEVC", 0.010);

            // The label is centered 0.03 in beyond the icon's size, off the pin point.
            s.Text(x, y + size + 0.03, label, 0.075, "E-SEC-DEVC", HAlign.Center,
                VAlign.Bottom, bold: true);
        }
    }

    private static void Cloud(Sheet s, List<(double X, double Y)> pts, string layer)
    {
        // The outline wraps from the last point back to the first, so at least two points are
        // needed.
        if (pts.Count < 2) return;
        const double bump = 0.12;
        var path = new List<(double, double)>();
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            var dx = b.Item1 - a.Item1;
            var dy = b.Item2 - a.Item2;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // One bump per 0.12 in of edge, rounded, with at least one. For example, a 1.0 in edge
            // gets round(8.33) = 8 bumps.
            int bumps = Math.Max(1, (int)Math.Round(len / bump));
            // Unit normal to the segment; each bump bows out along it.
            double nx = -dy / Math.Max(1e-9, len), ny = dx / Math.Max(1e-9, len);
            for (int j = 0; j < bumps; j++)
            {
                for (int k = 0; k <= 6; k++)
                {
                    double t = (j + k / 6.0) / bumps;  // a full arc per bump, joins shared exactly
                    // The offset is a half sine wave: 0 at both ends of each bump and peaking at
                    // 0.12 * 0.35 = 0.042 in at k = 3, so adjacent bumps meet on the edge.
                    double m = Math.Sin(Math.PI * k / 6) * bump * 0.35;
                    path.Add((a.Item1 + dx * t + nx * m, a.Item2 + dy * t + ny * m));
                }
            }
        }
        s.Polyline(path, "E-SEC-MARK", 0.012, true);
    }
}
