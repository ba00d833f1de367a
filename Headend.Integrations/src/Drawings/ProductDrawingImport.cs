using Headend.Core.Library;
using Headend.Core.Plans;

namespace Headend.Integrations.Drawings;

/// <summary>
/// Brings a 2D or 3D product drawing straight in as a detail component, with
/// all of its real line work.
///
/// The component comes out pre-pointed at the product it draws: linked to the
/// matching library part via <c>PartIds</c> when the file name names one.
/// No product match leaves it unlinked for a fast manual choice.
/// </summary>
public static class ProductDrawingImport
{
    public sealed record Imported(
        DetailTemplate Template,
        List<CadEntity> Shapes,
        string Note);

    /// <summary>Most shapes a single product drawing keeps — trimmed off the
    /// busiest layers if the file is bigger (big and fine, but not unbounded).</summary>
    public const int MaxShapes = 60_000;

    public static Imported Read(string path, PartIndex parts)
    {
        CadFileReader.Result file = CadFileReader.Read(path);
        var (kept, dropped) = CadFileReader.Trim(file.Shapes, MaxShapes);

        // Scaled by 12 and moved onto the annotation layer, colour ByLayer.
        var inches = kept.Select(s =>
        {
            // Work on a clone so the shapes returned by the reader are left unscaled.
            CadEntity c = s.Clone();
            // Each coordinate is multiplied by 12, so a point at (2, 3) lands at (24, 36),
            // matching the existing text height and size scaling.
            c.Points = [.. c.Points.Select(p => p * 12d)];
            c.TextHeight *= 12d;
            c.Size *= 12d;
            c.Layer = "E-SEC-ANNO";
            c.Color = ""; // ByLayer
            return c;
        }).ToList();

        string stem = Path.GetFileNameWithoutExtension(path).Trim();
        var template = new DetailTemplate
        {
            Name = stem,
            Category = "Product drawings",
            Source = "AutoCAD file " + Path.GetFileName(path)
        };
        (List<CadEntity> shapes, template.Width, template.Height) = DetailOps.Normalize(inches);

        // Pre-point the component at the product it is a drawing of, when the
        // file name names a part in the library.
        Part? hit = MatchPart(stem, parts);
        // With no match, PartIds keeps whatever DetailTemplate starts with.
        if (hit is not null) template.PartIds = [hit.Id];

        var notes = new List<string>();
        if (file.UnitsGuessed) notes.Add("units not set in the file (inches assumed)");
        if (dropped.Count > 0)
            notes.Add($"left out the busiest layer(s) {string.Join(", ", dropped.Select(l => l.Replace("BG|", "")))}");
        // Note is an empty string when there is nothing to report.
        return new Imported(template, shapes, string.Join("; ", notes));
    }

    /// <summary>
    /// Finds the library part a drawing file belongs to from its NAME: common
    /// drawing suffixes are stripped, then the whole stem, its dashed and
    /// spaced spellings and each of its longer words are looked up in turn.
    /// </summary>
    public static Part? MatchPart(string fileName, PartIndex parts)
    {
        string stem = fileName.Trim();
        // Suffixes are tried once each, in this order, so "pump_3d_dwg" loses both "_dwg" and
        // "_3d", while "pump_dwg_3d" only loses "_3d".
        foreach (string suffix in new[] { "_dwg", "-dwg", " dwg", "_drawing", " drawing", "_2d", " 2d", "_3d", " 3d" })
            if (stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                stem = stem[..^suffix.Length];

        var candidates = new List<string> { stem, stem.Replace('_', '-'), stem.Replace('_', ' ') };
        // Each word on its own. Words of 4+ chars only: a short word would
        // otherwise resolve to an unrelated catalogue number.
        candidates.AddRange(stem.Split([' ', '_', '(', ')', ','], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 4));

        // The first candidate with a hit wins. The order is the whole stem, then its dashed and
        // spaced forms, then words in file order. Distinct drops the repeats a stem without
        // underscores produces.
        foreach (string c in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Part? hit = parts.FindBest(c);
            if (hit is not null) return hit;
        }

        return null;
    }
}
