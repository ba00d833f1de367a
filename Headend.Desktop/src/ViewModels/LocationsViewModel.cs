/*
 * Keeps a tree of LocationNode rows in step with the workspace design's location hierarchy and
 * edits that hierarchy by adding, removing, re-parenting through a picker or drag-and-drop, and
 * undoing the last move. Each edit changes _ws.Design first. Rebuild then reconciles Roots from
 * the design, reusing existing nodes by Id so that expansion and selection survive, and
 * _ws.NotifyLocationsChanged tells the other views. Drag feedback and the drop itself both go
 * through DropPlace, so the indicator text matches the result. A single move is remembered in
 * _lastMove so UndoMove can put it back.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The location hierarchy editor.
/// </summary>
public sealed partial class LocationsViewModel : ObservableObject
{
    private readonly JobWorkspaceViewModel _ws;
    /// <summary>
    /// True only while OnSelectedChanged raises its notifications, so a bound picker that writes
    /// SelectedParent back during that refresh cannot trigger a move.
    /// </summary>
    private bool _syncing;

    public ObservableCollection<LocationNode> Roots { get; } = new();
    public static IReadOnlyList<LocationKind> Kinds { get; } = Enum.GetValues<LocationKind>();

    public LocationsViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
        // Roots is empty here, so Rebuild treats this as a fresh build and every node starts
        // expanded.
        Rebuild();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial LocationNode? Selected { get; set; }

    public bool HasSelection => Selected != null;
    public bool IsEmpty => _ws.Design.Locations.Count == 0;

    partial void OnSelectedChanged(LocationNode? value)
    {
        // Selecting another node changes both the parent list and its current entry. The guard
        // stays set for both notifications and is cleared in finally even if a handler throws.
        _syncing = true;
        try
        {
            OnPropertyChanged(nameof(ParentOptions));
            OnPropertyChanged(nameof(SelectedParent));
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Another view changed the design's locations — show them.</summary>
    public void RebuildFromDesign() => Rebuild(Selected?.Location.Id);

    /// <summary>
    /// The known map is taken from the tree before syncing and covers every level, so a node moved
    /// to another parent is still reused. fresh is true only when the tree was empty. Afterwards,
    /// select wins if it is found and differs. If it is not found, a selection that has left the
    /// tree is cleared.
    /// </summary>
    private void Rebuild(Guid? select = null)
    {
        var known = Flatten(Roots).ToDictionary(n => n.Location.Id);
        bool fresh = known.Count == 0;
        SyncLevel(Roots, null, known, fresh);
        OnPropertyChanged(nameof(IsEmpty));

        if (select is { } id && Flatten(Roots).FirstOrDefault(n => n.Location.Id == id) is { } hit
                             && hit != Selected)
            Selected = hit;
        else if (Selected != null && !Flatten(Roots).Contains(Selected))
            Selected = null;
    }

    private void SyncLevel(ObservableCollection<LocationNode> level, Guid? parentId,
                           Dictionary<Guid, LocationNode> known, bool firstTime)
    {
        // A node is reused only when its Location compares equal to the design's current one;
        // otherwise a new node is made. New nodes start expanded on a fresh build or for a new Id,
        // so a replaced Location under an existing Id starts collapsed.
        var wanted = _ws.Design.ChildrenOf(parentId).ToList()
            .Select(l => known.TryGetValue(l.Id, out var n) && n.Location == l
                ? n
                : new LocationNode(l, this)
                {
                    IsExpanded = firstTime || !known.ContainsKey(l.Id)
                })
            .ToList();

        RowSync.Sync(level, wanted, n => n, n => n);

        // After this level matches the design, each node refreshes and its children are synced
        // recursively with the same known map.
        foreach (var n in level)
        {
            n.Refresh();
            SyncLevel(n.Children, n.Location.Id, known, firstTime);
        }
    }

    /// <summary>
    /// Depth-first pre-order, so each node comes before all of its descendants.
    /// </summary>
    private static IEnumerable<LocationNode> Flatten(IEnumerable<LocationNode> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    // ---- Editing ---------------------------------------------------------

    /// <summary>Where a new location is added — under the nearest of the selection and its
    /// ancestors that ranks above the new kind.</summary>
    private Guid? ParentForNew(LocationKind kind)
    {
        var parent = Selected?.Location;
        // Climbs from the selection while the ancestor's kind is not below the new kind. If it
        // runs out of ancestors, the result is null and the location goes at the top level.
        while (parent != null && parent.Kind >= kind)
            parent = _ws.Design.FindLocation(parent.ParentId);
        return parent?.Id;
    }

    private void Add(LocationKind kind, string name, bool closet = false)
    {
        var parentId = ParentForNew(kind);
        // Expanded before Rebuild so that the new child is visible once it is selected.
        if (parentId is { } pid &&
            Flatten(Roots).FirstOrDefault(n => n.Location.Id == pid) is { } parentNode)
            parentNode.IsExpanded = true;

        var l = _ws.Design.AddLocation(kind, "", name, parentId, closet);
        // Passing the new Id makes Rebuild select it.
        Rebuild(l.Id);
        _ws.NotifyLocationsChanged();
    }

    [RelayCommand] private void AddBuilding() => Add(LocationKind.Building, "New building");
    [RelayCommand] private void AddFloor() => Add(LocationKind.Floor, "New floor");
    [RelayCommand] private void AddArea() => Add(LocationKind.Area, "New area");
    [RelayCommand] private void AddRoom() => Add(LocationKind.Room, "New room");
    /// <summary>
    /// A closet is a Room-kind location with the closet flag set.
    /// </summary>
    [RelayCommand] private void AddCloset() => Add(LocationKind.Room, "New closet", closet: true);

    [RelayCommand]
    private async Task RemoveAsync()
    {
        if (Selected is not { } node) return;
        var loc = node.Location;

        int inside = _ws.Design.Descendants(loc).Count();
        // Doors pointing at the location, either as a room or as a closet. Doors pointing at its
        // descendants are not counted.
        int doors = _ws.Design.Doors.Count(d => d.RoomId == loc.Id || d.ClosetId == loc.Id);

        string msg = $"Remove {loc.Label}?";
        if (inside > 0) msg += $" The {inside} location(s) inside it are removed too.";
        if (doors > 0) msg += $" {doors} door(s) point to it and will be left without a room/closet.";

        // Asks only when something inside it or a door would be affected. A plain leaf, or a
        // workspace with no Dialogs, is removed straight away.
        if (_ws.Dialogs != null && (inside > 0 || doors > 0) &&
            !await _ws.Dialogs.ConfirmAsync("Remove location", msg, "Remove", danger: true))
            return;

        _ws.Design.RemoveLocation(loc);
        // Cleared before Rebuild, so Rebuild has nothing to reselect.
        Selected = null;
        Rebuild();
        _ws.NotifyLocationsChanged();
    }

    // ---- Moving ----------------------------------------------------------

    [ObservableProperty] public partial string DragText { get; set; } = "";
    [ObservableProperty] public partial bool IsDragging { get; set; }

    /// <summary>Describes dropping a location onto the top level.</summary>
    public void DragOverTop(LocationNode node)
    {
        DragText = node.Location.ParentId == null
            ? node.Label + " is already at the top level."
            : "Drop to take " + node.Label + " out, as its own top-level item.";
    }

    /// <summary>The places the selected location can be moved under, the top level first.</summary>
    public List<LocationOption> ParentOptions
    {
        get
        {
            var sel = Selected;
            // Recomputed on every read. Rooms and closets are never offered as parents, nor is any
            // location that CanMoveLocation rejects. Entries are sorted by path, with the top
            // level pinned first.
            if (sel == null) return new List<LocationOption>();

            var all = _ws.Design.Locations.ToList();
            var list = new List<LocationOption> { new(null, "(top level)") };
            list.AddRange(all
                .Where(l => l.Kind != LocationKind.Room && !l.IsCloset &&
                            _ws.Design.CanMoveLocation(sel.Location, l.Id))
                .Select(l => new LocationOption(l.Id, _ws.Design.PathOf(l.Id)))
                .OrderBy(o => o.Label));
            return list;
        }
    }

    public LocationOption? SelectedParent
    {
        get
        {
            var sel = Selected;
            // A null ParentId matches the "(top level)" option, whose Id is also null.
            return sel == null ? null
                : ParentOptions.FirstOrDefault(o => o.Id == sel.Location.ParentId);
        }
        set
        {
            // The setter ignores the refresh raised by OnSelectedChanged, a null choice, and a
            // choice of the current parent.
            if (_syncing) return;
            if (Selected is not { } node || value == null) return;
            if (value.Id == node.Location.ParentId) return;
            MoveInto(node, value.Id);
        }
    }

    public void MoveInto(LocationNode node, Guid? parentId)
    {
        DragText = "";
        // Leaving it under the same parent is a no-op and records no undo.
        if (node.Location.ParentId == parentId) return;
        if (!_ws.Design.CanMoveLocation(node.Location, parentId))
        {
            DragText = "A location can't go inside itself.";
            return;
        }
        // The old parent and index are read before the move and kept for undo only if MoveLocation
        // succeeds.
        var oldParent = node.Location.ParentId;
        int oldIndex = _ws.Design.IndexOfLocation(node.Location);
        if (!_ws.Design.MoveLocation(node.Location, parentId)) return;
        _lastMove = (node.Location.Id, oldParent, oldIndex);
        OnPropertyChanged(nameof(CanUndoMove));

        // The new parent is expanded so the moved node stays visible once Rebuild reselects it.
        if (parentId is { } pid &&
            Flatten(Roots).FirstOrDefault(n => n.Location.Id == pid) is { } parent)
            parent.IsExpanded = true;

        Rebuild(node.Location.Id);
        _ws.NotifyLocationsChanged();
        DragText = "Moved " + node.Label + " " +
                   (parentId == null ? "to the top level." : "under " + _ws.Design.FindLocation(parentId)?.Label + ".");
    }

    /// <summary>Opens the selected location's address in the map.</summary>
    [RelayCommand]
    private void OpenMap()
    {
        var addr = Selected?.Location.Address;
        // Does nothing when there is no selection or the address is null or empty. The address is
        // URL-escaped into the search query.
        if (string.IsNullOrEmpty(addr)) return;
        _ws.Dialogs?.OpenWeb(new Uri("https://www.google.com/maps/search/?api=1&query=" +
                                     Uri.EscapeDataString(addr)));
    }

    /// <summary>
    /// Holds one level of undo, set by MoveInto and Drop.
    /// </summary>
    private (Guid Id, Guid? Parent, int Index)? _lastMove;
    public bool CanUndoMove => _lastMove is not null;

    /// <summary>Puts the last location move back.</summary>
    [RelayCommand]
    private void UndoMove()
    {
        // If nothing is recorded or the location has since been removed, the record is just
        // cleared.
        if (_lastMove is not var (id, parent, index) ||
            _ws.Design.FindLocation(id) is not { } loc)
        {
            _lastMove = null;
            OnPropertyChanged(nameof(CanUndoMove));
            return;
        }
        // Cleared before placing, so a failed PlaceLocation also drops the record.
        _lastMove = null;
        OnPropertyChanged(nameof(CanUndoMove));
        if (_ws.Design.PlaceLocation(loc, parent, index))
        {
            Rebuild(id);
            _ws.NotifyLocationsChanged();
            DragText = "Put " + loc.Label + " back.";
        }
    }

    public static bool CanDropOn(LocationNode? target) =>
        target != null && target.Location.Kind != LocationKind.Room && !target.Location.IsCloset;

    /// <summary>Where each drop would put the location — above, below, or inside —
    /// or nothing if it isn't allowed there. The one rule set both the indicator and
    /// the move use, so what's shown is what happens.</summary>
    public (Guid? Parent, int Index)? DropPlace(LocationNode node, LocationNode? target, DropSpot spot)
    {
        // Into uses int.MaxValue as the index, past any real position. Below an expanded target
        // with children becomes index 0 under the target. Otherwise the index is taken among the
        // target's siblings with the dragged location left out. For example, with siblings A, B, C
        // and A dropped below C, the list is B, C, C is at 1, and the index is 2, giving B, C, A.
        if (target == null || target == node) return null;

        var loc = target.Location;
        (Guid? Parent, int Index) where;
        if (spot == DropSpot.Into ||
            (spot == DropSpot.Below && target.IsExpanded && target.Children.Count > 0))
        {
            // Into — and below an expanded location with children, as the first item it holds.
            if (!CanDropOn(target)) return null;
            where = (loc.Id, spot == DropSpot.Into ? int.MaxValue : 0);
        }
        else
        {
            int i = _ws.Design.ChildrenOf(loc.ParentId).Where(l => l != node.Location).ToList().IndexOf(loc);
            where = (loc.ParentId, spot == DropSpot.Below ? i + 1 : i);
        }

        // Anything the design would reject, such as a move into the location's own subtree, yields
        // null.
        return _ws.Design.CanMoveLocation(node.Location, where.Parent) ? where : null;
    }

    /// <summary>What a candidate drop would do — "above X", "below X", "into X" — or
    /// why it can't.</summary>
    public void DragOver(LocationNode node, LocationNode? target, DropSpot spot)
    {
        if (target == null || target == node)
        {
            DragText = "";
            return;
        }
        if (DropPlace(node, target, spot) is not var (parent, index))
        {
            // A null DropPlace comes from either an Into on a room or closet, or a rejected move.
            // The text tells these two apart.
            DragText = spot == DropSpot.Into && !CanDropOn(target)
                ? "Drop onto a building, floor or area (not a room or closet)."
                : "Can't go inside itself.";
            return;
        }

        DragText = spot switch
        {
            DropSpot.Above => $"Drop to put {node.Label} above {target.Label}.",
            DropSpot.Into => $"Drop to put {node.Label} under {target.Label}.",
            _ when parent == target.Location.Id => $"Drop to put {node.Label} first under {target.Label}.",
            _ => $"Drop to put {node.Label} below {target.Label}.",
        };
    }

    public void Drop(LocationNode node, LocationNode? target, DropSpot spot)
    {
        DragText = "";
        if (target == null || DropPlace(node, target, spot) is not var (parent, index))
            return;

        // Dropping into a location is a plain move; the rest places it among its siblings.
        if (spot == DropSpot.Into)
        {
            // Into ignores the index and re-parents through MoveInto, which is a no-op when the
            // target is already the parent.
            MoveInto(node, parent);
            return;
        }

        var loc = node.Location;
        var oldParent = loc.ParentId;
        int oldIndex = _ws.Design.IndexOfLocation(loc);
        if (!_ws.Design.PlaceLocation(loc, parent, index)) return;

        // Compared after placing, so a drop back onto its own spot keeps the earlier undo record
        // and skips Rebuild.
        if (loc.ParentId == oldParent && _ws.Design.IndexOfLocation(loc) == oldIndex)
            return;                                              // Dropping it where it was
        _lastMove = (loc.Id, oldParent, oldIndex);
        OnPropertyChanged(nameof(CanUndoMove));

        if (parent is { } pid &&
            Flatten(Roots).FirstOrDefault(n => n.Location.Id == pid) is { } parentNode)
            parentNode.IsExpanded = true;

        Rebuild(loc.Id);
        _ws.NotifyLocationsChanged();
        DragText = "Moved " + node.Label + " " +
            (spot == DropSpot.Above ? "above " + target.Label + "." :
             parent == target.Location.Id ? "first under " + target.Label + "." :
                                            "below " + target.Label + ".");
    }

    /// <summary>Another of this view's editors changed something.</summary>
    internal void NodeEdited(LocationNode node, bool structural)
    {
        // Structural edits rebuild the tree and keep the edited node selected. Other edits only
        // notify.
        if (structural) Rebuild(node.Location.Id);
        _ws.NotifyLocationsChanged();
    }
}

/// <summary>Where a dragged location lands against the one under the pointer: above it, into it,
/// or below it.</summary>
public enum DropSpot { Above, Into, Below }
