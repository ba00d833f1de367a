using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Design;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Integrations.Csv;
using Headend.Integrations.Lenel;

namespace Headend.Desktop.ViewModels;

public sealed partial class ClosetsViewModel
{
    [ObservableProperty] private List<LocationOption> closets = [];

    public ObservableCollection<CableRunVm> Cables { get; } = [];

    /// <summary>The closet the equipment rows were built for, so a reload of the same
    /// closet updates them in place.</summary>
    private Guid? _loadedCloset;

    /// <summary>True while the combo-box lists are being replaced.</summary>
    internal bool SyncingLists { get; private set; }

    /// <summary>Rebuild the closet list from the design, keeping the same selection if it
    /// still exists — this runs whenever one is added, removed or renamed.</summary>
    public void RefreshClosets()
    {
        // Selection is matched by id, because the LocationOption objects are replaced on every
        // refresh.
        Guid? keep = SelectedCloset?.Id;
        var fresh = Design.Closets.Select(c => new LocationOption(c.Id, c.Label)).ToList();
        // The list is only replaced when it differs, so a refresh that changes nothing does not
        // reset the combo box.
        if (!fresh.SequenceEqual(Closets)) Closets = fresh;
        // If the kept closet is gone, the first closet is chosen; with no closets the selection
        // becomes null and LoadCloset clears the tab.
        SelectedCloset = Closets.FirstOrDefault(c => c.Id == keep) ?? Closets.FirstOrDefault();
    }

    public void LoadCloset()
    {
        if (SelectedCloset?.Id is not Guid closetId)
        {
            _loadedCloset = null;
            Equipment.Clear(); PortMap.Clear(); Summary = "";
            return;
        }

        // Has to be read before _loadedCloset is updated below, or the same-closet test would
        // always be true.
        bool sameCloset = _loadedCloset == closetId;
        _loadedCloset = closetId;

        // The leading "—" entry with a null id lets a row say it has no controller or enclosure.
        var controllers = new List<EquipmentOption> { new(null, "—") };
        controllers.AddRange(Design.Equipment(closetId)
            .Where(e => e.TypeKey == ComponentTypes.Controller.Key)
            .Select(e => new EquipmentOption(e.Id, e.Tag)));
        var enclosures = new List<EquipmentOption> { new(null, "—") };
        enclosures.AddRange(Design.Equipment(closetId)
            .Where(e => e.TypeKey == ComponentTypes.Enclosure.Key || e.TypeKey == ComponentTypes.Rack.Key)
            .Select(e => new EquipmentOption(e.Id, e.Tag)));
        SyncingLists = true;
        try
        {
            if (!controllers.SequenceEqual(Controllers)) Controllers = controllers;
            if (!enclosures.SequenceEqual(Enclosures)) Enclosures = enclosures;
        }
        finally { SyncingLists = false; }

        // Equipment rows: on a reload of the same closet, update them in place.
        var equipment = Design.Equipment(closetId).ToList();
        // On the same closet, rows are kept and synced in place so that edits and selection
        // survive; on a new closet they are rebuilt from scratch.
        if (sameCloset)
        {
            RowSync.Sync(Equipment, equipment, r => r.Device, d => new EquipmentRow(d, this));
            foreach (var row in Equipment)
                row.Refresh();
        }
        else
        {
            Equipment.Clear();
            foreach (var d in equipment)
                Equipment.Add(new EquipmentRow(d, this));
        }

        // If the old selection is gone, the first board is selected; with no boards the selection
        // is null and the port map is empty.
        var keep = SelectedEquipment?.Device.Id;    // the equipment list gets rebuilt — remember what was selected
        var selected = Equipment.FirstOrDefault(e => e.Device.Id == keep)
                       ?? Equipment.FirstOrDefault(e => PortNeeds.IsBoard(e.Device, Parts));
        // Setting the same object again would raise no change event, so the port map is reloaded
        // here directly.
        if (ReferenceEquals(selected, SelectedEquipment))
            LoadPortMap();   // same item — just refresh its rows
        else
            SelectedEquipment = selected;

        // A quick answer to "is there something I forgot here?"
        int doors = Design.Doors.Count(d => d.ClosetId == closetId);
        var field = Design.FieldDevicesIn(closetId).ToList();
        var connectable = field.Where(d => PortNeeds.For(d, Parts).Count > 0).ToList();
        // A device counts as done only when every port type it needs has at least as many
        // assignments as it requires; for example, needs of {reader:1, input:2} with only one
        // input assigned is not done.
        int done = connectable.Count(d => PortNeeds.For(d, Parts)
            .All(kv => Design.AssignmentsOf(d).Count(a => a.PortTypeKey == kv.Key) >= kv.Value));
        Summary = $"{doors} doors · {field.Count} field devices · {done} of {connectable.Count} wired to a board · {Equipment.Count} pieces of equipment";

        var poeReport = PoeDesigner.ForCloset(Design, Parts, closetId);
        if (poeReport.Summary.Length > 0)
            Summary += "\n" + poeReport.Summary;

        LoadCables(closetId);
    }

    // ---------------------------------------------------------------- cables (pull lengths)

    /// <summary>Every run to this closet, longest first — the ones that don't know how long
    /// they are yet sit at the bottom, because that's where the work is.</summary>
    private void LoadCables(Guid closetId)
    {
        Cables.Clear();
        var runs = CableRuns.All(Design, Parts)
            .Where(r => r.ClosetId == closetId)
            .OrderByDescending(r => r.Length ?? -1)
            .ToList();
        foreach (var run in runs) Cables.Add(new CableRunVm(run));

        // The cable types — what this job's own standard says, else the system list —
        // so the exported totals and the totals you see here agree.
        var jobTypes = Design.Job.Settings.CableTypes;
        // An empty or null job list falls back to the system standard, the same rule
        // ExportCablesAsync uses, so the two sets of totals agree.
        var types = jobTypes is { Count: > 0 } ? jobTypes : _ws.Services.Standards.CableTypes;
        var totals = CableRuns.Totals(runs, types);
        CableTotals = runs.Count == 0
            ? "No home runs to this closet yet."
            : string.Join("   ",
                totals.Select(x => $"({x.Cable}) {x.Description}: {x.Feet:N0}' in {x.Runs - x.Missing} runs" +
                                   (x.Missing > 0 ? $", {x.Missing} not measured" : ""))) +
              (runs.Any(r => r.Length != null && !r.FollowsPathway) ? "   · No pathway drawn for some runs: measured square across the plan." : "");
    }

    /// <summary>Write the equipment list as an OnGuard hardware import into a folder the user picks.</summary>
    [RelayCommand]
    private async Task ExportOnGuardAsync()
    {
        // With no dialog service there is nowhere to ask for a folder, so the export does nothing.
        if (_ws.Dialogs == null) return;

        // Ask for a folder and write everything there in the layout OnGuard expects.
        string? parent = await _ws.Dialogs.PickFolderAsync("Choose where to put the OnGuard export");
        if (parent == null) return;
        await _ws.SaveNowAsync();     // the export works from disk — push unsaved edits first

        var batch = (_ws.Job.JobNumber + " OnGuard Hardware").Trim();
        // Invalid file-name characters in the job number become underscores; the trim above
        // removes the leading space when there is no job number.
        string folder = Path.Combine(parent, string.Join("_", batch.Split(Path.GetInvalidFileNameChars())));
        try
        {
            var written = OnGuardExport.Write(Design, Parts, folder);
            // Opens the first file written, so Write must return at least one path or this line
            // throws.
            _ws.Dialogs.OpenFile(written[0]);
        }
        catch (IOException ex)
        {
            await _ws.Dialogs.ShowMessageAsync("Can't save the files", ex.Message + "\n\nIf one is open in Excel, close it and try again.");
        }
    }

    /// <summary>Every cable length in the job, one row per home run, with running totals by
    /// cable type at the bottom.</summary>
    [RelayCommand]
    private async Task ExportCablesAsync()
    {
        if (_ws.Dialogs == null) return;
        var path = await _ws.Dialogs.SaveFileAsync(
            "Export cable lengths",
            (_ws.Job.JobNumber + " Cable Lengths.csv").Trim(), "CSV (opens in Excel)", "csv");
        if (path == null) return;

        // Covers every closet in the job, unlike the on-screen list, which only shows one closet.
        var runs = Headend.Core.Design.CableRuns.All(Design, Parts);
        var jobTypes = Design.Job.Settings.CableTypes;
        var types = jobTypes is { Count: > 0 } ? jobTypes : _ws.Services.Standards.CableTypes;
        var settings = Design.Job.Settings;

        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "Closet", "Run", "Cable", "Plan", "Measured (ft)", "Length with allowances (ft)", "Follows pathway", "Note" },
        };
        foreach (var run in runs.OrderBy(r => r.Closet).ThenBy(r => r.Name))
            rows.Add(new[]
            {
                run.Closet, run.Name, run.Cable, run.Plan,
                run.Horizontal is { } h ? $"{h:0}" : "",
                run.Length is { } l ? $"{l:0}" : "",
                run.Length == null ? "" : run.FollowsPathway ? "Yes" : "No (square)",
                run.Note,
            });

        // An empty row separates the run list from the totals block, and another below separates
        // the totals from the allowance note.
        rows.Add([]);
        rows.Add(new[] { "Totals", "", "Cable", "Description", "Runs", "Feet", "1000' boxes", "Not measured" });
        foreach (var total in CableRuns.Totals(runs, types))
            rows.Add(new[] { "", "", total.Cable, total.Description, $"{total.Runs}", $"{total.Feet:0}", $"{total.Boxes}", $"{total.Missing}" });

        rows.Add([]);
        rows.Add(new[] { $"Allowances: {settings.CableVerticalFeet:0.#}' up and down, {settings.CableSlackFeet:0.#}' slack each end, " +
                         $"{settings.CableWastePercent:0.#}% waste (Overview > Design Settings)." });

        try
        {
            CsvWriter.Write(path, rows);
            _ws.Dialogs.OpenFile(path);
        }
        catch (IOException ex)
        {
            await _ws.Dialogs.ShowMessageAsync("Can't save the file", ex.Message + "\n\nIf it's open in Excel, close it and try again.");
        }
    }
}
