/*
 * Checks what the drawing set, the submittal lines and the sold-versus-designed comparison make of
 * one small job. Four fixed parts, one of them with a data sheet, feed a PartIndex. SmallJob fills
 * a fresh design through DrawingsSoldSubmittalsTests.SmallJob, looking up part ids by the codes in
 * Ids. Build draws every sheet at 36 by 24 with a fixed company, drafter and initials function, so
 * sheets from two builds can be compared by their content hashes.
 */
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Submittals;
using Xunit;

namespace Headend.Tests.DesktopDrawings;

/// <summary>What the sheet builders, SubmittalPlanner and SoldCheck make of a small job.</summary>
public sealed class DrawingRulesTests
{
    /// <summary>
    /// Makes a part whose number and description are both the code; with sheet set, it carries one
    /// data sheet stored under "k-" plus the code.
    /// </summary>
    private static Part Part(string code, string mfr, string category, bool sheet = false) => new()
    {
        Manufacturer = mfr, PartNumber = code, Description = code, Category = category,
        Documents = sheet ? [new() { Kind = PartDocumentKind.DataSheet, FileName = code + ".pdf", StorageKey = "k-" + code }] : [],
    };

    private static readonly Part Reader = Part("R10", "HID", "Readers", sheet: true);
    private static readonly Part Strike = Part("E75", "SDC", "Strikes");
    private static readonly Part Panel = Part("LP1502", "Mercury", "Controllers");
    /// <summary>
    /// The camera part has no category, which lets the submittal tests reach the fallback section
    /// and the uncategorized group.
    /// </summary>
    private static readonly Part Camera = Part("P3265", "Axis", "");
    private static readonly PartIndex Parts = new([Reader, Strike, Panel, Camera]);
    private static readonly Dictionary<string, Guid> Ids = new()
        { ["HID-R10"] = Reader.Id, ["SDC-E75"] = Strike.Id, ["MER-1502"] = Panel.Id, ["AXIS-P3265"] = Camera.Id };

    private static JobDesign SmallJob()
    {
        var d = new JobDesign(new Job { JobNumber = "J-7", Name = "Clinic" }, [], [], []);
        DrawingsSoldSubmittalsTests.SmallJob(d, code => Ids[code]);
        return d;
    }

    private static List<Sheet> Build(JobDesign d) => DrawingSet.Build(d, Parts,
        new CompanyStandards { CompanyName = "Acme Security", SheetWidth = 36, SheetHeight = 24 }, "Pat Lee", _ => "PL", DateTimeOffset.Now);

    private static List<string> Texts(Sheet s) => s.Shapes.OfType<TextShape>().Select(t => t.Text).ToList();

    [Fact]
    public void EachSheetHoldsItsPartOfTheSmallJob()
    {
        var sheets = Build(SmallJob());
        // There is one sheet each for the cover, the access riser, video and the battery
        // calculations, numbered in that order.
        Assert.Equal(["AD.001", "AD.002", "AD.003", "AD.004"], sheets.Select(s => s.Number));
        var (cover, access, video, battery) = (sheets[0], sheets[1], sheets[2], sheets[3]);

        // The cover indexes every sheet by number and title; every sheet carries the title block.
        Assert.All(sheets.Skip(1), s => Assert.Contains(s.Title, Texts(cover)));
        Assert.All(sheets, s => Assert.Contains("Acme Security", Texts(s)));
        Assert.All(sheets, s => Assert.Equal((36, 24), (s.Width, s.Height)));

        // The access riser: the closet's controller and each door with its parts; no camera.
        Assert.Contains(Texts(access), t => t.Contains("LP1502"));
        Assert.Equal(3, Texts(access).Count(t => t.StartsWith("Door 1")));
        Assert.Contains(Texts(access), t => t.Contains("HID R10"));
        Assert.DoesNotContain(Texts(access), t => t.Contains("P3265"));
        // The camera appears on the video sheet by its tag or its part number.
        Assert.Contains(Texts(video), t => t.Contains("CAM-1") || t.Contains("P3265"));
        Assert.Equal("110 IDF 1 Battery Calculations", battery.Title);
    }

    [Fact]
    public void AJobWithoutClosetsGetsOnlyTheCoverAndIssuesTrackChangedSheets()
    {
        var empty = new JobDesign(new Job { Name = "Empty" }, [], [], []);
        // With no closets, only the cover sheet is built.
        Assert.Equal(["Cover Sheet & Sheet Index"], Build(empty).Select(s => s.Title));

        var d = SmallJob();
        var before = Build(d);
        // The issue records a content hash for every sheet, keyed by sheet key, and the first
        // issue is number 0.
        var issue = DrawingSet.CreateIssue(d, before, "First", "ISSUED FOR CONSTRUCTION", "Pat Lee", _ => "PL", DateTimeOffset.Now);
        d.Job.Issues = [issue];
        Assert.Equal(0, issue.Number);
        Assert.All(before, s => Assert.Equal(s.ContentHash, issue.SheetHashes[s.Key]));

        // Renaming a door changes only the riser it is drawn on, and the title block shows the issue.
        d.Doors[0].Tag = "101C";
        var after = Build(d);
        // Comparing each new hash with the one recorded at issue picks out the changed sheets,
        // here only the access riser AD.002.
        Assert.Equal(["AD.002"], after.Where(s => s.ContentHash != issue.SheetHashes[s.Key]).Select(s => s.Number));
        Assert.Contains("ISSUED FOR CONSTRUCTION", Texts(after[0]));
        Assert.Contains("First", Texts(after[0]));
    }

    [Fact]
    public void SubmittalLinesSumQuantitiesAndFallBackForTheirSection()
    {
        var d = SmallJob();
        d.Devices.First(x => x.PartId == Strike.Id).Quantity = 0;   // still one
        d.Devices.First(x => x.PartId == Camera.Id).Responsibility = Responsibility.Others;
        // The reader's sold row names a system, which becomes the reader line's section in place
        // of the part's category.
        d.SoldItems.Add(new SoldItem { PartId = Reader.Id, System = "Access Control", Quantity = 3 });
        var extra = Part("PS-1", "Altronix", "Power");
        var parts = new PartIndex([Reader, Strike, Panel, Camera, extra]);
        d.SoldItems.Add(new SoldItem { PartId = extra.Id, Quantity = 1.5m });

        var lines = SubmittalPlanner.Lines(d, parts, includeSoldOnly: false);
        // Worked lines: R10 takes its section from the sold system, and LP1502 and E75 fall back
        // to their categories. P3265 has no category and goes under Other. The zeroed strike still
        // adds to the strike total of 3.
        Assert.Equal([("Access Control", "R10", 3), ("Controllers", "LP1502", 1), ("Other", "P3265", 1), ("Strikes", "E75", 3)],
            lines.Select(l => (l.Section, l.PartNumber, l.Quantity)));
        // Responsibility.Others on the camera marks its line as by others.
        Assert.True(lines.Single(l => l.PartNumber == "P3265").ByOthers);
        Assert.Equal([("k-R10", "R10.pdf")], lines.Single(l => l.PartNumber == "R10").DataSheets);

        var withSold = SubmittalPlanner.Lines(d, parts, includeSoldOnly: true);
        var soldOnly = withSold.Single(l => l.SoldOnly);
        // The sold-only power supply appears only with includeSoldOnly; its sold quantity of 1.5
        // shows as 2.
        Assert.Equal(("PS-1", 2), (soldOnly.PartNumber, soldOnly.Quantity));

        // Device type groups by category with the uncategorized last.
        Assert.Equal(["Controllers", "Readers", "Strikes", SubmittalPlanner.NoCategory],
            SubmittalPlanner.Group(lines, SubmittalOrder.DeviceType).Select(g => g.Key));
    }

    [Fact]
    public void SoldCheckComparesTotalsAndShowsUnsoldDesignOnlyOnceSomethingIsSold()
    {
        var d = SmallJob();
        // With nothing sold, the comparison is empty.
        Assert.Empty(SoldCheck.Compare(d, Parts));

        d.SoldItems.Add(new SoldItem { PartId = Reader.Id, System = "Access", Quantity = 2 });
        d.SoldItems.Add(new SoldItem { PartId = Reader.Id, System = "Access", Quantity = 2 });
        d.SoldItems.Add(new SoldItem { ItemCode = "X-1", PartNumber = "X-1", System = "Access", Quantity = 1 });
        d.SoldItems.Add(new SoldItem { ItemCode = "X-1", PartNumber = "X-1", System = "Access", Quantity = 1 });
        var rows = SoldCheck.Compare(d, Parts);

        var reader = rows.Single(r => r.PartId == Reader.Id);
        // Two sold rows of 2 give Sold 4, and three readers are designed, so Difference is 3 − 4 =
        // −1.
        Assert.Equal((4m, 3, -1m, true), (reader.Sold, reader.Designed, reader.Difference, reader.HasDataSheet));
        var unknown = rows.Single(r => r.PartNumber == "X-1");
        // Sold items without a part id still total by their code: two rows of 1 give 2, with
        // nothing designed.
        Assert.Equal((2m, 0), (unknown.Sold, unknown.Designed));
        // Once anything is sold, designed parts with no sold line are listed under the system
        // "(not sold)".
        Assert.Equal(["E75", "LP1502", "P3265"], rows.Where(r => r.System == "(not sold)").Select(r => r.PartNumber).Order());
        // FloorFromArea keeps a leading "Level n" from an area name and returns null when there is
        // none.
        Assert.Equal("Level 2", SoldCheck.FloorFromArea("Level 2 Equipment"));
        Assert.Null(SoldCheck.FloorFromArea("Roof"));
    }
}
