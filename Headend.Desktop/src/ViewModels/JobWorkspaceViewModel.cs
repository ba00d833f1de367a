using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Data;
using Headend.Desktop.Services;

namespace Headend.Desktop.ViewModels;

/// <summary>The whole job holds together behind one screen. Each tab owns a slice of the design and
/// reports changes so Save can fire once for the lot.</summary>
public sealed partial class JobWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    public const int TabOverview = 0, TabLocations = 1, TabDoors = 2, TabDevices = 3, TabClosets = 4,
        TabPower = 5, TabProblems = 6, TabDrawings = 7, TabPlans = 8, TabSold = 9,
        TabSubmittals = 10, TabTasks = 11, TabFieldChanges = 12;

    private readonly IJobSession _session;
    private readonly Func<Task> _close;
    /// <summary>
    /// Null means this window can't reload. Conflict and changed-elsewhere handling then skip the
    /// reload step.
    /// </summary>
    private readonly Func<string, Task>? _reload;      // reloads the open job from the server
    /// <summary>
    /// Guards against overlapping reloads from conflicts, remote saves and SaveAndReloadAsync, and
    /// pauses pulls while one runs.
    /// </summary>
    private bool _reloading;
    private readonly Timer _saveTimer;
    private readonly Timer _pullTimer;
    /// <summary>
    /// True while a pull is waiting out its coalescing delay.
    /// </summary>
    private bool _pullQueued;

    public JobWorkspaceViewModel(AppServices services, IJobSession session, Func<Task> close, Func<string, Task>? reload = null)
    {
        Services = services;
        _session = session;
        _close = close;
        _reload = reload;

        session.ChangedElsewhere += by => Dispatcher.UIThread.Post(async () => await OnChangedElsewhereAsync(by));
        session.Poked += _ => Dispatcher.UIThread.Post(async () => await PullNowAsync());
        // Updated can fire on the UI thread or off it. It is run inline when already on the UI
        // thread, so the update applies right away rather than after queued work.
        session.Updated += u => { if (Dispatcher.UIThread.CheckAccess()) OnUpdated(u); else Dispatcher.UIThread.Post(() => OnUpdated(u)); };
        // A background pull runs every 20 s, first at 20 s, in case pokes are missed. It goes
        // through PullNowAsync, so it is coalesced with pokes and skipped while a reload is
        // running.
        _pullTimer = new Timer(_ => Dispatcher.UIThread.Post(async () => await PullNowAsync()), null, 20000, 20000);
        // One debounced save for everything this window did, so a tab never has to think about it.
        _saveTimer = new Timer(_ => Dispatcher.UIThread.Post(async () => await SaveNowAsync()));

        Overview = new JobOverviewViewModel(this);
        Locations = new LocationsViewModel(this);
        Doors = new DoorsViewModel(this);
        Devices = new DevicesViewModel(this);
        Closets = new ClosetsViewModel(this);
        Power = new PowerViewModel(this);
        Problems = new ProblemsViewModel(this);
        Drawings = new DrawingsViewModel(this);
        Plans = new PlansViewModel(this);
        Sold = new SoldViewModel(this);
        Submittals = new SubmittalsViewModel(this);
        Tasks = new TasksViewModel(this);
        FieldChanges = new FieldChangesViewModel(this);

        // Overview needs its part choices rebuilt when Sold changes, the filter is toggled or the
        // part library changes.
        PartChoicesChanged += Overview.RefreshPartOptions;
        Services.PartsChanged += Overview.RefreshPartOptions;
        // Problems are computed once up front, so the tab and counts are filled before any save or
        // update.
        Problems.Refresh();
    }

    public AppServices Services { get; }
    public JobDesign Design => _session.Design;
    public Job Job => _session.Design.Job;
    public Guid JobId => Job.Id;
    public string Title => Job.DisplayName;
    IDialogs? _dialogs;
    public IDialogs? Dialogs { get => _dialogs; set => _dialogs = value; }

    public JobOverviewViewModel Overview { get; }
    public LocationsViewModel Locations { get; }
    public DoorsViewModel Doors { get; }
    public DevicesViewModel Devices { get; }
    public ClosetsViewModel Closets { get; }
    public PowerViewModel Power { get; }
    public ProblemsViewModel Problems { get; }
    public DrawingsViewModel Drawings { get; }
    public PlansViewModel Plans { get; }
    public SoldViewModel Sold { get; }
    public SubmittalsViewModel Submittals { get; }
    public TasksViewModel Tasks { get; }
    public FieldChangesViewModel FieldChanges { get; }

    /// <summary>Takes you to whatever a problem is about and selects it, so fixing is one click on the row.</summary>
    public void GoTo(Headend.Core.Design.DesignProblem p)
    {
        switch (p.Target)
        {
            case Headend.Core.Design.ProblemTarget.Door:
                SelectedTab = TabDoors;
                // Selected becomes null if no door row matches.
                Doors.Selected = Doors.Rows.FirstOrDefault(r => r.Door.Id == p.TargetId);
                break;
            case Headend.Core.Design.ProblemTarget.Device:
                if (p.TargetId is Guid deviceId) GoToItem(deviceId);
                break;
            case Headend.Core.Design.ProblemTarget.Closet:
                SelectedTab = TabPower;
                break;
        }
    }

    /// <summary>Selects any design item by id, switching to the tab that owns it, so a task or problem can
    /// point at its target and the row gets highlighted there.</summary>
    public bool GoToItem(Guid id)
    {
        if (Design.Doors.Any(d => d.Id == id))
        {
            SelectedTab = TabDoors;
            Doors.Selected = Doors.Rows.FirstOrDefault(r => r.Door.Id == id);
            return true;
        }
        // An id matching neither a door nor a device leaves the current tab unchanged and returns
        // false.
        if (Design.Devices.FirstOrDefault(d => d.Id == id) is not { } dev) return false;

        // A device hung on a door is shown on its door's row, not on the Devices tab.
        if (dev.DoorId is Guid doorId)
        {
            SelectedTab = TabDoors;
            Doors.Selected = Doors.Rows.FirstOrDefault(r => r.Door.Id == doorId);
        }
        else if (dev.Type.Scope == Headend.Core.Jobs.ComponentScope.Closet)
        {
            SelectedTab = TabClosets;
            // The closet is selected before equipment is looked up, since Equipment presumably
            // reflects the selected closet.
            Closets.SelectedCloset = Closets.Closets.FirstOrDefault(c => c.Id == dev.ClosetId);
            Closets.SelectedEquipment = Closets.Equipment.FirstOrDefault(e => e.Device.Id == dev.Id);
        }
        else
        {
            SelectedTab = TabDevices;
            Devices.Selected = Devices.Rows.FirstOrDefault(r => r.Device.Id == dev.Id);
        }
        return true;
    }

    /// <summary>Selects a task and shows its row; if the tab's filters hide it, clears them so it appears.
    /// Returns false for a task id that doesn't exist (deleted or never synced).</summary>
    public bool GoToTask(Guid id)
    {
        // The task is checked against the design, not the tab rows, so a task that exists but is
        // hidden by filters is still found.
        if (Design.Tasks.All(t => t.Id != id)) return false;
        SelectedTab = TabTasks;
        // Search and filter are reset only when the row is hidden. Setting them is expected to
        // rebuild Rows before the selection below.
        if (Tasks.Rows.All(r => r.Task.Id != id)) { Tasks.Search = ""; Tasks.Filter = "All"; }
        Tasks.Selected = Tasks.Rows.FirstOrDefault(r => r.Task.Id == id);
        return true;
    }

    /// <summary>Opens the Field changes tab with a field change selected and its record loaded.</summary>
    public void GoToFieldChange(Guid id)
    {
        SelectedTab = TabFieldChanges;
        FieldChanges.Show(id);
    }

    [ObservableProperty] int selectedTab;
    [ObservableProperty] bool onlySoldParts = true;     // pricers usually work off what the job actually sold
    public bool HasSold => Design.SoldItems.Count > 0;
    public event Action? PartChoicesChanged;
    public void NotifySoldChanged() { OnPropertyChanged(nameof(HasSold)); PartChoicesChanged?.Invoke(); }

    /// <summary>The parts a device might be assigned right now. Filtered to the Sold list when it's on and non-empty;
    /// an empty Sold list means every active part (the filter would otherwise show nothing useful).</summary>
    public IEnumerable<Headend.Core.Library.Part> PickableParts()
    {
        var active = Services.PartIndex.All.Where(p => p.Lifecycle != Headend.Core.Library.PartLifecycle.Legacy);
        // With the filter off, or nothing sold, every non-legacy part is offered.
        if (!OnlySoldParts || !HasSold) return active;
        // Parts already placed on devices stay pickable even when they aren't on the Sold list, so
        // a current assignment never vanishes from its own choices.
        var sold = Design.SoldItems.Where(s => s.PartId is not null).Select(s => s.PartId!.Value).ToHashSet();
        foreach (var d in Design.Devices)
            if (d.PartId is Guid pid) sold.Add(pid);
        // This draws from the full index, legacy parts included, because sold or already used
        // legacy parts must still be offered.
        return Services.PartIndex.All.Where(p => sold.Contains(p.Id));
    }

    [ObservableProperty] string saveStatus = "All changes saved";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] string notice = "";
    public bool HasNotice => Notice.Length > 0;
    public bool IsReadOnly => !Services.CanEdit;
    [RelayCommand] void DismissNotice() => Notice = "";
    private async Task PullNowAsync()
    {
        if (_pullQueued || _reloading) return;
        _pullQueued = true;
        try
        {
            // Posts that arrive during this delay return early on the _pullQueued check, so a
            // burst of pokes inside 250 ms leads to one pull. The flag is cleared before the pull
            // starts, so a poke that comes in while the pull is running can queue a second pull.
            await Task.Delay(250);  // coalesce a puff of pokes into one pull
            _pullQueued = false;
            await _session.PullAsync();
        }
        catch { }
        finally { _pullQueued = false; }
    }

    /// <summary>Fires while another person's change is being folded in, so the open tab can show a wait cursor.</summary>
    public event Action? UpdateStarting;
    public event Action? UpdateDone;

    private void OnUpdated(JobUpdate u)
    {
        UpdateStarting?.Invoke();
        try { ApplyOthersChanges(u); }
        finally { UpdateDone?.Invoke(); }
    }

    private void ApplyOthersChanges(JobUpdate u)
    {
        Overview.ApplyUpdate(u);
        if (u.Types.Contains("location")) { Locations.RebuildFromDesign(); LocationsChanged?.Invoke(); }
        Doors.ApplyUpdate(u);
        Devices.ApplyUpdate(u);
        Plans.ApplyUpdate(u);
        if (u.Types.Contains("sold")) NotifySoldChanged();
        Problems.Refresh();
        // Tabs that render connections need a redraw even when nothing they display changed.
        if (SelectedTab is not (TabOverview or TabLocations or TabDoors or TabDevices or TabProblems or TabPlans))
            OnSelectedTabChanged(SelectedTab);
        if (u.By.Count > 0)
            SaveStatus = "Updated with " + string.Join(", ", u.By.Select(ShortName)) + "'s changes · " + DateTime.Now.ToString("h:mm tt");
        if (u.Conflicts.Count > 0)
            Notice = (u.Conflicts.Count == 1
                         ? u.Conflicts[0]
                         : string.Join(" · ", u.Conflicts.Take(5))
                           + (u.Conflicts.Count > 5 ? $" (+{u.Conflicts.Count - 5} more)" : "")) + ".";
    }

    /// <summary>
    /// Gives the part before '@'. Input without '@' comes back whole.
    /// </summary>
    private static string ShortName(string email) => email.Split('@')[0];

    public event Action? LocationsChanged;

    /// <summary>A designer renamed or moved a location: re-sync the geometry-driven lists.</summary>
    public void NotifyLocationsChanged() { LocationsChanged?.Invoke(); Changed(); }

    /// <summary>Someone else saved this job: save ours first, then reload with theirs when this window supports it.</summary>
    async Task OnChangedElsewhereAsync(string by)
    {
        // Windows built without a reload callback ignore other people's saves here and rely on the
        // pull timer and Updated events instead.
        if (_reloading || _reload is null) return;
        _reloading = true;
        // Our pending edits are saved before reloading, so they aren't dropped. If that save hits
        // a conflict, the user is shown the message and the reload still follows.
        try { await SaveNowAsync(); await _reload($"Updated with changes from {by}."); }
        finally { _reloading = false; }
    }

    /// <summary>A tab changed something the others can see. Save once quiet, so typing doesn't spam the network.</summary>
    public void Changed()
    {
        SaveStatus = "Saving…";
        // Each call pushes the single save back to 700 ms after the latest edit. For example,
        // edits at 0, 300 and 600 ms give one save at about 1300 ms.
        _saveTimer.Change(700, Timeout.Infinite);
    }

    public async Task SaveNowAsync()
    {
        // The pending debounce is cancelled first, so a timer firing during the await can't start
        // a second overlapping save of the same changes.
        _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        try
        {
            await _session.SaveAsync();
            SaveStatus = "All changes saved · " + DateTime.Now.ToString("h:mm tt");
            Problems.Refresh();
            OnPropertyChanged(nameof(Title));
        }
        catch (ConflictException ex)
        {
            SaveStatus = "Not saved — someone else changed it";
            if (Dialogs is not null) await Dialogs.ShowMessageAsync("Someone else changed this first", ex.Message
                + "\n\nYour last change wasn't saved. The job will reload with their changes so you can redo yours.");
            // Only one reload runs at a time. OnChangedElsewhereAsync calls SaveNowAsync while
            // _reloading is already true, so a conflict there does not start a second, nested
            // reload.
            if (_reload is not null && !_reloading) { _reloading = true; try { await _reload("Reloaded after a conflict."); } finally { _reloading = false; } }
        }
        catch (Exception ex)
        {
            SaveStatus = "Not saved — see message";
            if (Dialogs is not null) await Dialogs.ShowMessageAsync("Couldn't save", ex.Message);
        }
    }

    public async Task SaveAndReloadAsync(string message)
    {
        await SaveNowAsync();
        // The reload happens after the save attempt, even a failed one, unless another reload is
        // already running.
        if (_reload is null || _reloading) return;
        _reloading = true;
        try { await _reload(message); } finally { _reloading = false; }
    }

    [RelayCommand] private Task CloseAsync() => _close();

    public async ValueTask DisposeAsync()
    {
        // Adding this entry before the final save marks plans as touched, so the closing save
        // includes plan data even if no plan was edited in this window.
        Design.TouchedPlans.Add(Guid.Empty);
        await SaveNowAsync();
        // Timers are disposed after the final save and before the session, so no callback reaches
        // a disposed session.
        await _pullTimer.DisposeAsync();
        await _saveTimer.DisposeAsync();
        await _session.DisposeAsync();
    }

    partial void OnSelectedTabChanged(int value)
    {
        if (value == TabClosets) { Closets.RefreshClosets(); Closets.LoadCloset(); }
        if (value == TabPower) Power.Refresh();
        if (value == TabProblems) Problems.Refresh();
        if (value == TabDrawings) Drawings.Refresh();
        if (value == TabPlans) Plans.RefreshPalette();
        if (value == TabOverview) Overview.RefreshCounts();
        if (value == TabSold) Sold.Refresh();
        if (value == TabSubmittals) Submittals.Refresh();
        if (value == TabTasks) Tasks.Refresh();
        if (value == TabFieldChanges) FieldChanges.Refresh();
        if (value == TabDoors) Doors.LoadFieldChanges();
    }

    partial void OnOnlySoldPartsChanged(bool value) => PartChoicesChanged?.Invoke();
}
