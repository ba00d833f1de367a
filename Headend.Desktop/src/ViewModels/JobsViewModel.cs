/*
 * Backs the Jobs page: it keeps the full job list loaded from the job store, filters it into Rows
 * by search words, and creates, imports or deletes jobs through the same store. After each change,
 * LoadAsync reloads the list so IsEmpty and Rows match the store. Opening a job and closing an
 * open one are left to callbacks given to the constructor. Dialogs must be set before any prompt
 * can show: without it, CreateJobAsync skips its messages, and import and delete return at once.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Desktop.Services;
using Headend.Integrations.Q360;

namespace Headend.Desktop.ViewModels;

/// <summary>The Jobs page: job list and search, open or create a job, and delete.
/// Navigating into a job is the shell's business: the openJob and closeIfOpen
/// callbacks are that handoff.</summary>
public sealed partial class JobsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly Func<Job, Task> _openJob;
    private readonly Func<Guid, Task> _closeIfOpen;

    public JobsViewModel(AppServices services, Func<Job, Task> openJob, Func<Guid, Task> closeIfOpen)
    {
        _services = services;
        _openJob = openJob;
        _closeIfOpen = closeIfOpen;
    }

    /// <summary>The main window's dialogs.</summary>
    public IDialogs? Dialogs { get; set; }

    /// <summary>
    /// Unfiltered list from the last LoadAsync. Rows is rebuilt from it, and the duplicate checks
    /// in create and import run against it, so they see only what was last loaded.
    /// </summary>
    private List<Job> _all = [];

    /// <summary>The jobs to show: the search applied.</summary>
    [ObservableProperty] public partial ObservableCollection<Job> Rows { get; set; } = [];

    /// <summary>For the "no jobs yet" empty state.</summary>
    public bool IsEmpty => _all.Count == 0;

    [ObservableProperty] public partial Job? Selected { get; set; }
    [ObservableProperty] public partial string Search { get; set; } = "";
    [ObservableProperty] public partial bool IsCreating { get; set; }
    [ObservableProperty] public partial string NewNumber { get; set; } = "";
    [ObservableProperty] public partial string NewName { get; set; } = "";
    [ObservableProperty] public partial string NewCustomer { get; set; } = "";

    /// <summary>Loads the job list.</summary>
    public async Task LoadAsync()
    {
        _all = await _services.Jobs.ListAsync();
        // IsEmpty is computed from _all and has no setter, so its change must be raised by hand
        // once _all is replaced.
        OnPropertyChanged(nameof(IsEmpty));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // A job matches when every lowercased search word appears somewhere in its number, name,
        // customer and site city joined together. For example, "main 12" matches job "J-1234"
        // named "Main St". An empty search gives no words, and All over none is true, so every job
        // shows.
        var words = Search.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Rows is replaced rather than edited in place, so the generated setter signals the whole
        // new list at once.
        Rows = new ObservableCollection<Job>(_all.Where(j =>
        {
            var text = $"{j.JobNumber} {j.Name} {j.Customer} {j.SiteCity}".ToLowerInvariant();
            return words.All(text.Contains);
        }));
    }

    /// <summary>The first job's empty-state call to action: open the create panel.</summary>
    [RelayCommand]
    private void StartNewJob()
    {
        // Clears fields left from an earlier create before the panel shows.
        NewName = NewCustomer = NewNumber = "";
        IsCreating = true;
    }

    [RelayCommand]
    private void CancelNewJob() => IsCreating = false;

    [RelayCommand]
    private async Task CreateJobAsync()
    {
        // A number or a name is enough; a customer alone is not.
        if (string.IsNullOrWhiteSpace(NewNumber) && string.IsNullOrWhiteSpace(NewName))
        {
            if (Dialogs is not null)
            {
                await Dialogs.ShowMessageAsync("Job needs a number or name", "Enter a job number or a job name.");
            }
            return;
        }
        // The trimmed new number is compared case-insensitively only with loaded jobs that have a
        // number. An empty new number can never match, and names are never checked for duplicates.
        if (_all.Any(j => j.JobNumber.Length > 0 && j.JobNumber.Equals(NewNumber.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            if (Dialogs is not null)
            {
                await Dialogs.ShowMessageAsync(
                    "Job number already used",
                    "There is already a job " + NewNumber.Trim() + ".");
            }
            return;
        }
        var job = await _services.Jobs.CreateAsync(new Job
        {
            JobNumber = NewNumber.Trim(), Name = NewName.Trim(), Customer = NewCustomer.Trim(),
        });
        IsCreating = false;
        // Reload before opening so the list already holds the new job.
        await LoadAsync();
        await _openJob(job); // opens the new job
    }

    [RelayCommand]
    private async Task ImportQ360JobAsync()
    {
        if (Dialogs is null)
        {
            return;
        }
        var path = await Dialogs.PickFileAsync(
            "Choose the Q360 project materials export",
            "Q360 export (CSV)",
            ["*.csv"]);
        if (path is null)
        {
            return;
        }
        Q360JobExport export;
        try
        {
            // The CSV is read on the thread pool. Only bad-data and IO errors become a message;
            // other exceptions propagate.
            export = await Task.Run(() => Q360JobItemsCsvReader.Read(path));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            await Dialogs.ShowMessageAsync("Can't read that file", ex.Message);
            return;
        }
        // A project already here includes a number-less job that owns its Q360 id;
        // offer its sync instead of a second job.
        var existing = _all.FirstOrDefault(j => export.ProjectNo.Length > 0
            && (j.Q360ProjectId.Equals(export.ProjectNo, StringComparison.OrdinalIgnoreCase)
                || j.JobNumber.Equals(export.ProjectNo, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            await Dialogs.ShowMessageAsync(
                "That job is already here",
                $"Job {existing.DisplayName} is Q360 project {export.ProjectNo}.\n\nOpen it, go to the Sold (Q360) tab and click Update from Q360 to bring in changes.");
            return;
        }
        // The job is new, so its sold list starts empty. The same plan is described in the
        // confirmation and applied after it, so the user confirms exactly what gets saved.
        var plan = SoldItemSyncPlan.Plan([], export.Lines);
        var summary = $"Create job {export.ProjectNo} · {export.Title}\n" +
            $"Customer: {export.CustomerNo}\n\n" +
            SoldViewModel.Describe(plan, _services.PartIndex, export.SkippedLabor);
        if (!await Dialogs.ConfirmAsync("New job from Q360", summary, "Create job", false))
        {
            return;
        }
        var job = await _services.Jobs.CreateAsync(new Job
        {
            JobNumber = export.ProjectNo,
            Name = export.Title,
            Customer = export.CustomerNo,
            Q360ProjectId = export.ProjectNo,
        });
        // await using disposes the session after the save and before the list reloads and the job
        // opens.
        await using (var session = await _services.Jobs.OpenAsync(job.Id))
        {
            session.Design.ApplySold(plan, _services.PartIndex, _services.CurrentUser);
            await session.SaveAsync();
        }
        await LoadAsync();
        // Opens the reloaded instance so it is the same object the list shows, falling back to the
        // created job if the reload lacks it.
        await _openJob(_all.FirstOrDefault(j => j.Id == job.Id) ?? job);
    }

    [RelayCommand]
    private async Task OpenAsync(Job? job)
    {
        // A command parameter wins; with none, the selected row is used.
        job ??= Selected;
        if (job is not null)
        {
            await _openJob(job);
        }
    }

    /// <summary>Permanently deletes a job and its design, after typing the job
    /// number or name to confirm. If it's the open job, the view closes first.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        var job = Selected;
        if (job is null || Dialogs is null)
        {
            return;
        }
        var typed = await Dialogs.AskTextAsync(
            "Delete job",
            "This permanently deletes job " + job.DisplayName +
                " with all its doors, devices and locations. It cannot be undone.\n\n" +
                "Type the job number or name to confirm:");
        if (typed is null)
        {
            return; // cancelled
        }
        // Typed text must equal the number or the name, case-insensitively. The length checks stop
        // an empty answer from matching an empty field: for a job with no number named "Lobby", ""
        // fails and "lobby" passes.
        if (!(job.JobNumber.Length > 0 && typed.Equals(job.JobNumber, StringComparison.OrdinalIgnoreCase)) &&
            !(job.Name.Length > 0 && typed.Equals(job.Name, StringComparison.OrdinalIgnoreCase)))
        {
            await Dialogs.ShowMessageAsync("Not deleted", "The text didn't match, so nothing was deleted.");
            return;
        }
        // Closes any open view of this job before its data is deleted.
        await _closeIfOpen(job.Id);
        await _services.Jobs.DeleteAsync(job.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Generated hook that runs after Search changes, so each edit re-filters.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplyFilter();
}
