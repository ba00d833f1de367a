/*
 * Backs the job's door grid. It keeps one DoorRow per design door in SortOrder, shows them through
 * a sorted, filterable view, and edits the selected door along with any others selected with it.
 * Every edit writes straight into the workspace Design, refreshes the affected rows, then calls
 * _ws.Changed() and refreshes the overview counts. The selection arrives from the view in three
 * forms: Selected is the last click, SelectedRows is pushed by the grid, and ReadSelection is read
 * at edit time. Presets are loaded from the job service, and door lists are imported and exported
 * as CSV through DoorListCsv.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Data;
using Headend.Integrations.DoorList;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Headend.Desktop.ViewModels;

public sealed partial class DoorsViewModel : ObservableObject
{
    // The door type list. Each door has one; we call it that so it isn't
    // confused with a device's type (camera, exit button...).
    public static IReadOnlyList<DoorType> DoorTypes { get; } = Enum.GetValues<DoorType>();

    // Door items come from the same fixed library the panels use, plus the
    // few that only make sense on a door.
    public static IReadOnlyList<ComponentType> ItemTypes =>
        ComponentTypes.ForDoors.ToList();

    /// <summary>
    /// Sentinel pick for the bulk room and closet lists. ApplyBulk skips a location when the pick
    /// equals this option, and it always sits first in BulkRoomOptions and BulkClosetOptions.
    /// </summary>
    public static readonly LocationOption Leave = new(Guid.Empty, "(leave as is)");

    /// <summary>
    /// The workspace holds the Design, services, dialogs and overview that every action below reads
    /// and writes.
    /// </summary>
    private readonly JobWorkspaceViewModel _ws;

    public ObservableCollection<DoorRow> Rows { get; }
    /// <summary>
    /// Rebuilt by LoadItems on each selection or item change: one editor per item type found on the
    /// selected doors.
    /// </summary>
    public ObservableCollection<DeviceEditor> Items { get; } = new();

    // What applies to selected doors, whatever the current sort or filter.
    public List<BulkItem> BulkItems { get; } = ItemTypes.Select(t => new BulkItem(t)).ToList();

    // The visible, sorted, filterable rows: a click on a column header sorts
    // them there.
    public DataGridCollectionView RowsView { get; }

    /// <summary>
    /// Subscriptions come first, so part and location changes made elsewhere keep this panel's
    /// lists current.
    /// </summary>
    public DoorsViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
        ws.LocationsChanged += RefreshLocationOptions;
        // Item editors hold part picks, so a change to the part library rebuilds both the part
        // options and the editors.
        ws.Services.PartsChanged += () =>
        {
            PartOptions = BuildPartOptions();
            LoadItems();
        };
        ws.PartChoicesChanged += () => PartOptions = BuildPartOptions();
        // PartOptions and the location lists are filled before any DoorRow is created, so they
        // already exist when rows are built.
        PartOptions = BuildPartOptions();
        BuildLocationOptions();
        // Rows follow the design's SortOrder. Clicking a column header sorts RowsView only, never
        // Rows itself.
        Rows = new ObservableCollection<DoorRow>(ws.Design.Doors.OrderBy(d => d.SortOrder).Select(d => new DoorRow(d, this)));
        // Every refresh runs Matches on each row; anything that is not a DoorRow is hidden.
        RowsView = new DataGridCollectionView(Rows) { Filter = o => o is DoorRow r && Matches(r) };
        // Not awaited: the constructor returns at once, and Presets fills in when the list
        // arrives.
        _ = LoadPresetsAsync();
    }

    [ObservableProperty] private string _search = "";

    /// <summary>
    /// Each keystroke in the search box re-runs the filter over all rows.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplyFilters();

    /// <summary>
    /// Keyed by the column names ColumnText knows. A missing key means that column is unfiltered,
    /// and stored text is already trimmed.
    /// </summary>
    private readonly Dictionary<string, string> _textFilters = new(); // header filter per column
    /// <summary>
    /// Keyed by item type key: true shows doors that have the item, false shows doors without it. A
    /// missing key means no filter.
    /// </summary>
    private readonly Dictionary<string, bool> _tickFilters = new();   // header filter per item column
    /// <summary>
    /// A search box holding only spaces does not count as a filter, matching the check in Matches.
    /// </summary>
    public bool IsFiltered => Search.Trim().Length > 0 || _textFilters.Count > 0 || _tickFilters.Count > 0;
    public event Action? FiltersCleared;

    /// <summary>
    /// Blank or whitespace text removes the column's filter instead of storing an empty one, so
    /// IsFiltered and CountText stay accurate.
    /// </summary>
    public void SetColumnFilter(string column, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) _textFilters.Remove(column);
        else _textFilters[column] = text.Trim();
        ApplyFilters();
    }

    /// <summary>
    /// A null argument clears the tick filter for that item type, so the column header can cycle
    /// between has, lacks and any.
    /// </summary>
    public void SetTickFilter(string typeKey, bool? has)
    {
        if (has is { } value) _tickFilters[typeKey] = value;
        else _tickFilters.Remove(typeKey);
        ApplyFilters();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Both dictionaries are emptied before the search is cleared. FiltersCleared lets the view
        // reset its header controls before the final refresh.
        _textFilters.Clear();
        _tickFilters.Clear();
        Search = "";
        FiltersCleared?.Invoke();
        ApplyFilters();
    }

    /// <summary>
    /// IsFiltered and CountText are computed properties, so they must be notified by hand after
    /// each refresh.
    /// </summary>
    private void ApplyFilters()
    {
        RowsView.Refresh();
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(CountText));
    }

    // Every word the user typed must appear somewhere on the door.
    private static bool HasAll(string text, string words) =>
        words.Split(' ', StringSplitOptions.RemoveEmptyEntries)
             .All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

    // What a door's column holds, for the header filters to sort and match on.
    internal static string ColumnText(DoorRow r, string column) => column switch
    {
        "tag" => r.Tag,
        "description" => r.Description,
        "type" => r.DoorType.ToString(),
        "room" => r.Room.Label,
        "closet" => r.Closet.Label,
        "detail" => r.Detail,
        "parts" => r.PartsStatus,
        _ => "",
    };

    // One row answers every header filter and the toolbar search: a door shows
    // only when each typed column matches, each ticked item is there (or not),
    // and every word of the search box appears somewhere on it.
    private bool Matches(DoorRow r)
    {
        // Column filters are checked first and stop at the first miss. Each word is matched
        // separately and without regard to case, so a room filter of "2 east" matches "Floor 2 /
        // East Wing".
        foreach (var (column, words) in _textFilters)
            if (!HasAll(ColumnText(r, column), words)) return false;
        // The row's indexer answers whether the door carries that item type; it must equal the
        // ticked value.
        foreach (var (typeKey, has) in _tickFilters)
            if (r[typeKey] != has) return false;

        // Part numbers are looked up only when the search box holds text, which keeps header-only
        // filtering cheap.
        if (Search.Trim().Length == 0) return true;
        // Devices with no part, or a part missing from the index, give null, and string.Join turns
        // that into an empty entry.
        var partNumbers = _ws.Design.DevicesOn(r.Door)
            .Select(d => d.PartId is { } id ? _ws.Services.PartIndex.Get(id)?.PartNumber : null);
        // All fields are joined with spaces into one string, so a search for "card 101" finds door
        // 101 when "card" appears in any of its fields or part numbers.
        var text = $"{r.Tag} {r.Description} {r.DoorType} {r.Room.Label} {r.Closet.Label} {r.Detail} {r.Notes} {r.Summary} {string.Join(' ', partNumbers)}";
        return HasAll(text, Search);
    }

    internal JobWorkspaceViewModel Workspace => _ws;

    /// <summary>
    /// Handles changes made outside this panel. A location change alone rebuilds only the
    /// dropdowns.
    /// </summary>
    public void ApplyUpdate(JobUpdate u)
    {
        if (u.Types.Contains("location")) RefreshLocationOptions();
        // Updates that touch none of these kinds leave the rows alone.
        if (!u.Types.Overlaps(["door", "device", "assignment", "location"])) return;
        // Brings Rows into line with the design's doors in SortOrder, matching rows to doors by
        // their Door and creating rows for new doors.
        RowSync.Sync(Rows, _ws.Design.Doors.OrderBy(d => d.SortOrder).ToList(), r => r.Door, d => new DoorRow(d, this));
        // Every row is refreshed, not just the changed ones, since location labels and item ticks
        // can shift on any door.
        foreach (var r in Rows) { r.RefreshAll(); r.RefreshItems(); }
        // A selected row whose door is gone is dropped. Otherwise the item editors reload only
        // when the selected door, or a device on it, is among the changed ids.
        if (Selected is not null && !Rows.Contains(Selected)) Selected = null;
        else if (Selected is { } sel
                 && (u.Changed.Contains(sel.Door.Id)
                     || _ws.Design.Devices.Any(d => d.DoorId == sel.Door.Id && u.Changed.Contains(d.Id))))
            LoadItems();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private DoorRow? _selected;

    /// <summary>
    /// A new selection clears the last bulk message and reloads the linked field changes and item
    /// editors for it.
    /// </summary>
    partial void OnSelectedChanged(DoorRow? value)
    {
        BulkText = "";
        LoadFieldChanges();
        LoadItems();
        OnPropertyChanged(nameof(MultiText));
        OnPropertyChanged(nameof(IsMulti));
        OnPropertyChanged(nameof(PanelTitle));
    }

    // All the selected doors in the grid, pushed from the view; bulk
    // items use these when there's more than one.
    private List<DoorRow> _selectedRows = new();
    /// <summary>
    /// Set by the view whenever the grid selection changes. The setter does not notify SelectedRows
    /// itself, only the panel properties that depend on it.
    /// </summary>
    public List<DoorRow> SelectedRows
    {
        get => _selectedRows;
        // A single-row selection marks that row as the first click, which CopySetupToSelected
        // later uses as the copy source.
        set { _selectedRows = value; if (value.Count == 1) _firstClicked = value[0]; OnPropertyChanged(nameof(MultiText)); OnPropertyChanged(nameof(IsMulti)); OnPropertyChanged(nameof(PanelTitle)); LoadItems(); }
    }

    // The door clicked before Ctrl/Shift+clicking others: the grid moves Selected to the last click.
    private DoorRow? _firstClicked;

    // Asked at edit time: every item, change and bulk action reads the
    // selection now, not a snapshot made when this panel was built.
    public Func<List<DoorRow>>? ReadSelection { get; set; }

    // Selected doors other than the one being edited: the bulk tools apply
    // there, and the editor says how many those are.
    private List<DoorRow> OtherSelected
        => ((ReadSelection?.Invoke() ?? SelectedRows).Where(r => r != Selected)).ToList();
    public bool IsMulti => OtherSelected.Count > 0;
    /// <summary>
    /// The count adds one for Selected itself: two Ctrl+clicked doors besides the edited one read
    /// "3 doors selected".
    /// </summary>
    public string MultiText => IsMulti
        ? $"{OtherSelected.Count + 1} doors selected: part, quantity and \"by us / by others\" changes apply to all of them."
        : "";

    public bool HasSelection => Selected is not null;
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>
    /// With 12 doors and a filter showing 3, this reads "3 of 12 doors shown (filtered)".
    /// </summary>
    public string CountText => IsFiltered ? $"{RowsView.Count} of {Rows.Count} doors shown (filtered)" : $"{Rows.Count} doors";

    [ObservableProperty] private List<LocationOption> _roomOptions = new();
    [ObservableProperty] private List<LocationOption> _closetOptions = new();

    /// <summary>
    /// Computed lists, so ResetBulk raises their change notifications after the room and closet
    /// options are replaced.
    /// </summary>
    public List<LocationOption> BulkRoomOptions => [Leave, .. RoomOptions];
    public List<LocationOption> BulkClosetOptions => [Leave, .. ClosetOptions];

    [ObservableProperty]
    private List<PartOption> _partOptions = new();

    [ObservableProperty] private List<DoorPreset> _presets = new();

    [ObservableProperty] private LocationOption? _bulkRoom;
    [ObservableProperty] private LocationOption? _bulkCloset;

    // Fresh picks: "leave as is", nothing to add.
    private void ResetBulk()
    {
        BulkRoom = Leave;
        BulkCloset = Leave;
        // Choices[0] is the default pick for every item. ApplyBulk acts only on choices whose Add
        // has a value.
        foreach (var item in BulkItems) item.Choice = BulkItem.Choices[0];
        OnPropertyChanged(nameof(BulkRoomOptions));
        OnPropertyChanged(nameof(BulkClosetOptions));
    }

    [RelayCommand]
    private void ApplyBulk()
    {
        // ToList copies the selection, so adding Selected below never changes SelectedRows.
        var targets = (ReadSelection?.Invoke() ?? SelectedRows).ToList();
        if (Selected is not null && !targets.Contains(Selected)) targets.Add(Selected);
        if (targets.Count == 0) return;
        var applied = 0;
        var doors = 0;
        foreach (var row in targets)
        {
            // A snapshot of the change count, used to tell whether this door changed at all.
            var before = applied;
            // A door already in the chosen room is not counted, so re-applying the same pick
            // reports nothing to change.
            if (BulkRoom is { } room && room != Leave && row.Door.RoomId != room.Id)
            {
                row.Door.RoomId = room.Id;
                applied++;
            }
            if (BulkCloset is { } closet && closet != Leave && row.Door.ClosetId != closet.Id)
            {
                row.Door.ClosetId = closet.Id;
                applied++;
            }
            // Add true puts the item on the door and false takes it off; only doors that differ
            // from the wanted state are changed and counted.
            foreach (var item in BulkItems.Where(i => i.Choice.Add is not null))
            {
                var want = item.Choice.Add.Value;
                if (_ws.Design.Has(row.Door, item.Type.Key) != want)
                {
                    _ws.Design.SetOnDoor(row.Door, item.Type.Key, want);
                    applied++;
                }
            }
            if (applied > before) doors++;
            // Rows are refreshed even when nothing changed on them; this is harmless and keeps the
            // code simple.
            row.RefreshLocations();
            row.RefreshItems();
        }
        // The message reports the doors on which something changed, so three changes on one door
        // read "Changed 1 doors". Zero means every target already matched.
        BulkText = applied > 0 ? $"Changed {doors} doors." : "Nothing to change.";
        // The picks go back to their defaults after each run, so a second click does not silently
        // repeat the last change.
        ResetBulk();
        LoadItems();
        _ws.Changed();
        _ws.Overview.RefreshCounts();
    }

    [ObservableProperty] private string _bulkText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFieldChanges))]
    private List<LinkedChangeVm> _fieldChangeLinks = new();
    public bool HasFieldChanges => FieldChangeLinks.Count > 0;

    /// <summary>
    /// Collects the field changes linked to the selected door or to any device on it.
    /// </summary>
    internal void LoadFieldChanges()
    {
        var door = Selected?.Door;
        if (door is null) { FieldChangeLinks = new(); return; }
        var ids = new[] { door.Id }.Concat(_ws.Design.DevicesOn(door).Select(d => d.Id));
        // Distinct drops a change that is linked to both the door and one of its devices. The
        // newest number comes first, so change 14 is listed above change 9.
        FieldChangeLinks = ids.SelectMany(_ws.Design.FieldChangesFor).Distinct()
            .OrderByDescending(f => f.Number).Select(f => new LinkedChangeVm(_ws, f)).ToList();
    }

    /// <summary>
    /// Empty with nothing selected, a door count when several are selected, otherwise "Door " and
    /// the tag.
    /// </summary>
    public string PanelTitle => Selected is null ? ""
        : IsMulti ? $"{OtherSelected.Count + 1} doors" : "Door " + Selected.Tag;

    private List<PartOption> BuildPartOptions()
        => _ws.PickableParts().Select(p => new PartOption(p)).ToList();

    // Locations and closets changed somewhere else: make sure the dropdowns
    // have them, and that every open row points at the same one.
    private void RefreshLocationOptions()
    {
        BuildLocationOptions();
        foreach (var row in Rows) row.RefreshLocations();
    }

    /// <summary>
    /// Room choices are the non-closet locations of kind Room, sorted by label but shown by their
    /// full path. Both lists start with LocationOption.None.
    /// </summary>
    private void BuildLocationOptions()
    {
        var rooms = new List<LocationOption> { LocationOption.None };
        rooms.AddRange(_ws.Design.Locations
            .Where(l => !l.IsCloset && l.Kind == LocationKind.Room)
            .OrderBy(l => l.Label)
            .Select(l => new LocationOption(l.Id, _ws.Design.PathOf(l.Id))));

        var closets = new List<LocationOption> { LocationOption.None };
        // Closets keep the order that Design.Closets gives them.
        closets.AddRange(_ws.Design.Closets.Select(l => new LocationOption(l.Id, l.Label)));

        // Unchanged: notifying a new list makes the combo box drop any typed
        // name and build a second set of rows. Keep the old ones.
        if (rooms.SequenceEqual(RoomOptions) && closets.SequenceEqual(ClosetOptions)) return;
        // SyncingLists is true only while the two lists are being replaced; the finally block
        // clears it even if a change handler throws.
        SyncingLists = true;
        try { RoomOptions = rooms; ClosetOptions = closets; }
        finally { SyncingLists = false; }
        // Since the room and closet lists changed, the bulk picks go back to their defaults and
        // the bulk lists are re-notified.
        ResetBulk();
    }

    internal bool SyncingLists { get; private set; }

    // One row per item type present on the selected door plus any selected
    // other doors (wrong ones count too, so they're fixable here).
    internal void LoadItems()
    {
        // Cleared first, so with no selection the panel shows no editors.
        Items.Clear();
        if (Selected is null) return;
        // Selected comes first, so each editor is built on the selected door's own device whenever
        // that door has one of that type.
        var rows = new List<DoorRow> { Selected };
        rows.AddRange(OtherSelected);
        var devices = rows.SelectMany(r => _ws.Design.DevicesOn(r.Door)).ToList();
        // Each item type gets a single editor. The third callback hands the editor the devices of
        // the same type on the other rows, found with FindOnDoor, with null results and the
        // editor's own device left out.
        foreach (var typeKey in devices.Select(d => d.TypeKey).Distinct())
        {
            var d = devices.First(x => x.TypeKey == typeKey);
            Items.Add(new DeviceEditor(d, _ws,
                () => { foreach (var r in rows) r.RefreshItems(); },
                d => rows.Select(r => _ws.Design.FindOnDoor(r.Door, d.TypeKey)).OfType<Device>().Where(x => x != d),
                () => { foreach (var r in rows) r.RefreshItems(); }));
        }
    }

    /// <summary>
    /// Called by rows after an edit. Item editors reload only when the edited row is the one being
    /// edited here.
    /// </summary>
    internal void RowEdited(DoorRow row, bool itemsChanged)
    {
        _ws.Changed();
        if (itemsChanged && row == Selected) LoadItems();
        _ws.Overview.RefreshCounts();
    }

    // ---- actions

    [RelayCommand]
    private void AddDoor()
    {
        // A new door sits below the shown ones; a filter that hides it would
        // look like nothing happened.
        if (IsFiltered) ClearFilters();
        // NextTag reads the last row before the new one is added, so it counts up from the
        // previous door.
        var door = _ws.Design.AddDoor(NextTag());
        // A new door added while one is selected takes that door's closet and setup, so a run of
        // similar doors needs no retyping.
        if (Selected is not null)
        {
            door.ClosetId = Selected.Door.ClosetId;
            _ws.Design.CopyDoorSetup(Selected.Door, [door]);
        }
        var row = new DoorRow(door, this);
        Rows.Add(row);
        // Setting Selected reloads the field changes, item editors and panel title for the new
        // door.
        Selected = row;
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
        // Marks the job changed and loads the new door's item editors.
        RowEdited(row, itemsChanged: true);
    }

    // "101" after "100" keeps the leading zeros; anything else leaves the tag
    // blank to fill in.
    private string NextTag()
    {
        // The last row in Rows order (design SortOrder), not in the grid's sorted view.
        var last = Rows.LastOrDefault()?.Door.Tag ?? "";
        // A lazy prefix followed by the trailing digits: "A-099" splits into "A-" and "099".
        var m = Regex.Match(last, @"^(.*?)(\d+)$");
        // A last tag with no trailing digits gives a blank tag; an empty list starts at "101".
        if (!m.Success) return Rows.Count == 0 ? "101" : "";
        // The number is padded back to its old width: "099" becomes "100", "007" becomes "008",
        // and "99" grows to "100".
        var number = (long.Parse(m.Groups[2].Value) + 1).ToString().PadLeft(m.Groups[2].Value.Length, '0');
        var tag = m.Groups[1].Value + number;
        // A tag already in use, compared without regard to case, returns a blank tag rather than a
        // duplicate.
        return Rows.Any(r => r.Door.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) ? "" : tag;
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        // Targets uses the pushed selection when there is one, otherwise the single selected row.
        var rows = Targets();
        // Without a dialog service nothing is removed, since removal needs a confirmation.
        if (rows.Count == 0 || _ws.Dialogs is null) return;
        var what = rows.Count == 1 ? "door " + rows[0].Door.Tag : $"{rows.Count} doors";
        if (!await _ws.Dialogs.ConfirmAsync("Remove doors", $"Remove {what} and everything on them?", "Remove", danger: true)) return;
        // Each door is removed from the design and from the grid together, so Rows and the design
        // stay in step.
        foreach (var r in rows)
        {
            _ws.Design.RemoveDoor(r.Door);
            Rows.Remove(r);
        }
        Selected = null;
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
        _ws.Changed();
        _ws.Overview.RefreshCounts();
    }

    [RelayCommand]
    private void ApplyPreset(DoorPreset? preset)
    {
        if (preset is null) return;
        // The preset is applied to every target door, and each row's item ticks are refreshed.
        foreach (var row in Targets())
        {
            _ws.Design.ApplyPreset(row.Door, preset);
            row.RefreshItems();
        }
        LoadItems();
        _ws.Changed();
        _ws.Overview.RefreshCounts();
    }

    [RelayCommand]
    private async Task CopySetupToSelectedAsync()
    {
        if (Selected is null || _ws.Dialogs is null) return;
        // The copy source is the door clicked first, and the targets are the other selected doors.
        // With nothing else selected, the user is told how to select them.
        var source = _firstClicked is { } first && SelectedRows.Contains(first) ? first : Selected;
        // Targets come from SelectedRows, not from ReadSelection.
        var others = SelectedRows.Where(r => r != source).ToList();
        if (others.Count == 0)
        {
            await _ws.Dialogs.ShowMessageAsync("Copy door setup",
                "Click the door to copy from, then Ctrl+click or Shift+click the doors to copy to, and try again.");
            return;
        }
        _ws.Design.CopyDoorSetup(source.Door, others.Select(r => r.Door));
        foreach (var r in others) r.RefreshItems();
        _ws.Changed();
        _ws.Overview.RefreshCounts();
    }

    [RelayCommand]
    private async Task SaveAsPresetAsync()
    {
        if (Selected is null || _ws.Dialogs is null) return;
        var name = await _ws.Dialogs.AskTextAsync("Save door type",
            "Name this door setup so you can reuse it on any job (e.g. \"Standard Card Door\"):");
        if (string.IsNullOrWhiteSpace(name)) return;

        // Names are matched without regard to case. Replacing keeps the existing Id, so saving
        // overwrites that preset instead of adding a second one.
        var existing = Presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null && !await _ws.Dialogs.ConfirmAsync("Replace door type",
                $"\"{existing.Name}\" already exists. Replace it?", "Replace")) return;

        // A snapshot of the selected door's type and its devices' type, part, quantity and
        // responsibility. Later edits to the door do not change it.
        var preset = new DoorPreset
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            Name = name,
            DoorType = Selected.Door.DoorType,
            Items = _ws.Design.DevicesOn(Selected.Door).Select(d => new DoorPresetItem
            {
                TypeKey = d.TypeKey,
                PartId = d.PartId,
                Quantity = d.Quantity,
                Responsibility = d.Responsibility,
            }).ToList(),
        };
        // The list is reloaded after saving, so the dropdown shows the new or replaced preset.
        await _ws.Services.Jobs.SavePresetAsync(preset);
        await LoadPresetsAsync();
    }

    [RelayCommand]
    private async Task DeletePresetAsync(DoorPreset? preset)
    {
        if (preset is null || _ws.Dialogs is null) return;
        // Deleting affects only the stored preset list; doors set up from it are not touched.
        if (!await _ws.Dialogs.ConfirmAsync("Delete door type", $"Delete the door type \"{preset.Name}\"? Doors already using it don't change.", "Delete", danger: true)) return;
        await _ws.Services.Jobs.DeletePresetAsync(preset.Id);
        await LoadPresetsAsync();
    }

    private async Task LoadPresetsAsync()
        => Presets = await _ws.Services.Jobs.ListPresetsAsync();

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (_ws.Dialogs is null) return;
        var path = await _ws.Dialogs.PickFileAsync("Choose a door list",
            "Door list (CSV)", ["*.csv"]);
        if (path is null) return;
        try
        {
            // Plan only works out what the file would change, matching part text through the part
            // index. Nothing is written until Apply below.
            var plan = DoorListCsv.Plan(path, _ws.Design,
                text => _ws.Services.PartIndex.FindBest(text)?.Id);
            var summary = $"{plan.NewDoors.Count} new door(s), {plan.UpdatedDoors.Count} door(s) updated to match the file.";
            if (plan.NewRooms.Count > 0)
                summary += $"\n{plan.NewRooms.Count} new room(s) will be added.";
            if (plan.NewClosets.Count > 0)
                summary += "\nNew closet(s): " + string.Join(", ", plan.NewClosets) + ".";
            // Lists at most eight unmatched part numbers, with an ellipsis when there are more: 11
            // unmatched shows 8 of them followed by "…".
            if (plan.UnmatchedParts.Count > 0)
                summary += $"\n{plan.UnmatchedParts.Count} part number(s) not found in the library (kept as notes): {string.Join(", ", plan.UnmatchedParts.Take(8))}{(plan.UnmatchedParts.Count > 8 ? "…" : "")}";
            if (plan.Problems.Count > 0)
                summary += "\n\nProblems:\n" + string.Join("\n", plan.Problems.Take(10));
            // Declining here leaves the design as it was.
            if (!await _ws.Dialogs.ConfirmAsync("Import door list", summary, "Import")) return;
            DoorListCsv.Apply(plan, _ws.Design);
            // Rows are rebuilt from scratch instead of synced, since the import can add doors and
            // update many of them at once.
            Rows.Clear();
            foreach (var d in _ws.Design.Doors.OrderBy(d => d.SortOrder)) Rows.Add(new DoorRow(d, this));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
            // The import can add rooms and closets, so location listeners and the locations view
            // are brought up to date.
            _ws.NotifyLocationsChanged();
            _ws.Locations.RebuildFromDesign();
            _ws.Overview.RefreshCounts();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            await _ws.Dialogs.ShowMessageAsync("Can't import that file", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (_ws.Dialogs is null) return;
        // The workspace is saved before the file is written.
        await _ws.SaveNowAsync();
        var path = await _ws.Dialogs.SaveFileAsync("Export door list",
            (_ws.Job.JobNumber + " Door List.csv").Trim(), "CSV (opens in Excel)", "csv");
        if (path is null) return;
        try
        {
            // Part ids are written as part numbers; an id missing from the index gives null.
            DoorListCsv.Export(path, _ws.Design,
                id => _ws.Services.PartIndex.Get(id)?.PartNumber);
            _ws.Dialogs.OpenFile(path);
        }
        catch (IOException ex) { await _ws.Dialogs.ShowMessageAsync("Can't save the file", ex.Message + "\n\nIf it's open in Excel, close it and try again."); }
    }

    [RelayCommand]
    private async Task ExportTemplateAsync()
    {
        if (_ws.Dialogs is null) return;
        var path = await _ws.Dialogs.SaveFileAsync("Save blank door list",
            "Door List Template.csv", "CSV (opens in Excel)", "csv");
        if (path is null) return;
        // Writes a blank door list and opens it for the user to fill in.
        DoorListCsv.ExportTemplate(path);
        _ws.Dialogs.OpenFile(path);
    }

    /// <summary>
    /// Returns a copy of the pushed selection, otherwise the single selected row, otherwise an
    /// empty list.
    /// </summary>
    private List<DoorRow> Targets()
        => SelectedRows.Count > 0 ? SelectedRows.ToList() : Selected is { } s ? [s] : new();
}
