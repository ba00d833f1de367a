/*
 * Draws a Sheet's shapes into the control, mapping sheet units to pixels through one scale and a
 * pan offset, with the sheet's y axis flipped to point up. Fit chooses that scale and pan for the
 * whole sheet or for a one-off FocusArea. Render skips shapes that fall outside the control,
 * caches decoded pictures by path, and boxes text that Names matches to Highlight. Pointer
 * handlers track each pressed pointer by id to pan with one and pinch with two, while the wheel
 * zooms about the pointer, both zooms going through ZoomAt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Headend.Core.Drawing;
using Headend.Core.Plans;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;


namespace Headend.UI.Controls;

/// <summary>
/// Paints a drawing sheet: lines, rectangles, circles, polylines, pictures and text, with the highlighted tag
/// boxed. One finger pans, two fingers pinch to zoom, and the wheel zooms about the pointer.
/// </summary>
public sealed class SheetCanvas : Control
{
    public string Highlight { get; set; } = string.Empty;
    /// <summary>
    /// _scale is pixels per sheet unit and _pan is the screen position of the sheet's top-left
    /// corner; the pinch fields hold the last two-finger distance and midpoint.
    /// </summary>
    private double _scale = 40, _pinchDistance; private Point _pan, _pinchMid;
    /// <summary>
    /// _images caches decoded pictures by path, including null for ones that failed, and is cleared
    /// whenever a new sheet is set.
    /// </summary>
    private Sheet? _sheet; private readonly Dictionary<int, Point> _fingers = new(); private readonly Dictionary<string, Bitmap?> _images = new();
    private static readonly Typeface Regular = new("Arial, Roboto, sans-serif"), Bold = new("Arial, Roboto, sans-serif", weight: FontWeight.Bold);
    private bool _fitted;

    public SheetCanvas() { ClipToBounds = true; }
    /// <summary>
    /// If the control has no size yet, Fit returns early here and OnSizeChanged fits later.
    /// </summary>
    public Sheet? Sheet { get => _sheet; set { _sheet = value; _fitted = false; _images.Clear(); Fit(); InvalidateVisual(); } }
    /// <summary>An area of the sheet (x, y, width, height) the next fit zooms to instead of the whole sheet;
    /// it is used once and then cleared.</summary>
    public (double X, double Y, double W, double H)? FocusArea { get; set; }
    /// <summary>Back to the whole sheet; a pan or zoom aimed at a far corner otherwise stays there.</summary>
    public void ZoomAll() { _fitted = false; Fit(); InvalidateVisual(); }
    /// <summary>
    /// Refits on resize only until a fit has succeeded or the user has panned or zoomed, both of
    /// which set _fitted.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e) { base.OnSizeChanged(e); if (!_fitted) Fit(); }
    private void Fit()
    {
        // Leaving _fitted false here lets the next size change retry the fit.
        if (_sheet is null || Bounds.Width < 10) return;
        if (FocusArea is (var x, var y, var w, var h))
        {
            // The area fills 80% of the tighter dimension, with sizes under .5 treated as .5; an
            // 800x600 control and a 10x5 area give min(80, 120) * .8 = 64 pixels per unit.
            _scale = Math.Min(Bounds.Width / Math.Max(.5, w), Bounds.Height / Math.Max(.5, h)) * .8;
            // Centers the area's middle, flipping its y because sheet y grows upward.
            _pan = new Point(Bounds.Width / 2 - (x + w / 2) * _scale, Bounds.Height / 2 - (_sheet.Height - y - h / 2) * _scale);
            // Clearing it makes the focus apply to this fit only, so a later refit shows the whole
            // sheet.
            FocusArea = null;
        }
        else { _scale = Math.Min((Bounds.Width - 16) / _sheet.Width, (Bounds.Height - 16) / _sheet.Height); _pan = new((Bounds.Width - _sheet.Width * _scale) / 2, (Bounds.Height - _sheet.Height * _scale) / 2); }
        _fitted = true;
    }

    public override void Render(DrawingContext ctx)
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        ctx.FillRectangle(new SolidColorBrush(dark ? Color.FromRgb(42, 47, 54) : Color.FromRgb(233, 236, 240)), new Rect(Bounds.Size));
        // With no sheet only the background is painted.
        if (_sheet is not { } s) return;
        var page = new Rect(_pan.X, _pan.Y, s.Width * _scale, s.Height * _scale);
        ctx.FillRectangle(Brushes.White, page);
        // Shapes are tested against the control grown by 20 pixels, so strokes just off the edge
        // still draw.
        var view = new Rect(Bounds.Size).Inflate(20);
        string tag = Highlight.Trim();
        foreach (var shape in s.Shapes)
        {
            // A color that Parse rejects falls back to black.
            var pen = new Pen(new SolidColorBrush(Parse(shape.Color) ?? Colors.Black));
            switch (shape)
            {
                case LineShape l:
                    {
                        var a = Screen(l.X1, l.Y1); var b = Screen(l.X2, l.Y2);
                        // Normalize makes the box valid whichever way the line runs, and
                        // Inflate(2) gives a horizontal or vertical line, whose box has no width
                        // or height, some area to test.
                        if (view.Intersects(new Rect(a, b).Normalize().Inflate(2))) ctx.DrawLine(Stroke(l.Weight, shape, pen), a, b);
                        break;
                    }
                case RectShape r:
                    {
                        // With y pointing up, r.Y + r.H is the top edge, which maps to the smaller
                        // screen y; Normalize also covers negative sizes.
                        var rect = new Rect(Screen(r.X, r.Y + r.H), Screen(r.X + r.W, r.Y)).Normalize();
                        if (view.Intersects(rect)) ctx.DrawRectangle(r.Fill ? new SolidColorBrush(Color.FromRgb(242, 244, 247)) : null, Stroke(r.Weight, shape, pen), rect);
                        break;
                    }
                case CircleShape c:
                    {
                        var o = Screen(c.X, c.Y); double rr = c.R * _scale;
                        if (view.Intersects(new Rect(o.X - rr, o.Y - rr, rr * 2, rr * 2))) ctx.DrawEllipse(null, Stroke(c.Weight, shape, pen), o, rr, rr);
                        break;
                    }
                case PolylineShape poly:
                    {
                        if (poly.Points.Count > 1)
                        {
                            var g = new StreamGeometry();
                            using (var gc = g.Open())
                            {
                                // The figure is filled only when it is closed and has a fill
                                // color; a single-point polyline draws nothing.
                                gc.BeginFigure(Screen(poly.Points[0].X, poly.Points[0].Y), poly.Closed && shape.FillColor is not null);
                                foreach (var p in poly.Points.Skip(1)) gc.LineTo(Screen(p.X, p.Y));
                                gc.EndFigure(poly.Closed);
                            }
                            ctx.DrawGeometry(poly.Closed && Parse(shape.FillColor) is { } f ? new SolidColorBrush(f) : null, Stroke(poly.Weight, shape, pen), g);
                        }
                        break;
                    }
                case ImageShape i:
                    {
                        var rect = new Rect(Screen(i.X, i.Y + i.H), Screen(i.X + i.W, i.Y)).Normalize();
                        // Pictures off screen are never loaded, and one that cannot be loaded is
                        // skipped.
                        if (!view.Intersects(rect) || Picture(i.Path) is not { } image) break;
                        using (ctx.PushOpacity(i.Opacity)) ctx.DrawImage(image, rect);
                        break;
                    }
                case TextShape t:
                    {
                        if (t.Text.Length == 0) break;
                        // Font size follows the text height in sheet units times the zoom; text
                        // under 1.5 pixels is skipped.
                        double fontSize = t.Height * _scale * 1.38;
                        if (fontSize < 1.5) break;
                        var at = Screen(t.X, t.Y);
                        // The anchor gets a margin of font size times character count, a rough
                        // bound on how far the text can reach in any direction.
                        if (!view.Inflate(fontSize * t.Text.Length).Contains(at)) break;
                        var ft = new FormattedText(t.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, t.Bold ? Bold : Regular, fontSize, pen.Brush);
                        double left = t.H switch { HAlign.Center => at.X - ft.Width / 2, HAlign.Right => at.X - ft.Width, _ => at.X };
                        // For Bottom the baseline sits on the anchor; Middle and Top move the
                        // baseline down by half or all of the text height so the anchor lands at
                        // the text's middle or top.
                        double top = t.V switch { VAlign.Middle => at.Y + t.Height * _scale / 2, VAlign.Top => at.Y + t.Height * _scale, _ => at.Y };
                        // Subtracting Baseline turns the baseline position into the top-left
                        // origin DrawText expects.
                        var origin = new Point(left, top - ft.Baseline);
                        // Rotation turns about the anchor, and the angle is negated because screen
                        // y points down, so positive degrees turn counterclockwise on the page.
                        if (t.Rotation != 0) using (ctx.PushTransform(Matrix.CreateTranslation(-at.X, -at.Y) * Matrix.CreateRotation(-t.Rotation * Math.PI / 180) * Matrix.CreateTranslation(at.X, at.Y)))
                            ctx.DrawText(ft, origin);
                        else ctx.DrawText(ft, origin);
                        if (tag.Length > 0 && Names(t.Text, tag)) ctx.DrawRectangle(null, new Pen(Brushes.OrangeRed, 2.5), new Rect(origin.X - 4, origin.Y - 4, ft.Width + 8, ft.Height + 8), 4, 4);
                        break;
                    }
            }
        }
    }

    /// <summary>A filter tag names a door whether the detail says "101" or "Door 101", so either counts, as do a
    /// tag's own keyed rows like "101 SCR".</summary>
    public static bool Names(string text, string tag)
    {
        // A blank tag matches nothing, so no box is drawn.
        tag = tag.Trim(); if (tag.Length == 0) return false;
        text = text.Trim();
        // Case and surrounding spaces are ignored: tag "101" matches "101", "door 101" and "101
        // SCR", but not "1010" or "Door 1010".
        return text.Equals(tag, StringComparison.OrdinalIgnoreCase) || text.Equals("Door " + tag, StringComparison.OrdinalIgnoreCase)
            || text.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase);
    }

    private static Color? Parse(string? hex)
        => hex is { Length: 7 } && Color.TryParse(hex, out var c) ? c : null;

    /// <summary>
    /// With sheet height 24, scale 10 and pan (0, 0), sheet point (1, 24) lands at pixel (10, 0),
    /// the top edge.
    /// </summary>
    private Point Screen(double x, double y) => new(_pan.X + x * _scale, _pan.Y + (_sheet!.Height - y) * _scale);
    /// <summary>
    /// Strokes never get thinner than .6 pixels, so hairline weights stay visible when zoomed out.
    /// </summary>
    private double Pixels(double inches) => Math.Max(.6, inches * _scale);
    private Pen Stroke(double weight, in Shape shape, in Pen pen)
    {
        double w = Pixels(weight);
        // Dash lengths are in sheet units; each becomes pixels, at least .5, and is divided by the
        // pen width because DashStyle lengths are multiples of stroke thickness. A one-element
        // Dash draws solid.
        return new Pen(pen.Brush, w, shape.Dash is { Length: > 1 } d ? new DashStyle(d.Select(x => Math.Max(.5, x * _scale) / w), 0) : null, PenLineCap.Square);
    }
    private Bitmap? Picture(string path)
    {
        // A cached null marks an earlier failure, so a missing or unreadable file is not retried
        // every frame.
        if (_images.TryGetValue(path, out var cached)) return cached;
        Bitmap? bitmap = null;
        // Decoding to a 2048-pixel width caps the bitmap's size however large the file is.
        try { if (File.Exists(path)) { using var stream = File.OpenRead(path); bitmap = Bitmap.DecodeToWidth(stream, 2048); } }
        catch (Exception e) when (e is IOException or ArgumentException or NotSupportedException) { bitmap = null; }
        _images[path] = bitmap; return bitmap;
    }


    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Capture keeps moves arriving after the pointer leaves the control.
        _fingers[e.Pointer.Id] = e.GetPosition(this);
        e.Pointer.Capture(this);
        // When a second pointer lands, the first two positions set the pinch baseline; distance is
        // at least 1 so later ratios never divide by zero.
        if (_fingers.Count >= 2)
        {
            var pair = _fingers.Values.Take(2).ToArray();
            _pinchDistance = Math.Max(1, Distance(pair[0], pair[1])); _pinchMid = Mid(pair[0], pair[1]);
        }
        e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        // Moves from pointers never pressed here, such as a hovering mouse, are ignored.
        if (!_fingers.TryGetValue(e.Pointer.Id, out var before)) return;
        var now = e.GetPosition(this);
        _fingers[e.Pointer.Id] = now;
        if (_fingers.Count == 1) _pan = new Point(_pan.X + now.X - before.X, _pan.Y + now.Y - before.Y);
        else
        {
            var pair = _fingers.Values.Take(2).ToArray();
            double distance = Math.Max(1, Distance(pair[0], pair[1])); var mid = Mid(pair[0], pair[1]);
            // Zooms about the previous midpoint by the change in finger distance, then shifts by
            // how far the midpoint moved; storing both as the new baseline makes each move apply
            // only its own step.
            ZoomAt(_pinchMid, distance / _pinchDistance);
            _pan = new Point(_pan.X + mid.X - _pinchMid.X, _pan.Y + mid.Y - _pinchMid.Y);
            _pinchDistance = distance; _pinchMid = mid;
        }
        // Marking the view fitted stops a resize from discarding the user's pan and zoom.
        _fitted = true;
        InvalidateVisual();
        e.Handled = true;
    }
    /// <summary>
    /// Lifting one finger of a pinch leaves the other to pan from its own last position.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { _fingers.Remove(e.Pointer.Id); e.Pointer.Capture(null); }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { base.OnPointerCaptureLost(e); _fingers.Remove(e.Pointer.Id); }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Each wheel event zooms by a fixed 1.2, in for a positive delta and out otherwise,
        // whatever the delta's size.
        ZoomAt(e.GetPosition(this), e.Delta.Y > 0 ? 1.2 : 1 / 1.2);
        _fitted = true;
        InvalidateVisual();
        e.Handled = true;
    }
    private void ZoomAt(Point at, double k)
    {
        // k is recomputed from the clamped scale so the pan matches the zoom actually applied.
        double scale = Math.Clamp(_scale * k, 2, 2000);
        // The sheet point under at stays put: scale 40 to 48 with at.X 100 and pan.X 20 gives pan
        // 100 - 80 * 1.2 = 4, and the point 2 units in stays at 4 + 2 * 48 = 100.
        k = scale / _scale; _pan = new Point(at.X - (at.X - _pan.X) * k, at.Y - (at.Y - _pan.Y) * k); _scale = scale;
    }
    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    private static Point Mid(Point a, Point b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
}
