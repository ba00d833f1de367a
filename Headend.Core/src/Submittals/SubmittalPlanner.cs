using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Submittals;

/// <summary>Display labels for the submittal review states.</summary>
public static class SubmittalStatuses
{
    /// <summary>
    /// Unlisted states fall back to the enum name, so a new state still gets a label.
    /// </summary>
    public static string Text(SubmittalStatus s) => s switch
    {
        SubmittalStatus.Draft => "Draft",
        SubmittalStatus.Submitted => "Submitted",
        SubmittalStatus.Approved => "Approved",
        SubmittalStatus.ApprovedAsNoted => "Approved as noted",
        SubmittalStatus.ReviseAndResubmit => "Revise & resubmit",
        SubmittalStatus.Rejected => "Rejected",
        _ => s.ToString(),
    };
}

/// <summary>One equipment line in a submittal — a part joined to what the job actually needs.</summary>
public sealed record SubmittalLine(
    Guid PartId,
    string Section,
    string Manufacturer,
    string PartNumber,
    string Description,
    int Quantity,
    IReadOnlyList<(string Key, string FileName)> DataSheets,
    IReadOnlyList<(string Key, string FileName)> InstallManuals,
    bool ByOthers,
    bool SoldOnly,
    string Category = "");

/// <summary>Turns a job design into the lines of a submittal package: every placed part that carries PDF
/// paperwork in the library, with its data sheets and install manuals (by storage key, for now — the
/// bundle job resolves those to the actual files).</summary>
public static class SubmittalPlanner
{
    /// <summary>Group label for a line with no real manufacturer — a part consumer likely bought with only
    /// NAMES (or one the scraper couldn't parse), so the grouping / manufacturer-order path never blanks.</summary>
    public const string NoManufacturer = "Manufacturer not set";

    /// <summary>Group label for a categorized order with no real category — a part consumer's
    /// person-pick batch usually has one, but keep the path clean rather than blank if it doesn't.</summary>
    public const string NoCategory = "Not categorized";

    /// <summary>Build the submittal lines for a job. Quantities sum per part across its devices; the section
    /// comes from the job's sold-item system, else the part's category (so leftover parts still group).
    /// <paramref name="includeSoldOnly"/> adds the sold parts that have no corresponding placed device, so the
    /// package covers everything GC bought (it's not just a router cage).</summary>
    public static List<SubmittalLine> Lines(JobDesign job, PartIndex parts, bool includeSoldOnly)
    {
        // When a part is sold under several systems, the first sold item with a non-empty system
        // decides its section.
        var soldSystem = job.SoldItems.Where(s => s.PartId != null && s.System.Length > 0)
            .GroupBy(s => s.PartId!.Value)
            .ToDictionary(g => g.Key, g => g.First().System);

        var lines = new List<SubmittalLine>();
        foreach (var group in job.Devices.Where(d => d.PartId != null).GroupBy(d => d.PartId!.Value))
        {
            var part = parts.Get(group.Key);
            if (part == null) continue;
            // A device quantity of zero or less still counts as one, so three devices with
            // quantities 0, 2 and 5 sum to 8.
            var qty = group.Sum(d => Math.Max(1, d.Quantity));
            // The line is by others only when no device of the part is ours to provide and
            // install; one such device clears the flag for the whole line.
            var byOthers = group.All(d => d.Responsibility != Responsibility.Us);
            lines.Add(Make(part, qty, byOthers, soldOnly: false, soldSystem));
        }

        if (includeSoldOnly)
        {
            // Everything GC purchased that ISN'T already in the placed-device lines — an item that reinstalls an existing
            // device (same part placed too) is not double-counted, by part; only sold-only parts are added here.
            var inDesign = lines.Select(l => l.PartId).ToHashSet();
            // Parts already covered by a placed-device line are skipped here, so each part yields
            // at most one line across both passes.
            foreach (var sold in job.SoldItems.Where(s => s.PartId != null && !inDesign.Contains(s.PartId!.Value)).GroupBy(s => s.PartId!.Value))
            {
                var part = parts.Get(sold.Key);
                if (part == null) continue;
                // Sold quantities can be fractional and are summed before rounding up, so 1.5 and
                // 0.75 give 3 rather than 2.
                lines.Add(Make(part, (int)Math.Ceiling(sold.Sum(s => s.Quantity)), byOthers: false, soldOnly: true, soldSystem));
            }
        }

        // Lines sort by section, manufacturer and part number, ignoring case, regardless of which
        // pass produced them.
        return lines.OrderBy(l => l.Section, StringComparer.OrdinalIgnoreCase)
            .ThenBy(l => l.Manufacturer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(l => l.PartNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static SubmittalLine Make(
        Part part, int qty, bool byOthers, bool soldOnly, Dictionary<Guid, string> soldSystem)
    {
        string? sys = soldSystem.GetValueOrDefault(part.Id);
        // Section falls back from the sold system to the part category, then to "Other", so it is
        // never empty.
        string section = !string.IsNullOrEmpty(sys) ? sys :
            part.Category.Length > 0 ? part.Category : "Other";
        return new SubmittalLine(
            part.Id,
            section,
            part.Manufacturer,
            part.PartNumber,
            part.Description,
            qty,
            Docs(part, PartDocumentKind.DataSheet),
            Docs(part, PartDocumentKind.InstallManual),
            byOthers,
            soldOnly,
            part.Category.Trim());
    }

    /// <summary>Group lines by the package's chosen order — one subtotal banner per group, with a stable
    /// order through the fallbacks so designs without manufacturer/category data keep today's layout:
    /// <see cref="SubmittalOrder.Manufacturer"/> / <see cref="SubmittalOrder.DeviceType"/> order groups and
    /// lines within them; unknown groups trail named ones.</summary>
    public static List<(string Key, List<SubmittalLine> Rows)> Group(IEnumerable<SubmittalLine> lines,
        SubmittalOrder order)
    {
        var cmp = StringComparer.OrdinalIgnoreCase;
        // Group keys compare case-insensitively, so manufacturers differing only by case share one
        // group and the first key seen labels it.
        return lines.GroupBy(l => order switch
            {
                SubmittalOrder.Manufacturer => l.Manufacturer.Trim() is { Length: > 0 } m ? m : NoManufacturer,
                SubmittalOrder.DeviceType => l.Category.Length > 0 ? l.Category : NoCategory,
                _ => l.Section,
            }, cmp)
            .OrderBy(g => NoGroup(g.Key)).ThenBy(g => g.Key, cmp)
            .Select(g => (g.Key, (order == SubmittalOrder.DeviceType
                    ? g.OrderBy(l => l.Category.Length == 0).ThenBy(l => l.Category, cmp)
                    : g.OrderBy(l => l.Manufacturer, cmp))
                .ThenBy(l => l.PartNumber, cmp).ToList()))
            .ToList();
    }

    /// <summary>True for the "unknown" trailing groups.</summary>
    internal static bool NoGroup(string k) => k == NoManufacturer || k == NoCategory;

    /// <summary>
    /// Only PDF documents with a storage key are listed; a part with none yields empty lists rather
    /// than being dropped.
    /// </summary>
    private static List<(string Key, string FileName)> Docs(Part part, PartDocumentKind kind) =>
        part.Documents
            .Where(d => d.Kind == kind && d.StorageKey.Length > 0
                && d.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            .Select(d => (d.StorageKey, d.FileName))
            .ToList();
}
