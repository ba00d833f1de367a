namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// A bordered table that grows downward from its title. Returns how many rows it
/// actually drew so the caller can paginate when a job has more than fit.
/// </summary>
public static class SheetTable
{
    public sealed record Column(string Header, double Width, HAlign Align = HAlign.Left);

    /// <param name="minY">Stop drawing rows below this and report the count, so
    /// the caller can continue on a fresh page rather than running off the paper.</param>
    public static (int drawn, double bottom) Draw(Sheet s, double x, double top,
        IReadOnlyList<Column> cols, IReadOnlyList<IReadOnlyList<string>> rows,
        int startRow, double minY, double textH = 0.09, string? title = null)
    {
        // Coordinates grow upward, so the table grows by subtracting from y.
        double rowH = textH * 1.75;
        double totalW = cols.Sum(c => c.Width);
        double y = top;

        if (title is not null)
        {
            s.Text(x, y - textH * 1.4, title, textH * 1.25, "E-SEC-TEXT",
                HAlign.Left, VAlign.Bottom, true);
            y -= textH * 2.2;
        }

        // Header
        s.Rect(x, y - rowH, totalW, rowH, "E-SEC-TABL", 0.012);
        double cx = x;
        foreach (Column c in cols)
        {
            s.Text(Anchor(cx, c), y - rowH / 2, c.Header, textH * 0.85,
                "E-SEC-TEXT", c.Align, VAlign.Middle, true);
            cx += c.Width;
        }
        y -= rowH;

        int drawn = 0;
        for (int i = startRow; i < rows.Count; i++)
        {
            // Stops before a row would drop below minY; the caller resumes from startRow + drawn.
            if (y - rowH < minY) break;
            cx = x;
            for (int j = 0; j < cols.Count; j++)
            {
                // Short rows are filled with blank cells so every column still gets drawn.
                string v = j < rows[i].Count ? rows[i][j] : "";
                s.Text(Anchor(cx, cols[j]), y - rowH / 2,
                    TitleBlock.Fit(v, cols[j].Width - 0.10, textH), textH,
                    "E-SEC-TEXT", cols[j].Align, VAlign.Middle);
                cx += cols[j].Width;
            }
            s.Line(x, y - rowH, x + totalW, y - rowH, "E-SEC-TABL", 0.004);
            y -= rowH;
            drawn++;
        }

        // Box and column lines around what was actually drawn.
        double bottom = y;
        // The title's 2.2×textH offset is taken away again, so the box starts at the header, not
        // the title.
        s.Rect(x, bottom, totalW, top - (title is null ? 0 : textH * 2.2) - bottom,
            "E-SEC-TABL", 0.012);
        cx = x;
        // The last column's right edge is already the box border, so only inner dividers are
        // drawn.
        foreach (Column c in cols.SkipLast(1))
        {
            cx += c.Width;
            s.Line(cx, bottom, cx, top - (title is null ? 0 : textH * 2.2), "E-SEC-TABL", 0.004);
        }
        // If no rows fit, drawn is 0 and bottom is just under the header.
        return (drawn, bottom);
    }

    private static double Anchor(double x, Column c) => c.Align switch
    {
        HAlign.Center => x + c.Width / 2,
        HAlign.Right => x + c.Width - 0.06,
        _ => x + 0.06,
    };
}
