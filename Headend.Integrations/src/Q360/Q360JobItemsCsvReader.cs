using System.Globalization;
using Headend.Core.Jobs;
using Headend.Integrations.Csv;

namespace Headend.Integrations.Q360;

/// <summary>One project's merged parts, as pulled from Q360.</summary>
public sealed record Q360JobExport(
    string ProjectNo, string Title, string CustomerNo, string Branch,
    List<SoldLine> Lines, int SkippedLabor);

/// <summary>
/// Reads a Q360 Job Items export (JOB_ITEMS) — every part on every order of a project with its
/// part number, qty, manufacturer and serial number.
/// </summary>
/// <remarks>
/// Needs the "Con Item No." column — it's what ties a part back to the right order now that
/// Q360 hands each chain part its own order number.
/// </remarks>
public static class Q360JobItemsCsvReader
{
    private static readonly string[] Required =
        { "Master No.", "Qty", "Description", "Project No." };

    public static Q360JobExport Read(string path) => Read(CsvTable.Load(path));

    public static Q360JobExport Read(CsvTable table)
    {
        var missing = Required.Where(r => !table.HasColumn(r)).ToList();
        // Line No. is only the fallback for when Con Item No. isn't there.
        if (!table.HasColumn("Con Item No."))
            if (!table.HasColumn("Order No.") || !table.HasColumn("Line No."))
                missing.Add(table.HasColumn("Order No.") ? "Con Item No. (or Line No.)" : "Con Item No. (or Order No. and Line No.)");

        if (missing.Count > 0)
            throw new InvalidDataException(
                "This file is missing: " + string.Join(", ", missing) + ".\n\n" +
                "Q360 only exports the columns that are showing. In Q360, show those columns on the " +
                "Material tab (they may be hidden), then export again.");

        // Only the required columns are certain to exist. Any optional column that is missing
        // reads as an empty string here, so the row mapping below never has to test for it.
        string Get(CsvRow r, string name) => table.HasColumn(name) ? r[name].Trim() : "";

        var lines = new List<SoldLine>();
        var skippedLabor = 0;

        foreach (var r in table.Rows)
        {
            var type = Get(r, "T").ToUpperInvariant();
            var master = Get(r, "Master No.");

            // Rows typed L or M are dropped and counted with the rows that have no Master No., so
            // SkippedLabor covers both kinds.
            if (type == "L" || type == "M") { skippedLabor++; continue; }
            if (master.Length == 0)         { skippedLabor++; continue; }   // an item with no library part — nothing to price against

            // Con Item No. is the preferred key. Without it, a key such as "1042-3" is built from
            // Order No. and Line No., and the column check above makes sure both exist in that
            // case.
            var lineKey = Get(r, "Con Item No.");
            if (lineKey.Length == 0) lineKey = Get(r, "Order No.") + "-" + Get(r, "Line No.");

            // A blank or unreadable Qty is not rejected. The row is kept with a quantity of 0.
            decimal.TryParse(Get(r, "Qty"), NumberStyles.Any, CultureInfo.InvariantCulture, out var qty);

            lines.Add(new SoldLine(
                LineKey:      lineKey,
                OrderNo:      Get(r, "Order No."),
                OrderType:    Get(r, "Con Type"),
                ItemCode:     master,
                PartNumber:   FirstNonEmpty(Get(r, "Vend. PrtNo."), master),
                Manufacturer: Get(r, "Manufacturer"),
                Description:  Get(r, "Description"),
                Quantity:     qty,
                System:       Get(r, "Group 1"),
                Area:         Get(r, "Group 2"),
                Serial:       Get(r, "Serial No"),
                Status:       Get(r, "Item Status")));
        }

        // The project check runs over all rows, including the skipped labor rows. A file that
        // mixes projects is rejected even when only its labor rows differ.
        var projects = table.Rows.Select(r => Get(r, "Project No.")).Where(p => p.Length > 0).Distinct().ToList();
        if (projects.Count > 1)
            throw new InvalidDataException(
                "This file has more than one project in it (" + string.Join(", ", projects) + "). Export one project at a time.");

        // The header fields come from the first SALE row. If there is none, the first row of any
        // type is used. An empty file gives empty strings.
        var head = table.Rows.FirstOrDefault(r => Get(r, "Con Type").Equals("SALE", StringComparison.OrdinalIgnoreCase))
                   ?? table.Rows.FirstOrDefault();

        return new Q360JobExport(
            projects.FirstOrDefault() ?? "",
            head is null ? "" : Get(head, "Title"),
            head is null ? "" : Get(head, "Customer No."),
            head is null ? "" : Get(head, "Branch"),
            lines,
            skippedLabor);
    }

    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => v.Length > 0) ?? "";
}
