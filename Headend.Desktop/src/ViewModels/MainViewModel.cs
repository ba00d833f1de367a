/*
 * The main window's view model. It holds one instance of each page view model and tracks which
 * page is on screen (CurrentPage) and which job workspace is open (OpenJob). Navigation commands
 * and the callbacks handed to child view models all run through it. At most one job workspace
 * exists at a time, because each path that opens or replaces one first calls CloseJobAsync, which
 * disposes the old one. InitializeAsync runs an update check alongside the first data load, then
 * starts a loop that checks again every five minutes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Desktop.Services;
using Headend.Core.Jobs;

namespace Headend.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Built with a lambda so the updater reads services.Connection each time it runs, and sees a
    /// connection changed after construction.
    /// </summary>
    private readonly Updater _updater;
    private IDialogs? _dialogs;
    /// <summary>
    /// The last release the user was prompted about, so the update loop asks only once per release
    /// and not on every tick.
    /// </summary>
    private string? _askedAbout;

    public MainViewModel(AppServices services)
    {
        Services = services;
        _updater = new Updater(() => services.Connection);
        Parts = new PartsViewModel(services);
        TaskBoard = new TaskBoardViewModel(services, OpenTaskAsync);
        FieldChangeBoard = new FieldChangeBoardViewModel(services, OpenFieldChangeAsync);
        Settings = new SettingsViewModel(services, ShowSignInAsync, AfterConnectionChangedAsync);
        Users = new UsersViewModel(services);
        // The second callback gets a job id; if it matches the open workspace, that workspace is
        // closed.
        Jobs = new JobsViewModel(services, OpenJobAsync, async id =>
        {
            if (OpenJob?.JobId == id) await CloseJobAsync();
        });
        // The app starts on the sign-in screen when the services need sign-in, otherwise on the
        // job list.
        CurrentPage = services.NeedsSignIn ? NewSignIn() : Jobs;
    }

    public AppServices Services { get; }
    public PartsViewModel Parts { get; }
    public TaskBoardViewModel TaskBoard { get; }
    public FieldChangeBoardViewModel FieldChangeBoard { get; }
    public JobsViewModel Jobs { get; }
    public SettingsViewModel Settings { get; }
    public UsersViewModel Users { get; }
    /// <summary>
    /// With a server user this shows "name · role"; otherwise it falls back to CurrentUser.
    /// </summary>
    public string UserName => Services.Server?.User is not null
        ? $"{Services.CurrentUserName} · {Services.CurrentRole}"
        : Services.CurrentUser;
    /// <summary>
    /// Only the host of BaseUrl is shown, so the scheme, port and path are dropped.
    /// </summary>
    public string ModeText => Services.IsServerMode
        ? "Server: " + new Uri(Services.Server.BaseUrl).Host
        : "This PC only";

    public bool IsDark
    {
        get => ThemePref.IsDark;
        set
        {
            // ThemeText is derived from IsDark, so it is raised here as well.
            ThemePref.Set(value);
            OnPropertyChanged(nameof(IsDark));
            OnPropertyChanged(nameof(ThemeText));
        }
    }

    /// <summary>What the toggle button shows: the mode you would switch to.</summary>
    public string ThemeText => IsDark ? "☀  Light mode" : "☾  Dark mode";

    [RelayCommand]
    private void ToggleTheme() => IsDark = !IsDark;

    public string Version => typeof(MainViewModel).Assembly.GetName()
        .Version?.ToString(3) ?? "";

    /// <summary>The sidebar hides while someone is finishing sign-in.</summary>
    public bool IsSignedIn => CurrentPage is not SignInViewModel;

    /// <summary>User management only exists in sharing mode, and only for admins.</summary>
    public bool ShowUsers => Services.IsServerMode && Services.IsAdmin;

    /// <summary>
    /// The setter pushes the dialog service down to every child. The sign-in page and the open
    /// workspace get it only if they exist now; ones created later receive it in NewSignIn and
    /// OpenJobAsync.
    /// </summary>
    public IDialogs? Dialogs
    {
        get => _dialogs;
        set
        {
            _dialogs = value;
            Parts.Dialogs = value;
            Jobs.Dialogs = value;
            Settings.Dialogs = value;
            Users.Dialogs = value;
            if (CurrentPage is SignInViewModel signIn) signIn.Dialogs = value;
            if (OpenJob is not null) OpenJob.Dialogs = value;
        }
    }

    /// <summary>
    /// Each Is…Active flag and IsSignedIn is computed from CurrentPage, so all of them are
    /// re-raised whenever the page changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsJobsActive), nameof(IsPartsActive),
        nameof(IsJobActive), nameof(IsSettingsActive), nameof(IsUsersActive),
        nameof(IsSignedIn), nameof(IsTasksActive), nameof(IsFieldChangesActive))]
    public partial object? CurrentPage { get; set; }

    /// <summary>
    /// Raises HasOpenJob and OpenJobName whenever the workspace is set or cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenJob), nameof(OpenJobName))]
    public partial JobWorkspaceViewModel? OpenJob { get; set; }
    public bool IsJobsActive => CurrentPage is JobsViewModel;
    public bool IsPartsActive => CurrentPage is PartsViewModel;
    public bool IsJobActive => CurrentPage is JobWorkspaceViewModel;
    public bool IsSettingsActive => CurrentPage is SettingsViewModel;
    public bool IsUsersActive => CurrentPage is UsersViewModel;
    public bool IsTasksActive => CurrentPage is TaskBoardViewModel;
    public bool IsFieldChangesActive => CurrentPage is FieldChangeBoardViewModel;
    public bool HasOpenJob => OpenJob is not null;
    public string OpenJobName => OpenJob?.Title ?? "";

    [ObservableProperty]
    public partial string? UpdateReady { get; set; }

    public async Task InitializeAsync()
    {
        // The update task starts without being awaited, so its download overlaps the data load. It
        // is awaited afterwards.
        var update = _updater.CheckAndDownloadAsync();
        if (!Services.NeedsSignIn) await LoadDataAsync();
        var ready = await update;
        if (ready is not null) UpdateReady = $"Headend {ready} is ready.";
        // The watch loop is discarded and runs in the background for the life of the window.
        _ = WatchForUpdatesAsync();
    }

    /// <summary>
    /// Keeps looking for released updates while the app is open, and asks
    /// once per new release whether to restart and update now.
    /// </summary>
    private async Task WatchForUpdatesAsync()
    {
        // When the app is not installed, no periodic checks happen at all.
        if (!_updater.IsInstalled) return;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        // As a do-while, the first check runs at once and later ones on each five-minute tick. A
        // continue jumps to the tick wait, not to the next check.
        do
        {
            var ready = await _updater.CheckAndDownloadAsync();
            if (ready is null || ready == _askedAbout) continue;

            UpdateReady = $"Headend {ready} is ready.";

            // The release is recorded before the prompt, so choosing Cancel still stops the same
            // release from being asked about again. The UpdateReady banner stays.
            _askedAbout = ready;
            // Without a dialog service there is no prompt and restartNow is false.
            var restartNow = Dialogs is not null && await Dialogs.ConfirmAsync(
                "Update ready",
                $"Headend {ready} is ready. Restart now to update? Your open job is saved first.\n\n" +
                "Pick Cancel to keep working; the Restart to update button stays at the top.",
                "Restart now");
            if (restartNow) await RestartToUpdateAsync();
        }
        while (await timer.WaitForNextTickAsync());
    }

    /// <summary>
    /// Parts load before jobs, so a failure in Parts skips the job load. The filter means the
    /// exception reaches the caller when no dialog service is set.
    /// </summary>
    private async Task LoadDataAsync()
    {
        try
        {
            await Parts.LoadAsync();
            await Jobs.LoadAsync();
        }
        catch (Exception ex) when (Dialogs is not null)
        {
            await Dialogs.ShowMessageAsync("Couldn't load data", ex.Message);
        }
    }

    /// <summary>
    /// Both sign-in callbacks lead to the same reset.
    /// </summary>
    private SignInViewModel NewSignIn() => new(Services, AfterConnectionChangedAsync, AfterConnectionChangedAsync)
    {
        Dialogs = Dialogs,
    };

    /// <summary>Someone signs out: close their job and show the sign-in screen.</summary>
    private async Task ShowSignInAsync()
    {
        // The job is closed before the sign-in page replaces the current page, so no workspace
        // outlives the session.
        await CloseJobAsync();
        CurrentPage = NewSignIn();
        // Signing out leaves no server user, so the sidebar's user line is raised here too.
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(ShowUsers));
    }

    /// <summary>After signing in or changing where the work lives: start fresh.</summary>
    private async Task AfterConnectionChangedAsync()
    {
        // The job is closed before settings reload and the page switches, and the data loads only
        // after the job list is showing.
        await CloseJobAsync();
        Settings.Reload();
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(ShowUsers));
        CurrentPage = Jobs;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ShowJobsAsync()
    {
        // IsSignedIn is false while the sign-in page is showing, so navigation is blocked until
        // sign-in completes.
        if (!IsSignedIn) return;
        CurrentPage = Jobs;
        await Jobs.LoadAsync();
    }

    [RelayCommand]
    private void ShowParts()
    {
        if (IsSignedIn) CurrentPage = Parts;
    }

    [RelayCommand]
    private void ShowSettings()
    {
        if (IsSignedIn) CurrentPage = Settings;
    }

    [RelayCommand]
    private async Task ShowUsersAsync()
    {
        // Uses the same rule as the sidebar: only server mode with an admin.
        if (!ShowUsers) return;
        CurrentPage = Users;
        await Users.LoadAsync();
    }

    [RelayCommand]
    private void ShowOpenJob()
    {
        if (OpenJob is not null) CurrentPage = OpenJob;
    }

    [RelayCommand]
    private async Task ShowTasksAsync()
    {
        if (!IsSignedIn) return;
        CurrentPage = TaskBoard;
        await TaskBoard.LoadAsync();
    }

    /// <summary>Open the job, switch to its Tasks tab, and select the task.</summary>
    private async Task OpenTaskAsync(Guid jobId, Guid taskId)
    {
        // If the job isn't open, it is found in the full list and opened. If it is missing or
        // fails to open, the check below fails and nothing further happens.
        if (OpenJob?.JobId != jobId)
        {
            var jobs = await Services.Jobs.ListAsync();
            var job = jobs.FirstOrDefault(j => j.Id == jobId);
            if (job is not null) await OpenJobAsync(job);
        }
        if (OpenJob is not null && OpenJob.JobId == jobId)
        {
            CurrentPage = OpenJob;      // back from the task board
            OpenJob.SelectedTab = JobWorkspaceViewModel.TabTasks;
            // The filter is reset to "All" and refreshed before the rows are searched, so a filter
            // can't hide the target. Selected becomes null if no row has the task id.
            OpenJob.Tasks.Filter = "All";
            OpenJob.Tasks.Refresh();
            OpenJob.Tasks.Selected = OpenJob.Tasks.Rows
                .FirstOrDefault(r => r.Task.Id == taskId);
        }
    }

    [RelayCommand]
    private async Task ShowFieldChangesAsync()
    {
        if (!IsSignedIn) return;
        CurrentPage = FieldChangeBoard;
        await FieldChangeBoard.LoadAsync();
    }

    /// <summary>Open the job, switch to its Field changes tab, and pick the change.</summary>
    private async Task OpenFieldChangeAsync(Guid jobId, Guid changeId)
    {
        // Uses the same flow as OpenTaskAsync, aimed at the Field changes tab.
        if (OpenJob?.JobId != jobId)
        {
            var jobs = await Services.Jobs.ListAsync();
            var job = jobs.FirstOrDefault(j => j.Id == jobId);
            if (job is not null) await OpenJobAsync(job);
        }
        if (OpenJob is not null && OpenJob.JobId == jobId)
        {
            CurrentPage = OpenJob;
            OpenJob.SelectedTab = JobWorkspaceViewModel.TabFieldChanges;
            OpenJob.FieldChanges.Filter = "All";
            OpenJob.FieldChanges.Refresh();
            OpenJob.FieldChanges.Selected = OpenJob.FieldChanges.Rows
                .FirstOrDefault(r => r.Change.Id == changeId);
        }
    }

    [RelayCommand]
    private void ShowSubmittals()
    {
        if (OpenJob is null) return;
        CurrentPage = OpenJob;
        OpenJob.SelectedTab = JobWorkspaceViewModel.TabSubmittals;
    }

    private async Task OpenJobAsync(Job job)
    {
        // Reopening the job that is already open just brings its workspace forward, with no
        // reload.
        if (OpenJob?.JobId == job.Id)
        {
            CurrentPage = OpenJob;
            return;
        }
        // The previous workspace is disposed before the new session opens. Open errors go to a
        // dialog when one is set and otherwise propagate.
        await CloseJobAsync();
        try
        {
            var session = await Services.Jobs.OpenAsync(job.Id);
            OpenJob = new JobWorkspaceViewModel(Services, session, CloseFromWorkspaceAsync,
                ReloadOpenJobAsync)
            {
                Dialogs = Dialogs
            };
            CurrentPage = OpenJob;
        }
        catch (Exception ex) when (Dialogs is not null)
        {
            await Dialogs.ShowMessageAsync("Couldn't open the job", ex.Message);
        }
    }

    /// <summary>
    /// Reopens the open job after a change elsewhere touched what it shows,
    /// keeping the selected tab and showing the message. If the job was
    /// deleted meanwhile, goes back to the job list instead.
    /// </summary>
    private async Task ReloadOpenJobAsync(string message)
    {
        // The id, the tab and whether the workspace is on screen are captured first, because
        // CloseJobAsync clears OpenJob.
        if (OpenJob is null) return;
        var id = OpenJob.JobId;
        var tab = OpenJob.SelectedTab;
        var wasShown = CurrentPage == OpenJob;
        await CloseJobAsync();
        try
        {
            var jobs = await Services.Jobs.ListAsync();
            // All(...) is true when no listed job has this id, and that includes an empty list.
            if (jobs.All(j => j.Id != id))
            {
                if (Dialogs is not null)
                    await Dialogs.ShowMessageAsync("Job removed",
                        "This job was deleted by someone else.");
                await ShowJobsAsync();
                return;
            }
            var session = await Services.Jobs.OpenAsync(id);
            OpenJob = new JobWorkspaceViewModel(Services, session, CloseFromWorkspaceAsync,
                ReloadOpenJobAsync)
            {
                Dialogs = Dialogs,
                SelectedTab = tab,
            };
        }
        catch (Exception ex)
        {
            // On failure the job list replaces the workspace if it was visible. Without a dialog
            // service the exception is rethrown.
            if (wasShown) CurrentPage = Jobs;
            if (Dialogs is null) throw;
            await Dialogs.ShowMessageAsync("Couldn't reopen the job", ex.Message);
            return;
        }
        // The page is restored only if the workspace was on screen, so a reload triggered
        // elsewhere does not pull the user away.
        OpenJob.Notice = message;
        if (wasShown) CurrentPage = OpenJob;
    }

    private async Task CloseFromWorkspaceAsync()
    {
        await CloseJobAsync();
        await ShowJobsAsync();
    }

    /// <summary>
    /// OpenJob is cleared before awaiting disposal, so bound views drop the workspace first and a
    /// second call made meanwhile returns at the null check.
    /// </summary>
    public async Task CloseJobAsync()
    {
        if (OpenJob is null) return;
        var job = OpenJob;
        OpenJob = null;
        await job.DisposeAsync();
    }

    [RelayCommand]
    private async Task RestartToUpdateAsync()
    {
        // The open workspace is disposed before the updater restarts the app.
        await CloseJobAsync();
        _updater.RestartToUpdate();
    }
}
