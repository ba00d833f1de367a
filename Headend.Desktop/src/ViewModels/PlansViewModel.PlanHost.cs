/*
 * Handles the editing actions on the selected plan: placing pins and closet marks, adding,
 * renaming and removing plans, and bringing in a background. A background is either a raster image
 * (from a PDF page or a picture file) or a CAD drawing stored as locked, grey BG| layers. The
 * class also serves the canvas through IPlanHost: adding and deleting shapes, selection, rotation,
 * the cursor readout and typed commands. Every edit is wrapped in BeginChange/EndChange.
 * BeginChange records a JSON snapshot of the plan, and EndChange pushes it onto the undo stack
 * only if the plan actually changed. Undo and Redo swap snapshots between the two stacks and
 * rebuild the plan's shapes, background, layers and pins from them.
 */
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;
using Headend.Output;
using Headend.UI.Controls;

namespace Headend.Desktop.ViewModels;

/// <summary>The CAD plan editor: pick a plan, trace it over a background, place pins.</summary>
public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    #region Placing on a plan

    /// <summary>
    /// Puts the pending item down at the clicked point, then moves placing on to the first unplaced
    /// palette item, so repeated clicks walk through the palette. A closet mark instead ends
    /// placing and returns to the Select tool.
    /// </summary>
    public void PlaceAt(Pt at)
    {
        // _placing holds the pending item's id and whether it is a door; without it, or without a
        // plan, the click does nothing.
        if (_placing is not var (id, door) || SelectedPlan == null) return;
        // The snapshot is taken before anything moves, so the whole placement undoes as one step.
        BeginChange();
        if (_placingCloset) MarkCloset(id, at);
        else
        {
            // This check runs before Place, because afterwards the item always has a placement.
            var firstSpot = _ws.Design.PlacementOf(id) == null;  // placed once, not each time you visit a plan
            SizeNewPin(_ws.Design.Place(SelectedPlan, id, door, at), firstSpot);
        }
        EndChange();
        // The palette is refreshed first so the IsPlaced flags used below already count this
        // placement.
        RefreshPalette();
        if (_placingCloset)
        {
            _placing = null; _placingCloset = false; CurrentTool = PlanTool.Select;
            StatusText = "Closet marked. Cable lengths to it show on the Closets tab (draw cable paths on E-SEC-PATH and runs follow them).";
            return;
        }
        // The next target is simply the palette's first unplaced entry, so the palette's order
        // sets the placing sequence.
        var next = Palette.FirstOrDefault(p => !p.IsPlaced);
        if (next != null) { _placing = (next.Id, next.IsDoor); _placingCloset = next.IsCloset; StatusText = "Placed. Next: click to place " + next.Title + " (Esc to stop)."; }
        else { _placing = null; CurrentTool = PlanTool.Select; StatusText = "Everything for this plan is placed."; }
    }

    /// <summary>Drops the closet mark on this plan. The block carries the location id like any pin.</summary>
    private void MarkCloset(Guid closetId, Pt at)
    {
        // An id that is not a known location is ignored.
        if (SelectedPlan == null || _ws.Design.FindLocation(closetId) is not { } closet) return;
        // A closet stands on one plan only: marking it here takes its mark off the others.
        foreach (var other in _ws.Design.Plans.Where(p => p != SelectedPlan
                 && p.Entities.Any(e => e.LocationId == closetId)))
        {
            // Each affected plan gets a rebuilt entity list and is recorded in TouchedPlans so it
            // counts as changed.
            other.Entities = other.Entities.Where(e => e.LocationId != closetId).ToList();
            _ws.Design.TouchedPlans.Add(other.Id);
        }
        // The mark is labelled with the closet number, or with its name when the number is empty.
        var name = closet.Number.Length > 0 ? closet.Number : closet.Name;
        // Any earlier mark for this closet on this plan is filtered out first, so marking again
        // moves the mark rather than adding a second one.
        SelectedPlan.Entities = SelectedPlan.Entities
            .Where(e => e.LocationId != closetId).Concat(
            [new CadEntity { Kind = CadKind.Symbol, Layer = "E-SEC-DEVC",
                SymbolKey = Symbols.Closet.Key, Points = [at], Size = 0.15 * FeetPerPaperInch,
                Text = name, LocationId = closetId }]).ToList();
    }

    #endregion

    #region Plans and the background

    /// <summary>
    /// Cancelling the name prompt, or entering a blank name, stops before any plan is created. With
    /// three plans the suggested name is "Plan 4".
    /// </summary>
    [RelayCommand]
    private async Task AddPlanAsync()
    {
        if (_ws.Dialogs == null) return;
        var name = await _ws.Dialogs.AskTextAsync("New plan", "Plan name (e.g. \"Level 02 Security Plan\"):", $"Plan {Plans.Count + 1}");
        if (string.IsNullOrWhiteSpace(name)) return;
        var plan = _ws.Design.AddPlan(name);
        Plans.Add(plan); SelectedPlan = plan;
        // TouchAll is used because the set of plans changed, not just one plan's contents.
        TouchAll(); OnPropertyChanged(nameof(IsEmpty));
        // A new plan in this app is a background plus pins: handing over a
        // blank sheet to come back to later didn't happen.
        await ImportBackgroundAsync();
    }

    [RelayCommand]
    private async Task RenamePlanAsync()
    {
        if (SelectedPlan == null || _ws.Dialogs == null) return;
        var name = await _ws.Dialogs.AskTextAsync("Rename plan", "Plan name:", SelectedPlan.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        SelectedPlan.Name = name;
        // Replacing the item refreshes its row in the list.
        var plan = SelectedPlan;
        // SelectedPlan is assigned again afterwards so the selection stays on the renamed plan.
        var i = Plans.IndexOf(plan); Plans[i] = plan; SelectedPlan = plan;
        Touch(); RefreshChoices();
    }

    [RelayCommand]
    private async Task RemovePlanAsync()
    {
        if (SelectedPlan is not { } plan || _ws.Dialogs == null) return;
        if (!await _ws.Dialogs.ConfirmAsync("Remove plan", $"Remove \"{plan.Name}\"? Its drawn shapes are removed and its doors/devices become unplaced (they stay in the job).", "Remove", true)) return;
        _ws.Design.RemovePlan(plan);
        Plans.Remove(plan);
        // Selection falls to the first remaining plan, or to null once the last plan is gone.
        SelectedPlan = Plans.FirstOrDefault();
        TouchAll(); OnPropertyChanged(nameof(IsEmpty)); RefreshChoices();
    }

    /// <summary>
    /// CAD files go to ImportCadAsync. PDFs and images become a raster underlay whose scale still
    /// needs calibrating.
    /// </summary>
    [RelayCommand]
    private async Task ImportBackgroundAsync()
    {
        if (SelectedPlan == null || _ws.Dialogs == null) return;
        var path = await _ws.Dialogs.PickFileAsync("Choose the floor plan (AutoCAD, PDF or image)", "Plans", ["*.dwg", "*.dxf", "*.pdf", "*.png", "*.jpg", "*.jpeg"]);
        if (path == null) return;
        if (Headend.Integrations.Drawings.CadFileReader.IsCadFile(path)) { await ImportCadAsync(path); return; }
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Architects draft multi-page PDFs (cover, floor plans, details). Ask which
            // page is the plan rather than drawing page 1, which is rarely the one.
            int page = 1;
            if (ext == ".pdf")
            {
                var pages = await Task.Run(() => PdfRasterizer.PageCount(path));
                if (pages > 1)
                {
                    var answer = await _ws.Dialogs.AskTextAsync("Which page?",
                        $"This PDF has {pages} pages. Which page is this plan?", "1");
                    // A null answer means the prompt was cancelled, and the plan is left
                    // untouched.
                    if (answer == null) return;
                    // A non-number or an out-of-range page, such as "12" for a 10-page PDF, shows
                    // a message and abandons the import.
                    if (!int.TryParse(answer, out page) || page < 1 || page > pages)
                    { await _ws.Dialogs.ShowMessageAsync("Page not found", $"Enter a page number from 1 to {pages}."); return; }
                }
            }
            if (ext == ".pdf") StatusText = "Reading the PDF…";
            byte[] image; int w, h; double dpi;
            if (ext == ".pdf")
            {
                // Render off the UI thread; large plans take a few seconds at 150 dpi.
                // Clamped: a wide print at fine resolution is tens of megapixels, which
                // exhausted memory exactly when you were trying to work.
                (image, w, h, dpi) = await Task.Run(() => PdfRasterizer.RenderPage(path, page, 150, 7000));
            }
            else
            {
                (w, h) = PdfRasterizer.ImageSize(path);
                image = await File.ReadAllBytesAsync(path);
                dpi = 150;
            }
            // JPEGs keep a .jpg key and everything else, PDF renders included, is stored as .png.
            // The returned key is what the underlay refers to.
            var key = await _ws.Services.Files.SaveBytesAsync(image,
                ext is ".jpg" or ".jpeg" ? ".jpg" : ".png");
            BeginChange();
            // The underlay is replaced wholesale. Because the underlay is part of the snapshot,
            // swapping the background can be undone.
            SelectedPlan.Underlay = new Underlay
            {
                FileKey = key, SourceFileName = Path.GetFileName(path), PageNumber = page,
                PixelWidth = w, PixelHeight = h,
                FeetPerPixel = 8 / dpi,   // uncalibrated default: 1/8" = 1'
            };
            EndChange();
            // The image is loaded before the view is reset, so the reset fits the new background.
            LoadUnderlay(); Canvas?.ResetView();
            OnPropertyChanged(nameof(HasUnderlay));
            OnPropertyChanged(nameof(UnderlayOpacity));
            StatusText = "Background added. Now Calibrate: click two points a known distance apart (e.g. column grid lines).";
            // The Calibrate tool is selected straight away to match the status prompt.
            CurrentTool = PlanTool.Calibrate;
        }
        catch (Exception ex) { await _ws.Dialogs.ShowMessageAsync("Can't use that file", ex.Message); }
    }

    public bool HasCadBackground => SelectedPlan?.Underlay?.IsCad == true;

    /// <summary>
    /// A drawing lands as ordinary shapes on layers named BG|… — one layer per drawing
    /// layer, locked and grey, so snapping and straight-line tracing land on real walls
    /// while a click never nudges them (there are no entities of ours in that list).
    /// </summary>
    private async Task ImportCadAsync(string path)
    {
        if (SelectedPlan == null || _ws.Dialogs == null) return;
        var plan = SelectedPlan;
        // Confirmation is asked only when the plan already has a background to replace.
        if (plan.Underlay != null && !await _ws.Dialogs.ConfirmAsync("Replace the background?",
            $"This plan already has a background ({plan.Underlay.SourceFileName}). Replace it with this drawing? Everything you drew and placed stays.", "Replace"))
            return;
        StatusText = "Reading the drawing…";
        Headend.Integrations.Drawings.CadFileReader.Result result;
        byte[] packed;
        try
        {
            // Off the UI thread, like PDFs.
            result = await Task.Run(() => Headend.Integrations.Drawings.CadFileReader.Read(path));
            packed = await Task.Run(() => CadBackground.Save(result.Shapes));
        }
        catch (Exception ex) { StatusText = ""; await _ws.Dialogs.ShowMessageAsync("Can't use that drawing", ex.Message); return; }

        string key;
        // A failure to store the packed shapes also aborts with the plan unchanged.
        try { key = await _ws.Services.Files.SaveBytesAsync(packed, ".hecad"); }
        catch (Exception ex)
        {
            StatusText = "";
            await _ws.Dialogs.ShowMessageAsync("Couldn't save the drawing", ex.Message);
            return;
        }
        // The drawing's extents are stored on the underlay as CadX0..CadY1.
        var bounds = CadBackground.Bounds(result.Shapes);

        // Keep the pins and everything drawn, and only replace the background.
        BeginChange();
        // Calibrated is true only when the reader found the drawing's units rather than guessing
        // them.
        plan.Underlay = new Underlay { Kind = "cad", FileKey = key,
            SourceFileName = Path.GetFileName(path),
            FeetPerPixel = 1, Opacity = 1, Calibrated = !result.UnitsGuessed,
            CadX0 = bounds.X0, CadY0 = bounds.Y0, CadX1 = bounds.X1, CadY1 = bounds.Y1 };
        // Layers you had switched off stay off for the new drawing, so a
        // replace doesn't resurrect a hundred layers of furniture at once.
        var wasOff = plan.Layers.Where(l => !l.Visible).Select(l => l.Name).ToHashSet();
        // Old BG| layers are dropped and the user's own layers kept. Each layer of the new drawing
        // is appended grey and locked.
        plan.Layers = [
            ..plan.Layers.Where(l => !l.Name.StartsWith("BG|", StringComparison.Ordinal)),
            ..result.Layers.Select(n => new PlanLayer { Name = n, Color = "#8C8C8C", Locked = true, Visible = !wasOff.Contains(n) })
        ];
        EndChange();
        LoadUnderlay();
        OnPropertyChanged(nameof(Layers));
        OnPropertyChanged(nameof(HasUnderlay));
        OnPropertyChanged(nameof(HasCadBackground));
        OnPropertyChanged(nameof(UnderlayOpacity));
        OnPropertyChanged(nameof(UnderlayVisible));
        Canvas?.ResetView();
        // A drawing needs no calibrating step, so leave that tool.
        if (CurrentTool == PlanTool.Calibrate) CurrentTool = PlanTool.Select;
        // The report lists the shape and layer counts, then a note on units that depends on
        // whether they were guessed.
        var report = new List<string>
        {
            $"Brought in {result.Shapes.Count:N0} lines and text on {result.Layers.Count} layers (named BG|…). You can snap to them, and turn off layers you don't need, like furniture.",
            result.UnitsGuessed
                ? "The drawing didn't say what units it uses, so inches were assumed. Measure a wall you know: if it's off, use Calibrate."
                : $"The drawing is in {result.Units}, so the scale is already right. No calibrating needed.",
        };
        // At most the first five missing reference names are listed.
        if (result.MissingXrefs.Count > 0)
            report.Add($"Some parts are attached by reference and aren't in the file ({string.Join(", ", result.MissingXrefs.Take(5))}). If walls are missing, ask the architect to bind the xrefs and send it again.");
        if (result.LeftOut.Count > 0)
            report.Add("The drawing is very large, so these layers were left out: "
                + string.Join(", ", result.LeftOut.Select(l => l.Replace("BG|", ""))) + ".");
        StatusText = result.UnitsGuessed ? "Drawing added. Check the scale with Measure." : "Drawing added at its real scale.";
        await _ws.Dialogs.ShowMessageAsync("Drawing added", string.Join("\n\n", report));
    }

    /// <summary>
    /// Any argument other than "off" shows the background layers. Each BG| layer is replaced by a
    /// copy with the new visibility, and other layers pass through unchanged.
    /// </summary>
    [RelayCommand]
    private void ShowBackgroundLayers(string on)
    {
        if (SelectedPlan == null) return;
        var visible = on != "off";
        SelectedPlan.Layers = SelectedPlan.Layers.Select(l =>
            l.Name.StartsWith("BG|", StringComparison.Ordinal)
                ? new PlanLayer { Name = l.Name, Color = l.Color, Locked = l.Locked, Visible = visible }
                : l).ToList();
        Touch(); OnPropertyChanged(nameof(Layers)); Canvas?.InvalidateVisual();
    }

    #endregion

    #region IPlanHost (used by PlanCanvas)

    public Plan? Plan => SelectedPlan;
    public JobDesign Design => _ws.Design;
    public PartIndex Parts => _ws.Services.PartIndex;

    /// <summary>
    /// The canvas hands over a finished entity. It gets the current look applied, then is appended
    /// to a fresh list inside a single undo step.
    /// </summary>
    public void AddEntity(CadEntity e)
    {
        if (SelectedPlan == null) return;
        ApplyNewLook(e);
        BeginChange();
        SelectedPlan.Entities = [.. SelectedPlan.Entities, e];
        EndChange();
    }

    /// <summary>
    /// Async void suits being called from the canvas without awaiting. The text height is
    /// PrintScale / 96, so a PrintScale of 48 gives 0.5.
    /// </summary>
    public async void AddText(Pt at)
    {
        if (SelectedPlan == null || _ws.Dialogs == null) return;
        var t = await _ws.Dialogs.AskTextAsync("Add text", "Text:", "");
        if (string.IsNullOrWhiteSpace(t)) return;
        AddEntity(new CadEntity { Kind = CadKind.Text, Layer = ActiveLayer, Points = [at], Text = t, TextHeight = SelectedPlan.PrintScale / 96.0 });
    }

    /// <summary>
    /// Selected ids may belong to shapes or to pins, so both lists are searched. Unplaced pins
    /// return to the palette through RefreshPalette.
    /// </summary>
    public void DeleteSelected()
    {
        if (SelectedPlan == null || Canvas == null || Canvas.Selected.Count == 0) return;
        BeginChange();
        SelectedPlan.Entities = SelectedPlan.Entities.Where(e => !Canvas.Selected.Contains(e.Id)).ToList();
        // The matching placements are copied to a list first, so Unplace runs over a fixed list.
        foreach (var p in _ws.Design.Placements.Where(p => Canvas.Selected.Contains(p.Id)).ToList()) _ws.Design.Unplace(p);
        Canvas.Selected.Clear();
        EndChange(); RefreshPalette(); SelectionChanged();
    }

    // Opens the door or device a pin stands for.
    public void OpenItem(Guid id)
    {
        // An id with no placement is ignored. Otherwise a DesignProblem of Info severity serves as
        // the navigation target for the door or device.
        if (_ws.Design.Placements.FirstOrDefault(p => p.Id == id) is not { } p) return;
        if (p.DoorId is { } d) _ws.GoTo(new Headend.Core.Design.DesignProblem(Headend.Core.Design.Severity.Info, "", "", d, Headend.Core.Design.ProblemTarget.Door));
        else if (p.DeviceId is { } dev) _ws.GoTo(new Headend.Core.Design.DesignProblem(Headend.Core.Design.Severity.Info, "", "", dev, Headend.Core.Design.ProblemTarget.Device));
    }

    /// <summary>
    /// Pins are counted from all placements in the design, and shapes only from the selected plan's
    /// entities.
    /// </summary>
    public void SelectionChanged()
    {
        if (Canvas == null)
        {
            return;
        }

        var pins = _ws.Design.Placements.Where(p => Canvas.Selected.Contains(p.Id)).ToList();
        var shapes = SelectedPlan?.Entities.Count(e => Canvas.Selected.Contains(e.Id)) ?? 0;
        SelectionText = Canvas.Selected.Count == 0 ? ""
            : $"{pins.Count} pin(s), {shapes} shape(s) selected";
        // Rotation is offered only while at least one pin is selected.
        CanRotate = pins.Count > 0;
        RefreshPinIcon();
        // Mirror the first selected shape so a click shows its width, colour and name.
        RefreshLook();
    }

    /// <summary>
    /// Adding 360 before the modulo keeps results in 0–360. For example, rotation 0 with −90 gives
    /// (0 − 90 + 360) % 360 = 270, and 270 with +90 gives 0.
    /// </summary>
    [RelayCommand]
    private void Rotate(string degrees)
    {
        // Text that doesn't parse as a number leaves every pin alone.
        if (Canvas == null || !double.TryParse(degrees, out var d)) return;
        BeginChange();
        foreach (var p in _ws.Design.Placements.Where(p => Canvas.Selected.Contains(p.Id)))
            p.Rotation = (p.Rotation + d + 360) % 360;
        EndChange();
    }

    /// <summary>
    /// This must be called before the plan is mutated, since the snapshot is the state an undo
    /// returns to.
    /// </summary>
    public void BeginChange() => _pending = Snapshot();

    /// <summary>
    /// Only a snapshot that differs from the current one becomes an undo entry and clears redo. A
    /// no-op edit therefore leaves both stacks alone but still touches and redraws the plan.
    /// </summary>
    public void EndChange()
    {
        if (_pending != null && _pending != Snapshot())
        {
            _undo.Push(_pending);
            _redo.Clear();
        }

        _pending = null;
        Touch();
        Canvas?.InvalidateVisual();
    }

    /// <summary>
    /// The current state goes onto the redo stack before the popped snapshot replaces it, so Redo
    /// can come back.
    /// </summary>
    public void Undo()
    {
        if (_undo.Count == 0) { StatusText = "Nothing to undo."; return; }
        _redo.Push(Snapshot());
        Restore(_undo.Pop());
        StatusText = "Undone.";
    }

    /// <summary>
    /// This mirrors Undo, with the stacks' roles swapped.
    /// </summary>
    public void Redo()
    {
        if (_redo.Count == 0) { StatusText = "Nothing to redo."; return; }
        _undo.Push(Snapshot());
        Restore(_redo.Pop());
        StatusText = "Redone.";
    }

    public void Status(string text) => StatusText = text;

    /// <summary>Cursor readout: coordinates.</summary>
    public void CursorAt(Pt p) => CursorText = IsDetailSheet
        ? $"X {p.X:0.00}\"   Y {p.Y:0.00}\""
        : "X " + PlanOps.FeetInches(p.X) + "   Y " + PlanOps.FeetInches(p.Y);

    /// <summary>
    /// The canvas calls this after toggling ortho or snap, so bound controls pick up the new state.
    /// </summary>
    public void TogglesChanged() { OnPropertyChanged(nameof(OrthoOn)); OnPropertyChanged(nameof(SnapOn)); }

    #endregion

    #region Command line and keyboard shortcuts (IPlanHost)

    /// <summary>Raised when keying starts a command, so the command line takes focus.</summary>
    public event Action? FocusCommandLine;

    /// <summary>A keystroke that starts typing a distance for the command in progress.</summary>
    public void TypeText(string text)
    {
        // Keystrokes are appended to the text already typed, and the command line is asked to take
        // focus.
        CommandText += text;
        FocusCommandLine?.Invoke();
    }

    #endregion

    #region Undo/redo snapshots

    /// <summary>
    /// With no plan selected the snapshot is an empty string. Pins are sorted by target, so the
    /// same pins always serialize identically and the string comparison in EndChange is meaningful.
    /// </summary>
    private string Snapshot() => SelectedPlan == null ? ""
        : JsonSerializer.Serialize(new PlanState(SelectedPlan.Entities, SelectedPlan.Underlay,
            [.. _ws.Design.Placements.Where(p => p.PlanId == SelectedPlan.Id)
                .Select(p => new PinState(p.TargetId, p.DoorId.HasValue, p.X, p.Y, p.Rotation, p.Icon, p.IconScale)).OrderBy(s => s.Target)],
            SelectedPlan.Details, SelectedPlan.Layers));
    /// <summary>
    /// Applies a snapshot from Snapshot to the selected plan, replacing its shapes, background,
    /// details, layers and pins.
    /// </summary>
    private void Restore(string json)
    {
        if (SelectedPlan == null) return;
        var s = JsonSerializer.Deserialize<PlanState>(json)!;
        SelectedPlan.Entities = s.Entities;
        SelectedPlan.Underlay = s.Underlay;
        if (s.Details != null) SelectedPlan.Details = s.Details;   // older history entries omitted them
        // Layers are restored only when present, and their change is announced for the layer list.
        if (s.Layers != null) { SelectedPlan.Layers = s.Layers; OnPropertyChanged(nameof(Layers)); }
        // The background image is reloaded only when the restored file key differs from the one
        // currently loaded.
        if (SelectedPlan.Underlay?.FileKey != _underlayKey) LoadUnderlay();
        OnPropertyChanged(nameof(HasUnderlay));
        OnPropertyChanged(nameof(HasCadBackground));
        // Reconcile placements with the snapshot (delete/move pins are undoable too).
        var wanted = s.Pins.ToDictionary(p => p.Target);
        // Pins on this plan that are missing from the snapshot are unplaced. Every pin in the
        // snapshot is then placed again at its saved point.
        foreach (var have in _ws.Design.Placements.Where(p => p.PlanId == SelectedPlan.Id && !wanted.ContainsKey(p.TargetId)).ToList())
            _ws.Design.Unplace(have);
        foreach (var pinState in s.Pins)
        {
            var pin = _ws.Design.Place(SelectedPlan, pinState.Target, pinState.IsDoor, new Pt(pinState.X, pinState.Y));
            pin.Rotation = pinState.Rotation; pin.Icon = pinState.Icon;
            // A stored scale of zero or less, which is what an entry without a scale deserializes
            // to, falls back to 1.0.
            pin.IconScale = pinState.IconScale > 0 ? pinState.IconScale : 1.0;
        }

        // The selection is cleared because the restored plan may not contain the selected ids.
        Canvas?.Selected.Clear(); SelectionChanged(); Touch(); RefreshPalette(); RefreshSheetDetails(); Canvas?.InvalidateVisual();
    }

    private void TouchAll()
    {
        // An empty id marks every plan as changed.
        _ws.Design.TouchedPlans.Add(Guid.Empty);
        // _ws.Changed is raised after marking every plan touched.
        _ws.Changed();
    }

    #endregion
}
