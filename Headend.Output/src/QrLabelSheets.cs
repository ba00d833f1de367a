/*
 * Turns QR labels into drawing sheets: one 2×1" sheet per label, or letter pages holding 30 labels
 * each. Each label gets a QR code on the left and up to four lines of fitted text to its right.
 * Code covers the dark modules with filled rectangles, first as horizontal runs and then as
 * vertical runs longer than one module, so it needs fewer shapes than one per module. Coordinates
 * are inches with y increasing upward, which is why Seg flips the matrix rows.
 */
using QRCoder;
using Headend.Core.Drawing;
using Headend.Core.Jobs;

namespace Headend.Output;

public enum LabelStock { Avery5160, Printer2x1 }

/// <summary>What prints where: the QR on its own, enough words beside it that the wall still says something without a scanner.</summary>
public static class QrLabelSheets
{
    public static string StockText(LabelStock s) => s switch
    {
        LabelStock.Avery5160 => "Avery 5160 / 8160 sheets (30 per page)",
        _ => "Label printer, 2\" × 1\" (one per label)",
    };

    public static List<Sheet> Build(IReadOnlyList<QrLabel> labels, LabelStock stock)
    {
        var sheets = new List<Sheet>();
        if (stock == LabelStock.Printer2x1)
        {
            foreach (var (l, i) in labels.Select((x, i) => (x, i)))
            {
                var s = new Sheet { Key = $"qr:{i}", Title = l.Tag, Width = 2, Height = 1 };
                Draw(s, l, 0, 0, 2, 1);
                sheets.Add(s);
            }
            return sheets;
        }

        // Avery 5160: 3 × 10, 2⅝" × 1", letter, 3⁄16" left and ½" top margins, ⅛" gap.
        for (var page = 0; page * 30 < labels.Count; page++)
        {
            // There are ceil(count/30) pages, so 31 labels give two pages with a single label on
            // the second, and an empty list returns no sheets.
            var s = new Sheet { Key = $"qr-page:{page}", Title = $"Labels {page + 1}", Width = 8.5, Height = 11 };
            foreach (var (l, i) in labels.Skip(page * 30).Take(30).Select((x, i) => (x, i)))
            {
                var col = i % 3; var row = i / 3;
                // Pitch is 2.75" across (2.625" label plus ⅛" gap) and 1" down, and row 0's top
                // edge sits at 10.5, ½" below the top. For i=7: col 1, row 2, so x=2.9375 and
                // bottom y=7.5.
                Draw(s, l, 0.1875 + col * 2.75, 10.5 - (row + 1) * 1.0, 2.625, 1.0);
            }
            sheets.Add(s);
        }
        return sheets;
    }

    private static void Draw(Sheet s, QrLabel l, double x, double y, double w, double h)
    {
        // The QR square leaves 0.08" above and below, so a 1" label gets a 0.84" code.
        var qr = h - 0.16;
        Code(s, l.Payload, x + 0.08, y + 0.08, qr);
        var tx = x + 0.08 + qr + 0.08;
        // For a 2.625" label, tx = x+1.0, which leaves wTx = 1.565" of text width before the 0.06"
        // right margin.
        var wTx = x + w - 0.06 - tx;
        s.Text(tx, y + h - 0.3, TitleBlock.Fit(l.Tag, wTx, 0.16, true), 0.16, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
        s.Text(tx, y + h - 0.5, TitleBlock.Fit(l.What, wTx, 0.085, false), 0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
        s.Text(tx, y + h - 0.66, TitleBlock.Fit(l.Where, wTx, 0.085, false), 0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
        s.Text(tx, y + 0.1, TitleBlock.Fit(l.Job, wTx, 0.07, false), 0.07, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
    }

    private static void Code(Sheet s, string text, double x, double y, double size)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        var m = data.ModuleMatrix;                                 // true = black, [row][col], row 0 at top
        var n = m.Count;
        // cell is the module pitch: a 0.84" code with n=25 gives 0.0336" per module.
        var cell = size / n;
        // Runs of dark modules, across then down.
        for (var r = 0; r < n; r++)
            for (var c = 0; c < n;)
            {
                // This pass covers every dark module, including isolated ones.
                if (!m[r][c]) { c++; continue; }
                var c0 = c;
                while (c < n && m[r][c]) c++;
                Seg(r, c0, r + 1, c, x, y, size, cell, s);
            }
        for (var c = 0; c < n; c++)
            for (var r = 0; r < n;)
            {
                if (!m[r][c]) { r++; continue; }
                var r0 = r;
                while (r < n && m[r][c]) r++;
                // Single-module vertical runs are skipped because the horizontal pass already
                // filled them. Overlaps are harmless because both fills are black.
                if (r - r0 > 1) Seg(r0, c, r, c + 1, x, y, size, cell, s);
            }
    }

    private static void Seg(int r0, int c0, int r1, int c1, double x, double y,
        double size, double cell, Sheet s)
    {
        var x0 = x + c0 * cell; var x1 = x + c1 * cell;
        // Matrix row 0 is the top, so r0=0 maps to y+size and the last row maps to y.
        var top = y + size - r0 * cell; var bot = y + size - r1 * cell;
        s.Shapes.Add(new PolylineShape(
            [(x0, bot), (x1, bot), (x1, top), (x0, top)],
            "E-SEC-DEVC", 0, true) { FillColor = "#000000", Color = "#000000" });
    }
}
