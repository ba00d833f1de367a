/*
 * Turns command-window text, tool buttons and clipboard contents into edits on the selected plan.
 * Copy scales the selected shapes to inches by dividing by FeetPerPaperInch. Paste takes the app's
 * own copied shapes back, or else reads a metafile, a picture, a drawing file or a PNG into a list
 * of inch-based shapes. It stores any embedded pictures as PNGs in the file store and then hands
 * the list to PlaceShapes. PlaceShapes scales the list back to plan units, gives each shape a new
 * id and moves it to the click point as one undo step. Visio files can also be read page by page,
 * or shape by shape from a stencil, into new detail sheets or saved details.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Data;
using Headend.Integrations;
using Headend.UI;
using Headend.Output;
using SkiaSharp;

namespace Headend.Desktop.ViewModels;

public sealed partial class PlansViewModel : ObservableObject, Headend.UI.Controls.IPlanHost
{
    /// <summary>
    /// Marks the selected plan as touched, or Guid.Empty when no plan is selected, and then raises
    /// the workspace's change notification.
    /// </summary>
    private void Touch()
    {
        _ws.Design.TouchedPlans.Add(SelectedPlan?.Id ?? Guid.Empty);
        _ws.Changed();
    }

    [RelayCommand]
    private void SetTool(Headend.UI.Controls.PlanTool tool)
    {
        // CurrentTool keeps the choice even while no canvas is attached, and the canvas only
        // receives it if one exists.
        CurrentTool = tool;
        if (Canvas is not null) Canvas.Tool = tool;
        NotifyTools();
        Canvas?.Focus();
    }

    [RelayCommand]
    private void ZoomExtents() => Canvas?.ZoomExtents();

    [RelayCommand]
    private void UndoCmd() => Undo();

    [RelayCommand]
    private void RedoCmd() => Redo();

    /// <summary>
    /// The command window: a typed point, an AutoCAD-style word that picks a
    /// tool, or a word that runs a command.
    /// </summary>
    [RelayCommand]
    private void RunCommand()
    {
        var text = CommandText.Trim();
        CommandText = "";
        // Empty input or a missing canvas ends the command here, and focus goes back to the canvas
        // so keyboard drawing carries on.
        if (text.Length == 0 || Canvas is null) { Canvas?.Focus(); return; }
        // A typed point: "5,3", "@871<0" or a ruler reading over the canvas.
        if (Canvas.ApplyTypedPoint(text)) { Canvas.Focus(); return; }
        // The upper-cased word is matched by the switch below, so "pl", "Pl" and "PL" all pick the
        // polyline tool.
        var word = text.ToUpperInvariant();
        // The first arm casts to a nullable tool so that the whole switch yields PlanTool?, which
        // lets CadToolFor return null for words that are not tools.
        var tool = word switch
        {
            "LINE" or "L" => (Headend.UI.Controls.PlanTool?)Headend.UI.Controls.PlanTool.Line,
            "PL" or "PLINE" or "POLYLINE" => Headend.UI.Controls.PlanTool.Polyline,
            "RECT" or "REC" or "RECTANGLE" => Headend.UI.Controls.PlanTool.Rectangle,
            "CIRCLE" or "C" => Headend.UI.Controls.PlanTool.Circle,
            "TEXT" or "DT" or "MT" or "T" => Headend.UI.Controls.PlanTool.Text,
            "RC" or "CLOUD" or "REVCLOUD" => Headend.UI.Controls.PlanTool.Cloud,
            "DIST" or "DI" or "MEASURE" => Headend.UI.Controls.PlanTool.Measure,
            "CAL" or "CALIBRATE" => Headend.UI.Controls.PlanTool.Calibrate,
            "SEL" or "SELECT" or "S" => Headend.UI.Controls.PlanTool.Select,
            "SYM" or "SYMBOL" or "INSERT" or "I" => Headend.UI.Controls.PlanTool.Symbol,
            _ => CadToolFor(word),   // Modify- and draw-group words
        };
        // A null result means the word named no tool, so the text falls through to the CAD words
        // and then to the plain commands.
        if (tool is not null)
        {
            SetTool(tool.Value);
            return;
        }
        // CAD words: COPY, MOVE, ROTATE, SCALE, TRIM, EXTEND, ARRAY, OFFSET, audit…
        if (RunCadWord(text.ToUpperInvariant()))
        { Canvas!.Focus(); return; }
        // This runs only after RunCadWord has turned the word down, so any word that RunCadWord
        // accepts never reaches these cases.
        switch (text.ToUpperInvariant())
        {
            case "ZE" or "ZOOM" or "Z": Canvas.ZoomExtents(); break;
            case "UNDO" or "U": Undo(); break;
            case "REDO": Redo(); break;
            case "ORTHO": OrthoOn = !OrthoOn; break;
            case "SNAP" or "OSNAP": SnapOn = !SnapOn; break;
            case "ERASE" or "DEL" or "E": DeleteSelected(); break;
            // "R" on its own rotates the selection a quarter turn by passing the text "90" to
            // RotateShape.
            case "R": RotateShape("90"); break;
            default:
                StatusText = $"Unknown command \"{text}\". Try L, PL, REC, C, T, M, CO, RO, SC, MI, O, TR, EX, AR, DIM, H, Z, U.";
                break;
        }
        // Canvas was checked for null at the top of the method, so the null-forgiving operator
        // holds here.
        Canvas!.Focus();
    }

    /// <summary>
    /// Lists eight drawing tools; Select and Symbol are left out even though the command window can
    /// pick them.
    /// </summary>
    public static IReadOnlyList<Headend.UI.Controls.PlanTool> DrawTools { get; } = [
        Headend.UI.Controls.PlanTool.Line, Headend.UI.Controls.PlanTool.Polyline, Headend.UI.Controls.PlanTool.Rectangle, Headend.UI.Controls.PlanTool.Circle,
        Headend.UI.Controls.PlanTool.Text, Headend.UI.Controls.PlanTool.Cloud, Headend.UI.Controls.PlanTool.Measure, Headend.UI.Controls.PlanTool.Calibrate ];

    public bool IsDetailSheet => SelectedPlan?.IsDetailSheet ?? false;

    /// <summary>
    /// When no plan is selected, both IsFloorPlan and IsDetailSheet are false.
    /// </summary>
    public bool IsFloorPlan => SelectedPlan is { IsDetailSheet: false };

    /// <summary>
    /// Null for floor plans and when no plan is selected, so only detail sheets report a paper
    /// area.
    /// </summary>
    public (double, double)? PaperArea => IsDetailSheet ? DetailArea() : null;

    /// <summary>Width and height of a detail sheet's content area.</summary>
    private (double, double) DetailArea()
    {
        // Builds a throwaway detail sheet only to read its content rectangle, and keeps just the
        // width and height from it.
        var (_, _, width, height) = new Headend.Core.Drawing.SheetContext(
                _ws.Design, _ws.Services.PartIndex, _ws.Services.Standards, null)
            .NewSheet("detail", "", Headend.Core.Drawing.SheetKind.Detail).Content;
        return (width, height);
    }

    /// <summary>Fetch a picture's image by its stored file key (backend-neutral).</summary>
    public string? PicturePath(string key)
        => key.Length == 0 ? null : _ws.Services.Files.PathFor(key);

    [RelayCommand]
    private async Task AddDetailSheetAsync()
    {
        if (_ws.Dialogs is null) return;
        // The default title counts the existing detail sheets, so with two sheets already present
        // it suggests "Details 3".
        var n = _ws.Design.Plans.Count(p => p.IsDetailSheet) + 1;
        var name = await _ws.Dialogs.AskTextAsync(
            "New detail sheet", "Sheet title (e.g. \"Door Wiring Details\"):", $"Details {n}");
        // A cancelled or blank answer adds nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        var sheet = Headend.Core.Plans.DetailPlanner.AddSheet(_ws.Design, name.Trim());
        Plans.Add(sheet);
        SelectedPlan = sheet;
        // The new sheet is added to the design, the visible list and the selection, and then all
        // plans are marked changed.
        TouchAll();
        OnPropertyChanged(nameof(IsEmpty));
        RefreshChoices();
        StatusText = "Detail sheet added. Copy a detail in Visio, click here and press Ctrl+V — or tick details on the left and add them.";
    }

    /// <summary>Copy the selection to the clipboard, scaled to inches.</summary>
    public void CopySelection()
    {
        var shapes = SelectedShapes;
        if (shapes.Count == 0) { StatusText = "Select something to copy first."; return; }
        // To the inches Visio deals in.
        var k = 1.0 / FeetPerPaperInch;
        Services.DrawingClipboard.CopyShapes(shapes.Select(s => ToUnits(s, k)));
        StatusText = $"Copied {shapes.Count} shape(s). Ctrl+V pastes at the mouse.";
    }

    /// <summary>
    /// Because this is async void, any failure from PasteAsync is caught here and shown in the
    /// status line instead of escaping the call.
    /// </summary>
    public async void Paste(Headend.Core.Plans.Pt at)
    {
        try { await PasteAsync(at); }
        catch (Exception ex) { StatusText = ex.Message; }
    }

    private async Task PasteAsync(Headend.Core.Plans.Pt at)
    {
        if (SelectedPlan is null) return;
        // Our own shapes come straight back; anything else is read from the clipboard.
        var shapes = Services.DrawingClipboard.OwnShapes;
        // The clipboard is read only when OwnShapes is null; an empty own list skips the read and
        // goes straight to the "Nothing to paste" message.
        if (shapes is null) { StatusText = "Reading the copied drawing…"; shapes = await ReadCopiedDrawingAsync(); }
        if (shapes is null || shapes.Count == 0)
        { StatusText = "Nothing to paste. Copy in Visio (Ctrl+C), then click on the drawing here and press Ctrl+V."; return; }
        PlaceShapes(shapes, at);
    }

    /// <summary>
    /// What is on the clipboard? A metafile first, then a picture, then what
    /// the cross-platform clipboard holds: a metafile, a file path or a PNG.
    /// </summary>
    private async Task<List<Headend.Core.Plans.CadEntity>?> ReadCopiedDrawingAsync()
    {
        // The metafile is tried first, then the plain picture, and only then the cross-platform
        // clipboard.
        var emf = Services.DrawingClipboard.GetMetafile();
        if (emf is not null)
        {
            Headend.Integrations.Drawings.EmfReader.Result r;
            try
            {
                // Parsing runs off the UI thread; only InvalidDataException is turned into a
                // status message, and any other error rises to the catch in Paste.
                r = await Task.Run(() => Headend.Integrations.Drawings.EmfReader.Read(emf));
            }
            catch (InvalidDataException ex) { StatusText = ex.Message; return null; }
            return await KeepPicturesAsync(r);
        }
        // Reaching this point means no metafile was found, so a picture on the clipboard becomes a
        // single image shape.
        if (Services.DrawingClipboard.GetPicture() is { } picture)
            return await PictureShapeAsync(picture);
        // Within what this clipboard holds, an EMF drawing wins over a file path, and a file path
        // wins over a PNG.
        var copied = await Services.CrossClipboard.ReadAsync(Canvas!);
        if (copied is null) return null;
        if (copied.Emf is { } drawing)
        {
            try
            {
                var r = await Task.Run(() => Headend.Integrations.Drawings.EmfReader.Read(drawing));
                return await KeepPicturesAsync(r);
            }
            catch (InvalidDataException ex) { StatusText = ex.Message; return null; }
        }
        if (copied.FilePath is { } path) return await ReadDrawingFileAsync(path);
        if (copied.Png is { } png) return await PictureShapeAsync(png);
        return null;
    }

    /// <summary>A copied picture becomes one shape the size it was drawn.</summary>
    private async Task<List<Headend.Core.Plans.CadEntity>?> PictureShapeAsync(byte[] picture)
    {
        // An empty key means the bytes could not be converted to PNG, so no shape is made.
        var file = await StorePictureAsync(picture);
        if (file.Length == 0) return null;
        // The size is read back from the stored PNG file, not from the original clipboard bytes.
        var (px, py) = Headend.Output.PdfRasterizer.ImageSize(_ws.Services.Files.PathFor(file));
        // At 96 px per inch, a 1200 x 600 px image gives 12.5 in, which is capped to 8 in, and its
        // height becomes 8 x 600 / 1200 = 4 in.
        var width = Math.Min(8.0, px / 96.0);       // inches: 96 px to the inch, no wider than 8
        // A zero pixel width would divide by zero, so the height falls back to 1 inch.
        var height = px == 0 ? 1.0 : width * py / px;
        return [new Headend.Core.Plans.CadEntity
        {
            // The two points are opposite corners of the picture in inches, and Text holds the
            // file-store key of the PNG.
            Kind = Headend.Core.Plans.CadKind.Image, Layer = "E-SEC-ANNO",
            Points = [new(0, 0), new(width, height)], Text = file,
        }];
    }

    /// <summary>A drawing file: Visio, .emf or a picture.</summary>
    private async Task<List<Headend.Core.Plans.CadEntity>?> ReadDrawingFileAsync(string path)
    {
        try
        {
            // The current Visio format is checked before the older .vsd, which gets only an
            // explanation.
            if (Headend.Integrations.Drawings.VisioReader.IsVisioFile(path))
            {
                var read = await ReadVisioPathAsync(path);
                // Only the shapes are kept; the page or file name that the Visio read returns is
                // not needed for a paste.
                return read is null ? null : read.Value.Shapes;
            }
            if (Headend.Integrations.Drawings.VisioReader.IsOldVisioFile(path))
            { await ExplainOldVisioAsync(); return null; }
            if (path.EndsWith(".emf", StringComparison.OrdinalIgnoreCase))
            {
                var r = await Task.Run(() =>
                    Headend.Integrations.Drawings.EmfReader.Read(File.ReadAllBytes(path)));
                return await KeepPicturesAsync(r);
            }
            if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                return await PictureShapeAsync(await File.ReadAllBytesAsync(path));
            // Any other file extension ends with a status message and no shapes.
            StatusText = "Headend can't paste a " + Path.GetExtension(path)
                + " file. Visio (.vsdx), .emf and pictures paste; AutoCAD goes in with Import.";
            return null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        { StatusText = ex.Message; return null; }
    }

    /// <summary>
    /// Store each embedded picture in the file store and point its shape at
    /// it. Pictures missing from the drawing are dropped.
    /// </summary>
    private async Task<List<Headend.Core.Plans.CadEntity>?> KeepPicturesAsync(
        Headend.Integrations.Drawings.EmfReader.Result r)
    {
        // On entry, an image shape's Text is a key into r.Pictures; it is replaced with the
        // file-store key, or with "" when the picture is missing.
        foreach (var shape in r.Shapes.Where(e => e.Kind == Headend.Core.Plans.CadKind.Image))
        {
            shape.Text = r.Pictures.TryGetValue(shape.Text, out var bytes)
                ? await StorePictureAsync(bytes) : "";
        }
        // This drops shapes whose picture was missing and also shapes whose bytes failed PNG
        // conversion, because both end with empty Text.
        r.Shapes.RemoveAll(e => e.Kind == Headend.Core.Plans.CadKind.Image && e.Text.Length == 0);
        return r.Shapes;
    }

    /// <summary>
    /// Pick a Visio drawing or stencil on this computer and read it; an older
    /// .vsd gets an explanation instead.
    /// </summary>
    private async Task<(List<Headend.Core.Plans.CadEntity> Shapes, string Name)?>
        ReadVisioFileAsync()
    {
        // Without a dialog service no file can be picked, so the method returns nothing.
        if (_ws.Dialogs is null) return null;
        var path = await _ws.Dialogs.PickFileAsync(
            "Choose a Visio drawing or stencil", "Visio files",
            "*.vsdx", "*.vssx", "*.vsdm", "*.vstx", "*.vsd", "*.vss");
        // A null path means the user cancelled the picker.
        if (path is null) return null;
        if (Headend.Integrations.Drawings.VisioReader.IsOldVisioFile(path))
        { await ExplainOldVisioAsync(); return null; }
        return await ReadVisioPathAsync(path);
    }

    private async Task ExplainOldVisioAsync()
    {
        if (_ws.Dialogs is null) return;
        await _ws.Dialogs.ShowMessageAsync("Older Visio file",
            "That's the older Visio format (.vsd), which Headend can't read directly. Either:\n\n"
            + "• Open it in Visio, choose File > Save As > Visio Drawing (*.vsdx), and use the .vsdx, or\n"
            + "• Copy the drawing and paste it here (Ctrl+V): from Visio on Windows, or from "
            + "LibreOffice Draw (free, opens .vsd files) on any computer.");
    }

    private async Task<(List<Headend.Core.Plans.CadEntity> Shapes, string Name)?> ReadVisioPathAsync(string path)
    {
        if (_ws.Dialogs is null) return null;
        try
        {
            // The page list is read first, off the UI thread, so the user can choose before the
            // full read.
            var pages = await Task.Run(() => Headend.Integrations.Drawings.VisioReader.Pages(path));
            if (pages.Count == 0)
            { await _ws.Dialogs.ShowMessageAsync("Nothing to bring in", "That Visio file has no pages or shapes."); return null; }
            var index = 0;
            if (pages.Count > 1)
            {
                // A stencil's masters have no page width.
                var stencil = pages.All(p => p.Width == 0);
                var r = await _ws.Dialogs.ChooseAsync(
                    stencil ? "Which shape?" : "Which page?",
                    stencil ? $"This stencil has {pages.Count} shapes. Pick one:" : $"This drawing has {pages.Count} pages. Pick one:",
                    [.. pages.Select(p => p.IsBackground ? p.Name + " (background page)" : p.Name)]);
                // Cancelling the choice abandons the read.
                if (r is null) return null;
                index = r.Value;
            }
            StatusText = "Reading the Visio file…";
            // With a single page, index stays 0.
            var read = await Task.Run(() => Headend.Integrations.Drawings.VisioReader.Read(path, index));
            var shapes = await KeepPicturesAsync(read);
            // A chosen page is named after that page; a single-page file is named after the file
            // without its extension.
            var name = pages.Count > 1 ? pages[index].Name : Path.GetFileNameWithoutExtension(path);
            // This warning overwrites the "Reading" status, and otherwise that status stays on
            // screen.
            if (read.SkippedPictures > 0)
                StatusText = $"{read.SkippedPictures} embedded object(s) couldn't be brought in.";
            return (shapes, name);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Xml.XmlException or ArgumentException)
        {
            // Errors from unreadable, missing or malformed Visio files are shown in a dialog, and
            // the caller gets null.
            await _ws.Dialogs.ShowMessageAsync("Can't read that Visio file", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Make a new saved detail straight from a Visio file, without opening a
    /// sheet first.
    /// </summary>
    [RelayCommand]
    private async Task NewDetailFromVisioFileAsync()
    {
        if (_ws.Dialogs is null) return;
        // Saving a detail to the library requires CanEditLibrary, and otherwise an explanation is
        // shown.
        if (!CanEditLibrary)
        { await _ws.Dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins add saved details."); return; }
        var read = await ReadVisioFileAsync();
        // A cancelled pick, an unreadable file or a page with no shapes leads to no save.
        if (read is null || read.Value.Shapes.Count == 0) return;
        var name = await _ws.Dialogs.AskTextAsync("New saved detail",
            "Name it (e.g. \"DS160 REX wiring\"):", read.Value.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        var d = new Headend.Core.Plans.DetailTemplate { Name = name.Trim(), Source = "Visio file" };
        d.SetShapes(read.Value.Shapes);
        // The library is reloaded after the save so that the new item can be found and selected by
        // the id that the save returned.
        var saved = await _ws.Services.Jobs.SaveDetailAsync(d);
        await LoadLibraryAsync();
        SelectedLibraryItem = Library.FirstOrDefault(x => x.Id == saved.Id);
        StatusText = $"Saved \"{saved.Name}\" ({read.Value.Shapes.Count} shapes). "
            + "Link it to its parts on the left.";
    }

    /// <summary>
    /// Store picture bytes in the file store as self-contained PNGs. The PNG
    /// conversion reads every pixel, so it runs off the UI thread — dozens of
    /// product photos on a stencil would otherwise freeze the window.
    /// </summary>
    private async Task<string> StorePictureAsync(byte[] data)
    {
        try
        {
            var files = _ws.Services.Files;
            // PNG conversion reads every pixel, so it runs on a worker thread.
            var png = await Task.Run(() => Headend.Output.PictureTools.ToPng(data));
            // The returned string is the file-store key that image shapes keep in Text; the catch
            // below returns "" when conversion fails.
            return await files.SaveBytesAsync(png, ".png");
        }
        catch (InvalidDataException) { return ""; }
    }

    /// <summary>A copy of a shape with its points, text height and size scaled by k.</summary>
    private static Headend.Core.Plans.CadEntity ToUnits(Headend.Core.Plans.CadEntity s, double k)
    {
        // The original shape is left unchanged; only the clone is scaled.
        var c = s.Clone();
        c.Points = [.. c.Points.Select(p => p * k)];
        c.TextHeight *= k;
        // Size is scaled together with the points and the text height, so symbols and text keep
        // their proportions at the new scale.
        c.Size *= k;
        return c;
    }

    /// <summary>
    /// Put inch-based shapes at a point as new shapes: each gets a new id and,
    /// unless groups are kept, loses its group. The whole paste is one undo
    /// step, and the pasted shapes end up selected.
    /// </summary>
    private void PlaceShapes(
        List<Headend.Core.Plans.CadEntity> shapes, Headend.Core.Plans.Pt at,
        bool keepGroups = false, double? feetPerInch = null)
    {
        // Pasting needs a selected plan and at least one shape.
        if (SelectedPlan is null || shapes.Count == 0) return;
        // k defaults to the plan's own scale, which reverses the division done in CopySelection.
        var k = feetPerInch ?? FeetPerPaperInch;
        var placed = shapes.Select(s =>
        {
            var c = ToUnits(s, k);
            // Fresh ids stop pasted shapes from clashing with the originals or with an earlier
            // paste of the same shapes.
            c.Id = Guid.NewGuid();
            if (!keepGroups) c.Group = null;
            return c;
        }).ToList<Headend.Core.Plans.CadEntity>();
        // The lower-left corner of the bounds lands on the click point; with a minimum corner of
        // (2, 3) and a click at (10, 10), every shape moves by (8, 7).
        var (minX, minY, _, _) = Headend.Core.Plans.DetailOps.Bounds(placed);
        Headend.Core.Plans.DetailOps.Move(placed, at - new Headend.Core.Plans.Pt(minX, minY));
        // BeginChange and EndChange surround the single list replacement, so one undo removes the
        // whole paste.
        BeginChange();   // one step to undo for a whole paste
        SelectedPlan.Entities = [.. SelectedPlan.Entities, .. placed];
        EndChange();
        // Cached images are cleared so that the newly stored pictures get loaded.
        Canvas?.ClearPictureCache();
        if (Canvas is not null)
        {
            // Only the pasted shapes end up selected, ready to drag.
            Canvas.Selected.Clear();
            foreach (var s in placed) Canvas.Selected.Add(s.Id);
        }
        SelectionChanged();
        StatusText = IsDetailSheet
            ? $"Pasted {placed.Count} shapes. Drag to move. To keep it for other jobs: \"Save selection as a detail\" on the left."
            : $"Pasted {placed.Count} shapes. Drag to move; Delete removes.";
    }

    /// <summary>A copy of the shape with new text.</summary>
    private static Headend.Core.Plans.CadEntity WithText(Headend.Core.Plans.CadEntity e, string text)
    {
        // The clone is returned with the new text, and the shape passed in is left unchanged.
        var updated = e.Clone();
        updated.Text = text;
        return updated;
    }
}
