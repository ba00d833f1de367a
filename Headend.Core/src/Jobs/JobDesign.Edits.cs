using System.Globalization;
using Headend.Core.Common;
using Headend.Core.Library;
using Headend.Core.Plans;
using Headend.Core.Scheduling;

namespace Headend.Core.Jobs;

/// <summary>Changing the design. What is taken out goes into Removed for the session to delete.</summary>
public sealed partial class JobDesign
{
    private static int NextSort<T>(IEnumerable<T> items, Func<T, int> sort) => items.Select(sort).DefaultIfEmpty(0).Max() + 1;

    /// <summary>Takes a record out of its list into Removed; false when it wasn't there.</summary>
    private bool Take<T>(List<T> list, T item) where T : Entity
    {
        if (!list.Remove(item)) return false;
        Removed.Add(item);
        return true;
    }

    // --------------------------- Locations ---------------------------

    /// <summary>A new location, last among the locations under <paramref name="parentId"/>.</summary>
    public Location AddLocation(LocationKind kind, string number = "", string name = "", Guid? parentId = null, bool closet = false)
    {
        var l = new Location
        {
            JobId = Job.Id, Kind = kind, Number = number, Name = name, ParentId = parentId, IsCloset = closet,
            SortOrder = NextSort(ChildrenOf(parentId), x => x.SortOrder),
        };
        Locations.Add(l);
        return l;
    }

    /// <summary>
    /// Removes the location and everything inside it. Doors, devices, plans, tasks and field
    /// changes that pointed at them stay, left without that place.
    /// </summary>
    public void RemoveLocation(Location location)
    {
        var gone = Descendants(location).Prepend(location).ToList();
        var ids = gone.Select(l => l.Id).ToHashSet();
        foreach (var l in gone) Take(Locations, l);
        foreach (var d in Doors)
        {
            if (d.RoomId is { } r && ids.Contains(r)) d.RoomId = null;
            if (d.ClosetId is { } c && ids.Contains(c)) d.ClosetId = null;
        }
        foreach (var d in Devices)
        {
            if (d.RoomId is { } r && ids.Contains(r)) d.RoomId = null;
            if (d.ClosetId is { } c && ids.Contains(c)) d.ClosetId = null;
        }
        foreach (var p in Plans.Where(p => p.LocationId is { } g && ids.Contains(g))) p.LocationId = null;
        foreach (var t in Tasks.Where(t => t.LocationId is { } g && ids.Contains(g))) t.LocationId = null;
        foreach (var f in FieldChanges.Where(f => f.LocationId is { } g && ids.Contains(g))) f.LocationId = null;
    }

    /// <summary>Moves the location (with what it holds) to the end of another parent's list; false when it can't go there.</summary>
    public bool MoveLocation(Location location, Guid? parentId) =>
        PlaceLocation(location, parentId, int.MaxValue);

    /// <summary>
    /// Puts the location under <paramref name="parentId"/> at <paramref name="index"/> among its
    /// new siblings (clamped to the list), renumbering them; false when it can't go there.
    /// </summary>
    public bool PlaceLocation(Location location, Guid? parentId, int index)
    {
        if (!CanMoveLocation(location, parentId)) return false;
        var oldParent = location.ParentId;
        var siblings = ChildrenOf(parentId).Where(l => l != location).ToList();
        siblings.Insert(Math.Clamp(index, 0, siblings.Count), location);
        location.ParentId = parentId;
        for (var i = 0; i < siblings.Count; i++) siblings[i].SortOrder = i;
        // The list it left keeps its numbers in a row too.
        if (oldParent != parentId)
        {
            var left = ChildrenOf(oldParent).ToList();
            for (var i = 0; i < left.Count; i++) left[i].SortOrder = i;
        }
        return true;
    }

    // --------------------------- Doors ---------------------------

    /// <summary>A new door, last in the sort order.</summary>
    public Door AddDoor(string tag)
    {
        var d = new Door { JobId = Job.Id, Tag = tag, SortOrder = NextSort(Doors, x => x.SortOrder) };
        Doors.Add(d);
        return d;
    }

    /// <summary>Removes the door and everything on it, and takes its pin off the plan.</summary>
    public void RemoveDoor(Door door)
    {
        foreach (var d in DevicesOn(door).ToList()) RemoveDevice(d);
        if (PlacementOf(door.Id) is { } pin) Unplace(pin);
        Take(Doors, door);
    }

    /// <summary>
    /// Puts a device of the type on the door (the one already there, or a new one) and returns it;
    /// with <paramref name="on"/> false, takes every device of the type off the door and returns null.
    /// </summary>
    public Device? SetOnDoor(Door door, string typeKey, bool on)
    {
        if (!on)
        {
            foreach (var d in DevicesOn(door).Where(d => d.TypeKey == typeKey).ToList()) RemoveDevice(d);
            return null;
        }
        if (FindOnDoor(door, typeKey) is { } have) return have;
        var dev = new Device
        {
            JobId = Job.Id, DoorId = door.Id, TypeKey = typeKey,
            SortOrder = NextSort(Devices, x => x.SortOrder),
        };
        Devices.Add(dev);
        return dev;
    }

    /// <summary>Gives each target door the same devices as <paramref name="from"/> (type, part, quantity, owner).</summary>
    public void CopyDoorSetup(Door from, IEnumerable<Door> to)
    {
        var items = DevicesOn(from)
            .Select(d => (d.TypeKey, d.PartId, d.Quantity, d.Responsibility, d.Description)).ToList();
        foreach (var door in to.Where(d => d != from).ToList()) SetDoorItems(door, items);
    }

    /// <summary>Lays the preset (its door type and items) over the door, so every door given the preset ends up the same.</summary>
    public void ApplyPreset(Door door, DoorPreset preset)
    {
        door.DoorType = preset.DoorType;
        SetDoorItems(door, preset.Items
            .Select(i => (i.TypeKey, i.PartId, i.Quantity, i.Responsibility, Description: "")).ToList());
    }

    /// <summary>
    /// Makes the door carry exactly these items. A device already on the door is kept (with its
    /// wiring and tag) for the first item of its type, and the rest of the type's devices go.
    /// </summary>
    private void SetDoorItems(Door door,
        List<(string TypeKey, Guid? PartId, int Quantity, Responsibility Responsibility, string Description)> items)
    {
        var have = DevicesOn(door).ToList();
        var kept = new HashSet<Device>();
        foreach (var item in items)
        {
            var d = have.FirstOrDefault(x => x.TypeKey == item.TypeKey && !kept.Contains(x));
            if (d is null)
            {
                d = new Device
                {
                    JobId = Job.Id, DoorId = door.Id, TypeKey = item.TypeKey,
                    SortOrder = NextSort(Devices, x => x.SortOrder),
                };
                Devices.Add(d);
            }
            kept.Add(d);
            d.PartId = item.PartId;
            d.Quantity = item.Quantity;
            d.Responsibility = item.Responsibility;
            if (item.Description.Length > 0) d.Description = item.Description;
        }
        foreach (var d in have.Where(x => !kept.Contains(x))) RemoveDevice(d);
    }

    // --------------------------- Devices ---------------------------

    /// <summary>A new standalone device, last in the sort order.</summary>
    public Device AddDevice(string typeKey, string tag = "")
    {
        var d = new Device { JobId = Job.Id, TypeKey = typeKey, Tag = tag, SortOrder = NextSort(Devices, x => x.SortOrder) };
        Devices.Add(d);
        return d;
    }

    /// <summary>
    /// Removes a device with its wiring (as a device and as a board) and its pin. What rode on it
    /// or sat in it stays, loose.
    /// </summary>
    public void RemoveDevice(Device device)
    {
        foreach (var a in Assignments.Where(a => a.DeviceId == device.Id || a.BoardId == device.Id).ToList())
            Unassign(a);
        if (PlacementOf(device.Id) is { } pin) Unplace(pin);
        foreach (var d in Devices)
        {
            if (d.ParentId == device.Id) d.ParentId = null;
            if (d.EnclosureId == device.Id) { d.EnclosureId = null; d.RackUnit = null; }
        }
        Take(Devices, device);
    }

    // --------------------------- Equipment ---------------------------

    /// <summary>A new piece of head-end equipment in a closet, last in the sort order.</summary>
    public Device AddEquipment(string typeKey, Guid? partId = null, Guid? closetId = null, string tag = "")
    {
        var d = new Device
        {
            JobId = Job.Id, TypeKey = typeKey, PartId = partId, ClosetId = closetId, Tag = tag,
            SortOrder = NextSort(Devices, x => x.SortOrder),
        };
        Devices.Add(d);
        return d;
    }

    // --------------------------- Ports ---------------------------

    /// <summary>Wires a device to a port of a board.</summary>
    public PortAssignment Assign(Device device, Device board, string portTypeKey, int portNumber, bool locked = false)
    {
        var a = new PortAssignment
        {
            JobId = Job.Id, DeviceId = device.Id, BoardId = board.Id,
            PortTypeKey = portTypeKey, PortNumber = portNumber, Locked = locked,
        };
        Assignments.Add(a);
        return a;
    }

    public void Unassign(PortAssignment a) => Take(Assignments, a);

    /// <summary>Frees every port on the closet's boards that wasn't locked by hand.</summary>
    public void ClearUnlockedAssignments(Guid closetId)
    {
        var boards = Equipment(closetId).Select(e => e.Id).ToHashSet();
        foreach (var a in Assignments.Where(a => !a.Locked && boards.Contains(a.BoardId)).ToList())
            Unassign(a);
    }

    // --------------------------- Plans ---------------------------

    /// <summary>A new, empty plan sheet, last in the sort order.</summary>
    public Plan AddPlan(string name)
    {
        var p = new Plan { JobId = Job.Id, Name = name, SortOrder = NextSort(Plans, x => x.SortOrder) };
        Plans.Add(p);
        TouchedPlans.Add(p.Id);
        return p;
    }

    /// <summary>Removes a plan; what was pinned on it becomes unplaced (it stays in the job).</summary>
    public void RemovePlan(Plan plan)
    {
        foreach (var pin in Placements.Where(p => p.PlanId == plan.Id).ToList()) Unplace(pin);
        Take(Plans, plan);
        TouchedPlans.Add(plan.Id);
    }

    /// <summary>
    /// Pins a door or device on the plan at <paramref name="at"/>. Something is pinned once: a pin
    /// it already has, on this plan or another, moves here.
    /// </summary>
    public PlanPlacement Place(Plan plan, Guid targetId, bool isDoor, Pt at)
    {
        var pin = PlacementOf(targetId);
        if (pin is null)
        {
            pin = new PlanPlacement
            {
                JobId = Job.Id, PlanId = plan.Id,
                DoorId = isDoor ? targetId : null, DeviceId = isDoor ? null : targetId,
            };
            Placements.Add(pin);
        }
        else TouchedPlans.Add(pin.PlanId);
        pin.PlanId = plan.Id;
        pin.X = at.X;
        pin.Y = at.Y;
        TouchedPlans.Add(plan.Id);
        return pin;
    }

    /// <summary>Takes a pin off its plan; the door or device stays in the job.</summary>
    public void Unplace(PlanPlacement pin)
    {
        if (Take(Placements, pin)) TouchedPlans.Add(pin.PlanId);
    }

    // --------------------------- Tasks ---------------------------

    /// <summary>Removes a task; the tasks that waited on it wait on what it waited on instead.</summary>
    public void RemoveTask(JobTask task)
    {
        if (!Take(Tasks, task)) return;
        foreach (var t in Tasks.Where(t => t.DependsOn.Contains(task.Id)))
            t.DependsOn = [.. t.DependsOn.Where(id => id != task.Id).Concat(task.DependsOn).Distinct()];
    }

    // --------------------------- Sold items ---------------------------

    /// <summary>Carries out a re-import of the sales order: adds the new lines, refreshes the changed ones, drops the gone ones.</summary>
    public void ApplySold(SoldItemSyncPlan plan, PartIndex parts, string user)
    {
        foreach (var line in plan.Added)
        {
            var item = new SoldItem { JobId = Job.Id, CreatedBy = user, UpdatedBy = user };
            SoldItemSyncPlan.Fill(item, line, parts);
            SoldItems.Add(item);
        }
        foreach (var (existing, incoming) in plan.Changed)
        {
            SoldItemSyncPlan.Fill(existing, incoming, parts);
            existing.Stamp(user);
        }
        foreach (var gone in plan.Removed) Take(SoldItems, gone);
    }

    // --------------------------- Field changes ---------------------------

    /// <summary>A new proposed field change, numbered after the job's last one, found today.</summary>
    public FieldChange AddFieldChange(string user)
    {
        var fc = new FieldChange
        {
            JobId = Job.Id, Number = FieldChanges.Select(f => f.Number).DefaultIfEmpty(0).Max() + 1,
            CreatedBy = user, UpdatedBy = user, FoundOn = DateOnly.FromDateTime(DateTime.Today),
        };
        FieldChanges.Add(fc);
        return fc;
    }

    public void RemoveFieldChange(FieldChange fc) => Take(FieldChanges, fc);

    public void RejectFieldChange(FieldChange fc, string user, string note) =>
        Review(fc, FieldChangeStatus.Rejected, user, note);

    private static void Review(FieldChange fc, FieldChangeStatus status, string user, string note)
    {
        fc.Status = status;
        fc.ReviewedBy = user;
        fc.ReviewedAt = DateTimeOffset.UtcNow;
        fc.ReviewNote = note;
        fc.Stamp(user);
    }

    /// <summary>
    /// Approves the change and makes its edits on the design. Returns (and keeps in the change's
    /// AppliedLog) one line per edit: what it did, or why it couldn't.
    /// </summary>
    public List<string> ApproveFieldChange(FieldChange fc, PartIndex parts, string user, string note)
    {
        var log = new List<string>();
        foreach (var e in fc.Edits)
        {
            var id = e.TargetId ?? fc.DeviceId ?? fc.DoorId;
            var door = Doors.FirstOrDefault(d => d.Id == id);
            var device = Devices.FirstOrDefault(d => d.Id == id);
            var name = NameOf(id);
            if (door is null && device is null)
            {
                log.Add($"{Jobs.FieldChanges.EditText(e.Kind)}: nothing to apply it to (it is no longer in the design).");
                continue;
            }
            log.Add(Apply(e, door, device, name, parts));
        }
        if (fc.Edits.Count == 0) log.Add("Recorded only; no design edits.");
        fc.AppliedLog = log.ToList();
        Review(fc, FieldChangeStatus.Approved, user, note);
        return log;
    }

    private string Apply(FieldEdit e, Door? door, Device? device, string name, PartIndex parts)
    {
        Guid? LocationOf(string v) => Guid.TryParse(v, out var g) && FindLocation(g) is not null ? g : null;
        switch (e.Kind)
        {
            case FieldEditKind.Tag:
                if (door is not null) door.Tag = e.Value.Trim(); else device!.Tag = e.Value.Trim();
                return $"{name}: tag is now {e.Value.Trim()}.";
            case FieldEditKind.Part when device is not null:
                if (!Guid.TryParse(e.Value, out var pid) || parts.Get(pid) is not { } part)
                    return $"{name}: the new part isn't in the Parts Library; part left as it was.";
                device.PartId = pid;
                return $"{name}: part is now {$"{part.Manufacturer} {part.PartNumber}".Trim()}.";
            case FieldEditKind.Room:
                if (door is not null) door.RoomId = LocationOf(e.Value); else device!.RoomId = LocationOf(e.Value);
                return $"{name}: room is now {(LocationOf(e.Value) is { } r ? PathOf(r) : "(none)")}.";
            case FieldEditKind.Closet:
                if (door is not null) door.ClosetId = LocationOf(e.Value); else device!.ClosetId = LocationOf(e.Value);
                return $"{name}: homes to {(LocationOf(e.Value) is { } c ? FindLocation(c)!.Label : "(no closet)")} now.";
            case FieldEditKind.Quantity when device is not null:
                if (!int.TryParse(e.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var q) || q < 1)
                    return $"{name}: \"{e.Value}\" isn't a quantity; left at {device.Quantity}.";
                device.Quantity = q;
                return $"{name}: quantity is now {q}.";
            case FieldEditKind.Notes:
                if (door is not null) door.Notes = Append(door.Notes, e.Value); else device!.Notes = Append(device.Notes, e.Value);
                return $"{name}: note added.";
            case FieldEditKind.Remove:
                if (door is not null) RemoveDoor(door); else RemoveDevice(device!);
                return $"{name}: removed from the design.";
            case FieldEditKind.Position:
                if (!Jobs.FieldChanges.TryMove(e.Value, out var pinId, out var to)
                    || Placements.FirstOrDefault(p => p.Id == pinId) is not { } pin)
                    return $"{name}: its pin is no longer on a plan; not moved.";
                pin.X = to.X;
                pin.Y = to.Y;
                TouchedPlans.Add(pin.PlanId);
                return $"{name}: moved on the plan.";
            default:
                return $"{name}: {Jobs.FieldChanges.EditText(e.Kind)} doesn't apply to a {(door is not null ? "door" : "device")}; skipped.";
        }
    }

    private static string Append(string notes, string more) =>
        notes.Trim().Length == 0 ? more.Trim() : notes.TrimEnd() + "\n" + more.Trim();
}
