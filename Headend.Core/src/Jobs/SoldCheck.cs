using Headend.Core.Library;

namespace Headend.Core.Jobs;

/// <summary>
/// One row of the sold → design reconciliation: the job sold this much of a part,
/// and the live design carries this much.
/// </summary>
public sealed record SoldVsDesigned(
    Guid? PartId,
    string PartNumber,
    string Manufacturer,
    string Description,
    string System,
    decimal Sold,
    int Designed,
    bool HasDataSheet)
{
    /// <summary>Designed − sold: positive is a build-cost overrun, negative is under-budget risk.</summary>
    public decimal Difference => Designed - Sold;
}

/// <summary>
/// Compares a job's SOLD items against its live design — rolled up to part level, since a
/// quote has no tags and bids are in units — and surfaces anything the design/cost isn't
/// reflecting.
///
/// <para><b>Quantities are totals:</b> sold = Σ sold quantity, designed = Σ device quantity
/// (each device counts as at least one). A device with no matching part (deleted, renamed)
/// simply won't match a sold item — that's a change order, not a defect.</para>
/// </summary>
public static class SoldCheck
{
    public static List<SoldVsDesigned> Compare(JobDesign job, PartIndex parts)
    {
        // A device quantity of 0 or less still counts as one, e.g. quantities 0, 1 and 3 give 5.
        var designed = job.Devices
            .Where(d => d.PartId != null)
            .GroupBy(d => d.PartId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(d => Math.Max(1, d.Quantity)));

        var rows = job.SoldItems
            .GroupBy(s => s.PartId?.ToString() ?? "code:" + s.ItemCode)
            .Select(g =>
            {
                // Rows in a group share the same part (or item code), so the first item supplies
                // the description and system; quantities are summed across the whole group.
                var s = g.First();
                var part = parts.Get(s.PartId);
                var pid = s.PartId;
                // A sold item with no part id can never match the design, so its designed quantity
                // is 0.
                var d = pid is { } id && designed.TryGetValue(id, out var n) ? n : 0;
                return new SoldVsDesigned(
                    pid,
                    part?.PartNumber ?? s.PartNumber, part?.Manufacturer ?? s.Manufacturer, s.Description, s.System,
                    g.Sum(x => x.Quantity), d, part?.HasDataSheet ?? false);
            })
            .ToList();

        // Live design of parts that were never sold — scope that escaped the quote.
        if (job.SoldItems.Count > 0)
        {
            // Without any sold items nothing is compared against, so unsold design rows are only
            // added when the job has a quote.
            var soldIds = job.SoldItems.Where(s => s.PartId != null)
                .Select(s => s.PartId!.Value).ToHashSet();
            foreach (var (id, count) in designed.Where(kv => !soldIds.Contains(kv.Key)))
            {
                var part = parts.Get(id);
                // Designed parts missing from the library are dropped here rather than shown
                // without a number.
                if (part != null)
                    rows.Add(new SoldVsDesigned(
                        id, part.PartNumber, part.Manufacturer, part.Description,
                        "(not sold)", 0, count, part.HasDataSheet));
            }
        }

        // Unsold rows carry the system "(not sold)", so they sort among the systems by that text.
        return rows
            .OrderBy(r => r.System).ThenBy(r => r.Manufacturer).ThenBy(r => r.PartNumber)
            .ToList();
    }

    /// <summary>
    /// Best-effort normalization of an area string ("Level 2 Equipment") to a floor ("Level 2").
    /// Null when the string carries no floor info.
    /// </summary>
    public static string? FloorFromArea(string area)
    {
        var s = area.Trim();
        if (!s.StartsWith("Level ", StringComparison.OrdinalIgnoreCase)) return null;
        // "Level 2 Equipment" becomes "Level 2"; "Level 2" alone passes through unchanged.
        if (s.EndsWith(" Equipment", StringComparison.OrdinalIgnoreCase))
            s = s[..^" Equipment".Length].Trim();
        return s;
    }
}
