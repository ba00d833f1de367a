using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

/// <summary>A searchable wrapper so the "add part" box can narrow by manufacturer or part number.</summary>
public sealed class PartOption(Part part)
{
    public Part Part { get; } = part;
    public string Display { get; } = $"{part.Manufacturer} {part.PartNumber} — {part.Description}".Trim();
    /// <summary>
    /// Lowercased once here so Matches only has to lowercase the search terms.
    /// </summary>
    public string SearchText { get; } = $"{part.Manufacturer} {part.PartNumber} {part.Description} {part.Q360?.ItemCode}".ToLowerInvariant();

    public override string ToString() => Display;
    /// <summary>
    /// Equality by part id lets a freshly built option select the one already in the list.
    /// </summary>
    public override bool Equals(object? obj) => obj is PartOption o && o.Part.Id == Part.Id;
    public override int GetHashCode() => Part.Id.GetHashCode();

    /// <summary>
    /// Narrows by manufacturer, part number, or anything else in the description: every
    /// space-separated term has to appear, matched as a substring against the option's search text.
    /// </summary>
    public static bool Matches(string? search, object? item) => item is PartOption o
        && (search ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(o.SearchText.Contains);
}

/// <summary>
/// A "per N" rule for a setup part, shown as a dropdown option.
/// </summary>
public sealed record PerChoice(SetupPer Per, string Label)
{
    public override string ToString() => Label;

    /// <summary>
    /// The first entry doubles as the fallback when a part's rule isn't in this list.
    /// </summary>
    public static IReadOnlyList<PerChoice> All { get; } =
    [
        new(SetupPer.Closet,                   "per closet"),
        new(SetupPer.PowerSupply,              "per power supply"),
        new(SetupPer.Enclosure,                "per enclosure"),
        new(SetupPer.PoweredItems,             "per N locks / powered items"),
        new(SetupPer.Doors,                    "per N doors"),
    ];
}

/// <summary>
/// An editable row for one of the job-wide parts list entries (<see cref="SetupPart"/>). It edits
/// the job directly: a part, a quantity, and how it scales with the job.
/// </summary>
public sealed partial class SetupPartRow : ObservableObject
{
    private readonly JobOverviewViewModel owner;
    /// <summary>
    /// Rows point at the job's list by position, so removing an entry shifts later rows onto other
    /// entries until they are rebuilt.
    /// </summary>
    private readonly int index;

    public SetupPartRow(JobOverviewViewModel owner, int index)
    {
        this.owner = owner;
        this.index = index;
    }

    /// <summary>
    /// Null once the index runs past the list, which makes every setter a no-op and every getter
    /// fall back to its default.
    /// </summary>
    private SetupPart? X => index < owner.P.ExtraParts.Count ? owner.P.ExtraParts[index] : null;

    /// <summary>Every part the owning sheet has offered, for the searchable editor's suggestion list.</summary>
    public List<PartOption> PartOptions => owner.PartOptions;

    public static IReadOnlyList<PerChoice> PerChoices => PerChoice.All;

    public PartOption? Part
    {
        get => X is { } x ? owner.OptionFor(x.PartId) : null;
        // A cleared selection is ignored so a part entry never loses its part.
        set { if (value is not null && X is { } x) { x.PartId = value.Part.Id; owner.Commit(); OnPropertyChanged(); } }
    }

    public decimal? Quantity
    {
        get => X?.Quantity ?? 1;
        // Fractions are truncated and negatives clamp to zero; an empty box stores 1, so 2.7
        // becomes 2 and -3 becomes 0.
        set { if (X is { } x) { x.Quantity = Math.Max(0, (int)(value ?? 1)); owner.Commit(); OnPropertyChanged(); } }
    }

    public PerChoice Per
    {
        // Falls back to "per closet" when there is no entry or its rule has no label here.
        get => PerChoice.All.FirstOrDefault(c => c.Per == X?.Per) ?? PerChoice.All[0];
        set
        {
            if (value is not null && X is { } x)
            {
                x.Per = value.Per;
                owner.Commit();
                OnPropertyChanged();
                // Switching the rule shows or hides the count box, so its visibility is raised as
                // well.
                OnPropertyChanged(nameof(ShowEvery));
            }
        }
    }

    /// <summary>The count half only matters for the two "per N of something" modes.</summary>
    public bool ShowEvery => X?.Per is SetupPer.PoweredItems or SetupPer.Doors;
    public decimal? Every
    {
        get => X?.Every ?? 8;
        // Clamped to at least 1 so "per N" never divides by zero; an empty box stores 8, and 0
        // becomes 1.
        set { if (X is { } x) { x.Every = Math.Max(1, (int)(value ?? 8)); owner.Commit(); OnPropertyChanged(); } }
    }

    /// <summary>Removes this part from the job.</summary>
    [RelayCommand]
    private void Remove() => owner.RemoveExtraPart(index);

    /// <summary>Re-raises every property so the bindings read the current entry again.</summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);
}

/// <summary>One cable row of the setup sheet, edited in the grid like the other rows.</summary>
public sealed partial class CableRow : ObservableObject
{
    [ObservableProperty]
    public partial string Letter { get; set; } = "";
    [ObservableProperty]
    public partial string Description { get; set; } = "";
}

/// <summary>One custom closet item's row, edited and saved as part of the setup sheet.</summary>
public sealed partial class CustomItemRow : ObservableObject
{
    /// <summary>
    /// The order matters if the wiring is stored or compared by position; the first entry is the
    /// default.
    /// </summary>
    public static readonly string[] WiringNames = ["Nothing (not wired to a board)", "1 input", "1 relay output", "1 reader port"];

    public string Key { get; set; } = "";
    [ObservableProperty]
    public partial string Name { get; set; } = "";
    [ObservableProperty]
    public partial string ShortName { get; set; } = "";
    [ObservableProperty]
    public partial string Wiring { get; set; } = WiringNames[0];
}

/// <summary>One step of a checklist preset being edited in the settings grid.</summary>
public sealed partial class ChecklistTemplateRow : ObservableObject
{
    /// <summary>A stable identity per row.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    [ObservableProperty]
    public partial string Name { get; set; } = "";
    [ObservableProperty]
    public partial string Items { get; set; } = "";
}

/// <summary>
/// A named pick in a dropdown. Two picks with the same id count as the same pick.
/// </summary>
public sealed record SetupChoice(Guid? Id, string Name)
{
    public override string ToString() => Name;

    /// <summary>
    /// Names are ignored, so a relabelled pick still matches; two picks with null ids are equal.
    /// </summary>
    public bool Equals(SetupChoice? other) => other is not null && other.Id == Id;
    public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>
/// An optional location, or <see cref="None"/> when it isn't anywhere specific.
/// </summary>
public sealed record LocationOption(Guid? Id, string Label)
{
    /// <summary>
    /// Shared instance, so record equality matches it against any other null-id option with the
    /// same label.
    /// </summary>
    public static readonly LocationOption None = new(null, "—");
    public override string ToString() => Label;
}
