namespace Headend.Core.Library.Sync;

/// <summary>What an import would change, decided before anything is written.</summary>
public sealed class PartSyncPlan
{
    public List<Q360PartRecord> Added { get; } = [];
    public List<PartChange> Changed { get; } = [];
    public List<Part> Missing { get; } = [];
    public List<string> Problems { get; } = [];
    /// <summary>
    /// Counts records that matched an existing part with no field differences and were not flagged
    /// missing.
    /// </summary>
    public int Unchanged { get; set; }
    /// <summary>
    /// Problems and Unchanged alone do not count as changes.
    /// </summary>
    public bool HasChanges => Added.Count > 0 || Changed.Count > 0 || Missing.Count > 0;
}

public sealed record PartChange(Part Part, Q360PartRecord Incoming, IReadOnlyList<string> ChangedFields);

/// <summary>
/// Diffs a fresh Q360 export against the library and applies the result. The diff is pure and
/// separate from <b>Apply</b> so the Part Library page can show exactly what an import is about
/// to do before anyone says go, which is the only honest way to run something this blunt for
/// the whole catalogue.
/// </summary>
public static class PartSync
{
    public static PartSyncPlan Plan(IEnumerable<Q360PartRecord> incoming, IEnumerable<Part> library, DateTimeOffset now)
    {
        var plan = new PartSyncPlan();
        // When two library parts share an item code, only the first is matched; the other is never
        // updated or marked missing.
        var byCode = library.Where(p => p.Q360 is not null)
                            .GroupBy(p => Key(p.Q360!.ItemCode))
                            .ToDictionary(g => g.Key, g => g.First());
        // Keys already handled in this export, used both to skip duplicates and to find library
        // parts the export no longer lists.
        var seen = new HashSet<string>();

        foreach (var record in incoming)
        {
            var code = Key(record.ItemCode);
            // An empty or whitespace-only code cannot be matched, so the record is reported and
            // dropped rather than added as a new part.
            if (code.Length == 0) { plan.Problems.Add($"Line {record.SourceLine}: no item code (Master No.), skipped."); continue; }
            // Only the first occurrence of a code is planned; later lines with the same code are
            // reported and skipped.
            if (!seen.Add(code))
            {
                plan.Problems.Add($"Line {record.SourceLine}: item code '{record.ItemCode}' appears more than once, skipped.");
                continue;
            }

            if (!byCode.TryGetValue(code, out var existing))
            {
                plan.Added.Add(record);
                continue;
            }

            var diff = Diff(existing.Q360!, record.ToInfo(now));
            // A part flagged missing on the last sync is listed as changed even with identical
            // data, so applying the plan clears the flag.
            if (diff.Count > 0 || existing.Q360!.MissingFromLastSync)
            {
                plan.Changed.Add(new PartChange(existing, record, diff.Count > 0 ? diff : ["Back in Q360"]));
            }
            else
            {
                plan.Unchanged++;
            }
        }

        foreach (var (code, part) in byCode)
        {
            // Parts already flagged missing are not listed again, so a second import without them
            // shows no change.
            if (!seen.Contains(code) && !part.Q360!.MissingFromLastSync) plan.Missing.Add(part);
        }
        return plan;
    }

    /// <summary>
    /// Applies a reviewed plan. Identity fields follow Q360 unless an engineer has edited
    /// them away from what the system wrote, in which case the engineer's version survives a
    /// re-import.
    /// </summary>
    public static List<Part> Apply(PartSyncPlan plan, string user, DateTimeOffset now)
    {
        var added = new List<Part>();

        foreach (var record in plan.Added)
        {
            // Each added record becomes a new part with Q360 as its source and its item code kept
            // as an alias for later lookups.
            var info = record.ToInfo(now);
            var part = new Part { Source = PartSource.Q360, Q360 = info, CreatedAt = now, CreatedBy = user, UpdatedAt = now, UpdatedBy = user };
            SetIdentityFrom(part, info);
            part.Aliases.Add(new PartAlias { PartId = part.Id, Code = info.ItemCode, Kind = PartAliasKind.Q360ItemCode });
            added.Add(part);
        }

        foreach (var change in plan.Changed)
        {
            var part = change.Part;
            var was = part.Q360!;
            var incoming = change.Incoming.ToInfo(now);

            // Only follow Q360 when the engineer has not changed the field. They fixed it on
            // purpose and a nightly import should not quietly undo that.
            if (part.Manufacturer == was.Manufacturer) part.Manufacturer = incoming.Manufacturer;
            // Compared against the previous Q360 values rather than the new ones, so a field only
            // follows Q360 while it still equals what the last import wrote.
            if (part.Description == was.Description) part.Description = incoming.Description;
            if (part.Category == was.Category) part.Category = incoming.Category;
            if (part.SubCategory == was.SubCategory) part.SubCategory = incoming.SubCategory;
            // The part number is stored cleaned, so the comparison has to clean the old raw number
            // the same way to detect an engineer's edit.
            if (part.PartNumber == PartNumberCleaner.Clean(was.RawPartNumber, was.ItemCode))
                part.PartNumber = PartNumberCleaner.Clean(incoming.RawPartNumber, incoming.ItemCode);

            // Replacing the whole record also resets MissingFromLastSync, which is what lets a
            // returning part drop its flag.
            part.Q360 = incoming; // the archived export, always current
            part.Touch(user);
            part.UpdatedAt = now;
        }

        foreach (var part in plan.Missing)
        {
            // Missing parts are flagged, never removed, so their history and edits stay in the
            // library.
            part.Q360!.MissingFromLastSync = true;
            part.Touch(user);
            part.UpdatedAt = now;
        }

        return added;
    }

    static void SetIdentityFrom(Part part, Q360PartInfo info)
    {
        part.Manufacturer = info.Manufacturer;
        part.PartNumber = PartNumberCleaner.Clean(info.RawPartNumber, info.ItemCode);
        part.Description = info.Description;
        part.Category = info.Category;
        part.SubCategory = info.SubCategory;
    }

    /// <summary>
    /// Compares what Q360 exported, not the part's current fields, so an engineer's edit alone
    /// never shows as a change.
    /// </summary>
    static List<string> Diff(Q360PartInfo a, Q360PartInfo b)
    {
        var changed = new List<string>();
        if (a.ItemType != b.ItemType) changed.Add("Type");
        if (a.RawPartNumber != b.RawPartNumber) changed.Add("Part No.");
        if (a.Description != b.Description) changed.Add("Description");
        if (a.Manufacturer != b.Manufacturer) changed.Add("Manufacturer");
        if (a.Category != b.Category) changed.Add("Category");
        if (a.SubCategory != b.SubCategory) changed.Add("Sub Category");
        if (a.IsInactive != b.IsInactive) changed.Add("Inactive");
        if (a.IsDiscontinued != b.IsDiscontinued) changed.Add("Discontinued");
        if (a.Comment != b.Comment) changed.Add("Comment");
        if (a.Notes != b.Notes) changed.Add("Notes");
        return changed;
    }

    /// <summary>
    /// Item codes match regardless of surrounding spaces and case, so " ab-12 " and "AB-12" are the
    /// same part.
    /// </summary>
    static string Key(string code) => code.Trim().ToUpperInvariant();
}
