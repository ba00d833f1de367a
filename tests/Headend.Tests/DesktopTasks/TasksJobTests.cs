/*
 * Runs the Tasks and Field changes tabs through MainViewModel over a fresh data folder.
 * InitializeAsync creates one job, and each test works through the open workspace's view models
 * with scripted dialog replies. Closing and reopening the job shows what was saved. DisposeAsync
 * closes the job before clearing the SQLite pools and deleting the folder.
 */
using Headend.Core.Jobs;
using Headend.Core.Scheduling;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Tests.DesktopVm;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Headend.Tests.DesktopTasks;

/// <summary>The Tasks and Field changes tabs as MainViewModel opens them over a local data folder
/// (the planners' field plan, GC import, templates, exports, approval and the boards are run in
/// DesktopVm).</summary>
[Collection("HEADEND_DATA")]
public sealed class TasksJobTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-tasks-" + Guid.NewGuid().ToString("N"));
    private readonly ScriptedDialogs _dialogs = new();
    private MainViewModel _main = null!;

    public async Task InitializeAsync()
    {
        // Set before AppServices starts so the store lands in this folder. The HEADEND_DATA
        // collection keeps tests that share the variable from running at once.
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _main = new MainViewModel(await AppServices.StartAsync()) { Dialogs = _dialogs };
        await _main.Jobs.LoadAsync();
        _main.Jobs.StartNewJobCommand.Execute(null);
        _main.Jobs.NewNumber = "T-1";
        _main.Jobs.NewName = "Tasks";
        await _main.Jobs.CreateJobCommand.ExecuteAsync(null);
    }

    public async Task DisposeAsync()
    {
        await _main.CloseJobAsync();
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        // Pooled connections can hold the database file open and make the delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Read fresh on each use, so it follows the workspace a reopened job creates.
    /// </summary>
    private JobWorkspaceViewModel Ws => _main.OpenJob!;

    [Fact]
    public async Task TasksAreAddedDatedMovedAndDeletedAndTheRestFollow()
    {
        var t = Ws.Tasks;
        foreach (var title in new[] { "A", "B", "C" })
        {
            // Each new task goes after the selected one and waits on it, so the three form the
            // chain A, B, C.
            t.AddTaskCommand.Execute(null);   // after the selected one, waiting on it
            t.Editor!.Title = title;
        }
        JobTask Get(string title) => Ws.Design.Tasks.Single(x => x.Title == title);

        t.Selected = t.Rows!.First(r => r.Task.Title == "A");
        // Setting A's start to a Friday should push B to Monday and C to Tuesday through the
        // chain.
        t.Editor!.StartDate = new DateTime(2026, 12, 18);   // a Friday
        Assert.Equal((new DateOnly(2026, 12, 21), new DateOnly(2026, 12, 22)), (Get("B").Start, Get("C").Start));

        t.Selected = t.Rows!.First(r => r.Task.Title == "C");
        t.MoveUpCommand.Execute(null);
        Assert.Equal(["A", "C", "B"], t.Rows!.Select(r => r.Task.Title));
        _dialogs.Text = "1";
        // The scripted reply "1" moves the selected task, C, to the first row.
        await t.MoveToCommand.ExecuteAsync(null);
        Assert.Equal(["C", "A", "B"], t.Rows!.Select(r => r.Task.Title));
        // The DependsOn column shows row numbers, so B moving to row 3 changes what C's entry
        // says.
        Assert.Equal(["3", "", "2"], t.Rows!.Select(r => r.DependsOn));   // C still waits on B, now #3

        t.Selected = t.Rows!.First(r => r.Task.Title == "B");
        await t.DeleteTaskCommand.ExecuteAsync(null);
        // Deleting B passes B's own dependency to C, so the chain stays unbroken.
        Assert.Equal([Get("A").Id], Get("C").DependsOn);   // C waits on what B waited on

        await _main.CloseJobAsync();
        await _main.Jobs.OpenCommand.ExecuteAsync(_main.Jobs.Rows.Single());
        // Row order is saved as SortOrder and read back after closing and reopening the job.
        Assert.Equal(["C", "A"], Ws.Design.Tasks.OrderBy(x => x.SortOrder).Select(x => x.Title));
    }

    [Fact]
    public async Task StarterTasksOnceThenDesignWorkWithWhoFilledAndTsCancelled()
    {
        var t = Ws.Tasks;
        await t.BuildStarterCommand.ExecuteAsync(null);
        var starter = Ws.Design.Tasks.Count;
        Assert.Contains(Ws.Design.Tasks, x => x.GeneratedKey == "kickoff");
        // A second build finds every starter task already present, so it adds none and says so.
        await t.BuildStarterCommand.ExecuteAsync(null);
        Assert.Equal(["Nothing to add"], _dialogs.Messages);
        Assert.Equal(starter, Ws.Design.Tasks.Count);

        t.PlanDesignCommand.Execute(null);
        var p = t.DesignPlanner!;
        // Rows for tasks that already exist are shown but left unticked.
        Assert.Contains(p.Rows, r => r.Exists && !r.Include);   // the starter's submittal is there already
        var picked = p.Rows.Where(r => r.Include).ToList();
        picked[0].AssignedTo = "Ann";
        p.Everyone = "Bob";
        // The named first row should keep its name while the others take the Everyone value.
        p.FillWhoCommand.Execute(null);
        await p.CreateCommand.ExecuteAsync(null);

        Assert.False(t.IsPlanning);
        Assert.Equal("Design work", t.Filter);
        var made = Ws.Design.Tasks.Skip(starter).ToList();
        Assert.Equal(picked.Select(r => r.Title), made.Select(x => x.Title));
        Assert.Equal(["Ann", .. Enumerable.Repeat("Bob", made.Count - 1)], made.Select(x => x.AssignedTo));
        // Tasks are created in planner order, each waiting on the one before it.
        Assert.Equal([made[0].Id], made[1].DependsOn);

        t.PlanTechServicesCommand.Execute(null);
        Assert.True(t.DesignPlanner!.TechServices);
        // Cancelling the tech-services planner returns to the list without adding tasks.
        t.DesignPlanner.CancelCommand.Execute(null);
        Assert.True(t.IsListing);
        Assert.Equal(starter + made.Count, Ws.Design.Tasks.Count);
    }

    [Fact]
    public async Task FieldChangeFromATaskWithAPhotoIsRejectedFollowedAndDeleted()
    {
        Ws.Doors.AddDoorCommand.Execute(null);
        Ws.Tasks.AddTaskCommand.Execute(null);
        var task = Ws.Design.Tasks.Single();

        // Starting a field change from the task editor switches to the Field changes tab with that
        // task already picked.
        Ws.Tasks.Editor!.NewFieldChangeCommand.Execute(null);
        Assert.Equal(JobWorkspaceViewModel.TabFieldChanges, Ws.SelectedTab);
        var fcs = Ws.FieldChanges;
        var editor = fcs.Editor!;
        Assert.Equal(task.Id, editor.TaskPick.Id);
        editor.Title = "Reader on the hinge side";
        editor.Target = editor.Targets.Single(x => x.IsDoor);

        var png = Path.Combine(_folder, "site.png");
        // A small PNG embedded as base64, so the test needs no image file of its own.
        await File.WriteAllBytesAsync(png, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        _dialogs.File = png;
        await editor.AddPhotoCommand.ExecuteAsync(null);
        // The photo is stored through the file service. EnsureLocalAsync should give a path inside
        // the data folder with identical bytes.
        var stored = await Ws.Services.Files.EnsureLocalAsync(Assert.Single(editor.Photos).Photo.Key);
        Assert.StartsWith(_folder, stored);
        Assert.Equal(await File.ReadAllBytesAsync(png), await File.ReadAllBytesAsync(stored));

        // With no review note, rejecting only shows "Say why". Messages must hold nothing else at
        // this point.
        await editor.RejectCommand.ExecuteAsync(null);   // no note yet
        Assert.Equal(["Say why"], _dialogs.Messages);
        editor.ReviewNote = "Hinge side is per spec";
        await editor.RejectCommand.ExecuteAsync(null);
        var fc = Ws.Design.FieldChanges.Single();
        Assert.Equal((FieldChangeStatus.Rejected, "Hinge side is per spec"), (fc.Status, fc.ReviewNote));
        // Rows lists only field changes waiting for review, so the rejected one drops out.
        Assert.Empty(fcs.Rows);   // gone from "Waiting for review"

        // The editor is shown again before each go-to command, because those commands leave the
        // tab.
        fcs.Show(fc.Id);
        await fcs.Editor!.GoToItemCommand.ExecuteAsync(null);
        Assert.Equal(JobWorkspaceViewModel.TabDoors, Ws.SelectedTab);
        Assert.Equal(fc.DoorId, Ws.Doors.Selected!.Door.Id);

        fcs.Show(fc.Id);
        await fcs.Editor!.GoToTaskCommand.ExecuteAsync(null);
        Assert.Equal(JobWorkspaceViewModel.TabTasks, Ws.SelectedTab);
        Assert.Equal(task.Id, Ws.Tasks.Selected!.Task.Id);
        // The task editor lists the field change by its number and title, separated by two spaces.
        Assert.Equal("FC-1  Reader on the hinge side", Assert.Single(Ws.Tasks.Editor!.FieldChangeLinks).Text);

        Ws.SelectedTab = JobWorkspaceViewModel.TabFieldChanges;
        fcs.Show(fc.Id);
        await fcs.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(Ws.Design.FieldChanges);
        Assert.True(fcs.IsEmpty);
    }
}
