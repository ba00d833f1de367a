using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Headend.Core.Drawing.Sheets;
using Headend.Core.Jobs;
using Headend.Core.Common;
using Headend.Core.Library;
using Headend.Core.Plans;

namespace Headend.Core.Drawing;

/// <summary>Builds the permit-set sheet list for a job from the sub-design, in sheet order.</summary>
public static class DrawingSet
{
    /// <summary><paramref name="now"/> drives only the issue title block;
    /// the sheet list and content hashes — and so the preview — stay deterministic.</summary>
    /// <paramref name="filePath"/> resolves library keys (such as the logo key)
    /// to file paths.
    public static List<Sheet> Build(
        JobDesign job, PartIndex parts, CompanyStandards standards,
        string drawnBy, Func<string, string> initialsOf, DateTimeOffset now,
        Func<string, string>? filePath = null)
    {
        var ctx = new SheetContext(job, parts, standards, filePath);
        // Body sheets first…
        var body = new List<Sheet>();
        body.AddRange(PlanSheet.Build(ctx));
        body.AddRange(AccessRiserSheet.Build(ctx));
        body.AddRange(VideoRiserSheet.Build(ctx));
        body.AddRange(PanelLayoutSheet.Build(ctx));
        body.AddRange(RackSheet.Build(ctx));
        body.AddRange(PortScheduleSheet.Build(ctx));
        body.AddRange(BatteryCalcSheet.Build(ctx));
        // Detail sheets ride at the end of the set.
        body.AddRange(PlanSheet.BuildDetails(ctx));
        // …then number them, THEN the cover,
        // so its sheet index shows the real numbers.
        string pre = job.Job.Settings.SheetNumberPrefix ?? standards.SheetNumberPrefix;
        // Body sheets start at 002 because 001 is reserved for the cover, e.g. prefix "E-" gives
        // E-002, E-003 and so on.
        for (int i = 0; i < body.Count; i++)
            body[i].Number = $"{pre}{i + 2:000}";
        var cover = CoverSheet.Build(ctx, body, pre + "001");
        var sheets = new List<Sheet> { cover };
        sheets.AddRange(body);
        foreach (var s in sheets)
        {
            // Hash before the title block is drawn, so the date and status it adds never feed back
            // into the signature.
            s.ContentHash = Hash(s);
            // Revision history + this sheet's date/author/status from the
            // issue log (the issue that changed it, or this issue when this
            // issue is what changed it).
            var rev = History(job.Job.Issues, s.Key, initialsOf);
            var changeIssue = job.Job.Issues.LastOrDefault(i => i.SheetHashes.ContainsKey(s.Key));
            // Only counts when the latest issue that recorded this sheet saw the same content;
            // otherwise the sheet changed after issue and is dated now.
            bool inThisIssue = changeIssue != null && changeIssue.SheetHashes[s.Key] == s.ContentHash;
            TitleBlock.Draw(s, new TitleBlockInfo
            {
                Standards = standards,
                Project = job.Job.Name,
                JobNumber = job.Job.JobNumber, Address = job.Job.SiteAddress,
                Date = (inThisIssue ? changeIssue!.Date : now).ToLocalTime().ToString("M/d/yyyy", CultureInfo.InvariantCulture),
                DrawnBy = initialsOf(drawnBy),
                Scale = s.ScaleText,
                Status = inThisIssue ? changeIssue!.Status
                    : job.Job.Issues.Count == 0 ? "PRELIMINARY" : "REVISED — NOT YET ISSUED",
                Revisions = rev,
                LogoPath = standards.LogoKey.Length > 0 ? ctx.FilePath(standards.LogoKey) : null,
            });
        }
        return sheets;
    }

    /// <summary>
    /// Standalone sheets of every product detail drawing (the CUT/SPEC sheet):
    /// each template that has entities placed once on its own sheet, numbered "PD-01.."
    /// (own number space, no cover). Titled by template name,
    /// shown "NOT TO SCALE".
    /// </summary>
    public static List<Sheet> ProductDrawingSheets(
        JobDesign job, PartIndex parts, CompanyStandards standards,
        IReadOnlyList<DetailTemplate> drawings,
        string drawnBy, Func<string, string> initialsOf, DateTimeOffset now,
        Func<string, string>? filePath = null)
    {
        // An empty design holds only the product detail sheets, so no plan or device content leaks
        // into them.
        var doc = new JobDesign(job.Job, new List<Location>(), new List<Door>(),
            new List<Device>());
        var ctx = new SheetContext(doc, parts, standards, filePath);
        // A throwaway sheet supplies the content width and height the detail planner lays out
        // against.
        var (_, _, sw, sh) = ctx.NewSheet("size", "size", SheetKind.Detail).Content;
        // Templates with no entities are skipped, so numbering has no gaps.
        foreach (var d in drawings.Where(d => d.Entities.Count > 0))
        {
            var p = DetailPlanner.AddSheet(doc, $"Product drawing – {d.Name}");
            DetailPlanner.Add(doc, [new DetailRequest(d, p, "")], sw, sh);
        }
        var body = PlanSheet.BuildDetails(ctx).ToList();
        for (int i = 0; i < body.Count; i++)
        {
            var s = body[i];
            s.Number = $"PD-{i + 1:00}";
            TitleBlock.Draw(s, new TitleBlockInfo
            {
                Standards = standards,
                Project = job.Job.Name,
                JobNumber = job.Job.JobNumber, Address = job.Job.SiteAddress,
                Date = now.ToLocalTime().ToString("M/d/yyyy", CultureInfo.InvariantCulture),
                DrawnBy = initialsOf(drawnBy), Scale = "NOT TO SCALE",
                Status = "SUBMITTAL", Revisions = [],
                LogoPath = standards.LogoKey.Length > 0 ? ctx.FilePath(standards.LogoKey) : null,
            });
        }
        return body;
    }

    /// <summary>The revision-table rows for <paramref name="sheetKey"/>:
    /// the issues that changed it (note strip = the issue's description),
    /// oldest first, at most one per issue.</summary>
    public static List<RevisionLine> History(
        IEnumerable<DrawingIssue> issues, string sheetKey, Func<string, string> initialsOf)
    {
        var rows = new List<RevisionLine>();
        string? lastHash = null;
        foreach (var i in issues)
        {
            // Skips issues that did not record this sheet or recorded identical content, so
            // re-issuing an unchanged sheet adds no row.
            if (!i.SheetHashes.TryGetValue(sheetKey, out var h) || h == lastHash) continue;
            rows.Add(new RevisionLine(i.Label, i.Date.ToLocalTime().ToString("M/d/yy", CultureInfo.InvariantCulture),
                i.Description, i.ChangedBy.GetValueOrDefault(sheetKey) ?? initialsOf(i.IssuedBy)));
            lastHash = h;
        }
        return rows;
    }

    /// <summary>A new issue of the job at <paramref name="now"/>, changing
    /// exactly the sheets whose content isn't already part of the latest
    /// issue — each able to carry a markup note.</summary>
    public static DrawingIssue CreateIssue(
        JobDesign job, IReadOnlyList<Sheet> sheets, string description,
        string status, string issuedBy, Func<string, string> initialsOf, DateTimeOffset now)
    {
        var last = job.Job.Issues.LastOrDefault();
        // With no prior issue every record with an author counts as a change, since any time is
        // after MinValue.
        var since = last?.Date ?? DateTimeOffset.MinValue;
        var issue = new DrawingIssue
        {
            Number = (last?.Number ?? -1) + 1, Date = now,
            Description = description, Status = status, IssuedBy = issuedBy,
        };
        // ToDictionary throws if two records share an Id across doors, devices, locations and the
        // job.
        var records = AllRecords(job).ToDictionary(e => e.Id);
        foreach (var s in sheets)
        {
            issue.SheetHashes[s.Key] = s.ContentHash;
            var lastHash = job.Job.Issues.LastOrDefault(i => i.SheetHashes.ContainsKey(s.Key))
                ?.SheetHashes[s.Key];
            // Unchanged sheets still get their hash recorded above, so the next issue can compare
            // against it, but no author entry.
            if (lastHash == s.ContentHash) continue; // unchanged this issue
            // Who changed it: whoever authored a record (audit field) backing
            // this sheet since the last issue; title-block authors for the
            // rest. Joint changes collapse to "ABC/XYZ".
            var who = s.SourceIds.Select(id => records.GetValueOrDefault(id))
                .Where(r => r != null && r.UpdatedAt > since && r.UpdatedBy.Length > 0)
                .Select(r => initialsOf(r!.UpdatedBy)).Distinct().Order().ToList();
            issue.ChangedBy[s.Key] = who.Count > 0 ? string.Join("/", who)
                : initialsOf(issuedBy);
        }
        return issue;
    }

    /// <summary>
    /// The job itself is included, so job-level edits can be attributed too.
    /// </summary>
    private static IEnumerable<Entity> AllRecords(JobDesign job) =>
        job.Doors.Cast<Entity>().Concat(job.Devices).Concat(job.Locations).Append(job.Job);

    /// <summary>Stable signature of a sheet's content for issue tracking.</summary>
    public static string Hash(Sheet s)
    {
        var sb = new StringBuilder();
        // The number is part of the signature, so renumbering a sheet after an insertion marks it
        // changed.
        sb.Append(s.Title).Append('|').Append(s.Number).Append('\n');
        foreach (var sh in s.Shapes)
        {
            sb.Append(sh switch
            {
                LineShape l => $"L{R(l.X1)},{R(l.Y1)},{R(l.X2)},{R(l.Y2)}",
                RectShape r => $"R{R(r.X)},{R(r.Y)},{R(r.W)},{R(r.H)}",
                TextShape t => $"T{R(t.X)},{R(t.Y)},{t.Text}" + (t.Rotation != 0 ? "@" + R(t.Rotation) : ""),
                ImageShape img => $"I{R(img.X)},{R(img.Y)},{R(img.W)},{R(img.H)},{Path.GetFileName(img.Path)},{R(img.Opacity)}",
                CircleShape c => $"C{R(c.X)},{R(c.Y)},{R(c.R)}",
                PolylineShape p => "P" + string.Join(";", p.Points.Select(pt => R(pt.X) + "," + R(pt.Y))),
                _ => "",
            }); // styling folds in too — a pure style edit bumps the issue
            sb.Append(sh.Color is null && sh.Dash is null && sh.FillColor is null ? ""
                : $"~{sh.Color}|{string.Join(",", sh.Dash ?? [])}|{sh.FillColor}");
            sb.Append('\n');
        }
        // Sixteen hex digits, the first 64 bits of the SHA-256, are kept as the signature.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16];
    }

    /// <summary>
    /// Rounding to three decimals keeps tiny float noise out of the hash, e.g. 1.00004 and 1 both
    /// give "1".
    /// </summary>
    private static string R(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>First letters of the author's words, uppercased; a single
    /// word gives its first three letters ("jdoe" → "JDO"), the generic fallback.</summary>
    public static string DefaultInitials(string name)
    {
        var parts = (name ?? "").Split([' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        // A single short word is used whole, e.g. "al" gives "AL".
        if (parts.Length == 1) return parts[0][..Math.Min(3, parts[0].Length)].ToUpperInvariant();
        // Empty entries are removed by the split, so p[0] always exists.
        return string.Concat(parts.Select(p => char.ToUpperInvariant(p[0])));
    }
}
