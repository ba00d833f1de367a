using System.Linq;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Headend.Core.Jobs;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Searching rules for the searchable dropdowns.
/// </summary>
public static class PickerFilters
{
    /// <summary>Filter predicate for AutoCompleteBox searching a part's text.</summary>
    public static readonly AutoCompleteFilterPredicate<object?> Part = PartOption.Matches;
}

/// <summary>Presentation helpers for enum labels.</summary>
public static class Labels
{
    /// <summary>
    /// Splits a PascalCase name into words, lower-casing each word after the first.
    /// </summary>
    public static string Words(object? value) =>
        string.Concat((value?.ToString() ?? "")
            .Select((ch, i) => i > 0 && char.IsUpper(ch) && !char.IsUpper(value!.ToString()![i - 1])
                ? $" {char.ToLowerInvariant(ch)}" : ch.ToString()));

    /// <summary>An enum (or any bindable object) as words for its label.</summary>
    public static readonly IValueConverter WordsText =
        new FuncValueConverter<object?, string>(Words);

    /// <summary>The responsibility picker's labels.</summary>
    public static readonly IValueConverter ResponsibilityText =
        new FuncValueConverter<Responsibility, string>(r => r switch
        {
            Responsibility.Us => "By us",
            Responsibility.Others => "By others",
            Responsibility.Existing => "Existing",
            _ => r.ToString()
        });
}
