using Headend.Core.Library;
using Headend.Core.Plans;

namespace Headend.Core.Jobs;

/// <summary>Reading the design: where things are, what hangs on what.</summary>
public sealed partial class JobDesign
{
    // --------------------------- Locations ---------------------------

    public Location? FindLocation(Guid? id) =>
        id is { } g ? Locations.FirstOrDefault(l => l.Id == g) : null;

    /// <summary>
    /// The locations directly under <paramref name="parentId"/> (null: the top level), in their
    /// sort order. A location whose parent is gone counts as top level.
    /// </summary>
    public IEnumerable<Location> ChildrenOf(Guid? parentId) =>
        Locations.Where(l => parentId is null
                ? l.ParentId is null || FindLocation(l.ParentId) is null
                : l.ParentId == parentId)
            .OrderBy(l => l.SortOrder);

    /// <summary>Everything nested under the location, at any depth, parents before children.</summary>
    public IEnumerable<Location> Descendants(Location location)
    {
        var seen = new HashSet<Guid> { location.Id };
        var stack = new Stack<Location>(ChildrenOf(location.Id).Reverse());
        while (stack.Count > 0)
        {
            var l = stack.Pop();
            // A parent loop in stored data is walked once, not forever.
            if (!seen.Add(l.Id)) continue;
            yield return l;
            foreach (var c in ChildrenOf(l.Id).Reverse()) stack.Push(c);
        }
    }

    /// <summary>Every location in tree order: each top-level one followed by what it holds.</summary>
    private IEnumerable<Location> TreeOrder() =>
        ChildrenOf(null).SelectMany(l => Descendants(l).Prepend(l));

    /// <summary>The closets, in the order of the location tree (any caught in a parent loop last).</summary>
    public IEnumerable<Location> Closets => TreeOrder().Concat(Locations).Distinct().Where(l => l.IsCloset);

    /// <summary>"Building A / Level 2 / 201 Lobby": the labels from the top down; "" for none.</summary>
    public string PathOf(Guid? id)
    {
        var names = new List<string>();
        var seen = new HashSet<Guid>();
        for (var l = FindLocation(id); l != null && seen.Add(l.Id); l = FindLocation(l.ParentId))
            names.Add(l.Label);
        names.Reverse();
        return string.Join(" / ", names);
    }

    /// <summary>Where the location stands among its siblings (0 = first); -1 when it isn't in the design.</summary>
    public int IndexOfLocation(Location location) =>
        ChildrenOf(FindLocation(location.ParentId) is null ? null : location.ParentId).ToList().IndexOf(location);

    /// <summary>
    /// Whether the location may go under <paramref name="parentId"/> (null: the top level): not
    /// into itself or anything it holds, and only under a location the design has.
    /// </summary>
    public bool CanMoveLocation(Location location, Guid? parentId) =>
        parentId is not { } p
        || (p != location.Id && FindLocation(p) is not null && Descendants(location).All(l => l.Id != p));

    // --------------------------- Doors ---------------------------

    /// <summary>The first device of this type on the door, if it has one.</summary>
    public Device? FindOnDoor(Door door, string typeKey) =>
        DevicesOn(door).FirstOrDefault(d => d.TypeKey == typeKey);

    /// <summary>Whether the door carries a device of this type.</summary>
    public bool Has(Door door, string typeKey) => FindOnDoor(door, typeKey) is not null;

    // --------------------------- Devices ---------------------------

    /// <summary>The devices hung on a door, in sort order.</summary>
    public IEnumerable<Device> DevicesOn(Door door) =>
        Devices.Where(d => d.DoorId == door.Id).OrderBy(d => d.SortOrder);

    /// <summary>Devices on no door that aren't head-end equipment: cameras, sensors, stations.</summary>
    public IEnumerable<Device> StandaloneDevices =>
        Devices.Where(d => d.DoorId is null && d.Type.Scope != ComponentScope.HeadEnd);

    /// <summary>The head-end equipment of one closet, or of the whole job when no closet is given.</summary>
    public IEnumerable<Device> Equipment(Guid? closetId = null) =>
        Devices.Where(d => d.DoorId is null && d.Type.Scope == ComponentScope.HeadEnd
                           && (closetId is null || d.ClosetId == closetId))
            .OrderBy(d => d.SortOrder);

    /// <summary>
    /// The field devices a closet serves: those on the doors homed to it and the standalone
    /// devices homed to it.
    /// </summary>
    public IEnumerable<Device> FieldDevicesIn(Guid closetId) =>
        Doors.Where(d => d.ClosetId == closetId).OrderBy(d => d.SortOrder).SelectMany(DevicesOn)
            .Concat(StandaloneDevices.Where(d => d.ClosetId == closetId).OrderBy(d => d.SortOrder));

    /// <summary>The room a device is in: its door's room when it hangs on a door, else its own.</summary>
    public Guid? RoomOf(Device device) =>
        DoorOf(device) is { } door ? door.RoomId ?? device.RoomId : device.RoomId;

    /// <summary>The closet a device homes to: its door's closet when it hangs on a door, else its own.</summary>
    public Guid? ClosetOf(Device device) =>
        DoorOf(device) is { } door ? door.ClosetId ?? device.ClosetId : device.ClosetId;

    private Door? DoorOf(Device device) =>
        device.DoorId is { } id ? Doors.FirstOrDefault(d => d.Id == id) : null;

    /// <summary>Everything mounted in a rack (or other enclosure).</summary>
    public IEnumerable<Device> InRack(Device rack) =>
        Devices.Where(d => d.EnclosureId == rack.Id && d.Id != rack.Id)
            .OrderBy(d => d.RackUnit ?? int.MaxValue).ThenBy(d => d.SortOrder);

    // --------------------------- Racks ---------------------------

    /// <summary>A rack's size in U: its own entry, else its part's, else a full-height 42U rack.</summary>
    public static int RackSizeOf(Device rack, PartIndex parts) =>
        rack.RackHeight is > 0 and var own ? own
        : parts.Get(rack.PartId)?.Engineering.RackUnits is > 0 and var u ? u : 42;

    /// <summary>How many U a device takes in a rack: its own entry, else its part's, else 1U.</summary>
    public static int RackHeightOf(Device device, PartIndex parts) =>
        device.RackHeight is > 0 and var own ? own
        : parts.Get(device.PartId)?.Engineering.RackUnits is > 0 and var u ? u : 1;

    /// <summary>
    /// The lowest U where <paramref name="height"/> units fit in the rack without overlapping what
    /// is already positioned there (<paramref name="except"/> aside); null when nothing fits.
    /// </summary>
    public int? NextFreeRackUnit(Device rack, int height, PartIndex parts, Device? except)
    {
        var size = RackSizeOf(rack, parts);
        height = Math.Max(1, height);
        var taken = new bool[size + 2];
        foreach (var d in InRack(rack).Where(d => d.RackUnit is not null && d != except))
            for (int u = d.RackUnit!.Value, top = u + RackHeightOf(d, parts); u < top; u++)
                if (u >= 1 && u <= size) taken[u] = true;
        for (var at = 1; at + height - 1 <= size; at++)
            if (Enumerable.Range(at, height).All(u => !taken[u])) return at;
        return null;
    }

    // --------------------------- Ports ---------------------------

    /// <summary>The ports taken on a board (or switch).</summary>
    public IEnumerable<PortAssignment> AssignmentsOn(Device board) =>
        Assignments.Where(a => a.BoardId == board.Id);

    /// <summary>The ports a device is wired to.</summary>
    public IEnumerable<PortAssignment> AssignmentsOf(Device device) =>
        Assignments.Where(a => a.DeviceId == device.Id);

    // --------------------------- Plans ---------------------------

    /// <summary>Where a door or device is pinned, if it is.</summary>
    public PlanPlacement? PlacementOf(Guid id) => Placements.FirstOrDefault(p => p.TargetId == id);

    /// <summary>
    /// The doors and standalone devices that can be pinned on a plan: on a plan of an area, those
    /// in that area or in no place yet; on any other plan, all of them.
    /// </summary>
    public (List<Door> Doors, List<Device> Devices) PlaceableFor(Plan plan)
    {
        var area = FindLocation(plan.LocationId);
        var inArea = area is null ? null : Descendants(area).Append(area).Select(l => l.Id).ToHashSet();
        bool Fits(Guid? room, Guid? closet) =>
            inArea is null || (room ?? closet) is not { } at || inArea.Contains(at);
        return (Doors.Where(d => Fits(d.RoomId, d.ClosetId)).OrderBy(d => d.SortOrder).ToList(),
                StandaloneDevices.Where(d => Fits(d.RoomId, d.ClosetId)).OrderBy(d => d.SortOrder).ToList());
    }

    // --------------------------- Names, tasks, field changes ---------------------------

    /// <summary>What a record is called on screen: "Door 101", a device's tag (or type), a place's label, a task's title.</summary>
    public string NameOf(Guid? id)
    {
        if (id is not { } g) return "";
        if (Doors.FirstOrDefault(d => d.Id == g) is { } door) return ("Door " + door.Tag).Trim();
        if (Devices.FirstOrDefault(d => d.Id == g) is { } dev) return dev.Tag.Length > 0 ? dev.Tag : dev.Type.Label;
        if (FindLocation(g) is { } loc) return loc.Label;
        if (Tasks.FirstOrDefault(t => t.Id == g) is { } task) return task.Title;
        return "";
    }

    /// <summary>What a field change is about, in words: its door, device, place and task.</summary>
    public string TiedToText(FieldChange fc)
    {
        var parts = new[] { NameOf(fc.DoorId), NameOf(fc.DeviceId), PathOf(fc.LocationId), NameOf(fc.TaskId) }
            .Where(s => s.Length > 0).ToList();
        return string.Join(" · ", parts);
    }

    /// <summary>The field changes about a door, device, task or place, or that edit it.</summary>
    public IEnumerable<FieldChange> FieldChangesFor(Guid id) =>
        FieldChanges.Where(f => f.DoorId == id || f.DeviceId == id || f.TaskId == id || f.LocationId == id
                                || f.Edits.Any(e => e.TargetId == id));

    /// <summary>
    /// The one door or device a task's checklist is about, or null when it covers none or several.
    /// </summary>
    public Guid? SingleItemOf(Scheduling.JobTask task)
    {
        var ids = task.Checklist.Select(c => c.RefId).OfType<Guid>().Distinct()
            .Where(id => Doors.Any(d => d.Id == id) || Devices.Any(d => d.Id == id)).Take(2).ToList();
        return ids.Count == 1 ? ids[0] : null;
    }
}
