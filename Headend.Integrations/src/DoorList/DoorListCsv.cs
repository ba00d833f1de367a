using System.Text.RegularExpressions;
using Headend.Core.Jobs;
using Headend.Integrations.Csv;

namespace Headend.Integrations.DoorList;

/// <summary>
/// The rolled-up door list as the spreadsheet people actually keep it: one row
/// per door, one column per component type, and in each of those columns either
/// how many (#), a part number, or yes/X. Import goes the other way, so the list
/// can arrive from the Excel file they already maintain instead of being typed in
/// twice. <para>
/// Matched against the job by the door number, which is the thing that does not go
/// stale in week 2 of the project.</para>
/// </summary>
public static partial class DoorListCsv
{
    // Fixed columns sit first - the component columns are too wide to read on a screen but fine in a
    // spreadsheet, and the fixed columns are what tell you whose door you are looking at.
    private static readonly string[] FixedCols = { "Door", "Description", "Type", "Room", "Closet", "Detail", "Notes" };

    public const string DoorCol = "Door";
    public const string DescCol = "Description";
    public const string TypeCol = "Type";
    public const string RoomCol = "Room";
    public const string ClosetCol = "Closet";
    public const string DetailCol = "Detail";
    public const string NotesCol = "Notes";

    /// <summary>
    /// The header uses the short labels. Plan also accepts the long labels, so sheets written from
    /// either column set can be read back.
    /// </summary>
    public static IReadOnlyList<string> Headers => [.. FixedCols, .. ComponentTypes.ForDoors.Select(t => t.ShortLabel)];

    public static void Export(string path, JobDesign job, Func<Guid, string?> partNumberOf)
    {
        List<IReadOnlyList<string>> rows = [Headers];
        foreach (Door d in job.Doors.OrderBy(d => d.SortOrder))
        {
            List<string> row = [d.Tag, d.Description, d.DoorType.ToString(),
                job.FindLocation(d.RoomId)?.Label ?? "", job.FindLocation(d.ClosetId)?.Label ?? "", d.Detail, d.Notes];
            foreach (ComponentType t in ComponentTypes.ForDoors)
            {
                Device? dev = job.FindOnDoor(d, t.Key);
                row.Add(dev is null ? "" : CellFor(dev, partNumberOf));
            }
            rows.Add(row);
        }
        CsvWriter.Write(path, rows);
    }

    /// <summary>
    /// A blank door list with the right columns - what goes out before the door
    /// counts exist, and what purchasing fills in while the job is still being
    /// designed. The file they return is importable as-is.
    /// </summary>
    public static void ExportTemplate(string path) => CsvWriter.Write(path, [Headers]);

    /// <summary>What goes in one component column, written the way it is spoken: how many, which part, who owns it.</summary>
    private static string CellFor(Device dev, Func<Guid, string?> partNumberOf)
    {
        string what = (dev.PartId is { } id ? partNumberOf(id) : null) ?? "X";
        // This is the reverse of ParseCell. "X" stands for a device with no part, and "By Others"
        // or "Existing" is added after any part number, so exported cells import back with the
        // same owner.
        if (dev.Responsibility == Responsibility.Others) what = what == "X" ? "By Others" : what + " By Others";
        if (dev.Responsibility == Responsibility.Existing) what = what == "X" ? "Existing" : what + " Existing";
        // A quantity of 1 is written without a prefix. A quantity of 3 with part 2580C owned by
        // others gives "3x 2580C By Others".
        return dev.Quantity > 1 ? $"{dev.Quantity}x {what}" : what;
    }

    /// <summary>
    /// Read, judge, change - in that order. The file is read completely before any
    /// door is created, and nothing here touches the job; <see cref="Apply"/> does that.
    /// </summary>
    public static ImportPlan Plan(string path, JobDesign job, Func<string, Guid?> findPart)
        => Plan(CsvTable.Load(path), job, findPart);

    public static ImportPlan Plan(CsvTable table, JobDesign job, Func<string, Guid?> findPart)
    {
        if (!table.HasColumn(DoorCol))
            throw new InvalidDataException("The door list needs a \"Door\" column with the door number.");
        ImportPlan plan = new();
        HashSet<string> tags = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> unmatched = new(StringComparer.OrdinalIgnoreCase);
        // First sighting wins the spelling of a new location.
        HashSet<string> newRooms = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> newClosets = new(StringComparer.OrdinalIgnoreCase);

        foreach (CsvRow row in table.Rows)
        {
            string tag = row[DoorCol];
            if (tag.Length == 0) { plan.Problems.Add($"Line {row.Line}: no door number, skipped."); continue; }
            // Door numbers are compared without regard to case, both here and when matching
            // against the job. Rows "a1" and "A1" are therefore the same door, and the second one
            // is skipped.
            if (!tags.Add(tag)) { plan.Problems.Add($"Line {row.Line}: door {tag} is listed twice, skipped."); continue; }

            DoorType? type = null;
            string typeText = row[TypeCol];
            if (typeText.Length > 0)
            {
                if (TryParseDoorType(typeText, out DoorType parsed)) type = parsed;
                else plan.Problems.Add($"Line {row.Line}: door type \"{typeText}\" not recognized, left unchanged.");
            }

            List<ImportedItem> items = [];
            foreach (ComponentType t in ComponentTypes.ForDoors)
            {
                // Either spelling of the column, because the short label is what goes on a drawing tag
                // and the long one is what goes in a sentence to the hardware supplier. Re-imported
                // sheets come back in whichever version of the column set they were exported from.
                if (!table.HasColumn(t.ShortLabel) && !table.HasColumn(t.Label))
                {
                    // A component column the sheet does not have leaves that component on the door as it is.
                    Device? kept = job.Doors.FirstOrDefault(d => d.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) is { } known
                        ? job.FindOnDoor(known, t.Key) : null;
                    if (kept is not null) items.Add(new ImportedItem(t.Key, kept.Quantity, kept.Responsibility, "", kept.PartId));
                    continue;
                }
                string cell = table.HasColumn(t.ShortLabel) ? row[t.ShortLabel]
                    : table.HasColumn(t.Label) ? row[t.Label] : "";
                ImportedItem? item = ParseCell(t.Key, cell, findPart);
                if (item is null) continue;
                // The part text is only listed as unmatched when the cell named a part and the
                // lookup found nothing. A bare yes or an owner phrase adds nothing to this list.
                if (item.PartText.Length > 0 && item.PartId is null) unmatched.Add(item.PartText);
                items.Add(item);
            }

            string room = row[RoomCol], closet = row[ClosetCol];
            // The room text is only compared against the job, not against other rows. newRooms
            // folds case, so "Lobby" and "lobby" become one new room, spelled the way it first
            // appeared.
            if (room.Length > 0 && FindByText(job, room, false) is null) newRooms.Add(room);
            if (closet.Length > 0 && FindByText(job, closet, true) is null) newClosets.Add(closet);

            ImportedDoor imported = new(row.Line, tag, row[DescCol], type, room, closet, row[DetailCol], row[NotesCol], items);
            // A door that matches an existing one keeps its own object. Apply changes it in place,
            // without adding a new door.
            Door? existing = job.Doors.FirstOrDefault(d => d.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
            if (existing is null) plan.NewDoors.Add(imported);
            else plan.UpdatedDoors.Add((existing, imported));
        }
        plan.NewRooms.AddRange(newRooms.Order());
        plan.NewClosets.AddRange(newClosets.Order());
        plan.UnmatchedParts.AddRange(unmatched.Order());
        return plan;
    }

    public static void Apply(ImportPlan plan, JobDesign job)
    {
        foreach (string room in plan.NewRooms)
            job.AddLocation(LocationKind.Room, room);
        foreach (string closet in plan.NewClosets)
        {
            // A closet for grouping only: inside a room but not one you count, and tied to nothing,
            // because nothing on this import came from a control-room drawing.
            if (FindByText(job, closet, true) is null) job.AddLocation(LocationKind.Room, closet, "", null, true);
        }

        foreach (ImportedDoor imported in plan.NewDoors)
            Fill(job, job.AddDoor(imported.Tag), imported);
        foreach ((Door door, ImportedDoor imported) in plan.UpdatedDoors)
            Fill(job, door, imported);
    }

    private static void Fill(JobDesign job, Door door, ImportedDoor src)
    {
        if (src.Description.Length > 0) door.Description = src.Description;
        if (src.DoorType is { } t) door.DoorType = t;
        if (src.Detail.Length > 0) door.Detail = src.Detail;
        if (src.Notes.Length > 0) door.Notes = src.Notes;
        // An existing room or closet is never cleared by a blank cell. A room that is not found
        // clears the door's room, but Apply adds every new room before it fills any door.
        if (src.Room.Length > 0) door.RoomId = FindByText(job, src.Room, false)?.Id;
        if (src.Closet.Length > 0)
        {
            Location? closet = FindByText(job, src.Closet, true);
            // When a closet name matches an ordinary room, that room is marked as a closet, so the
            // sheet can promote a room it names in the Closet column.
            if (closet is not null) { closet.IsCloset = true; door.ClosetId = closet.Id; }
        }

        // The list is the truth for a door that is in it: a component not on the row is gone, because
        // keeping it silently is how a job comes home as "N-85 plus one extra mag lock".
        HashSet<string> wanted = src.Items.Select(i => i.TypeKey).ToHashSet();
        // ToList is called before any device is removed, so that removing does not change the
        // sequence still being enumerated.
        foreach (Device stale in job.DevicesOn(door).Where(d => !wanted.Contains(d.TypeKey)).ToList())
            job.RemoveDevice(stale);

        foreach (ImportedItem item in src.Items)
        {
            // This runs after the stale devices are removed, so each component type on the row is
            // left with its device, and quantity and owner are overwritten every time. A part is
            // only overwritten when it was matched, so an unmatched part number never clears a
            // known part.
            Device dev = job.SetOnDoor(door, item.TypeKey, true);
            dev.Quantity = item.Quantity;
            dev.Responsibility = item.Responsibility;
            if (item.PartId is not null) dev.PartId = item.PartId;
            // An unmatched part number is kept where you can see it - in the notes, under that component's
            // own notes - rather than dropped because the product library does not know it yet. The
            // library grows from the jobs, and the job has to survive the library being behind.
            if (item.PartText.Length > 0 && item.PartId is null && dev.Notes.Length == 0)
                dev.Notes = $"Part from import: {item.PartText}";
        }
    }

    /// <summary>A room by number, then by name - the list is as likely to say "South Entry" as the number on the plan.</summary>
    private static Location? FindByText(JobDesign job, string text, bool closet) =>
        (closet ? job.Locations.FirstOrDefault(l => l.IsCloset && Match(l, text)) : null)
        ?? job.Locations.FirstOrDefault(l => Match(l, text));

    private static bool Match(Location l, string text) =>
        l.Number.Equals(text, StringComparison.OrdinalIgnoreCase)
        || l.Name.Equals(text, StringComparison.OrdinalIgnoreCase)
        || l.Label.Equals(text, StringComparison.OrdinalIgnoreCase);

    // The quantities people actually type down: "2", "2x", "2 ea", "2 * EA", "Qty 2", "(qty 2)", "2:".
    [GeneratedRegex(@"^\s*\(?\s*(?:qty\s*)?(\d+)\s*\)?\s*\*?\s*(?:x|ea|pcs)?\s*[:\-]?\s*", RegexOptions.IgnoreCase)]
    private static partial Regex QtyPrefix();

    [GeneratedRegex(@"\(?\s*(by\s+others|supplied\s+by\s+others|others|existing|by\s+seltarel|by\s+us)\s*\)?", RegexOptions.IgnoreCase)]
    private static partial Regex RespWords();

    private static readonly HashSet<string> YesWords = new(StringComparer.OrdinalIgnoreCase)
        { "x", "y", "yes", "1", "true", "✓", "✔" };

    private static readonly HashSet<string> NoWords = new(StringComparer.OrdinalIgnoreCase)
        { "", "n", "no", "0", "false", "-", "na", "n/a", "none" };

    public sealed record ImportedItem(string TypeKey, int Quantity, Responsibility Responsibility, string PartText, Guid? PartId);

    public sealed record ImportedDoor(int Line, string Tag, string Description, DoorType? DoorType,
        string Room, string Closet, string Detail, string Notes, List<ImportedItem> Items);

    public sealed class ImportPlan
    {
        public List<ImportedDoor> NewDoors { get; } = [];
        public List<(Door Door, ImportedDoor Imported)> UpdatedDoors { get; } = [];
        public List<string> NewRooms { get; } = [];
        public List<string> NewClosets { get; } = [];
        public List<string> UnmatchedParts { get; } = [];
        public List<string> Problems { get; } = [];
    }

    /// <summary>One door's cell in one component column: quantity, owner and part.</summary>
    public static ImportedItem? ParseCell(string typeKey, string cell, Func<string, Guid?> findPart)
    {
        string text = cell.Trim();
        // A cell that is blank, or that holds a word such as "n/a", means the component is absent
        // rather than present in zero quantity.
        if (NoWords.Contains(text)) return null;

        int qty = 1;
        Match q = QtyPrefix().Match(text);
        // Only strip the leading number when it is marked as a quantity by an x, a bracket or
        // "qty", or when it is the whole cell. Without that check, "2 580C" would lose its leading
        // 2, and a bare "5" would still read as five. Counts of 1000 and up are left in the part
        // text.
        if (q.Success && q.Length > 0 && int.TryParse(q.Groups[1].Value, out int n) && n is > 0 and < 1000
            && (q.Value.Contains('x', StringComparison.OrdinalIgnoreCase) || q.Value.Contains('(') || q.Value.Contains('*') || text.Length == q.Length
                || q.Value.Contains("qty", StringComparison.OrdinalIgnoreCase)))
        {
            // Only when it is clearly a quantity: a part number may start with a digit, and "2580C" typed
            // as "2 580C" would otherwise lose its number.
            qty = n;
            text = text[q.Length..].Trim();
        }

        Responsibility resp = Responsibility.Us;
        Match r = RespWords().Match(text);
        if (r.Success)
        {
            string w = r.Groups[1].Value.ToLowerInvariant();
            // The match is tested for "other" first, so "supplied by others" and "by others" both
            // give Others. Any other phrase the regex accepts, apart from "existing", counts as
            // ours.
            resp = w.Contains("other") ? Responsibility.Others : w.Contains("exist") ? Responsibility.Existing : Responsibility.Us;
            // Every owner phrase is removed from the cell, not only the first match, along with
            // any dash, comma or colon left around it. "2x 2580C - By Others" ends as part
            // "2580C", quantity 2, owned by others.
            text = RespWords().Replace(text, "").Trim().Trim('-', ',', ':').Trim();
        }

        // A cell that is left empty once the quantity and owner are removed still means the
        // component is there. "By Others" alone gives one device, owned by others, with no part
        // named.
        if (YesWords.Contains(text) || text.Length == 0)
            return new ImportedItem(typeKey, qty, resp, "", null);        // just "yes" - no part named

        return new ImportedItem(typeKey, qty, resp, text, findPart(text));
    }

    /// <summary>
    /// The type words as people write them in a spreadsheet, where the drawing
    /// shows just "S" or "D" or "RU".
    /// </summary>
    private static bool TryParseDoorType(string text, out DoorType type)
    {
        // Spaces and dashes are removed first, so "roll-up" and "roll up" both become "rollup".
        string word = text.Replace(" ", "").Replace("-", "").ToLowerInvariant();
        type = word switch
        {
            "single" or "sgl" or "s" => DoorType.Single,
            "double" or "dbl" or "pair" or "d" => DoorType.Double,
            "rollup" or "ohd" or "overhead" => DoorType.RollUp,
            "gate" => DoorType.Gate,
            "turnstile" => DoorType.Turnstile,
            "elevator" => DoorType.Elevator,
            "other" => DoorType.Other,
            _ => (DoorType)(-1),
        };
        // Any word that is not recognized maps to -1, which fails this check, so the enum itself
        // never needs a value for "unknown".
        return (int)type >= 0;
    }
}
