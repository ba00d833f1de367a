using SkiaSharp;

namespace Headend.Output;

/// <summary>
/// The site's drawing set as the PDF an engineer prints for the job box. Every page carries the reduction note —
/// that one line is the reason plotted drawings retain probative value, so it isn't optional.
/// </summary>
public static class Plotter
{
    public static (double PaperWidth, double PaperHeight, double Scale, double Left, double Bottom) Layout(
        Headend.Core.Drawing.Sheet s, PlotOptions o)
    {
        // Paper is normalised to landscape first, so either order of width and height in
        // PlotOptions gives the same result.
        var pw = Math.Max(o.PaperWidth, o.PaperHeight); var ph = Math.Min(o.PaperWidth, o.PaperHeight);
        if (s.Height > s.Width) (pw, ph) = (ph, pw);                 // drawing taller than wide → plot it tall
        var scale = o.Fit switch
        {
            PlotFit.FullSize => 1.0,
            PlotFit.HalfSize => 0.5,
            _ => Math.Min((pw - 2 * o.Margin) / s.Width, (ph - 2 * o.Margin) / s.Height),
        };
        // Left and Bottom centre the scaled drawing; at full or half size they go negative when
        // the drawing is larger than the paper.
        return (pw, ph, scale, (pw - s.Width * scale) / 2, (ph - s.Height * scale) / 2);
    }

    /// <summary>The line that makes a reduced drawing's dimensions unusable as substitutes. Empty at full size.</summary>
    public static string? NoteFor(Headend.Core.Drawing.Sheet s, double scale) =>
        Math.Abs(scale - 1) < 0.01 ? null :
        $"REDUCED PRINT: {scale:0%} of the {Size(s.Width)} × {Size(s.Height)} full size sheet. Scales shown are for full size — do not measure.";

    /// <summary>
    /// Whole numbers print without a decimal, e.g. 36 but 8.5, in invariant culture so the note
    /// never shows a comma.
    /// </summary>
    private static string Size(double v) => v.ToString(v % 1 == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);

    public static void DrawPage(SKCanvas canvas, Headend.Core.Drawing.Sheet s, PlotOptions o, float pxPerInch)
    {
        var (_, ph, scale, left, bottom) = Layout(s, o);
        canvas.Save();
        // Sheet coordinates are y-up from the bottom while the canvas is y-down, so the origin
        // moves to the drawing's top edge.
        canvas.Translate((float)(left * pxPerInch), (float)((ph - bottom - s.Height * scale) * pxPerInch));
        SkiaSheetRenderer.Draw(canvas, s, (float)(scale * pxPerInch), o.BlackOnly);
        canvas.Restore();

        if (o.ReducedNote && NoteFor(s, scale) is { } note)
        {
            using var nf = new SKFont(SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default, 0.09f * pxPerInch);
            using var np = new SKPaint { IsAntialias = true, Color = SKColors.Black };
            // The note sits in the bottom margin at 35% of its height, but never closer than 0.06
            // in to the paper edge.
            canvas.DrawText(note, (float)(left * pxPerInch), (float)((ph - Math.Max(.06, bottom * .35)) * pxPerInch), nf, np);
        }
    }

    /// <summary>One PDF, one page per sheet.</summary>
    public static void WritePdf(IEnumerable<Headend.Core.Drawing.Sheet> sheets, string path, PlotOptions o,
        string title = "", string author = "")
    {
        using var stream = File.Create(path);
        using var doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = title, Author = author, Creator = "Headend", Producer = "Headend", RasterDpi = 300, EncodingQuality = 100 });
        foreach (var s in sheets)
        {
            var (pw, ph, _, _, _) = Layout(s, o);
            const float pt = 72;
            var canvas = doc.BeginPage((float)(pw * pt), (float)(ph * pt));
            // Paper size comes from Layout per sheet, so a set can mix portrait and landscape
            // pages.
            DrawPage(canvas, s, o, pt);                              // 72 px per inch == points, so 1 unit = 1 pt
            doc.EndPage();
        }
        doc.Close();
    }

    /// <summary>One page as a PNG, for sheets that aren't PDFs.</summary>
    public static byte[] RenderPng(Headend.Core.Drawing.Sheet s, PlotOptions o, float dpi)
    {
        var (pw, ph, _, _, _) = Layout(s, o);
        // Rounded up so the image covers the whole paper, e.g. 17 in at 150 dpi is 2550 px.
        using var bmp = new SKBitmap((int)Math.Ceiling(pw * dpi), (int)Math.Ceiling(ph * dpi));
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(SKColors.White);
            DrawPage(canvas, s, o, dpi);
        }
        using var img = SKImage.FromBitmap(bmp);
        using var png = img.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
