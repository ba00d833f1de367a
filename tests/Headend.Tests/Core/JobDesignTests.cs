/*
 * Exercises JobDesign, the in-memory model of one job, through its queries, edits, field-change
 * review and rack layout. SmallJob builds a shared fixture: a building, a floor and a closet, one
 * door carrying a reader, and one standalone camera tied to the closet. Each test makes its own
 * copy, so edits never leak between tests. Removals are checked both by what leaves the live lists
 * and by what lands in Removed. Plan edits are checked by the ids collected in TouchedPlans, which
 * tests clear after setup so that only the step under test is seen.
 */
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;
using Xunit;

namespace Headend.Tests.Core;

/// <summary>A small job: building → floor → closet, one door with a reader, one camera.</summary>
internal sealed class SmallJob
{
    /// <summary>
    /// D is the JobDesign under test, built over a named job and three empty collections; every
    /// fixture member below is created through it.
    /// </summary>
    public readonly JobDesign D = new(new Job { Name = "Test", JobNumber = "J1" }, new(), new(), new());
    public readonly Location Building, Floor, Closet;
    public readonly Door Door;
    public readonly Device Reader, Camera;

    public SmallJob()
    {
        Building = D.AddLocation(LocationKind.Building, "", "Main");
        Floor = D.AddLocation(LocationKind.Floor, "", "Level 1", Building.Id);
        // The closet is the only location flagged as a closet, which is why Closets later returns
        // it alone.
        Closet = D.AddLocation(LocationKind.Room, "HE-1", "", Floor.Id, closet: true);
        Door = D.AddDoor("101");
        // Only the door is tied to the closet; the reader created on it gets no closet of its own
        // and reaches the closet through the door.
        Door.ClosetId = Closet.Id;
        // SetOnDoor returns a nullable device; adding a reader to an empty door is expected to
        // give one back, hence the null-forgiving operator.
        Reader = D.SetOnDoor(Door, ComponentTypes.Reader.Key, true)!;
        Camera = D.AddDevice(ComponentTypes.Camera.Key, "C-1");
        // The camera belongs to no door, so it counts as a standalone device set directly in the
        // closet.
        Camera.ClosetId = Closet.Id;
    }
}

public class JobDesignQueryTests
{
    [Fact]
    public void Devices_are_split_into_door_standalone_and_equipment()
    {
        var j = new SmallJob();
        // The controller is equipment in the closet, so it must show up under Equipment but not
        // among the field devices.
        var ctl = j.D.AddEquipment(ComponentTypes.Controller.Key, null, j.Closet.Id, "CTL-1");

        Assert.Equal([j.Reader], j.D.DevicesOn(j.Door));
        Assert.Equal([j.Camera], j.D.StandaloneDevices);
        Assert.Equal([ctl], j.D.Equipment(j.Closet.Id));
        // Field devices in a closet come both through doors (the reader) and directly (the
        // camera), in that order.
        Assert.Equal([j.Reader, j.Camera], j.D.FieldDevicesIn(j.Closet.Id));
        Assert.Equal(j.Closet.Id, j.D.ClosetOf(j.Reader));   // through its door
    }

    [Fact]
    public void Path_and_closets_follow_the_location_tree()
    {
        var j = new SmallJob();
        // PathOf joins the label of each level from the root down to the location with " / ".
        Assert.Equal("Main / Level 1 / HE-1", j.D.PathOf(j.Closet.Id));
        Assert.Equal("", j.D.PathOf(null));
        Assert.Equal([j.Closet], j.D.Closets);
        // Descendants gives everything below the building, without the building itself.
        Assert.Equal([j.Floor, j.Closet], j.D.Descendants(j.Building));
    }

    [Fact]
    public void Names_and_field_change_links()
    {
        var j = new SmallJob();
        // Field changes are numbered within the design, starting at 1.
        var fc = j.D.AddFieldChange("amy");
        fc.DoorId = j.Door.Id;
        Assert.Equal(1, fc.Number);
        // A door's display name is its tag with a "Door" prefix, while a device's is just its tag.
        Assert.Equal("Door 101", j.D.NameOf(j.Door.Id));
        Assert.Equal("C-1", j.D.NameOf(j.Camera.Id));
        Assert.Equal([fc], j.D.FieldChangesFor(j.Door.Id));
        // The change is linked only through DoorId, so the camera has none.
        Assert.Empty(j.D.FieldChangesFor(j.Camera.Id));
    }
}

public class JobDesignEditTests
{
    [Fact]
    public void Removing_a_door_removes_what_hangs_on_it_into_Removed()
    {
        var j = new SmallJob();
        var ctl = j.D.AddEquipment(ComponentTypes.Controller.Key, null, j.Closet.Id, "CTL-1");
        var wire = j.D.Assign(j.Reader, ctl, PortTypes.Reader.Key, 1);
        var plan = j.D.AddPlan("L1");
        var pin = j.D.Place(plan, j.Door.Id, true, new Pt(1, 2));
        // Clearing here drops the plan id recorded by Place, so the later check proves that
        // RemoveDoor itself marks the plan.
        j.D.TouchedPlans.Clear();

        // Removing the door cascades: the reader on it, the reader's port assignment and the
        // door's pin all go, and every removed object is collected in Removed.
        j.D.RemoveDoor(j.Door);

        Assert.Empty(j.D.Doors);
        Assert.DoesNotContain(j.Reader, j.D.Devices);
        Assert.Empty(j.D.Assignments);
        Assert.Empty(j.D.Placements);
        Assert.Equal(new HashSet<object> { j.Door, j.Reader, wire, pin }, j.D.Removed.ToHashSet<object>());
        Assert.Contains(plan.Id, j.D.TouchedPlans);
    }

    [Fact]
    public void Removing_a_location_takes_its_children_and_unlinks_doors()
    {
        var j = new SmallJob();
        // Removing the floor also removes the closet below it; the door and camera that pointed at
        // that closet stay, with their ClosetId cleared.
        j.D.RemoveLocation(j.Floor);
        Assert.Equal([j.Building], j.D.Locations);
        Assert.Contains(j.Closet, j.D.Removed);
        Assert.Null(j.Door.ClosetId);
        Assert.Null(j.Camera.ClosetId);
    }

    [Fact]
    public void A_location_cannot_move_into_itself_or_below_itself()
    {
        var j = new SmallJob();
        Assert.False(j.D.CanMoveLocation(j.Building, j.Building.Id));
        // The closet sits below the building, so moving the building there would make a cycle and
        // is refused.
        Assert.False(j.D.CanMoveLocation(j.Building, j.Closet.Id));
        // MoveLocation applies the same rule, returns false and leaves ParentId untouched.
        Assert.False(j.D.MoveLocation(j.Building, j.Floor.Id));
        Assert.Null(j.Building.ParentId);
        // A null parent means the root, and moving the closet there is allowed.
        Assert.True(j.D.CanMoveLocation(j.Closet, null));
    }

    [Fact]
    public void Placing_a_location_puts_it_at_the_index_among_its_new_siblings()
    {
        var j = new SmallJob();
        var other = j.D.AddLocation(LocationKind.Building, "", "Annex");
        // The roots were [Main, Annex]; index 1 puts the closet between them, giving [Main, HE-1,
        // Annex].
        Assert.True(j.D.PlaceLocation(j.Closet, null, 1));
        Assert.Equal([j.Building, j.Closet, other], j.D.ChildrenOf(null));
        Assert.Equal(1, j.D.IndexOfLocation(j.Closet));
        // Moving back under the floor takes the closet out of the root list again.
        Assert.True(j.D.MoveLocation(j.Closet, j.Floor.Id));
        Assert.Equal([j.Building, other], j.D.ChildrenOf(null));
    }

    [Fact]
    public void An_item_has_one_pin_and_placing_it_again_moves_it()
    {
        var j = new SmallJob();
        var a = j.D.AddPlan("A");
        var b = j.D.AddPlan("B");
        var first = j.D.Place(a, j.Camera.Id, false, new Pt(1, 1));
        j.D.TouchedPlans.Clear();

        // A second Place for the same item returns the existing pin and moves it to the new plan
        // and point instead of adding another.
        var again = j.D.Place(b, j.Camera.Id, false, new Pt(5, 6));

        Assert.Same(first, again);
        Assert.Equal((b.Id, 5.0, 6.0), (again.PlanId, again.X, again.Y));
        // Both the plan the pin left and the plan it moved to are marked touched.
        Assert.Equal(new HashSet<Guid> { a.Id, b.Id }, j.D.TouchedPlans);
        // Removing a plan removes the pins on it, so the camera has no placement and its pin goes
        // to Removed.
        j.D.RemovePlan(b);
        Assert.Null(j.D.PlacementOf(j.Camera.Id));
        Assert.Contains(again, j.D.Removed);
    }

    [Fact]
    public void Door_items_are_set_once_and_a_preset_keeps_the_matching_device()
    {
        var j = new SmallJob();
        // Setting a reader on a door that already has one returns the existing reader rather than
        // adding a second.
        Assert.Same(j.Reader, j.D.SetOnDoor(j.Door, ComponentTypes.Reader.Key, true));
        j.D.SetOnDoor(j.Door, ComponentTypes.Lock.Key, true);
        var part = Guid.NewGuid();

        // The preset lists only a reader, so the existing reader is reused and takes the preset's
        // part and quantity. The lock, which the preset does not list, is removed, and the door
        // type changes to Double.
        j.D.ApplyPreset(j.Door, new DoorPreset { DoorType = DoorType.Double, Items = [new DoorPresetItem { TypeKey = "reader", PartId = part, Quantity = 2 }] });

        var only = Assert.Single(j.D.DevicesOn(j.Door));
        Assert.Same(j.Reader, only);
        Assert.Equal((part, 2), (only.PartId, only.Quantity));
        Assert.False(j.D.Has(j.Door, ComponentTypes.Lock.Key));
        Assert.Equal(DoorType.Double, j.Door.DoorType);
        var other = j.D.AddDoor("102");
        // CopyDoorSetup gives door 102 the same items, including the reader's part id.
        j.D.CopyDoorSetup(j.Door, [other]);
        Assert.Equal(part, j.D.FindOnDoor(other, "reader")?.PartId);
    }

    [Fact]
    public void Auto_design_reruns_clear_only_unlocked_ports()
    {
        var j = new SmallJob();
        var ctl = j.D.AddEquipment(ComponentTypes.Controller.Key, null, j.Closet.Id, "CTL-1");
        // Worked case: there are two assignments from the reader to the controller, with the
        // reader port locked and the output port not. Clearing the closet keeps the locked one and
        // moves the unlocked one to Removed.
        var locked = j.D.Assign(j.Reader, ctl, PortTypes.Reader.Key, 1, locked: true);
        var loose = j.D.Assign(j.Reader, ctl, PortTypes.Output.Key, 1);
        j.D.ClearUnlockedAssignments(j.Closet.Id);
        Assert.Equal([locked], j.D.Assignments);
        Assert.Equal([loose], j.D.Removed);
    }

    [Fact]
    public void Sold_reimport_adds_changes_and_removes_lines()
    {
        var j = new SmallJob();
        var keep = new SoldItem { LineKey = "1", Quantity = 1 };
        var gone = new SoldItem { LineKey = "2", Quantity = 1 };
        j.D.SoldItems.AddRange([keep, gone]);
        SoldLine Line(string key, decimal qty) => new(key, "", "", "", "P-" + key, "", "", qty, "", "", "", "");
        var plan = SoldItemSyncPlan.Plan(j.D.SoldItems, [Line("1", 3), Line("3", 1)]);

        j.D.ApplySold(plan, PartIndex.Empty, "amy");

        Assert.Equal(["1", "3"], j.D.SoldItems.Select(s => s.LineKey));
        Assert.Equal(3, keep.Quantity);
        Assert.Equal([gone], j.D.Removed);
    }
}

public class FieldChangeApprovalTests
{
    [Fact]
    public void Approving_makes_the_edits_and_logs_each_one()
    {
        var j = new SmallJob();
        var fc = j.D.AddFieldChange("amy");
        // The three edits are a new tag for the camera, a quantity that is not a number, and
        // removal of the reader.
        fc.Edits.Add(new FieldEdit { Kind = FieldEditKind.Tag, TargetId = j.Camera.Id, Value = "C-9" });
        fc.Edits.Add(new FieldEdit { Kind = FieldEditKind.Quantity, TargetId = j.Reader.Id, Value = "two" });
        fc.Edits.Add(new FieldEdit { Kind = FieldEditKind.Remove, TargetId = j.Reader.Id });

        // Approval applies the edits in order and logs one entry per edit, failures included. The
        // bad quantity leaves a message at log[1], while the other two edits still apply.
        var log = j.D.ApproveFieldChange(fc, PartIndex.Empty, "bob", "ok");

        Assert.Equal("C-9", j.Camera.Tag);
        Assert.Contains("isn't a quantity", log[1]);
        Assert.Contains(j.Reader, j.D.Removed);
        Assert.Equal(3, fc.AppliedLog.Count);
        Assert.Equal((FieldChangeStatus.Approved, "bob"), (fc.Status, fc.ReviewedBy));
    }

    [Fact]
    public void Rejecting_changes_nothing_in_the_design()
    {
        var j = new SmallJob();
        var fc = j.D.AddFieldChange("amy");
        fc.Edits.Add(new FieldEdit { Kind = FieldEditKind.Remove, TargetId = j.Camera.Id });
        // Rejecting records only the status and note; the remove edit is never applied.
        j.D.RejectFieldChange(fc, "bob", "not needed");
        Assert.Contains(j.Camera, j.D.Devices);
        Assert.Equal((FieldChangeStatus.Rejected, "not needed"), (fc.Status, fc.ReviewNote));
    }
}

public class RackTests
{
    /// <summary>
    /// Builds an empty design holding one rack of the given height, plus an empty part index, for
    /// the rack tests.
    /// </summary>
    private static (JobDesign D, Device Rack, PartIndex Parts) Rack(int size)
    {
        var d = new JobDesign(new Job(), new(), new(), new());
        var rack = d.AddEquipment(ComponentTypes.Rack.Key);
        rack.RackHeight = size;
        return (d, rack, PartIndex.Empty);
    }

    [Fact]
    public void Height_falls_back_to_the_part_then_one_unit()
    {
        var part = new Part { Engineering = new PartEngineering { RackUnits = 2 } };
        var parts = new PartIndex([part]);
        // Height comes from the device's own RackHeight first, then the part's RackUnits, then 1;
        // a rack with neither reports a size of 42 units.
        Assert.Equal(2, JobDesign.RackHeightOf(new Device { PartId = part.Id }, parts));
        Assert.Equal(4, JobDesign.RackHeightOf(new Device { PartId = part.Id, RackHeight = 4 }, parts));
        Assert.Equal(1, JobDesign.RackHeightOf(new Device(), parts));
        Assert.Equal(42, JobDesign.RackSizeOf(new Device(), parts));
    }

    [Fact]
    public void Next_free_unit_skips_taken_units_and_is_null_when_full()
    {
        var (d, rack, parts) = Rack(6);
        // In a 6-unit rack, the switch fills units 1 and 2 and the server fills unit 4, leaving 3,
        // 5 and 6 free.
        var a = d.AddEquipment(ComponentTypes.Switch.Key); a.EnclosureId = rack.Id; a.RackUnit = 1; a.RackHeight = 2;
        var b = d.AddEquipment(ComponentTypes.Server.Key); b.EnclosureId = rack.Id; b.RackUnit = 4; b.RackHeight = 1;

        // Height 1 fits at 3. Height 2 skips 3 because 4 is taken and lands at 5 (units 5–6).
        // Height 3 finds no three free units in a row.
        Assert.Equal(3, d.NextFreeRackUnit(rack, 1, parts, null));
        Assert.Equal(5, d.NextFreeRackUnit(rack, 2, parts, null));
        Assert.Null(d.NextFreeRackUnit(rack, 3, parts, null));
        // Passing the switch as the device being placed frees its units 1–2, so height 2 fits at
        // 1.
        Assert.Equal(1, d.NextFreeRackUnit(rack, 2, parts, a));   // its own space counts as free
        // InRack lists the devices whose EnclosureId is the rack.
        Assert.Equal([a, b], d.InRack(rack));
    }
}
