/*
 * Round-trips a door schedule through the door-list CSV code. The test builds a job design in
 * memory with one door, exports it, and appends hand-written rows. It then plans an import against
 * the same design and applies it. The plan is checked before anything changes and the job
 * afterward, so Plan comes first and Apply works from the plan it returns. The two part callbacks
 * map in opposite directions: Export turns a part id into part-number text, and Plan turns that
 * text back into an id.
 */
using Headend.Core.Jobs;
using Headend.Integrations.DoorList;
using Xunit;

namespace Headend.Tests.Integrations;

public sealed class DoorListCsvTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose deletes it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("headend-doors-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Lays out a CSV row in DoorListCsv.Headers order. A header with no matching cell finds a
    /// default tuple whose Value is null, so it becomes an empty field. A cell whose name is not a
    /// header is dropped. For example, Row(("Door","D3"),("Type","revolving")) fills those two
    /// columns and leaves the rest empty.
    /// </summary>
    private static string Row(params (string Col, string Value)[] cells) =>
        string.Join(",", DoorListCsv.Headers.Select(h => cells.FirstOrDefault(c => c.Col == h).Value ?? ""));

    [Fact]
    public void Exported_list_comes_back_with_new_doors_and_a_bad_row_reported()
    {
        var partId = Guid.NewGuid();
        var job = new JobDesign(new Job { JobNumber = "J-7", Name = "Clinic" }, [], [], []);
        var lobby = job.AddLocation(LocationKind.Room, "101", "Lobby");
        var d1 = job.AddDoor("D1");
        d1.RoomId = lobby.Id;
        d1.DoorType = DoorType.Double;
        job.SetOnDoor(d1, ComponentTypes.Reader.Key, true)!.PartId = partId;
        var dc = job.SetOnDoor(d1, ComponentTypes.DoorContact.Key, true)!;
        dc.Quantity = 2;
        dc.Responsibility = Responsibility.Others;

        var path = Path.Combine(_dir, "doors.csv");
        // Export resolves only partId to a part number; every other id gives null.
        DoorListCsv.Export(path, job, id => id == partId ? "920NTNNEK00000" : null);
        File.AppendAllLines(path, [
            Row(("Door", "D2"), ("Type", "sgl"), ("Room", "Storage 5"), ("Reader", "yes"), ("Lock", "HES 9600")),
            Row(("Door", "D3"), ("Type", "revolving")),
        ]);

        var plan = DoorListCsv.Plan(path, job, text => text == "920NTNNEK00000" ? partId : null);

        // D1 already exists in the job, so it is matched to the same object rather than added, and
        // back holds the values read for it.
        var (door, back) = Assert.Single(plan.UpdatedDoors);
        Assert.Same(d1, door);
        Assert.Equal(DoorType.Double, back.DoorType);
        Assert.Equal("101 Lobby", back.Room);
        Assert.Contains(back.Items, i => i.TypeKey == "reader" && i.PartId == partId);
        Assert.Contains(back.Items, i => i.TypeKey == "dc" && i.Quantity == 2 && i.Responsibility == Responsibility.Others);
        Assert.Equal(["D2", "D3"], plan.NewDoors.Select(d => d.Tag));
        Assert.Equal(["Storage 5"], plan.NewRooms);
        // The Plan resolver matches only the exported part number, so "HES 9600" is reported as
        // unmatched. After Apply it shows up as a lock with no part id and the text kept in Notes.
        Assert.Equal(["HES 9600"], plan.UnmatchedParts);
        // D3 is still listed as a new door; only its unrecognized type is reported and left
        // unchanged.
        Assert.Equal("Line 4: door type \"revolving\" not recognized, left unchanged.", Assert.Single(plan.Problems));

        DoorListCsv.Apply(plan, job);

        var d2 = job.Doors.Single(d => d.Tag == "D2");
        Assert.Equal(DoorType.Single, d2.DoorType);
        Assert.Equal("Storage 5", job.FindLocation(d2.RoomId)?.Number);
        var lockDev = job.FindOnDoor(d2, ComponentTypes.Lock.Key)!;
        Assert.Null(lockDev.PartId);
        Assert.Equal("Part from import: HES 9600", lockDev.Notes);
        // D1 keeps exactly its reader and door contact after the round trip.
        Assert.Equal(2, job.DevicesOn(d1).Count());
        Assert.Equal(partId, job.FindOnDoor(d1, ComponentTypes.Reader.Key)!.PartId);

        // A sheet without some component columns leaves those components on the door, and a
        // quantity written with a star still reads as the quantity.
        File.WriteAllLines(path, ["Door,Reader", "D1,2 * EA"]);
        DoorListCsv.Apply(DoorListCsv.Plan(path, job, _ => null), job);
        Assert.Equal(2, job.DevicesOn(d1).Count());
        Assert.Equal(2, job.FindOnDoor(d1, ComponentTypes.Reader.Key)!.Quantity);
    }
}
