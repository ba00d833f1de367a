/*
 * Renders PDF pages to JPEG and reports page counts and image pixel sizes, using Docnet's PDFium
 * wrapper and SkiaSharp. Every PDF call here holds the shared Gate lock, so these methods never
 * use the library from two threads at once. Gate is internal, so other code in the assembly can
 * take the same lock. RenderPage opens the document twice: once at scale 1 to read the page size
 * in points, then at the computed scale to get BGRA pixels, which are flattened onto white and
 * encoded as JPEG.
 */
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using SkiaSharp;

namespace Headend.Output;

/// <summary>PDFium via Docnet, in process. No external tool.</summary>
public static class PdfRasterizer
{
    internal static readonly object Gate = new();

    public static int PageCount(string pdfPath)
    {
        lock (Gate)
        {
            using var doc = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1));
            return doc.GetPageCount();
        }
    }

    /// <summary>Renders a 1-based page to JPEG bytes; returns size and pixels per inch.</summary>
    public static (byte[] Jpeg, int Width, int Height, double Dpi) RenderPage(string pdfPath, int page, double dpi = 150,
        int maxPixels = 7000)
    {
        lock (Gate)
        {
            double w, h;
            using (var peek = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1)))
            using (var pr = peek.GetPageReader(page - 1))
                (w, h) = (pr.GetPageWidth(), pr.GetPageHeight());
            // dpi/72 turns points into pixels, capped so the longer side stays within maxPixels: a
            // 36×24" page is 2592 pt wide, so 150 dpi gives 5400 px and is kept, while 300 dpi
            // would give 10800 px and is capped to 7000/2592 ≈ 2.70.
            var scale = Math.Min(dpi / 72, maxPixels / Math.Max(w, h));

            using var doc = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(scale));
            using var pg = doc.GetPageReader(page - 1);
            var pw = pg.GetPageWidth();
            var ph = pg.GetPageHeight();
            byte[] bgra = pg.GetImage();
            // Each pixel is blended over white as c·a + 255·(1−a): a=0 becomes 255 (white), and
            // a=128 with c=0 becomes 127.
            for (var i = 0; i < bgra.Length; i += 4)      // paper is white, not transparent
            {
                var a = bgra[i + 3];
                if (a == 255) continue;
                var f = a / 255.0;
                bgra[i] = (byte)(bgra[i] * f + 255 * (1 - f));
                bgra[i + 1] = (byte)(bgra[i + 1] * f + 255 * (1 - f));
                bgra[i + 2] = (byte)(bgra[i + 2] * f + 255 * (1 - f));
                bgra[i + 3] = 255;
            }

            // Marked Opaque because the loop has set every alpha to 255.
            using var bmp = new SKBitmap(new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Opaque));
            Marshal.Copy(bgra, 0, bmp.GetPixels(), bgra.Length);
            using var img = SKImage.FromBitmap(bmp);
            using var jpg = img.Encode(SKEncodedImageFormat.Jpeg, 90);
            // The reported Dpi is scale·72, so it is lower than requested when the pixel cap
            // applied, about 194.4 in the 300 dpi example.
            return (jpg.ToArray(), pw, ph, scale * 72);
        }
    }

    /// <summary>Pixel size as the decoder reads it.</summary>
    public static (int W, int H) ImageSize(string path)
    {
        // Only the header is read through the codec, and no PDFium call is made, so Gate isn't
        // taken.
        using var c = SKCodec.Create(path) ?? throw new InvalidDataException("That file isn't an image Headend can read.");
        return (c.Info.Width, c.Info.Height);
    }
}
