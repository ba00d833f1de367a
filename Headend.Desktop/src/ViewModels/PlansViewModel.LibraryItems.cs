/*
 * Imports manufacturer drawings into the library, edits and deletes saved details, and places a
 * detail on a floor plan or a detail sheet. The rest of the code binds the drawing canvas: tool
 * flags, the icon and size of selected pins, and the color, weight, line type and fill of selected
 * shapes, or of `_newLook` when nothing is selected. Library commands check `CanEditLibrary` and
 * report through `_ws.Dialogs`, then call `LoadLibraryAsync` so `Library` matches what was stored.
 * Edits to the design are wrapped in `BeginChange`/`EndChange` and followed by the matching
 * `OnPropertyChanged` so bound controls re-read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Client;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;
using Headend.Desktop.Services;
using Headend.Integrations.Drawings;
using Headend.UI.Controls;
using Avalonia.Threading;

namespace Headend.Desktop.ViewModels;

public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    /// <summary>Brings manufacturer drawings (one file or a whole folder tree) into the library.</summary>
    [RelayCommand]
    private async Task ImportProductDrawingsAsync()
    {
        // Without a dialog service the import cannot ask anything, so the command does nothing.
        var dialogs = _ws.Dialogs;
        if (dialogs is null) return;
        if (!CanEditLibrary)
        {
            await dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins add to the library.");
            return;
        }
        // The result is the index of the picked option: 0 is a folder and 1 is a single file; null
        // or any other value ends the command at the final else.
        int? source = await dialogs.ChooseAsync("Import AutoCAD drawings", "Bring in:",
            ["A whole folder of drawings (and the folders in it)", "One drawing file"]);
        List<string> files;
        if (source == 0)
        {
            string? folder = await dialogs.PickFolderAsync("Folder of manufacturer drawings");
            if (folder is null) return;
            // Setting AttributesToSkip to 0 also lists hidden and system files, and
            // IgnoreInaccessible skips unreadable subfolders instead of throwing; the result is
            // filtered to CAD files and sorted so files are read in a stable order.
            files = Directory.EnumerateFiles(folder, "*.*", new EnumerationOptions
                {
                    RecurseSubdirectories = true, IgnoreInaccessible = true,
                    AttributesToSkip = 0, MatchType = MatchType.Win32,
                })
                .Where(CadFileReader.IsCadFile).OrderBy(f => f).ToList();
            if (files.Count == 0)
            {
                await dialogs.ShowMessageAsync("No drawings there", "That folder has no .dwg or .dxf files.");
                return;
            }
        }
        else if (source == 1)
        {
            string? single = await dialogs.PickFileAsync("Manufacturer drawing", "AutoCAD drawing", ["*.dwg", "*.dxf"]);
            if (single is null) return;
            files = [single];
        }
        else return;

        // Existing product drawings are keyed by name, ignoring case, so "AB-100" and "ab-100"
        // share one key; when names repeat, the first detail wins.
        var existing = Library.Where(t => t.IsProductDrawing)
            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Files count by their trimmed name without extension, so two "Tap.dwg" files in different
        // subfolders that match a library entry count as 2.
        int already = files.Count(f => existing.ContainsKey(Path.GetFileNameWithoutExtension(f).Trim()));
        bool replace = false;
        if (already > 0)
        {
            int? choice = await dialogs.ChooseAsync("Already in the library",
                $"{already} of these drawings are already in the library (same name).",
                ["Skip those, add the new ones", "Replace those with these files"]);
            // Cancelling this question aborts the whole import before any file is read.
            if (choice is null) return;
            replace = choice == 1;
        }

        int added = 0, replaced = 0, skipped = 0, linked = 0;
        var problems = new List<string>();
        var parts = _ws.Services.PartIndex;
        // The index pairs each path with its position, giving the 1-based "Reading 3 of 10"
        // progress text.
        foreach (var (path, index) in files.Select((f, n) => (f, n)))
        {
            string name = Path.GetFileNameWithoutExtension(path).Trim();
            var old = existing.GetValueOrDefault(name);
            // `existing` is built once before the loop, so two new files with the same name are
            // both added, and only library entries found beforehand are skipped or replaced.
            if (old is not null && !replace) { skipped++; continue; }
            StatusText = $"Reading {index + 1} of {files.Count}: {Path.GetFileName(path)}…";
            try
            {
                // Reading runs on the thread pool so the UI stays responsive; the part index is
                // passed so the reader can fill the template's PartIds.
                var read = await Task.Run(() => ProductDrawingImport.Read(path, parts));
                var t = read.Template;
                if (old is not null)
                {
                    // A replaced drawing keeps its identity, links and notes.
                    t.Id = old.Id;
                    t.CompanyId = old.CompanyId;
                    t.CreatedAt = old.CreatedAt;
                    t.CreatedBy = old.CreatedBy;
                    // The stored revision is carried over too, so saving the replacement continues
                    // from the old detail's revision.
                    t.Revision = old.Revision;
                    // The old part links win only when there were some; otherwise any links found
                    // while reading the new file stay.
                    if (old.PartIds.Count > 0) t.PartIds = old.PartIds.ToList();
                    t.DoorItems = old.DoorItems.ToList();
                    t.Notes = old.Notes;
                }
                // Shapes are stored before the detail itself is saved.
                await StoreShapesAsync(t, read.Shapes);
                await _ws.Services.Jobs.SaveDetailAsync(t);
                // A drawing counts as linked when it ends up with at least one part, whether that
                // came from reading or from the replaced detail.
                if (t.PartIds.Count > 0) linked++;
                if (old is null) added++; else replaced++;
                // A non-empty note from the reader is listed even though the drawing was saved.
                if (read.Note.Length > 0) problems.Add(Path.GetFileName(path) + ": " + read.Note);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ServerException)
            {
                // Only the first line of the message is kept so the summary stays compact;
                // exception types other than these three propagate out of the command.
                problems.Add(Path.GetFileName(path) + ": " + ex.Message.Split('\n')[0]);
            }
        }

        // The library is reloaded first, then the product drawings group is shown so the new items
        // are visible.
        await LoadLibraryAsync();
        LibraryGroup = "Product drawings";
        int done = added + replaced;
        StatusText = $"Library: {added} added, {replaced} replaced, {skipped} skipped. {linked} of {done} linked to a part by file name.";
        // The dialog appears only when something needs attention; notes are capped at 25, so 30
        // problems show 25 lines and "…and 5 more".
        if (problems.Count > 0 || linked < done)
            await dialogs.ShowMessageAsync("Drawings imported", StatusText
                + (problems.Count > 0
                    ? "\n\nNotes:\n" + string.Join("\n", problems.Take(25))
                      + (problems.Count > 25 ? $"\n…and {problems.Count - 25} more" : "")
                    : "")
                + (linked < done
                    ? "\n\nDrawings not linked to a part: pick Product drawings in the library, select one and type its part number."
                    : ""));
    }

    /// <summary>
    /// Saves the name, parts, door items and lock words being edited onto the selected library
    /// detail.
    /// </summary>
    [RelayCommand]
    private async Task SaveLibraryItemAsync()
    {
        if (SelectedLibraryItem is null || _ws.Dialogs is null) return;
        if (!CanEditLibrary)
        {
            await _ws.Dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins change the saved details.");
            return;
        }
        if (EditName.Trim().Length == 0)
        {
            await _ws.Dialogs.ShowMessageAsync("Name needed", "Give the detail a name.");
            return;
        }
        // Edits go onto the result of `Copy`, not onto `SelectedLibraryItem` itself.
        var item = Copy(SelectedLibraryItem);
        item.Name = EditName.Trim();
        item.PartIds = ResolveParts(EditParts);
        // Only door items switched on are kept, stored by key.
        item.DoorItems = EditDoorItems.Where(d => d.On).Select(d => d.Key).ToList();
        item.LockWords = EditLockWords.Trim();
        var saved = await _ws.Services.Jobs.SaveDetailAsync(item);
        await LoadLibraryAsync();
        // Reloading builds new items, so the saved detail is selected again by Id; if it is not
        // found, the selection becomes null.
        SelectedLibraryItem = Library.FirstOrDefault(x => x.Id == saved.Id);
        StatusText = $"Saved \"{saved.Name}\".";
    }

    /// <summary>
    /// Removes the selected detail from the library after confirmation.
    /// </summary>
    [RelayCommand]
    private async Task DeleteLibraryItemAsync()
    {
        var t = SelectedLibraryItem;
        if (t is null || _ws.Dialogs is null) return;
        if (!CanEditLibrary)
        {
            await _ws.Dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins change the saved details.");
            return;
        }
        if (!await _ws.Dialogs.ConfirmAsync("Delete saved detail",
                $"Delete \"{t.Name}\" from the saved details? Jobs that already have it keep their copy.",
                "Delete", true))
            return;
        await _ws.Services.Jobs.DeleteDetailAsync(t.Id);
        // The selection is cleared before the reload so it never points at the deleted detail.
        SelectedLibraryItem = null;
        await LoadLibraryAsync();
    }

    /// <summary>On a floor plan the detail goes in as a block; otherwise it lands on a detail sheet.</summary>
    [RelayCommand]
    private async Task PlaceLibraryItemAsync()
    {
        // Loads the selected detail with its shapes and places it.
        var item = SelectedLibraryItem;
        if (item is null) return;
        DetailTemplate full;
        try
        {
            // A detail whose shapes cannot be read or fetched only sets the status text and places
            // nothing.
            full = await WithShapesAsync(item);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ServerException)
        {
            StatusText = ex.Message;
            return;
        }
        // The pattern matches only a non-null plan that is not a detail sheet; with no plan
        // selected, control falls through to the detail-sheet path with no target sheet.
        if (SelectedPlan is { IsDetailSheet: false })
        {
            PlaceBlock(full);
            return;
        }
        var (width, height) = DetailArea();
        var sheet = SelectedPlan?.IsDetailSheet == true ? SelectedPlan : null;
        // The plans are snapshotted so any sheets `DetailPlanner.Add` creates can be found
        // afterwards by difference.
        var before = _ws.Design.Plans.ToHashSet();
        // Adding to an existing sheet is wrapped as one change; when new sheets may be created,
        // `TouchAll` runs instead.
        if (sheet is not null) BeginChange();
        var (_, notes) = DetailPlanner.Add(_ws.Design, [new DetailRequest(full, sheet, "")], width, height);
        if (sheet is not null) EndChange();
        else TouchAll();
        var newPlans = _ws.Design.Plans.Where(p => !before.Contains(p)).ToList();
        foreach (var p in newPlans) Plans.Add(p);
        // The first newly created sheet is selected so the placed detail is shown.
        if (newPlans.Count > 0) SelectedPlan = newPlans[0];
        OnPropertyChanged(nameof(IsEmpty));
        RefreshChoices();
        StatusText = $"Added \"{full.Name}\". " + string.Join(" ", notes);
    }

    /// <summary>
    /// These names must match the `Is*Tool` properties below, because `NotifyTools` raises change
    /// notices by name for each of them.
    /// </summary>
    private static readonly string[] ToolFlags =
    [
        nameof(IsSelectTool), nameof(IsLineTool), nameof(IsPolylineTool), nameof(IsRectTool), nameof(IsCircleTool),
        nameof(IsTextTool), nameof(IsCloudTool), nameof(IsMeasureTool), nameof(IsCalibrateTool), nameof(IsSymbolTool),
    ];
    private void NotifyTools()
    {
        foreach (var name in ToolFlags) OnPropertyChanged(name);
        NotifyModifyTools();
    }
    public void ToolChanged(PlanTool tool)
    {
        if (CurrentTool != tool) CurrentTool = tool;   // raises-or-not, but always notifies below
        NotifyTools();
    }
    public bool IsSelectTool => CurrentTool == PlanTool.Select;
    public bool IsLineTool => CurrentTool == PlanTool.Line;
    public bool IsPolylineTool => CurrentTool == PlanTool.Polyline;
    public bool IsRectTool => CurrentTool == PlanTool.Rectangle;
    public bool IsCircleTool => CurrentTool == PlanTool.Circle;
    public bool IsTextTool => CurrentTool == PlanTool.Text;
    public bool IsCloudTool => CurrentTool == PlanTool.Cloud;
    public bool IsMeasureTool => CurrentTool == PlanTool.Measure;
    public bool IsCalibrateTool => CurrentTool == PlanTool.Calibrate;

    public bool IsSymbolTool => CurrentTool == PlanTool.Symbol;

    /// <summary>The plan pins on the plan canvas, for the pin palette above it.</summary>
    public static System.Collections.Generic.IReadOnlyList<IconChoice> IconChoices { get; } =
        new[] { new IconChoice(null, "Standard icon") }.Concat(
            DeviceIcons.All.Select(i => new IconChoice(i, i.Name)))
            .ToList();
    /// <summary>
    /// With no canvas there is no selection, so the list is empty.
    /// </summary>
    private System.Collections.Generic.List<PlanPlacement> SelectedPins =>
        Canvas is null ? new() : _ws.Design.Placements.Where(p => Canvas.Selected.Contains(p.Id)).ToList();
    /// <summary>
    /// Bound to the pin palette; it reflects and sets the icon of every selected pin.
    /// </summary>
    public IconChoice? PinIcon
    {
        get
        {
            var pins = SelectedPins;
            if (pins.Count == 0) return null;
            // An empty icon key means the standard icon, which matches the first choice through
            // `?? ""`; mixed icons give null, so the palette shows no choice.
            var keys = pins.Select(p => p.Icon).Distinct().ToList();
            return keys.Count == 1 ? IconChoices.FirstOrDefault(c => (c.Icon?.Key ?? "") == keys[0]) : null;
        }
        set
        {
            // A null value from the palette is ignored; the standard choice stores an empty key.
            if (value is null) return;
            var pins = SelectedPins;
            if (pins.Count == 0) return;
            BeginChange();
            foreach (var p in pins) p.Icon = value.Icon?.Key ?? "";
            EndChange();
            Canvas?.InvalidateVisual();
            OnPropertyChanged(nameof(CanIconForPart));
        }
    }

    /// <summary>A new pin's size, and the selected pin(s)'. The scale the engineer set stays,
    /// until they change it again — it isn't snapped back when a pin is deselected.</summary>
    public decimal? PinSizePercent
    {
        get
        {
            var pins = SelectedPins;
            // The getter shows the first selected pin's scale, or the scale for new pins; for
            // example 1.25 becomes 125.
            return (decimal)Math.Round((pins.Count > 0 ? pins[0].IconScale : _newPinScale) * 100);
        }
        set
        {
            // Null, zero and negative values are ignored.
            if (value is not > 0) return;
            // The percent is clamped to 20–1000%: 5 gives 0.2 and 2000 gives 10; the clamped scale
            // is kept for new pins even when no pin is selected.
            double scale = Math.Clamp((double)value.Value / 100, 0.2, 10);
            _newPinScale = scale;
            var pins = SelectedPins;
            if (pins.Count == 0) return;
            BeginChange();
            foreach (var p in pins) p.IconScale = scale;
            EndChange();
            Canvas?.InvalidateVisual();
        }
    }
    /// <summary>Whichever one part the selected pins are, or null.</summary>
    private Part? SelectedPinsPart
    {
        get
        {
            // `PartOf` results that are null are dropped, so pins without a part do not stop a
            // single part from being found here.
            var ids = SelectedPins.Select(PartOf).OfType<Guid>().Distinct().ToList();
            return ids.Count == 1 ? _ws.Services.PartIndex.Get(ids[0]) : null;
        }
    }
    /// <summary>
    /// Every selected pin must have a part, so a selection mixing one part with part-less pins is
    /// not offered.
    /// </summary>
    public bool CanIconForPart =>
        SelectedPinsPart is not null && SelectedPins.All(p => PartOf(p) is not null) && _ws.Services.CanEdit;
    public string IconForPartText =>
        SelectedPinsPart is { } part ? $"Use for every {part.PartNumber}" : "";
    /// <summary>The icon somebody gave just this pin wins over the one a part brings.</summary>
    [RelayCommand]
    private async Task UseIconForPartAsync()
    {
        // Saves the selected pins' icon into the part's engineering data, so every pin of that
        // part on floor plans shows it.
        if (SelectedPinsPart is not { } part || _ws.Dialogs is null) return;
        // The first non-empty icon among the selected pins is used; if none has one, the empty key
        // means the standard icon.
        string key = SelectedPins.Select(p => p.Icon).FirstOrDefault(k => k.Length > 0) ?? "";
        var icon = DeviceIcons.Get(key);
        if (!await _ws.Dialogs.ConfirmAsync("Icon for this part",
                $"Show every {part.Manufacturer} {part.PartNumber} as \"{icon?.Name ?? "standard"}\" on floor plans, on all jobs? (Pins given their own icon keep it.)",
                "Use it"))
            return;
        // The edit goes onto a clone, and the part takes the engineering data returned by the
        // save, so a failed save leaves the part unchanged.
        var eng = part.Engineering.Clone();
        eng.PlanIcon = key;
        try
        {
            var saved = await _ws.Services.Parts.SaveEngineeringAsync(
                part.Id, eng, part.EngineeringNotes, _ws.Services.CurrentUser!);
            part.Engineering = saved.Engineering;
            StatusText = $"Every {part.PartNumber} now shows as {icon?.Name ?? "the standard icon"}.";
        }
        catch (Exception ex) when (ex is IOException or ServerException or InvalidOperationException)
        {
            StatusText = "Couldn't save the part's icon: " + ex.Message;
        }
        // The canvas is redrawn whether or not the save worked.
        Canvas?.InvalidateVisual();
    }
    /// <summary>Re-ask the pin properties.</summary>
    private void RefreshPinIcon()
    {
        OnPropertyChanged(nameof(PinIcon));
        OnPropertyChanged(nameof(PinSizePercent));
        OnPropertyChanged(nameof(CanIconForPart));
        OnPropertyChanged(nameof(IconForPartText));
    }

    private void SizeNewPin(PlanPlacement p, bool isNew)
    {
        // Only pins just created take the remembered scale; existing pins keep theirs.
        if (isNew) p.IconScale = _newPinScale;
    }

    /// <summary>
    /// "By layer" comes first and stores no color; the rest map through `ColorHex`.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ColorChoices { get; } =
        ["By layer", "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Violet", "Magenta",
         "Pink", "Brown", "White", "Light gray", "Gray", "Dark gray", "Black"];
    /// <summary>The hex each named color is stored as; "By layer" and "Same as line" store "".</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> ColorHex = new()
    {
        ["Red"] = "#FF0000", ["Orange"] = "#FF8000", ["Yellow"] = "#FFFF00", ["Green"] = "#00A000",
        ["Cyan"] = "#00C0C0", ["Blue"] = "#0000FF", ["Violet"] = "#8000FF", ["Magenta"] = "#FF00FF",
        ["Pink"] = "#FF80C0", ["Brown"] = "#804000", ["White"] = "#FFFFFF", ["Light gray"] = "#C0C0C0",
        ["Gray"] = "#808080", ["Dark gray"] = "#404040", ["Black"] = "#000000",
    };
    /// <summary>
    /// The fill list is the color list with "Same as line" in place of "By layer", and it also
    /// stores "".
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> FillChoices { get; } =
        ["Same as line", ..ColorChoices.Skip(1)];
    public static System.Collections.Generic.IReadOnlyList<string> WeightChoices { get; } =
        LineTypes.Weights.Select(w => w.Label).ToList();
    public static System.Collections.Generic.IReadOnlyList<string> LineTypeChoices { get; } =
        Enum.GetNames<LineType>();

    // Properties of the selection, or of what the next shape will be.
    private System.Collections.Generic.List<CadEntity> SelectedShapes => Canvas is not null && SelectedPlan is not null
        ? SelectedPlan.Entities.Where(e => Canvas.Selected.Contains(e.Id)).ToList() : new();
    /// <summary>
    /// With nothing selected, the look properties read and write `_newLook`; getters show only the
    /// first target's value.
    /// </summary>
    private System.Collections.Generic.List<CadEntity> LookTargets
    {
        get { var s = SelectedShapes; return s is { Count: > 0 } ? s : [_newLook]; }
    }
    public bool HasShapeSelection => SelectedShapes.Count > 0;
    /// <summary>
    /// For example, three selected shapes give "3 selected shapes".
    /// </summary>
    public string LookTitle => SelectedShapes.Count switch
    {
        0 => "New shapes", 1 => "Selected shape", var n => $"{n} selected shapes",
    };

    /// <summary>
    /// Applies one look change to the selected shapes, or to `_newLook` when none are selected.
    /// </summary>
    private void SetLook(Action<CadEntity> apply, string name)
    {
        var shapes = SelectedShapes;
        // Changing the look for new shapes is not a design edit, so it is not wrapped in
        // `BeginChange`/`EndChange`.
        if (shapes.Count == 0) { apply(_newLook); OnPropertyChanged(name); return; }
        BeginChange();
        var ids = shapes.Select(s => s.Id).ToHashSet();
        // Replace rather than edit, so the change notification sees it.
        SelectedPlan!.Entities = SelectedPlan.Entities.Select(e =>
        {
            if (!ids.Contains(e.Id)) return e;
            var c = e.Clone();
            apply(c);
            return c;
        }).ToList();
        EndChange();
        OnPropertyChanged(name);
    }

    /// <summary>
    /// Empty maps to the given "none" label; a known hex maps to its name, ignoring case ("#ff0000"
    /// gives "Red"); an unknown hex has a null key in the default pair and is shown as the raw hex.
    /// </summary>
    private static string NameOf(string hex, string none) => hex.Length == 0 ? none
        : ColorHex.FirstOrDefault(kv => kv.Value.Equals(hex, StringComparison.OrdinalIgnoreCase)).Key ?? hex;
    /// <summary>By layer / Red… — the selection's color, or the color the next line is drawn in.</summary>
    public string LookColor { get => NameOf(LookTargets[0].Color, "By layer");
        // A name not in `ColorHex`, such as "By layer", stores "".
        set { if (value is not null) { var h = ColorHex.GetValueOrDefault(value, ""); SetLook(e => e.Color = h, nameof(LookColor)); } } }
    public string LookWeight { get {
        double w = LookTargets[0].LineWeight;
        // Weights are matched within 1e-6 feet; a weight not in the list shows as the first
        // choice.
        int i = Array.FindIndex(LineTypes.Weights, x => Math.Abs(x.Feet - w) < 1e-6);
        return WeightChoices[i < 0 ? 0 : i];
    }
        // A label not in the list is ignored.
        set { int i = WeightChoices.ToList().IndexOf(value); if (i >= 0) SetLook(e => e.LineWeight = LineTypes.Weights[i].Feet, nameof(LookWeight)); } }
    public string LookLineType { get => LookTargets[0].LineType.ToString();
        // Text that does not parse as a `LineType` is ignored.
        set { if (Enum.TryParse<LineType>(value, out var t)) SetLook(e => e.LineType = t, nameof(LookLineType)); } }
    public bool LookFilled { get => LookTargets[0].Filled;
        // Filling applies to the selection or to the next shape in the same way as the other look
        // settings.
        set => SetLook(e => e.Filled = value, nameof(LookFilled)); }
    public string LookFillColor { get => NameOf(LookTargets[0].FillColor, "Same as line");
        // "Same as line" and any unknown name store "", so the fill follows the line color.
        set { if (value is not null) { var h = ColorHex.GetValueOrDefault(value, ""); SetLook(e => e.FillColor = h, nameof(LookFillColor)); } } }

}
