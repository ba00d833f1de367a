using CommunityToolkit.Mvvm.ComponentModel;
using Headend.Core.Jobs;

namespace Headend.Desktop.ViewModels;

/// <summary>One schedule row: a <see cref="Door"/> (or, in the Document Schedule, a CCTV camera), with its room / closet, its kind, and the design
/// items (components) that are placed on it.</summary>
public sealed class DoorRow : RowBase
{
    private readonly DoorsViewModel _owner;

    /// <summary>Creates the row for <paramref name="door"/>, in <paramref name="owner"/>'s table.</summary>
    public DoorRow(Door door, DoorsViewModel owner)
    {
        _owner = owner;
        Door = door;
    }

    /// <summary>The door / camera this row belongs to.</summary>
    public Door Door { get; }

    private JobDesign Design => _owner.Workspace.Design;

    /// <summary>The door tag, or the auto-generated camera code for a CCTV camera.</summary>
    public string Tag
    {
        get => Door.Tag;
        // Tag and Detail are trimmed; Description and Notes keep their spacing. Null always
        // becomes "".
        set { Door.Tag = value?.Trim() ?? ""; Edited(); }
    }

    /// <summary>The description.</summary>
    public string Description
    {
        get => Door.Description;
        set { Door.Description = value ?? ""; Edited(); }
    }

    /// <summary>What the door is / opens — "Main entrance"; "Server-room entry".</summary>
    public string Detail
    {
        get => Door.Detail;
        set { Door.Detail = value?.Trim() ?? ""; Edited(); }
    }

    /// <summary>Free-text notes.</summary>
    public string Notes
    {
        get => Door.Notes;
        set { Door.Notes = value ?? ""; Edited(); }
    }

    /// <summary>The door's kind — the physical arrangement at the door.</summary>
    public DoorType DoorType
    {
        get => Door.DoorType;
        set
        {
            // Re-selecting the same kind is not treated as an edit.
            if (value == Door.DoorType) return;
            Door.DoorType = value;
            Edited();
        }
    }

    /// <summary>The room this door / camera sits in (or none) — a dropdown of the job's rooms.</summary>
    public LocationOption Room
    {
        // A room id with no matching option, or no room at all, shows as None rather than blank.
        get => _owner.RoomOptions.FirstOrDefault(o => o.Id == Door.RoomId) ?? LocationOption.None;
        set
        {
            // While the owner is syncing its option lists, the dropdown may push a transient
            // selection; ignoring it keeps the door's room from being overwritten. A null
            // selection is ignored too.
            if (_owner.SyncingLists || value is null || value.Id == Door.RoomId) return;
            Door.RoomId = value.Id;
            Edited();
        }
    }

    /// <summary>The closet this door / camera is cabled back to (or none) — a dropdown of the job's closets.</summary>
    public LocationOption Closet
    {
        get => _owner.ClosetOptions.FirstOrDefault(o => o.Id == Door.ClosetId) ?? LocationOption.None;
        set
        {
            if (_owner.SyncingLists || value is null || value.Id == Door.ClosetId) return;
            Door.ClosetId = value.Id;
            Edited();
        }
    }

    /// <summary>For one equipment type: whether the design item that serves this door includes a device of that type — bound to the toggle in
    /// each equipment column.</summary>
    public bool this[string typeKey]
    {
        get => Design.Has(Door, typeKey);
        set
        {
            // Bails out when the toggle already matches the design, so a rebind that writes back
            // the same value adds or removes nothing and raises no edit.
            if (value == Design.Has(Door, typeKey)) return;
            Design.SetOnDoor(Door, typeKey, value);
            // "Item" is the indexer's change name (Avalonia listens for "Item", not "Item[]"); raising it refreshes every equipment column
            // on the row, since one change can alter what the other types show.
            OnPropertyChanged("Item");
            OnPropertyChanged(nameof(Summary));
            // True tells the owner the equipment changed, unlike the plain field edits, which pass
            // false.
            _owner.RowEdited(this, true);
        }
    }

    /// <summary>A summary of the equipment on this door — "1 Magnetic lock (Others), 1 BUS 202". Recomputed after changes.</summary>
    public string Summary => string.Join(", ", Design.DevicesOn(Door).Select(d => (d.Quantity > 1 ? $"{d.Quantity} " : "") + d.Type.ShortLabel + (d.Responsibility == Responsibility.Others ? " (Others)" : "")));

    /// <summary>The pick-list progress for this door's design items: "✓" when the supplied ones are all picked, "4 to pick" while
    /// some remain, or blank when the door has no supplied equipment at all.</summary>
    public string PartsStatus
    {
        get
        {
            // Only items supplied by this job (Headend) count; equipment by others never affects
            // the pick status.
            var supplied = Design.DevicesOn(Door).Where(d => d.Responsibility == Responsibility.Us).ToList();
            int unpicked = supplied.Count(d => d.PartId is null);
            // Example: three supplied items, one with a part chosen, gives "2 to pick"; no
            // supplied items gives "".
            return supplied.Count == 0 ? "" : unpicked == 0 ? "✓" : $"{unpicked} to pick";
        }
    }

    /// <summary>Recomputes the on-door summary (after items have changed without the flag being set through this row — e.g. a bulk test item).</summary>
    public void RefreshItems()
    {
        OnPropertyChanged("Item");
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(PartsStatus));
    }

    /// <summary>Recomputes the room / closet dropdowns — after a room or closet changes elsewhere.</summary>
    public void RefreshLocations()
    {
        OnPropertyChanged(nameof(Room));
        OnPropertyChanged(nameof(Closet));
    }

    /// <summary>
    /// The caller's member name becomes the changed property, so each setter raises its own name
    /// without passing it.
    /// </summary>
    private void Edited([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        OnPropertyChanged(name);
        _owner.RowEdited(this, false);
    }
}

/// <summary>The bulk-test tool's per-type entry: the type plus the chosen action (—, Add or Remove) — the row of the aside's list.</summary>
public sealed partial class BulkItem : ObservableObject
{
    /// <summary>Creates the entry for <paramref name="type"/>, defaulting to "—" (no change).</summary>
    public BulkItem(ComponentType type)
    {
        Type = type;
        // Choices[0] is "—", so a new entry leaves the type unchanged until the user picks an
        // action.
        Choice = Choices[0];
    }

    /// <summary>The component type.</summary>
    public ComponentType Type { get; }

    /// <summary>Its label.</summary>
    public string Label => Type.Label;

    /// <summary>The chosen action.</summary>
    [ObservableProperty]
    public partial Pick Choice { get; set; }

    /// <summary>The three combo-box choices: — (no change), Add, Remove.</summary>
    public static IReadOnlyList<Pick> Choices { get; } = [new Pick("—", null), new Pick("Add", true), new Pick("Remove", false)];

    /// <summary>One combo-box choice: label + add flag.</summary>
    /// <param name="Label">What's displayed.</param>
    /// <param name="Add">True to add, false to remove, null for none.</param>
    public sealed record Pick(string Label, bool? Add)
    {
        /// <inheritdoc />
        public override string ToString() => Label;
    }
}
