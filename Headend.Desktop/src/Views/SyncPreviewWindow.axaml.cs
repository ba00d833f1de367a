/*
 * Turns a part sync plan into a read-only summary window showing four counts and a capped list of
 * readable lines. The constructor fills every property before binding. Apply closes with true and
 * cancel with false, so the caller learns the choice.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Headend.Core.Library.Sync;

namespace Headend.Desktop.Views;

/// <summary>
/// Shows the outcome of a reference-data sync before it's applied, so staff know what they're about
/// to change rather than finding out afterwards.
/// </summary>
public partial class SyncPreviewWindow : Window
{
    /// <summary>
    /// Lines past this cap collapse into one trailing summary line.
    /// </summary>
    const int MaxLines = 500;

    public string FileLine { get; } = "";

    public string AddedCount { get; } = "0";

    public string ChangedCount { get; } = "0";

    public string MissingCount { get; } = "0";

    public string UnchangedCount { get; } = "0";

    public List<string> Lines { get; } = new();

    public SyncPreviewWindow() => InitializeComponent();

    public SyncPreviewWindow(PartSyncPlan plan, string fileName)
    {
        FileLine = $"From {fileName}";

        AddedCount = plan.Added.Count.ToString("N0");
        ChangedCount = plan.Changed.Count.ToString("N0");
        MissingCount = plan.Missing.Count.ToString("N0");
        UnchangedCount = plan.Unchanged.ToString("N0");

        // Problems come first, then changed, missing and new parts; truncation cuts from the end,
        // so new parts are dropped first.
        Lines.AddRange(plan.Problems.Select(p => $"⚠  {p}"));
        Lines.AddRange(plan.Changed.Select(c => $"Changed  {c.Part.Manufacturer} {c.Part.PartNumber}: {string.Join(", ", c.ChangedFields)}"));
        Lines.AddRange(plan.Missing.Select(p => $"Not in file  {p.Manufacturer} {p.PartNumber} (kept, marked)"));
        Lines.AddRange(plan.Added.Select(r => $"New  {r.Manufacturer} {r.RawPartNumber} — {r.Description}"));

        // Example: 620 lines keep the first 500, then "…and 120 more" is appended, giving 501
        // entries.
        if (Lines.Count > MaxLines)
        {
            var hidden = Lines.Count - MaxLines;
            Lines.RemoveRange(MaxLines, hidden);
            Lines.Add($"…and {hidden:N0} more");
        }

        // The properties are get-only and raise no change notices, so they are filled before the
        // view binds to them.
        DataContext = this;
        InitializeComponent();
    }

    void OnApply(object? sender, RoutedEventArgs e) => Close(true);
    void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
