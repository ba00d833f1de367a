using SkiaSharp;

namespace Headend.Output;

/// <summary>SkiaSharp rather than System.Drawing — the library is Windows-only on .NET.</summary>
public static class PictureTools
{
    /// <summary>One PNG out, and a transparent Sketchpad photo prints as black, so it goes onto paper.</summary>
    public static byte[] ToPng(byte[] data)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(data)) ?? throw new InvalidDataException("That picture couldn't be read.");
        // Decoded without premultiplying, so a fully transparent pixel still holds its stored colour.
        using var bmp = SKBitmap.Decode(codec, codec.Info.WithColorType(SKImageInfo.PlatformColorType)) ?? throw new InvalidDataException("That picture couldn't be read.");
        // Only a picture whose every pixel is fully transparent is made opaque; partly transparent
        // images are left as they are.
        if (bmp.ColorType is SKColorType.Rgba8888 or SKColorType.Bgra8888 &&
            bmp.Pixels.All(p => p.Alpha == 0))
        {
            var px = bmp.Pixels;
            // Keeps the stored colour and forces alpha to 255.
            for (var i = 0; i < px.Length; i++) px[i] = px[i].WithAlpha(255);
            bmp.Pixels = px;
        }
        using var img = SKImage.FromBitmap(bmp);
        using var png = img.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
