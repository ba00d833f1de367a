using Headend.Core.Scheduling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Data.Api;
using Headend.Desktop.Services;
using Headend.Output;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Edit one checklist inline in the task list — the room's handover items can be
/// ticked off (or found undone) without opening the full task editor.
/// </summary>
public sealed class ChecklistRowVm : ObservableObject
{
    private readonly TaskEditorVm _owner;

    public ChecklistRowVm(TaskEditorVm owner, ChecklistItem item)
    {
        _owner = owner;
        Item = item;
    }

    public ChecklistItem Item { get; }
    public string Text => Item.Text;
    public string DoneInfo => Item.Done && Item.DoneAt is { } at ? $"{Item.DoneBy} {at.LocalDateTime:M/d}" : "";

    /// <summary>Ticking it here tells the owner that the checklist changed.</summary>
    public bool Done
    {
        get => Item.Done;
        set
        {
            // Re-assigning the current value is ignored, so a binding echo neither restamps who
            // and when nor reports an edit to the owner.
            if (value == Item.Done) return;
            SetDone(value);
            _owner.ChecklistEdited();
        }
    }

    /// <summary>Mark done/undone — who and when marks themselves.</summary>
    internal void SetDone(bool value)
    {
        // Unticking clears DoneBy and DoneAt, so DoneInfo goes back to empty rather than showing a
        // stale name.
        Item.Done = value;
        Item.DoneBy = value ? _owner.User : "";
        Item.DoneAt = value ? DateTimeOffset.UtcNow : null;
        // Done and DoneInfo both read straight from Item, so both must be raised by hand after the
        // item changes.
        OnPropertyChanged(nameof(Done));
        OnPropertyChanged(nameof(DoneInfo));
    }
}
