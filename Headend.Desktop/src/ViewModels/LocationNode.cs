using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Headend.Core.Jobs;

namespace Headend.Desktop.ViewModels;

/// <summary>One row of the locations tree — a <see cref="Location"/> plus the
/// editable view state its columns bind to. Children live in
/// <see cref="Children"/> so the grid can nest rows.</summary>
public sealed partial class LocationNode : ObservableObject
{
    private readonly LocationsViewModel _owner;

    public LocationNode(Location location, LocationsViewModel owner)
    {
        _owner = owner;
        Location = location;
        Children = new ObservableCollection<LocationNode>();
    }

    /// <summary>The saved row this node renders.</summary>
    public Location Location { get; }

    public ObservableCollection<LocationNode> Children { get; }

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    public string Label => Location.Label;

    public string KindText => Location.IsCloset ? "Closet / IDF" : Location.Kind.ToString();

    public string Number
    {
        get => Location.Number;
        set
        {
            // Stores the trimmed text, with null treated as empty, so the saved number never
            // carries stray whitespace. Label is raised too because it is derived from the number.
            Location.Number = (value ?? "").Trim();
            OnPropertyChanged(nameof(Number));
            OnPropertyChanged(nameof(Label));
            _owner.NodeEdited(this, false);
        }
    }

    public string Name
    {
        get => Location.Name;
        set
        {
            Location.Name = (value ?? "").Trim();
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Label));
            _owner.NodeEdited(this, false);
        }
    }

    public string Address
    {
        get => Location.Address;
        set
        {
            // Line breaks are dropped and the pieces joined with spaces, so a pasted multi-line
            // address becomes one line. For example "1 Main St\r\nSuite 4" becomes "1 Main St
            // Suite 4".
            Location.Address = string.Join(' ',
                (value ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
            OnPropertyChanged(nameof(Address));
            // ShowAddress is not raised here, even though it reads HasAddress.
            OnPropertyChanged(nameof(HasAddress));
            _owner.NodeEdited(this, false);
        }
    }

    public bool HasAddress => Location.Address.Length > 0;

    /// <summary>True for every row of the first kind, and for any other row
    /// that has an address.</summary>
    public bool ShowAddress => Location.Kind == LocationKind.Building || HasAddress;

    public LocationKind Kind
    {
        get => Location.Kind;
        set
        {
            // Returning early when nothing changed keeps a repeated binding write from notifying
            // the owner that an unchanged row was edited.
            if (Location.Kind == value) return;
            Location.Kind = value;
            OnPropertyChanged(nameof(Kind));
            OnPropertyChanged(nameof(KindText));
            // ShowAddress depends on Kind, so it must be re-raised along with KindText.
            OnPropertyChanged(nameof(ShowAddress));
            _owner.NodeEdited(this, false);
        }
    }

    public bool IsCloset
    {
        get => Location.IsCloset;
        set
        {
            if (Location.IsCloset == value) return;
            Location.IsCloset = value;
            OnPropertyChanged(nameof(IsCloset));
            // KindText prefers the closet flag over Kind, so toggling the flag changes the text
            // shown.
            OnPropertyChanged(nameof(KindText));
            _owner.NodeEdited(this, false);
        }
    }

    /// <summary>Re-raises every column's getter as `PropertyChanged` — for a row
    /// whose data changed underneath it rather than through its own setters.</summary>
    internal void Refresh()
    {
        foreach (var property in new[]
                 {
                     nameof(Label), nameof(KindText), nameof(Number), nameof(Name),
                     nameof(Address), nameof(HasAddress), nameof(ShowAddress),
                     nameof(Kind), nameof(IsCloset),
                 })
            OnPropertyChanged(property);
    }
}
