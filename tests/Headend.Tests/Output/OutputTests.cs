/*
 * Builds a small job and writes each kind of output: submittal package, comment response letter,
 * reduced plot, DXF of a sheet and QR label sheets. Each file is then checked from outside with
 * the poppler command-line tools, the page rasterizer or the file's own text. All helpers share
 * one temporary folder: F names files in it, DataSheet makes plain PDFs with SkiaSharp, and Read
 * fails the test if the PDF doesn't rasterize. SmallJob, Parts, Drawings and Cover give every test
 * the same job, part library and company details. The tests need pdftoppm, pdftotext and pdfinfo
 * on the path.
 */
using System.Diagnostics;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Submittals;
using Headend.Output;
using SkiaSharp;
using Xunit;

namespace Headend.Tests.Output;

public sealed class OutputTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("headend-out-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    private string F(string name) => Path.Combine(_dir, name);

    /// <summary>Runs a poppler tool; it must exit cleanly with nothing on stderr. Returns stdout.</summary>
    private static string Poppler(string tool, params string[] args)
    {
        // Both streams are redirected and read to the end before WaitForExit. The failure message
        // carries the command line and whatever the tool wrote to stderr.
        var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0 && error.Length == 0, $"{tool} {string.Join(' ', args)}: {error}");
        return output;
    }

    /// <summary>The PDF opens and rasterizes in pdftoppm; its text as pdftotext reads it.</summary>
    private string Read(string pdf)
    {
        // Rasterizing at 20 dpi into PNGs named from the prefix "page" only proves the file
        // renders. pdftotext with "-" writes the text to stdout, and -layout keeps it roughly in
        // page position.
        Poppler("pdftoppm", "-r", "20", "-png", pdf, F("page"));
        return Poppler("pdftotext", "-layout", pdf, "-");
    }

    /// <summary>A manufacturer's data sheet: a plain PDF of <paramref name="pages"/> letter pages.</summary>
    private string DataSheet(string name, int pages, string text)
    {
        string path = F(name);
        using (var stream = File.Create(path))
        using (var doc = SKDocument.CreatePdf(stream))
        {
            for (int i = 0; i < pages; i++)
            {
                // 612 × 792 points is US letter: 8.5 × 11 inches at 72 points per inch.
                var canvas = doc.BeginPage(612, 792);
                using var paint = new SKPaint { TextSize = 20, IsAntialias = true };
                // Every page is stamped "<text> page n", so a test can find a given page in the
                // extracted text.
                canvas.DrawText($"{text} page {i + 1}", 72, 100, paint);
                doc.EndPage();
            }
            // Close finishes the PDF document before the file stream is disposed.
            doc.Close();
        }
        return path;
    }

    /// <summary>
    /// Tests map each document's StorageKey to a local path. The reader has two documents, a data
    /// sheet and an install manual.
    /// </summary>
    private static readonly Part Camera = new() { Manufacturer = "Axis", PartNumber = "P3265", Description = "Dome camera", Category = "Video",
        Documents = [new() { Kind = PartDocumentKind.DataSheet, FileName = "p3265.pdf", StorageKey = "ds-p3265" }] };
    private static readonly Part Reader = new() { Manufacturer = "HID", PartNumber = "R10", Description = "Card reader", Category = "Access control",
        Documents = [new() { Kind = PartDocumentKind.DataSheet, FileName = "r10.pdf", StorageKey = "ds-r10" },
                     new() { Kind = PartDocumentKind.InstallManual, FileName = "r10-install.pdf", StorageKey = "man-r10" }] };

    /// <summary>A small job: one closet with a card reader and 31 cameras homed to it.</summary>
    private static JobDesign SmallJob()
    {
        var job = new Job { JobNumber = "J-100", Name = "Lincoln School", Customer = "City Schools", SiteStreet = "12 Oak Ave", GeneralContractor = "Builders Inc" };
        var closet = new Location { JobId = job.Id, Name = "Closet A", IsCloset = true };
        // Devices point to parts by Id and to the closet by ClosetId. One reader plus 31 cameras
        // makes 32 devices, the label count checked later.
        List<Device> devices = [new() { JobId = job.Id, PartId = Reader.Id, TypeKey = ComponentTypes.Reader.Key, ClosetId = closet.Id, Tag = "RDR-1" }];
        for (int i = 1; i <= 31; i++)
            devices.Add(new() { JobId = job.Id, PartId = Camera.Id, TypeKey = ComponentTypes.Camera.Key, ClosetId = closet.Id, Tag = $"CAM-{i}", SortOrder = i });
        return new JobDesign(job, [closet], [], devices);
    }

    /// <summary>
    /// Lookup of the two parts above, used by the drawing set, the submittal planner and nothing
    /// else here.
    /// </summary>
    private static readonly PartIndex Parts = new([Camera, Reader]);

    /// <summary>The job's drawing set, on 36 × 24 sheets as the settings page stores them.</summary>
    private static List<Sheet> Drawings(JobDesign design) => DrawingSet.Build(design, Parts,
        new CompanyStandards { CompanyName = "Acme Security", LogoKey = "", SheetWidth = 36, SheetHeight = 24 }, "Pat Lee", _ => "PL", DateTimeOffset.Now);

    /// <summary>The cover as the review page makes it from the job and the company standards.</summary>
    private static SubmittalCover Cover(Job job) => new("Acme Security", ["1 Main St", "Springfield"], "",
        job.JobNumber, job.Name, job.Customer, job.SiteAddress, job.GeneralContractor, 3, "Security", DateTimeOffset.Now, "Pat Lee");

    [Fact]
    public void Submittal_package_has_cover_index_drawings_and_each_data_sheet_once()
    {
        var design = SmallJob();
        // the library's files as fetched locally: the reader's sheet is the camera's bytes under another name
        Dictionary<string, string> local = new() { ["ds-p3265"] = DataSheet("p3265.pdf", 2, "CAMERA DATASHEET"), ["ds-r10"] = F("r10.pdf"), ["man-r10"] = F("r10-install.pdf") };
        // The reader's data sheet is a byte copy of the camera's, so its pages appear once in the
        // package. The install manual is plain text, so it ends up in Missing.
        File.Copy(local["ds-p3265"], local["ds-r10"]);
        File.WriteAllText(local["man-r10"], "not a pdf");
        // Each planned line becomes an item listing its data sheets, then its install manuals, as
        // local paths found by storage key.
        List<SubmittalItem> items = [.. SubmittalPlanner.Lines(design, Parts, false)
            .Select(l => new SubmittalItem(l, [.. l.DataSheets.Concat(l.InstallManuals).Select(d => local[d.Key])]))];
        List<Sheet> sheets = Drawings(design);
        SkiaSheetRenderer.WritePdf(sheets, F("drawings.pdf"), "J-100 Drawings", "Pat Lee");

        SubmittalResult r = SubmittalPdf.Build(F("package.pdf"), Cover(design.Job), items, F("drawings.pdf"));

        // cover + one index page + the drawing set + the one data sheet's two pages
        Assert.Equal(2 + sheets.Count + 2, r.PageCount);
        // The page count Build reports agrees with the finished file as the rasterizer counts it.
        Assert.Equal(r.PageCount, PdfRasterizer.PageCount(F("package.pdf")));
        Assert.Equal(["HID R10: r10-install.pdf (could not read it)"], r.Missing);
        string text = Read(F("package.pdf"));
        Assert.Contains("PRODUCT DATA SUBMITTAL", text);
        Assert.Contains("Lincoln School", text);
        Assert.Contains("CAMERA DATASHEET page 2", text);
    }

    [Fact]
    public void Comment_response_letter_lists_comments_and_what_is_still_open()
    {
        var submittal = new Submittal
        {
            Number = 3, Title = "Access control", Status = SubmittalStatus.ReviseAndResubmit, Reviewer = "R. Engineer",
            Comments =
            [
                new ReviewComment { Item = "1", Where = "Sheet E-101", Comment = "Show the REX at door 101.", Response = "Added.", Status = CommentStatus.Resolved },
                new ReviewComment { Item = "2", Comment = "Confirm the panel voltage.", Status = CommentStatus.Open },
            ],
        };

        // Both comments fit on a single page.
        int pages = CommentResponseLetter.Build(F("letter.pdf"), Cover(SmallJob().Job), submittal);

        Assert.Equal(1, pages);
        string text = Read(F("letter.pdf"));
        // The resolved comment shows its text, and the open one without a response shows "(answer
        // to follow)". The open one is also what the still-being-worked-on count counts.
        Assert.Contains("Revise & resubmit", text);
        Assert.Contains("Show the REX at door 101.", text);
        Assert.Contains("(answer to follow)", text);
        Assert.Contains("1 comment(s) are still being worked on", text);
    }

    [Fact]
    public void Plot_reduces_the_job_drawings_onto_tabloid_with_the_reduction_note()
    {
        // PlotOptions(11, 17) asks for tabloid. pdfinfo's 1224 × 792 points is 17 × 11 inches, so
        // the pages come out landscape.
        Plotter.WritePdf(Drawings(SmallJob()), F("plot.pdf"), new PlotOptions(11, 17), title: "J-100 Drawings");

        string info = Poppler("pdfinfo", F("plot.pdf"));
        Assert.Contains("Pages:           2", info);
        Assert.Contains("1224 x 792 pts", info);
        string text = Read(F("plot.pdf"));
        Assert.Contains("CAM-31", text);
        Assert.Contains("REDUCED PRINT: 44% of the 36 × 24 full size sheet", text);
    }

    [Fact]
    public void Dxf_of_a_sheet_is_ascii_in_inches_with_its_layers()
    {
        Sheet cover = Drawings(SmallJob())[0];

        DxfWriter.Write(cover, F("cover.dxf"));

        // Splitting on CRLF gives alternating codes and values. $INSUNITS is followed by code 70
        // with 1 (inches), and $EXTMAX by x 36 and y 24. The file's final CRLF leaves an empty
        // last element, which is why EOF is checked at ^2.
        string[] codes = File.ReadAllText(F("cover.dxf")).Split("\r\n");
        Assert.Equal(["$INSUNITS", "70", "1"], codes[Array.IndexOf(codes, "$INSUNITS")..][..3]);
        Assert.Equal(["$EXTMAX", "10", "36", "20", "24"], codes[Array.IndexOf(codes, "$EXTMAX")..][..5]);
        Assert.Contains("E-SEC-TTLB", codes);
        Assert.Contains("JOB J-100   -   City Schools", codes);      // the · is made ASCII
        Assert.Equal("EOF", codes[^2]);
    }

    [Fact]
    public void Qr_labels_of_the_job_fill_avery_sheets_thirty_a_page_and_rasterize()
    {
        List<QrLabel> labels = QrLabels.For(SmallJob(), QrLabelSet.Devices);

        // Avery 5160 sheets take 30 labels, so 32 labels need 2 pages.
        List<Sheet> sheets = QrLabelSheets.Build(labels, LabelStock.Avery5160);
        SkiaSheetRenderer.WritePdf(sheets, F("labels.pdf"), "J-100 QR labels", "Pat Lee");

        Assert.Equal(32, labels.Count);
        Assert.Equal(2, PdfRasterizer.PageCount(F("labels.pdf")));
        Assert.Contains("CAM-31", Read(F("labels.pdf")));
        var (jpeg, w, h, points) = PdfRasterizer.RenderPage(F("labels.pdf"), 1, dpi: 100);
        // A letter page at 100 dpi is 850 × 1100 pixels.
        Assert.Equal((850, 1100), (w, h));
        Assert.Equal(100, points, 6);
        using var image = SKBitmap.Decode(jpeg);
        // The first label's code fills 0.27..1.11 in across, 0.58..1.42 in down: about half dark.
        int dark = 0;
        // At 100 dpi one pixel is 0.01 inch. The code's 0.27–1.11 by 0.58–1.42 inch square is
        // therefore pixels 27–110 across and 58–141 down, an 84 × 84 block.
        for (int y = 58; y < 142; y++)
            for (int x = 27; x < 111; x++)
                if (image.GetPixel(x, y).Red < 128) dark++;
        Assert.InRange(dark / (84.0 * 84), 0.3, 0.7);
    }
}
