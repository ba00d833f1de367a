using Docnet.Core;
using Headend.Core.Drawing;
using Headend.Core.Submittals;

namespace Headend.Output;

/// <summary>
/// <para>
/// The submittal package as one PDF: a cover sheet (address, transmittal
/// data, review block), an indexed list of every product with the page each
/// one starts on, the drawing set, and the product data sheets themselves in
/// line-item order.
/// </para>
/// <para>
/// The cover and index pages are written through
/// <see cref="SkiaSheetRenderer"/>; that document, the drawing set and the
/// data sheets are then merged pairwise through PDFium into the package.
/// </para>
/// </summary>
public static partial class SubmittalPdf
{
    private const double W = 8.5, H = 11;

    /// <summary>Index rows per page -- forty-two to a page.</summary>
    private static readonly int RowsPerPage = 42;

    // index rows sit RowH inch-tall, from TableTop downward.
    private const double RowH = 0.2, TableTop = 9.35, TableBottom = 0.9;

    /// <summary>
    /// Build the package at <paramref name="outPath"/>, returning its page count
    /// and any attachment that had to be left out.
    /// </summary>
    public static SubmittalResult Build(string outPath, SubmittalCover cover, IReadOnlyList<SubmittalItem> items, string? drawingsPdf)
    {
        List<string> missing = [];

        // A file standing in for several lines is merged once -- matched BYTE
        // FOR BYTE, not by name, so the same catalogue saved under different
        // names is still recognised as one.
        Dictionary<string, string> same = SameFiles(items.SelectMany(i => i.FilePaths));
        // After the byte-for-byte match, every path is replaced by the first path with the same
        // content. Distinct then drops repeats inside one item, so each part is added and
        // page-counted only once.
        items = [.. items.Select(i => i with { FilePaths = [.. i.FilePaths.Select(p => same[p]).Distinct(StringComparer.OrdinalIgnoreCase)] })];

        // PDFium opens each piece ONCE for its page count.
        List<(string Path, int Pages)> parts = [];
        Dictionary<string, int> startOf = new(StringComparer.OrdinalIgnoreCase);

        int drawingPages = 0;
        if (drawingsPdf is not null)
        {
            drawingPages = Pages(drawingsPdf);
            // An unreadable drawing set becomes a missing entry and is left out of the merge. Its
            // page count stays 0, so the pages after it do not shift.
            if (drawingPages == 0) { missing.Add("Drawing set (could not read it)"); drawingsPdf = null; }
        }
        foreach (SubmittalItem item in items)
            foreach (string path in item.FilePaths)
                if (!startOf.ContainsKey(path) && !parts.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    int pages = Pages(path);
                    // A file with zero pages is left out of the package and out of startOf. Its
                    // index row then shows "no sheet" unless another of the item's files was
                    // readable.
                    if (pages == 0) missing.Add($"{item.Line.Manufacturer} {item.Line.PartNumber}: {Path.GetFileName(path)} (could not read it)");
                    else { parts.Add((path, pages)); startOf[path] = 0; } // filled in with the real pages below
                }

        // The index rows: a heading row wherever the section changes, then
        // each line item numbered in order.
        List<Row> rows = [];
        int number = 0;
        string? heading = null;
        foreach (SubmittalItem item in items)
        {
            string? section = item.Heading ?? item.Line.Section;
            // A heading row takes a slot in the paging like any item, so it counts toward
            // RowsPerPage. An item with no heading and no section gets a null heading and adds no
            // row for it.
            if (section != heading)
            {
                rows.Add(new Row(section, null, 0));
                heading = section;
            }
            rows.Add(new Row(null, item, ++number));
        }

        int pagesOfIndex = IndexPages(rows.Count);
        // Page one is the cover and the index pages follow it, so the first merged piece starts at
        // 2 + pagesOfIndex. With 50 rows, 2 index pages, the drawings start on page 4.
        int next = 1 + pagesOfIndex + 1;
        int drawingsAt = drawingsPdf is null ? 0 : next;
        next += drawingPages;
        foreach ((string path, int pages) in parts)
        {
            // The parts are assigned pages in the order they were first met, which is also the
            // order they are merged in. If the two orders differed, the index page numbers would
            // be wrong.
            startOf[path] = next;
            next += pages;
        }
        // The count includes the temporary cover and index document. It assumes that document has
        // exactly 1 + pagesOfIndex pages, which holds only while each row fits RowH and
        // RowsPerPage rows fit between TableTop and TableBottom.
        int total = next - 1;

        // The data-sheet start is computed again here rather than read from startOf, so the cover
        // can show it even when the first item's file is not the first part. With no readable data
        // sheets it passes 0, and Content then leaves that line off.
        List<Sheet> sheets = [Cover(cover, pagesOfIndex, drawingsAt, parts.Count > 0 ? 1 + pagesOfIndex + 1 + drawingPages : 0, total)];
        for (int page = 0; page < pagesOfIndex; page++)
            sheets.Add(Index(cover, [.. rows.Skip(page * RowsPerPage).Take(RowsPerPage)], startOf, page + 2, total));

        // The rendered cover and index go to a unique temporary file so that concurrent builds
        // cannot collide. The finally block removes it even if the merge throws.
        string pdfPath = Path.Combine(Path.GetTempPath(), $"headend-submittal-{Guid.NewGuid():N}.pdf");
        try
        {
            SkiaSheetRenderer.WritePdf(sheets, pdfPath, $"{cover.JobNumber} Submittal {cover.Number:00}", cover.PreparedBy);

            List<string> pieces = [pdfPath];
            if (drawingsPdf is not null) pieces.Add(drawingsPdf);
            pieces.AddRange(parts.Select(p => p.Path));
            File.WriteAllBytes(outPath, Merge([.. pieces.Select(File.ReadAllBytes)]));
        }
        finally { try { File.Delete(pdfPath); } catch (IOException) { } }

        return new SubmittalResult(total, missing);
    }

    /// <summary>Index pages needed for <paramref name="rows"/> entries.</summary>
    public static int IndexPages(int rows) => Math.Max(1, (int)Math.Ceiling((double)rows / RowsPerPage));

    /// <summary>Page count of <paramref name="path"/> -- 0 when it cannot be read.</summary>
    public static int PageCount(string path) => Pages(path);

    /// <summary>
    /// Map each of <paramref name="paths"/> to the FIRST of them whose bytes are
    /// exactly the same -- its length, then its content hash, never its NAME.
    /// Paths that cannot be read map to themselves, unmatched.
    /// </summary>
    public static Dictionary<string, string> SameFiles(IEnumerable<string> paths)
    {
        Dictionary<string, string> alias = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> first = [];
        foreach (string path in paths)
            if (!alias.ContainsKey(path))
                try
                {
                    using FileStream file = File.OpenRead(path);
                    // The key pairs the length with a SHA-256 of the content. Files with different
                    // names but identical bytes share a key, and the first path seen becomes their
                    // canonical path.
                    string key = $"{file.Length}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file))}";
                    if (!first.TryGetValue(key, out string? canonical)) first[key] = canonical = path;
                    alias[path] = canonical;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { alias[path] = path; }
        return alias;
    }

    /// <summary>Merge <paramref name="docs"/> pairwise, in order, into one document.</summary>
    private static byte[] Merge(List<byte[]> docs)
    {
        // The merge runs under PdfRasterizer.Gate, so only one merge through the shared DocLib
        // instance happens at a time.
        lock (PdfRasterizer.Gate) // one merge at a time -- PDFium is single-threaded across calls
        {
            // Each pass merges neighbours pairwise and keeps their order, so 5 documents become 3,
            // then 2, then 1. An odd last document is carried forward unchanged.
            while (docs.Count > 1)
            {
                List<byte[]> next = [];
                for (int i = 0; i < docs.Count; i += 2)
                    next.Add(i + 1 < docs.Count ? DocLib.Instance.Merge(docs[i], docs[i + 1]) : docs[i]);
                docs = next;
            }
            // The list is never empty because the rendered cover and index are always its first
            // element.
            return docs[0];
        }
    }

    private static Sheet Cover(SubmittalCover c, int indexPages, int drawingsStart, int dataStart, int total)
    {
        Sheet s = new() { Key = "submittal-cover", Title = "Cover", Width = W, Height = H };
        s.Rect(0.4, 0.4, 7.7, 10.2, "E-SEC-BORD", .02);

        double textX = 0.75;
        if (c.LogoPath.Length > 0 && File.Exists(c.LogoPath))
        {
            double aspect = LogoTools.Aspect(c.LogoPath);
            // A logo at least twice as wide as it is tall is capped at 2.4 inches wide. A narrower
            // one is held to 1.2 inches tall. An aspect of 3 gives 2.4 by 0.8, centred in the
            // 1.2-inch band.
            double h = aspect >= 2 ? 2.4 / aspect : 1.2, wide = aspect >= 2 ? 2.4 : 1.2 * aspect;
            s.Image(0.75, 9.25 + (1.2 - h) / 2, wide, h, c.LogoPath);
            // The company text starts 0.2 inches to the right of the logo, or at 0.75 inches when
            // there is no logo.
            textX = 0.75 + wide + 0.2;
        }
        s.Text(textX, 10.05, c.CompanyName, 0.2, "E-SEC-TEXT", bold: true);
        for (int i = 0; i < c.CompanyAddress.Count && i < 3; i++)
            s.Text(textX, 9.8 - i * .17, c.CompanyAddress[i], .11);
        s.Line(0.75, 9.05, 7.75, 9.05);

        s.Text(4.25, 7.9, "PRODUCT DATA SUBMITTAL", .3, "E-SEC-TEXT", HAlign.Center, bold: true);
        s.Text(4.25, 7.4, TitleBlock.Fit($"Submittal {c.Number:00}" + (c.Title.Length > 0 ? " · " + c.Title : ""), 6.9, .17),
               .17, "E-SEC-TEXT", HAlign.Center);

        double y = 6.5;
        void Field(string label, string value)
        {
            // Empty fields are skipped and take up no space, so the rows below move up.
            if (value.Length == 0) return;
            s.Text(1.0, y, label, .11, "E-SEC-TEXT", bold: true);
            s.Text(2.9, y, TitleBlock.Fit(value, 4.8, .13), .13, "E-SEC-TEXT");
            y -= .32;
        }
        Field("Project", c.JobName);
        Field("Project no.", c.JobNumber);
        Field("Owner / customer", c.Customer);
        Field("Site", c.SiteAddress);
        Field("General contractor", c.GeneralContractor);
        Field("Submitted by", c.CompanyName);
        Field("Prepared by", c.PreparedBy);
        Field("Date", c.Date.LocalDateTime.ToString("MMMM d, yyyy"));

        s.Text(TableBottom, 2.75, "Contents", .13, "E-SEC-TEXT", bold: true);
        double cy = 2.45;
        void Content(string what, int at)
        {
            // Sections that start at page 0 (absent) are not listed, and they use up no line.
            if (at <= 0) return;
            s.Text(TableBottom, cy, what, .11);
            s.Text(3.6, cy, $"page {at}", .11, "E-SEC-TEXT", HAlign.Right);
            cy -= .22;
        }
        Content("Product index", 2);
        Content("Drawings", drawingsStart);
        Content("Product data sheets", dataStart);
        s.Text(TableBottom, cy - .05, $"{total} pages total", .1);

        s.Rect(4.3, 0.75, 3.45, 2.2, "E-SEC-TABL", .015);
        s.Text(4.4, 2.78, "REVIEWER'S STAMP", .09, "E-SEC-TEXT", bold: true);
        Footer(s, c, 1, total);
        return s;
    }

    private static Sheet Index(SubmittalCover c, List<Row> rows, Dictionary<string, int> startOf, int pageNo, int total)
    {
        Sheet s = new() { Key = $"submittal-index-{pageNo}", Title = "Product index", Width = W, Height = H };
        s.Text(0.5, 10.25, "PRODUCT INDEX", .18, "E-SEC-TEXT", bold: true);
        s.Text(8, 10.25, TitleBlock.Fit((c.JobNumber + " " + c.JobName).Trim(), 4.5, .11), .11, "E-SEC-TEXT", HAlign.Right);

        double[] col = [.5, .95, 2.2, 3.85, 6.95, 7.45];
        double header = 9.43;  // the header baseline, just under the title
        string[] heads = ["Item", "Manufacturer", "Part number", "Description", "Qty", "Page"];
        for (int i = 0; i < heads.Length; i++)
            s.Text(col[i] + .03, header, heads[i], .09, "E-SEC-TEXT", bold: true);
        s.Line(0.5, TableTop, 8, TableTop, "E-SEC-TABL", .015);

        double y = TableTop;
        foreach (Row r in rows)
        {
            // Each row's baseline sits 0.06 inches above its bottom rule. The row moves down by
            // RowH before anything is drawn, so the first row lies under TableTop.
            y -= RowH;
            if (r.Section is not null)
                s.Text(0.53, y + .06, TitleBlock.Fit(r.Section.ToUpperInvariant(), 7.4, .095), .095, "E-SEC-TEXT", bold: true);
            else if (r.Item is SubmittalItem item)
            {
                SubmittalLine line = item.Line;
                // the first page any of the item's files starts on in the merged package
                int from = item.FilePaths.Select(p => startOf.GetValueOrDefault(p)).Where(p => p > 0).DefaultIfEmpty(0).Min();
                string page = from > 0 ? from.ToString() : "no sheet";
                s.Text(col[0] + .03, y + .06, r.Number.ToString(), .085);
                s.Text(col[1] + .03, y + .06, TitleBlock.Fit(line.Manufacturer, col[2] - col[1] - .08, .085), .085);
                s.Text(col[2] + .03, y + .06, TitleBlock.Fit(line.PartNumber, col[3] - col[2] - .08, .085), .085);
                s.Text(col[3] + .03, y + .06, TitleBlock.Fit(line.Description, col[4] - col[3] - .08, .085), .085);
                s.Text(col[5] - .08, y + .06, line.Quantity.ToString(), .085, "E-SEC-TEXT", HAlign.Right);
                s.Text(7.95, y + .06, page, .085, "E-SEC-TEXT", HAlign.Right);
            }
            s.Line(0.5, y, 8, y, "E-SEC-TABL", .005);
        }

        Footer(s, c, pageNo, total);
        return s;
    }

    private static void Footer(Sheet s, SubmittalCover c, int page, int total)
    {
        s.Text(0.5, 0.5, TitleBlock.Fit($"{c.JobNumber} · Submittal {c.Number:00}", 5.0, .08), .08, "E-SEC-TEXT");
        s.Text(8, 0.5, $"Page {page} of {total}", .08, "E-SEC-TEXT", HAlign.Right);
    }

    private sealed record Row(string? Section, SubmittalItem? Item, int Number);
}

public enum PlotFit { FitToPaper, FullSize, HalfSize }
