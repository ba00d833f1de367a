using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Headend.Core.Plans;

namespace Headend.Desktop.Services;

/// <summary>
/// Reads a drawing off the Windows clipboard keeping its vectors as vectors.
///
/// Inventor and the desktop tools put drawings on the clipboard as an
/// enhanced metafile (EMF), a bitmap (often only inside that EMF), and plain PNG. What we want is
/// the metafile — it *is* the drawing, and it can be redrawn at any size. Reading clipboard
/// formats needs the clipboard owned by this process, so it runs on the UI thread.
/// </summary>
public static class DrawingClipboard
{
    // Remember what we copied, so a Paste can give back our own vectors rather than going
    // through a PNG (which rasterises) — but only while that copy is still the latest thing on
    // the Windows clipboard: we compare its sequence number against the one we recorded.
    private static List<CadEntity> _shapes = new();
    private static uint _copiedAt;

    public static void CopyShapes(IEnumerable<CadEntity> shapesInInches)
    {
        // Clones are stored, so later edits by the caller don't change what Paste returns.
        _shapes = shapesInInches.Select(s => s.Clone()).ToList();
        _copiedAt = SafeSequence();
    }

    /// <summary>Our own shapes, if we put some on the clipboard and nothing has replaced them since.</summary>
    public static List<CadEntity>? OwnShapes
        => _shapes.Count > 0 && (SafeSequence() == _copiedAt || !HasDrawing)
           ? _shapes.Select(s => s.Clone()).ToList()
           : null;

    // Windows bumps this every time clipboard contents change, so it tells us whether our
    // recorded copy is still what's there.
    private static uint SafeSequence()
    {
        // Off Windows, or on failure, this is 0, so a copy recorded there always still matches.
        try { return OperatingSystem.IsWindows() ? GetClipboardSequenceNumber() : 0; }
        catch (Exception) { return 0; }
    }

    private const uint CfDib = 8;
    private const uint CfEnhMetafile = 14;

    /// <summary>True if there's something we can put on a page — an enhanced metafile or a bitmap.</summary>
    public static bool HasDrawing
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try { return IsClipboardFormatAvailable(CfEnhMetafile) || IsClipboardFormatAvailable(CfDib); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>The enhanced-metafile bits from the clipboard, or null.</summary>
    public static byte[]? GetMetafile()
    {
        // The format is checked before opening, so a clipboard without it is never held open.
        if (!OperatingSystem.IsWindows() || !IsClipboardFormatAvailable(CfEnhMetafile)) return null;
        if (!Open()) return null;
        try
        {
            var h = GetClipboardData(CfEnhMetafile);
            if (h == IntPtr.Zero) return null;
            // The first call, with no buffer, returns the size; the second fills the buffer.
            var size = GetEnhMetaFileBits(h, 0, null);
            if (size == 0) return null;
            var bytes = new byte[size];
            GetEnhMetaFileBits(h, size, bytes);
            return bytes;
        }
        finally
        {
            // The clipboard is always closed once it was opened, including on the early returns.
            CloseClipboard();
        }
    }

    /// <summary>A device-independent bitmap, wrapped as a BMP file, or null.</summary>
    public static byte[]? GetPicture()
    {
        if (!OperatingSystem.IsWindows() || !IsClipboardFormatAvailable(CfDib)) return null;
        if (!Open()) return null;
        try
        {
            var h = GetClipboardData(CfDib);
            if (h == IntPtr.Zero) return null;
            var size = (int)GlobalSize(h).ToUInt64();
            var lp = GlobalLock(h);
            // Below 40 bytes there is no full info header to read the fields below.
            if (lp == IntPtr.Zero || size < 40) return null;
            try
            {
                var dib = new byte[size];
                Marshal.Copy(lp, dib, 0, size);

                // A DIB is the BITMAPINFO; to act as a BMP we add the 14-byte file header.
                var infoSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
                var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
                var compression = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16));
                var clrUsed = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32));
                // With no explicit colour count, 8 bits or fewer means a full palette, e.g. 8 bits
                // gives 256 entries of 4 bytes.
                var palette = clrUsed > 0 ? clrUsed : (bitCount <= 8 ? 1 << bitCount : 0);
                var masks = compression == 3 && infoSize == 40 ? 12 : 0; // BI_BITFIELDS adds three masks

                var bmp = new byte[14 + size];
                bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
                BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
                // Pixel data offset, e.g. 14 + 40 + 0 + 256 × 4 = 1078 for an 8-bit image.
                BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 14 + infoSize + masks + palette * 4);
                Array.Copy(dib, 0, bmp, 14, size);
                return bmp;
            }
            finally
            {
                // Unlocked before the clipboard is closed.
                GlobalUnlock(h);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static bool Open()
    {
        // The clipboard can be briefly held by another process; retry a few times.
        for (int i = 0; i < 5; i++)
        {
            if (OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(30);
        }
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("gdi32.dll")]
    private static extern uint GetEnhMetaFileBits(IntPtr emf, uint size, byte[]? buffer);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr mem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr mem);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr mem);
}
