/*
 * Runs the Drawings, Sold and Submittals tabs of one open job against the program's real local
 * services, with storage in a new temporary data folder. InitializeAsync points HEADEND_DATA at
 * that folder and then starts the services. It seeds four parts in one sync call, gives the reader
 * part a generated two-page PDF data sheet, creates job J-7 through the Jobs commands and fills
 * the design with SmallJob. Each test then drives view-model commands in order. Before any command
 * that asks for a path or text, the test sets _dialogs.File or _dialogs.Text. Afterwards it checks
 * _dialogs.Messages, the job's records and the files written. DisposeAsync closes the job and
 * clears the variable and the Sqlite connection pools before it deletes the folder.
 */
using Avalonia.Headless.XUnit;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Headend.Core.Submittals;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Integrations.Drawings;
using Headend.Output;
using Headend.Tests.DesktopVm;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using Xunit;

namespace Headend.Tests.DesktopDrawings;

/// <summary>The Drawings, Sold and Submittals tabs as the workspace builds them, over the program's own
/// local services on an empty data folder: a job with a closet, three card doors and a camera.</summary>
[Collection("HEADEND_DATA")]
public sealed class DrawingsSoldSubmittalsTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own GUID-named folder, so databases and files never carry over
    /// between tests. The HEADEND_DATA collection runs these classes one at a time because the
    /// environment variable is shared by the whole process.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-dw-" + Guid.NewGuid().ToString("N"));
    private readonly ScriptedDialogs _dialogs = new();
    private AppServices _services = null!;
    private MainViewModel _main = null!;
    private JobWorkspaceViewModel _ws = null!;

    public async Task InitializeAsync()
    {
        // This is set before StartAsync so that the services open the empty folder.
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _services = await AppServices.StartAsync();
        _main = new MainViewModel(_services) { Dialogs = _dialogs };
        await _main.Jobs.LoadAsync();
        // Each seeded record uses its item code as its description as well.
        Q360PartRecord R(string code, string pn, string mfr, string cat) =>
            new() { ItemCode = code, RawPartNumber = pn, Description = code, Manufacturer = mfr, Category = cat };
        await _services.Parts.ApplyQ360SyncAsync([
            R("HID-R10", "R10", "HID", "Readers"), R("SDC-E75", "E75", "SDC", "Strikes"),
            R("MER-1502", "LP1502", "Mercury", "Controllers"), R("AXIS-P3265", "P3265", "Axis", "Cameras")], "t");
        // The index is rebuilt after the sync so that P can resolve item codes to ids. It is
        // rebuilt again below so that it also sees the reader's new document.
        _services.UpdatePartIndex(await _services.Parts.LoadAllAsync());
        // The stored copy's key links the sheet to the reader. The reader is the only part with a
        // data sheet, which is why PickWithSheets later picks HID alone.
        var sheet = await _services.Files.SaveAsync(DataSheet("reader.pdf", 2));
        await _services.Parts.AddDocumentAsync(P("HID-R10"), new PartDocument
            { Kind = PartDocumentKind.DataSheet, FileName = "reader.pdf", StorageKey = sheet }, "t");
        _services.UpdatePartIndex(await _services.Parts.LoadAllAsync());

        // The job is made through the same commands the UI uses, and OpenJob is then the new job's
        // workspace.
        _main.Jobs.StartNewJobCommand.Execute(null);
        _main.Jobs.NewNumber = "J-7";
        _main.Jobs.NewName = "Clinic";
        await _main.Jobs.CreateJobCommand.ExecuteAsync(null);
        _ws = _main.OpenJob!;
        SmallJob(_ws.Design, P);
        // The design was edited directly rather than through commands, so Changed is called to let
        // the workspace know.
        _ws.Changed();
    }

    public async Task DisposeAsync()
    {
        await _main.CloseJobAsync();
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Resolves an item code to the part's id through the index. An item code that is not in the
    /// index fails with a NullReferenceException on .Id.
    /// </summary>
    private Guid P(string code) => _services.PartIndex.FindByItemCode(code)!.Id;

    /// <summary>A closet with its controller, doors 101A/101B/110 with reader and strike, and a camera.</summary>
    internal static void SmallJob(JobDesign d, Func<string, Guid> part)
    {
        // The design ends up with one closet, which holds 1 controller, 3 readers, 3 strikes and 1
        // camera. The Sold test's differences are counted against these numbers.
        var closet = d.AddLocation(LocationKind.Room, "110", "IDF 1", closet: true);
        d.AddEquipment(ComponentTypes.Controller.Key, part("MER-1502"), closet.Id, "ACP-1");
        foreach (var tag in new[] { "101A", "101B", "110" })
        {
            var door = d.AddDoor(tag);
            door.ClosetId = closet.Id;
            d.SetOnDoor(door, ComponentTypes.Reader.Key, true)!.PartId = part("HID-R10");
            d.SetOnDoor(door, ComponentTypes.Lock.Key, true)!.PartId = part("SDC-E75");
        }
        var cam = d.AddDevice(ComponentTypes.Camera.Key, "CAM-1");
        cam.PartId = part("AXIS-P3265");
        cam.ClosetId = closet.Id;
    }

    /// <summary>
    /// Writes a PDF with the given number of pages, each 612 × 792 points with one rectangle, and
    /// returns its path. The folder is created first because the data sheet is written before any
    /// other file.
    /// </summary>
    private string DataSheet(string name, int pages)
    {
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, name);
        using (var stream = File.Create(path))
        using (var doc = SKDocument.CreatePdf(stream))
        {
            for (var i = 0; i < pages; i++) { doc.BeginPage(612, 792).DrawRect(50, 50, 100, 100, new SKPaint()); doc.EndPage(); }
            // Close finishes the PDF before the stream is disposed. Without it, the file would not
            // be a complete PDF when PageCount reads it.
            doc.Close();
        }
        return path;
    }

    /// <summary>
    /// Sets the save path the next export command will receive and returns it, so PageCount can
    /// read the same file afterwards.
    /// </summary>
    private string Out(string name) => _dialogs.File = Path.Combine(_folder, name);

    [AvaloniaFact]   // the preview is an Avalonia bitmap
    public async Task DrawingSetPreviewsExportsAndIsIssued()
    {
        _ws.SelectedTab = JobWorkspaceViewModel.TabDrawings;
        var drawings = _ws.Drawings;
        // The set has a cover with the sheet index, then three sheets for the one closet:
        // access-control riser, CCTV riser and battery calculations.
        Assert.Equal(["Cover Sheet & Sheet Index", "110 IDF 1 Access Control Riser", "110 IDF 1 CCTV Riser",
            "110 IDF 1 Battery Calculations"], drawings.Sheets.Select(s => s.Title));
        Assert.NotNull(drawings.Preview);
        Assert.Equal("4 sheets · not issued yet", drawings.Summary);

        drawings.ZoomInCommand.Execute(null);
        drawings.ZoomInCommand.Execute(null);
        Assert.Equal(1.25, drawings.Zoom);
        drawings.ZoomFitCommand.Execute(null);
        Assert.True(drawings.IsFit);

        Out("set.pdf");
        await drawings.ExportPdfCommand.ExecuteAsync(null);
        // The exported PDF has one page per sheet, four in all.
        Assert.Equal(4, SubmittalPdf.PageCount(_dialogs.File!));

        // For the DXF export the dialog answers with a folder rather than a file. One file is
        // written per sheet, named by sheet number and title.
        _dialogs.File = _folder;
        await drawings.ExportDxfCommand.ExecuteAsync(null);
        var riser = CadFileReader.Read(Path.Combine(_folder, "AD.002 110 IDF 1 Access Control Riser.dxf"));
        Assert.NotEmpty(riser.Shapes);

        // Picks the last label set offered. For this design it counts 5 labels.
        drawings.LabelSet = DrawingsViewModel.LabelSets[^1];
        Assert.Equal("5 labels", drawings.LabelCount);
        Out("labels.pdf");
        await drawings.MakeLabelsCommand.ExecuteAsync(null);
        Assert.Equal(1, SubmittalPdf.PageCount(_dialogs.File!));

        // The issue prompt's text is answered here. Issuing records one hash per sheet and makes
        // this revision 0.
        _dialogs.Text = "For construction";
        await drawings.IssueCommand.ExecuteAsync(null);
        var issue = Assert.Single(_ws.Job.Issues);
        Assert.Equal(4, issue.SheetHashes.Count);
        Assert.StartsWith("4 sheets · last issued rev 0 on", drawings.Summary);

        // A new card door changes the closet's riser and battery sheets; the cover's index stays the same.
        var door = _ws.Design.AddDoor("102");
        door.ClosetId = _ws.Design.Closets.Single().Id;
        _ws.Design.SetOnDoor(door, ComponentTypes.Reader.Key, true);
        drawings.RefreshCommand.Execute(null);
        // After the refresh, only sheets whose content differs from the issued hashes have a
        // non-empty Status.
        Assert.Equal(["110 IDF 1 Access Control Riser", "110 IDF 1 Battery Calculations"],
            drawings.Sheets.Where(s => s.Status.Length > 0).Select(s => s.Title));
    }

    [AvaloniaFact]
    public async Task PlotToPdfFitsTheSheetsOnTheChosenPaper()
    {
        _ws.Drawings.OpenPlotCommand.Execute(null);
        var plot = _ws.Drawings.Plot!;
        Assert.Equal("PDF file", plot.Output);
        Assert.Equal("Tabloid 11 × 17", plot.Paper);
        // The second sheet choice prints a single page.
        plot.Sheets = PlotVm.SheetChoices[1];
        Out("plot.pdf");
        await plot.PlotCommand.ExecuteAsync(null);

        // A finished plot closes the plot panel by setting Plot back to null.
        Assert.Null(_ws.Drawings.Plot);
        Assert.Equal(1, SubmittalPdf.PageCount(_dialogs.File!));
    }

    [Fact]
    public async Task SoldItemsComeFromTheQ360CsvAndAreCheckedAgainstTheDesign()
    {
        var sold = _ws.Sold;
        _dialogs.File = Path.Combine(_folder, "bad.csv");
        // The file has neither the expected headers nor any Qty column, so the import reports that
        // it can't read the file and leaves the list empty.
        File.WriteAllText(_dialogs.File, "Project,Item\nJ-7,HID-R10\n");
        await sold.UpdateFromQ360Command.ExecuteAsync(null);
        Assert.Equal(["Can't read that file"], _dialogs.Messages);
        Assert.True(sold.IsEmpty);

        // Only the three lines of type P become sold items. The L and M lines are left out, which
        // produces the second message.
        File.WriteAllText(_dialogs.File, """
            Project No.,Con Item No.,Order No.,T,Master No.,Vend. PrtNo.,Manufacturer,Description,Qty,Group 1
            J-7,1,50,P,HID-R10,R10,HID,Reader,3,Access
            J-7,2,50,P,SDC-E75,E75,SDC,Strike,2,Access
            J-7,3,50,P,AXIS-P3265,P3265,Axis,Camera,2,Video
            J-7,4,50,L,LABOR,,,Install,16,Access
            J-7,5,50,M,MISC,,,Wire,1,Access
            """);
        await sold.UpdateFromQ360Command.ExecuteAsync(null);

        Assert.Equal(3, _ws.Design.SoldItems.Count);
        Assert.Equal("J-7", _ws.Job.Q360ProjectId);
        Assert.Equal(["Can't read that file", "Sold items"], _dialogs.Messages);   // the skipped-labor note
        Assert.StartsWith("3 sold lines · 3 parts · orders 50", sold.Summary);
        // The reader is missing from the differences because it has 3 designed and 3 sold.
        sold.OnlyDifferences = true;
        // Strikes: 3 designed, 2 sold; camera: 1 designed, 2 sold; the controller was never sold.
        Assert.Equal([("LP1502", "+1 over"), ("E75", "+1 over"), ("P3265", "1 not in design")],
            sold.Rows.Select(r => (r.PartNumber, r.Difference)));
    }

    [Fact]
    public async Task SubmittalIsBuiltReviewedAndResubmitted()
    {
        _ws.SelectedTab = JobWorkspaceViewModel.TabSubmittals;
        var subs = _ws.Submittals;
        // There is one row for each of the four parts used in the design.
        Assert.Equal(4, subs.Rows.Count);
        subs.PickWithSheetsCommand.Execute(null);
        Assert.Equal(["HID"], subs.Rows.Where(r => r.Include).Select(r => r.Manufacturer));

        // The controller is included by hand even though it has no data sheet yet.
        subs.Rows.Single(r => r.Manufacturer == "Mercury").Include = true;

        subs.IncludeDrawings = false;
        // With drawings left out, the outline is the cover, the product index, then one
        // manufacturer heading followed by its product line for each included part.
        await subs.PreviewCommand.ExecuteAsync(null);
        Assert.Equal(["Cover", "Product index", "HID", "1.  HID  R10  —  HID-R10", "MERCURY", "2.  Mercury  LP1502  —  MER-1502"],
            subs.Outline.Select(o => o.Text));
        subs.SelectedOutline = subs.Outline.Single(o => o.Text == "MERCURY");
        // Moving the Mercury heading up puts it at index 2, ahead of HID.
        subs.MoveUpCommand.Execute(null);
        Assert.Equal("MERCURY", subs.Outline[2].Text);

        // The missing data sheet for the controller, added from its row after the preview: the
        // hand-made order stays and the sheet is in the next preview and in the package.
        subs.BackToPickingCommand.Execute(null);
        _dialogs.File = DataSheet("controller.pdf", 1);
        // The command takes the row as its parameter and stores the picked file as that part's
        // data sheet, which clears IsMissing.
        await subs.AddDataSheetCommand.ExecuteAsync(subs.Rows.Single(r => r.Manufacturer == "Mercury"));
        Assert.False(subs.Rows.Single(r => r.Manufacturer == "Mercury").IsMissing);
        await subs.PreviewCommand.ExecuteAsync(null);
        Assert.Equal("MERCURY", subs.Outline[2].Text);
        // Cover and index take pages 1 and 2, so the controller's one-page sheet, now listed
        // first, starts on page 3.
        Assert.Equal("p. 3", subs.Outline[3].PageText);

        Out("sub01.pdf");
        await subs.BuildCommand.ExecuteAsync(null);
        var first = Assert.Single(_ws.Job.Submittals);
        Assert.Equal(5, SubmittalPdf.PageCount(_dialogs.File!));      // cover, index, 2 + 1 data sheet pages
        Assert.Equal((5, "Product Data"), (first.PageCount, first.Title));

        // The review: the marked-up PDF, two comments of which one is removed, the letter, a resubmittal.
        subs.SelectedSent = subs.History.Single();
        // Review is available once a sent submittal is selected from History.
        var review = subs.Review!;
        _dialogs.File = DataSheet("marked.pdf", 1);
        await review.AttachReviewCommand.ExecuteAsync(null);
        Assert.True(review.HasReviewFile);
        review.AddCommentCommand.Execute(null);
        review.AddCommentCommand.Execute(null);
        review.Selected = review.Comments[0];
        await review.RemoveCommentCommand.ExecuteAsync(null);
        // Comment 1 removed: the next is numbered past the highest, 3, not a second 2.
        review.AddCommentCommand.Execute(null);
        Assert.Equal(["2", "3"], review.Comments.Select(c => c.Item));
        await review.RemoveCommentCommand.ExecuteAsync(null);
        var comment = review.Comments.Single();
        comment.Text = "Show mounting height";
        comment.Status = CommentStatuses.Text(CommentStatus.Resolved);
        Assert.Equal("1 comments · 0 open · 1 closed", review.Counts);
        Out("letter.pdf");
        await review.ResponseLetterCommand.ExecuteAsync(null);
        Assert.Equal(1, SubmittalPdf.PageCount(_dialogs.File!));

        // With the submittal's status set to revise and resubmit, resubmitting becomes possible.
        subs.History.Single().Status = SubmittalStatuses.Text(SubmittalStatus.ReviseAndResubmit);
        Assert.True(review.CanResubmit);
        review.ResubmitCommand.Execute(null);
        Assert.True(subs.IsResubmittal);
        // Cancelling leaves resubmittal mode. Resubmit is then run again, so the second build is
        // the one linked to number 1.
        subs.CancelResubmitCommand.Execute(null);
        Assert.False(subs.IsResubmittal);
        review.ResubmitCommand.Execute(null);
        Out("sub02.pdf");
        await subs.BuildCommand.ExecuteAsync(null);
        // The second build is numbered 2 and records which submittal it resubmits.
        Assert.Equal(1, _ws.Job.Submittals.Single(s => s.Number == 2).ResubmittalOf);
    }
}
