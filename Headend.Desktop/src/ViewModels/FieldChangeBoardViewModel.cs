using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Client;
using Headend.Core.Jobs;
using Headend.Data;
using Headend.Desktop.Services;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The board of field changes across every job: loads them all in one go, narrows them by
/// review state, date and job, and opens the chosen change in its job.
/// </summary>
public sealed partial class FieldChangeBoardViewModel(
    AppServices services,
    Func<Guid, Guid, Task> open)
    : ObservableObject
{
    /// <summary>The filter that shows every job's changes — no job narrowing.</summary>
    private const string AllJobs = "All jobs";

    /// <summary>Every loaded change, the source that <see cref="Apply"/> narrows into
    /// <see cref="Rows"/>.</summary>
    private List<BoardChangeVm> _all = [];

    [ObservableProperty]
    private List<BoardChangeVm> rows = [];

    [ObservableProperty]
    private BoardChangeVm? selected;

    /// <summary>Which changes to show: "Waiting for review" — apply queue; "Last 30 days" — a
    /// look back; "All" — everything, including long-reviewed ones.</summary>
    [ObservableProperty]
    private string filter = "Waiting for review";

    /// <summary>The filters the board offers.</summary>
    public static IReadOnlyList<string> Filters { get; } = ["Waiting for review", "Last 30 days", "All"];

    /// <summary>The jobs to pick from: <see cref="AllJobs"/> followed by every loaded job's name.</summary>
    [ObservableProperty]
    private List<string> jobChoices = [AllJobs];

    /// <summary>The job to narrow to: <see cref="AllJobs"/> or one job by name. Applied to the
    /// loaded changes in <see cref="Apply"/> — no reload.</summary>
    [ObservableProperty]
    private string jobFilter = AllJobs;

    [ObservableProperty]
    private string summary = "";

    [ObservableProperty]
    private string status = "";

    /// <summary>Whether the list is empty (the view shows a hint instead).</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Loads every job's changes from the server in one go.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        Status = "Loading…";
        try
        {
            var jobs = await services.Jobs.ListAsync();
            var jobById = jobs.ToDictionary(j => j.Id);
            var board = await services.Jobs.ListAllFieldChangesAsync();
            // Changes whose job isn't in the job list are dropped here, since every row needs its
            // job for the name and the job filter.
            _all = board.Changes
                .Where(c => jobById.ContainsKey(c.JobId))
                .Select(c => new BoardChangeVm(
                    jobById[c.JobId],
                    c,
                    board.Names.GetValueOrDefault(c.DeviceId ?? c.DoorId ?? Guid.Empty, ""),
                    board.Names.GetValueOrDefault(c.TaskId ?? Guid.Empty, "")))
                .ToList();
            var choices = new List<string> { AllJobs };
            choices.AddRange(_all.Select(r => r.JobName).Distinct().Order());
            JobChoices = choices;
            // A reload can drop the job that was picked, so the job filter falls back to all jobs
            // rather than leaving an empty list.
            if (!JobChoices.Contains(JobFilter))
                JobFilter = AllJobs;
            var open = _all.Where(r => r.Change.IsOpen).ToList();
            // With no changes at all the summary stays blank; with some but none open it reads "0
            // waiting… across 0 job(s)" and has no oldest date.
            Summary = _all.Count == 0
                ? ""
                : $"{open.Count} waiting for review across {open.Select(r => r.Change.JobId).Distinct().Count()} job(s)" +
                  (open.Count > 0 ? $" · oldest from {open.Min(r => r.Change.CreatedAt).LocalDateTime:M/d}" : "");
            Status = "";
            // Apply runs last so it narrows the freshly loaded list, not the previous one.
            Apply();
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException or System.IO.IOException)
        {
            // Only server, network and I/O failures are caught; the previous rows and summary stay
            // on screen under this message.
            Status = "Couldn't load field changes: " + ex.Message;
        }
    }

    /// <summary>Narrows the loaded changes to the chosen filter and job.</summary>
    private void Apply()
    {
        // One cutoff for the whole pass, so every row is compared against the same instant.
        var since = DateTimeOffset.UtcNow.AddDays(-30);
        Rows = _all
            .Where(r => Filter switch
            {
                "Waiting for review" => r.Change.IsOpen,
                "Last 30 days" => r.Change.CreatedAt >= since || r.Change.ReviewedAt >= since,
                _ => true,
            })
            .Where(r => JobFilter == AllJobs || r.JobName == JobFilter)
            .OrderByDescending(r => r.Change.IsOpen)
            .ThenBy(r => r.Change.CreatedAt)
            .ToList();
        // IsEmpty is computed from Rows, so it has to be announced by hand after Rows is replaced.
        OnPropertyChanged(nameof(IsEmpty));
    }

    partial void OnFilterChanged(string value) => Apply();

    partial void OnJobFilterChanged(string value) => Apply();

    /// <summary>Opens the selected change's job and sheet.</summary>
    [RelayCommand]
    private Task OpenAsync(BoardChangeVm? row) =>
        (row ?? Selected) is { } r ? open(r.Change.JobId, r.Change.Id) : Task.CompletedTask;
}

/// <summary>One row on the board — a change plus its job, what it's about and its human
/// status label.</summary>
public sealed class BoardChangeVm(Job job, FieldChange c, string about, string task = "")
{
    public FieldChange Change { get; } = c;
    public string JobName => job.DisplayName;
    public string Number => Change.Label;
    public string Title => Change.Title;

    /// <summary>Where the change is — the device, the door, or the phase of work.</summary>
    public string About { get; } = about;

    /// <summary>Which task the change is for — empty unless the change came with one.</summary>
    public string Task { get; } = task;

    public string Kind => FieldChanges.KindText(Change.Kind);
    public string Status => FieldChanges.StatusText(Change.Status);
    public string ReportedBy => Change.ReportedBy;
    /// <summary>
    /// The found date is preferred; without it the report time is shown in local time instead.
    /// </summary>
    public string Found => Change.FoundOn?.ToString("M/d/yy") ?? Change.CreatedAt.LocalDateTime.ToString("M/d/yy");
    public string Waiting => !Change.IsOpen
        ? ""
        : $"{Math.Max(0, (int)(DateTimeOffset.UtcNow - Change.CreatedAt).TotalDays)} day(s)";
    public int Photos => Change.Photos.Count;
}
