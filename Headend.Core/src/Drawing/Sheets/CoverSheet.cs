/*
 * Builds the single cover sheet: the job's title lines, an index of sheets, and the wiring legend
 * in a strip on the right. The caller passes the other sheets already numbered, and the cover's
 * own number is set before the index is built so its row is filled in. The index lists the cover
 * first, then the other sheets in the order given.
 */
using System.Collections.Generic;
using System.Linq;
using Headend.Core.Jobs;

namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// The cover sheet: the job's title lines, the drawing index, and the wiring legend.
/// </summary>
public static class CoverSheet
{
    /// <param name="number">Its own number, assigned after the others — the index cannot list sheets that don't exist yet.</param>
    public static Sheet Build(SheetContext ctx, IReadOnlyList<Sheet> others, string number)
    {
        var job = ctx.Job.Job;
        var sheet = ctx.NewSheet("cover", "Cover Sheet & Sheet Index", SheetKind.Cover);
        sheet.Number = number;
        sheet.SourceIds.Add(job.Id);
        var (x, bottom, w, h) = sheet.Content;
        var y = bottom + h;

        sheet.Text(x + 0.3, y - 0.6, job.Name.ToUpperInvariant(), 0.30, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
        sheet.Text(x + 0.3, y - 0.95, $"JOB {job.JobNumber}   ·   {job.Customer}", 0.15, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
        // The site address line is drawn only when an address is present; the lines below keep
        // fixed offsets either way.
        if (job.SiteAddress.Length > 0) sheet.Text(x + 0.3, y - 1.2, job.SiteAddress, 0.12, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);
        sheet.Text(x + 0.3, y - 1.5, "ELECTRONIC SECURITY SYSTEMS", 0.14, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
        // Empty platform names are dropped, so a job with one platform shows it without a stray
        // separator.
        var platforms = string.Join("   ·   ", new[] { job.AccessPlatform, job.VideoPlatform }.Where(p => p.Length > 0));
        if (platforms.Length > 0) sheet.Text(x + 0.3, y - 1.75, platforms, 0.11, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, false);

        // The sheet index.
        var rows = new[] { (IReadOnlyList<string>)new[] { sheet.Number, sheet.Title } }
            .Concat(others.Select(o => (IReadOnlyList<string>)new[] { o.Number, o.Title })).ToList();
        // The index table runs from 2.2 below the top of the content area down to its bottom. Its
        // returned position is not used, since nothing is drawn beneath it.
        SheetTable.Draw(sheet, x + 0.3, y - 2.2, new[]
        {
            new SheetTable.Column("SHEET", 1.2), new SheetTable.Column("TITLE", 5.2),
        }, rows, 0, bottom, 0.11, "SHEET INDEX");

        // The legend takes a 3.0-wide strip flush with the right edge of the content area,
        // anchored at the bottom.
        AccessRiserSheet.WireLegend(ctx, sheet, x + w - 3.0, bottom, 3.0);

        return sheet;
    }
}
