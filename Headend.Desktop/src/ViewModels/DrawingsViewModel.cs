/*
 * Backs the Drawings tab of a job workspace. Refresh rebuilds every sheet from the workspace
 * design and services. It flags sheets whose content hash differs from the last recorded issue,
 * and it keeps the selected sheet by key. Selecting a row renders a PNG preview through Skia, and
 * the zoom commands scale the width the view binds to. The PDF, DXF, plot and issue commands call
 * Refresh first so they work from a fresh build. The drawing-size and network settings replace a
 * cloned Settings object, call ws.Changed, then Refresh. PlotVm reads the sheets, selection,
 * workspace and file name through internal properties.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Drawing;
using Headend.Output;

namespace Headend.Desktop.ViewModels;

/// <summary>The Drawings tab: a sheet list, the live preview, zoom, exports, and the issue command.</summary>
public sealed partial class DrawingsViewModel : ObservableObject
{
    /// <summary>
    /// Each Refresh replaces this list wholesale. Exports, PlotVm and CreateIssue read it rather
    /// than the rows, so they see whatever the latest Refresh built.
    /// </summary>
    private List<Sheet> _sheets = new();     // every sheet, in order — the issue command hashes these
    private JobWorkspaceViewModel ws;

    public DrawingsViewModel(JobWorkspaceViewModel ws)
    {
        this.ws = ws;
        Sheets = new();
    }

    public ObservableCollection<SheetRow> Sheets { get; }

    [ObservableProperty] public partial SheetRow? Selected { get; set; }
    [ObservableProperty] public partial Bitmap? Preview { get; set; }
    [ObservableProperty] public partial double Zoom { get; set; } = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsZoomed))] public partial bool IsFit { get; set; } = true;
    public bool IsZoomed => !IsFit;
    [ObservableProperty] public partial string Summary { get; set; } = "";

    public static IReadOnlyList<string> IssueStatuses { get; } = ["SUBMITTAL", "ISSUED FOR CONSTRUCTION",
                                                                  "RECORD DRAWINGS / AS-BUILT", "FOR REVIEW"];
    [ObservableProperty] public partial string IssueStatus { get; set; } = IssueStatuses[1];

    public bool IsEmpty => Sheets.Count == 0;
    /// <summary>
    /// Sheet width in inches times 96 view units per inch times Zoom, or 17 inches with no
    /// selection. An 11-inch sheet at zoom 1.25 gives 11 × 96 × 1.25 = 1320.
    /// </summary>
    public double PreviewWidth => (Selected?.Sheet.Width ?? 17) * 96 * Zoom;

    [RelayCommand]
    public void Refresh()
    {
        // The rows are rebuilt below, so the selection is remembered by sheet key rather than by
        // row.
        var keep = Selected?.Sheet.Key;
        _sheets = DrawingSet.Build(ws.Design, ws.Services.PartIndex, ws.Services.Standards,
            ws.Services.CurrentUser, ws.Services.InitialsOf, DateTimeOffset.Now, key => ws.Services.Files.PathFor(key));
        var last = ws.Job.Issues.LastOrDefault();
        Sheets.Clear();
        foreach (var sheet in _sheets)
        {
            // A sheet counts as changed when nothing has been issued, when its key is missing from
            // the last issue (a new sheet), or when its hash differs.
            var changed = last is null || !last.SheetHashes.TryGetValue(sheet.Key, out var lastHash)
                          || lastHash != sheet.ContentHash;
            // Before the first issue every status stays empty. A non-empty status therefore means
            // "changed", and the count below relies on that.
            Sheets.Add(new SheetRow(sheet, last is null ? "" : changed ? "Changed since last issue" : ""));
        }
        // Falls back to the first row when the remembered sheet no longer exists. Assigning a
        // different row re-renders the preview through OnSelectedChanged.
        Selected = Sheets.FirstOrDefault(r => r.Sheet.Key == keep) ?? Sheets.FirstOrDefault();
        var changedSheets = Sheets.Count(r => r.Status.Length > 0);
        Summary = last is null
            ? $"{Sheets.Count} sheets · not issued yet"
            : $"{Sheets.Count} sheets · last issued rev {last.Label} on "
              + $"{last.Date.LocalDateTime:M/d/yyyy} · {changedSheets} changed since";
        // IsEmpty is computed from the collection, and clearing or adding rows does not raise it,
        // so it is raised here.
        OnPropertyChanged(nameof(IsEmpty));
    }

    partial void OnSelectedChanged(SheetRow? value) => RenderPreview();
    /// <summary>
    /// PreviewWidth depends on Zoom but is not a generated property, so it is notified by hand.
    /// </summary>
    partial void OnZoomChanged(double value) => OnPropertyChanged(nameof(PreviewWidth));

    private void RenderPreview()
    {
        if (Selected is not { } row) { Preview = null; return; }
        var sheet = row.Sheet;
        // A 17 × 11 inch sheet becomes a 2550 × 1650 pixel bitmap at this density.
        const float dpi = 150;                          // a quick screen preview
        using var bmp = new SkiaSharp.SKBitmap((int)(sheet.Width * dpi), (int)(sheet.Height * dpi), false);
        using (var canvas = new SkiaSharp.SKCanvas(bmp))
        {
            // Gives the sheet an opaque white background before the renderer draws on it.
            canvas.Clear(SkiaSharp.SKColors.White);
            SkiaSheetRenderer.Draw(canvas, sheet, dpi, false);
        }
        using var image = SkiaSharp.SKImage.FromBitmap(bmp);
        // The Skia image is encoded to PNG in memory, and Avalonia's Bitmap is loaded from those
        // bytes.
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        using var stream = new MemoryStream(data.ToArray());
        Preview = new Bitmap(stream);
        // A newly selected sheet may have a different width, so the bound width is refreshed.
        OnPropertyChanged(nameof(PreviewWidth));
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // The first zoom-in from fit mode starts at 100% instead of multiplying the kept Zoom.
        if (IsFit) { IsFit = false; Zoom = 1; return; }
        // Each step is ×1.25, capped at 4: 1 → 1.25 → 1.5625, and so on.
        Zoom = Math.Min(4, Zoom * 1.25);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        // Leaving fit mode by zooming out starts at 50%.
        if (IsFit) { IsFit = false; Zoom = 0.5; return; }
        // Each step divides by 1.25, floored at 0.25: 0.5 → 0.4 → 0.32 → 0.256 → 0.25.
        Zoom = Math.Max(0.25, Zoom / 1.25);
    }

    /// <summary>
    /// Only switches fit mode back on. Zoom keeps its value for the next zoom-in or zoom-out.
    /// </summary>
    [RelayCommand]
    private void ZoomFit() => IsFit = true;

    /// <summary>
    /// Trim removes the stray space when the job number or name is empty.
    /// </summary>
    private string FileBase => $"{ws.Job.JobNumber} {ws.Job.Name}".Trim();

    /// <summary>The printable label sets, as the designer sees them.</summary>
    public static IReadOnlyList<string> LabelSets { get; } =
        Enum.GetValues<Headend.Core.Jobs.QrLabelSet>()
            .Select(Headend.Core.Jobs.QrLabels.SetText)
            .ToList();
    public static IReadOnlyList<string> LabelStocks { get; } =
        Enum.GetValues<LabelStock>().Select(QrLabelSheets.StockText).ToList();
    /// <summary>
    /// LabelCount is derived from the chosen set, so it is re-notified when LabelSet changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LabelCount))]
    public partial string LabelSet { get; set; } = LabelSets[0];
    [ObservableProperty] public partial string LabelStock { get; set; } = LabelStocks[0];

    /// <summary>
    /// Maps the displayed text back to the enum. Text with no match yields the enum's default
    /// value.
    /// </summary>
    private Headend.Core.Jobs.QrLabelSet ChosenSet => Enum.GetValues<Headend.Core.Jobs.QrLabelSet>()
        .FirstOrDefault(set => Headend.Core.Jobs.QrLabels.SetText(set) == LabelSet);
    /// <summary>
    /// Rebuilds the label list on every read, just to count it.
    /// </summary>
    public string LabelCount => $"{Headend.Core.Jobs.QrLabels.For(ws.Design, ChosenSet).Count} labels";

    [RelayCommand]
    private async Task MakeLabelsAsync()
    {
        // Without a dialog service there is no way to ask for a path, so the command does nothing.
        if (ws.Dialogs is null) return;
        var labels = Headend.Core.Jobs.QrLabels.For(ws.Design, ChosenSet);
        if (labels.Count == 0)
        {
            await ws.Dialogs.ShowMessageAsync("No labels",
                "This job has nothing of that kind yet.");
            return;
        }
        // Maps the displayed stock name back to its enum value, in the same way as ChosenSet.
        var stock = Enum.GetValues<LabelStock>()
            .FirstOrDefault(s => QrLabelSheets.StockText(s) == LabelStock);
        var path = await ws.Dialogs.SaveFileAsync("Save QR labels as PDF",
            FileBase + " QR labels.pdf", "PDF", "pdf");
        if (path is null) return;
        try
        {
            SkiaSheetRenderer.WritePdf(QrLabelSheets.Build(labels, stock), path,
                FileBase + " QR labels", ws.Services.CurrentUser);
            ws.Dialogs.OpenFile(path);
        }
        catch (IOException ex)
        {
            await ws.Dialogs.ShowMessageAsync("Couldn't save the labels", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        if (ws.Dialogs is null) return;
        Refresh();                                  // what you see is what you print
        var path = await ws.Dialogs.SaveFileAsync("Save drawing set as PDF", FileBase + " Drawings.pdf",
            "PDF", "pdf");
        if (path is null) return;
        try
        {
            // Writes the sheets built by the Refresh above, so the file matches the on-screen
            // list.
            SkiaSheetRenderer.WritePdf(_sheets, path, FileBase, ws.Services.CurrentUser);
            ws.Dialogs.OpenFile(path);
        }
        catch (IOException ex)
        {
            await ws.Dialogs.ShowMessageAsync("Can't save the PDF", ex.Message
                + "\n\nIf it's open in a PDF viewer, close it and try again.");
        }
    }

    /// <summary>The sizes the designer picks from. "Company standard" means no choice — the
    /// sheets fall back to the standard sheet size.</summary>
    public static IReadOnlyList<string> DrawingSizes { get; } =
        new[] { "Company standard" }.Concat(PaperSizes.All.Select(p => p.Name)).ToList();

    public string DrawingSize
    {
        get
        {
            var settings = ws.Job.Settings;
            // An unset, zero or negative width means no choice was made.
            if (settings.SheetWidth is not > 0) return DrawingSizes[0];
            // Matches both dimensions within 0.01, treating a missing height as 0. When no size
            // matches, FirstOrDefault yields the default entry with a null Name, which falls back
            // to "Company standard".
            return PaperSizes.All.FirstOrDefault(p =>
                Math.Abs(p.Width - settings.SheetWidth.Value) < 0.01 &&
                Math.Abs(p.Height - (settings.SheetHeight ?? 0)) < 0.01).Name ?? DrawingSizes[0];
        }
        set
        {
            // Ignores users who cannot edit, null values and re-selecting the current size. The
            // last check also stops the OnPropertyChanged below from looping back into a write.
            if (!ws.Services.CanEdit || value is null || value == DrawingSize) return;
            // Settings is replaced with an edited clone, never modified in place.
            var settings = ws.Job.Settings.Clone();
            var chosen = PaperSizes.All.FirstOrDefault(p => p.Name == value);   // (null, 0, 0) = standard
            // "Company standard" matches no paper size, so both dimensions are cleared back to
            // null.
            settings.SheetWidth = chosen.Name is null ? null : chosen.Width;
            settings.SheetHeight = chosen.Name is null ? null : chosen.Height;
            ws.Job.Settings = settings;
            ws.Changed();
            Refresh();
            OnPropertyChanged(nameof(DrawingSize));
        }
    }

    /// <summary>Optional network-labels overlay.</summary>
    public bool ShowNetwork
    {
        get => ws.Job.Settings.ShowNetworkOnDrawings;
        set
        {
            // Same guard and clone-then-replace pattern as DrawingSize.
            if (!ws.Services.CanEdit || value == ShowNetwork) return;
            var settings = ws.Job.Settings.Clone();
            settings.ShowNetworkOnDrawings = value;
            ws.Job.Settings = settings;
            ws.Changed();
            Refresh();
            OnPropertyChanged(nameof(ShowNetwork));
        }
    }

    // ---- plotting ------------------

    [ObservableProperty]
    public partial PlotVm? Plot { get; set; }
    /// <summary>
    /// IsPlotting is derived from Plot, so it is re-notified when Plot changes.
    /// </summary>
    partial void OnPlotChanged(PlotVm? value) => OnPropertyChanged(nameof(IsPlotting));
    public bool IsPlotting => Plot is not null;

    [RelayCommand]
    private void OpenPlot()
    {
        Refresh();                      // print what's drawn now
        Plot = new PlotVm(this);
    }

    // Internal seams for PlotVm.
    internal List<Sheet> AllSheets => _sheets;
    internal Sheet? SelectedSheet => Selected?.Sheet;
    internal JobWorkspaceViewModel Ws => ws;
    internal string FileBaseName => FileBase;

    [RelayCommand]
    private async Task ExportDxfAsync()
    {
        if (ws.Dialogs is null) return;
        Refresh();
        var folder = await ws.Dialogs.PickFolderAsync("Choose a folder for the DXF sheets (one file per sheet)");
        if (folder is null) return;
        try
        {
            foreach (var sheet in _sheets)
            {
                // Splitting on invalid filename characters and concatenating the pieces drops
                // them: "E-1 Rack/Head.dxf" becomes "E-1 RackHead.dxf".
                var safe = string.Concat((sheet.Number + " " + sheet.Title + ".dxf")
                    .Split(Path.GetInvalidFileNameChars()));
                // DXF write failures are caught below, like the PDF exports.
                DxfWriter.Write(sheet, Path.Combine(folder, safe));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sheets written before the failure stay on disk. The return skips the success
            // message.
            await ws.Dialogs.ShowMessageAsync("Can't save the DXF", ex.Message);
            return;
        }
        await ws.Dialogs.ShowMessageAsync("DXF saved",
            $"{_sheets.Count} DXF files saved in:\n{folder}");
    }

    [RelayCommand]
    private async Task IssueAsync()
    {
        if (ws.Dialogs is null) return;
        // Saves before rebuilding so the issue reflects the stored job.
        await ws.SaveNowAsync();
        Refresh();
        var errors = ws.Problems.ErrorCount;
        if (errors > 0 && !await ws.Dialogs.ConfirmAsync("There are design errors",
            $"The Problems tab shows {errors} error(s). Issue anyway?", "Issue anyway", false))
            return;

        // Revision numbers start at 0 and count up: no issues gives 0, and a last issue numbered 2
        // gives 3.
        var next = (ws.Job.Issues.LastOrDefault()?.Number ?? -1) + 1;
        // Only the first issue gets a suggested note: the status in sentence case, so "ISSUED FOR
        // CONSTRUCTION" becomes "Issued for construction".
        var note = await ws.Dialogs.AskTextAsync($"Issue revision {next}",
            "Describe this issue (shown in every changed sheet's revision block). Status: " + IssueStatus + ".",
            next == 0 ? IssueStatus.ToLowerInvariant() is var s ? char.ToUpper(s[0]) + s[1..] : "" : "");
        // A cancelled or blank note aborts without recording anything.
        if (string.IsNullOrWhiteSpace(note)) return;

        var issue = DrawingSet.CreateIssue(ws.Design, _sheets, note, IssueStatus,
            ws.Services.CurrentUser, ws.Services.InitialsOf, DateTimeOffset.UtcNow);
        // Builds a new collection with the issue appended rather than modifying the existing one.
        ws.Job.Issues = [.. ws.Job.Issues, issue];
        ws.Changed();
        await ws.SaveNowAsync();
        // Rebuilding against the new last issue clears every "Changed since last issue" status.
        Refresh();

        if (await ws.Dialogs.ConfirmAsync("Revision issued",
            $"Revision {issue.Label} recorded: {issue.ChangedBy.Count} sheet(s) changed. Save the issued set as a PDF now?",
            "Save PDF", false))
            await ExportPdfAsync();
    }
}
