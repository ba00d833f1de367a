/*
 * Drives the Parts Library through MainViewModel over the real local services, with data in a new
 * temporary folder. Each test writes a CSV or a folder of files, sets _dialogs to answer the file
 * prompt, and runs a Parts command. It then checks the rows shown, the dialog messages, the part
 * index and the stored library. The setup and teardown order matches the drawings tests: the
 * variable is set before the services start, and the Sqlite pools are cleared before the folder is
 * deleted.
 */
using Headend.Core.Library;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Tests.DesktopVm;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Headend.Tests.DesktopParts;

/// <summary>The Parts Library jobs through MainViewModel as the program builds it, over an empty
/// data folder in local mode.</summary>
[Collection("HEADEND_DATA")]
public sealed class PartsJobTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID-named folder keeps each test instance's library separate from the others.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-parts-" + Guid.NewGuid().ToString("N"));
    private readonly ScriptedDialogs _dialogs = new();
    private MainViewModel _main = null!;
    private PartsViewModel Parts => _main.Parts;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _main = new MainViewModel(await AppServices.StartAsync()) { Dialogs = _dialogs };
        _main.ShowPartsCommand.Execute(null);
        await Parts.LoadAsync();   // as MainViewModel's start loads it (its updater check needs an installed copy)
    }

    public async Task DisposeAsync()
    {
        await _main.CloseJobAsync();
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Creates any subfolders in the name, writes the lines joined with CRLF plus a final CRLF, and
    /// returns the path.
    /// </summary>
    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
        return path;
    }

    private async Task ImportAsync(params string[] rows)
    {
        // The header names the columns the import expects. The rows are spread in after it, so
        // each test supplies only its data lines.
        _dialogs.File = Write("parts.csv",
            ["Master No.,T,Part No.,Description,Manufacturer,Master Group,Class,Inactive", .. rows]);
        await Parts.ImportQ360Command.ExecuteAsync(null);
    }

    [Fact]
    public async Task ListFiltersAndClearsAndTheIndexFollowsTheLibrary()
    {
        int told = 0;
        // Counts PartsChanged events so the test can check that the import raised at least one.
        _main.Services.PartsChanged += () => told++;
        _main.Jobs.StartNewJobCommand.Execute(null);
        _main.Jobs.NewNumber = "J-7";
        await _main.Jobs.CreateJobCommand.ExecuteAsync(null);
        var job = _main.OpenJob!;
        // The library is still empty here, so the new job has no parts to offer.
        Assert.Empty(job.Overview.PartOptions);
        _main.ShowPartsCommand.Execute(null);
        await ImportAsync(
            "LNL-2220,P,LNL-M2220,Dual reader controller,Lenel,Access Control,Controllers,",
            "AL-400,P,AL400ULX,Power supply,Altronix,Access Control,Power,",
            "CAM-1,P,P3265-LVE,Dome camera,Axis,Video,Cameras,",
            "OLD-1,P,X-100 (DISCONTINUED),Old reader,Acme,Access Control,Readers,Y");

        Assert.True(told > 0);
        Assert.Equal("LNL-M2220", _main.Services.PartIndex.FindByItemCode("LNL-2220")!.PartNumber);
        // Find also matches an item code, and it still returns an inactive part.
        Assert.Equal("X-100", _main.Services.PartIndex.Find("OLD-1")!.PartNumber);
        Assert.Contains(job.Overview.PartOptions, o => o.Part.PartNumber == "LNL-M2220");   // an open job's pickers follow
        // A Y in the Inactive column keeps that part out of the default list.
        Assert.Equal(3, Parts.Rows.Count);      // the inactive part is hidden
        // The categories come from the Master Group column of the rows shown.
        Assert.Equal(new List<string> { "All categories", "Access Control", "Video" }, Parts.Categories);

        // The search matches words across manufacturer and part number, so the Lenel controller
        // matches even though it has a different item code.
        Parts.Search = "lenel m2220";
        Assert.Equal("LNL-M2220", Assert.Single(Parts.Rows).PartNumber);
        Parts.Search = "";
        Parts.Category = "Video";
        Assert.Equal("Axis", Assert.Single(Parts.Rows).Manufacturer);
        Parts.Selected = Parts.Rows[0];
        Parts.Category = "Access Control";
        // Changing the category drops the selected Axis row, so the selection is cleared.
        Assert.Null(Parts.Selected);            // a part that left the list is no longer shown

        Parts.ClearFiltersCommand.Execute(null);
        Parts.ShowInactive = true;
        // Clearing the filters and showing inactive parts brings back all four parts.
        Assert.Equal(4, Parts.Rows.Count);
        Assert.Equal("Showing 4 of 4", Parts.CountText);
    }

    [Fact]
    public async Task ImportCancelledLeavesTheLibraryAndABadFileSaysWhy()
    {
        // Declining the confirmation aborts the import, so nothing is stored.
        _dialogs.Confirm = false;
        await ImportAsync("LNL-2220,P,LNL-M2220,Dual reader controller,Lenel,Access Control,Controllers,");
        Assert.Empty(await _main.Services.Parts.LoadAllAsync());
        Assert.True(Parts.IsEmpty);

        // This file lacks the expected columns, so it is refused with one message, and IsBusy is
        // reset after the failure.
        _dialogs.File = Write("items.csv", "Item,Name,Price", "1,foo,3");
        await Parts.ImportQ360Command.ExecuteAsync(null);
        Assert.Equal("Can't read that file", Assert.Single(_dialogs.Messages));
        Assert.False(Parts.IsBusy);
    }

    [Fact]
    public async Task DataSheetFolderAttachesByPartNumberAndADocumentCanBeRemoved()
    {
        await ImportAsync(
            "LNL-2220,P,LNL-M2220,Dual reader controller,Lenel,Access Control,Controllers,",
            "AL-400,P,AL400ULX,Power supply,Altronix,Access Control,Power,");
        // Files are matched to parts by part number in the file name. A file in a subfolder with
        // an _install suffix is stored as an install manual, and the brochure matches no part.
        Write("sheets/LNL-M2220.pdf", "%PDF-1.4");
        Write("sheets/Altronix/AL400ULX_install.pdf", "%PDF-1.4");
        Write("sheets/brochure.pdf", "%PDF-1.4");
        _dialogs.File = Path.Combine(_folder, "sheets");

        await Parts.AddDataSheetFolderCommand.ExecuteAsync(null);

        Assert.Equal("Data sheets added", Assert.Single(_dialogs.Messages));
        var lenel = Parts.Rows.Single(r => r.PartNumber == "LNL-M2220");
        var power = Parts.Rows.Single(r => r.PartNumber == "AL400ULX");
        // The power supply got only an install manual, so its data sheet still shows as Missing.
        Assert.Equal(("Yes", "Missing"), (lenel.DataSheet, power.DataSheet));
        var manual = Assert.Single(power.Part.Documents);
        Assert.Equal(PartDocumentKind.InstallManual, manual.Kind);
        // EnsureLocalAsync returns a local path for the stored copy, and the file exists there.
        Assert.True(File.Exists(await _main.Services.Files.EnsureLocalAsync(manual.StorageKey)));

        Parts.Selected = lenel;
        await Parts.RemoveDocumentCommand.ExecuteAsync(Parts.Selected.Part.Documents.Single());
        Assert.Equal("Missing", Parts.Selected!.DataSheet);   // the same part stays selected after the reload
        Assert.Empty((await _main.Services.Parts.LoadAllAsync()).Single(p => p.PartNumber == "LNL-M2220").Documents);
    }

    [Fact]
    public async Task EngineeringTemplateAndPortsAreSavedOnOkWithWhoCheckedThem()
    {
        await ImportAsync("AL-400,P,AL400ULX,Power supply,Altronix,Access Control,Power,");
        Parts.Selected = Parts.Rows.Single();
        // This callback runs when the engineering dialog opens and fills it in as a user would.
        _dialogs.Engineer = vm =>
        {
            vm.Notes = "Fused outputs on the ACM board";
            // A power supply is offered exactly one template.
            vm.ApplyTemplateCommand.Execute(Assert.Single(vm.Templates));
            // Two ports are added and the first is removed, so the single remaining port is the
            // one set to a count of 2.
            vm.AddPortCommand.Execute(null);
            vm.AddPortCommand.Execute(null);
            vm.RemovePortCommand.Execute(vm.Ports[0]);
            vm.Ports[0].CountValue = 2;
            vm.Verified = true;
        };

        await Parts.EditEngineeringCommand.ExecuteAsync(null);

        var part = (await _main.Services.Parts.LoadAllAsync()).Single();
        Assert.Equal("Fused outputs on the ACM board", part.EngineeringNotes);
        Assert.Equal(PartKind.PowerSupply, part.Engineering.Kind);
        Assert.Equal(2, Assert.Single(part.Engineering.Ports).Count);
        // Saving with Verified set records the current user as the checker, and the row then reads
        // Checked.
        Assert.Equal(_main.Services.CurrentUser, part.Engineering.VerifiedBy);
        Assert.Equal("Checked", Parts.Selected!.EngineeringState);
    }
}
