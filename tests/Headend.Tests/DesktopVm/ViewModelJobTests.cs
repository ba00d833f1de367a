using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Headend.Tests.DesktopVm;

/// <summary>Answers every dialog the way a person would in the job under test, and keeps what was said.</summary>
public sealed class ScriptedDialogs : IDialogs
{
    public string? File { get; set; }
    public string? Text { get; set; }
    public bool Confirm { get; set; } = true;
    /// <summary>What the person types into the engineering window before OK or Cancel.</summary>
    public Action<PartEngineeringViewModel>? Engineer { get; set; }
    public List<string> Messages { get; } = [];

    public Task<string?> PickFileAsync(string title, string filterName, params string[] patterns) => Task.FromResult(File);
    public Task<string?> SaveFileAsync(string title, string suggestedName, string filterName, string extension) => Task.FromResult(File);
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(File);
    public Task<bool> ConfirmPartSyncAsync(PartSyncPlan plan, string fileName) => Task.FromResult(Confirm);
    public Task<bool> ConfirmAsync(string title, string message, string okText = "OK", bool danger = false) => Task.FromResult(Confirm);
    public Task<string?> AskTextAsync(string title, string prompt, string initial = "") => Task.FromResult(Text);
    public Task ShowMessageAsync(string title, string message) { Messages.Add(title); return Task.CompletedTask; }
    public Task<int?> ChooseAsync(string title, string prompt, IReadOnlyList<string> options) => Task.FromResult<int?>(0);
    public Task<bool> EditEngineeringAsync(PartEngineeringViewModel vm) { Engineer?.Invoke(vm); return Task.FromResult(Confirm); }
    public void OpenFile(string path) { }
}

/// <summary>The program's own composition (AppServices in local mode, MainViewModel) over an empty
/// data folder, as the README's start command makes it.</summary>
[Collection("HEADEND_DATA")]
public sealed class ViewModelJobTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-vm-" + Guid.NewGuid().ToString("N"));
    private readonly ScriptedDialogs _dialogs = new();
    private MainViewModel _main = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _main = new MainViewModel(await AppServices.StartAsync()) { Dialogs = _dialogs };
        await _main.Jobs.LoadAsync();
    }

    public async Task DisposeAsync()
    {
        await _main.CloseJobAsync();
        ComponentTypes.UseCustom([]);
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private async Task<JobWorkspaceViewModel> NewJobAsync(string number = "J-100", string name = "Lobby")
    {
        _main.Jobs.StartNewJobCommand.Execute(null);
        _main.Jobs.NewNumber = number;
        _main.Jobs.NewName = name;
        await _main.Jobs.CreateJobCommand.ExecuteAsync(null);
        return _main.OpenJob!;
    }

    [Fact]
    public async Task NewJobOpensItsWorkspaceAndDeletingItClosesIt()
    {
        var ws = await NewJobAsync();
        Assert.True(_main.IsJobActive);
        Assert.Equal("J-100 · Lobby", _main.OpenJobName);
        Assert.Same(_dialogs, ws.Dialogs);

        _main.Jobs.Selected = _main.Jobs.Rows.Single();
        _dialogs.Text = "j-100";
        await _main.Jobs.DeleteCommand.ExecuteAsync(null);

        Assert.False(_main.HasOpenJob);
        Assert.Empty(_main.Jobs.Rows);
    }

    [Fact]
    public async Task Q360JobCsvMakesANewJobWithItsSoldItems()
    {
        _dialogs.File = Write("job.csv",
            "Project No.,Title,Customer No.,Branch,Order No.,Con Item No.,Con Type,T,Master No.,Vend. PrtNo.,Manufacturer,Description,Qty",
            "P-1042,Main St Clinic,C77,North,1042,1042-1,SALE,P,HID-20,920NTNNEK00000,HID,Signo 20 reader,12");
        await _main.Jobs.ImportQ360JobCommand.ExecuteAsync(null);
        Assert.Equal("P-1042 · Main St Clinic", _main.OpenJobName);
        Assert.Single(_main.OpenJob!.Design.SoldItems);

        _dialogs.File = Write("bad.csv", "Project No.,Master No.,Qty,Description", "P-1,X,1,Thing");
        await _main.Jobs.ImportQ360JobCommand.ExecuteAsync(null);
        Assert.Equal(["Can't read that file"], _dialogs.Messages);
        Assert.Single(_main.Jobs.Rows);
    }

    [Fact]
    public async Task DeleteRefusedWhenTheTypedNameDoesNotMatch()
    {
        await NewJobAsync();
        _main.Jobs.Selected = _main.Jobs.Rows.Single();
        _dialogs.Text = "J-101";
        await _main.Jobs.DeleteCommand.ExecuteAsync(null);

        Assert.True(_main.HasOpenJob);
        Assert.Equal(["Not deleted"], _dialogs.Messages);
    }

    [Fact]
    public async Task LocationMoveIsUndoneAndKeptAfterReopening()
    {
        var ws = await NewJobAsync();
        var locations = ws.Locations;
        locations.AddBuildingCommand.Execute(null);
        locations.AddFloorCommand.Execute(null);
        var floor = locations.Selected!;
        locations.Selected = null;
        locations.AddBuildingCommand.Execute(null);
        var second = locations.Selected!;

        locations.MoveInto(floor, second.Location.Id);
        Assert.Equal(second.Location.Id, floor.Location.ParentId);
        Assert.True(locations.CanUndoMove);
        locations.UndoMoveCommand.Execute(null);
        Assert.NotEqual(second.Location.Id, floor.Location.ParentId);
        Assert.False(locations.CanUndoMove);

        // A building can't go inside a floor of its own.
        var building = locations.Roots.First(n => n.Children.Contains(floor));
        locations.MoveInto(building, floor.Location.Id);
        Assert.Null(building.Location.ParentId);

        await _main.CloseJobAsync();
        await _main.Jobs.OpenCommand.ExecuteAsync(_main.Jobs.Rows.Single());
        Assert.Equal(3, _main.OpenJob!.Design.Locations.Count);
    }

    [Fact]
    public async Task FieldPlannerBuildsLinkedTasksPerCloset()
    {
        var ws = await NewJobAsync();
        ws.Locations.AddBuildingCommand.Execute(null);
        ws.Locations.AddClosetCommand.Execute(null);
        var tasks = ws.Tasks;

        tasks.PlanFieldCommand.Execute(null);
        var planner = tasks.FieldPlanner!;
        Assert.Single(planner.Stops);
        Assert.True(tasks.IsPlanning);
        await planner.CreateCommand.ExecuteAsync(null);

        Assert.Null(tasks.FieldPlanner);
        var field = ws.Design.Tasks.Where(t => t.Track == Headend.Core.Scheduling.TaskTrack.Field).OrderBy(t => t.SortOrder).ToList();
        // Door steps are skipped for a closet with no doors or devices.
        Assert.Equal(3, field.Count);
        Assert.Equal([field[0].Id], field[1].DependsOn);

        // Planning again replaces what was planned before.
        tasks.PlanFieldCommand.Execute(null);
        await tasks.FieldPlanner!.CreateCommand.ExecuteAsync(null);
        Assert.Equal(3, ws.Design.Tasks.Count(t => t.Track == Headend.Core.Scheduling.TaskTrack.Field));
    }

    [Fact]
    public async Task GcScheduleImportAddsFixedDatesOnceOnly()
    {
        var ws = await NewJobAsync();
        _dialogs.File = Write("schedule.csv",
            "Activity ID,Activity Name,Start,Finish,Duration",
            "A100,Rough-in low voltage,3/2/2026,3/13/2026,10d",
            "A110,Ceiling close-in,3/20/2026,3/20/2026,0d");

        await ws.Tasks.ImportGcScheduleCommand.ExecuteAsync(null);
        ws.Tasks.GcImport!.TickShownCommand.Execute(null);
        await ws.Tasks.GcImport.ApplyCommand.ExecuteAsync(null);
        Assert.Null(ws.Tasks.GcImport);
        Assert.Equal(2, ws.Design.Tasks.Count);

        // The same schedule again: both activities are tied already with the same dates.
        await ws.Tasks.ImportGcScheduleCommand.ExecuteAsync(null);
        await ws.Tasks.GcImport!.ApplyCommand.ExecuteAsync(null);
        Assert.Equal(["GC schedule brought in", "Nothing ticked"], _dialogs.Messages);
        Assert.Equal(2, ws.Design.Tasks.Count);
    }

    [Fact]
    public async Task DoorPresetAppliesAndTheDoorListRoundTripsThroughCsv()
    {
        var ws = await NewJobAsync();
        var doors = ws.Doors;
        var reader = doors.BulkItems.Single(i => i.Type.Key == ComponentTypes.Reader.Key);
        doors.AddDoorCommand.Execute(null);
        reader.Choice = BulkItem.Choices[1];
        doors.ApplyBulkCommand.Execute(null);
        _dialogs.Text = "Card door";
        await doors.SaveAsPresetCommand.ExecuteAsync(null);
        var preset = Assert.Single(doors.Presets);

        doors.AddDoorCommand.Execute(null);
        reader.Choice = BulkItem.Choices[2];
        doors.ApplyBulkCommand.Execute(null);
        Assert.False(ws.Design.Has(doors.Selected!.Door, ComponentTypes.Reader.Key));
        doors.ApplyPresetCommand.Execute(preset);
        Assert.All(ws.Design.Doors, d => Assert.True(ws.Design.Has(d, ComponentTypes.Reader.Key)));

        await doors.DeletePresetCommand.ExecuteAsync(preset);
        Assert.Empty(doors.Presets);

        var csv = Path.Combine(_folder, "doors.csv");
        _dialogs.File = csv;
        await doors.ExportCommand.ExecuteAsync(null);
        await _main.CloseJobAsync();

        var other = await NewJobAsync("J-200", "Annex");
        await other.Doors.ImportCommand.ExecuteAsync(null);
        Assert.Equal(2, other.Doors.Rows.Count);
        Assert.Equal(ws.Design.Doors.Select(d => d.Tag).Order(), other.Design.Doors.Select(d => d.Tag).Order());
    }

    [Fact]
    public async Task TaskChecklistFromATemplateAndTheScheduleExports()
    {
        var ws = await NewJobAsync();
        ws.Tasks.AddTaskCommand.Execute(null);
        var editor = ws.Tasks.Editor!;
        await editor.UseTemplateCommand.ExecuteAsync(null);
        Assert.NotEmpty(editor.Checklist);
        editor.TickAllCommand.Execute(null);
        Assert.All(ws.Design.Tasks.Single().Checklist, c => Assert.True(c.Done));

        var pdf = Path.Combine(_folder, "lookahead.pdf");
        _dialogs.File = pdf;
        await ws.Tasks.ExportLookAheadCommand.ExecuteAsync(null);
        Assert.True(Headend.Output.SubmittalPdf.PageCount(pdf) > 0);
        var csv = Path.Combine(_folder, "schedule.csv");
        _dialogs.File = csv;
        await ws.Tasks.ExportCsvCommand.ExecuteAsync(null);
        Assert.Contains("New task", await System.IO.File.ReadAllTextAsync(csv));
        Assert.Empty(_dialogs.Messages);
    }

    [Fact]
    public async Task SoldImportAsksForTheFileAndReportsABadOne()
    {
        var ws = await NewJobAsync();
        var csv = Path.Combine(_folder, "bad.csv");
        await System.IO.File.WriteAllTextAsync(csv, "Nothing,Useful\n1,2\n");
        _dialogs.File = csv;

        await ws.Sold.UpdateFromQ360Command.ExecuteAsync(null);

        Assert.Equal(["Can't read that file"], _dialogs.Messages);
        Assert.True(ws.Sold.IsEmpty);
    }

    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_folder, name);
        System.IO.File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
        return path;
    }

    [Fact]
    public async Task PartsFromQ360ThenSoldItemsThenASubmittalWithTheDataSheet()
    {
        _dialogs.File = Write("parts.csv",
            "Master No.,T,Part No.,Description,Manufacturer,Master Group,Class,Inactive",
            "HID-20,P,920NTNNEK00000,Signo 20 reader,HID,Access Control,Readers,");
        await _main.Parts.ImportQ360Command.ExecuteAsync(null);
        var row = Assert.Single(_main.Parts.Rows);
        Assert.NotNull(_main.Services.PartIndex.FindByItemCode("HID-20"));

        var sheet = Path.Combine(_folder, "signo.pdf");
        Headend.Output.SkiaSheetRenderer.WritePdf(
            [new Headend.Core.Drawing.Sheet { Key = "ds", Title = "Signo", Width = 8.5, Height = 11 }], sheet, "Signo", "test");
        _main.Parts.Selected = row;
        _dialogs.File = sheet;
        await _main.Parts.AddDataSheetCommand.ExecuteAsync(null);

        var ws = await NewJobAsync();
        _dialogs.File = Write("job.csv",
            "Project No.,Title,Customer No.,Branch,Order No.,Con Item No.,Con Type,T,Master No.,Vend. PrtNo.,Manufacturer,Description,Qty",
            "P-1042,Main St Clinic,C77,North,1042,1042-1,SALE,P,HID-20,920NTNNEK00000,HID,Signo 20 reader,12",
            "P-1042,Main St Clinic,C77,North,1042,1042-2,SALE,L,LAB-INST,,,Install labor,16");
        await ws.Sold.UpdateFromQ360Command.ExecuteAsync(null);
        Assert.Equal(12m, Assert.Single(ws.Design.SoldItems).Quantity);
        Assert.Equal("P-1042", ws.Job.Q360ProjectId);
        Assert.Contains("1 parts", ws.Sold.Summary);

        var submittals = ws.Submittals;
        submittals.IncludeSoldOnly = true;
        submittals.IncludeDrawings = false;
        var out1 = Path.Combine(_folder, "submittal.pdf");
        _dialogs.File = out1;
        await submittals.BuildCommand.ExecuteAsync(null);

        var sent = Assert.Single(ws.Job.Submittals);
        Assert.Equal(3, sent.PageCount);   // cover, index, the data sheet
        Assert.Equal(3, Headend.Output.SubmittalPdf.PageCount(out1));
        Assert.True(sent.FileKey.Length > 0);

        submittals.SelectedSent = submittals.History.Single();
        submittals.SelectedSent.Status = Headend.Core.Submittals.SubmittalStatuses.Text(Headend.Core.Submittals.SubmittalStatus.ReviseAndResubmit);
        var review = submittals.Review!;
        Assert.True(review.CanResubmit);
        _dialogs.File = sheet;
        await review.AttachReviewCommand.ExecuteAsync(null);
        Assert.Equal("signo.pdf", review.ReviewFileName);
        review.AddCommentCommand.Execute(null);
        review.Comments.Single().Text = "Show the reader's mounting height";
        Assert.Equal("1 open review comment(s)", submittals.OpenCommentsText);
        var letter = Path.Combine(_folder, "letter.pdf");
        _dialogs.File = letter;
        await review.ResponseLetterCommand.ExecuteAsync(null);
        Assert.True(Headend.Output.SubmittalPdf.PageCount(letter) > 0);
        await review.RemoveCommentCommand.ExecuteAsync(null);
        Assert.Empty(sent.Comments);

        submittals.Review.ResubmitCommand.Execute(null);
        Assert.True(submittals.IsResubmittal);
        _dialogs.File = Path.Combine(_folder, "submittal-2.pdf");
        await submittals.BuildCommand.ExecuteAsync(null);
        Assert.Equal(1, ws.Job.Submittals[1].ResubmittalOf);
        Assert.False(submittals.IsResubmittal);
    }

    [Fact]
    public async Task ApprovedFieldChangeRetagsTheDoorAndTheJobReloads()
    {
        var ws = await NewJobAsync();
        ws.Doors.AddDoorCommand.Execute(null);
        ws.FieldChanges.AddCommand.Execute(null);
        var editor = ws.FieldChanges.Editor!;
        editor.Target = editor.Targets.First(t => t.IsDoor);
        await editor.AddEditCommand.ExecuteAsync(null);
        editor.Edits.Single().Text = "D-200";

        await editor.ApproveCommand.ExecuteAsync(null);

        var reloaded = _main.OpenJob!;
        Assert.NotSame(ws, reloaded);
        Assert.Equal("D-200", reloaded.Design.Doors.Single().Tag);
        Assert.Equal(FieldChangeStatus.Approved, reloaded.Design.FieldChanges.Single().Status);
    }

    [Fact]
    public async Task BoardsOpenTheJobOnTheTabOfTheTaskOrChange()
    {
        var ws = await NewJobAsync();
        ws.Tasks.AddTaskCommand.Execute(null);
        var taskId = ws.Design.Tasks.Single().Id;
        ws.FieldChanges.AddCommand.Execute(null);
        var changeId = ws.Design.FieldChanges.Single().Id;
        await _main.CloseJobAsync();

        await _main.ShowTasksCommand.ExecuteAsync(null);
        _main.TaskBoard.Filter = "All";
        await _main.TaskBoard.OpenCommand.ExecuteAsync(_main.TaskBoard.Rows.Single());
        Assert.Equal(JobWorkspaceViewModel.TabTasks, _main.OpenJob!.SelectedTab);
        Assert.Equal(taskId, _main.OpenJob.Tasks.Selected!.Task.Id);

        await _main.ShowFieldChangesCommand.ExecuteAsync(null);
        await _main.FieldChangeBoard.OpenCommand.ExecuteAsync(_main.FieldChangeBoard.Rows.Single());
        Assert.True(_main.IsJobActive);
        Assert.Equal(JobWorkspaceViewModel.TabFieldChanges, _main.OpenJob.SelectedTab);
        Assert.Equal(changeId, _main.OpenJob.FieldChanges.Selected!.Change.Id);
    }

    [Fact]
    public async Task EngineeringOkSavesItCancelDoesNotAndDataSheetsComeFromAFolder()
    {
        _dialogs.File = Write("parts.csv",
            "Master No.,T,Part No.,Description,Manufacturer,Master Group,Class,Inactive",
            "PS-4,P,AL400ULX,Power supply,Altronix,Access Control,Power,");
        await _main.Parts.ImportQ360Command.ExecuteAsync(null);

        _main.Parts.Selected = _main.Parts.Rows.Single();
        _dialogs.Engineer = vm => { vm.Kind = PartKind.PowerSupply; vm.OutputAmps = 4; vm.AddPortCommand.Execute(null); };
        await _main.Parts.EditEngineeringCommand.ExecuteAsync(null);

        _main.Parts.Selected = _main.Parts.Rows.Single();
        _dialogs.Engineer = vm => vm.OutputAmps = 9;
        _dialogs.Confirm = false;
        await _main.Parts.EditEngineeringCommand.ExecuteAsync(null);

        var sheets = Directory.CreateDirectory(Path.Combine(_folder, "sheets")).FullName;
        Headend.Output.SkiaSheetRenderer.WritePdf(
            [new Headend.Core.Drawing.Sheet { Key = "ds", Title = "AL400ULX", Width = 8.5, Height = 11 }], Path.Combine(sheets, "Altronix AL400ULX data sheet.pdf"), "AL400ULX", "test");
        _dialogs.File = sheets;
        _dialogs.Confirm = true;
        await _main.Parts.AddDataSheetFolderCommand.ExecuteAsync(null);
        var doc = Assert.Single(_main.Parts.Rows.Single().Part.Documents);
        await _main.Parts.RemoveDocumentCommand.ExecuteAsync(doc);
        Assert.Empty(_main.Parts.Rows.Single().Part.Documents);

        var saved = (await _main.Services.Parts.LoadAllAsync()).Single().Engineering;
        Assert.Equal(PartKind.PowerSupply, saved.Kind);
        Assert.Equal(4, saved.OutputAmps);
        Assert.Single(saved.Ports);
        Assert.Equal(PartKind.PowerSupply, _main.Services.PartIndex.All.Single().Engineering.Kind);
    }

    [Fact]
    public async Task DesignTabsAddEquipmentFigurePowerAndListProblems()
    {
        var ws = await NewJobAsync();
        ws.Locations.AddBuildingCommand.Execute(null);
        ws.Locations.AddClosetCommand.Execute(null);
        ws.Doors.AddDoorCommand.Execute(null);
        ws.Devices.AddDeviceCommand.Execute(ComponentTypes.Camera);
        Assert.Equal("C-1", ws.Devices.Selected!.Device.Tag);

        ws.SelectedTab = JobWorkspaceViewModel.TabClosets;
        Assert.NotNull(ws.Closets.SelectedCloset);
        ws.Closets.AddEquipmentCommand.Execute(ComponentTypes.PowerSupply);
        Assert.Equal(ComponentTypes.PowerSupply.Key, ws.Closets.SelectedEquipment!.Device.TypeKey);

        var cables = Path.Combine(_folder, "cables.csv");
        _dialogs.File = cables;
        await ws.Closets.ExportCablesCommand.ExecuteAsync(null);
        Assert.Contains("Totals", await System.IO.File.ReadAllTextAsync(cables));
        _dialogs.File = _folder;
        await ws.Closets.ExportOnGuardCommand.ExecuteAsync(null);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_folder, "J-100 OnGuard Hardware")));

        ws.SelectedTab = JobWorkspaceViewModel.TabPower;
        Assert.Single(ws.Power.Cards);

        ws.SelectedTab = JobWorkspaceViewModel.TabProblems;
        var doorProblem = ws.Problems.Rows.First(r => r.Problem.Target == Headend.Core.Design.ProblemTarget.Door);
        ws.Problems.GoCommand.Execute(doorProblem);
        Assert.Equal(JobWorkspaceViewModel.TabDoors, ws.SelectedTab);
        Assert.NotNull(ws.Doors.Selected);

        await _main.CloseJobAsync();
        await _main.Jobs.OpenCommand.ExecuteAsync(_main.Jobs.Rows.Single());
        Assert.Equal(2, _main.OpenJob!.Design.Devices.Count);
        Assert.Single(_main.OpenJob.Design.Doors);
    }

    [Fact]
    public async Task FieldChangeFromATaskWithAPhotoLeadsBackToTheTask()
    {
        var ws = await NewJobAsync();
        ws.Tasks.AddTaskCommand.Execute(null);
        var task = ws.Design.Tasks.Single();
        ws.Tasks.Editor!.NewFieldChangeCommand.Execute(null);
        Assert.Equal(JobWorkspaceViewModel.TabFieldChanges, ws.SelectedTab);
        var editor = ws.FieldChanges.Editor!;
        Assert.True(editor.HasTask);

        var photo = Path.Combine(_folder, "site.jpg");
        await System.IO.File.WriteAllBytesAsync(photo, [0xFF, 0xD8, 0xFF, 0xD9]);
        _dialogs.File = photo;
        await editor.AddPhotoCommand.ExecuteAsync(null);
        var stored = ws.Design.FieldChanges.Single().Photos.Single();
        Assert.True(System.IO.File.Exists(_main.Services.Files.PathFor(stored.Key)));

        await editor.GoToTaskCommand.ExecuteAsync(null);
        Assert.Equal(JobWorkspaceViewModel.TabTasks, ws.SelectedTab);
        Assert.Equal(task.Id, ws.Tasks.Selected!.Task.Id);
    }

    [Fact]
    public async Task AutoDesignAddsTheControllerAndWiresTheDoorReader()
    {
        _dialogs.File = Write("parts.csv",
            "Master No.,T,Part No.,Description,Manufacturer,Master Group,Class,Inactive",
            "LNL-2220,P,LNL-M2220,Intelligent controller,Lenel,Access Control,Controllers,");
        await _main.Parts.ImportQ360Command.ExecuteAsync(null);
        var controller = _main.Parts.Rows.Single().Part;
        await _main.Services.Parts.SaveEngineeringAsync(controller.Id, new PartEngineering
        {
            Kind = PartKind.Controller,
            Ports = [new PortSpec { TypeKey = PortTypes.Reader.Key, Direction = PortDirection.Provides, Count = 2 },
                     new PortSpec { TypeKey = PortTypes.Input.Key, Direction = PortDirection.Provides, Count = 8 },
                     new PortSpec { TypeKey = PortTypes.Output.Key, Direction = PortDirection.Provides, Count = 4 }],
        }, "", "me");
        await _main.Parts.LoadAsync();

        var ws = await NewJobAsync();
        ws.Locations.AddBuildingCommand.Execute(null);
        ws.Locations.AddClosetCommand.Execute(null);
        var closet = ws.Design.Closets.Single();
        ws.Doors.AddDoorCommand.Execute(null);
        ws.Doors.Selected!.Door.ClosetId = closet.Id;
        ws.Doors.BulkItems.Single(i => i.Type.Key == ComponentTypes.Reader.Key).Choice = BulkItem.Choices[1];
        ws.Doors.ApplyBulkCommand.Execute(null);
        ws.Overview.ControllerPart = new PartOption(_main.Services.PartIndex.Get(controller.Id)!);

        ws.SelectedTab = JobWorkspaceViewModel.TabClosets;
        await ws.Closets.AutoDesignCommand.ExecuteAsync(null);

        Assert.Contains(ws.Closets.Equipment, e => e.Device.PartId == controller.Id);
        var reader = ws.Design.Devices.Single(d => d.TypeKey == ComponentTypes.Reader.Key);
        Assert.NotEmpty(ws.Design.AssignmentsOf(reader));
        Assert.NotEqual("", ws.Closets.LastRun);
    }

    [Fact]
    public async Task OverviewSetupsAndJobDetailsAreKept()
    {
        var ws = await NewJobAsync();
        var overview = ws.Overview;
        overview.Customer = "Northfield Health";
        Assert.False(overview.CanDeleteSetup);
        overview.NewSetupCommand.Execute(null);
        Assert.True(overview.CanDeleteSetup);
        overview.SetupName = "Small closet";
        overview.AddExtraPartCommand.Execute(null);
        Assert.Single(overview.ExtraRows);
        overview.NewSetupCommand.Execute(null);
        await overview.DeleteSetupCommand.ExecuteAsync(null);
        Assert.False(overview.CanDeleteSetup);

        await _main.CloseJobAsync();
        await _main.Jobs.OpenCommand.ExecuteAsync(_main.Jobs.Rows.Single());
        var job = _main.OpenJob!.Job;
        Assert.Equal("Northfield Health", job.Customer);
        var setup = Assert.Single(job.Settings.Setups);
        Assert.Equal("Small closet", setup.Name);
        Assert.Single(setup.ExtraParts);
    }

    [Fact]
    public async Task SettingsSaveKeepsTheCompanyNameAndInitials()
    {
        var settings = _main.Settings;
        settings.CompanyName = "Acme Security";
        settings.MyInitials = "jd";
        settings.AddCableCommand.Execute(null);
        settings.Cables[^1].Description = "18/4 shielded";
        settings.AddCustomItemCommand.Execute(null);
        settings.CustomItems[^1].Name = "Door chime";
        settings.CustomItems[^1].Wiring = CustomItemRow.WiringNames[2];
        settings.AddTemplateCommand.Execute(null);
        settings.Templates[^1].Name = "Rough-in";
        settings.Templates[^1].Items = "Pull cable\nLabel both ends";
        await settings.SaveCommand.ExecuteAsync(null);

        var again = await AppServices.StartAsync();
        Assert.Equal("Acme Security", again.Standards.CompanyName);
        Assert.Equal("JD", again.User.Initials);
        Assert.Contains(again.Standards.CableTypes, c => c.Description == "18/4 shielded");
        var chime = Assert.Single(again.Standards.CustomItems);
        Assert.Equal(CustomWiring.Output, chime.Wiring);
        Assert.Contains(ComponentTypes.ForDoors, t => t.Label == "Door chime");
        Assert.Equal(["Pull cable", "Label both ends"], again.Standards.ChecklistTemplates!.Single(t => t.Name == "Rough-in").Items);
    }

    [Fact]
    public async Task SettingsWithTwoTemplatesOfOneNameAreNotSaved()
    {
        _main.Settings.AddTemplateCommand.Execute(null);
        _main.Settings.Templates[^1].Name = "Punch";
        _main.Settings.AddTemplateCommand.Execute(null);
        _main.Settings.Templates[^1].Name = "punch ";
        await _main.Settings.SaveCommand.ExecuteAsync(null);

        Assert.Contains("Two checklist templates", _main.Settings.Status);
        Assert.Null((await AppServices.StartAsync()).Standards.ChecklistTemplates);
    }
}

[CollectionDefinition("HEADEND_DATA", DisableParallelization = true)]
public sealed class HeadendDataCollection;
