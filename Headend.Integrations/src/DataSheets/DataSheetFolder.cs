using Headend.Core.Library;
using Headend.Integrations.Csv;

namespace Headend.Integrations.DataSheets;

/// <summary>
/// Matches datasheet folders to the databank. A CSV manifest in a vendor's folder —
/// with PartNumber and File columns — names the file for each part; the folder name
/// gives the vendor. PDFs arriving with none of that still match by the part number
/// in their file name: <c>QT-LPM-AD-02_install.pdf</c>.
/// </summary>
public static class DataSheetFolder
{
    private static readonly HashSet<string> Allowed =
    new(StringComparer.OrdinalIgnoreCase) { ".pdf", ".dwg", ".dxf" };

    public static DataSheetPlan Plan(string folder, IReadOnlyList<Part> parts)
    {
        var byNumber = parts.GroupBy(p => Key(p.PartNumber))
                        .ToDictionary(g => g.Key, g => g.ToList());
        var plan = new DataSheetPlan();
        // The trailing separator makes the prefix test on manifest paths stop at a folder
        // boundary, so a sibling such as "docs2" does not pass for "docs".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        // Pairs of part Id and lower-cased file name, shared by the manifest pass and the PDF pass
        // so neither plans the same attachment twice.
        var seen = new HashSet<(Guid, string)>();
        // Files a manifest row has already placed; the PDF pass skips them so a file name cannot
        // override the manifest.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var manifest in Directory.EnumerateFiles(folder, "manifest.csv",
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                     MatchCasing = MatchCasing.CaseInsensitive }))
        {
            var dir = Path.GetDirectoryName(manifest)!;
            // A folder named "Acme_Corp" gives the hint "Acme Corp".
            var brandHint = Path.GetFileName(dir).Replace('_', ' ');  // one vendor per folder
            var csv = CsvTable.Load(manifest);

            if (!csv.HasColumn("PartNumber") || !csv.HasColumn("File"))
                throw new InvalidDataException(manifest + " needs PartNumber and File columns.");

            foreach (var row in csv.Rows)
            {
                // A row naming "..\\x.pdf" resolves outside the root and is dropped by the next
                // check.
                var file = Path.GetFullPath(Path.Combine(dir, row["File"].Trim()));
                if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Allowed.Contains(Path.GetExtension(file))) continue;
                if (!File.Exists(file)) continue;

                used.Add(file);
                Resolve(row["PartNumber"].Trim(), file, brandHint, byNumber, seen, plan);
            }
        }

        // PDFs with no manifest row. Longest key first, so a whole number is tried
        // before a shorter number contained in it.
        var ordered = byNumber.Keys.Where(k => k.Length >= 5).OrderByDescending(k => k.Length).ToList();

        foreach (var file in EnumeratePdfs(folder))
        {
            // Every PDF is counted here, including ones the manifest already placed and ones that
            // end up unmatched.
            plan.PdfsFound++;
            var full = Path.GetFullPath(file);
            if (used.Contains(full)) continue;

            var name = Path.GetFileNameWithoutExtension(file);
            // "QT-LPM-AD-02_install" becomes "QT-LPM-AD-02", so install guides match the same part
            // as the datasheet.
            if (name.EndsWith("_install", StringComparison.OrdinalIgnoreCase))
                name = name[..^"_install".Length];
            // The hint comes from the PDF's own folder, not from the folder that was walked.
            var brand = Path.GetFileName(Path.GetDirectoryName(full)!).Replace('_', ' ');

            var key = Key(name);
            if (!byNumber.ContainsKey(key))
            {
                // A name like "QTLPMAD02REVB" matches the key "QTLPMAD02" here, and the longer key
                // wins over "LPMAD02" because of the ordering.
                var hit = ordered.FirstOrDefault(k => key.Contains(k, StringComparison.Ordinal));
                if (hit is null) { plan.Unmatched.Add(Path.GetFileName(file)); continue; }
                name = byNumber[hit][0].PartNumber;
            }
            Resolve(name, full, brand, byNumber, seen, plan);
        }
        return plan;
    }

    private static void Resolve(string partNumber, string file, string brandHint,
        Dictionary<string, List<Part>> byNumber, HashSet<(Guid, string)> seen, DataSheetPlan plan)
    {
        // Only manifest numbers can miss here; the PDF pass calls this only with a number whose
        // key is known.
        if (!byNumber.TryGetValue(Key(partNumber), out var matches)) { plan.NotFound.Add(partNumber); return; }

        // A number is not a key. The same datasheet is sometimes attached to two parts
        // entered twice, so when more than one part matches, prefer the vendor the
        // folder names.
        var part = matches.Count == 1
            ? matches[0]
            : matches.FirstOrDefault(p => Key(p.Manufacturer) == Key(brandHint)) ?? matches[0];

        Attach(part, file, plan, seen);
    }

    private static void Attach(Part part, string file, DataSheetPlan plan,
        HashSet<(Guid, string)> seen)
    {
        var name = Path.GetFileName(file);
        // The check is by file name, not path, so two copies of one file name in different folders
        // attach only once per part.
        if (!seen.Add((part.Id, name.ToLowerInvariant()))) return;          // same pair given twice

        // An existing document with the same name counts as already attached, even if its content
        // differs.
        if (part.Documents.Any(d => d.FileName.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { plan.AlreadyAttached++; return; }

        plan.ToAdd.Add(new DataSheetMatch(part, file));
    }

    /// <summary>CAD drawing by extension, install guide by the <c>_install</c> suffix,
    /// datasheet otherwise.</summary>
    public static PartDocumentKind KindOf(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        if (ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            return PartDocumentKind.CadBlock;

        return Path.GetFileNameWithoutExtension(fileName)
                   .EndsWith("_install", StringComparison.OrdinalIgnoreCase)
            ? PartDocumentKind.InstallManual
            : PartDocumentKind.DataSheet;
    }

    /// <summary>Letters and digits only, upper case. One set of rules, used for both
    /// sides.</summary>
    private static string Key(string s) =>
        new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Every PDF below the folder, any casing of the extension; folders that
    /// cannot be read are skipped.</summary>
    private static IEnumerable<string> EnumeratePdfs(string folder) =>
        Directory.EnumerateFiles(folder, "*.pdf",
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                     MatchCasing = MatchCasing.CaseInsensitive });
}
