/*
 * Shows one scheduling task as a list row and a Gantt bar, reading shared state from its owning
 * TasksViewModel: task numbering, schedule issues, the workspace design, the window start and the
 * pixel scale. Most properties are computed on each read, so Update raises one change notice that
 * covers every property. Setting IsDone writes through to the task and tells the owner about the
 * edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Headend.Core.Scheduling;

namespace Headend.Desktop.ViewModels;

/// <summary>One row of the task list: the task's columns, its warnings and its Gantt bar.</summary>
public sealed class TaskRowVm : ObservableObject
{
    private TasksViewModel vm;

    private static readonly IBrush DoneBrush = SolidColorBrush.Parse("#2E9E5B");
    private static readonly IBrush LateBrush = SolidColorBrush.Parse("#D64545");
    private static readonly IBrush OursBrush = SolidColorBrush.Parse("#2F6FD6");
    private static readonly IBrush OthersBrush = SolidColorBrush.Parse("#8A96A3");

    public TaskRowVm(TasksViewModel owner, JobTask task)
    {
        vm = owner;
        Task = task;
    }

    public JobTask Task { get; }

    /// <summary>
    /// A task id with no entry in NumberOf shows as 0.
    /// </summary>
    public int Number => vm.NumberOf.GetValueOrDefault(Task.Id);
    public string Title => (Task.Milestone ? "◆ " : "") + Task.Title;
    public string Phase => Task.Phase;
    public string Area => vm.Ws.Design.FindLocation(Task.LocationId)?.Label ?? "";
    public string Who => Task.AssignedTo.Length > 0 ? Task.Trade + " · " + Task.AssignedTo : Task.Trade;
    public string Start => Task.Start?.ToString("ddd M/d") ?? "";
    public string Finish => Task.Milestone ? "" : Task.Finish?.ToString("ddd M/d") ?? "";
    public string Days => Task.Milestone ? "" : Task.Duration.ToString();
    /// <summary>
    /// Dependencies that have no number map to 0 and are dropped; the rest sort ascending, so ids
    /// numbered 7 and 3 show as "3, 7".
    /// </summary>
    public string DependsOn => string.Join(", ", Task.DependsOn.Select(id => vm.NumberOf.GetValueOrDefault(id)).Where(n => n > 0).Order());

    /// <summary>The status text, with the checklist progress while the task is not done.</summary>
    public string Status => !Task.IsDone
        ? LookAhead.StatusText(Task.Status) + (Task.Checklist.Count > 0 ? $" · {Task.PercentDone}%" : "")
        : "Done";

    public string Live => TasksViewModel.LiveOf(Task, vm.Ws, vm.Tasks);
    public string Warning => string.Join("\n", vm.Issues.Where(i => i.TaskId == Task.Id).Select(i => i.Message));
    public bool HasWarning => vm.Issues.Any(i => i.TaskId == Task.Id && i.Kind != ScheduleIssueKind.Note);
    /// <summary>
    /// A task with only Note issues gets HasNote, while any non-Note issue makes it a warning
    /// instead.
    /// </summary>
    public bool HasNote => !HasWarning && vm.Issues.Any(i => i.TaskId == Task.Id);
    public bool IsFixed => Task.FixedDates;

    /// <summary>Geometry on the picture: a bar from its start to its finish, a diamond for a milestone.</summary>
    public double BarLeft => Task.Start is { } s ? Math.Max(0, (s.DayNumber - vm.WindowStart.DayNumber) * vm.PxPerDay) : 0;
    /// <summary>
    /// Counts whole days from the later of the start and the window start through the finish, or
    /// through the start when there is no finish, with a 3 px minimum. For example, start day 10,
    /// window day 12, finish day 14 at 20 px per day gives (14-12+1)*20 = 60.
    /// </summary>
    public double BarWidth => !Task.Milestone && Task.Start is { }
        ? Math.Max(3, (((Task.Finish ?? Task.Start) is { } f ? f : Task.Start.Value).DayNumber - Math.Max(Task.Start.Value.DayNumber, vm.WindowStart.DayNumber) + 1) * vm.PxPerDay)
        : 0;
    public double DiamondLeft => BarLeft - 5;
    /// <summary>
    /// Done wins over a warning, and a warning wins over the trade colour.
    /// </summary>
    public IBrush BarColor => Task.IsDone ? DoneBrush : HasWarning ? LateBrush : Task.Trade == "Us" ? OursBrush : OthersBrush;
    public double TodayLeft => vm.TodayLeft;

    public bool IsDone
    {
        get => Task.IsDone;
        set
        {
            // Returning early on an unchanged value avoids marking the task again and reporting a
            // false edit.
            if (value == Task.IsDone) return;
            // Marking done stamps today's date, and clearing it passes null.
            Task.MarkDone(value, vm.Ws.Services.CurrentUser, value ? vm.Today : null);
            vm.Edited();
            // The selected row's editor is rebuilt so it shows the new done state.
            if (ReferenceEquals(vm.Selected, this)) vm.Editor = new TaskEditorVm(vm, Task);
        }
    }

    /// <summary>
    /// An empty property name signals that every property has changed.
    /// </summary>
    public void Update() => OnPropertyChanged(string.Empty);
}
