/*
 * Supplies editable starter checklists and merges a template's items into a checklist without
 * duplicating any. Apply copies the existing items and appends each template text that is neither
 * blank nor already present. Two texts count as the same when they match ignoring case and runs of
 * spaces. From turns a checklist back into a template, and AddOrReplace inserts a template or
 * swaps out the one with the same trimmed, case-insensitive name.
 */
namespace Headend.Core.Scheduling;

public static class ChecklistTemplates
{
    /// <summary>Starter templates that are easy to edit.</summary>
    public static List<ChecklistTemplate> Starters() => new()
    {
        new ChecklistTemplate { Name = "Door rough-in", Items = ["Back box / conduit in place", "Cable pulled to door", "Cable labeled both ends", "Cable tested", "Photo taken"] },
        new ChecklistTemplate { Name = "Door trim-out and test", Items = ["Reader mounted and wired", "Lock / strike wired", "Door contact wired", "REX wired", "Door tested: card, REX, held and forced alarms", "Photo taken"] },
        new ChecklistTemplate { Name = "Closet start-up", Items = ["Panels mounted and labeled", "Power supplies wired and tested", "Batteries installed and dated", "Network connected", "Panels online with the server", "Photo of the closet"] },
    };

    /// <summary>Append the template's items that aren't already there. Returns the new list.</summary>
    public static List<ChecklistItem> Apply(IEnumerable<ChecklistItem> existing, ChecklistTemplate template, out int added)
    {
        var items = existing.ToList();
        // For example, "Cable  tested" and "cable tested" give the same key.
        var have = items.Select(c => Clean(c.Text)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        added = 0;
        foreach (var text in template.Items ?? [])
        {
            var t = text?.Trim() ?? "";
            // HashSet.Add returns false when the key was already seen, so this also skips repeats
            // within the template itself.
            if (t.Length == 0 || !have.Add(Clean(t))) continue;
            items.Add(new ChecklistItem { Text = t });
            added++;
        }
        return items;
    }

    public static ChecklistTemplate From(string name, IEnumerable<ChecklistItem> items) =>
        new() { Name = name.Trim(), Items = items.Select(c => c.Text.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };

    public static void AddOrReplace(List<ChecklistTemplate> list, ChecklistTemplate template)
    {
        var i = list.FindIndex(t => t.Name.Trim().Equals(template.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            list.Add(template);
            return;
        }
        // The replacement takes the old template's Id.
        template.Id = list[i].Id;
        list[i] = template;
    }

    /// <summary>
    /// Splits only on the space character, so tabs and other whitespace are left in place.
    /// </summary>
    static string Clean(string s) => string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
