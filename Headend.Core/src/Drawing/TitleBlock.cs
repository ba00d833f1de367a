/*
 * Draws the page border and a 3.0-wide title block along the right edge. It stacks sections
 * downward with one running y cursor: optional logo, company contact, revisions table, project
 * fields and status. The local Field and TwoFields helpers share and move that same cursor. The
 * drawing-number panel is placed at a fixed height from the bottom, and the disclaimer grows
 * upward from it until it would reach the cursor. Wrap and Fit measure text with Sheet.TextWidth;
 * the riser sheets also use Fit for their boxes.
 */
namespace Headend.Core.Drawing;

/// <summary>
/// Right-edge title block — a full company block.
/// </summary>
public static class TitleBlock
{
    public const double Width = 3.0;
    private const double Margin = 0.25;

    public static void Draw(Sheet s, TitleBlockInfo info)
    {
        var std = info.Standards;
        var right = s.Width - Margin;
        var left = right - Width;
        var top = s.Height - Margin;
        var bottom = Margin;

        // outer border + left split line
        s.Rect(Margin, Margin, s.Width - 2 * Margin, s.Height - 2 * Margin, "E-SEC-BORD", 0.02);
        s.Line(left, bottom, left, top, "E-SEC-BORD", 0.02);

        var x = left + 0.1;
        var w = Width - 0.2;
        var y = top - 0.15;

        // --- logo ---
        var useLogo = !string.IsNullOrEmpty(info.LogoPath) && std.LogoAspect > 0 && File.Exists(info.LogoPath);
        if (useLogo)
        {
            // Scale by width, keep the image in a band so it can't eat the page.
            const double MaxH = 0.9;
            double ih, iw;
            // The threshold is w / MaxH = 2.8 / 0.9 ≈ 3.11. An aspect of 4 gives 2.8 by 0.7, while
            // an aspect of 2 gives 0.9 tall by 1.8 wide.
            if (std.LogoAspect >= w / MaxH)   // wide logo → width-bound
            {
                iw = w;
                ih = w / std.LogoAspect;
            }
            else                              // tall logo → band-bound
            {
                ih = MaxH;
                iw = MaxH * std.LogoAspect;
            }
            y -= 0.05 + ih;
            // horizontally centred within the block
            s.Shapes.Add(new ImageShape(left + (Width - iw) / 2, y, iw, ih, info.LogoPath, 1.0, "E-SEC-TTLB"));
            y -= 0.04;
        }

        // --- company contact ---
        // When a wide logo is used it's the block's header, so the name is only wanted
        // if the logo has no text in it (NameWithLogo).
        if ((!useLogo || std.NameWithLogo))
            foreach (var line in Wrap(std.CompanyName, w, 0.2, bold: true))
            {
                y -= 0.22;
                s.Text(x, y, line, 0.2, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom, bold: true);
            }
        foreach (var line in Wrap(std.Tagline, w, 0.09))
        {
            y -= 0.14;
            s.Text(x, y, line, 0.09, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
        }
        foreach (var addrLine in std.AddressLines)
            foreach (var line in Wrap(addrLine, w, 0.09))
            {
                y -= 0.13;
                s.Text(x, y, line, 0.09, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            }
        foreach (var line in Wrap(std.Website, w, 0.09, bold: true))
        {
            y -= 0.13;
            s.Text(x, y, line, 0.09, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom, bold: true);
        }

        // --- revisions ---
        y -= 0.1;
        s.Line(left, y, right, y, "E-SEC-BORD", 0.01);
        y -= 0.16;
        s.Text(x, y, "REVISIONS", 0.08, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom, bold: true);

        var cols = new[] { x, x + 0.35, x + 1.0, x + 2.5 };
        y -= 0.14;
        s.Text(cols[0], y, "REV", 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
        s.Text(cols[1], y, "DATE", 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
        s.Text(cols[2], y, "DESCRIPTION", 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
        s.Text(cols[3], y, "BY", 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
        y -= 0.04;
        s.Line(left, y, right, y, "E-SEC-BORD", 0.005);

        // Only the newest six revisions appear. With 8 entries, the 3rd through 8th are shown, and
        // six ruled rows are drawn even when fewer exist.
        var shown = info.Revisions.TakeLast(6).ToList();
        for (var i = 0; i < 6; i++)
        {
            y -= 0.15;
            if (i < shown.Count)
            {
                var r = shown[i];
                s.Text(cols[0], y, r.Rev, 0.08, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
                s.Text(cols[1], y, r.Date, 0.08, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
                // The description is clipped to 1.45, just inside the 1.5 gap before the BY
                // column.
                s.Text(cols[2], y, Fit(r.Description, 1.45, 0.08), 0.08, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
                s.Text(cols[3], y, Fit(r.By, 0.35, 0.08), 0.08, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            }
            s.Line(left, y - 0.04, right, y - 0.04, "E-SEC-BORD", 0.003);
        }

        // --- project ---
        y -= 0.1;
        s.Line(left, y, right, y, "E-SEC-BORD", 0.01);
        // Field and TwoFields are local functions that move the shared y cursor down, so their
        // call order is the section order.
        Field("PROJECT", info.Project, 0.12, true);
        if (info.Address.Length > 0) Field("SITE", info.Address, 0.09);
        Field("SHEET TITLE", s.Title, 0.12, true);
        TwoFields("JOB NUMBER", info.JobNumber, "DATE", info.Date);
        TwoFields("DRAWN BY", info.DrawnBy, "SCALE", info.Scale);
        y -= 0.2;
        s.Text(left + Width / 2, y, info.Status, 0.12, "E-SEC-TTLB", HAlign.Center, VAlign.Bottom, bold: true);
        y -= 0.1;
        s.Line(left, y, right, y, "E-SEC-BORD", 0.01);

        // --- drawing number ---
        var numberY = bottom + 0.75;
        s.Line(left, numberY, right, numberY, "E-SEC-BORD", 0.02);
        s.Text(x, numberY - 0.16, "DRAWING NUMBER", 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
        s.Text(left + Width / 2, bottom + 0.2, s.Number, 0.3, "E-SEC-TTLB", HAlign.Center, VAlign.Bottom, bold: true);

        // --- legal disclaimer, bottom-up, clipped to stay above the number panel ---
        var disclaimerY = numberY + 0.08;
        // Lines are emitted last-first so the text ends just above the number panel. The first one
        // is always drawn; later ones stop once the next baseline passes y - 0.1, so any lines
        // dropped come from the top of the text.
        foreach (var line in Wrap(std.Disclaimer, w, 0.06).Reverse())
        {
            s.Text(x, disclaimerY, line, 0.06, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            disclaimerY += 0.09;
            if (disclaimerY > y - 0.1) break;
        }

        // ---- local helpers ----
        void Field(string label, string value, double h = 0.11, bool bold = false, int maxLines = 3)
        {
            y -= 0.14;
            s.Text(x, y, label, 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            // Values wrap at most maxLines (3) lines; the rest is dropped.
            foreach (var line in Wrap(value, w, h, bold).Take(maxLines))
            {
                y -= h + 0.05;
                s.Text(x, y, line, h, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom, bold: bold);
            }
            y -= 0.06;
            s.Line(left, y, right, y, "E-SEC-BORD", 0.005);
        }
        void TwoFields(string l1, string v1, string l2, string v2)
        {
            y -= 0.13;
            s.Text(x, y, l1, 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            s.Text(x + w / 2, y, l2, 0.07, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            y -= 0.15;
            s.Text(x, y, v1, 0.10, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            s.Text(x + w / 2, y, v2, 0.10, "E-SEC-TTLB", HAlign.Left, VAlign.Bottom);
            y -= 0.06;
            s.Line(left, y, right, y, "E-SEC-BORD", 0.005);
        }
    }

    /// <summary>
    /// Word-wraps <paramref name="text"/> to <paramref name="width"/> inches using the sheet's
    /// text metrics. Words are never split: a 1 000 000 m² total must stay on one line.
    /// </summary>
    public static IEnumerable<string> Wrap(string text, double width, double height, bool bold = false)
    {
        // Null text and runs of spaces yield no empty words; an empty text yields no lines at all.
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = "";
        foreach (var word in words)
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            // A word wider than the width on its own still gets its own line, because a break only
            // happens when the line already holds text.
            if (Sheet.TextWidth(candidate, height, bold) > width && line.Length > 0)
            {
                yield return line;
                line = word;
            }
            else
            {
                line = candidate;
            }
        }
        if (line.Length > 0) yield return line;
    }

    /// <summary>
    /// Shortens <paramref name="text"/> with a trailing ellipsis until it fits
    /// <paramref name="width"/> inches — the right tool for fixed-width table cells, where
    /// wrapping would scatter one record over several rows.
    /// </summary>
    public static string Fit(string text, double width, double height, bool bold = false)
    {
        text ??= "";
        if (Sheet.TextWidth(text, height, bold) <= width) return text;

        // The text is shortened one character at a time. It keeps at least one character plus the
        // ellipsis, even if that still overflows.
        var cut = text.Length;
        while (cut > 1 && Sheet.TextWidth(text[..cut].TrimEnd() + "…", height, bold) > width) cut--;
        return text[..cut].TrimEnd() + "…";
    }
}
