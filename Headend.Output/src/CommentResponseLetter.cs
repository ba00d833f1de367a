/*
 * Turns a submittal and its cover details into a response letter made of letter-size vector
 * sheets; Build passes them to SkiaSheetRenderer to write a PDF and returns the page count. Sheets
 * draws a heading block on page one, then a five-column table with one row per review comment. Its
 * local functions share the current Page and a cursor y, which is measured in inches up from the
 * bottom edge. NewPage must run before anything is drawn, because Page starts as a placeholder.
 * Footers are stamped only after the last page exists, since "Page n of m" needs the final count.
 */
using Headend.Core.Drawing;
using Headend.Core.Submittals;

namespace Headend.Output;

/// <summary>The letter sent back with a submittal: the reviewer's comments, what we did about
/// each one, and the review result at the top. Same vector renderer and cover company block as
/// the submittal cover, so the two are sent as a matched pair.</summary>
public static class CommentResponseLetter
{
    /// <summary>
    /// Sheet size and margins are in inches; Left and Right bound both the table rules and the body
    /// text.
    /// </summary>
    const double W = 8.5, H = 11, Left = 0.75, Right = 7.75;
    const double Bottom = 0.9;
    /// <summary>
    /// Th is both the cell text height and the padding added under each row; LineH is the line
    /// pitch.
    /// </summary>
    const double Th = 0.1, LineH = 0.15;

    public static int Build(string outPath, SubmittalCover cover, Submittal submittal)
    {
        var pages = Sheets(cover, submittal);
        SkiaSheetRenderer.WritePdf(pages, outPath,
            $"{cover.JobNumber} Submittal {submittal.Number:00} response", cover.PreparedBy);
        return pages.Count;
    }

    public static List<Sheet> Sheets(SubmittalCover cover, Submittal submittal)
    {
        var pages = new List<Sheet>();
        // The null! placeholder is replaced by the first NewPage call, before any local function
        // reads Page.
        Sheet Page = null!;
        double y = 0;

        void NewPage()
        {
            Page = new Sheet { Key = $"response-{pages.Count + 1}", Title = "Comment response", Width = W, Height = H };
            pages.Add(Page);
            // The first page starts below the letterhead and the fields that FirstPageTop returns;
            // continuation pages start at a fixed 10.25 in.
            y = pages.Count == 1 ? FirstPageTop(Page, cover, submittal) : 10.25;
            // Drawing the header from NewPage repeats the column titles on every page, and it
            // moves y down 0.22 in before the first row.
            TableHeader();
        }

        void TableHeader()
        {
            string[] cols = { "Item", "Where", "Reviewer comment", "Our response", "Status" };
            for (int i = 0; i < cols.Length; i++)
                Page.Text(X[i] + 0.03, y - LineH, cols[i], 0.095, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);

            y -= 0.22;
            Page.Line(Left, y, Right, y, "E-SEC-TABL", 0.015);
        }

        NewPage();

        // When there are no comments, a single placeholder row keeps the table from being empty;
        // the open count below still reads submittal.Comments, so it reports zero.
        var comments = submittal.Comments.Count > 0
            ? submittal.Comments
            : new() { new ReviewComment { Comment = "No comments were recorded.", Status = CommentStatus.NoActionNeeded } };

        foreach (var c in comments)
        {
            var cells = new List<List<string>>
            {
                Lines(c.Item, X[1] - X[0] - 0.08, Th),
                Lines(c.Where, X[2] - X[1] - 0.08, Th),
                Lines(c.Comment, X[3] - X[2] - Th, Th),
                Lines(c.Response.Length > 0 ? c.Response
                    : c.IsOpen ? "(answer to follow)" : "", X[4] - X[3] - Th, Th),
                Lines(CommentStatuses.Text(c.Status) + (c.RfiNumber.Length > 0 ? " (RFI " + c.RfiNumber + ")" : ""), Right - X[4] - 0.05, Th),
            };

            // Row height is the tallest cell's line count times LineH plus Th, with at least one
            // line; for example, a 3-line cell gives 3 × 0.15 + 0.1 = 0.55 in.
            double rowH = Math.Max(1, cells.Max(x => x.Count)) * LineH + Th;
            // A row that would end below 1.2 in moves whole to a new page, so rows are never split
            // and the footer band stays clear.
            if (y - rowH < 1.2) NewPage();

            for (int col = 0; col < cells.Count; col++)
                for (int l = 0; l < cells[col].Count; l++)
                    Page.Text(X[col] + 0.03, y - LineH - l * LineH, cells[col][l],
                        Th, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, col == 0);

            y -= rowH;
            Page.Line(Left, y, Right, y, "E-SEC-TABL", 0.005);
        }

        // The closing summary and signature need 0.8 in above the bottom margin, or they move to a
        // fresh page.
        if (y - 0.8 < Bottom) NewPage();
        int open = submittal.Comments.Count(x => x.IsOpen);
        Page.Text(Left, y - 0.35, open == 0 ? "All comments above are addressed."
            : $"{open} comment(s) are still being worked on; we'll follow up on them.",
            0.11, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
        Page.Text(Left, y - 0.6, "Prepared by " + cover.PreparedBy + ", " + cover.CompanyName,
            0.11, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);

        for (int p = 0; p < pages.Count; p++)
        {
            pages[p].Text(Left, 0.5, TitleBlock.Fit(
                $"{cover.JobNumber} · Submittal {submittal.Number:00} · response to review",
                5, 0.08, false), 0.08, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
            pages[p].Text(Right, 0.5, $"Page {p + 1} of {pages.Count}", 0.08, "E-SEC-TEXT", HAlign.Right);
        }
        return pages;
    }

    static double FirstPageTop(Sheet p, SubmittalCover cover, Submittal s)
    {
        double textX = Left;
        if (cover.LogoPath.Length > 0 && File.Exists(cover.LogoPath))
        {
            // A logo is 0.8 in tall with its width set by the aspect ratio. A wide logo (aspect ≥
            // 2.5) is capped at 2 in wide and centred in the 0.8 in band; aspect 4 gives w = 2, h
            // = 0.5, bottom at 9.8.
            double a = LogoTools.Aspect(cover.LogoPath);
            double h = 0.8, w = h * a;
            if (a >= 2.5) { w = 2.0; h = w / a; }
            p.Image(Left, 9.65 + (0.8 - h) / 2, w, h, cover.LogoPath);
            // With a logo present, the company name and address start 0.2 in to the right of it.
            textX = Left + w + 0.2;
        }
        p.Text(textX, 10.2, cover.CompanyName, 0.17, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
        for (int i = 0; i < cover.CompanyAddress.Count && i < 3; i++)
            p.Text(textX, 9.98 - i * LineH, TitleBlock.Fit(cover.CompanyAddress[i], Right - textX, Th),
                Th, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
        p.Line(Left, 9.50, Right, 9.50, "E-SEC-BORD", 0.02);

        double fy = 9.15;
        // Field skips empty values so the rows close up; each printed field moves fy down 0.20 in.
        void Field(string label, string value)
        {
            if (value.Length == 0) return;
            p.Text(Left, fy, label, 0.11, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
            p.Text(1.85, fy, TitleBlock.Fit(value, 5.9, 0.11), 0.11, "E-SEC-TEXT");
            fy -= 0.20;
        }

        p.Text(Left, fy, cover.Date.LocalDateTime.ToString("MMMM d, yyyy"), 0.11, "E-SEC-TEXT");
        fy -= 0.35;
        // If no general contractor is set, the letter is addressed to the reviewer.
        Field("To", cover.GeneralContractor.Length > 0 ? cover.GeneralContractor : s.Reviewer);
        Field("Project", cover.JobName + (cover.JobNumber.Length > 0 ? " (" + cover.JobNumber + ")" : ""));
        Field("Site", cover.SiteAddress);
        Field("Re", $"Response to review comments, Submittal {s.Number:00}" + (s.Title.Length > 0 ? " · " + s.Title : ""));
        Field("Reviewed by", s.Reviewer + (s.ReturnedOn is { } r ? $", returned {r:M/d/yyyy}" : ""));
        Field("Review result", SubmittalStatuses.Text(s.Status));

        fy -= LineH;
        foreach (var line in Lines("We have reviewed the comments on the submittal above. Each comment and our response are listed below.", 7, 0.11))
        { p.Text(Left, fy, line, 0.11, "E-SEC-TEXT"); fy -= 0.17; }
        // The returned value is where the table header is placed on page one.
        return fy - Th;
    }

    /// <summary>Wrap <paramref name="text"/> at <paramref name="width"/> inches at text height
    /// <paramref name="height"/>, keeping the caller's line breaks.</summary>
    static List<string> Lines(string text, double width, double height = 0.1)
    {
        var lines = new List<string>();
        // Null text counts as empty. Blank lines inside the text are kept, but trailing blank
        // lines are dropped, so empty text gives zero lines.
        foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
        {
            if (line.Trim().Length == 0) { lines.Add(""); continue; }
            lines.AddRange(TitleBlock.Wrap(line, width, height));
        }
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>
    /// Left edge of each table column in inches; the last column runs to Right.
    /// </summary>
    static readonly double[] X = { 0.75, 1.25, 2.05, 4.45, 6.85 };
}
