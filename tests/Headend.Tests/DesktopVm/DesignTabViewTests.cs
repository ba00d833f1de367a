/*
 * Shows design-tab views in headless windows over the view models of a freshly created job. It
 * checks what the bound controls display after edits, live updates and selection changes. Each
 * test starts its own MainViewModel on the data folder named in the constructor and closes the job
 * before finishing. Dispose then clears the SQLite pools and deletes the folder.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Headend.Core.Jobs;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Desktop.Views;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Headend.Tests.DesktopVm;

/// <summary>The design tabs' views over their view models as the workspace joins them, on a real
/// JobStore in a temporary data folder: what a person sees after an edit.</summary>
[Collection("HEADEND_DATA")]
public sealed class DesignTabViewTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-tabs-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test sets its own folder before
    /// AppServices starts.
    /// </summary>
    public DesignTabViewTests() => Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        SqliteConnection.ClearAllPools();
        // The folder is deleted only if it exists, so cleanup doesn't throw when nothing was
        // created.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Also returns MainViewModel so the caller can close the job. The new job gets a number but no
    /// name.
    /// </summary>
    private static async Task<(MainViewModel, JobWorkspaceViewModel)> NewJobAsync()
    {
        var main = new MainViewModel(await AppServices.StartAsync()) { Dialogs = new ScriptedDialogs() };
        await main.Jobs.LoadAsync();
        main.Jobs.StartNewJobCommand.Execute(null);
        main.Jobs.NewNumber = "J-7";
        await main.Jobs.CreateJobCommand.ExecuteAsync(null);
        return (main, main.OpenJob!);
    }

    private static Window Show(Control view, object dataContext)
    {
        // Setting DataContext on the window lets the view inherit it.
        var window = new Window { Content = view, DataContext = dataContext };
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public async Task TheSetupComboFollowsANewAndADeletedSetup()
    {
        var (main, ws) = await NewJobAsync();
        var window = Show(new JobOverviewView(), ws.Overview);
        // The setup combo is found as the one whose current item is a SetupChoice.
        var combo = window.GetLogicalDescendants().OfType<ComboBox>().First(c => c.SelectedItem is SetupChoice);
        Assert.Equal("Setup 1", ((SetupChoice)combo.SelectedItem!).Name);

        ws.Overview.NewSetupCommand.Execute(null);
        Assert.Equal("Setup 2", ((SetupChoice)combo.SelectedItem!).Name);
        await ws.Overview.DeleteSetupCommand.ExecuteAsync(null);
        Assert.Equal("Setup 1", ((SetupChoice)combo.SelectedItem!).Name);

        // Setup 2 and 3, Setup 2 deleted: the next is Setup 2 again, not a second Setup 3.
        ws.Overview.NewSetupCommand.Execute(null);
        // With Setup 2 deleted, Setup 1 and Setup 3 remain. The next new setup should be named
        // Setup 2 and be added at the end of the list.
        ws.Overview.NewSetupCommand.Execute(null);
        ws.Overview.SelectedSetup = ws.Overview.SetupChoices.Single(c => c.Name == "Setup 2");
        await ws.Overview.DeleteSetupCommand.ExecuteAsync(null);
        ws.Overview.NewSetupCommand.Execute(null);
        Assert.Equal(["Setup 1", "Setup 3", "Setup 2"], ws.Overview.SetupChoices.Select(c => c.Name));
        window.Close();
        await main.CloseJobAsync();
    }

    [AvaloniaFact]
    public async Task ADoorTickShowsAsSoonAsItIsSet()
    {
        var (main, ws) = await NewJobAsync();
        ws.Doors.AddDoorCommand.Execute(null);
        var row = ws.Doors.Selected!;
        var mark = new TextBlock { DataContext = row };
        // An indexer path keyed by the reader component, so the text shows the row's bool for that
        // key.
        mark.Bind(TextBlock.TextProperty, new Binding($"[{ComponentTypes.Reader.Key}]"));
        Assert.Equal("False", mark.Text);

        row[ComponentTypes.Reader.Key] = true;
        Assert.Equal("True", mark.Text);

        // The reader taken off in another program: the live update moves the tick too.
        ws.Design.SetOnDoor(row.Door, ComponentTypes.Reader.Key, false);
        // Setting the reader on the design bypasses the row. ApplyUpdate naming the "device" kind
        // is what refreshes the row's indexer binding.
        ws.Doors.ApplyUpdate(new Headend.Data.JobUpdate(new HashSet<Guid>(), new HashSet<string> { "device" }, [], [], false));
        Assert.Equal("False", mark.Text);
        await main.CloseJobAsync();
    }

    [Fact]
    public async Task CopyingADoorSetupGoesFromTheDoorClickedFirst()
    {
        var (main, ws) = await NewJobAsync();
        var doors = ws.Doors;
        doors.AddDoorCommand.Execute(null);
        var first = doors.Selected!;
        first[ComponentTypes.Lock.Key] = true;
        doors.Selected = null;
        doors.AddDoorCommand.Execute(null);
        var second = doors.Selected!;

        // Click the first door, then Ctrl+click the second: the grid makes the second Selected.
        doors.Selected = first;
        // Setting Selected before SelectedRows each time mirrors the grid after a click and a
        // Ctrl+click. The copy should come from the first row in SelectedRows, not from Selected.
        doors.SelectedRows = [first];
        doors.Selected = second;
        doors.SelectedRows = [first, second];
        await doors.CopySetupToSelectedCommand.ExecuteAsync(null);

        Assert.True(second[ComponentTypes.Lock.Key]);
        Assert.True(first[ComponentTypes.Lock.Key]);
        await main.CloseJobAsync();
    }

    [AvaloniaFact]
    public void APartBoxEmptiesWhenTheNextRowHasNoPart()
    {
        // Registers the part-picker commit handling before the box is created.
        Headend.Desktop.Controls.PartPickerCommit.Register();
        var box = new AutoCompleteBox();
        box.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("Pick"));
        var other = new TextBox();
        var window = Show(new StackPanel { Children = { box, other } }, new Row());
        box.Focus();
        window.KeyTextInput("M2220");            // searched, then picked from the list
        window.DataContext = new Row { Pick = "LNL-M2220" };
        other.Focus();

        // Row raises no change events, so the test swaps whole data contexts. This one has a null
        // Pick.
        window.DataContext = new Row();          // the next device has no part
        // Runs queued UI work so the box has reacted to the new context before its text is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("", box.Text);
        window.Close();
    }

    /// <summary>
    /// A minimal data context holding only the bound Pick property.
    /// </summary>
    private sealed class Row { public object? Pick { get; set; } }
}
