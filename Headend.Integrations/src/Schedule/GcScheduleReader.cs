/*
 * Turns a schedule file into a flat list of GcActivity rows, each built from an id, name, start,
 * finish, milestone flag and group name. Read picks a parser by file extension. .xer text is split
 * into tab-separated tables. XML is read as either a Task-based or an Activity-based layout. .csv
 * and .xlsx files are both reduced to plain string rows that ReadTable scans for recognizable
 * headers. All paths pass date text through Date, which is why the spreadsheet reader writes date
 * cells in a format Date accepts.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Headend.Core.Scheduling;
using Headend.Integrations.Csv;

namespace Headend.Integrations.Schedule;

/// <summary>
/// Reads schedule files into GcActivity rows. Handles the MS Project XML that
/// Project and Primavera both export natively, P6 .xer, and plain row tables
/// (Excel/CSV) whose columns are found by their header names.
///
/// The native XML export exists because Headend can't open .mpp.
/// </summary>
public static class GcScheduleReader
{
    public static List<GcActivity> Read(string path)
    {
        // The extension match ignores case, so ".XER" and ".xer" go the same way. Any extension
        // not listed, including none, reaches the last arm and throws.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".xer" => ReadXer(File.ReadAllText(path, System.Text.Encoding.Latin1)),
            ".xml" => ReadXml(XDocument.Load(path)),
            ".csv" => ReadTable(CsvToRows(CsvTable.Load(path))),
            ".xlsx" => ReadTable(XlsxRows(path)),
            ".mpp" => throw new InvalidDataException("Headend can't open .mpp files directly. In MS Project use File › Save As › XML (or Excel), then import that."),
            ".xls" => throw new InvalidDataException("Old .xls files aren't supported. Save it as .xlsx or .csv and import that."),
            _ => throw new InvalidDataException("Pick an MS Project XML, P6 .xer, P6 XML, Excel (.xlsx) or CSV file.")
        };
    }

    // ---- MS Project XML ----

    public static List<GcActivity> ReadXml(XDocument doc)
    {
        // A document with no root element is reported as empty here rather than failing later on a
        // null.
        var root = doc.Root ?? throw new InvalidDataException("The file is empty.");
        var acts = new List<GcActivity>();
        // The Task-based layout is tried first, so a Project-rooted file that also contains
        // Activity elements is read only as tasks.
        if (root.Name.LocalName == "Project" && root.Descendants().Any(e => e.Name.LocalName == "Task"))
        {
            // Each activity's group is the nearest summary task above it in the
            // flat OutlineLevel list. Tasks that are parents themselves are skipped.
            var group = new Dictionary<int, string>();
            // group maps an outline level to the most recent summary name seen at that level. It
            // is rebuilt as tasks are read in document order, so the order of Task elements
            // matters.
            foreach (var t in root.Descendants().Where(e => e.Name.LocalName == "Task"))
            {
                var name = Child(t, "Name");
                if (name.Length == 0 || Child(t, "IsNull") == "1") continue;
                // A missing or non-numeric OutlineLevel parses as 0.
                int.TryParse(Child(t, "OutlineLevel"), out var lvl);
                if (Child(t, "Summary") == "1")
                {
                    // A summary replaces whatever was stored at its level and drops all deeper
                    // levels, so a new branch doesn't inherit the previous branch's groups.
                    // Example: Site at level 1 and Foundations at level 2, followed by a new
                    // level-1 summary Roads, leaves only Roads.
                    group[lvl] = name;
                    foreach (var k in group.Keys.Where(k => k > lvl).ToList()) group.Remove(k);
                    continue;
                }
                // The group is the entry with the highest level below the task's own. With Site at
                // 1 and Foundations at 2, a level-3 task gets Foundations and a level-2 task gets
                // Site. If no shallower summary exists, the group is empty.
                var g = group.Where(x => x.Key < lvl).OrderByDescending(x => x.Key).Select(x => x.Value).FirstOrDefault() ?? "";
                var id = Child(t, "WBS");
                // The id prefers WBS, then ID, then UID, taking the first one that is non-empty.
                id = id.Length > 0 ? id : (Child(t, "ID") is { Length: > 0 } i ? i : Child(t, "UID"));
                var st = Date(Child(t, "Start"));
                var fi = Date(Child(t, "Finish"));
                var ms = Child(t, "Milestone") == "1";
                // A milestone uses its start for both dates, so its Finish value is ignored.
                acts.Add(new GcActivity(id, name, st, ms ? st : fi, ms, g));
            }
            return acts;
        }
        if (root.Descendants().Any(e => e.Name.LocalName == "Activity"))
        {
            // WBS elements are indexed by ObjectId. Elements without an ObjectId are dropped, and
            // duplicate ids keep the first name.
            var wbs = root.Descendants().Where(e => e.Name.LocalName == "WBS")
                .Select(w => (Id: Child(w, "ObjectId"), Name: Child(w, "Name"))).Where(w => w.Id.Length > 0)
                .GroupBy(w => w.Id).ToDictionary(g => g.Key, g => g.First().Name);
            foreach (var a in root.Descendants().Where(e => e.Name.LocalName == "Activity"))
            {
                var name = Child(a, "Name");
                if (name.Length == 0) continue;
                var type = Child(a, "Type");
                var ms = type.Contains("Milestone", StringComparison.OrdinalIgnoreCase);
                // Each date prefers the actual value, then the current one, then the planned one.
                // If all three are empty, Date returns null.
                var st = Date(First(Child(a, "ActualStartDate"), Child(a, "StartDate"), Child(a, "PlannedStartDate")));
                var fi = Date(First(Child(a, "ActualFinishDate"), Child(a, "FinishDate"), Child(a, "PlannedFinishDate")));
                // A milestone whose type mentions Finish is placed on its finish date. It keeps
                // its start when the finish is missing.
                if (ms && type.Contains("Finish", StringComparison.OrdinalIgnoreCase)) st = fi ?? st;
                // The id is Id when present, otherwise ObjectId. An activity whose WBSObjectId
                // matches no WBS element gets an empty group.
                acts.Add(new GcActivity(First(Child(a, "Id"), Child(a, "ObjectId")), name, st, ms ? st : fi, ms,
                    wbs.GetValueOrDefault(Child(a, "WBSObjectId")) ?? ""));
            }
            return acts;
        }
        throw new InvalidDataException("This XML file isn't an MS Project or P6 schedule.");
    }

    // ---- P6 .xer ----

    public static List<GcActivity> ReadXer(string text)
    {
        // Table names ignore case. If a table name appears twice, only the later table's rows are
        // kept.
        var tables = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        List<Dictionary<string, string>>? current = null;
        var cols = Array.Empty<string>();
        // Lines are split on LF and the CR is trimmed afterwards, so both LF and CRLF files parse
        // the same way.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("%T\t", StringComparison.Ordinal))
            {
                current = new List<Dictionary<string, string>>();
                // A %T line starts a new table that the following %R lines append to. %R lines
                // that come before any %T are skipped.
                tables[line[3..].Trim()] = current;
            }
            else if (line.StartsWith("%F\t", StringComparison.Ordinal)) cols = line[3..].Split('\t');
            else if (line.StartsWith("%R\t", StringComparison.Ordinal) && current != null)
            {
                var vals = line[3..].Split('\t');
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Values pair with columns by position from the latest %F line. Missing trailing
                // values become empty strings, and extra values are dropped.
                for (int i = 0; i < cols.Length; i++) row[cols[i]] = i < vals.Length ? vals[i].Trim() : "";
                current.Add(row);
            }
        }
        if (!tables.TryGetValue("TASK", out var tasks))
            throw new InvalidDataException("This .xer file has no activities (TASK table).");
        // PROJWBS maps wbs_id to wbs_name, with the first row winning on duplicates. Without that
        // table, every group is empty.
        var wbs = tables.TryGetValue("PROJWBS", out var w) ? w.GroupBy(x => x.GetValueOrDefault("wbs_id") ?? "")
            .ToDictionary(g => g.Key, g => g.First().GetValueOrDefault("wbs_name") ?? "") : new();
        var acts = new List<GcActivity>();
        foreach (var t in tasks)
        {
            string v(string k) => t.GetValueOrDefault(k) ?? "";
            var name = v("task_name");
            // WBS summary tasks and level-of-effort tasks are skipped, along with unnamed ones.
            if (name.Length == 0 || v("task_type") is "TT_WBS" or "TT_LOE") continue;
            var type = v("task_type");
            var ms = type is "TT_Mile" or "TT_FinMile";
            // Dates prefer actual, then remaining, then early, then target values.
            var st = Date(First(v("act_start_date"), v("restart_date"), v("early_start_date"), v("target_start_date")));
            var fi = Date(First(v("act_end_date"), v("reend_date"), v("early_end_date"), v("target_end_date")));
            // Finish milestones take their finish date, as in the XML path.
            if (type == "TT_FinMile") st = fi ?? st;
            acts.Add(new GcActivity(First(v("task_code"), v("task_id")), name, st, ms ? st : fi, ms,
                wbs.GetValueOrDefault(v("wbs_id")) ?? ""));
        }
        return acts;
    }

    // ---- plain row tables (Excel / CSV) ----

    static readonly string[] IdCols = { "Activity ID", "Activity Id", "Task ID", "ID", "Unique ID", "WBS", "Activity" };
    static readonly string[] NameCols = { "Activity Name", "Task Name", "Name", "Description", "Activity Description", "Task" };
    static readonly string[] StartCols = { "Start", "Start Date", "Early Start", "Planned Start", "Actual Start", "BL Project Start", "Begin" };
    static readonly string[] FinishCols = { "Finish", "Finish Date", "End", "End Date", "Early Finish", "Planned Finish", "Actual Finish", "BL Project Finish" };
    static readonly string[] TypeCols = { "Activity Type", "Type", "Milestone" };
    static readonly string[] GroupCols = { "WBS Name", "WBS", "Phase", "Area", "Summary" };

    public static List<GcActivity> ReadTable(List<List<string>> rows)
    {
        var hdr = -1;
        // Only the first 30 rows are searched, which allows title rows above the header. The first
        // row that has a name column plus a start or finish column wins.
        for (int i = 0; i < Math.Min(rows.Count, 30) && hdr < 0; i++)
            if (Col(rows[i], NameCols) >= 0 && (Col(rows[i], StartCols) >= 0 || Col(rows[i], FinishCols) >= 0)) hdr = i;
        if (hdr < 0)
            throw new InvalidDataException("Couldn't find the columns. The file needs an activity name and a start or finish date column.");
        var header = rows[hdr];
        var c = new
        {
            Id = Col(header, IdCols), Name = Col(header, NameCols), Start = Col(header, StartCols),
            Finish = Col(header, FinishCols), Type = Col(header, TypeCols), Group = Col(header, GroupCols)
        };
        if (c.Id == c.Name) c = c with { Id = -1 };
        // Example: headers "WBS", "Task Name", "Start" give Id = 0 and Group = 0 from the same
        // header. Group is cleared, so the WBS code stays the id and groups come from section rows
        // instead.
        if (c.Group == c.Id) c = c with { Group = -1 };
        var acts = new List<GcActivity>();
        // n counts only dated rows, so the fallback id "row3" means the third activity, not the
        // third sheet row.
        var n = 0;
        var groupName = "";
        foreach (var r in rows.Skip(hdr + 1))
        {
            // cell returns an empty string for a -1 index or a short row, so absent columns read
            // as blank.
            string cell(int i) => i >= 0 && i < r.Count ? r[i].Trim() : "";
            var name = cell(c.Name);
            if (name.Length == 0) continue;
            var st = Date(cell(c.Start));
            var fi = Date(cell(c.Finish));
            // The row's name becomes the group for the following rows that have no group cell,
            // until the next such row.
            if (st == null && fi == null) { groupName = name; continue; } // section header row
            n++;
            var type = cell(c.Type);
            // Without a type column saying so, a row with equal start and finish
            // and zero duration counts as a milestone.
            var ms = type.Contains("ilestone", StringComparison.OrdinalIgnoreCase)
                     || type is "Yes" or "yes" or "1" or "TRUE" or "True"
                     || (st != null && st == fi && cell(c.Finish).Length > 0 && Duration0(r, header));
            var id = cell(c.Id) is { Length: > 0 } cid ? cid : $"row{n}";
            // Either date stands in for a missing other. A milestone uses its start, or its finish
            // when there is no start, for both dates.
            acts.Add(new GcActivity(id, name, st ?? fi, ms ? (st ?? fi) : (fi ?? st), ms,
                cell(c.Group) is { Length: > 0 } g ? g : groupName));
        }
        return acts;
    }

    /// <summary>
    /// Finds a duration column by the same priority rule and returns false when none exists or the
    /// row is too short. Example: "0 days" loses its trailing s to give "0 day", then "day" is
    /// removed, leaving "0". An empty cell also counts as zero, but ReadTable only asks once start
    /// equals a non-blank finish.
    /// </summary>
    static bool Duration0(List<string> r, List<string> h)
    {
        int i = Col(h, new[] { "Duration", "Original Duration", "Remaining Duration" });
        if (i < 0 || i >= r.Count) return false;
        var d = r[i].Trim().TrimEnd('d', 'D', 's', ' ').Replace("day", "", StringComparison.OrdinalIgnoreCase).Trim();
        return d is "0" or "0.0" or "0 " or "";
    }

    /// <summary>
    /// Headers are compared trimmed, without trailing asterisks and ignoring case, so "start*"
    /// matches "Start".
    /// </summary>
    static int Col(List<string> header, string[] names)
    {
        foreach (var want in names)
            for (int i = 0; i < header.Count; i++)
                if (string.Equals(header[i].Trim().TrimEnd('*'), want, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// The header row goes first, then each data row is laid out in header order. This gives
    /// ReadTable the same row shape as a spreadsheet.
    /// </summary>
    static List<List<string>> CsvToRows(CsvTable t) =>
        new List<List<string>> { t.Headers.ToList() }.Concat(t.Rows.Select(r => t.Headers.Select(h => r[h]).ToList())).ToList();

    // ---- Excel ----

    public static List<List<string>> XlsxRows(string path)
    {
        // The .xlsx file is opened as a zip archive, and each part read below is an XML entry
        // inside it.
        using var z = ZipFile.OpenRead(path);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var strings = new List<string>();
        var sst = z.GetEntry("xl/sharedStrings.xml");
        if (sst != null)
        {
            using var s = sst.Open();
            // Shared strings keep their order because cells refer to them by index. The text runs
            // of a rich-text item are joined into one string.
            strings = XDocument.Load(s).Root!.Elements(ns + "si")
                .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();
        }
        // Cells with a date number format come back as serial numbers. Remember which
        // style indexes are dates so those can be read as dates.
        var dateStyles = new HashSet<int>();
        var stylesEntry = z.GetEntry("xl/styles.xml");
        if (stylesEntry != null)
        {
            using var s = stylesEntry.Open();
            var doc = XDocument.Load(s).Root!;
            // Custom number formats are keyed by id, with lowercase codes so the letter checks
            // below ignore case.
            var custom = doc.Element(ns + "numFmts")?.Elements(ns + "numFmt")
                .ToDictionary(f => (int)f.Attribute("numFmtId")!, f => ((string?)f.Attribute("formatCode") ?? "").ToLowerInvariant()) ?? new();
            var xfs = doc.Element(ns + "cellXfs")?.Elements(ns + "xf").ToList() ?? new();
            for (int i = 0; i < xfs.Count; i++)
            {
                // Position i in cellXfs is the style index that a cell's s attribute refers to. A
                // missing numFmtId is treated as 0.
                var id = (int?)xfs[i].Attribute("numFmtId") ?? 0;
                // Built-in ids 14–22 and 45–47 count as date formats. A custom code counts if it
                // contains y or d and isn't an elapsed-hours "[h" format.
                bool isDate = id is >= 14 and <= 22 or >= 45 and <= 47
                              || (custom.TryGetValue(id, out var code) && (code.Contains('y') || code.Contains('d')) && !code.Contains("[h"));
                if (isDate) dateStyles.Add(i);
            }
        }
        // Defaults to sheet1.xml. When both the workbook part and its rels part exist, the
        // relationship target of the first listed sheet replaces the default.
        var sheetPath = "xl/worksheets/sheet1.xml";
        var wb = z.GetEntry("xl/workbook.xml");
        if (wb != null)
        {
            var rels = z.GetEntry("xl/_rels/workbook.xml.rels");
            if (rels != null)
            {
                string? rid;
                using (var sw = wb.Open())
                    rid = XDocument.Load(sw).Root!.Element(ns + "sheets")?.Elements(ns + "sheet").FirstOrDefault()?.Attribute(r + "id")?.Value;
                using var sr = rels.Open();
                var target = XDocument.Load(sr).Root!.Elements().FirstOrDefault(e => (string?)e.Attribute("Id") == rid)?.Attribute("Target")?.Value;
                // A target starting with / is relative to the package root; any other target is
                // relative to xl/.
                if (target != null) sheetPath = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            }
        }
        var sheet = z.GetEntry(sheetPath) ?? throw new InvalidDataException("The Excel file has no worksheet.");
        var outRows = new List<List<string>>();
        using (var s = sheet.Open())
            foreach (var row in XDocument.Load(s).Descendants(ns + "row"))
            {
                var cells = new List<string>();
                foreach (var cell in row.Elements(ns + "c"))
                {
                    // Blank cells can be omitted, so the list is padded up to the cell's column;
                    // for example, C5 after A5 adds an empty B. A cell with no reference gives -1
                    // and is simply appended.
                    int col = ColIndex((string?)cell.Attribute("r") ?? "");
                    while (cells.Count < col) cells.Add("");
                    var t = (string?)cell.Attribute("t");
                    var raw = cell.Element(ns + "v")?.Value ?? "";
                    var val = t switch
                    {
                        "s" => int.TryParse(raw, out var i) && i < strings.Count ? strings[i] : raw,
                        "inlineStr" => string.Concat(cell.Descendants(ns + "t").Select(x => x.Value)),
                        _ => raw
                    };
                    // Numeric cells with a date style become M/d/yyyy text, which is one of Date's
                    // exact formats.
                    if ((t is null or "n") && int.TryParse((string?)cell.Attribute("s"), out var st) && dateStyles.Contains(st)
                        && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                        val = DateTime.FromOADate(d).ToString("M/d/yyyy", CultureInfo.InvariantCulture);
                    cells.Add(val);
                }
                outRows.Add(cells);
            }
        return outRows;
    }

    /// <summary>
    /// Column letters count in base 26 with A = 1. For "AB12", A gives 1, B gives 1*26+2 = 28, and
    /// subtracting one gives 27. The first digit ends the loop.
    /// </summary>
    static int ColIndex(string cellRef)
    {
        int n = 0;
        foreach (var ch in cellRef)
        {
            if (!char.IsLetter(ch)) break;
            n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return n - 1;
    }

    // ---- helpers ----

    static string First(params string[] values) => values.FirstOrDefault(v => v.Length > 0) ?? "";

    /// <summary>
    /// Elements match by local name, so namespaced and plain files both resolve. An absent child
    /// gives an empty string.
    /// </summary>
    internal static string Child(XElement e, string name) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? "";

    /// <summary>
    /// These exact formats are tried in order before the looser culture parse.
    /// </summary>
    static readonly string[] Formats =
    {
        "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "M/d/yyyy", "M/d/yy",
        "M/d/yyyy h:mm tt", "M/d/yyyy H:mm", "dd-MMM-yy", "d-MMM-yy", "dd-MMM-yyyy",
        "d-MMM-yyyy", "ddd M/d/yy", "ddd M/d/yyyy", "MMM d, yyyy", "dd-MMM-yy HH:mm"
    };

    // P6 stamps dates into .xer; MS Project XML uses full ISO.
    public static DateOnly? Date(string text)
    {
        // Trailing asterisks and the " A" marker are removed, so "12-Mar-24 A" becomes "12-Mar-24"
        // and matches "dd-MMM-yy".
        var s = text.Trim().TrimEnd('*', ' ');
        if (s.EndsWith(" A", StringComparison.Ordinal)) s = s[..^2]; // P6 "actual" marker
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, Formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var d)) return DateOnly.FromDateTime(d);
        // The fallback parse uses en-US rules, so ambiguous numeric dates read month-first. Any
        // time part is dropped, and unparseable text returns null.
        if (DateTime.TryParse(s, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out d))
            return DateOnly.FromDateTime(d);
        return null;
    }
}
