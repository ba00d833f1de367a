/*
 * Each test drives the desktop view models through the program's own start-up, over a fresh
 * temporary data folder, with ScriptedDialogs answering every dialog. Most tests make a job
 * through NewJobAsync, work on the open workspace's view models, and then assert on the design,
 * the job list or the dialog titles recorded. Several close and reopen the job to check that
 * changes were saved. HEADEND_DATA is a process-wide variable that each test sets and clears, so
 * the class runs in a collection that turns off parallel runs.
 */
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
    /// <summary>
    /// Returned as is by the open, save and folder pickers, so a test sets it just before each
    /// command that asks for a path.
    /// </summary>
    public string? File { get; set; }
    /// <summary>
    /// The answer AskTextAsync gives for every prompt; the initial text offered is ignored.
    /// </summary>
    public string? Text { get; set; }
    /// <summary>
    /// One answer shared by ConfirmAsync, ConfirmPartSyncAsync and EditEngineeringAsync; it
    /// defaults to yes.
    /// </summary>
    public bool Confirm { get; set; } = true;
    /// <summary>What the person types into the engineering window before OK or Cancel.</summary>
    public Action<PartEngineeringViewModel>? Engineer { get; set; }
    /// <summary>
    /// Only the title of each message is kept, so tests compare against lists of titles such as
    /// "Not deleted".
    /// </summary>
    public List<string> Messages { get; } = [];

    public Task<string?> PickFileAsync(string title, string filterName, params string[] patterns) => Task.FromResult(File);
    public Task<string?> SaveFileAsync(string title, string suggestedName, string filterName, string extension) => Task.FromResult(File);
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(File);
    public Task<bool> ConfirmPartSyncAsync(PartSyncPlan plan, string fileName) => Task.FromResult(Confirm);
    /// <summary>What happens elsewhere while a confirm dialog is open, such as another person's change arriving.</summary>
    public Action? WhileAsking { get; set; }
    /// <summary>
    /// WhileAsking runs before the answer is returned, so its changes land between the question and
    /// the view model acting on the answer.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string okText = "OK", bool danger = false) { WhileAsking?.Invoke(); return Task.FromResult(Confirm); }
    public Task<string?> AskTextAsync(string title, string prompt, string initial = "") => Task.FromResult(Text);
    public Task ShowMessageAsync(string title, string message) { Messages.Add(title); return Task.CompletedTask; }
    /// <summary>
    /// Always picks the first option.
    /// </summary>
    public Task<int?> ChooseAsync(string title, string prompt, IReadOnlyList<string> options) => Task.FromResult<int?>(0);
    /// <summary>
    /// Engineer edits the window's view model first, and Confirm then stands for OK or Cancel.
    /// </summary>
    public Task<bool> EditEngineeringAsync(PartEngineeringViewModel vm) { Engineer?.Invoke(vm); return Task.FromResult(Confirm); }
    /// <summary>
    /// Does nothing, so exports never open the written file.
    /// </summary>
    public void OpenFile(string path) { }
}

/// <summary>The program's own composition (AppServices in local mode, MainViewModel) over an empty
/// data folder, as the README's start command makes it.</summary>
[Collection("HEADEND_DATA")]
public sealed class ViewModelJobTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID in "N" form (32 hex digits) gives each test instance its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-vm-" + Guid.NewGuid().ToString("N"));
    private readonly ScriptedDialogs _dialogs = new();
    /// <summary>
    /// Assigned in InitializeAsync, before any test runs.
    /// </summary>
    private MainViewModel _main = null!;

    public async Task InitializeAsync()
    {
        // Set before AppServices.StartAsync so that the services start over this empty folder.
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _main = new MainViewModel(await AppServices.StartAsync()) { Dialogs = _dialogs };
        await _main.Jobs.LoadAsync();
    }

    public async Task DisposeAsync()
    {
        // The open job is closed before its files are removed.
        await _main.CloseJobAsync();
        // Puts back the process-wide component types, so a type added in one test does not reach
        // the next.
        ComponentTypes.UseCustom([]);
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        // Pooled SQLite connections can keep the database file open, and the recursive delete
        // below could fail while it is held.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Fills in the New Job form the way a person would: start, number, name, create. Creating
    /// leaves the new job open, so OpenJob is returned.
    /// </summary>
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
        // The answer is lowercase and the job is still deleted, so the typed job number is matched
        // without regard to case.
        _dialogs.Text = "j-100";
        await _main.Jobs.DeleteCommand.ExecuteAsync(null);

        Assert.False(_main.HasOpenJob);
        Assert.Empty(_main.Jobs.Rows);
    }

    [Fact]
    public async Task Q360JobCsvMakesANewJobWithItsSoldItems()
    {
        // One sold line of 12 readers becomes a single sold item, and the job takes its number and
        // title from the row.
        _dialogs.File = Write("job.csv",
            "Project No.,Title,Customer No.,Branch,Order No.,Con Item No.,Con Type,T,Master No.,Vend. PrtNo.,Manufacturer,Description,Qty",
            "P-1042,Main St Clinic,C77,North,1042,1042-1,SALE,P,HID-20,920NTNNEK00000,HID,Signo 20 reader,12");
        await _main.Jobs.ImportQ360JobCommand.ExecuteAsync(null);
        Assert.Equal("P-1042 · Main St Clinic", _main.OpenJobName);
        Assert.Single(_main.OpenJob!.Design.SoldItems);

        // This file lacks most of the expected columns. The import reports "Can't read that file"
        // and adds no job, so only the first job remains.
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
        // "J-101" does not match the job's "J-100", so the job stays open and is not deleted.
        _dialogs.Text = "J-101";
        await _main.Jobs.DeleteCommand.ExecuteAsync(null);

        Assert.True(_main.HasOpenJob);
        Assert.Equal(["Not deleted"], _dialogs.Messages);

        // A job with no name isn't deleted by an empty answer.
        await NewJobAsync("J-102", "");
        _main.Jobs.Selected = _main.Jobs.Rows.Single(j => j.JobNumber == "J-102");
        _dialogs.Text = "";
        await _main.Jobs.DeleteCommand.ExecuteAsync(null);
        // Both jobs remain, and a second "Not deleted" is recorded.
        Assert.Equal(2, _main.Jobs.Rows.Count);
        Assert.Equal(["Not deleted", "Not deleted"], _dialogs.Messages);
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

        // The floor is moved under the second building and then put back with one undo, which
        // leaves nothing more to undo.
        locations.MoveInto(floor, second.Location.Id);
        Assert.Equal(second.Location.Id, floor.Location.ParentId);
        Assert.True(locations.CanUndoMove);
        locations.UndoMoveCommand.Execute(null);
        Assert.NotEqual(second.Location.Id, floor.Location.ParentId);
        Assert.False(locations.CanUndoMove);

        // A building can't go inside a floor of its own.
        var building = locations.Roots.First(n => n.Children.Contains(floor));
        // Refused: the building keeps a null parent instead of moving under its own floor.
        locations.MoveInto(building, floor.Location.Id);
        Assert.Null(building.Location.ParentId);

        await _main.CloseJobAsync();
        await _main.Jobs.OpenCommand.ExecuteAsync(_main.Jobs.Rows.Single());
        // Two buildings and one floor are saved, and the move that was undone stays undone.
        Assert.Equal(3, _main.OpenJob!.Design.Locations.Count);
    }

    [Fact]
    public async Task FieldPlannerBuildsLinkedTasksPerCloset()
    {
        var ws = await NewJobAsync();
        ws.Locations.AddBuildingCommand.Execute(null);
        ws.Locations.AddClosetCommand.Execute(null);
        var tasks = ws.Tasks;

        // The planner has one stop for the single closet, and the workspace shows it as planning
        // until Create runs.
        tasks.PlanFieldCommand.Execute(null);
        var planner = tasks.FieldPlanner!;
        Assert.Single(planner.Stops);
        Assert.True(tasks.IsPlanning);
        await planner.CreateCommand.ExecuteAsync(null);

        Assert.Null(tasks.FieldPlanner);
        var field = ws.Design.Tasks.Where(t => t.Track == Headend.Core.Scheduling.TaskTrack.Field).OrderBy(t => t.SortOrder).ToList();
        // Door steps are skipped for a closet with no doors or devices.
        Assert.Equal(3, field.Count);
        // The second field task depends on the first, which is how the tasks are linked.
        Assert.Equal([field[0].Id], field[1].DependsOn);

        // Planning again replaces what was planned before.
        tasks.PlanFieldCommand.Execute(null);
        await tasks.FieldPlanner!.CreateCommand.ExecuteAsync(null);
        // Still 3 rather than 6.
        Assert.Equal(3, ws.Design.Tasks.Count(t => t.Track == Headend.Core.Scheduling.TaskTrack.Field));
    }

    [Fact]
    public async Task GcScheduleImportAddsFixedDatesOnceOnly()
    {
        var ws = await NewJobAsync();
        // Two activities, one lasting 10 days and one with a 0-day duration on a single date.
        _dialogs.File = Write("schedule.csv",
            "Activity ID,Activity Name,Start,Finish,Duration",
            "A100,Rough-in low voltage,3/2/2026,3/13/2026,10d",
            "A110,Ceiling close-in,3/20/2026,3/20/2026,0d");

        await ws.Tasks.ImportGcScheduleCommand.ExecuteAsync(null);
        // Only ticked rows are applied, so the shown rows are ticked first. Applying makes 2 tasks
        // and closes the import view.
        ws.Tasks.GcImport!.TickShownCommand.Execute(null);
        await ws.Tasks.GcImport.ApplyCommand.ExecuteAsync(null);
        Assert.Null(ws.Tasks.GcImport);
        Assert.Equal(2, ws.Design.Tasks.Count);

        // The same schedule again: both activities are tied already with the same dates.
        await ws.Tasks.ImportGcScheduleCommand.ExecuteAsync(null);
        // This time nothing is ticked, so Apply reports "Nothing ticked" and the task count stays
        // at 2.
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
        // As the assertions show, Choices[1] puts a reader on the picked doors and Choices[2]
        // takes it off.
        reader.Choice = BulkItem.Choices[1];
        doors.ApplyBulkCommand.Execute(null);
        _dialogs.Text = "Card door";
        await doors.SaveAsPresetCommand.ExecuteAsync(null);
        var preset = Assert.Single(doors.Presets);

        doors.AddDoorCommand.Execute(null);
        reader.Choice = BulkItem.Choices[2];
        doors.ApplyBulkCommand.Execute(null);
        Assert.False(ws.Design.Has(doors.Selected!.Door, ComponentTypes.Reader.Key));
        // Both doors picked, the first with its reader already: the message counts the one changed.
        doors.SelectedRows = [.. doors.Rows];
        reader.Choice = BulkItem.Choices[1];
        doors.ApplyBulkCommand.Execute(null);
        // Only the second door lacked a reader, so the count is 1.
        Assert.Equal("Changed 1 doors.", doors.BulkText);
        reader.Choice = BulkItem.Choices[2];
        doors.ApplyBulkCommand.Execute(null);
        // Both readers were just removed; the preset saved from the first door puts a reader back
        // on every door.
        doors.ApplyPresetCommand.Execute(preset);
        Assert.All(ws.Design.Doors, d => Assert.True(ws.Design.Has(d, ComponentTypes.Reader.Key)));

        await doors.DeletePresetCommand.ExecuteAsync(preset);
        Assert.Empty(doors.Presets);

        // The doors are exported from J-100 and imported into J-200 from the same path, and the
        // tags must match.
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
        // The template fills the checklist, and TickAll marks every item of the model's task as
        // done.
        await editor.UseTemplateCommand.ExecuteAsync(null);
        Assert.NotEmpty(editor.Checklist);
        editor.TickAllCommand.Execute(null);
        Assert.All(ws.Design.Tasks.Single().Checklist, c => Assert.True(c.Done));

        var pdf = Path.Combine(_folder, "lookahead.pdf");
        _dialogs.File = pdf;
        await ws.Tasks.ExportLookAheadCommand.ExecuteAsync(null);
        // A readable PDF with at least one page shows that the look-ahead export worked.
        Assert.True(Headend.Output.SubmittalPdf.PageCount(pdf) > 0);
        var csv = Path.Combine(_folder, "schedule.csv");
        _dialogs.File = csv;
        await ws.Tasks.ExportCsvCommand.ExecuteAsync(null);
        Assert.Contains("New task", await System.IO.File.ReadAllTextAsync(csv));
        // No message means neither export reported an error.
        Assert.Empty(_dialogs.Messages);
    }

    /// <summary>
    /// Joins the lines with CRLF, adds a final CRLF, and returns the path to hand to _dialogs.File.
    /// </summary>
    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_folder, name);
        System.IO.File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
        return path;
    }

    [Fact]
    public async Task ApprovedFieldChangeRetagsTheDoorAndTheJobReloads()
    {
        var ws = await NewJobAsync();
        ws.Doors.AddDoorCommand.Execute(null);
        ws.FieldChanges.AddCommand.Execute(null);
        var editor = ws.FieldChanges.Editor!;
        // The edit targets the door, and its text becomes the new tag.
        editor.Target = editor.Targets.First(t => t.IsDoor);
        await editor.AddEditCommand.ExecuteAsync(null);
        editor.Edits.Single().Text = "D-200";

        await editor.ApproveCommand.ExecuteAsync(null);

        var reloaded = _main.OpenJob!;
        // Approving replaces the workspace with a reloaded one, so the old instance is stale.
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
        // With the job closed, the board is set to show all tasks before the one row is opened.
        _main.TaskBoard.Filter = "All";
        await _main.TaskBoard.OpenCommand.ExecuteAsync(_main.TaskBoard.Rows.Single());
        // Opening from a board lands on the matching tab with that task selected.
        Assert.Equal(JobWorkspaceViewModel.TabTasks, _main.OpenJob!.SelectedTab);
        Assert.Equal(taskId, _main.OpenJob.Tasks.Selected!.Task.Id);

        await _main.ShowFieldChangesCommand.ExecuteAsync(null);
        await _main.FieldChangeBoard.OpenCommand.ExecuteAsync(_main.FieldChangeBoard.Rows.Single());
        Assert.True(_main.IsJobActive);
        Assert.Equal(JobWorkspaceViewModel.TabFieldChanges, _main.OpenJob.SelectedTab);
        Assert.Equal(changeId, _main.OpenJob.FieldChanges.Selected!.Change.Id);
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
        // C-1 removed with C-2 still there: the next camera is C-3, not a second C-2.
        var c1 = ws.Devices.Selected;
        ws.Devices.AddDeviceCommand.Execute(ComponentTypes.Camera);
        ws.Devices.Selected = c1;
        await ws.Devices.RemoveCommand.ExecuteAsync(null);
        ws.Devices.AddDeviceCommand.Execute(ComponentTypes.Camera);
        Assert.Equal("C-3", ws.Devices.Selected!.Device.Tag);

        // Switching to the Closets tab selects a closet, so equipment has somewhere to go.
        ws.SelectedTab = JobWorkspaceViewModel.TabClosets;
        Assert.NotNull(ws.Closets.SelectedCloset);
        ws.Closets.AddEquipmentCommand.Execute(ComponentTypes.PowerSupply);
        Assert.Equal(ComponentTypes.PowerSupply.Key, ws.Closets.SelectedEquipment!.Device.TypeKey);

        var cables = Path.Combine(_folder, "cables.csv");
        _dialogs.File = cables;
        await ws.Closets.ExportCablesCommand.ExecuteAsync(null);
        Assert.Contains("Totals", await System.IO.File.ReadAllTextAsync(cables));
        // The folder picker also reads File, so the folder path is given here; the export makes a
        // subfolder named after the job number.
        _dialogs.File = _folder;
        await ws.Closets.ExportOnGuardCommand.ExecuteAsync(null);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_folder, "J-100 OnGuard Hardware")));

        ws.SelectedTab = JobWorkspaceViewModel.TabPower;
        Assert.Single(ws.Power.Cards);

        ws.SelectedTab = JobWorkspaceViewModel.TabProblems;
        // A problem that targets a door sends the user to the Doors tab with a door selected.
        var doorProblem = ws.Problems.Rows.First(r => r.Problem.Target == Headend.Core.Design.ProblemTarget.Door);
        ws.Problems.GoCommand.Execute(doorProblem);
        Assert.Equal(JobWorkspaceViewModel.TabDoors, ws.SelectedTab);
        Assert.NotNull(ws.Doors.Selected);

        await _main.CloseJobAsync();
        await _main.Jobs.OpenCommand.ExecuteAsync(_main.Jobs.Rows.Single());
        // The two cameras C-2 and C-3 plus the power supply make 3 devices.
        Assert.Equal(3, _main.OpenJob!.Design.Devices.Count);
        Assert.Single(_main.OpenJob.Design.Doors);
    }

    [Fact]
    public async Task RemovingWhatAnotherPersonRemovedWhileAskingLeavesTheRestAlone()
    {
        var ws = await NewJobAsync();
        // Builds an update that names one changed type, as another person's save would arrive.
        var update = (string type) => new Headend.Data.JobUpdate(new HashSet<Guid>(), new HashSet<string> { type }, [], [], false);
        ws.Devices.AddDeviceCommand.Execute(ComponentTypes.Camera);
        ws.Devices.AddDeviceCommand.Execute(ComponentTypes.Camera);
        var device = ws.Devices.Selected!.Device;
        // While the removal is being confirmed, the selected camera C-2 is removed elsewhere. The
        // command must not then remove C-1 in its place.
        _dialogs.WhileAsking = () => { ws.Design.RemoveDevice(device); ws.Devices.ApplyUpdate(update("device")); };
        await ws.Devices.RemoveCommand.ExecuteAsync(null);
        Assert.Equal("C-1", Assert.Single(ws.Devices.Rows).Device.Tag);

        _dialogs.Text = "Level 1";
        // No file, so each plan is added by name alone.
        _dialogs.File = null;
        await ws.Plans.AddPlanCommand.ExecuteAsync(null);
        _dialogs.Text = "Level 2";
        await ws.Plans.AddPlanCommand.ExecuteAsync(null);
        var plan = ws.Plans.SelectedPlan!;
        // The same race for plans: "Level 2" goes away during the confirm, and "Level 1" must
        // survive.
        _dialogs.WhileAsking = () => { ws.Design.RemovePlan(plan); ws.Plans.ApplyUpdate(update("plan")); };
        await ws.Plans.RemovePlanCommand.ExecuteAsync(null);
        Assert.Equal("Level 1", Assert.Single(ws.Design.Plans).Name);

        ws.Locations.AddBuildingCommand.Execute(null);
        ws.Locations.AddClosetCommand.Execute(null);
        ws.SelectedTab = JobWorkspaceViewModel.TabClosets;
        ws.Closets.AddEquipmentCommand.Execute(ComponentTypes.PowerSupply);
        ws.Closets.AddEquipmentCommand.Execute(ComponentTypes.Controller);
        var board = ws.Closets.SelectedEquipment!.Device;
        // On the Closets tab an update reloads the closet, which picks another board.
        _dialogs.WhileAsking = () => { ws.Design.RemoveDevice(board); ws.Closets.LoadCloset(); };
        await ws.Closets.RemoveEquipmentCommand.ExecuteAsync(null);
        // Only the power supply is left in the closet; the other board that the reload picked is
        // untouched.
        Assert.Equal(ComponentTypes.PowerSupply.Key, Assert.Single(ws.Design.Equipment(ws.Closets.SelectedCloset!.Id)).TypeKey);
    }

    [Fact]
    public async Task AutoDesignAddsTheControllerAndWiresTheDoorReader()
    {
        // One active Q360 part, which is then given controller engineering with 2 reader, 8 input
        // and 4 output ports.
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
        // The job's controller part is what auto-design places in the closet.
        ws.Overview.ControllerPart = new PartOption(_main.Services.PartIndex.Get(controller.Id)!);

        ws.SelectedTab = JobWorkspaceViewModel.TabClosets;
        await ws.Closets.AutoDesignCommand.ExecuteAsync(null);

        Assert.Contains(ws.Closets.Equipment, e => e.Device.PartId == controller.Id);
        var reader = ws.Design.Devices.Single(d => d.TypeKey == ComponentTypes.Reader.Key);
        Assert.NotEmpty(ws.Design.AssignmentsOf(reader));
        // Auto-design leaves a non-empty summary of its run.
        Assert.NotEqual("", ws.Closets.LastRun);
    }

    [Fact]
    public async Task OverviewSetupsAndJobDetailsAreKept()
    {
        var ws = await NewJobAsync();
        var overview = ws.Overview;
        overview.Customer = "Northfield Health";
        // No setup exists yet, so there is nothing to delete.
        Assert.False(overview.CanDeleteSetup);
        overview.NewSetupCommand.Execute(null);
        Assert.True(overview.CanDeleteSetup);
        overview.SetupName = "Small closet";
        overview.AddExtraPartCommand.Execute(null);
        Assert.Single(overview.ExtraRows);
        // A second setup is made and deleted at once, which should leave only "Small closet" after
        // the job is reopened.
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

}

/// <summary>
/// Tests that set HEADEND_DATA share this collection, so they never run at the same time.
/// </summary>
[CollectionDefinition("HEADEND_DATA", DisableParallelization = true)]
public sealed class HeadendDataCollection;
