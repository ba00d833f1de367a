/*
 * Turns a Q360 job CSV export into the design's sold list and shows that list against what was
 * designed. Refresh has SoldCheck compare the workspace design with the part index, filters the
 * rows, wraps them as display rows and builds a one-line summary. UpdateFromQ360Async runs a fixed
 * sequence: confirm, pick a file, read it in the background, plan the sync, confirm again, apply,
 * notify the workspace, then refresh. Describe renders a plan as the confirmation text, and
 * SoldRowVm formats one comparison row. The sold list itself lives in the workspace design; this
 * class keeps only the filter flag and the derived Rows and Summary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Desktop.Services;
using Headend.Integrations.Q360;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The Sold tab. The numbers on the Design tab come from here — one sold list,
/// parsed from Q360's own export.
/// </summary>
public sealed partial class SoldViewModel : ObservableObject
{
    /// <summary>
    /// Every read of the design, job and services goes through this workspace, so the view model
    /// never holds its own copy of the sold list.
    /// </summary>
    private JobWorkspaceViewModel _ws;

    public SoldViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
        Rows = new List<SoldRowVm>();
        Summary = "";
    }

    [ObservableProperty] public partial List<SoldRowVm> Rows { get; set; }

    [ObservableProperty] public partial string Summary { get; set; }

    /// <summary>
    /// Show only the rows where the sold quantity differs from the design.
    /// </summary>
    [ObservableProperty] public partial bool OnlyDifferences { get; set; }

    /// <summary>
    /// Toggling the filter rebuilds Rows from a fresh comparison rather than filtering the rows
    /// already shown.
    /// </summary>
    partial void OnOnlyDifferencesChanged(bool value) => Refresh();

    public bool IsEmpty => _ws.Design.SoldItems.Count == 0;
    public bool CanEdit => _ws.Services.CanEdit;

    public void Refresh()
    {
        var compare = SoldCheck.Compare(_ws.Design, _ws.Services.PartIndex);
        // When OnlyDifferences is false every comparison row passes. When it is true, only rows
        // with a nonzero Difference pass.
        Rows = compare.Where(r => !OnlyDifferences || r.Difference != 0)
                      .Select(r => new SoldRowVm(r)).ToList();

        var sold = _ws.Design.SoldItems;
        // Lines with no PartId are counted once per distinct item code, so three lines of the same
        // unknown code count as 1.
        var unmatched = sold.Where(i => i.PartId == null).Select(i => i.ItemCode).Distinct().Count();
        // Counts only rows matched to the library that were actually sold. Designed-only rows with
        // Sold at 0 are not counted.
        var noSheet = compare.Count(r => r.PartId != null && r.Sold > 0 && !r.HasDataSheet);
        // Blank order numbers are dropped and the rest are deduplicated and sorted, so "B2", "A1",
        // "" and "A1" become "A1, B2".
        var orders = string.Join(", ", sold.Select(i => i.OrderNo).Where(o => o.Length > 0)
                                           .Distinct().OrderBy(o => o));
        // With 40 sold lines over 12 sold parts and 2 unknown codes, this reads "40 sold lines ·
        // 12 parts · orders A1, B2 · 2 not in the parts library". An empty sold list gives an
        // empty summary.
        Summary = sold.Count == 0
            ? ""
            : $"{sold.Count:N0} sold lines · {compare.Count(r => r.Sold > 0):N0} parts · orders {orders}"
              + (unmatched > 0 ? $" · {unmatched} not in the parts library" : "")
              + (noSheet > 0 ? $" · {noSheet} missing a data sheet" : "");

        // IsEmpty is computed from the design rather than stored, so its change has to be raised
        // by hand once the rows are rebuilt.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private async Task UpdateFromQ360Async()
    {
        // Without a dialog service the command cannot confirm or pick a file, so it does nothing.
        if (_ws.Dialogs is not { } dialogs) return;

        // A job that already holds sold items had an earlier import, so the shorter wording is shown.
        var question = _ws.Design.SoldItems.Count > 0
            ? $"This updates the sold items from a new export of the same job.\n\nLabor, travel and misc lines are skipped. Nothing is changed in Q360."
            : "This imports the job's sold items from a Q360 job CSV export.\n\nIf that job's design was already imported, the imported parts are used — what the customer was sold, not what was drawn.\n\nThe CSV needs the Item Code, Part #, item Description, and the order number.\n\nIn Q360, open the job, right-click any part on its Pick List, choose Export to CSV, and send or save that file.";

        if (!await dialogs.ConfirmAsync("Sold items", question, "Choose a file")) return;

        var path = await dialogs.PickFileAsync("Q360 job export", "CSV", "*.csv");
        if (path == null) return;

        Q360JobExport export;

        try
        {
            // The parse runs on a thread-pool thread so the UI stays responsive. Any exception it
            // throws is shown as a message, and nothing is changed.
            export = await System.Threading.Tasks.Task.Run(() => Q360JobItemsCsvReader.Read(path));
        }
        catch (System.Exception e)
        {
            await dialogs.ShowMessageAsync("Can't read that file", e.Message);
            return;
        }

        // Planning only compares the existing sold items with the export lines. Nothing is applied
        // until the second confirmation below.
        var plan = SoldItemSyncPlan.Plan(_ws.Design.SoldItems, export.Lines);

        if (plan.Changed.Count == 0 && plan.Added.Count == 0 && plan.Removed.Count == 0)
        {
            await dialogs.ShowMessageAsync("Sold items",
                $"{export.ProjectNo} — nothing sold in that export but labor, travel and misc.\n\n" +
                $"{export.SkippedLabor:N0} of those lines were skipped. If this really is the job's full export, the sold list is already current.");
            return;
        }

        var msg = $"Job {export.ProjectNo} — {export.Lines.Count:N0} sold lines.\n\n" +
                  Describe(plan, _ws.Services.PartIndex, export.SkippedLabor);

        if (_ws.Design.SoldItems.Count == 0)
            msg += "\n\nNothing was imported before.";

        if (!await dialogs.ConfirmAsync("Sold items", msg))
            return;

        // Order matters here. ApplySold updates the design first, so the notifications and Refresh
        // that follow read the new sold list.
        _ws.Design.ApplySold(plan, _ws.Services.PartIndex, _ws.Services.CurrentUser);
        _ws.Job.Q360ProjectId = export.ProjectNo;

        // The design numbers come from here — they've changed, so anything drawn from them is stale.
        _ws.NotifySoldChanged();
        _ws.Changed();

        Refresh();

        int skippedLabor = export.SkippedLabor;

        // This notice comes after the apply, so it only appears when the import went through.
        if (skippedLabor > 0)
            await dialogs.ShowMessageAsync("Sold items",
                $"{skippedLabor:N0} labor / travel / misc lines were left out.\n\n" +
                "The Design tab compares what it found on the sheets against this list — item for item. " +
                "A labor line isn't drawn on any sheet, so left in it would show up there as a line that wasn't sold.");
    }

    /// <summary>
    /// What the sync would actually do, for the confirmation dialog.
    /// A part that isn't in the parts library gets a mention.
    /// </summary>
    public static string Describe(SoldItemSyncPlan plan, PartIndex parts, int skippedLabor = -1)
    {
        // skippedLabor defaults to -1, so callers that pass no count get no skipped-lines line.
        var results = new StringBuilder();

        if (plan.Added.Count > 0)
        {
            // An added line counts as unmatched only when neither its item code nor its part
            // number finds a library part. Unmatched lines are counted per distinct item code.
            var unmatched = plan.Added
                .Where(l => parts.FindByItemCode(l.ItemCode) == null && parts.Find(l.PartNumber) == null)
                .Select(l => l.ItemCode).Distinct().Count();
            results.AppendLine($"New lines: {plan.Added.Count:N0} ({plan.Added.Select(l => l.ItemCode).Distinct().Count():N0} different parts"
                               + (unmatched > 0 ? $", {unmatched} not in the parts library)" : ")"));
        }
        if (plan.Changed.Count > 0) results.AppendLine($"Changed lines: {plan.Changed.Count:N0}");
        if (plan.Removed.Count > 0) results.AppendLine($"Lines no longer in Q360 (removed here): {plan.Removed.Count:N0}");
        if (plan.Unchanged > 0)    results.AppendLine($"Unchanged: {plan.Unchanged:N0}");
        if (skippedLabor > 0)      results.AppendLine($"Labor / travel / misc lines skipped: {skippedLabor:N0}");

        // Under the counts, list the changed lines with their new numbers, and the removals — at most 12.
        var changes = plan.Changed.Select(c => $"  {c.Incoming.PartNumber}: {c.Existing.Quantity:0.##} → {c.Incoming.Quantity:0.##}  {c.Incoming.Description}")
            .Concat(plan.Removed.Select(r => $"  removed {r.Quantity:0.##} × {r.PartNumber}  {r.Description}"))
            .Take(12).ToList();
        // Changed lines come before removals and the list stops at 12, so with 12 or more changed
        // lines no removal is listed. An empty list skips the Changes heading.
        if (changes.Count > 0)
        {
            results.AppendLine();
            results.AppendLine("Changes:");
            foreach (var line in changes) results.AppendLine(line);
        }

        // Each added line's area is mapped to a floor name. Areas that give null are dropped by
        // OfType<string>, and the rest are deduplicated and sorted.
        var floors = plan.Added.Select(l => SoldCheck.FloorFromArea(l.Area)).OfType<string>().Distinct().OrderBy(s => s).ToList();
        if (floors.Count > 0)
            results.AppendLine().AppendLine("Floors added if missing: " + string.Join(", ", floors));

        results.AppendLine().Append("Only Headend changes. Nothing is changed in Q360, and no prices are kept.");
        return results.ToString();
    }
}

/// <summary>
/// Turns one SoldVsDesigned row into fixed display strings, all computed once in the constructor.
/// </summary>
public sealed class SoldRowVm
{
    public SoldRowVm(SoldVsDesigned r)
    {
        System = r.System;
        Manufacturer = r.Manufacturer;
        PartNumber = r.PartNumber;
        Description = r.Description;
        // Sold uses "0.##", so 2.5 shows as "2.5" and 3 shows as "3". Designed uses the default
        // ToString.
        Sold = r.Sold.ToString("0.##");
        Designed = r.Designed.ToString();
        // A positive difference means more was designed than sold. The sign is flipped for the
        // other case so it shows as a plain amount.
        Difference = r.Difference == 0 ? "" : r.Difference > 0 ? $"+{r.Difference:0.##} over" : $"{-r.Difference:0.##} not in design";
        // There are three states: no PartId means the part was not matched to the library,
        // otherwise the cell shows a check mark or "missing".
        DataSheet = r.PartId == null ? "not in library" : r.HasDataSheet ? "✓" : "missing";
    }

    public string System { get; }
    public string Manufacturer { get; }
    public string PartNumber { get; }
    public string Description { get; }
    public string Sold { get; }
    public string Designed { get; }
    public string Difference { get; }
    public string DataSheet { get; }
}
