using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Plans;

/// <summary>
/// A detail template with the reasons it may be needed on the job. Suggested
/// when it looks needed but isn't on any sheet yet; OnJob when it already is.
/// </summary>
public sealed record DetailSuggestion(
    DetailTemplate Template, bool Suggested, string Why, string Covers, bool OnJob);

/// <summary>
/// A request to add one detail. The UI builds these from checked suggestions
/// plus the user's chosen target sheet(s), so how a detail got picked stays
/// separate from what gets done with it.
/// </summary>
public sealed record DetailRequest(DetailTemplate Template, Plan? Sheet, string Covers = "");

/// <summary>
/// Decides which detail templates a job looks like it needs, and adds picked
/// templates to a drawing. Read-only analysis happens in Suggest(); everything
/// that touches the job happens in Add().
/// </summary>
public static class DetailPlanner
{
    /// <summary>
    /// A template is suggested when it isn't placed yet and either (a) one of
    /// its linked parts is designed on this job or sold for it, or (b) some
    /// door has every door item the template needs plus — when the template
    /// names words — a lock whose text contains one of those words.
    /// </summary>
    public static List<DetailSuggestion> Suggest(JobDesign job, PartIndex parts,
        IEnumerable<DetailTemplate> templates)
    {
        // Details with no TemplateId are ignored, so only template-linked placements count as
        // placed.
        var placedIds = job.Plans.SelectMany(p => p.Details)
            .Select(d => d.TemplateId).OfType<Guid>().ToHashSet();
        var result = new List<DetailSuggestion>();
        // Sorting by name without regard to case gives a stable order for the suggestion list.
        foreach (var t in templates.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            var reasons = new List<string>();
            var doors = new List<Door>();
            if (t.PartIds.Count > 0)
            {
                var ids = t.PartIds.ToHashSet();
                foreach (var g in job.Devices.Where(d => d.PartId is { } pid && ids.Contains(pid))
                    .GroupBy(d => d.PartId))
                {
                    var part = parts.Get(g.Key);
                    var name = part is not null
                        ? $"{part.Manufacturer} {part.PartNumber}".Trim() : "a linked part";
                    // A device quantity below 1 still counts as one, so a linked device is never
                    // reported as zero.
                    reasons.Add($"{g.Sum(d => Math.Max(1, d.Quantity))} × {name}");
                    // Devices whose door id matches no door add nothing to the covered doors.
                    doors.AddRange(g.Select(d => job.Doors.FirstOrDefault(x => x.Id == d.DoorId))
                        .OfType<Door>());
                }

                // Parts that are already designed have been reported above, so sold lines for the
                // same part are skipped to avoid listing it twice.
                var designed = job.Devices.Select(d => d.PartId).OfType<Guid>().ToHashSet();
                foreach (var g in job.SoldItems
                    .Where(s => s.PartId is { } pid && ids.Contains(pid) && !designed.Contains(pid))
                    .GroupBy(s => s.PartId))
                {
                    var part = parts.Get(g.Key);
                    var name = part is not null
                        ? $"{part.Manufacturer} {part.PartNumber}".Trim() : "a linked part";
                    reasons.Add($"{name} sold in Q360");
                }
            }

            if (t.DoorItems.Count > 0)
            {
                var words = Words(t.LockWords);
                var doorHits = job.Doors.Where(door =>
                {
                    var devices = job.DevicesOn(door).ToList();
                    if (!t.DoorItems.All(k => devices.Any(d => d.TypeKey == k)))
                    {
                        return false;
                    }

                    // A template with no lock words accepts any door that has all of its items.
                    // Otherwise at least one lock on the door must contain a word, with case
                    // ignored.
                    return words.Count == 0 || devices
                        .Where(d => d.TypeKey == ComponentTypes.Lock.Key)
                        .Any(d =>
                        {
                            var part = parts.Get(d.PartId);
                            // A missing part leaves blanks in the text, so only the device
                            // description can match.
                            var hay = $"{d.Description} {part?.Manufacturer} {part?.PartNumber} {part?.Description}";
                            return words.Any(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase));
                        });
                }).ToList();
                if (doorHits.Count > 0)
                {
                    reasons.Add($"{doorHits.Count} door(s) set up this way");
                }

                doors.AddRange(doorHits);
            }

            // Tags are shown once each, blank tags are dropped, and the list is sorted and capped
            // at 40.
            var where = string.Join(", ", doors.Distinct().Select(d => d.Tag)
                .Where(s => s.Length > 0).Order(StringComparer.OrdinalIgnoreCase).Take(40));
            // A template that is already placed is never Suggested, even when it has reasons; it
            // is flagged OnJob instead.
            result.Add(new DetailSuggestion(t, reasons.Count > 0 && !placedIds.Contains(t.Id),
                string.Join("; ", reasons), where, placedIds.Contains(t.Id)));
        }

        return result;
    }

    /// <summary>
    /// Lock words may be separated by comma, semicolon or slash. Empty or blank pieces are dropped,
    /// so "" gives no words.
    /// </summary>
    private static List<string> Words(string text) =>
        text.Split([',', ';', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => w.Length > 0).ToList();

    /// <summary>
    /// Adds each request to its target sheet (a fresh details sheet when the
    /// target is null or doesn't fit), scaling a detail down only if it's
    /// bigger than a whole sheet. Returns the sheets actually created (for the
    /// caller to open/select) and notes for anything that had to be resized or
    /// missed its sheet.
    /// </summary>
    public static (List<Plan> created, List<string> notes) Add(JobDesign job,
        IEnumerable<DetailRequest> requests, double areaW, double areaH)
    {
        var created = new List<Plan>();
        var notes = new List<string>();
        foreach (var req in requests)
        {
            var t = req.Template;
            // A zero or negative template size would divide by zero or flip the sign, so it is
            // placed at full scale instead.
            var scale = t.Width <= 0 || t.Height <= 0 ? 1.0
                : Math.Min(1.0, Math.Min((areaW - 0.5) / t.Width, (areaH - 0.5 - DetailOps.TitleRoom) / t.Height));
            var w = t.Width * scale;
            var h = t.Height * scale;
            var sheet = req.Sheet;
            var at = sheet is not null ? DetailOps.FreeSpot(sheet, w, h, areaW, areaH) : null;
            if (sheet is not null && at is null)
            {
                notes.Add($"\"{t.Name}\" didn't fit on {sheet.Name}, so it went on a new sheet.");
            }

            if (at is null)
            {
                sheet = AddSheet(job, "Detail – " + t.Name);
                created.Add(sheet);
                // A fresh sheet is assumed to have room for anything already scaled to the sheet
                // margins, so the spot is taken as present.
                at = DetailOps.FreeSpot(sheet, w, h, areaW, areaH)!.Value;
            }

            var placed = DetailOps.Place(sheet, t, at.Value, req.Covers);
            // The 0.999 threshold keeps a scale that only rounds away from 1 from adding a shrink
            // note.
            if (scale < 0.999)
            {
                DetailOps.Scale(DetailOps.ShapesOf(sheet, placed.Id), scale);
                notes.Add($"\"{t.Name}\" was bigger than the sheet, so it was shrunk to {scale:P0}.");
            }
        }

        return (created, notes);
    }

    public static Plan AddSheet(JobDesign job, string name)
    {
        var plan = job.AddPlan(name);
        plan.Kind = PlanKind.Details;
        plan.PrintScale = 12;
        plan.Layers = [
            new PlanLayer { Name = "E-SEC-ANNO", Color = "#000000" },
            new PlanLayer { Name = "E-SEC-MARK", Color = "#D4380D" }];
        return plan;
    }
}
