/*
 * Presents the design's standalone devices as editable rows, along with the room, closet and part
 * option lists their combos choose from. Workspace events rebuild those option lists, and
 * ApplyUpdate re-syncs the rows when an update touches devices or locations. Each DeviceRow writes
 * edits straight into its Device and then calls RowEdited, which marks the workspace changed and
 * refreshes the overview counts. The SyncingLists flag is shared between the view model and its
 * rows, so combo re-selections caused by swapping lists are not taken as user edits.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

/// <summary>Project design: the project-wide device list.</summary>
public sealed partial class DevicesViewModel : ObservableObject
{
    private readonly JobWorkspaceViewModel _ws;

    /// <summary>
    /// The option lists are built before Rows is filled, so they already exist when the first row
    /// is created.
    /// </summary>
    public DevicesViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
        // Rooms identify devices, so the lists follow location changes.
        ws.LocationsChanged += RefreshLocationOptions;
        ws.Services.PartsChanged += () => PartOptions = BuildPartOptions();
        // Rows fetched after someone else saved a part are stale; our own saves
        // already updated the context, so this stays cheap.
        ws.PartChoicesChanged += () => PartOptions = BuildPartOptions();
        PartOptions = BuildPartOptions();
        BuildLocationOptions();
        Rows = new ObservableCollection<DeviceRow>(ws.Design.StandaloneDevices.Select(d => new DeviceRow(d, this)));
    }

    internal JobWorkspaceViewModel Workspace => _ws;

    /// <summary>
    /// A location-only update still rebuilds the options. Updates with neither "device" nor
    /// "location" among their types leave the rows untouched.
    /// </summary>
    public void ApplyUpdate(Headend.Data.JobUpdate u)
    {
        if (u.Types.Contains("location")) RefreshLocationOptions();
        if (!u.Types.Overlaps(new[] { "device", "location" })) return;
        // The rows are matched to the devices by the Device reference, and a new DeviceRow is
        // created only for devices that are not yet shown.
        RowSync.Sync(Rows, _ws.Design.StandaloneDevices.ToList(), r => r.Device, d => new DeviceRow(d, this));
        foreach (var r in Rows) r.RefreshAll();
        // A selected row that the sync removed would otherwise stay selected while no longer being
        // on screen.
        if (Selected is not null && !Rows.Contains(Selected)) Selected = null;
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
    }

    public static IReadOnlyList<ComponentType> DeviceTypes => ComponentTypes.Standalone.ToList();

    public ObservableCollection<DeviceRow> Rows { get; }

    // Queried by the editor host's combos — kept fresh on location and part changes.
    [ObservableProperty] private List<LocationOption> _roomOptions = new();
    [ObservableProperty] private List<LocationOption> _closetOptions = new();
    [ObservableProperty] private List<PartOption> _partOptions = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private DeviceRow? _selected;

    public bool HasSelection => Selected is not null;
    public bool IsEmpty => Rows.Count == 0;
    public string CountText => $"{Rows.Count} devices";

    /// <summary>
    /// Each PartOption wraps one part from the workspace's pickable parts, keeping their order.
    /// </summary>
    private List<PartOption> BuildPartOptions() => _ws.PickableParts().Select(p => new PartOption(p)).ToList();

    private void RefreshLocationOptions()
    {
        BuildLocationOptions();
        foreach (var r in Rows) r.RefreshLocations();
    }

    /// <summary>
    /// Both lists start with None. Rooms leave out closets and any location whose kind is not Room,
    /// are sorted by Label, and are displayed by their full path. Closets keep the design's order
    /// and show only their label.
    /// </summary>
    private void BuildLocationOptions()
    {
        var rooms = new List<LocationOption> { LocationOption.None };
        rooms.AddRange(_ws.Design.Locations
            .Where(l => !l.IsCloset && l.Kind == LocationKind.Room)
            .OrderBy(l => l.Label)
            .Select(l => new LocationOption(l.Id, _ws.Design.PathOf(l.Id))));
        var closets = new List<LocationOption> { LocationOption.None };
        closets.AddRange(_ws.Design.Closets.Select(l => new LocationOption(l.Id, l.Label)));
        // A location matching nothing in the list shows blank and can flip-flop;
        // only swap the lists out when something actually changed.
        if (rooms.SequenceEqual(RoomOptions) && closets.SequenceEqual(ClosetOptions)) return;
        // Assigning the lists makes the bound combos re-select, which can call the Room and Closet
        // setters. The flag makes those setters return early, and the finally block clears it even
        // if an assignment throws.
        SyncingLists = true;
        try { RoomOptions = rooms; ClosetOptions = closets; } finally { SyncingLists = false; }
    }

    /// <summary>Swapping the lists re-selects combos; not real edits.</summary>
    internal bool SyncingLists { get; private set; }

    /// <summary>
    /// This is the single funnel for every edit made in this view, including adds and removals.
    /// </summary>
    internal void RowEdited()
    {
        _ws.Changed();
        _ws.Overview.RefreshCounts();
    }

    [RelayCommand]
    private void AddDevice(ComponentType? type)
    {
        // A null type, for example from a command with no parameter, adds a camera.
        type ??= ComponentTypes.Camera;
        // Types not listed get an empty prefix and therefore an empty tag.
        var prefix = type.Key switch { "camera" => "C-", "motion" => "M-", "speaker" => "SP-", "intercom-station" => "IC-", _ => "" };
        // Numbers continue from the highest in use for this type, e.g. C-2 alone gives "C-3", so
        // a removal never makes a tag repeat.
        var n = Rows.Where(r => r.Device.TypeKey == type.Key && r.Device.Tag.StartsWith(prefix))
            .Select(r => int.TryParse(r.Device.Tag[prefix.Length..], out int k) ? k : 0).DefaultIfEmpty(0).Max() + 1;
        var d = _ws.Design.AddDevice(type.Key, prefix.Length > 0 ? $"{prefix}{n}" : "");
        // Mounted where the tech is looking: inherit the selected row's closet.
        if (Selected is not null) d.ClosetId = Selected.Device.ClosetId;
        var row = new DeviceRow(d, this);
        Rows.Add(row);
        Selected = row;
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
        RowEdited();
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        // Nothing happens when no row is selected or the workspace has no dialog service.
        if (Selected is not { } row || _ws.Dialogs is null) return;
        if (!await _ws.Dialogs.ConfirmAsync("Remove device", $"Remove {row.TypeLabel} {row.Editor.Tag}?", "Remove", danger: true)) return;
        // The device is removed from the design first, and only then is its row dropped.
        _ws.Design.RemoveDevice(row.Device);
        Rows.Remove(row);
        Selected = null;
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
        RowEdited();
    }
}

/// <summary>A standalone device row, editing through the shared device editor.</summary>
public sealed class DeviceRow : RowBase
{
    private readonly DevicesViewModel _owner;

    public DeviceRow(Device device, DevicesViewModel owner)
    {
        _owner = owner;
        Device = device;
        // The editor receives Refresh as a callback, so edits made through the shared editor
        // update this row's displayed tag, part, IP address and status.
        Editor = new DeviceEditor(device, owner.Workspace, Refresh);
    }

    public Device Device { get; }
    public DeviceEditor Editor { get; }

    /// <summary>
    /// A null value or the current type is ignored. Any other value changes the type key, raises
    /// change notices for both Type and TypeLabel, and counts as an edit.
    /// </summary>
    public ComponentType Type { get => Device.Type; set { if (value is null || value.Key == Device.TypeKey) return; Device.TypeKey = value.Key; OnPropertyChanged(nameof(Type)); OnPropertyChanged(nameof(TypeLabel)); _owner.RowEdited(); } }
    public string TypeLabel => Device.Type.Label;
    public string Tag => Device.Tag;
    public string PartText => Editor.PartText;
    public string IpAddress => Device.IpAddress;
    public string Status => Device.Status.ToString();
    public LocationOption Room
    {
        // If the device's RoomId is missing from the options, for example after that room was
        // deleted, the getter shows None.
        get => _owner.RoomOptions.FirstOrDefault(o => o.Id == Device.RoomId) ?? LocationOption.None;
        set
        {
            // Writing the current Id again is skipped, so re-selecting the same entry does not
            // mark the workspace changed.
            if (_owner.SyncingLists || value is null || value.Id == Device.RoomId) return;
            Device.RoomId = value.Id;
            OnPropertyChanged(nameof(Room));
            _owner.RowEdited();
        }
    }
    public LocationOption Closet
    {
        get => _owner.ClosetOptions.FirstOrDefault(o => o.Id == Device.ClosetId) ?? LocationOption.None;
        set
        {
            if (_owner.SyncingLists || value is null || value.Id == Device.ClosetId) return;
            Device.ClosetId = value.Id;
            OnPropertyChanged(nameof(Closet));
            _owner.RowEdited();
        }
    }

    /// <summary>
    /// After the lists are swapped, this re-raises Room and Closet so the getters return entries
    /// from the new lists.
    /// </summary>
    public void RefreshLocations()
    {
        OnPropertyChanged(nameof(Room));
        OnPropertyChanged(nameof(Closet));
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(Tag));
        OnPropertyChanged(nameof(PartText));
        OnPropertyChanged(nameof(IpAddress));
        OnPropertyChanged(nameof(Status));
    }
}
