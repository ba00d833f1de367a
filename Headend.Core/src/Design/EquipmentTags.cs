using System.Text.RegularExpressions;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Design;

/// <summary>Normalises device tags the way an editor would: when a generic head end device's
/// part calls for another type, the device takes that type and an EQ tag takes the new type's
/// prefix. Within a prefix the numbering runs 1… by current number, then manual order.</summary>
public static class EquipmentTags
{
    public sealed record Change(Device Device, string OldTag,
        string NewTag, string? NewType);

    /// <summary>The corrections a tag-normalising editor would make to this closet's gear —
    /// empty when every tag already agrees with its part and position. Applying them is the
    /// caller's decision (it's a saved edit), so <see cref="Plan"/> is side-effect free.</summary>
    public static List<Change> Plan(JobDesign job, PartIndex parts, Guid closetId)
    {
        var equipment = job.Equipment(closetId).ToList();
        var typeOf = equipment.ToDictionary(d => d.Id, d =>
            d.TypeKey == ComponentTypes.HeadEndOther.Key &&
            parts.Get(d.PartId) is { } p && AutoDesigner.TypeFor(p) is var t && t != d.TypeKey
                ? t : d.TypeKey);

        // Renumber per prefix by current number, then device order; a device whose prefix
        // changed goes to the end of its new prefix.
        var pass = new List<(Device Dev, string Prefix, int Num)>();
        // Tags not of the form letters-dash-digits are left out of renumbering entirely, so they
        // are never retagged.
        foreach (var d in equipment)
            if (Regex.Match(d.Tag.Trim(), @"^([A-Za-z]+)-(\d+)$") is { Success: true } m)
            {
                // Case is folded so "eq-2" and "EQ-2" share a group; a tag that differs only in
                // case still counts as a change below.
                var prefix = m.Groups[1].Value.ToUpperInvariant();
                // Only an EQ tag takes the new type's prefix.
                if (typeOf[d.Id] != d.TypeKey && prefix == "EQ")
                    prefix = AutoDesigner.TagPrefix(typeOf[d.Id]);
                // A kept prefix keeps its number for ordering; a changed prefix sorts after every
                // existing number (int.MaxValue), then by SortOrder. Example: EQ-3 retyped to a
                // prefix holding X-1 and X-2 becomes X-3.
                pass.Add((d, prefix, prefix == m.Groups[1].Value.ToUpperInvariant()
                    ? int.Parse(m.Groups[2].Value) : int.MaxValue));
            }

        var changes = new List<Change>();
        foreach (var group in pass.GroupBy(x => x.Prefix))
        {
            var n = 1;
            // Duplicate numbers are separated by SortOrder and then pushed apart, e.g. two X-2
            // tags become X-2 and X-3.
            foreach (var x in group.OrderBy(x => x.Num).ThenBy(x => x.Dev.SortOrder))
            {
                var tag = $"{group.Key}-{n++}";
                var type = typeOf[x.Dev.Id] != x.Dev.TypeKey ? typeOf[x.Dev.Id] : null;
                // Only devices whose tag or type would differ produce a change, so an already
                // consistent closet yields an empty list.
                if (tag != x.Dev.Tag || type is not null)
                    changes.Add(new Change(x.Dev, x.Dev.Tag, tag, type));
            }
        }
        // A retyped device that couldn't be renumbered here (custom tag) keeps its tag but
        // still gets its new type.
        foreach (var d in equipment.Where(d =>
            typeOf[d.Id] != d.TypeKey && changes.All(c => c.Device != d)))
            changes.Add(new Change(d, d.Tag, d.Tag, typeOf[d.Id]));
        return changes;
    }

    public static void Apply(IEnumerable<Change> changes)
    {
        foreach (var c in changes)
        {
            c.Device.Tag = c.NewTag;
            // Null means the type is unchanged.
            if (c.NewType is not null) c.Device.TypeKey = c.NewType;
        }
    }
}
