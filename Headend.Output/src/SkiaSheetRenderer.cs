using Headend.Core.Drawing;
using SkiaSharp;

namespace Headend.Output;

/// <summary>
/// Draws a <see cref="Sheet"/> through SkiaSharp: onto any canvas (screen previews, the plotter)
/// and as a vector PDF with one page per sheet at the sheet's own size. Sheet y grows upward from
/// the bottom edge; the canvas origin is the sheet's top-left corner.
/// </summary>
public static class SkiaSheetRenderer
{
    private static readonly SKTypeface Regular = SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
    private static readonly SKTypeface Bold = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? Regular;

    /// <summary>Draw <paramref name="s"/> at <paramref name="scale"/> canvas units per sheet inch.
    /// <paramref name="blackOnly"/> prints strokes and text black and fills in grey.</summary>
    public static void Draw(SKCanvas canvas, Sheet s, float scale, bool blackOnly)
    {
        SKPoint P(double x, double y) => new((float)(x * scale), (float)((s.Height - y) * scale));
        SKColor Ink(Shape shape) => blackOnly ? SKColors.Black : Parse(shape.Color) ?? SKColors.Black;
        SKColor Fill(string? hex, SKColor fallback)
        {
            var c = Parse(hex) ?? fallback;
            if (!blackOnly) return c;
            var grey = (byte)(0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue);
            return new SKColor(grey, grey, grey, c.Alpha);
        }

        var pictures = new Dictionary<string, SKBitmap?>();
        try
        {
            foreach (var shape in s.Shapes)
                switch (shape)
                {
                    case LineShape l:
                        using (var pen = Stroke(l.Weight, shape, Ink(shape), scale))
                            canvas.DrawLine(P(l.X1, l.Y1), P(l.X2, l.Y2), pen);
                        break;
                    case RectShape r:
                    {
                        var (a, b) = (P(r.X, r.Y + r.H), P(r.X + r.W, r.Y));
                        var rect = new SKRect(a.X, a.Y, b.X, b.Y).Standardized;
                        // A filled rectangle takes its own fill colour, else the light table grey.
                        if (r.Fill)
                            using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Fill(shape.FillColor, new SKColor(242, 244, 247)) })
                                canvas.DrawRect(rect, fill);
                        using (var pen = Stroke(r.Weight, shape, Ink(shape), scale))
                            canvas.DrawRect(rect, pen);
                        break;
                    }
                    case CircleShape c:
                        using (var pen = Stroke(c.Weight, shape, Ink(shape), scale))
                            canvas.DrawCircle(P(c.X, c.Y), (float)(c.R * scale), pen);
                        break;
                    case PolylineShape poly when poly.Points.Count > 1:
                    {
                        using var path = new SKPath();
                        path.MoveTo(P(poly.Points[0].X, poly.Points[0].Y));
                        foreach (var (x, y) in poly.Points.Skip(1)) path.LineTo(P(x, y));
                        if (poly.Closed) path.Close();
                        bool filled = poly.Closed && Parse(shape.FillColor) is not null;
                        if (filled)
                            using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Fill(shape.FillColor, SKColors.Black) })
                                canvas.DrawPath(path, fill);
                        // A filled shape with no weight (a QR module run) gets no outline.
                        if (!filled || poly.Weight > 0)
                            using (var pen = Stroke(poly.Weight, shape, Ink(shape), scale))
                                canvas.DrawPath(path, pen);
                        break;
                    }
                    case ImageShape i:
                    {
                        if (!pictures.TryGetValue(i.Path, out var picture))
                            pictures[i.Path] = picture = File.Exists(i.Path) ? SKBitmap.Decode(i.Path) : null;
                        if (picture is null) break;
                        var (a, b) = (P(i.X, i.Y + i.H), P(i.X + i.W, i.Y));
                        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High,
                            Color = SKColors.White.WithAlpha((byte)(Math.Clamp(i.Opacity, 0, 1) * 255)) };
                        canvas.DrawBitmap(picture, new SKRect(a.X, a.Y, b.X, b.Y).Standardized, paint);
                        break;
                    }
                    case TextShape t when t.Text.Length > 0:
                    {
                        // The 1.38 factor makes the capitals about t.Height tall, as on screen.
                        using var paint = new SKPaint { IsAntialias = true, Color = Ink(shape), Typeface = t.Bold ? Bold : Regular,
                            TextSize = (float)(t.Height * scale * 1.38) };
                        var at = P(t.X, t.Y);
                        float width = paint.MeasureText(t.Text);
                        float dx = t.H switch { HAlign.Center => -width / 2, HAlign.Right => -width, _ => 0 };
                        // Canvas y grows downward, so Middle and Top move the baseline down from the anchor.
                        float dy = t.V switch { VAlign.Middle => (float)(t.Height * scale / 2), VAlign.Top => (float)(t.Height * scale), _ => 0 };
                        canvas.Save();
                        canvas.Translate(at.X, at.Y);
                        // Sheet angles turn counter-clockwise; the canvas's y is flipped.
                        if (t.Rotation != 0) canvas.RotateDegrees((float)-t.Rotation);
                        canvas.DrawText(t.Text, dx, dy, paint);
                        canvas.Restore();
                        break;
                    }
                }
        }
        finally
        {
            foreach (var picture in pictures.Values) picture?.Dispose();
        }
    }

    /// <summary>One PDF, one page per sheet, each page the sheet's size (72 points per inch).</summary>
    public static void WritePdf(IEnumerable<Sheet> sheets, string path, string title, string author)
    {
        using var stream = File.Create(path);
        using var doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = title, Author = author, Creator = "Headend", Producer = "Headend", RasterDpi = 300, EncodingQuality = 100 });
        foreach (var s in sheets)
        {
            var canvas = doc.BeginPage((float)(s.Width * 72), (float)(s.Height * 72));
            Draw(canvas, s, 72, false);
            doc.EndPage();
        }
        doc.Close();
    }

    /// <summary>Only #RRGGBB is a colour; anything else is null and the caller's default applies.</summary>
    private static SKColor? Parse(string? hex) =>
        hex is { Length: 7 } && SKColor.TryParse(hex, out var c) ? c : null;

    private static SKPaint Stroke(double weight, Shape shape, SKColor color, float scale) => new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        Color = color,
        StrokeWidth = (float)(weight * scale),
        StrokeCap = SKStrokeCap.Square,
        PathEffect = shape.Dash is { Length: > 1 } d ? SKPathEffect.CreateDash([.. d.Select(x => (float)(x * scale))], 0) : null,
    };
}
