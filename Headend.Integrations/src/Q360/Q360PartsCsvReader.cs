/*
 * Turns a Q360 parts export into one Q360PartRecord per CSV row. The path and stream overloads
 * only load a CsvTable and hand it to the table overload, which checks the required columns before
 * mapping any row.
 */
using Headend.Core.Library.Sync;
using Headend.Integrations.Csv;

namespace Headend.Integrations.Q360;

/// <summary>Reads parts.csv — the full parts file export from Q360.</summary>
public static class Q360PartsCsvReader
{
    private static readonly string[] Required = { "Master No.", "Description", "Part No." };

    public static List<Q360PartRecord> Read(string path)
        => Read(CsvTable.Load(path));

    public static List<Q360PartRecord> Read(Stream stream)
        => Read(CsvTable.Load(stream));

    public static List<Q360PartRecord> Read(CsvTable table)
    {
        // Every missing required column is gathered first, so the error names them all at once.
        var missing = Required.Where(r => !table.HasColumn(r)).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException(
                "This doesn't look like a Q360 parts export. Missing column(s): " + string.Join(", ", missing) + ".");

        // Category and SubCategory fall back to Master Group and Class when blank, IsInactive is
        // true only for "Y" in any case, and SourceLine keeps the row's line number.
        return table.Rows.Select(r => new Q360PartRecord
        {
            ItemCode      = r["Master No."],
            ItemType      = r["T"],
            RawPartNumber = r["Part No."],
            Description   = r["Description"],
            Manufacturer  = r["Manufacturer"],
            Category      = FirstNonEmpty(r["Category"], r["Master Group"]),
            SubCategory   = FirstNonEmpty(r["Sub Category"], r["Class"]),
            IsInactive    = r["Inactive"].Equals("Y", StringComparison.OrdinalIgnoreCase),
            Comment       = r["Comment"],
            Notes         = r["Notes"],
            SourceLine    = r.Line,
        }).ToList();
    }

    /// <summary>
    /// Whitespace counts as empty here, so ("  ", "Audio") gives "Audio"; if every value is blank
    /// the result is "".
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
