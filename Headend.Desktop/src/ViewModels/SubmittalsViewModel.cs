/*
 * Drives the submittals page. It lists the job design's lines as pickable rows, arranges the
 * picked products into a grouped review outline with estimated page numbers, then builds one PDF
 * package and records it on the job. Refresh rebuilds Rows and History from the workspace and
 * keeps ticks by part id. PreviewAsync fetches each deliverable locally, counts pages and
 * identical files off the UI thread, and caches the results in fields that RenderOutline reads.
 * The hand-arranged order lives in _groups; tick changes, order changes and a finished build reset
 * it, and BuildAsync follows it through OrderedPicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Drawing;
using Headend.Core.Library;
using Headend.Core.Submittals;
using Headend.Data;
using Headend.Desktop.Services;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The Submittals page: pick the products being sent and build the review package (a cover page, a product index, the drawing set, and the data sheets).
/// </summary>
public sealed partial class SubmittalsViewModel : ObservableObject
{
    /// <summary>
    /// The position in this list matches OrderIndex and the switch in Order: 0 is Manufacturer, 1
    /// is Device type, 2 is System.
    /// </summary>
    public static IReadOnlyList<string> OrderChoices { get; } = ["Manufacturer", "Device type", "System"];

    /// <summary>
    /// The workspace every member reads from: the job, its design, services, dialogs and tasks.
    /// </summary>
    private JobWorkspaceViewModel _ws;

    public SubmittalsViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
    }

    /// <summary>
    /// Empty unless a resubmittal is in progress; a ResubmitOf of 3 shows as "Submittal 03" through
    /// the 00 format.
    /// </summary>
    public string ResubmitText =>
        ResubmitOf is { } n ? $"Building a resubmittal of Submittal {n:00}: its products are picked. Fix what the reviewer asked for, then build." : "";

    public string OpenCommentsText
    {
        get
        {
            // Totals the open comments across every submittal on the job; a total of zero gives an
            // empty string, so nothing is shown.
            int n = _ws.Job.Submittals.Sum(x => x.OpenComments);
            return n > 0 ? $"{n} open review comment(s)" : "";
        }
    }

    internal JobWorkspaceViewModel Ws => _ws;

    /// <summary>
    /// Looks the submittal up by id on each call, because SetStatus and BuildAsync replace the
    /// job's list with new records; returns null when the id is no longer on the job.
    /// </summary>
    internal Submittal? Live(System.Guid id)
    {
        return _ws.Job.Submittals.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Called after a review edit: marks the workspace changed, lets each history row update
    /// itself, and raises the open-comments total again.
    /// </summary>
    internal void ReviewEdited()
    {
        _ws.Changed();
        foreach (SubmittalHistoryVm h in History)
            h.Update();
        OnPropertyChanged(nameof(OpenCommentsText));
    }

    /// <summary>
    /// Replaced as a whole list by Refresh rather than edited in place, so a binding sees one
    /// property change.
    /// </summary>
    [ObservableProperty]
    public partial List<SubmittalRowVm> Rows { get; set; } = [];

    [ObservableProperty]
    public partial List<SubmittalHistoryVm> History { get; set; } = [];

    [ObservableProperty]
    public partial string Summary { get; set; } = "";

    [ObservableProperty]
    public partial bool Busy { get; set; }

    [ObservableProperty]
    public partial int Section { get; set; }

    /// --- What goes in ---
    /// The package's title, prefilled.
    [ObservableProperty]
    public partial string Title { get; set; } = "Product Data";

    [ObservableProperty]
    public partial bool IncludeDrawings { get; set; } = true;

    [ObservableProperty]
    public partial bool IncludeProductDrawings { get; set; } = true;

    [RelayCommand]
    private void CancelResubmit()
    {
        // Clearing it also raises IsResubmittal and ResubmitText through NotifyPropertyChangedFor.
        ResubmitOf = null;
    }

    /// <summary>
    /// Prepares a resubmittal of an earlier submittal: its number, a title, its drawings choice and
    /// its exact product picks.
    /// </summary>
    internal void StartResubmit(Submittal of)
    {
        ResubmitOf = of.Number;
        // A title already starting with "Resubmittal", in any case, is kept; otherwise number 4
        // titled "Fire alarm" becomes "Resubmittal of 04 · Fire alarm", and an empty title gives
        // just "Resubmittal of 04".
        Title = of.Title.StartsWith("Resubmittal", System.StringComparison.OrdinalIgnoreCase) ? of.Title : $"Resubmittal of {of.Number:00}" + (of.Title.Length > 0 ? " · " + of.Title : "");
        IncludeDrawings = of.IncludedDrawings;
        foreach (SubmittalRowVm r in Rows)
            r.Include = of.PartIds.Contains(r.Line.PartId);
        Section = 0;
    }

    /// Also: the installation and maintenance manuals named on the selected products.
    [ObservableProperty]
    public partial bool IncludeInstallManuals { get; set; }

    /// <summary>
    /// Read from the services on each access; nothing here raises a change for it.
    /// </summary>
    public bool CanEdit => _ws.Services.CanEdit;

    /// Also: the products the distributor quoted for others; a submittal is this job's.
    [ObservableProperty]
    public partial bool IncludeByOthers { get; set; }

    [ObservableProperty]
    public partial bool IncludeSoldOnly { get; set; }

    public bool IsEmpty => Rows.Count == 0;
    public bool HasHistory => History.Count > 0;
    public bool HasSold => _ws.HasSold;

    public void Refresh()
    {
        // Remembers each row's tick by part id so the rebuild keeps it; parts new to the list
        // start ticked. The part ids must be distinct, since ToDictionary throws on a duplicate
        // key.
        var keep = Rows.ToDictionary(r => r.Line.PartId, r => r.Include);
        // The planner gives the design's lines, with sold-only ones when IncludeSoldOnly is set;
        // lines marked ByOthers are dropped unless IncludeByOthers is set.
        Rows = SubmittalPlanner
            .Lines(_ws.Design, _ws.Services.PartIndex, IncludeSoldOnly)
            .Where(l => IncludeByOthers || !l.ByOthers)
            .Select(l => new SubmittalRowVm(l, keep.TryGetValue(l.PartId, out bool on) ? on : true, PicksChanged))
            .ToList();
        // A hand-made order is pointed at the new rows of its parts (a part no longer listed drops
        // out, and PreviewAsync regroups when the picks no longer match).
        var rowOf = Rows.ToDictionary(r => r.Line.PartId);
        // The hand-made order keeps its groups and headings, but each item now points at the new
        // row object for its part, so ticks read through the outline are current ones; a group can
        // end up empty.
        _groups = _groups?.Select(g => new PreviewGroup(g.Heading, g.Items.Where(r => rowOf.ContainsKey(r.Line.PartId)).Select(r => rowOf[r.Line.PartId]).ToList())).ToList();

        // The selected history entry is kept by id across the rebuild; failing that, the first
        // entry with open comments is selected, or none.
        System.Guid? keepSent = SelectedSent?.Submittal.Id;
        // History lists the job's submittals in reverse list order; BuildAsync appends new ones,
        // so the latest comes first.
        History = _ws.Job.Submittals.AsEnumerable().Reverse().Select(s => new SubmittalHistoryVm(this, s.Id, SetStatus)).ToList();
        SelectedSent = History.FirstOrDefault(h => h.Submittal.Id == keepSent) ?? History.FirstOrDefault(h => h.Submittal.OpenComments > 0);
        OnPropertyChanged(nameof(OpenCommentsText));

        UpdateSummary();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(HasSold));
    }

    private void PicksChanged()
    {
        // Any tick change drops the hand-made order, so the next preview regroups from scratch.
        _groups = null;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Example: 10 rows with 7 picked, 2 of them without a data sheet, gives "7 of 10 products
        // picked · 5 with data sheets · 2 missing a data sheet…"; no rows gives an empty summary.
        var picked = Rows.Where(r => r.Include).ToList();
        var missing = picked.Count(r => r.Line.DataSheets.Count == 0);
        Summary = Rows.Count == 0 ? "" : $"{picked.Count} of {Rows.Count} products picked · {picked.Count - missing} with data sheets"
            + (missing > 0 ? $" · {missing} missing a data sheet (click Add… on the row, or add them in the Parts Library)" : " · all have data sheets");
    }

    [RelayCommand]
    private async Task AddDataSheetAsync(SubmittalRowVm row)
    {
        // Needs a row, a dialog service and edit rights; otherwise it does nothing.
        if (row is null || _ws.Dialogs is null || !CanEdit)
            return;
        string? path = await _ws.Dialogs.PickFileAsync($"Data sheet for {row.PartNumber}", "PDF", "*.pdf");
        if (path is null)
            return;
        try
        {
            // The file is stored first and then attached to the part as a data sheet under the
            // returned key; the whole part index is then reloaded and the rows rebuilt, so the row
            // shows the new sheet.
            string key = await _ws.Services.Files.SaveAsync(path, default);
            var doc = new PartDocument { Kind = PartDocumentKind.DataSheet, FileName = System.IO.Path.GetFileName(path), StorageKey = key };
            await _ws.Services.Parts.AddDocumentAsync(row.Line.PartId, doc, _ws.Services.CurrentUser, default);
            _ws.Services.UpdatePartIndex(await _ws.Services.Parts.LoadAllAsync(default));
            Refresh();
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or Headend.Client.ServerException)
        {
            // Only file, permission and server errors reach this message; any other exception
            // propagates.
            await _ws.Dialogs.ShowMessageAsync("Couldn't add the data sheet", ex.Message);
        }
    }

    [RelayCommand]
    private void PickAll()
    {
        foreach (SubmittalRowVm r in Rows)
            r.Include = true;
    }

    [RelayCommand]
    private void PickNone()
    {
        foreach (SubmittalRowVm r in Rows)
            r.Include = false;
    }

    [RelayCommand]
    private void PickWithSheets()
    {
        // Ticks exactly the rows with at least one data sheet and unticks the rest.
        foreach (SubmittalRowVm r in Rows)
            r.Include = r.Line.DataSheets.Count > 0;
    }

    /// --- Review order ---
    /// Manufacturer by default, because a reviewer thinks that way; Device type / System available.
    [ObservableProperty]
    public partial int OrderIndex { get; set; }

    /// <summary>
    /// Any index other than 1 or 2, including -1, falls back to Manufacturer.
    /// </summary>
    private SubmittalOrder Order => OrderIndex switch { 1 => SubmittalOrder.DeviceType, 2 => SubmittalOrder.System, _ => SubmittalOrder.Manufacturer };

    /// --- Preview ---
    [ObservableProperty]
    public partial bool Previewing { get; set; }

    [ObservableProperty]
    public partial List<OutlineRowVm> Outline { get; set; } = [];

    [ObservableProperty]
    public partial OutlineRowVm? SelectedOutline { get; set; }

    [ObservableProperty]
    public partial string PreviewSummary { get; set; } = "";

    /// What a product's deliverables are, in order: the data sheet, then (when the settings include them) its installation and maintenance manuals.
    private IEnumerable<(string File, string Description)> DocsOf(SubmittalRowVm r) =>
        r.Line.DataSheets.Concat(IncludeInstallManuals ? r.Line.InstallManuals : []);

    /// <summary>
    /// Caches filled by PreviewAsync and read by RenderOutline. They map a storage key to its local
    /// path, a local path to its page count, and a local path to the path of an identical file;
    /// _drawingSheets holds the drawing set's sheet count. The path maps ignore case.
    /// </summary>
    private Dictionary<string, string> _localOf = new();
    private Dictionary<string, int> _pagesOf = new(System.StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _sameAs = new(System.StringComparer.OrdinalIgnoreCase);
    private int _drawingSheets;

    private List<PreviewGroup> Grouped(IEnumerable<SubmittalRowVm> picked)
    {
        // Groups the picked rows through the planner in the current order, then maps each planned
        // line back to its row by part id.
        var byId = picked.ToDictionary(r => r.Line.PartId);
        return SubmittalPlanner.Group(byId.Values.Select(r => r.Line), Order)
            .Select(g => new PreviewGroup(g.Key, g.Rows.Select(l => byId[l.PartId]).ToList()))
            .ToList();
    }

    /// <summary>
    /// Flattens the hand-made order into (heading, row) pairs in package order, or a fresh grouping
    /// when no hand-made order exists.
    /// </summary>
    private List<(string Heading, SubmittalRowVm Row)> OrderedPicks(List<SubmittalRowVm> picked)
        => (_groups ?? Grouped(picked)).SelectMany(g => g.Items.Select(r => (g.Heading, r))).ToList();

    [RelayCommand]
    private async Task PreviewAsync()
    {
        // Does nothing while another preview or build is running.
        if (_ws.Dialogs is null || Busy)
            return;
        List<SubmittalRowVm> picked = Rows.Where(r => r.Include).ToList();
        if (picked.Count == 0)
        {
            await _ws.Dialogs.ShowMessageAsync("Nothing picked", "Tick the products to include first.");
            return;
        }

        Busy = true;
        try
        {
            // Every deliverable the settings ask for: each picked product's data sheet and installation manuals.
            var files = _ws.Services.Files;
            // Maps a storage key to its local path; a key asked for by several products is fetched
            // only once.
            var local = new Dictionary<string, string>();
            foreach (SubmittalRowVm r in picked)
                foreach ((string file, _) in DocsOf(r))
                    if (!local.ContainsKey(file))
                        local[file] = await files.EnsureLocalAsync(file);

            // Page counts (reading the PDFs), which files are the same, and how many drawing sheets the package adds.
            bool includeDrawings = IncludeDrawings;
            Headend.Core.Jobs.JobDesign design = _ws.Design;
            AppServices services = _ws.Services;
            // Page counts are keyed by distinct local path, ignoring case. Counting, matching
            // identical files and building the drawing set run off the UI thread on values copied
            // into locals first. The drawing set is built only to count its sheets, not rendered.
            var (pages, sameAs, drawingSheets) = await Task.Run(() => (
                local.Values.Distinct(System.StringComparer.OrdinalIgnoreCase).ToDictionary(f => f, Headend.Output.SubmittalPdf.PageCount, System.StringComparer.OrdinalIgnoreCase),
                Headend.Output.SubmittalPdf.SameFiles(local.Values),
                includeDrawings ? Headend.Core.Drawing.DrawingSet.Build(design, services.PartIndex, services.Standards, services.CurrentUser, services.InitialsOf, System.DateTimeOffset.Now, key => files.PathFor(key)).Count : 0));
            // The caches are replaced only after all of this succeeded, so a failure leaves the
            // previous preview's figures in place.
            _localOf = local;
            _pagesOf = pages;
            _sameAs = sameAs;
            _drawingSheets = drawingSheets;

            // A change to what is picked done afterwards (another company, an untick) rebuilds the order first.
            if (_groups is null || _groups.Sum(g => g.Items.Count) != picked.Count || _groups.Any(g => g.Items.Any(r => !r.Include)))
                _groups = Grouped(picked);
            Previewing = true;
            RenderOutline();
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or Headend.Client.ServerException)
        {
            await _ws.Dialogs.ShowMessageAsync("Couldn't get the data sheets", ex.Message);
        }
        finally
        {
            // Busy is cleared even when fetching or counting fails.
            Busy = false;
        }
    }

    [RelayCommand]
    private void BackToPicking()
    {
        Previewing = false;
    }

    [RelayCommand]
    private void ResetOrder()
    {
        // Discards the hand arrangement and regroups the ticked rows in the chosen order.
        _groups = Grouped(Rows.Where(r => r.Include));
        RenderOutline();
    }

    [RelayCommand]
    private void MoveUp() => Move(-1);

    [RelayCommand]
    private void MoveDown() => Move(1);

    private void Move(int by)
    {
        // The cover, index and drawing rows have Group -1 and can't move; neither can anything
        // with no selection or no order.
        if (_groups is null || SelectedOutline is not { Group: >= 0 } sel)
            return;
        int g = sel.Group;
        // A heading row (Item -1) swaps its whole group with the neighbouring group; at either end
        // nothing moves.
        if (sel.Item < 0)
        {
            int other = g + by;
            if (other < 0 || other >= _groups.Count)
                return;
            (_groups[g], _groups[other]) = (_groups[other], _groups[g]);
            RenderOutline(selGroup: other);
            return;
        }

        List<SubmittalRowVm> items = _groups[g].Items;
        int j = sel.Item + by;
        if (j < 0 || j >= items.Count)
            return;
        (items[sel.Item], items[j]) = (items[j], items[sel.Item]);
        RenderOutline(selGroup: g, selItem: j);
    }

    /// Drags an item or a whole group onto another item or heading: it takes that one's place. Groups move only among groups; items only within their own.
    internal void MoveTo(OutlineRowVm from, OutlineRowVm onto)
    {
        // Fixed rows (Group -1) and a drop onto the same row do nothing.
        if (_groups is null || from.Group < 0 || onto.Group < 0 || ReferenceEquals(from, onto))
            return;
        if (from.Item < 0)
        {
            if (onto.Group == from.Group) return;
            PreviewGroup movingGroup = _groups[from.Group];
            // The group is removed first and then inserted at the target's old index: dragging A
            // onto C in [A, B, C] gives [B, C, A].
            _groups.RemoveAt(from.Group);
            _groups.Insert(onto.Group, movingGroup);
            RenderOutline(selGroup: onto.Group);
            return;
        }
        // An item dropped on a row of another group is ignored.
        if (onto.Group != from.Group)
            return;
        List<SubmittalRowVm> items = _groups[from.Group].Items;
        SubmittalRowVm movingRow = items[from.Item];
        items.RemoveAt(from.Item);
        // A drop onto the group's own heading (Item -1) puts the item first. Dragging a onto c in
        // [a, b, c] gives [b, c, a].
        int to = System.Math.Max(0, onto.Item);
        items.Insert(to, movingRow);
        RenderOutline(selGroup: from.Group, selItem: to);
    }

    /// The review outline: what the package is made of, with the page each section starts on and each product's place within it, changing as the order changes.
    private void RenderOutline(int selGroup = -1, int selItem = -1)
    {
        if (_groups is null)
        {
            // With no order made yet, the outline is empty.
            Outline = [];
            return;
        }

        var rows = new List<OutlineRowVm>();
        // The index length depends on its line count: one line per group heading plus one per
        // product.
        int indexPages = Headend.Output.SubmittalPdf.IndexPages(_groups.Count + _groups.Sum(g => g.Items.Count));
        int drawings = IncludeDrawings ? _drawingSheets : 0;
        // The cover is page 1 and the index starts on page 2; the drawing set follows the index.
        // Group heading rows carry page 0.
        rows.Add(new OutlineRowVm(-1, -1, "Cover", "1 page", 1, false));
        rows.Add(new OutlineRowVm(-1, -1, "Product index", indexPages == 1 ? "1 page" : $"{indexPages} pages", 2, false));
        if (drawings > 0)
            rows.Add(new OutlineRowVm(-1, -1, "Drawing set", drawings == 1 ? "1 sheet" : $"{drawings} sheets", 2 + indexPages, false));

        var placed = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        // Example: 2 index pages and 3 drawing sheets put the first product page at 1 + 2 + 1 + 3
        // = 7 (cover 1, index 2–3, drawings 4–6).
        int page = 1 + indexPages + 1 + drawings, item = 0, repeats = 0;
        for (int i = 0; i < _groups.Count; i++)
        {
            PreviewGroup g = _groups[i];
            rows.Add(new OutlineRowVm(i, -1, g.Heading.ToUpperInvariant(), g.Items.Count == 1 ? "1 product" : $"{g.Items.Count} products", 0, false));
            for (int k = 0; k < g.Items.Count; k++)
            {
                SubmittalRowVm r = g.Items[k];
                // Item numbers run on across all groups from 1 and match the numbers in the labels
                // and the "same sheet as item" notes.
                item++;
                var parts = new List<string>();
                int first = 0;
                foreach ((string file, string desc) in DocsOf(r))
                {
                    // A deliverable with no local path from the last preview is skipped without a
                    // note.
                    if (!_localOf.TryGetValue(file, out string? local))
                        continue;
                    // Seen twice in this bundle: the later ones are left out (it is the same bytes), so a file is put in once however many times it is asked for.
                    string key = _sameAs.GetValueOrDefault(local, local);
                    // The first item to place a key claims it. If this same item claimed it, the
                    // product lists the file twice; otherwise the earlier item's number is named.
                    if (placed.TryGetValue(key, out int earlier))
                    {
                        parts.Add(earlier == item ? $"{desc}: same file twice, put in once" : $"{desc}: same sheet as item {earlier}, put in once");
                        repeats++;
                        continue;
                    }
                    // A missing or zero page count marks the file unreadable and it takes no
                    // pages; since it isn't claimed, a later copy of it is reported unreadable as
                    // well.
                    int n = _pagesOf.GetValueOrDefault(key);
                    if (n == 0)
                    {
                        parts.Add($"{desc}: can't be read, left out");
                        continue;
                    }
                    placed[key] = item;
                    // first stays 0 when nothing new was placed for this product, so its row shows
                    // no start page.
                    if (first == 0) first = page;
                    parts.Add(desc + " · " + (n == 1 ? "1 page" : $"{n} pages"));
                    page += n;
                }
                if (parts.Count == 0)
                    parts.Add("No data sheet");
                string label = $"{item}.  {r.Manufacturer}  {r.PartNumber}" + (r.Description.Length > 0 ? "  —  " + r.Description : "");
                // The last argument flags a product with no data sheet on its line, even when
                // install manuals were placed for it.
                rows.Add(new OutlineRowVm(i, k, label, string.Join(System.Environment.NewLine, parts), first, r.Line.DataSheets.Count == 0));
            }
        }

        Outline = rows;
        // Reselects the moved row by group and item; when no selection is passed, the selection is
        // cleared.
        SelectedOutline = selGroup < 0 ? null : rows.FirstOrDefault(x => x.Group == selGroup && x.Item == selItem);
        // page - 1 is the last page placed; e.g. products starting on 7 and taking 12 pages end at
        // 19 and show about 18. Product drawings are added only at build, hence "about".
        PreviewSummary = $"{item} products in {_groups.Count} groups · about {page - 1} pages"
            + (IncludeProductDrawings ? " (plus any product drawings)" : "")
            + (repeats > 0 ? $" · {repeats} shared data sheet(s) put in once" : "")
            + ". Select a heading or product, then Move up / Move down, or drag it.";
    }

    /// The library's product-drawing details for each item, drawn and added after its data sheets.
    private async Task AddProductDrawingsAsync(List<Headend.Output.SubmittalItem> items, Headend.Core.Drawing.CompanyStandards std)
    {
        // Adds a rendered PDF of product drawings to each item's files, replacing entries of the
        // list it was given.
        List<Headend.Core.Plans.DetailTemplate> ours;
        try
        {
            List<Headend.Core.Plans.DetailTemplate> details = await _ws.Services.Jobs.ListDetailsAsync();
            // Only details flagged as product drawings are used; when the detail list can't be
            // read, every item stays as it was.
            ours = details.Where(t => t.IsProductDrawing).ToList();
        }
        catch (Exception ex) when (ex is System.IO.IOException or Headend.Client.ServerException)
        {
            // Couldn't read the library: the package without product drawings rather than nothing at all.
            return;
        }

        var files = _ws.Services.Files;

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // The product-drawing details that name this product, in name order.
            List<Headend.Core.Plans.DetailTemplate> chosen = ours.Where(t => t.PartIds.Contains(item.Line.PartId)).OrderBy(t => t.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
            if (chosen.Count == 0)
                continue;
            var inlined = new List<Headend.Core.Plans.DetailTemplate>();
            foreach (Headend.Core.Plans.DetailTemplate t in chosen)
            {
                try
                {
                    // Each template is loaded with its library shapes before drawing; a failed one
                    // is skipped, so the others still render.
                    inlined.Add(await LibraryShapes.WithShapesAsync(t, files));
                }
                catch (Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException or Headend.Client.ServerException)
                {
                    // A library copy that fails to open is left out; the rest still go in.
                }
            }
            // Sheets come only from the templates that loaded; an item whose templates all failed,
            // or gave no sheets, gets no extra file.
            var sheets = Headend.Core.Drawing.DrawingSet.ProductDrawingSheets(_ws.Design, _ws.Services.PartIndex, std, inlined, _ws.Services.CurrentUser, _ws.Services.InitialsOf, System.DateTimeOffset.Now, key => files.PathFor(key));
            if (sheets.Count == 0)
                continue;

            // A unique temp file per product; recording it in _tempFiles lets BuildAsync's finally
            // block delete it.
            string product = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"headend-product-{System.Guid.NewGuid():N}.pdf");
            // The same stamped renderer the drawings use; the file is kept until the package is built.
            await Task.Run(() => Headend.Output.SkiaSheetRenderer.WritePdf(sheets, product, "", ""));
            _tempFiles.Add(product);
            // `with` makes a copy of the item with the product PDF after its existing files, and
            // that copy replaces the list entry.
            items[i] = item with { FilePaths = item.FilePaths.Concat([product]).ToArray() };
        }
    }

    /// <summary>
    /// Temp PDFs made during one build; BuildAsync deletes and clears them in its finally block.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _tempFiles = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsResubmittal), nameof(ResubmitText))]
    public partial int? ResubmitOf { get; set; }

    public bool IsResubmittal => ResubmitOf is not null;

    [RelayCommand]
    private partial Task BuildAsync();

    /// <summary>
    /// Builds the package (cover, product index, drawing set, data sheets, product drawings) in the
    /// order previewed, saves it where the user says, stores a copy with the job's files and records
    /// the submittal on the job.
    /// </summary>
    private partial async Task BuildAsync()
    {
        // Requires a dialog service, no run already in progress, and edit rights.
        if (_ws.Dialogs is not { } d || Busy || !CanEdit)
            return;
        List<SubmittalRowVm> picked = Rows.Where(r => r.Include).ToList();
        if (picked.Count == 0)
        {
            await d.ShowMessageAsync("Nothing picked", "Tick the products to include first.");
            return;
        }
        var job = _ws.Job;
        // The next number is one past the highest on the job, or 1 when there are none; numbers 1,
        // 2 and 5 give 6.
        int number = job.Submittals.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1;
        // Characters not allowed in file names are removed by splitting on them and joining the
        // pieces: job "A/12" with number 3 gives "A12 Submittal 03".
        string name = string.Concat($"{job.JobNumber} Submittal {number:00}".Trim().Split(System.IO.Path.GetInvalidFileNameChars()));
        // Cancelling the save dialog stops the build before anything is made.
        string? path = await d.SaveFileAsync("Save the submittal", name + ".pdf", "PDF", "pdf");
        if (path is null)
            return;

        Busy = true;
        // Path of the rendered drawing set for SubmittalPdf.Build; it stays null when drawings are
        // left out.
        string? drawingsPdf = null;
        try
        {
            AppServices services = _ws.Services;
            var files = services.Files;
            var std = services.Standards;
            var items = new List<Headend.Output.SubmittalItem>();
            // Items follow the previewed order, or a fresh grouping when there is none; each
            // product's deliverables are fetched locally again here instead of reusing the preview
            // cache.
            foreach ((string heading, SubmittalRowVm r) in OrderedPicks(picked))
            {
                var local = new List<string>();
                foreach ((string file, _) in DocsOf(r))
                    local.Add(await files.EnsureLocalAsync(file));
                items.Add(new Headend.Output.SubmittalItem(r.Line, local, heading));
            }
            // Product drawings are added to the items before the drawing set and the package are
            // built.
            if (IncludeProductDrawings)
                await AddProductDrawingsAsync(items, std);

            Headend.Core.Jobs.JobDesign design = _ws.Design;
            if (IncludeDrawings)
            {
                // The drawing set is built and rendered again at build time, titled with the job
                // number and carrying the user's name.
                string set = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"headend-drawings-{System.Guid.NewGuid():N}.pdf");
                await Task.Run(() => Headend.Output.SkiaSheetRenderer.WritePdf(
                    DrawingSet.Build(design, services.PartIndex, std, services.CurrentUser, services.InitialsOf, System.DateTimeOffset.Now, key => files.PathFor(key)),
                    set, $"{job.JobNumber} Drawings", services.CurrentUserName));
                _tempFiles.Add(set);
                drawingsPdf = set;
            }

            // An empty logo key gives an empty logo path, and nothing is fetched.
            string logo = std.LogoKey.Length > 0 ? await files.EnsureLocalAsync(std.LogoKey) : "";
            var cover = new Headend.Output.SubmittalCover(
                std.CompanyName, std.AddressLines, logo,
                job.JobNumber, job.Name, job.Customer, job.SiteAddress, job.GeneralContractor,
                number, Title.Trim(), System.DateTimeOffset.Now, services.CurrentUserName);
            // The package is written to the chosen path off the UI thread, and that file is then
            // stored with the job's files; its key goes on the record.
            var result = await Task.Run(() => Headend.Output.SubmittalPdf.Build(path, cover, items, drawingsPdf));
            string key = await files.SaveAsync(path);

            // The job gets a new list with the record appended rather than a change in place;
            // PartIds follow the picked rows, not the outline order.
            job.Submittals = [.. job.Submittals, new Submittal
            {
                Number = number,
                Title = Title.Trim(),
                Date = System.DateTimeOffset.Now,
                By = services.CurrentUser,
                PartIds = picked.Select(r => r.Line.PartId).ToList(),
                IncludedDrawings = IncludeDrawings,
                PageCount = result.PageCount,
                FileKey = key,
                ResubmittalOf = ResubmitOf,
            }];
            // Once recorded, the resubmittal state, the preview and the hand-made order are
            // cleared; Refresh then makes the new submittal appear in History.
            ResubmitOf = null;
            Previewing = false;
            _groups = null;
            Refresh();
            _ws.Changed();

            // Files the builder couldn't include are listed to the user before the PDF opens.
            if (result.Missing.Count > 0)
                await d.ShowMessageAsync("Some files were left out",
                    string.Join(System.Environment.NewLine, result.Missing));
            d.OpenFile(path);
        }
        catch (System.IO.IOException ex)
        {
            // A locked output file also lands here, hence the hint to close a viewer.
            await d.ShowMessageAsync("Can't save the PDF", ex.Message + "\n\nIf it's open in a PDF viewer, close it and try again.");
        }
        catch (Exception ex) when (ex is System.UnauthorizedAccessException or Headend.Client.ServerException)
        {
            await d.ShowMessageAsync("Couldn't build the submittal", ex.Message);
        }
        finally
        {
            // Runs whether the build succeeded or failed: every temp file is deleted, a delete
            // failing with an IO error is ignored, and the list is cleared for the next build.
            foreach (string f in _tempFiles)
                try { System.IO.File.Delete(f); } catch (System.IO.IOException) { }
            _tempFiles.Clear();
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task OpenAsync(SubmittalHistoryVm? row)
    {
        // A submittal with no stored file key has nothing to open.
        if (row is null || _ws.Dialogs is null || row.Submittal.FileKey.Length == 0)
            return;
        try
        {
            string local = await _ws.Services.Files.EnsureLocalAsync(row.Submittal.FileKey);
            _ws.Dialogs.OpenFile(local);
        }
        catch (Exception ex) when (ex is System.IO.IOException or Headend.Client.ServerException)
        {
            await _ws.Dialogs.ShowMessageAsync("Can't open it", ex.Message);
        }
    }

    private void SetStatus(Submittal s, SubmittalStatus status)
    {
        // Needs edit rights. The record is replaced by a copy with the new status in a new list,
        // keeping the order.
        if (!_ws.Services.CanEdit)
            return;
        _ws.Job.Submittals = _ws.Job.Submittals.Select(x => x.Id == s.Id ? x with { Status = status } : x).ToList();
        // The review panel is told only when it shows this same submittal.
        if (Review is { } review && review.Id == s.Id)
            review.StatusChanged();
        // Handing the package in, or an approval, answers the standing send item; an approval also answers the approval item.
        if (status is SubmittalStatus.Submitted or SubmittalStatus.Approved or SubmittalStatus.ApprovedAsNoted)
            _ws.Tasks.CompleteGenerated("submittal-send");
        if (status is SubmittalStatus.Approved or SubmittalStatus.ApprovedAsNoted)
            _ws.Tasks.CompleteGenerated("submittal-approved");
        _ws.Changed();
    }

    /// --- Review ---
    /// Which submittal the review panel shows, and the comments for it; null when there is nothing to review.

    [ObservableProperty]
    public partial SubmittalHistoryVm? SelectedSent { get; set; }

    [ObservableProperty]
    public partial SubmittalReviewVm? Review { get; set; }

    partial void OnSelectedSentChanged(SubmittalHistoryVm? value)
    {
        // Each selection change makes a new review model for the selected submittal's id; clearing
        // the selection clears Review.
        Review = value is null ? null : new SubmittalReviewVm(this, value.Submittal.Id);
    }

    /// A new order drops the hand-made one; while previewing, the outline is regrouped at once.
    partial void OnOrderIndexChanged(int value)
    {
        // Any order change drops the hand arrangement, even when not previewing.
        _groups = null;
        if (Previewing)
        {
            _groups = Grouped(Rows.Where(r => r.Include));
            RenderOutline();
        }
    }

    partial void OnIncludeDrawingsChanged(bool value)
    {
        // The drawing sheet count and page numbers depend on this, so the preview reruns; the
        // returned task isn't awaited here.
        if (Previewing)
            PreviewAsync();
    }

    partial void OnIncludeProductDrawingsChanged(bool value)
    {
        // Product drawings are counted only at build, so only the outline text changes.
        if (Previewing)
            RenderOutline();
    }

    partial void OnIncludeInstallManualsChanged(bool value)
    {
        // Manuals add files that must be fetched and counted, so the preview reruns.
        if (Previewing)
            PreviewAsync();
    }

    /// Whose products are listed. Refresh keeps what has been ticked for the products that are in both lists.
    partial void OnIncludeByOthersChanged(bool value)
    {
        Refresh();
    }

    partial void OnIncludeSoldOnlyChanged(bool value)
    {
        // Rebuilds the rows the same way as the by-others switch, keeping ticks for products still
        // listed.
        Refresh();
    }

    /// The running order being previewed: the picked products in groups, as arranged by hand; null until one is made.
    private List<PreviewGroup>? _groups;
    /// <summary>
    /// Items is a mutable list that Move and MoveTo reorder in place.
    /// </summary>
    private sealed class PreviewGroup(string heading, List<SubmittalRowVm> items)
    {
        public string Heading { get; } = heading;
        public List<SubmittalRowVm> Items { get; } = items;
    }
}
