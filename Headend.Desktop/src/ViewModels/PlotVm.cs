/*
 * Builds and runs a plot job from the Plot panel's settings. The constructor fills the output list
 * and defaults, then sets the output last. That loads the paper list, which picks a paper, which
 * fills Info through Describe. Changes to paper, sheets or scale rerun Describe, which lays out
 * the first sheet to preview size, scale and clipping. PlotAsync picks the sheets and either
 * writes a PDF or sends them to a printer, both on a background task. Busy blocks a second run,
 * and clearing the owner's Plot closes the panel on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Design;
using Headend.Core.Drawing;
using Headend.Desktop.Services;
using Headend.Output;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The Plot panel: what to print, what drawing, what scale, where to.
/// "PDF" is the only output that isn't a printer.
/// </summary>
public sealed partial class PlotVm : ObservableObject
{
    // ── Lookups ──────────────────────────────────────────────────────────────

    /// <summary>The paper-size names for the chosen output.</summary>
    [ObservableProperty] public partial List<string> Papers { get; set; }

    /// <summary>"PDF file" plus every printer on this machine.</summary>
    public List<string> Outputs { get; }

    /// <summary>
    /// Taken from the first sheet only, and empty when the job has no sheets.
    /// </summary>
    public string SheetSizeText { get; }

    /// <summary>Said when this machine has no printer, so only a PDF can be made.</summary>
    public string PrinterNote => Outputs.Count > 1 ? "" : "No printer is set up on this computer: plot to a PDF file.";

    /// <summary>
    /// Order matters: Picked tests entries 1 and 2 by position, and any other value plots all
    /// sheets.
    /// </summary>
    public static IReadOnlyList<string> SheetChoices { get; } = new[]
        { "All sheets", "This sheet", "Sheets changed since the last issue" };

    /// <summary>
    /// Fit maps entries 1 and 2 by position, and anything else fits to the paper.
    /// </summary>
    public static IReadOnlyList<string> ScaleChoices { get; } = new[]
        { "Fit to paper", "Full size (1:1)", "Half size (50%)" };

    /// <summary>
    /// Always the first entry of Outputs, and IsPrinter and PlotAsync tell PDF from a printer by
    /// comparing against it.
    /// </summary>
    const string Pdf = "PDF file";

    // ── Editable ─────────────────────────────────────────────────────────────

    readonly DrawingsViewModel _owner;
    /// <summary>
    /// Paper names with their width and height; Options looks a paper up by name, so the first of
    /// two equal names wins.
    /// </summary>
    List<(string Name, double W, double H)> _papers;

    [ObservableProperty] public partial string Output { get; set; }
    [ObservableProperty] public partial string Paper { get; set; }
    [ObservableProperty] public partial string Sheets { get; set; }
    [ObservableProperty] public partial string Scale { get; set; }
    [ObservableProperty] public partial bool BlackOnly { get; set; }
    [ObservableProperty] public partial bool ReducedNote { get; set; }
    [ObservableProperty] public partial decimal? Copies { get; set; }

    /// <summary>What the plot would do, computed as the settings change.</summary>
    [ObservableProperty] public partial string Info { get; set; }

    [ObservableProperty] public partial bool Busy { get; set; }

    public PlotVm(DrawingsViewModel owner)
    {
        _owner = owner;
        _papers = [];
        Papers = [];
        Info = "";
        // The printer list is read once here, so a printer added while the panel is open does not
        // appear.
        Outputs = [Pdf, .. OperatingSystem.IsWindows() ? WindowsPrinting.Printers() : UnixPrinting.Printers()];
        var first = owner.AllSheets.FirstOrDefault();
        SheetSizeText = first is null ? "" : $"Drawings are {first.Width:0.#} × {first.Height:0.#} in";
        Sheets = SheetChoices[0];
        Scale = ScaleChoices[0];
        BlackOnly = true;
        ReducedNote = true;
        Copies = 1;
        // Setting the output loads its papers and picks one, which describes the plot.
        Output = Pdf;
    }

    // ── Reactions ────────────────────────────────────────────────────────────

    partial void OnOutputChanged(string value)
    {
        // Papers load first so the paper pick and its description follow the new output before
        // IsPrinter is raised.
        LoadPapers();
        OnPropertyChanged(nameof(IsPrinter));
    }

    partial void OnPaperChanged(string value) => Describe();
    partial void OnSheetsChanged(string value) => Describe();
    partial void OnScaleChanged(string value) => Describe();

    /// <summary>Copies only make sense for an actual printer.</summary>
    public bool IsPrinter => Output != Pdf;

    /// <summary>
    /// A printer that reports no sizes falls back to the built-in list. The pick prefers a name
    /// containing "11 × 17", "Tabloid" (any case) or "11x17", then the first name, or null when the
    /// list is empty. Setting Paper to a different name reruns Describe.
    /// </summary>
    void LoadPapers()
    {
        _papers = Output == Pdf
            ? PaperSizes.All.ToList()
            : OperatingSystem.IsWindows()
                ? WindowsPrinting.PaperSizes(Output)
                : UnixPrinting.PaperSizes(Output);
        if (_papers.Count == 0) _papers = PaperSizes.All.ToList();
        Papers = _papers.Select(p => p.Name).ToList();
        Paper = Papers.FirstOrDefault(n => n.Contains("11 × 17") || n.Contains("Tabloid",
                    StringComparison.OrdinalIgnoreCase) || n.Contains("11x17"))
                ?? Papers.FirstOrDefault();
    }

    /// <summary>
    /// For example, "Half size (50%)" gives HalfSize and an unknown text gives FitToPaper.
    /// </summary>
    PlotFit Fit => Scale == ScaleChoices[1] ? PlotFit.FullSize
                 : Scale == ScaleChoices[2] ? PlotFit.HalfSize
                 : PlotFit.FitToPaper;

    /// <summary>
    /// Null when Paper matches no loaded size, which stops both Describe and PlotAsync.
    /// </summary>
    PlotOptions? Options()
    {
        var p = _papers.FirstOrDefault(x => x.Name == Paper);
        // A failed FirstOrDefault on a tuple list yields the default tuple, whose Name is null.
        return p.Name is null ? null
            : new PlotOptions(p.W, p.H, Fit, BlackOnly, ReducedNote, 0.2);
    }

    /// <summary>Which sheets the plot contains: the current one, all of them,
    /// or the ones changed since the job last went out.</summary>
    List<Sheet> Picked()
    {
        var all = _owner.AllSheets;
        // With no selected sheet this returns an empty list, which PlotAsync reports as nothing to
        // plot.
        if (Sheets == SheetChoices[1])
        {
            var current = _owner.SelectedSheet;
            return current is null
                ? new List<Sheet>()
                : new List<Sheet>(1) { current };
        }
        if (Sheets == SheetChoices[2])
        {
            // Changed since the last issue — read off the hashes the issue
            // recorded.
            var lastIssue = _owner.Ws.Job.Issues.LastOrDefault();
            // With no issue yet, every sheet counts as changed.
            if (lastIssue is null) return all;
            // A sheet is kept when the issue has no hash for its key or the stored hash differs
            // from its current content hash.
            return all.Where(s => !lastIssue.SheetHashes.TryGetValue(s.Key, out var h)
                                  || h != s.ContentHash).ToList();
        }
        return all;
    }

    /// <summary>
    /// Lays out only the first sheet as a sample, while the count comes from Picked. For example, a
    /// scale of 0.5 prints "50%" and warns that sheet scales are for full size, and a scale within
    /// 0.01 of 1 prints "true scale".
    /// </summary>
    void Describe()
    {
        var options = Options();
        if (options is null) { Info = ""; return; }

        var sheet = _owner.AllSheets.FirstOrDefault();
        if (sheet is null) { Info = ""; return; }

        var (pw, ph, scale, _, _) = Plotter.Layout(sheet, options);
        // The 0.01 margin keeps rounding from flagging a drawing that fits exactly.
        bool clips = sheet.Width * scale > pw + 0.01 || sheet.Height * scale > ph + 0.01;
        Info = $"{Picked().Count} sheet(s) · {sheet.Width:0.#} × {sheet.Height:0.#} " +
               $"drawing on {pw:0.#} × {ph:0.#} paper at {scale:0%}" +
               (clips ? " · the drawing is bigger than the paper: edges will be cut off" : "") +
               (Math.Abs(scale - 1) > 0.01 ? " · scales on the sheets are for full size" : " · true scale");
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    void Cancel() => _owner.Plot = null;

    [RelayCommand]
    async Task PlotAsync()
    {
        var dialogs = _owner.Ws.Dialogs;
        var options = Options();
        // Returns without a message when there is no dialog service, no matching paper, or a plot
        // already running.
        if (dialogs is null || options is null || Busy) return;

        var sheets = Picked();
        if (sheets.Count == 0)
        {
            await dialogs.ShowMessageAsync("Nothing to plot", "No sheets match. Pick another choice under Sheets.");
            return;
        }
        // Set after the empty check so that message path never leaves Busy on.
        Busy = true;
        try
        {
            if (Output == Pdf)
            {
                var path = await dialogs.SaveFileAsync(
                    "Save the plot as PDF",
                    (_owner.FileBaseName + " Plot " + Paper + ".pdf").Replace("×", "x"),
                    "PDF", "pdf");
                // A cancelled save dialog returns here, and the finally still clears Busy while
                // the panel stays open.
                if (path is null) return;
                // Runs off the UI thread, and the finished file is opened only after it is
                // written.
                await Task.Run(() => Plotter.WritePdf(sheets, path, options,
                    _owner.FileBaseName, _owner.Ws.Services.CurrentUserName));
                dialogs.OpenFile(path);
            }
            else if (OperatingSystem.IsWindows())
            {
                // Settings are copied into locals before the background task, so edits made during
                // printing do not change the job. A null Copies counts as 1, and the cast drops
                // any fraction.
                var printer = Output; var paper = Paper ?? ""; var copies = (int)(Copies ?? 1);
                var name = _owner.FileBaseName;
                // The repeated platform check keeps the Windows-only call guarded inside the
                // lambda.
                await Task.Run(() => { if (OperatingSystem.IsWindows()) WindowsPrinting.Print(printer, paper, sheets, options, copies, name); });
                await dialogs.ShowMessageAsync("Sent to the printer",
                    $"{sheets.Count} sheet(s) sent to {printer} on {paper}.");
            }
            else
            {
                var printer = Output; var paper = Paper ?? ""; var copies = (int)(Copies ?? 1);
                var name = _owner.FileBaseName;
                await Task.Run(() => UnixPrinting.Print(printer, paper, sheets, options, copies, name));
                await dialogs.ShowMessageAsync("Sent to the printer",
                    $"{sheets.Count} sheet(s) sent to {printer} on {paper}.");
            }
            // Reached only after a successful plot, so an error leaves the panel open to try
            // again.
            _owner.Plot = null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            // Only I/O, invalid-operation and Win32 errors are shown here, and any other exception
            // propagates.
            await dialogs.ShowMessageAsync("Couldn't plot", ex.Message);
        }
        finally { Busy = false; }
    }
}
