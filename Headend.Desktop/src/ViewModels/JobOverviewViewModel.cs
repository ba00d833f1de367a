using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Data;

namespace Headend.Desktop.ViewModels;

/// <summary>The Job tab: job info and the headend's spec.</summary>
public sealed partial class JobOverviewViewModel(JobWorkspaceViewModel ws) : ObservableObject
{
    private Job Job => ws.Job;

    /// <summary>Rebase in place after a partial push (tab stays).</summary>
    public void ApplyUpdate(JobUpdate u)
    {
        if (u.Types.Contains("job")) // designer work leaves the job row untouched
        {
            // An empty name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
            RefreshSetup();
        }
        RefreshCounts();
    }

    // job info
    public string JobNumber
    {
        get => Job.JobNumber;
        set => Set(v => Job.JobNumber = v, value);
    }
    public string Name
    {
        get => Job.Name;
        set => Set(v => Job.Name = v, value);
    }
    public string Customer
    {
        get => Job.Customer;
        set => Set(v => Job.Customer = v, value);
    }
    public string SiteStreet
    {
        get => Job.SiteStreet;
        set => Set(v => Job.SiteStreet = v, value);
    }
    public string SiteCity
    {
        get => Job.SiteCity;
        set => Set(v => Job.SiteCity = v, value);
    }
    public string SiteState
    {
        get => Job.SiteState;
        set => Set(v => Job.SiteState = v, value);
    }
    public string SiteZip
    {
        get => Job.SiteZip;
        set => Set(v => Job.SiteZip = v, value);
    }
    public string ProjectManager
    {
        get => Job.ProjectManager;
        set => Set(v => Job.ProjectManager = v, value);
    }
    public string GeneralContractor
    {
        get => Job.GeneralContractor;
        set => Set(v => Job.GeneralContractor = v, value);
    }
    public string AccessPlatform
    {
        get => Job.AccessPlatform;
        set => Set(v => Job.AccessPlatform = v ?? "", value);
    }
    public string VideoPlatform
    {
        get => Job.VideoPlatform;
        set => Set(v => Job.VideoPlatform = v ?? "", value);
    }
    public string Notes
    {
        get => Job.Notes;
        set => Set(v => Job.Notes = v, value);
    }

    // the spec rides on the job, via Settings
    private DesignSettings S => Job.Settings;

    // ---- parts: a library pick list + equipment-description edits ----

    private List<PartOption>? _partOptions;
    public List<PartOption> PartOptions =>
        _partOptions ??= [.. ws.PickableParts().Select(p => new PartOption(p))];

    public void RefreshPartOptions()
    {
        // Dropping the cache makes the next read of PartOptions rebuild it from the library.
        _partOptions = null; // picks up parts just added to the library on the parts tab
        OnPropertyChanged(nameof(PartOptions));
    }

    private PartOption Opt(Guid? id)
    {
        var p = ws.Services.PartIndex.Get(id);
        // An id that is missing or not found in the index gives null so the combo shows no
        // selection.
        return p is null ? null! : new PartOption(p);
    }

    private void SetPart(Action<Guid?> apply, PartOption v,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // A null from the combo (list rebinding or no match) is ignored; clearing a part goes
        // through ClearPart.
        if (v is null) return;
        apply(v.Part.Id);
        Commit();
        OnPropertyChanged(name);
    }

    /// <summary>Persist the spec.</summary>
    internal void Commit()
    {
        // Storing a fresh clone gives Job a new Settings reference, so the change is made through
        // Job's setter rather than only by mutating the object it already holds.
        Job.Settings = S.Clone();
        ws.Changed();
    }

    private Guid? _setupId;

    /// <summary>The setup the form is editing: the chosen additional setup, or the main setup.</summary>
    internal IHeadendParts P =>
        _setupId is Guid id && S.Setups.FirstOrDefault(x => x.Id == id) is { } hit ? hit : S;

    // ---- setups (add, remove, and point each closet at one) ----

    private bool _syncing;
    // Filled on first read: the combo reads the list before anything has rebuilt it.
    public List<SetupChoice> SetupChoices
    {
        get => field.Count > 0 ? field : field = [new(null, S.MainSetupName), .. S.Setups.Select(x => new SetupChoice(x.Id, x.Name))];
        private set;
    } = [];

    private void RebuildChoices()
    {
        var items = new List<SetupChoice> { new(null, S.MainSetupName) };
        items.AddRange(S.Setups.Select(x => new SetupChoice(x.Id, x.Name)));
        // Skips the rebuild when ids and names are unchanged, so the combo is not re-bound on
        // every refresh.
        if (items.Select(c => (c.Id, c.Name)).SequenceEqual(SetupChoices.Select(c => (c.Id, c.Name))))
            return;
        _syncing = true; // a fresh list rebinds the combo; don't re-point the form with it
        try
        {
            SetupChoices = items;
            OnPropertyChanged(nameof(SetupChoices));
            OnPropertyChanged(nameof(SelectedSetup));
        }
        finally { _syncing = false; }
    }

    // What the combo pushed back while its list was replaced: read back the same during the swap,
    // so the binding doesn't take the real pick as already shown (it re-reads after each write).
    private SetupChoice? _echo;

    public SetupChoice SelectedSetup
    {
        get
        {
            if (_syncing) return _echo!;
            // The combo can read SelectedSetup before any rebuild; this fills the list without
            // raising change events so index 0 exists below.
            if (SetupChoices.Count == 0)
            {
                var items = new List<SetupChoice> { new(null, S.MainSetupName) };
                items.AddRange(S.Setups.Select(x => new SetupChoice(x.Id, x.Name)));
                SetupChoices = items;
            }
            // An unknown id falls back to the first entry, the main setup, whose Id is null.
            return SetupChoices.FirstOrDefault(c => c.Id == _setupId) ?? SetupChoices[0];
        }
        set
        {
            // _syncing drops the selection the combo pushes back while its list is replaced;
            // otherwise that echo could move _setupId.
            if (_syncing) { _echo = value; return; }
            if (value is null || value.Id == _setupId) return;
            _setupId = value.Id;
            // false: the choice list has not changed, only which setup the form shows.
            RefreshSetup(false);
        }
    }

    public string SetupName
    {
        get => P is HeadendSetup hs ? hs.Name : S.MainSetupName;
        set
        {
            // A name that is blank after trimming is ignored, so a setup always keeps a visible
            // name.
            var name = (value ?? "").Trim();
            if (name.Length == 0) return;
            if (P is HeadendSetup hs) hs.Name = name; else S.MainSetupName = name;
            Commit();
            RebuildChoices();
            // The Closets tab lists setups by name, so a rename has to reach it too.
            ws.Closets.RefreshSetups();
        }
    }

    /// <summary>Only an additional setup can be deleted, never the main one.</summary>
    public bool CanDeleteSetup => P is HeadendSetup;

    public string SetupUsedBy
    {
        get
        {
            var parts = P;
            var used = ws.Design.Closets
                .Where(c => S.SetupFor(c.Id) == parts)
                .Select(c => c.Label)
                .ToList();
            // A null _setupId means the main setup, the one closets without an entry in
            // ClosetSetups fall back to.
            var prefix = _setupId is null ? "New closets use this setup. " : "";
            return prefix + (used.Count == 0
                ? "No closets use it yet: pick each closet's setup in Closets & Boards."
                : "Used by: " + string.Join(", ", used) + ".");
        }
    }

    [RelayCommand]
    private void NewSetup()
    {
        // Counts from 2 because the main setup is number 1; the new one takes the first
        // "Setup N" not in use, so a deleted setup's name is used again rather than repeated.
        int n = 2;
        while (S.Setups.Any(x => x.Name == $"Setup {n}")) n++;
        var s = new HeadendSetup { Name = $"Setup {n}" }; // Main is setup 1
        // Copied before the add and before _setupId moves, so P is still the setup showing.
        IHeadendParts.Copy(P, s); // start from whatever's showing
        S.Setups.Add(s);
        Commit();
        _setupId = s.Id;
        RefreshSetup();
        ws.Closets.RefreshSetups();
    }

    [RelayCommand]
    private async Task DeleteSetupAsync()
    {
        // Only an additional setup can be deleted; when the main setup is showing, P is the
        // DesignSettings itself.
        if (P is not HeadendSetup s || ws.Dialogs is null) return;
        if (!await ws.Dialogs.ConfirmAsync("Delete setup",
                $"Delete the setup \"{s.Name}\"? Closets using it go back to \"{S.MainSetupName}\". Equipment already in those closets stays.",
                "Delete", true))
            return;
        S.Setups.RemoveAll(x => x.Id == s.Id);
        // ToList snapshots the keys first, since removing from ClosetSetups while enumerating it
        // would throw.
        foreach (var cid in S.ClosetSetups.Where(kv => kv.Value == s.Id).Select(kv => kv.Key).ToList())
            S.ClosetSetups.Remove(cid);
        Commit();
        // Back to the main setup, which the removed setup's closets now use.
        _setupId = null;
        RefreshSetup();
        ws.Closets.RefreshSetups();
    }

    /// <summary>The combo was picked something else from outside the form (the Closets tab).</summary>
    public void RefreshSetup(bool rebuildList = true)
    {
        // a Closets-tab pick can name a setup this overview hasn't built yet
        if (_setupId is Guid id && S.Setups.All(x => x.Id != id))
            _setupId = null;
        // Callers that only changed the selection pass false; the list itself is unchanged.
        if (rebuildList)
            RebuildChoices();
        foreach (var p in new[]
        {
            nameof(SelectedSetup), nameof(SetupName), nameof(SetupUsedBy), "CanDeleteSetup",
            nameof(ControllerPart), nameof(ReaderBoardPart), nameof(InputBoardPart),
            nameof(OutputBoardPart), nameof(PowerSupplyPart), nameof(EnclosurePart),
            nameof(BatteryPart), nameof(PowerDistributionPart), nameof(SwitchPart),
        })
            OnPropertyChanged(p);
        // Runs after the notifications so the extra rows follow whichever setup P now resolves to.
        LoadExtraRows();
    }

    public ObservableCollection<SetupPartRow> ExtraRows
    {
        // the grid binds this before Refresh(): load the list at the VIEW's first read,
        // after Job.Settings is up to date
        get { if (!_rowsLoaded) LoadExtraRows(); return _extraRows; }
    }

    private readonly ObservableCollection<SetupPartRow> _extraRows = [];
    private bool _rowsLoaded;

    /// <summary>
    /// Rebuild the extra-boards list for the setup showing. Adding or removing rows orphans
    /// a bound grid's display rows, so this only rebuilds when the COUNT changes (a setup
    /// switch, or the first read) — every other refresh mutates the rows in place and the
    /// view's own bindings follow. Without that split, removing a row left its "removed"
    /// display row bound to a SetupPartRow whose index had just moved.
    /// </summary>
    private void LoadExtraRows()
    {
        // Set before the count check so the ExtraRows getter never reloads on later reads, even
        // when the setup has no extra parts.
        _rowsLoaded = true;
        // Equal counts mean the bound grid rows still line up index for index, so each row
        // re-reads its own slot instead of being replaced.
        if (_extraRows.Count == P.ExtraParts.Count)
        {
            foreach (var r in _extraRows) r.Refresh();
            return;
        }
        // A count change (setup switch, add, remove) rebuilds every row so each SetupPartRow index
        // matches P.ExtraParts again.
        _extraRows.Clear();
        for (var i = 0; i < P.ExtraParts.Count; i++) _extraRows.Add(new SetupPartRow(this, i));
    }

    [RelayCommand]
    private void AddExtraPart()
    {
        P.ExtraParts.Add(new SetupPart());
        Commit();
        LoadExtraRows();
    }

    internal void RemoveExtraPart(int index)
    {
        // An index outside the list is ignored, e.g. a click from a row that was removed a moment
        // earlier.
        if (index < 0 || index >= P.ExtraParts.Count) return;
        P.ExtraParts.RemoveAt(index);
        Commit();
        LoadExtraRows();
    }

    internal PartOption OptionFor(Guid id) => Opt(id);

    public PartOption ControllerPart
    {
        get => Opt(P.ControllerPartId);
        set => SetPart(v => P.ControllerPartId = v, value);
    }
    public PartOption ReaderBoardPart
    {
        get => Opt(P.ReaderBoardPartId);
        set => SetPart(v => P.ReaderBoardPartId = v, value);
    }
    public PartOption InputBoardPart
    {
        get => Opt(P.InputBoardPartId);
        set => SetPart(v => P.InputBoardPartId = v, value);
    }
    public PartOption OutputBoardPart
    {
        get => Opt(P.OutputBoardPartId);
        set => SetPart(v => P.OutputBoardPartId = v, value);
    }
    public PartOption PowerSupplyPart
    {
        get => Opt(P.PowerSupplyPartId);
        set => SetPart(v => P.PowerSupplyPartId = v, value);
    }
    public PartOption EnclosurePart
    {
        get => Opt(P.EnclosurePartId);
        set => SetPart(v => P.EnclosurePartId = v, value);
    }
    public PartOption BatteryPart
    {
        get => Opt(P.BatteryPartId);
        set => SetPart(v => P.BatteryPartId = v, value);
    }
    public PartOption PowerDistributionPart
    {
        get => Opt(P.PowerDistributionPartId);
        set => SetPart(v => P.PowerDistributionPartId = v, value);
    }
    public PartOption SwitchPart
    {
        get => Opt(P.SwitchPartId);
        set => SetPart(v => P.SwitchPartId = v, value);
    }

    [RelayCommand]
    private void ClearPart(string? which)
    {
        switch (which)
        {
            case "Controller": P.ControllerPartId = null; break;
            case "ReaderBoard": P.ReaderBoardPartId = null; break;
            case "InputBoard": P.InputBoardPartId = null; break;
            case "OutputBoard": P.OutputBoardPartId = null; break;
            case "PowerSupply": P.PowerSupplyPartId = null; break;
            case "Enclosure": P.EnclosurePartId = null; break;
            case "Battery": P.BatteryPartId = null; break;
            case "PowerDistribution": P.PowerDistributionPartId = null; break;
            case "Switch": P.SwitchPartId = null; break;
            default: return;
        }
        Commit();
        // The case names plus "Part" match the property names, e.g. "Battery" notifies
        // BatteryPart. Unknown names return before committing.
        OnPropertyChanged(which + "Part");
    }

    // ---- spec numerics: settings on the job ----

    private void SetNum(Action<double> apply, decimal? v,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An emptied numeric box stores 0.
        apply((double)(v ?? 0));
        // Same clone-and-reassign as Commit, but the property change is raised before
        // ws.Changed().
        Job.Settings = S.Clone();
        OnPropertyChanged(name);
        ws.Changed();
    }

    public decimal? StandbyHours
    {
        get => (decimal)S.StandbyHours;
        set => SetNum(v => S.StandbyHours = v, value);
    }
    public decimal? AlarmMinutes
    {
        get => (decimal)S.AlarmMinutes;
        set => SetNum(v => S.AlarmMinutes = v, value);
    }
    // the stored factor is a multiplier; edit it as a percentage
    public decimal? SparePercent
    {
        // Shows the multiplier as a percentage: a factor of 1.15 reads as 15.0, rounded to one
        // decimal.
        get => (decimal)Math.Round((S.SpareFactor - 1) * 100.0, 1);
        // The reverse mapping: 15 stores 1.15, and an empty box stores 1.0, meaning no spare.
        set => SetNum(v => S.SpareFactor = 1 + v / 100.0, value);
    }
    public decimal? FirstBusAddress
    {
        get => S.FirstBusAddress;
        // The cast truncates toward zero, so 3.7 stores 3.
        set => SetNum(v => S.FirstBusAddress = (int)v, value);
    }
    public decimal? CableSlackFeet
    {
        get => (decimal)S.CableSlackFeet;
        set => SetNum(v => S.CableSlackFeet = v, value);
    }
    public decimal? CableVerticalFeet
    {
        get => (decimal)S.CableVerticalFeet;
        set => SetNum(v => S.CableVerticalFeet = v, value);
    }
    public decimal? CableWastePercent
    {
        get => (decimal)S.CableWastePercent;
        set => SetNum(v => S.CableWastePercent = v, value);
    }
    public decimal? MaxNetworkRunFeet
    {
        get => (decimal)S.MaxNetworkRunFeet;
        set => SetNum(v => S.MaxNetworkRunFeet = v, value);
    }
    public decimal? MaxDoorRunFeet
    {
        get => (decimal)S.MaxDoorRunFeet;
        set => SetNum(v => S.MaxDoorRunFeet = v, value);
    }
    public string SpecReference
    {
        get => S.SpecReference;
        set { S.SpecReference = value ?? ""; Job.Settings = S.Clone(); OnPropertyChanged(); ws.Changed(); }
    }
    public JobStatus Status
    {
        get => Job.Status;
        set
        {
            // An unchanged status returns early, so re-selecting the same value neither notifies
            // nor marks the workspace changed.
            if (Job.Status == value) return;
            Job.Status = value;
            OnPropertyChanged();
            ws.Changed();
        }
    }
    public static IReadOnlyList<JobStatus> Statuses { get; } = Enum.GetValues<JobStatus>();
    public static IReadOnlyList<string> AccessPlatforms { get; } = Platforms.Access;
    public static IReadOnlyList<string> VideoPlatforms { get; } = Platforms.Video;

    public int DoorCount => ws.Design.Doors.Count;
    public int DeviceCount => ws.Design.Devices.Sum(d => d.Quantity);
    /// <summary>
    /// Count() rather than Count: ws.Design.Closets is enumerated as a sequence here.
    /// </summary>
    public int ClosetCount => ws.Design.Closets.Count();
    public int UnassignedPartCount =>
        ws.Design.Devices.Count(d => d.PartId is null && d.Responsibility == Responsibility.Us);

    public void RefreshCounts()
    {
        OnPropertyChanged(nameof(DoorCount));
        OnPropertyChanged(nameof(DeviceCount));
        OnPropertyChanged(nameof(ClosetCount));
        OnPropertyChanged(nameof(UnassignedPartCount));
    }

    private void Set(Action<string> apply, string value,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Null from a cleared text box is stored as an empty string.
        apply(value ?? "");
        OnPropertyChanged(name);
        ws.Changed();
    }
}
