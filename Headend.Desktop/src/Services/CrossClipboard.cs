using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Headend.Desktop.Services;

/// <summary>
/// What's on the clipboard, trying harder than Avalonia's picture support.
///
/// On Windows a drawing is almost always a Windows Metafile (EMF), which .NET can't read — it
/// throws "GDI+ generic error". When there's no metafile we take the file it came from, and
/// failing that a bitmap.
/// This runs on the UI thread because the clipboard requires it.
/// </summary>
public static class CrossClipboard
{
    public sealed record Copied(byte[]? Emf, string? FilePath, byte[]? Png);

    /// <summary>Reads the clipboard into something we can use, or null if it holds no picture.</summary>
    public static async Task<Copied?> ReadAsync(Control? anyControl)
    {
        // Without a control there's no top level, so no clipboard and a null result.
        var top = anyControl is null ? null : TopLevel.GetTopLevel(anyControl);
        var clip = top?.Clipboard;
        if (clip is null) return null;

        try
        {
            // Order of preference: metafile bytes, then a copied file that exists on disk, then a
            // bitmap converted to PNG.
            var formats = await clip.GetDataFormatsAsync();

            // A Windows Metafile, whatever it's called.
            foreach (var f in formats)
            {
                var id = f.Identifier ?? "";
                // Any format whose name contains "emf", in any case, counts as a metafile.
                if (!id.Contains("emf", StringComparison.OrdinalIgnoreCase)) continue;
                var bytes = await clip.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat(id));
                // Byte arrays of 88 bytes or fewer are skipped, and the next format is tried.
                if (bytes is { Length: > 88 })
                    return new Copied(bytes, null, null);
            }

            var files = await clip.TryGetFilesAsync();
            if (files is not null)
                foreach (var item in files)
                {
                    var path = item.TryGetLocalPath();
                    // Only the first item that is a local, existing file is returned.
                    if (path is not null && File.Exists(path))
                        return new Copied(null, path, null);
                }

            // A DIB / bitmap — Avalonia's reader copes with these.
            var bitmap = await clip.TryGetBitmapAsync();
            if (bitmap is not null)
            {
                using var ms = new MemoryStream();
                // Re-encoded as PNG, so callers get one raster format.
                bitmap.Save(ms);
                return new Copied(null, null, ms.ToArray());
            }
        }
        catch (Exception)
        {
            /* clipboard access fails sometimes; treat as empty */
        }

        return null;
    }
}
