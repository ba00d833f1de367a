using SkiaSharp;

namespace Headend.Output;

/// <summary>Logo handling for shop drawing covers. Logos often come with empty space around
/// them, so they're cropped to their ink, kept with an alpha channel and re-encoded as PNG.</summary>
public static class LogoTools
{
    /// <summary>Crop, bound and re-encode a logo. Bounds the logo's size at
    /// <paramref name="maxSide"/> px; smaller images aren't resampled.</summary>
    public static (byte[] Png, double Aspect, int PixelsW, int PixelsH) Prepare(string path, int maxSide = 1600)
    {
        // Decode returns null for unreadable files, turned into a message for the user.
        using var src = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("That file isn't a picture Headend can read. Use PNG, JPG, BMP or WEBP.");

        var box = ContentBounds(src);
        // The crop keeps alpha, so transparent areas stay transparent in the PNG.
        using var cropped = new SKBitmap(box.Width, box.Height, isOpaque: false);
        using (var canvas = new SKCanvas(cropped))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(src, box, new SKRect(0, 0, box.Width, box.Height));
        }

        // Scale never goes above 1; a 3200 × 800 crop at the 1600 default becomes 1600 × 400.
        double scale = Math.Min(1, (double)maxSide / Math.Max(box.Width, box.Height));
        using var final = scale < 1
            ? cropped.Resize(new SKImageInfo(Math.Max(1, (int)(box.Width * scale)),
                Math.Max(1, (int)(box.Height * scale))), SKFilterQuality.Medium)
            : cropped.Copy();

        using var image = SKImage.FromBitmap(final);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return (encoded.ToArray(), (double)final.Width / final.Height, final.Width, final.Height);
    }

    /// <summary>Width-to-height ratio of the picture, or 1 if it can't be read.</summary>
    public static double Aspect(string path)
    {
        using var codec = SKCodec.Create(path);
        // Unreadable files or a zero height give 1, treated as square.
        return codec is not null && codec.Info.Height > 0 ? (double)codec.Info.Width / codec.Info.Height : 1;
    }

    /// <summary>Bounds of the pixels that aren't blank, where blank means nearly transparent or
    /// nearly white. The whole image when nothing is found.</summary>
    static SKRectI ContentBounds(SKBitmap b)
    {
        static bool Blank(SKColor p) =>
            p.Alpha < 16 || (p.Red > 245 && p.Green > 245 && p.Blue > 245);

        int x0 = b.Width, y0 = b.Height, x1 = -1, y1 = -1;
        // Large images are sampled every step pixels, so a 6000 px side checks every fourth pixel.
        int step = Math.Max(1, Math.Max(b.Width, b.Height) / 1500);
        for (int y = 0; y < b.Height; y += step)
            for (int x = 0; x < b.Width; x += step)
            {
                if (Blank(b.GetPixel(x, y))) continue;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
        // If no ink is found, the whole image is kept.
        if (x1 < 0) return new SKRectI(0, 0, b.Width, b.Height);

        // Pad is at least 2 px or 2% of the ink width; adding step covers ink between sampled
        // pixels.
        int pad = Math.Max(2, (x1 - x0) / 50);
        return new SKRectI(Math.Max(0, x0 - pad), Math.Max(0, y0 - pad),
            Math.Min(b.Width, x1 + pad + step), Math.Min(b.Height, y1 + pad + step));
    }
}
