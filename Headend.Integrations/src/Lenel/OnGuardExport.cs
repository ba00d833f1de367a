using Headend.Core.Common;
using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Integrations.Csv;

namespace Headend.Integrations.Lenel;

/// <summary>
/// Writes the access control model as spreadsheets for entering the hardware in Lenel OnGuard's
/// System Administration: one file per area (access panels, downstream boards, readers, alarm inputs,
/// alarm outputs, cameras), plus a read-me with the order to enter them and anything to sort out first.
///
/// The wiring the tech already did is what each point's ADDRESS comes from — the board a device is on, and
/// the port it's plugged into.
/// </summary>
public static class OnGuardExport
{
    /// <param name="folder">Where the spreadsheets go — created if it isn't there.</param>
    public static List<string> Write(JobDesign job, PartIndex parts, string folder)
    {
        // Does nothing if the folder already exists. Files with the same names in it are
        // overwritten.
        Directory.CreateDirectory(folder);

        var result = Build(job, parts);
        var files = new List<string>();

        foreach (var table in result.Tables)
        {
            var path = Path.Combine(folder, table.FileName);
            CsvWriter.Write(path, table.Rows);
            files.Add(path);
        }

        var readme = Path.Combine(folder, "0 Read me.txt");
        var lines = new List<string>
        {
            ("Lenel OnGuard hardware for job " + job.Job.JobNumber + " " + job.Job.Name).Trim(),
            "Made by Headend on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ". "
                + "Built from the design: check it against the field before going live.",
            "",
            "Enter in this order in System Administration:",
            "  1 Access Panels      Access Control > Access Panels (type, IP from the field app if filled in)",
            "  2 Downstream Boards  Reader interfaces / alarm input / output panels under each panel, at the address shown",
            "  3 Readers            Readers, with the door contact, REX and strike points on the same board",
            "  4 Alarm Inputs       Other inputs (tampers, motion, panic...)",
            "  5 Alarm Outputs      Other outputs (sounders, operators...)",
            "  6 Cameras            For OnGuard video / the recorder, with the switch port they're on",
            "",
            $"{result.Tables.Sum(t => t.Rows.Count - 1)} rows in all."
        };

        // Duplicates are removed here, not when notes are added, so the same issue raised twice
        // prints once.
        if (result.Notes.Count > 0)
        {
            lines.Add("");
            lines.Add("To sort out first:");
            lines.AddRange(result.Notes.Distinct().Select(n => "  - " + n));
        }

        File.WriteAllLines(readme, lines);
        // The read-me goes first in the returned list, ahead of the tables in entry order.
        files.Insert(0, readme);

        return files;
    }

    /// <summary>The display name OnGuard will see for a device.</summary>
    private static string Name(Device d, JobDesign job)
    {
        // Prefers the closet the job places the device in, and falls back to the device's own
        // ClosetId when that is null.
        var where = job.FindLocation(job.ClosetOf(d) ?? d.ClosetId);
        var type = d.Tag.Length > 0 ? d.Tag : d.Type.ShortLabel;

        // Room-scoped devices are named by where they are: the location number, or its name when
        // there's no number. Everything else is named by tag and description.
        if (d.Type.Scope == ComponentScope.Room && where is not null)
            return ((where.Number.Length > 0 ? where.Number : where.Name) + " " + type).Trim();

        return d.Description.Length > 0 ? type + " " + d.Description : type;
    }

    private static string DoorName(Door door)
        => door.Description.Length > 0 ? door.Tag + " " + door.Description : "Door " + door.Tag;

    /// <summary>The name for a point, with its door when it goes with one.</summary>
    private static string PointName(JobDesign job, Device dev, Door? door)
        => door is null ? DesignCheck.Name(job, dev) : DoorName(door) + " " + dev.Type.ShortLabel;

    public sealed record Table(string FileName, string Title, List<string[]> Rows);

    public sealed class Result
    {
        public List<Table> Tables { get; } = new();
        public List<string> Notes { get; } = new();
    }

    public static Result Build(JobDesign job, PartIndex parts)
    {
        var result = new Result();

        // ToDictionary throws on a duplicate device id, so the whole export fails rather than
        // picking one.
        var byId = job.Devices.ToDictionary(d => d.Id);

        // Manufacturer and part number together, trimmed so a blank manufacturer leaves no leading
        // space. Gives "" when there's no device or the part isn't in the index.
        string MakerAndPart(Device? d) => d is null ? "" : (parts.Get(d.PartId) is { } p ? (p.Manufacturer + " " + p.PartNumber).Trim() : "");
        // The part number alone.
        string PartNo(Device? d) => d is null ? "" : parts.Get(d.PartId)?.PartNumber ?? "";
        string AtLocation(Guid? id) => job.FindLocation(id)?.Label ?? "";
        string ClosetName(Device d) => AtLocation(d.ClosetId);

        // The panels (controllers).
        var panels = job.Equipment().Where(e => e.TypeKey == ComponentTypes.Controller.Key)
            .OrderBy(ClosetName).ThenBy(e => e.Tag).ToList();

        // The downstream boards: everything else that's a board (not the controller itself).
        var boards = job.Equipment()
            .Where(e => PortNeeds.IsBoard(e, parts) && e.TypeKey != ComponentTypes.Controller.Key)
            .OrderBy(ClosetName).ThenBy(e => e.ParentId).ThenBy(e => e.BusAddress ?? 999).ThenBy(e => e.Tag)
            .ToList();

        // 1 Access Panels.csv
        var panelRows = new List<string[]>
        {
            new[] { "Access Panel Name", "Panel Type (part)", "Manufacturer / Part", "Closet", "IP Address",
                    "Subnet", "Gateway", "MAC Address", "Serial", "Downstream boards", "Notes" }
        };
        foreach (var p in panels)
            panelRows.Add(new[] { Name(p, job), PartNo(p), MakerAndPart(p), ClosetName(p), p.IpAddress, p.Subnet, p.Gateway,
                    p.MacAddress, p.SerialNumber,
                    $"{boards.Count(b => b.ParentId == p.Id)}", p.Notes });
        result.Tables.Add(new("1 Access Panels.csv", "Access panels", panelRows));

        // 2 Downstream Boards.csv
        var boardRows = new List<string[]>
        {
            new[] { "Board Name", "OnGuard Type", "Part", "Manufacturer / Part", "Access Panel", "Address",
                    "Closet", "Readers", "Inputs", "Outputs" }
        };
        foreach (var b in boards)
        {
            var cap = PortNeeds.Capacity(b, parts);
            // What OnGuard calls them: a board with reader ports is a reader interface, otherwise it's an
            // output or input panel by whichever it has more of.
            string onGuardType;

            // Any reader port makes it a reader interface, whatever inputs and outputs it also
            // has. A tie between outputs and inputs, including zero of each, counts as an input
            // panel.
            if (cap.GetValueOrDefault(PortTypes.Reader.Key) > 0)
                onGuardType = "Reader Interface";
            else if (cap.GetValueOrDefault(PortTypes.Output.Key) > cap.GetValueOrDefault(PortTypes.Input.Key))
                onGuardType = "Alarm Output Panel";
            else
                onGuardType = "Alarm Input Panel";

            var parent = ParentName(b);
            if (parent.Length == 0)
                result.Notes.Add(b.Tag + " isn't connected to a controller (set its controller on the Closets tab).");
            if (b.BusAddress is null)
                result.Notes.Add(b.Tag + " has no bus address.");

            boardRows.Add(new[] { Name(b, job), onGuardType, PartNo(b), MakerAndPart(b), parent, b.BusAddress?.ToString() ?? "",
                ClosetName(b), $"{cap.GetValueOrDefault(PortTypes.Reader.Key)}",
                $"{cap.GetValueOrDefault(PortTypes.Input.Key)}", $"{cap.GetValueOrDefault(PortTypes.Output.Key)}" });
        }
        result.Tables.Add(new("2 Downstream Boards.csv", "Reader interfaces and alarm panels", boardRows));

        // 3 Readers.csv — one row per reader/keypad. Its board, the door's contact, REX and strike points go with it.
        var readerRows = new List<string[]>
        {
            new[] { "Reader Name", "Door", "Access Panel", "Reader Interface", "Reader Number", "Reader Part",
                    "Door Contact", "REX", "Strike / Lock Output", "Closet", "Notes" }
        };
        // Ids of devices already shown on a reader row. The alarm pass uses this to avoid listing
        // them twice.
        var resolved = new HashSet<Guid>();

        foreach (var door in job.Doors.OrderBy(d => d.SortOrder))
        {
            var onDoor = job.DevicesOn(door).ToList();
            var contact = onDoor.FirstOrDefault(d => d.TypeKey == ComponentTypes.DoorContact.Key);
            var rex     = onDoor.FirstOrDefault(d => d.TypeKey == ComponentTypes.Rex.Key);
            var strike  = onDoor.FirstOrDefault(d => d.TypeKey is "lock" or "exit");
            // The strike when it's on an output port; otherwise whatever on the door is.
            var strikeAt = strike is not null && At(strike, PortTypes.Output.Key) is not null
                ? strike
                : onDoor.FirstOrDefault(d => At(d, PortTypes.Output.Key) is not null);

            var readers = onDoor.Where(d => d.TypeKey is "reader" or "keypad").ToList();
            var n = 0;
            foreach (var r in readers)
            {
                n++;
                var at = At(r, PortTypes.Reader.Key);
                if (at is null) result.Notes.Add($"Door {door.Tag} {r.Type.ShortLabel} isn't on a reader port.");

                readerRows.Add(new[]
                {
                    readers.Count <= 1 ? DoorName(door) : DoorName(door) + (n == 1 ? " In" : n == 2 ? " Out" : $" Reader {n}"),
                    "Door " + door.Tag,
                    at is null ? "" : ParentName(at.Value.board), at is null ? "" : Name(at.Value.board, job), at is null ? "" : $"{at.Value.port}",
                    MakerAndPart(r),
                    Point(contact is null ? null : At(contact, PortTypes.Input.Key), "Input"),
                    Point(rex is null ? null : At(rex, PortTypes.Input.Key), "Input"),
                    Point(strikeAt is null ? null : At(strikeAt, PortTypes.Output.Key), "Output"),
                    AtLocation(door.ClosetId), door.Notes
                });
                resolved.Add(r.Id);
            }

            // The door's contact, REX and strike are covered by its reader rows.
            if (readers.Count > 0)
            {
                if (contact is not null) resolved.Add(contact.Id);
                if (rex is not null) resolved.Add(rex.Id);
                // Mark strikeAt, not strike. The strike column shows strikeAt, and the strike
                // itself still lists as an output when it isn't on an output port.
                if (strikeAt is not null) resolved.Add(strikeAt.Id);
            }
        }
        result.Tables.Add(new("3 Readers.csv", "Readers", readerRows));

        // 4 Alarm Inputs.csv and 5 Alarm Outputs.csv — everything not used by the readers above.
        var inputRows = new List<string[]> {
            new[] { "Alarm Input Name", "Access Panel", "Board", "Input Number", "Device", "Part", "Door", "Closet" } };
        var outputRows = new List<string[]> {
            new[] { "Alarm Output Name", "Access Panel", "Board", "Output Number", "Device", "Part", "Door", "Closet" } };

        foreach (var a in job.Assignments.Where(a => a.PortTypeKey is "input" or "output")
            .OrderBy(a => byId.GetValueOrDefault(a.BoardId)?.Tag).ThenBy(a => a.PortNumber))
        {
            // Assignments that point at a device or board missing from the job are dropped without
            // a note.
            if (!byId.TryGetValue(a.DeviceId, out var dev) || !byId.TryGetValue(a.BoardId, out var board)) continue;
            // Devices marked in the reader pass are candidates for skipping. A device with no
            // reader on its door was never marked, so it always gets an alarm row.
            if (resolved.Contains(dev.Id))
            {
                var readerPoint = At(dev, a.PortTypeKey);
                // Only the point the reader row actually shows (this device's lowest port of this
                // type) is skipped. Any other port the same device is wired to still gets its own
                // alarm row, so a contact landed on two inputs shows up once here.
                if (readerPoint is not null && readerPoint.Value.board.Id == board.Id && readerPoint.Value.port == a.PortNumber) continue;
            }

            var doorId = dev.DoorId;
            var door = doorId is null ? null : job.Doors.FirstOrDefault(d => d.Id == doorId);
            string[] row = { PointName(job, dev, door), ParentName(board), Name(board, job), $"{a.PortNumber}",
                dev.Type.Label, MakerAndPart(dev), door is null ? "" : "Door " + door.Tag, ClosetName(board) };
            (a.PortTypeKey == "input" ? inputRows : outputRows).Add(row);
        }
        result.Tables.Add(new("4 Alarm Inputs.csv",  "Alarm inputs",  inputRows));
        result.Tables.Add(new("5 Alarm Outputs.csv", "Alarm outputs", outputRows));

        // 6 Cameras.csv — what OnGuard Video needs, and/or what the network side gives the VMS.
        var cameraRows = new List<string[]>
        {
            new[] { "Camera Name", "Part", "Manufacturer / Part", "IP Address", "Subnet", "Gateway",
                    "MAC Address", "Switch", "Switch Port", "Closet", "Location" }
        };
        var cameras = job.Devices.Where(d => d.TypeKey == ComponentTypes.Camera.Key).OrderBy(d => d.Tag, StringComparer.OrdinalIgnoreCase);
        foreach (var cam in cameras)
        {
            // The switch port it's on.
            var onSwitch = At(cam, PortTypes.Poe.Key);

            cameraRows.Add(new[] { Name(cam, job), PartNo(cam), MakerAndPart(cam), cam.IpAddress, cam.Subnet, cam.Gateway, cam.MacAddress,
                onSwitch?.board.Tag ?? "", onSwitch is null ? "" : $"{onSwitch.Value.port}",
                AtLocation(job.ClosetOf(cam)), job.PathOf(job.RoomOf(cam)) });
        }
        result.Tables.Add(new("6 Cameras.csv", "Cameras", cameraRows));

        return result;

        // The panel a board is under; a panel is its own.
        string ParentName(Device board)
        {
            // A controller is its own panel. Every other board shows its parent's name, or "" when
            // the parent isn't set or isn't in the job. Board rows turn that "" into a note.
            if (board.TypeKey == ComponentTypes.Controller.Key)
                return Name(board, job);

            return board.ParentId is { } pid && byId.TryGetValue(pid, out var parent) ? Name(parent, job) : "";
        }

        // The board and port a device is on for a port type, the lowest port first.
        (Device board, int port)? At(Device d, string type)
            => job.AssignmentsOf(d).Where(a => a.PortTypeKey == type).OrderBy(a => a.PortNumber)
                .Select(a => byId.TryGetValue(a.BoardId, out var b) ? (board: b, port: a.PortNumber) : ((Device, int)?)null)
                .FirstOrDefault(x => x is not null);

        // A point as board name, word and port, e.g. "B7 Input 1".
        string Point((Device board, int port)? at, string word) => at is null ? "" : $"{Name(at.Value.board, job)} {word} {at.Value.port}";
    }
}
