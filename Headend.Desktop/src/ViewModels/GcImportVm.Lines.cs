using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Headend.Core.Scheduling;

namespace Headend.Desktop.ViewModels;

/// <summary>One row in the LinkTo dropdown: what it means to the user AND the task its dates
/// belong to. With no task, the choice adds the activity as a new date.</summary>
public sealed record LinkChoice(JobTask? Task, string Label)
{
    public static readonly LinkChoice AddNew = new(null, "Add as a new GC date");
    public override string ToString() => Label;
}

/// <summary>A matched activity and its per-row decision. Link picks a schedule row from the
/// dropdown.</summary>
public sealed partial class GcLineVm : ObservableObject
{
    private readonly GcImportVm _owner;
    private LinkChoice _link;

    public GcLineVm(GcImportVm owner, GcImportLine line)
    {
        _owner = owner;
        Line = line;
        // Only rows that move a tied task's dates or tie to a matching task start ticked. Any
        // other action opens unticked until the user picks a task. The field is set, not Use,
        // since the owner's list isn't built yet to be counted.
        use  = line.Action is GcImportAction.Update or GcImportAction.Link;
        // A row that arrives already tied opens on its task, not on "Add as a new GC date".
        _link = line.LinkTo is { } t ? owner.LinkChoices.FirstOrDefault(c => ReferenceEquals(c.Task, t)) ?? LinkChoice.AddNew
                                     : LinkChoice.AddNew;
    }

    public GcImportLine Line { get; }

    public string Id    => Line.Activity.Id;
    public string Name  => Line.Activity.Name;
    public string Group => Line.Activity.Group;
    /// <summary>
    /// A milestone has a single date, so only Start is shown and Finish is ignored.
    /// </summary>
    public string Dates => Line.Activity.Milestone ? $"{Line.Activity.Start:M/d/yy} ◆"
                                                    : $"{Line.Activity.Start:M/d/yy} – {Line.Activity.Finish:M/d/yy}";

    /// <summary>Matched rows are already tied.</summary>
    public bool CanLink => Line.Linked is null;

    /// <summary>The dropdown itself, the owner's list of choices.</summary>
    public List<LinkChoice> LinkChoices => _owner.LinkChoices;

    [ObservableProperty] private bool use;

    public LinkChoice Link
    {
        get => _link;
        set
        {
            // Null is ignored rather than treated as "no link", so LinkTo is never cleared that
            // way. The check uses record equality, so a choice with the same task and label counts
            // as unchanged.
            if (value == null || value == _link) return;
            _link = value;
            // This writes through to the import line, because Kind and What read LinkTo from
            // there, not from _link.
            Line.LinkTo = value.Task;
            OnPropertyChanged();
            OnPropertyChanged(nameof(What));
            // Setting Use raises OnUseChanged, which recounts. Counts below still runs when Use
            // was already true or when the choice is AddNew.
            if (value.Task != null) Use = true;   // picking a row is the user's decision to take it
            _owner.Counts();
        }
    }

    /// <summary>How this row lands. An unmatched row tied to a chosen task sets that task's dates,
    /// not a new date.</summary>
    public GcImportAction Kind => Line.Linked is not null ? GcImportAction.Update
                                : Line.LinkTo is not null ? GcImportAction.Link
                                :                        GcImportAction.Add;

    /// <summary>The concrete consequence, named, not the enum.</summary>
    public string What
    {
        get
        {
            if (Line.Linked is { } src)
                return Line.DatesChanged
                    ? $"Moves \"{src.Title}\": {src.Start:M/d} → {Line.Activity.Start:M/d}" +
                      (Line.Activity.Milestone ? "" : $", ends {Line.Activity.Finish:M/d}")
                    : $"Same dates as \"{src.Title}\"";
            // An unmatched row names its linked task, since applying it overwrites that task's
            // dates.
            return Line.LinkTo is { } t ? $"Ties to \"{t.Title}\" and sets its dates"
                                        : "Adds it as a fixed GC date";
        }
    }

    /// <summary>
    /// This hook comes from the generated Use property, so every tick change updates the owner's
    /// totals.
    /// </summary>
    partial void OnUseChanged(bool value) => _owner.Counts();
}
