/*
 * Drives the Plans tab end to end. Each test creates one job in a fresh temporary data folder and
 * shows PlansView bound to that job's PlansViewModel in a headless window. Dialog replies are
 * scripted through ScriptedDialogs. The test then closes and reopens the job to check what the
 * store kept. The PlanCanvas whose Selected set the tests fill comes from Tab(). ReopenAsync
 * depends on the folder holding only the one job made in InitializeAsync.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Desktop.Views;
using Headend.Tests.DesktopVm;
using Headend.UI.Controls;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Headend.Tests.DesktopPlans;

/// <summary>The Plans tab: PlansViewModel as JobWorkspaceViewModel builds it, shown in PlansView (which
/// attaches its PlanCanvas), over a real JobStore on an empty data folder. "Reopening" closes the job
/// and opens it again from the Jobs page.</summary>
[Collection("HEADEND_DATA")]
public sealed class PlansJobTests : IAsyncLifetime
{
    /// <summary>
    /// A unique folder per test instance, so no two instances share a store. Every input file is
    /// written here too.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-plans-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the replies the view models' prompts read: Text answers text prompts, File answers
    /// file pickers and Confirm answers the delete prompt. Messages collects what was shown. Set
    /// each reply before the command that asks for it.
    /// </summary>
    private readonly ScriptedDialogs _dialogs = new();
    private MainViewModel _main = null!;
    private Window? _window;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        // The variable is process-wide. Being in the HEADEND_DATA collection makes xUnit run this
        // class one test at a time with the other classes in that collection.
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _main = new MainViewModel(await AppServices.StartAsync()) { Dialogs = _dialogs };
        await _main.Jobs.LoadAsync();
        _main.Jobs.StartNewJobCommand.Execute(null);
        _main.Jobs.NewNumber = "P-1";
        _main.Jobs.NewName = "Plans";
        await _main.Jobs.CreateJobCommand.ExecuteAsync(null);
    }

    public async Task DisposeAsync()
    {
        _window?.Close();
        await _main.CloseJobAsync();
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>The open job's Plans tab on screen, as the workspace shows it.</summary>
    private (PlansViewModel Vm, PlanCanvas Canvas) Tab()
    {
        // Only one window is kept. A second Tab() call, as ReopenAsync makes, closes the old view
        // before showing a new one.
        _window?.Close();
        var vm = _main.OpenJob!.Plans;
        var view = new PlansView { DataContext = vm };
        _window = new Window { Content = view, Width = 1400, Height = 900 };
        _window.Show();
        // Single() throws unless the shown PlansView holds exactly one PlanCanvas.
        return (vm, view.GetLogicalDescendants().OfType<PlanCanvas>().Single());
    }

    private async Task<PlansViewModel> ReopenAsync()
    {
        // LoadAsync refreshes the Jobs rows after closing. Rows.Single() then relies on only one
        // job existing in the folder.
        await _main.CloseJobAsync();
        await _main.Jobs.LoadAsync();
        await _main.Jobs.OpenCommand.ExecuteAsync(_main.Jobs.Rows.Single());
        return Tab().Vm;
    }

    private string Input(string name, string text)
    {
        // Inputs go under the data folder so DisposeAsync deletes them with the store.
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A minimal DXF written as alternating group-code and value lines. It has layers A-WALL and
    /// A-FURN, two A-WALL lines that run 480 units along x and then 360 up, and a radius-30 circle
    /// on A-FURN. The trailing empty string ends the text with a newline after EOF.
    /// </summary>
    private static string Dxf() => string.Join("\n",
        "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "1", "0", "ENDSEC",
        "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER", "70", "2",
        "0", "LAYER", "2", "A-WALL", "70", "0", "62", "7", "0", "LAYER", "2", "A-FURN", "70", "0", "62", "3",
        "0", "ENDTAB", "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES",
        "0", "LINE", "8", "A-WALL", "10", "0", "20", "0", "30", "0", "11", "480", "21", "0", "31", "0",
        "0", "LINE", "8", "A-WALL", "10", "480", "20", "0", "30", "0", "11", "480", "21", "360", "31", "0",
        "0", "CIRCLE", "8", "A-FURN", "10", "100", "20", "100", "30", "0", "40", "30",
        "0", "ENDSEC", "0", "EOF", "");

    [AvaloniaFact]
    public async Task APlanWithItsScaleCalibrationDrawingAndPinsIsThereAfterReopening()
    {
        _main.OpenJob!.Design.AddDoor("101");
        var (vm, _) = Tab();
        _dialogs.Text = "Level 1";
        _dialogs.File = Input("room.dxf", Dxf());
        await vm.AddPlanCommand.ExecuteAsync(null);
        var plan = Assert.Single(vm.Plans);
        Assert.Equal("Level 1", plan.Name);
        Assert.Contains("Drawing added", _dialogs.Messages);
        // Each DXF layer should appear as a layer with the BG| prefix. Order() makes the check
        // independent of import order.
        Assert.Equal(["BG|A-FURN", "BG|A-WALL"], vm.Layers.Where(l => l.Name.StartsWith("BG|")).Select(l => l.Name).Order());

        vm.ShowBackgroundLayersCommand.Execute("off");
        Assert.All(vm.Layers.Where(l => l.Name.StartsWith("BG|")), l => Assert.False(l.Visible));
        vm.PlanScale = PlansViewModel.ScaleChoices[0];
        Assert.Equal(48, plan.PrintScale);

        // Calibrate: a reply that isn't a length keeps the tool; a length rescales the plan.
        vm.SetToolCommand.Execute(PlanTool.Calibrate);
        _dialogs.Text = "forty";
        // The two points are 40 units apart. The non-numeric reply must leave the tool on
        // Calibrate so the user can try again.
        vm.Calibrate(new Pt(0, 0), new Pt(40, 0));
        Assert.Equal(PlanTool.Calibrate, vm.CurrentTool);
        Assert.Contains("Distance not understood", _dialogs.Messages);
        _dialogs.Text = "80'";
        // 80 feet over the same 40 units gives 80 / 40 = 2 feet per pixel, and the tool goes back
        // to Select.
        vm.Calibrate(new Pt(0, 0), new Pt(40, 0));
        Assert.Equal(PlanTool.Select, vm.CurrentTool);
        Assert.Equal(2, plan.Underlay!.FeetPerPixel, 6);

        // Draw a line from the command line, undo it and redo it; place the door's pin.
        vm.CommandText = "L"; vm.RunCommandCommand.Execute(null);
        vm.CommandText = "0,0"; vm.RunCommandCommand.Execute(null);
        vm.CommandText = "@10,0"; vm.RunCommandCommand.Execute(null);
        var line = Assert.Single(plan.Entities);
        Assert.Equal([new Pt(0, 0), new Pt(10, 0)], line.Points);
        vm.UndoCmdCommand.Execute(null);
        Assert.Empty(plan.Entities);
        vm.RedoCmdCommand.Execute(null);
        Assert.Single(plan.Entities);
        Assert.False(vm.Palette.Single().IsPlaced);
        // StartPlace arms the door's palette item, and PlaceAt then drops its pin at (5,5) on the
        // selected plan.
        vm.StartPlaceCommand.Execute(vm.Palette.Single());
        vm.PlaceAt(new Pt(5, 5));
        Assert.Equal("on this plan", vm.Palette.Single().PlacedWhere);

        // Reopening builds new view models from the store, so the checks below read saved state,
        // not objects still in memory.
        vm = await ReopenAsync();
        plan = vm.SelectedPlan!;
        Assert.Equal(("Level 1", 48.0), (plan.Name, plan.PrintScale));
        Assert.Equal(2, plan.Underlay!.FeetPerPixel, 6);
        Assert.Equal([new Pt(0, 0), new Pt(10, 0)], Assert.Single(plan.Entities).Points);
        Assert.Contains(vm.Layers, l => l.Name == "BG|A-WALL" && !l.Visible);
        var pin = Assert.Single(_main.OpenJob!.Design.Placements);
        Assert.Equal((plan.Id, 5.0, 5.0), (pin.PlanId, pin.X, pin.Y));
    }

    [AvaloniaFact]
    public async Task RenamingRemovingAndADwgBackground()
    {
        var (vm, _) = Tab();
        _dialogs.Text = "Plan A";
        // A .dwg name with text content. The import should report that it can't use the drawing
        // yet still create the plan, just with no underlay.
        _dialogs.File = Input("old.dwg", "not a dxf");
        await vm.AddPlanCommand.ExecuteAsync(null);
        Assert.Contains("Can't use that drawing", _dialogs.Messages);
        Assert.Null(vm.SelectedPlan!.Underlay);

        _dialogs.Text = "Plan B";
        // Rename and remove act on the selected plan, the one just added. The new name comes from
        // the scripted text reply.
        await vm.RenamePlanCommand.ExecuteAsync(null);
        Assert.Equal("Plan B", vm.Plans.Single().Name);
        await vm.RemovePlanCommand.ExecuteAsync(null);
        Assert.Empty(vm.Plans);
        Assert.True(vm.IsEmpty);
        Assert.Empty((await ReopenAsync()).Plans);
    }

    [AvaloniaFact]
    public async Task ShapesCopiedOnOnePlanPasteOnAnotherAndBlocksExplode()
    {
        var (vm, canvas) = Tab();
        // A null file reply creates each plan with no background drawing.
        _dialogs.File = null;   // no background for these plans
        _dialogs.Text = "One";
        await vm.AddPlanCommand.ExecuteAsync(null);
        var one = vm.SelectedPlan!;
        vm.AddEntity(new CadEntity { Kind = CadKind.Rect, Points = [new(0, 0), new(8, 4)] });
        vm.AddEntity(new CadEntity { Kind = CadKind.Circle, Points = [new(20, 0), new(22, 0)] });
        // The canvas selection is filled directly with entity ids. MakeBlock then puts everything
        // selected under one shared group id.
        foreach (var e in one.Entities) canvas.Selected.Add(e.Id);
        vm.MakeBlockCommand.Execute(null);
        // OfType<Guid> drops null groups, so a single distinct value means every entity carries
        // the same non-null group.
        Assert.Single(one.Entities.Select(e => e.Group).Distinct().OfType<Guid>());
        vm.CopySelection();

        _dialogs.Text = "Two";
        await vm.AddPlanCommand.ExecuteAsync(null);
        var two = vm.SelectedPlan!;
        // Pasting onto plan Two should drop the grouping and give the copies fresh ids. The copies
        // should also be moved so their bounding box's lower-left corner sits at (100,100).
        vm.Paste(new Pt(100, 100));
        Assert.Equal(2, two.Entities.Count);
        Assert.All(two.Entities, e => Assert.Null(e.Group));
        Assert.Equal((100.0, 100.0), (DetailOps.Bounds(two.Entities).MinX, DetailOps.Bounds(two.Entities).MinY));
        Assert.DoesNotContain(two.Entities, e => one.Entities.Any(o => o.Id == e.Id));

        // Back on plan One, selecting its grouped shapes lets ExplodeBlock clear their group ids.
        vm.SelectedPlan = one;
        foreach (var e in one.Entities) canvas.Selected.Add(e.Id);
        vm.ExplodeBlockCommand.Execute(null);
        Assert.All(one.Entities, e => Assert.Null(e.Group));
        Assert.Equal(2, (await ReopenAsync()).Plans.Single(p => p.Name == "Two").Entities.Count);
    }

    [AvaloniaFact]
    public async Task AVisioFileBecomesASavedDetailThatGoesOnADetailSheet()
    {
        var (vm, _) = Tab();
        _dialogs.File = Path.Combine(_folder, "rex.vsdx");
        WriteVisio(_dialogs.File);
        _dialogs.Text = "REX wiring";
        await vm.NewDetailFromVisioFileCommand.ExecuteAsync(null);
        var saved = Assert.Single(vm.Library);
        Assert.Equal("REX wiring", saved.Name);
        Assert.Same(saved, vm.SelectedLibraryItem);

        // Ticking the only choice and adding ticked items should create a detail sheet. The sheet
        // refers to the library item by TemplateId and holds its two shapes as entities.
        vm.Choices.Single().Use = true;
        await vm.AddTickedCommand.ExecuteAsync(null);
        var sheet = Assert.Single(vm.Plans);
        Assert.True(sheet.IsDetailSheet);
        Assert.Equal(saved.Id, Assert.Single(sheet.Details).TemplateId);
        Assert.Equal(2, sheet.Entities.Count);
        Assert.Equal("REX wiring", Assert.Single(vm.SheetDetails).Name);

        // Deleting the library item must not remove the shapes already copied onto the job's
        // sheet.
        _dialogs.Confirm = true;
        await vm.DeleteLibraryItemCommand.ExecuteAsync(null);
        Assert.Empty(vm.Library);
        vm = await ReopenAsync();
        Assert.Equal(2, vm.Plans.Single().Entities.Count);   // the job keeps its copy
    }

    [AvaloniaFact]
    public async Task APinsIconAndSizeAreKeptAndItsIconCanBecomeItsPartsIcon()
    {
        // A one-row parts list with CRLF line ends. Imported through the Parts page, it leaves
        // exactly one part in the index.
        _dialogs.File = Input("parts.csv", "Master No.,T,Part No.,Description,Manufacturer,Master Group,Class,Inactive\r\n"
            + "AX-1,P,P3265,Dome camera,Axis,Video,Cameras,\r\n");
        await _main.Parts.LoadAsync();
        await _main.Parts.ImportQ360Command.ExecuteAsync(null);
        var part = Assert.Single(_main.Services.PartIndex.All);
        var camera = _main.OpenJob!.Design.AddDevice("camera", "C1");
        // The device is tied to the part before the tab opens, so its pin can later pass its icon
        // to that part.
        camera.PartId = part.Id;
        var (vm, canvas) = Tab();
        _dialogs.File = null;
        _dialogs.Text = "Level 1";
        await vm.AddPlanCommand.ExecuteAsync(null);
        vm.StartPlaceCommand.Execute(vm.Palette.Single(p => p.Id == camera.Id));
        vm.PlaceAt(new Pt(3, 3));
        canvas.Selected.Add(_main.OpenJob.Design.Placements.Single().Id);
        // The canvas selection was changed directly, so the view model is told explicitly that the
        // pin is selected.
        vm.SelectionChanged();

        vm.PinIcon = PlansViewModel.IconChoices[2];
        // 250 percent should be stored as an icon scale of 2.5, and the "90" argument as a
        // rotation of 90 degrees.
        vm.PinSizePercent = 250;
        vm.RotateCommand.Execute("90");
        Assert.True(vm.CanIconForPart);
        // CanIconForPart is true here because the selected pin is for a device that has a part.
        // The command writes the chosen icon key onto that part's engineering data.
        await vm.UseIconForPartCommand.ExecuteAsync(null);
        Assert.Equal(PlansViewModel.IconChoices[2].Icon!.Key, part.Engineering.PlanIcon);

        await ReopenAsync();
        var pin = _main.OpenJob!.Design.Placements.Single();
        Assert.Equal((PlansViewModel.IconChoices[2].Icon!.Key, 2.5, 90.0), (pin.Icon, pin.IconScale, pin.Rotation));
    }

    /// <summary>A one-page .vsdx with a 2" x 1" box and a line, as Visio stores them.</summary>
    private static void WriteVisio(string path)
    {
        const string v = "http://schemas.microsoft.com/office/visio/2012/main", r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Builds one shape with its pin position, size and a single geometry section made of the
        // given rows.
        static string Shape(int id, double x, double y, double w, double h, string rows) =>
            $"<Shape ID=\"{id}\" Type=\"Shape\"><Cell N=\"PinX\" V=\"{x}\"/><Cell N=\"PinY\" V=\"{y}\"/><Cell N=\"Width\" V=\"{w}\"/>" +
            $"<Cell N=\"Height\" V=\"{h}\"/><Section N=\"Geometry\" IX=\"0\">{rows}</Section></Shape>";
        static string Row(int ix, string t, double x, double y) => $"<Row T=\"{t}\" IX=\"{ix}\"><Cell N=\"X\" V=\"{x}\"/><Cell N=\"Y\" V=\"{y}\"/></Row>";
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next CreateEntry, because an archive in
        // Create mode allows only one open entry at a time. Disposing zip at the end of the method
        // finishes the package.
        void Put(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        Put("visio/document.xml", $"<VisioDocument xmlns=\"{v}\"/>");
        // The only page points through relationship rId1 to page1.xml, which the rels part
        // resolves.
        Put("visio/pages/pages.xml", $"<Pages xmlns=\"{v}\" xmlns:r=\"{r}\"><Page ID=\"0\" NameU=\"Page-1\"><Rel r:id=\"rId1\"/></Page></Pages>");
        Put("visio/pages/_rels/pages.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Target=\"page1.xml\"/></Relationships>");
        // Shape 1 is a closed 2 by 1 rectangle path pinned at (2,2). Shape 2 is a 1-unit line at
        // half the height of a 1 by 0.5 box pinned at (4.5,2). Together they give the two entities
        // the detail test expects.
        Put("visio/pages/page1.xml", $"<PageContents xmlns=\"{v}\"><Shapes>" +
            Shape(1, 2, 2, 2, 1, Row(1, "MoveTo", 0, 0) + Row(2, "LineTo", 2, 0) + Row(3, "LineTo", 2, 1) + Row(4, "LineTo", 0, 1) + Row(5, "LineTo", 0, 0)) +
            Shape(2, 4.5, 2, 1, 0.5, Row(1, "MoveTo", 0, 0.25) + Row(2, "LineTo", 1, 0.25)) + "</Shapes></PageContents>");
    }
}
