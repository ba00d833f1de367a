/*
 * Shows one plan in an editable view and turns pointer, wheel, key and typed input into edits made
 * through the host. A plan point maps to the screen through a scale and pan with y flipped, and
 * Fit, wheel zoom and middle-button panning all work on that mapping. Render draws, in order, the
 * paper, the underlay, the shapes, the pins, the selection, the tool preview, the snap marker and
 * the selection box. Outside the Select tool, each press goes through Resolve, which snaps and
 * squares the point, and then Click, which gathers the tool's points in _pts until Step or Finish
 * passes a finished shape to the host. Edits that change the plan or its pins directly are wrapped
 * in the host's BeginChange and EndChange.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Headend.Core.Plans;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;


namespace Headend.UI.Controls;

/// <summary>
/// The plan editing surface: draws a plan's background, shapes and pins in plan feet (y up) and
/// turns clicks, drags, keys and the current tool into edits through its <see cref="IPlanHost"/>.
/// The wheel zooms about the pointer and the middle button pans.
/// </summary>
public sealed class PlanCanvas : Control
{
    /// <summary>
    /// _scale is pixels per plan unit and _pan is the screen position of the plan origin. At scale
    /// 8 and pan (100, 500), plan point (10, 20) draws at (180, 340).
    /// </summary>
    private double _scale = 8; private Point _pan;
    /// <summary>
    /// True until Fit succeeds at a usable size. Panning and zooming clear it, so a later resize
    /// keeps the user's view.
    /// </summary>
    private bool _fitPending = true;
    /// <summary>
    /// Points picked so far for the current tool, in plan units. Changing the tool, finishing a
    /// shape and pressing Esc clear it.
    /// </summary>
    private readonly List<Pt> _pts = new();
    /// <summary>
    /// Decoded pictures for image shapes, keyed by picture key. A null entry marks a load that
    /// failed.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> _pictures = new();
    /// <summary>
    /// Font families are tried in the order listed.
    /// </summary>
    private static readonly Typeface Regular = new("Arial, Roboto, sans-serif"), Bold = new("Arial, Roboto, sans-serif", weight: FontWeight.Bold);
    private static readonly IBrush SelectBrush = new SolidColorBrush(Color.FromRgb(30, 144, 255));
    private PlanTool _tool;
    /// <summary>
    /// _panFrom is the last screen point of a middle-button pan, and null when not panning.
    /// _pressAt is where a Select-tool press began.
    /// </summary>
    private Point? _panFrom, _pressAt;
    /// <summary>
    /// _dragging turns on once the pointer passes the drag threshold. _boxing means the press hit
    /// nothing, so a release makes a box selection.
    /// </summary>
    private bool _dragging, _boxing;
    /// <summary>
    /// The plan point of the press; each drag offset is measured from it.
    /// </summary>
    private Pt _dragStart;
    /// <summary>
    /// Each dragged shape paired with a copy of its points from the start of the drag. Every move
    /// reapplies the offset to those originals, so small errors do not pile up.
    /// </summary>
    private List<(CadEntity Shape, List<Pt> Points)> _moving = new();
    /// <summary>
    /// Each dragged pin with its position at the start of the drag, for the same reason.
    /// </summary>
    private List<(PlanPlacement Pin, double X, double Y)> _movingPins = new();
    /// <summary>
    /// The shape the Offset tool has picked. Null means the next click picks one.
    /// </summary>
    private Guid? _target;
    /// <summary>
    /// A distance typed for Offset. When null, the offset distance is how far the side point lies
    /// from the shape.
    /// </summary>
    private double? _typedDistance;
    /// <summary>
    /// The snap point Resolve last found, drawn as a small square. Resolve resets it on every call.
    /// </summary>
    private (Pt At, SnapKind Kind)? _snap;

    /// <summary>
    /// Focusable lets the canvas receive key and text input once a press focuses it.
    /// </summary>
    public PlanCanvas() { ClipToBounds = true; Focusable = true; }

    /// <summary>
    /// With no host there is no plan, so rendering stops after the background and key handling
    /// ignores input.
    /// </summary>
    public IPlanHost? Host { get; set; }
    /// <summary>The layer new shapes go on.</summary>
    public string ActiveLayer { get; set; } = PlanLayer.Notes;
    /// <summary>
    /// F8 toggles ortho and F3 toggles snap.
    /// </summary>
    public bool OrthoOn { get; set; }
    public bool SnapOn { get; set; } = true;
    /// <summary>Ids of the selected shapes and pins.</summary>
    public HashSet<Guid> Selected { get; } = new();
    /// <summary>The plan's background picture, drawn under everything at the underlay's place.</summary>
    public Bitmap? Underlay { get; set; }
    /// <summary>The plan's background drawing when it came from CAD.</summary>
    public CadBackground? Drawing { get; set; }
    /// <summary>What the Symbol tool puts down: its key, size in plan units and rotation in degrees.</summary>
    public string SymbolKey { get; set; } = "";
    public double SymbolSize { get; set; } = 1;
    public double SymbolRotation { get; set; }
    /// <summary>The pointer's last position on the plan, snapped as a click would be.</summary>
    public Pt CursorWorld { get; private set; }

    /// <summary>
    /// Changing the tool drops the half-made shape, the offset target and any typed distance.
    /// Setting the same tool again does nothing, so points already picked are kept.
    /// </summary>
    public PlanTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            _tool = value; _pts.Clear(); _target = null; _typedDistance = null;
            Host?.ToolChanged(value);
            Prompt();
            InvalidateVisual();
        }
    }

    /// <summary>A new plan or background: drop the half-made shape and fit the whole plan again.</summary>
    public void ResetView() { _pts.Clear(); _target = null; _pictures.Clear(); _fitPending = true; Fit(); InvalidateVisual(); }
    /// <summary>
    /// Refits without dropping the points picked so far or the picture cache.
    /// </summary>
    public void ZoomExtents() { _fitPending = true; Fit(); InvalidateVisual(); }
    /// <summary>
    /// Pictures load again on the next render.
    /// </summary>
    public void ClearPictureCache() { _pictures.Clear(); InvalidateVisual(); }

    /// <summary>
    /// Runs the Fit that was put off while the control had no usable size.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e) { base.OnSizeChanged(e); if (_fitPending) Fit(); }

    private Plan? Plan => Host?.Plan;
    /// <summary>Plan units per paper inch: line weights, dashes and pin sizes are paper inches.</summary>
    private double PaperInch => (Plan?.PrintScale ?? 96) / 12;
    /// <summary>
    /// Seven pixels in plan units; at scale 8 that is 0.875.
    /// </summary>
    private double Tolerance => 7 / _scale;
    /// <summary>
    /// Screen y grows downward, so plan y is subtracted; World below is the exact inverse.
    /// </summary>
    private Point Screen(Pt p) => new(_pan.X + p.X * _scale, _pan.Y - p.Y * _scale);
    private Pt World(Point s) => new((s.X - _pan.X) / _scale, (_pan.Y - s.Y) / _scale);
    /// <summary>
    /// Hidden and Locked are built again on each read and are empty when there is no plan, so
    /// callers copy them into a local before looping.
    /// </summary>
    private HashSet<string> Hidden => Plan?.Layers.Where(l => !l.Visible).Select(l => l.Name).ToHashSet() ?? new();
    private HashSet<string> Locked => Plan?.Layers.Where(l => l.Locked).Select(l => l.Name).ToHashSet() ?? new();
    /// <summary>
    /// Only the design's placements whose PlanId is this plan's id.
    /// </summary>
    private IEnumerable<PlanPlacement> Pins => Plan is { } plan && Host is { } h
        ? h.Design.Placements.Where(p => p.PlanId == plan.Id) : [];

    /// <summary>
    /// Combines shapes that have points, pins padded by one unit on each side, the underlay and the
    /// paper area into one bounding box. Returns null when none of these exist.
    /// </summary>
    private PlanOps.Box? Extents()
    {
        var boxes = new List<PlanOps.Box>();
        if (Plan is not { } plan) return null;
        boxes.AddRange(plan.Entities.Where(e => e.Points.Count > 0).Select(PlanOps.Reach));
        boxes.AddRange(Pins.Select(p => new PlanOps.Box(p.X - 1, p.Y - 1, p.X + 1, p.Y + 1)));
        if (plan.Underlay is { } u)
        {
            // A CAD underlay measures its drawing as placed by the underlay; a picture underlay
            // counts only once its pixel width is known.
            if (u.IsCad && Drawing is { } d) boxes.Add(d.On(u).Extents);
            else if (!u.IsCad && u.PixelWidth > 0) boxes.Add(new PlanOps.Box(u.Min.X, u.Min.Y, u.Max.X, u.Max.Y));
        }
        // The paper runs from the plan origin to its width and height.
        if (Host?.PaperArea is (var w, var h)) boxes.Add(new PlanOps.Box(0, 0, w, h));
        if (boxes.Count == 0) return null;
        return new PlanOps.Box(boxes.Min(b => b.X0), boxes.Min(b => b.Y0), boxes.Max(b => b.X1), boxes.Max(b => b.Y1));
    }

    /// <summary>
    /// Chooses the scale so the extents fit with 20 pixels to spare on every side, then centres
    /// them. In an 840×600 control, a 100×70 box gives scale min(800/100, 560/70) = 8 and pan (420
    /// − 50·8, 300 + 35·8) = (20, 580), which puts (0,0) at (20,580) and (100,70) at (820,20).
    /// </summary>
    private void Fit()
    {
        // Fitting waits for a real size; OnSizeChanged retries it.
        if (Bounds.Width < 10 || Bounds.Height < 10) return;
        // An empty plan fits a default 100×70 area.
        var b = Extents() ?? new PlanOps.Box(0, 0, 100, 70);
        // Zero-size extents, such as a single pin, are widened to 1e-3 so the division stays
        // finite.
        double w = Math.Max(1e-3, b.X1 - b.X0), h = Math.Max(1e-3, b.Y1 - b.Y0);
        // Uses the same scale limits as wheel zoom.
        _scale = Math.Clamp(Math.Min((Bounds.Width - 40) / w, (Bounds.Height - 40) / h), 1e-3, 1e5);
        _pan = new Point(Bounds.Width / 2 - (b.X0 + w / 2) * _scale, Bounds.Height / 2 + (b.Y0 + h / 2) * _scale);
        _fitPending = false;
    }

    // ── Drawing ─────────────────────────────────────────────────────────

    public override void Render(DrawingContext ctx)
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        ctx.FillRectangle(new SolidColorBrush(dark ? Color.FromRgb(42, 47, 54) : Color.FromRgb(233, 236, 240)), new Rect(Bounds.Size));
        if (Plan is not { } plan) return;
        // The bottom-left and top-right screen corners give the plan-unit view box that shapes are
        // culled against.
        var view = World(new Point(0, Bounds.Height)); var view2 = World(new Point(Bounds.Width, 0));
        var area = new PlanOps.Box(view.X, view.Y, view2.X, view2.Y);
        var hidden = Hidden;

        // With a paper area only the sheet is white and the rest keeps the themed background;
        // without one the whole view is white.
        if (Host?.PaperArea is (var pw, var ph))
            ctx.FillRectangle(Brushes.White, new Rect(Screen(new Pt(0, ph)), Screen(new Pt(pw, 0))).Normalize());
        else ctx.FillRectangle(Brushes.White, new Rect(Bounds.Size));

        // A hidden underlay draws nothing, but it still counts toward Fit's extents.
        if (plan.Underlay is { Visible: true } u)
        {
            // The picture stretches between the underlay's Min and Max corners. Max.Y is used for
            // the top because y is flipped.
            if (!u.IsCad && Underlay is { } bitmap)
                using (ctx.PushOpacity(u.Opacity))
                    ctx.DrawImage(bitmap, new Rect(Screen(new Pt(u.Min.X, u.Max.Y)), Screen(new Pt(u.Max.X, u.Min.Y))).Normalize());
            else if (u.IsCad && Drawing is { } d)
                using (ctx.PushOpacity(u.Opacity))
                    foreach (var e in d.On(u).Near(area, hidden)) DrawEntity(ctx, plan, e, null, false);
        }

        // Each shape is skipped when its layer is hidden or it lies outside the view.
        foreach (var e in plan.Entities)
            if (!hidden.Contains(e.Layer) && Overlaps(e, area)) DrawEntity(ctx, plan, e, null, false);
        // Pins have no layer of their own; the Devices layer shows and hides all of them together.
        if (!hidden.Contains(PlanLayer.Devices)) foreach (var pin in Pins) DrawPin(ctx, pin);

        // The selection on top, in the highlight colour.
        foreach (var e in plan.Entities.Where(e => Selected.Contains(e.Id))) DrawEntity(ctx, plan, e, SelectBrush, true);
        foreach (var pin in Pins.Where(p => Selected.Contains(p.Id)))
        {
            // The selection ring sits four pixels outside the pin's drawn radius.
            double r = PinRadius(pin) * _scale + 4;
            ctx.DrawEllipse(null, new Pen(SelectBrush, 2), Screen(pin.Position), r, r);
        }
        // The tool preview is drawn over the selection so it stays visible.
        DrawPreview(ctx, plan);

        if (_snap is { } snap)
        {
            var at = Screen(snap.At);
            // A 10-pixel square centred on the snap point.
            ctx.DrawRectangle(null, new Pen(Brushes.OrangeRed, 1.5), new Rect(at.X - 5, at.Y - 5, 10, 10));
        }
        // The rubber-band box runs from the press point to the snapped cursor, and is not drawn
        // while panning.
        if (_boxing && _pressAt is { } from && _panFrom is null)
            ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 30, 144, 255)), new Pen(SelectBrush, 1), new Rect(from, Screen(CursorWorld)).Normalize());
    }

    /// <summary>
    /// A shape with no points has no box to test, so it is always drawn.
    /// </summary>
    private static bool Overlaps(CadEntity e, PlanOps.Box area) => e.Points.Count == 0 || PlanOps.Reach(e).Overlaps(area);

    /// <summary>
    /// Accepts only seven-character strings such as "#1E90FF". Anything else is null, so the caller
    /// falls back to the next colour source.
    /// </summary>
    private static Color? ParseColor(string? hex) => hex is { Length: 7 } && Color.TryParse(hex, out var c) ? c : null;

    /// <summary>
    /// Uses the shape's own colour, then its layer's colour, then black.
    /// </summary>
    private IBrush InkOf(Plan plan, CadEntity e)
    {
        var color = ParseColor(e.Color) ?? ParseColor(plan.Layers.FirstOrDefault(l => l.Name == e.Layer)?.Color) ?? Colors.Black;
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Pathway shapes without a weight get a heavier default than other layers. Avalonia measures
    /// dash lengths in multiples of the pen thickness, which is why each dash is divided by w. No
    /// dash or gap is shorter than half a pixel.
    /// </summary>
    private Pen PenOf(CadEntity e, IBrush ink, bool highlight)
    {
        // Weights and dashes are paper inches; a stroke never draws thinner than one pixel.
        double weight = e.LineWeight > 0 ? e.LineWeight : e.Layer == PlanLayer.Pathways ? 0.020 : 0.012;
        // At 8 units per paper inch and scale 8, a 0.012-inch weight is 0.77 pixels, which is
        // raised to 1; with highlight it becomes 3.
        double w = Math.Max(1, weight * PaperInch * _scale) + (highlight ? 2 : 0);
        var dash = LineTypes.Pattern(e.LineType);
        return new Pen(ink, w, dash is null ? null : new DashStyle(dash.Select(x => Math.Max(.5, x * PaperInch * _scale) / w), 0), PenLineCap.Flat);
    }

    /// <summary>
    /// over replaces the ink, for the selection colour. highlight skips fills and hatching and
    /// shows text only as an outline.
    /// </summary>
    private void DrawEntity(DrawingContext ctx, Plan plan, CadEntity e, IBrush? over, bool highlight)
    {
        var ink = over ?? InkOf(plan, e);
        var pen = PenOf(e, ink, highlight);
        var pts = e.Points;
        if (!highlight && e.IsClosedShape)
        {
            // Fills only when the outline has more than two points, using the fill colour when it
            // parses and the ink otherwise.
            if (e.Filled && Hatching.Outline(e) is { Count: > 2 } outline)
                ctx.DrawGeometry(ParseColor(e.FillColor) is { } f ? new SolidColorBrush(f) : ink, null, Poly(outline, true));
            var thin = new Pen(ink, 1);
            foreach (var (a, b) in Hatching.Lines(e, PaperInch)) ctx.DrawLine(thin, Screen(a), Screen(b));
        }
        switch (e.Kind)
        {
            // The first point is the centre and the second lies on the rim.
            case CadKind.Circle when pts.Count >= 2:
                double r = Pt.Distance(pts[0], pts[1]) * _scale;
                ctx.DrawEllipse(null, pen, Screen(pts[0]), r, r);
                break;
            case CadKind.Text when pts.Count > 0:
                // The text anchor sets the horizontal alignment: 0 for left, 0.5 for centre, 1 for
                // right.
                if (!highlight)
                    DrawText(ctx, e.Text, pts[0], e.TextHeight, e.Rotation, e.Anchor switch
                    { TextAnchor.BottomCenter => 0.5, TextAnchor.BottomRight => 1, _ => 0 }, e.Bold, ink);
                else
                {
                    // A highlighted text shows its corner box, which is easier to see than
                    // coloured letters.
                    var c = DetailOps.TextCorners(e);
                    ctx.DrawGeometry(null, new Pen(ink, 1.5), Poly(c, true));
                }
                break;
            case CadKind.Dimension when pts.Count >= 3:
                // A detail sheet labels dimensions in inches with up to three decimals and an inch
                // mark; plans label them in feet and inches.
                var lay = Dimensions.Lay(e, plan.IsDetailSheet ? v => v.ToString("0.###", CultureInfo.InvariantCulture) + "\"" : PlanOps.FeetInches);
                var dimPen = highlight ? pen : new Pen(ink, 1);
                foreach (var (a, b) in lay.Lines) ctx.DrawLine(dimPen, Screen(a), Screen(b));
                if (!highlight) DrawText(ctx, lay.Text, lay.TextAt, e.TextHeight, lay.TextAngle, 0.5, false, ink);
                break;
            // Shows the picture when it loaded. Otherwise, or when highlighted, it shows the
            // frame's outline.
            case CadKind.Image when pts.Count >= 2:
                var rect = new Rect(Screen(pts[0]), Screen(pts[1])).Normalize();
                if (!highlight && Picture(e.Text) is { } image) ctx.DrawImage(image, rect);
                else ctx.DrawRectangle(null, highlight ? pen : new Pen(ink, 1), rect);
                break;
            case CadKind.Cloud when pts.Count >= 2:
                ctx.DrawGeometry(null, pen, Cloud(pts));
                break;
            case CadKind.Polyline when pts.Count >= 2:
                ctx.DrawGeometry(null, pen, Poly(pts, e.Closed));
                break;
            case CadKind.Rect when pts.Count >= 2:
                ctx.DrawGeometry(null, pen, Poly(PlanOps.RectCorners(pts[0], pts[1]), true));
                break;
            // The symbol's label is drawn at 0.3 of the symbol's size.
            case CadKind.Symbol:
                foreach (var st in Symbols.Strokes(e))
                    if (st.Points.Count >= 2) ctx.DrawGeometry(st.Filled ? ink : null, pen, Poly(st.Points, st.Closed));
                if (!highlight && e.Text.Length > 0) DrawText(ctx, e.Text, Symbols.LabelAt(e), e.Size * 0.3, 0, 0, false, ink);
                break;
            default:
                // Any other kind is drawn as its plain segments.
                foreach (var (a, b) in PlanOps.Segments(e)) ctx.DrawLine(pen, Screen(a), Screen(b));
                break;
        }
    }

    /// <summary>Text by its baseline at the anchor, <paramref name="align"/> 0 left to 1 right,
    /// turned counter-clockwise by <paramref name="degrees"/>.</summary>
    private void DrawText(DrawingContext ctx, string text, Pt anchor, double height, double degrees, double align, bool bold, IBrush ink)
    {
        // The 1.38 factor makes the capitals about the text height tall; text under 1.5 pixels is
        // skipped as unreadable.
        double size = height * _scale * 1.38;
        // Empty text is also skipped.
        if (text.Length == 0 || size < 1.5) return;
        var at = Screen(anchor);
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, bold ? Bold : Regular, size, ink);
        // Moves the origin left by the alignment fraction of the width and up by the baseline, so
        // the anchor sits on the baseline.
        var origin = new Point(at.X - ft.Width * align, at.Y - ft.Baseline);
        // Rotates about the anchor: move it to the origin, rotate, move it back. The angle is
        // negated because screen y grows downward, which keeps positive degrees counter-clockwise
        // on the plan.
        if (degrees != 0)
            using (ctx.PushTransform(Matrix.CreateTranslation(-at.X, -at.Y) * Matrix.CreateRotation(-degrees * Math.PI / 180) * Matrix.CreateTranslation(at.X, at.Y)))
                ctx.DrawText(ft, origin);
        else ctx.DrawText(ft, origin);
    }

    /// <summary>
    /// pts[0] starts the figure, so the list must hold at least one point.
    /// </summary>
    private StreamGeometry Poly(IReadOnlyList<Pt> pts, bool closed)
    {
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            gc.BeginFigure(Screen(pts[0]), closed);
            foreach (var p in pts.Skip(1)) gc.LineTo(Screen(p));
            gc.EndFigure(closed);
        }
        return g;
    }

    /// <summary>A revision cloud: arcs bowing out along every edge of the closed outline, about one
    /// per 0.12 paper inch.</summary>
    private StreamGeometry Cloud(IReadOnlyList<Pt> pts)
    {
        // The bump length is 0.12 paper inch. Each edge is split into round(length / bump) equal
        // steps, at least one, and each step is a half-circle arc whose radius is half the step.
        // At 8 units per inch the bump is 0.96, so a 10-unit edge gets round(10.42) = 10 arcs of
        // radius 0.5 unit.
        var g = new StreamGeometry();
        double bump = 0.12 * PaperInch;
        using (var gc = g.Open())
        {
            gc.BeginFigure(Screen(pts[0]), false);
            for (int i = 0; i < pts.Count; i++)
            {
                // The index wraps around, so the last edge runs back to the first point.
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                double len = Pt.Distance(a, b);
                int bumps = Math.Max(1, (int)Math.Round(len / bump));
                for (int j = 1; j <= bumps; j++)
                {
                    var to = a + (b - a) * ((double)j / bumps);
                    double r = len / bumps / 2 * _scale;
                    gc.ArcTo(Screen(to), new Size(r, r), 0, false, SweepDirection.Clockwise);
                }
            }
            gc.EndFigure(true);
        }
        return g;
    }

    /// <summary>
    /// 0.09 paper inch, multiplied by the pin's icon scale when that is positive. At 8 units per
    /// inch that is 0.72 units.
    /// </summary>
    private double PinRadius(PlanPlacement pin) => 0.09 * PaperInch * (pin.IconScale > 0 ? pin.IconScale : 1);

    private DeviceIcon IconOf(PlanPlacement pin)
    {
        // When the host has a parts catalog the icon comes from the placement and design.
        // Otherwise it is the stored icon, then a door icon for door pins, then a circle.
        if (Host is { Parts: { } parts } h) return DeviceIcons.For(pin, h.Design, parts);
        return DeviceIcons.Get(pin.Icon) ?? (pin.DoorId is not null ? DeviceIcons.Door : DeviceIcons.Circle);
    }

    private void DrawPin(DrawingContext ctx, PlanPlacement pin)
    {
        if (Host is not { } h) return;
        // Pins are always drawn in the same fixed blue, whatever their layer colour.
        var ink = new SolidColorBrush(Color.FromRgb(0x1F, 0x5F, 0xA8));
        var pen = new Pen(ink, 1.5);
        var icon = IconOf(pin);
        double radius = PinRadius(pin);
        foreach (var (pts, closed, fill) in DeviceIcons.Strokes(icon, pin.Position, radius, pin.Rotation))
            if (pts.Count >= 2) ctx.DrawGeometry(fill ? ink : null, pen, Poly(pts, closed));
        foreach (var (a, b) in DeviceIcons.Cone(icon, pin.Position, radius, pin.Rotation))
            ctx.DrawLine(new Pen(ink, 1), Screen(a), Screen(b));
        // A door pin shows its door's tag. A device pin shows the device's tag, or its type's
        // short label when the tag is empty. Otherwise the label is empty and DrawText skips it.
        string label = pin.DoorId is { } doorId ? h.Design.Doors.FirstOrDefault(d => d.Id == doorId)?.Tag ?? ""
            : pin.DeviceId is { } devId && h.Design.Devices.FirstOrDefault(d => d.Id == devId) is { } dev
                ? (dev.Tag.Length > 0 ? dev.Tag : dev.Type.ShortLabel) : "";
        // The label is centred above the icon, 0.03 paper inch clear of its radius, in bold 0.075
        // paper inch high.
        DrawText(ctx, label, pin.Position + new Pt(0, radius + 0.03 * PaperInch), 0.075 * PaperInch, 0, 0.5, true, ink);
    }

    private Bitmap? Picture(string key)
    {
        // Failed loads are cached as null too, so a missing file is probed once.
        if (_pictures.TryGetValue(key, out var cached)) return cached;
        Bitmap? bitmap = null;
        // Decoding to a width of 2048 pixels keeps large scans from filling memory.
        try { if (Host?.PicturePath(key) is { } path && File.Exists(path)) { using var stream = File.OpenRead(path); bitmap = Bitmap.DecodeToWidth(stream, 2048); } }
        catch (Exception e) when (e is IOException or ArgumentException or NotSupportedException) { bitmap = null; }
        _pictures[key] = bitmap; return bitmap;
    }

    /// <summary>The shape the current tool would make with the cursor as its next point.</summary>
    private void DrawPreview(DrawingContext ctx, Plan plan)
    {
        // A dashed pen, 4 on and 3 off, for every ghost shape.
        var ghost = new Pen(SelectBrush, 1, new DashStyle([4, 3], 0));
        var c = CursorWorld;
        // The symbol ghost follows the cursor even before any point is picked.
        if (Tool == PlanTool.Symbol && SymbolKey.Length > 0)
        {
            var sym = new CadEntity { Kind = CadKind.Symbol, SymbolKey = SymbolKey, Size = SymbolSize, Rotation = SymbolRotation, Points = [c] };
            foreach (var st in Symbols.Strokes(sym)) if (st.Points.Count >= 2) ctx.DrawGeometry(null, ghost, Poly(st.Points, st.Closed));
        }
        // Every other preview needs at least one picked point.
        if (_pts.Count == 0) return;
        var all = _pts.Append(c).ToList();
        switch (Tool)
        {
            case PlanTool.Rectangle: ctx.DrawGeometry(null, ghost, Poly(PlanOps.RectCorners(_pts[0], c), true)); break;
            case PlanTool.Circle: { double r = Pt.Distance(_pts[0], c) * _scale; ctx.DrawEllipse(null, ghost, Screen(_pts[0]), r, r); break; }
            case PlanTool.Cloud when all.Count >= 2: ctx.DrawGeometry(null, ghost, Cloud(all)); break;
            // The dimension ghost appears only once both measured points are picked; the cursor
            // then places the dimension line.
            case PlanTool.DimLinear or PlanTool.DimAligned when _pts.Count == 2:
                var dim = Dimension(_pts[0], _pts[1], c, plan);
                foreach (var (a, b) in Dimensions.Lay(dim, PlanOps.FeetInches).Lines) ctx.DrawLine(ghost, Screen(a), Screen(b));
                break;
            // The selected shapes are shown transformed by what the picked points plus the cursor
            // would give, together with the pick path itself.
            case PlanTool.MoveTool or PlanTool.CopyTool or PlanTool.RotateTool or PlanTool.ScaleTool or PlanTool.MirrorTool
                when Xform(all) is { } m:
                foreach (var e in plan.Entities.Where(e => Selected.Contains(e.Id)))
                    foreach (var (a, b) in PlanOps.Segments(CadEdit.Transformed(e, m))) ctx.DrawLine(ghost, Screen(a), Screen(b));
                ctx.DrawGeometry(null, ghost, Poly(all, false));
                break;
            default: ctx.DrawGeometry(null, ghost, Poly(all, false)); break;
        }
        // The readout sits 8 pixels off the cursor. The height cancels the 1.38 factor in
        // DrawText, so the text is always 12 pixels.
        if (Tool is PlanTool.Measure or PlanTool.Calibrate)
            DrawText(ctx, PlanOps.FeetInches(Pt.Distance(_pts[^1], c)), c + new Pt(8 / _scale, 8 / _scale), 12 / 1.38 / _scale, 0, 0, false, SelectBrush);
    }

    // ── Pointer ─────────────────────────────────────────────────────────

    /// <summary>The point a click at this screen position means: snapped to the nearest contact point
    /// within reach, else squared to the last point when ortho is on.</summary>
    private Pt Resolve(Point screen)
    {
        // Snapping searches 1.5 × Tolerance (about 10.5 pixels) around the pointer. It keeps the
        // closest snap point across plan shapes, CAD underlay shapes and pins, and a snap takes
        // priority over ortho. The Select tool never snaps.
        var p = World(screen);
        _snap = null;
        if (SnapOn && Plan is { } plan && Tool != PlanTool.Select)
        {
            double best = Tolerance * 1.5;
            var hidden = Hidden;
            var near = new PlanOps.Box(p.X - best, p.Y - best, p.X + best, p.Y + best);
            var shapes = plan.Entities.Where(e => !hidden.Contains(e.Layer));
            if (plan.Underlay is { IsCad: true } u && Drawing is { } d) shapes = shapes.Concat(d.On(u).Near(near, hidden));
            foreach (var e in shapes)
            {
                // Shapes whose box misses the search area are skipped; shapes with no points
                // cannot be tested and are checked anyway.
                if (e.Points.Count > 0 && !PlanOps.Reach(e).Overlaps(near)) continue;
                foreach (var (at, kind) in PlanOps.SnapPoints(e))
                    if (Pt.Distance(at, p) is var dd && dd < best) { best = dd; _snap = (at, kind); }
            }
            foreach (var pin in Pins)
                if (Pt.Distance(pin.Position, p) is var dd && dd < best) { best = dd; _snap = (pin.Position, SnapKind.Device); }
            if (_snap is { } s) return s.At;
        }
        // Ortho squares the point against the last picked point, so it has no effect before the
        // first click.
        if (OrthoOn && _pts.Count > 0) return PlanOps.Ortho(_pts[^1], p);
        return p;
    }

    /// <summary>The pin or shape under a point: pins first, then the nearest shape on a visible,
    /// unlocked layer; ties go to the one drawn last.</summary>
    private Guid? HitAt(Pt p)
    {
        // A pin is picked within the larger of its radius and the tolerance, taking the nearest,
        // but only while the Devices layer is visible.
        if (Plan is not { } plan) return null;
        var pin = Pins.Where(x => Pt.Distance(x.Position, p) <= Math.Max(PinRadius(x), Tolerance))
            .OrderBy(x => Pt.Distance(x.Position, p)).FirstOrDefault();
        if (pin is not null && !Hidden.Contains(PlanLayer.Devices)) return pin.Id;
        var hidden = Hidden; var locked = Locked;
        CadEntity? hit = null; double best = Tolerance;
        foreach (var e in plan.Entities)
        {
            if (hidden.Contains(e.Layer) || locked.Contains(e.Layer)) continue;
            double d = PlanOps.Distance(p, e);
            // Using <= lets a later shape at the same distance replace an earlier one.
            if (d <= best) { best = d; hit = e; }
        }
        return hit?.Id;
    }

    /// <summary>
    /// Focus routes keys to the canvas. Pointer capture keeps move and release events coming when
    /// the pointer leaves the control.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var point = e.GetCurrentPoint(this);
        var at = point.Position;
        e.Pointer.Capture(this);
        e.Handled = true;
        // The middle button starts a pan and the right button finishes a polyline or cloud, with
        // no point resolved for either.
        if (point.Properties.IsMiddleButtonPressed) { _panFrom = at; return; }
        if (point.Properties.IsRightButtonPressed) { Finish(); return; }
        // Resolved before the tool check so the snap marker is updated for every tool.
        var p = Resolve(at);
        if (Tool == PlanTool.Select)
        {
            var world = World(at);
            var hit = HitAt(world);
            // A double-click on a pin opens it through the host. A double-click on text, a
            // dimension or a symbol edits it; a double-click on any other shape does nothing.
            if (e.ClickCount >= 2 && hit is { } open)
            {
                if (Pins.Any(x => x.Id == open)) Host?.OpenItem(open);
                else if (Plan?.Entities.FirstOrDefault(x => x.Id == open) is { Kind: CadKind.Text or CadKind.Dimension or CadKind.Symbol })
                    Host?.EditText(open);
                return;
            }
            // Shift or Ctrl adds to the selection instead of replacing it.
            bool add = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control);
            // Missing everything starts a possible box selection.
            _pressAt = at; _dragStart = world; _dragging = false; _boxing = hit is null;
            if (hit is { } id)
            {
                // A shape in a block (or a detail on a sheet) picks its whole group.
                var ids = Plan?.Entities.FirstOrDefault(x => x.Id == id) is { Group: { } g } && Plan is { } pl
                    ? pl.Entities.Where(x => x.Group == g).Select(x => x.Id).ToList() : [id];
                // With add, the clicked shape's whole group is toggled on or off together. A plain
                // click on something already selected keeps the selection, so a drag moves all of
                // it.
                if (add) { if (Selected.Contains(id)) Selected.ExceptWith(ids); else Selected.UnionWith(ids); }
                else if (!Selected.Contains(id)) { Selected.Clear(); Selected.UnionWith(ids); }
                Host?.SelectionChanged();
            }
            else if (!add && Selected.Count > 0) { Selected.Clear(); Host?.SelectionChanged(); }
            InvalidateVisual();
            return;
        }
        // Every other tool treats the press as a point, with double-click passed through.
        Click(p, e.ClickCount >= 2);
    }

    /// <summary>
    /// While panning, the pan moves by the pointer's screen movement, and the cursor is neither
    /// snapped nor reported.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        if (_panFrom is { } from)
        {
            _pan = new Point(_pan.X + at.X - from.X, _pan.Y + at.Y - from.Y);
            _panFrom = at; _fitPending = false;
            InvalidateVisual();
            return;
        }
        // The cursor is resolved as a click would be, so previews and readouts show where a click
        // would land.
        CursorWorld = Resolve(at);
        Host?.CursorAt(CursorWorld);
        // A drag starts once the pointer has moved more than 4 pixels (|dx| + |dy|) from the
        // press; after that every move drags.
        if (_pressAt is { } pressed && Tool == PlanTool.Select && !_boxing
            && (_dragging || Math.Abs(at.X - pressed.X) + Math.Abs(at.Y - pressed.Y) > 4))
            DragSelection(World(at));
        InvalidateVisual();
    }

    /// <summary>
    /// Ends whichever gesture is in progress: a pan, a drag (closing its change), or a box
    /// selection.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_panFrom is not null) { _panFrom = null; e.Pointer.Capture(null); return; }
        if (_dragging) { _dragging = false; _moving.Clear(); _movingPins.Clear(); Host?.EndChange(); }
        else if (_boxing && _pressAt is { } from) BoxSelect(World(from), World(e.GetPosition(this)));
        _pressAt = null; _boxing = false;
        // Released last: letting go of the capture raises CaptureLost, which would end the box
        // before it selects.
        e.Pointer.Capture(null);
        InvalidateVisual();
    }

    /// <summary>
    /// Cleans up like a release but never box-selects. Release clears _boxing before letting go of
    /// the capture.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_dragging) { _dragging = false; _moving.Clear(); _movingPins.Clear(); Host?.EndChange(); }
        _panFrom = null; _pressAt = null; _boxing = false;
    }

    /// <summary>
    /// Each notch zooms by 1.2. Going from scale 8 to 9.6 with the pointer at x = 200 and pan x =
    /// 100 gives new pan x = 200 − 100 × 1.2 = 80; the plan x under the pointer stays 12.5 before
    /// and after.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var at = e.GetPosition(this);
        // Scale is held to a sane range, and k is recomputed so the point under the pointer stays
        // put even when clamped.
        double scale = Math.Clamp(_scale * (e.Delta.Y > 0 ? 1.2 : 1 / 1.2), 1e-3, 1e5);
        double k = scale / _scale;
        _pan = new Point(at.X - (at.X - _pan.X) * k, at.Y - (at.Y - _pan.Y) * k); _scale = scale;
        _fitPending = false;
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>Moves the selected shapes and pins with the pointer, as one undo step from press to
    /// release.</summary>
    private void DragSelection(Pt now)
    {
        // The first call opens the change and takes the snapshots; later calls only reapply the
        // offset.
        if (Plan is not { } plan || Selected.Count == 0) return;
        if (!_dragging)
        {
            _dragging = true;
            Host?.BeginChange();
            var locked = Locked;
            // Shapes on locked layers stay put even when selected. Pins have no layer lock.
            _moving = plan.Entities.Where(x => Selected.Contains(x.Id) && !locked.Contains(x.Layer)).Select(x => (x, x.Points.ToList())).ToList();
            _movingPins = Pins.Where(x => Selected.Contains(x.Id)).Select(x => (x, x.X, x.Y)).ToList();
        }
        var d = now - _dragStart;
        // Ortho keeps the drag to one axis.
        if (OrthoOn) d = PlanOps.Ortho(new Pt(0, 0), d);
        foreach (var (shape, pts) in _moving) shape.Points = pts.Select(q => q + d).ToList();
        foreach (var (pin, x, y) in _movingPins) { pin.X = x + d.X; pin.Y = y + d.Y; }
    }

    /// <summary>
    /// Adds to the selection and never removes from it. A shape counts only when all of its points
    /// are inside the box; a pin counts when its position is inside.
    /// </summary>
    private void BoxSelect(Pt a, Pt b)
    {
        if (Plan is not { } plan) return;
        var box = new PlanOps.Box(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        // A box under a few pixels is a click on empty paper, which has already cleared the selection.
        if ((box.X1 - box.X0) * _scale < 4 && (box.Y1 - box.Y0) * _scale < 4) return;
        var hidden = Hidden; var locked = Locked;
        foreach (var e in plan.Entities)
            if (!hidden.Contains(e.Layer) && !locked.Contains(e.Layer) && e.Points.Count > 0
                && e.Points.All(p => p.X >= box.X0 && p.X <= box.X1 && p.Y >= box.Y0 && p.Y <= box.Y1)) Selected.Add(e.Id);
        // Pins are left out while the Devices layer is hidden.
        if (!hidden.Contains(PlanLayer.Devices))
            foreach (var pin in Pins)
                if (pin.X >= box.X0 && pin.X <= box.X1 && pin.Y >= box.Y0 && pin.Y <= box.Y1) Selected.Add(pin.Id);
        Host?.SelectionChanged();
    }

    // ── Tools ───────────────────────────────────────────────────────────

    private static bool NeedsSelection(PlanTool t) => t is PlanTool.MoveTool or PlanTool.CopyTool or PlanTool.RotateTool
        or PlanTool.ScaleTool or PlanTool.MirrorTool or PlanTool.PolarArrayTool;

    /// <summary>
    /// The order of the cases matters: the check for a missing selection comes after the drawing
    /// tools and before the modify tools, so Move, Copy, Rotate, Scale, Mirror and Polar array ask
    /// for a selection first. When no prompt applies, the status line is left as it is.
    /// </summary>
    private void Prompt()
    {
        string? text = Tool switch
        {
            PlanTool.Line => _pts.Count == 0 ? "Line: click the start point." : "Line: click the next point, Esc to stop.",
            PlanTool.Polyline or PlanTool.Cloud => _pts.Count == 0 ? "Click the first point." : "Click the next point; double-click, Enter or right-click to finish.",
            PlanTool.Rectangle => _pts.Count == 0 ? "Rectangle: click the first corner." : "Click the opposite corner.",
            PlanTool.Circle => _pts.Count == 0 ? "Circle: click the center." : "Click a point on the rim.",
            PlanTool.Text => "Click where the text goes.",
            PlanTool.Measure => _pts.Count == 0 ? "Measure: click the first point." : "Click the second point.",
            PlanTool.Calibrate => _pts.Count == 0 ? "Calibrate: click the first of two points a known distance apart." : "Click the second point.",
            PlanTool.DimLinear or PlanTool.DimAligned => _pts.Count switch
            { 0 => "Dimension: click the first point.", 1 => "Click the second point.", _ => "Click where the dimension line goes." },
            _ when NeedsSelection(Tool) && Selected.Count == 0 => "Select the shapes first: click them, then pick the points.",
            PlanTool.MoveTool or PlanTool.CopyTool => _pts.Count == 0 ? "Click the base point." : "Click the destination.",
            PlanTool.RotateTool => _pts.Count == 0 ? "Click the center of rotation." : "Click to set the angle.",
            PlanTool.ScaleTool => _pts.Count switch { 0 => "Click the base point.", 1 => "Click a reference point.", _ => "Click where the reference point goes." },
            PlanTool.MirrorTool => _pts.Count == 0 ? "Click the first point of the mirror line." : "Click the second point of the mirror line.",
            PlanTool.PolarArrayTool => "Click the center of the array.",
            PlanTool.OffsetTool => _target is null ? "Offset: click the shape (type a distance first, or click through a point)." : "Click the side to offset to.",
            PlanTool.TrimTool => "Trim: click the part of a shape to cut away.",
            PlanTool.ExtendTool => "Extend: click near the end of a line to lengthen.",
            _ => null,
        };
        if (text is not null) Host?.Status(text);
    }

    /// <summary>
    /// Routes one resolved point. One-click tools hand it to the host at once. Point-gathering
    /// tools add it to _pts, and Step then checks whether the shape is complete.
    /// </summary>
    private void Click(Pt p, bool doubleClick)
    {
        if (Host is not { } host || Plan is not { } plan) return;
        // A modify tool with nothing selected uses the click to select what is under it instead of
        // picking a point.
        if (NeedsSelection(Tool) && Selected.Count == 0)
        {
            if (HitAt(p) is { } id) { Selected.Add(id); host.SelectionChanged(); }
            Prompt(); InvalidateVisual();
            return;
        }
        switch (Tool)
        {
            case PlanTool.Text: host.AddText(p); return;
            case PlanTool.Place: host.PlaceAt(p); return;
            case PlanTool.Symbol:
                if (SymbolKey.Length > 0)
                    host.AddEntity(new CadEntity { Kind = CadKind.Symbol, Layer = ActiveLayer, SymbolKey = SymbolKey, Size = SymbolSize, Rotation = SymbolRotation, Points = [p] });
                return;
            case PlanTool.PolarArrayTool: host.PolarArray(p); return;
            case PlanTool.TrimTool or PlanTool.ExtendTool:
                Cut(plan, p);
                return;
            case PlanTool.OffsetTool:
                // The first click sets the target only when it hits a shape; a pin hit is ignored.
                if (_target is null) { _target = HitAt(p) is { } t && plan.Entities.Any(x => x.Id == t) ? t : null; Prompt(); return; }
                OffsetTo(plan, p);
                return;
            case PlanTool.Polyline or PlanTool.Cloud:
                // A double-click, or a click back on the first point, finishes the shape.
                if (doubleClick) { Finish(); return; }
                // A click back within tolerance of the first point closes the shape, once it has
                // at least two points.
                if (_pts.Count >= 2 && Pt.Distance(p, _pts[0]) <= Tolerance) { Finish(closed: true); return; }
                _pts.Add(p);
                break;
            case PlanTool.Select: return;
            default:
                _pts.Add(p);
                break;
        }
        // A finished measure has put its answer in the status line.
        if (Step(plan, host)) Prompt();
        InvalidateVisual();
    }

    /// <summary>Finishes the tool's shape once it has all its points; false when it has put its own
    /// answer in the status line.</summary>
    private bool Step(Plan plan, IPlanHost host)
    {
        // Each case fires only once its tool has the number of points it needs; until then the
        // points stay gathered.
        switch (Tool)
        {
            case PlanTool.Line when _pts.Count == 2:
                host.AddEntity(new CadEntity { Kind = CadKind.Line, Layer = ActiveLayer, Points = [_pts[0], _pts[1]] });
                // Lines chain: the end of one is the start of the next until Esc.
                var end = _pts[1]; _pts.Clear(); _pts.Add(end);
                break;
            case PlanTool.Rectangle when _pts.Count == 2:
                host.AddEntity(new CadEntity { Kind = CadKind.Rect, Layer = ActiveLayer, Points = [_pts[0], _pts[1]] });
                _pts.Clear();
                break;
            case PlanTool.Circle when _pts.Count == 2:
                host.AddEntity(new CadEntity { Kind = CadKind.Circle, Layer = ActiveLayer, Points = [_pts[0], _pts[1]] });
                _pts.Clear();
                break;
            // The status line shows the distance; returning false keeps Prompt from replacing it.
            case PlanTool.Measure when _pts.Count == 2:
                host.Status("Distance: " + PlanOps.FeetInches(Pt.Distance(_pts[0], _pts[1])));
                _pts.Clear();
                return false;
            case PlanTool.Calibrate when _pts.Count == 2:
                // The points are cleared before the host calibrates, so the tool starts fresh
                // after the host's call.
                var (a, b) = (_pts[0], _pts[1]);
                _pts.Clear();
                host.Calibrate(a, b);
                return true;
            case PlanTool.DimLinear or PlanTool.DimAligned when _pts.Count == 3:
                host.AddEntity(Dimension(_pts[0], _pts[1], _pts[2], plan));
                _pts.Clear();
                break;
            // Move and Rotate finish after two points and Scale after three. The points are
            // cleared even when no transform results.
            case PlanTool.MoveTool or PlanTool.RotateTool when _pts.Count == 2:
            case PlanTool.ScaleTool when _pts.Count == 3:
                if (Xform(_pts) is { } m) TransformSelection(plan, host, m, copy: false);
                _pts.Clear();
                break;
            // Mirror starts over after each use.
            case PlanTool.CopyTool or PlanTool.MirrorTool when _pts.Count == 2:
                if (Xform(_pts) is { } c) TransformSelection(plan, host, c, copy: true);
                // Copy keeps its base point so the next click puts down another copy.
                if (Tool == PlanTool.CopyTool) _pts.RemoveAt(1); else _pts.Clear();
                break;
        }
        return true;
    }

    /// <summary>
    /// Aligned dimensions follow the measured points. Linear ones let LinearKind choose from where
    /// the dimension line is placed. Text height is PrintScale / 96, so 1 unit at a scale of 96.
    /// </summary>
    private CadEntity Dimension(Pt a, Pt b, Pt through, Plan plan) => new()
    {
        Kind = CadKind.Dimension, Layer = ActiveLayer, Points = [a, b, through],
        DimKind = Tool == PlanTool.DimAligned ? DimKind.Aligned : Dimensions.LinearKind(a, b, through),
        TextHeight = plan.PrintScale / 96.0,
    };

    /// <summary>The transform the points picked so far give the current modify tool, or null until
    /// they are enough.</summary>
    private CadEdit.Xform? Xform(IReadOnlyList<Pt> pts)
    {
        // Rotation is the angle of a→b from +x in degrees: a = (0,0), b = (0,5) gives 90. Scale is
        // |a→third| / |a→b|, so a reference of 2 moved to 6 gives 3; a zero reference distance
        // gives null.
        if (pts.Count < 2) return null;
        var (a, b) = (pts[0], pts[1]);
        switch (Tool)
        {
            case PlanTool.MoveTool or PlanTool.CopyTool: return CadEdit.Xform.Move(b - a);
            case PlanTool.RotateTool: return CadEdit.Xform.Rotate(a, Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI);
            case PlanTool.MirrorTool: return CadEdit.Xform.Mirror(a, b);
            case PlanTool.ScaleTool when pts.Count >= 3:
                double from = Pt.Distance(a, b);
                return from < 1e-9 ? null : CadEdit.Xform.Scale(a, Pt.Distance(a, pts[2]) / from);
            default: return null;
        }
    }

    /// <summary>
    /// Shapes on locked layers are left out. Both branches are wrapped in one host change and end
    /// by telling the host the selection changed.
    /// </summary>
    private void TransformSelection(Plan plan, IPlanHost host, CadEdit.Xform m, bool copy)
    {
        var locked = Locked;
        var shapes = plan.Entities.Where(e => Selected.Contains(e.Id) && !locked.Contains(e.Layer)).ToList();
        host.BeginChange();
        if (copy)
        {
            // Copies are new shapes with their groups kept together; pins stand for one real door
            // or device each, so they are not copied.
            var copies = CadEdit.Copy(shapes, m, !plan.IsDetailSheet);
            // Copies go at the end of the list, drawn on top, and become the new selection.
            plan.Entities = [.. plan.Entities, .. copies];
            Selected.Clear();
            foreach (var c in copies) Selected.Add(c.Id);
        }
        else
        {
            var moved = shapes.ToDictionary(e => e.Id, e => CadEdit.Transformed(e, m));
            // Transformed shapes replace the originals at the same positions, so drawing order is
            // kept. Selected pins are changed in place.
            plan.Entities = plan.Entities.Select(e => moved.TryGetValue(e.Id, out var n) ? n : e).ToList();
            foreach (var pin in Pins.Where(p => Selected.Contains(p.Id)).ToList()) CadEdit.Transform(pin, m);
        }
        host.EndChange();
        host.SelectionChanged();
    }

    private void Cut(Plan plan, Pt p)
    {
        // A pin hit does not match any shape, so it gets this message too.
        if (Host is not { } host || HitAt(p) is not { } id || plan.Entities.FirstOrDefault(e => e.Id == id) is not { } shape)
        { Host?.Status("Click on a line, polyline or rectangle."); return; }
        var edges = CadEdit.Edges.From(plan.Entities.Where(e => !Hidden.Contains(e.Layer)), e => e.Id == id);
        if (Tool == PlanTool.TrimTool)
        {
            var pieces = CadEdit.Trim(shape, p, edges);
            if (pieces is null) { host.Status("Only lines, polylines and rectangles can be trimmed."); return; }
            host.BeginChange();
            // The pieces take the trimmed shape's place in the list, keeping drawing order, and
            // the cut shape's id leaves the selection.
            int at = plan.Entities.IndexOf(shape);
            var list = plan.Entities.ToList(); list.RemoveAt(at); list.InsertRange(at, pieces);
            plan.Entities = list;
            Selected.Remove(id);
            host.EndChange();
        }
        else
        {
            if (CadEdit.Extend(shape, p, edges) is not { } longer) { host.Status("Nothing in the way to extend to."); return; }
            host.BeginChange();
            // The lengthened shape replaces the original in place.
            plan.Entities = plan.Entities.Select(e => e.Id == id ? longer : e).ToList();
            host.EndChange();
        }
        InvalidateVisual();
    }

    private void OffsetTo(Plan plan, Pt side)
    {
        // The target is cleared first, so even a failed offset sends the next click back to
        // picking a shape.
        var shape = plan.Entities.FirstOrDefault(e => e.Id == _target);
        _target = null;
        if (Host is not { } host || shape is null) return;
        // With no typed distance, the offset runs through the clicked point.
        double distance = _typedDistance ?? PlanOps.Distance(side, shape);
        if (CadEdit.Offset(shape, distance, side) is not { } copy) { host.Status("That shape can't be offset that far."); Prompt(); return; }
        host.BeginChange();
        plan.Entities = [.. plan.Entities, copy];
        host.EndChange();
        Prompt();
        InvalidateVisual();
    }

    /// <summary>Ends a polyline or cloud in progress with the points it has.</summary>
    private void Finish(bool closed = false)
    {
        // Fewer than two points add nothing. A cloud always goes on the Markup layer and is always
        // closed.
        if (Host is { } host && _pts.Count >= 2 && Tool is PlanTool.Polyline or PlanTool.Cloud)
        {
            bool cloud = Tool == PlanTool.Cloud;
            host.AddEntity(new CadEntity
            {
                Kind = cloud ? CadKind.Cloud : CadKind.Polyline, Layer = cloud ? PlanLayer.Markup : ActiveLayer,
                Points = _pts.ToList(), Closed = closed || cloud,
            });
        }
        // Clears points for every tool, so Enter and right-click also drop a half-made shape from
        // other tools.
        _pts.Clear();
        Prompt();
        InvalidateVisual();
    }

    /// <summary>
    /// A point typed on the command line, as a click: "x,y" on the plan, "@dx,dy" or
    /// "@distance&lt;angle" from the last point, or a bare distance ("12'6") along the
    /// pointer's direction from the last point. Offset takes a bare distance as its offset.
    /// False when the text is none of these or the tool takes no points.
    /// </summary>
    public bool ApplyTypedPoint(string text)
    {
        // Spaces are removed first, so "@ 5 < 90" parses like "@5<90". Numbers are read with the
        // invariant culture.
        if (Tool == PlanTool.Select || Plan is null) return false;
        var t = text.Trim().Replace(" ", "");
        var inv = CultureInfo.InvariantCulture;
        Pt? point = null;
        var polar = Regex.Match(t, @"^@(.+)<(-?\d+(?:\.\d+)?)$");
        var pair = Regex.Match(t, @"^(@?)(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?)$");
        // The polar form needs a last point. Its length goes through ParseFeet and its angle is in
        // degrees counter-clockwise from +x. If ParseFeet reads "5" as 5, "@5<90" from (10,0)
        // gives about (10,5).
        if (polar.Success && _pts.Count > 0 && PlanOps.ParseFeet(polar.Groups[1].Value) is { } length)
        {
            double angle = double.Parse(polar.Groups[2].Value, inv) * Math.PI / 180;
            point = _pts[^1] + new Pt(length * Math.Cos(angle), length * Math.Sin(angle));
        }
        else if (pair.Success)
        {
            var v = new Pt(double.Parse(pair.Groups[2].Value, inv), double.Parse(pair.Groups[3].Value, inv));
            // "@dx,dy" is relative and needs a last point; a plain "x,y" is absolute.
            if (pair.Groups[1].Value == "@") { if (_pts.Count == 0) return false; point = _pts[^1] + v; }
            else point = v;
        }
        else if (PlanOps.ParseFeet(t) is { } distance)
        {
            // For Offset, a bare distance is stored and the next click picks the shape.
            if (Tool == PlanTool.OffsetTool) { _typedDistance = distance; Host?.Status("Offset " + PlanOps.FeetInches(distance) + ": click the shape."); return true; }
            if (_pts.Count == 0) return false;
            // The distance runs from the last point toward the cursor: from (0,0) with the cursor
            // at (3,4), a distance of 10 gives (6,8). Ortho squares the direction, and a zero
            // direction falls back to +x.
            var dir = CursorWorld - _pts[^1];
            if (OrthoOn) dir = PlanOps.Ortho(new Pt(0, 0), dir);
            if (dir.Length < 1e-9) dir = new Pt(1, 0);
            point = _pts[^1] + dir * (distance / dir.Length);
        }
        if (point is not { } p) return false;
        // The typed point then goes through the same path as a click.
        Click(p, false);
        return true;
    }

    // ── Keys ────────────────────────────────────────────────────────────

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Host is not { } host) return;
        // Meta counts as Ctrl, so Cmd shortcuts work on macOS.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // Every key is marked handled, and the default case clears the flag again so other keys
        // reach the rest of the window.
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Escape:
                // Esc drops the shape in progress first, then the selection and the tool.
                if (_pts.Count > 0 || _target is not null) { _pts.Clear(); _target = null; Prompt(); }
                else
                {
                    if (Selected.Count > 0) { Selected.Clear(); host.SelectionChanged(); }
                    // Going through the Tool setter also clears points and tells the host.
                    Tool = PlanTool.Select;
                    host.Status("");
                }
                break;
            // Finish only adds a shape for Polyline or Cloud; for other tools it just drops their
            // points.
            case Key.Enter: Finish(); break;
            case Key.Delete: host.DeleteSelected(); break;
            case Key.Z when ctrl: host.Undo(); break;
            case Key.Y when ctrl: host.Redo(); break;
            case Key.C when ctrl: host.CopySelection(); break;
            case Key.V when ctrl: host.Paste(CursorWorld); break;
            case Key.F8: OrthoOn = !OrthoOn; host.TogglesChanged(); break;
            case Key.F3: SnapOn = !SnapOn; host.TogglesChanged(); break;
            default: e.Handled = false; return;
        }
        // Any handled key redraws, since toggles and edits can change what is shown.
        InvalidateVisual();
    }

    /// <summary>Typing over the canvas goes to the command line, which takes the focus.</summary>
    protected override void OnTextInput(TextInputEventArgs e)
    {
        // Control characters such as Enter or Esc are not passed on; they arrive as key presses.
        base.OnTextInput(e);
        if (Host is null || string.IsNullOrEmpty(e.Text) || e.Text.Any(char.IsControl)) return;
        Host.TypeText(e.Text);
        e.Handled = true;
    }
}
