/*
 * Handles CAD-style editing on a job's plans: modify-tool flags, length parsing and formatting
 * that depend on the sheet type, rectangular and polar arrays, grouping shapes into blocks,
 * placing saved blocks, hatch look settings and typed command shorthand. Commands read
 * SelectedShapes, build new entity lists from clones and assign them to SelectedPlan.Entities
 * between BeginChange and EndChange, so existing entity objects are left untouched. Results and
 * refusals are reported through StatusText or the workspace dialogs. IsDetailSheet switches units
 * throughout: inches on detail sheets, feet elsewhere.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Plans;
using Headend.Integrations;
using Headend.UI.Controls;
using Microsoft.Win32;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Plan editing for a job.
/// </summary>
public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    /// <summary>
    /// The owning workspace; its Dialogs may be null, and the prompting commands then do nothing.
    /// </summary>
    private readonly JobWorkspaceViewModel _ws;
    private string? _pending;
    private (Guid Id, bool IsDoor)? _placing;
    private bool _placingCloset;
    private string? _underlayKey;
    private const string OwnSheets = "Each on its own sheet";
    private const string OneNewSheet = "All together on one new sheet";

    /// <summary>
    /// These computed flags raise no change events of their own; NotifyModifyTools raises one for
    /// each of them.
    /// </summary>
    public bool IsMoveTool => CurrentTool == PlanTool.MoveTool;
    public bool IsCopyTool => CurrentTool == PlanTool.CopyTool;
    public bool IsRotateTool => CurrentTool == PlanTool.RotateTool;
    public bool IsScaleTool => CurrentTool == PlanTool.ScaleTool;
    public bool IsMirrorTool => CurrentTool == PlanTool.MirrorTool;
    public bool IsOffsetTool => CurrentTool == PlanTool.OffsetTool;
    public bool IsTrimTool => CurrentTool == PlanTool.TrimTool;
    public bool IsExtendTool => CurrentTool == PlanTool.ExtendTool;
    public bool IsPolarArrayTool => CurrentTool == PlanTool.PolarArrayTool;
    public bool IsDimTool => CurrentTool == PlanTool.DimLinear;
    public bool IsDimAlignedTool => CurrentTool == PlanTool.DimAligned;
    /// <summary>
    /// Names notified together by NotifyModifyTools; a new Is...Tool flag left out of this list
    /// would not refresh its bindings.
    /// </summary>
    private static readonly string[] ModifyFlags =
    [
        nameof(IsMoveTool), nameof(IsCopyTool), nameof(IsRotateTool), nameof(IsScaleTool), nameof(IsMirrorTool),
        nameof(IsOffsetTool), nameof(IsTrimTool), nameof(IsExtendTool), nameof(IsPolarArrayTool),
        nameof(IsDimTool), nameof(IsDimAlignedTool),
    ];
    private void NotifyModifyTools()
    {
        foreach (var p in ModifyFlags) OnPropertyChanged(p);
    }

    // What you type is usually in feet: 10, 10', 0' 6 1/2", 0'-6 1/2". On a detail sheet a
    // bare number means inches instead (detail work), and a marked length is turned into inches.
    // Returns plan units (inches on a detail sheet), or null if not a length.
    private double? ParseLength(string text)
    {
        var t = text.Trim();
        // Anything PlanOps.ParseFeet rejects is reported as null, and callers treat that as bad
        // input.
        if (PlanOps.ParseFeet(t) is not double feet) return null;
        // A bare number has neither a foot mark nor an inch mark.
        bool bareNumber = !t.Contains('\'') && !t.Contains('"');
        // On a floor plan "10" stays 10 feet; on a detail sheet a bare "6" stays 6 inches, while
        // "1'" read as 1 foot becomes 12 inches.
        return IsDetailSheet && !bareNumber ? feet * 12 : feet;
    }

    /// <summary>
    /// Formats default answers in the sheet's own units: up to three decimals with an inch mark on
    /// detail sheets, feet and inches elsewhere.
    /// </summary>
    private string LengthText(double units) =>
        IsDetailSheet ? $"{units:0.###}\"" : PlanOps.FeetInches(units);

    [RelayCommand]
    private async Task RectangularArrayAsync()
    {
        if (SelectedPlan is null || _ws.Dialogs is null || Canvas is null) return;
        var shapes = SelectedShapes;
        if (shapes.Count == 0) { StatusText = "Select the shapes to repeat first, then Array."; return; }
        // The selection's extent is used to suggest a spacing that clears the shapes.
        var (minX, minY, maxX, maxY) = DetailOps.Bounds(shapes);
        // The suggested spacing is 1.5 times the extent, with a floor of 0.5 on detail sheets or 1
        // elsewhere so a zero-width selection still moves; a 4-unit-wide selection on a floor plan
        // suggests 6.
        var wide = LengthText(Math.Max(maxX - minX, IsDetailSheet ? 0.5 : 1) * 1.5);
        var tall = LengthText(Math.Max(maxY - minY, IsDetailSheet ? 0.5 : 1) * 1.5);
        var answer = await _ws.Dialogs.AskTextAsync("Array",
            "Rows, columns, row spacing (up), column spacing (across), with commas.\n" +
            "Example: 1, 6, 0, 10'   (one row of 6, 10 feet apart). Use minus spacing to go down or left.",
            $"1, 4, {tall}, {wide}");
        if (answer is null) return;
        var f = answer.Split(',').Select(p => p.Trim()).ToArray();
        // Needs exactly four fields, whole-number rows and columns of at least 1, and two spacings
        // that ParseLength accepts; negative spacings pass.
        if (f.Length != 4 || !int.TryParse(f[0], out var rows) || !int.TryParse(f[1], out var cols)
            || ParseLength(f[2]) is not { } rowStep || ParseLength(f[3]) is not { } colStep
            || rows < 1 || cols < 1)
        {
            await _ws.Dialogs.ShowMessageAsync("Not understood",
                "Type four things with commas: rows, columns, row spacing, column spacing. Example: 2, 5, 8', 12'");
            return;
        }
        // Caps the grid at 2,000 cells.
        if (rows * cols > 2000)
        {
            await _ws.Dialogs.ShowMessageAsync("Too many", "That's more than 2,000 copies. Use fewer rows or columns.");
            return;
        }
        var copies = CadEdit.RectangularArray(shapes, rows, cols, rowStep, colStep, !IsDetailSheet);
        BeginChange();
        // Copies are appended after the existing entities and the originals stay where they are.
        SelectedPlan.Entities = [.. SelectedPlan.Entities, .. copies];
        EndChange();
        // The original counts as the first cell, so "2, 5" reports 9 copies.
        StatusText = $"Made {rows * cols - 1} copies.";
    }

    /// <summary>Ask, then repeat the selection around the picked centre.</summary>
    public async void PolarArray(Pt center)
    {
        if (SelectedPlan is null || _ws.Dialogs is null) return;
        var shapes = SelectedShapes;
        if (shapes.Count == 0) { StatusText = "Select the shapes to repeat first."; return; }
        var answer = await _ws.Dialogs.AskTextAsync("Polar array",
            "How many in all (counting the one you have), and the angle to fill, with a comma.\n" +
            "Example: 6, 360   (six all the way round) or 4, 90.", "6, 360");
        if (answer is null) return;
        // A trailing degree sign is trimmed, so "4, 90°" is accepted.
        var f = answer.Split(',').Select(p => p.Trim().TrimEnd('°')).ToArray();
        // One or two fields; the count includes the original and must be from 2 to 2000.
        if (f.Length is < 1 or > 2 || !int.TryParse(f[0], out var count) || count < 2 || count > 2000)
        {
            await _ws.Dialogs.ShowMessageAsync("Not understood", "Type how many in all (2 or more), then the angle. Example: 8, 360");
            return;
        }
        // With only a count given, the copies fill a full turn, so "6" gives six spaced round the
        // point.
        double angle = 360;
        // Invariant culture makes '.' the decimal separator whatever the machine's locale.
        if (f.Length == 2 && !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out angle))
        {
            await _ws.Dialogs.ShowMessageAsync("Not understood", "The angle should be a number of degrees, e.g. 360 or 180.");
            return;
        }
        var copies = CadEdit.PolarArray(shapes, center, count, angle, !IsDetailSheet);
        BeginChange();
        SelectedPlan.Entities = [.. SelectedPlan.Entities, .. copies];
        EndChange();
        StatusText = $"Made {count - 1} copies around the point.";
    }

    // ---- grouping: a block moves, selects and deletes as one ----

    [RelayCommand]
    private void MakeBlock()
    {
        if (SelectedPlan is null || Canvas is null) return;
        if (IsDetailSheet) { StatusText = "On detail sheets, each detail already moves as one. Blocks are for floor plans."; return; }
        // The HashSet drops duplicate ids, so the two-shape minimum counts distinct shapes.
        var ids = SelectedShapes.Select(s => s.Id).ToHashSet();
        if (ids.Count < 2) { StatusText = "Select two or more shapes to make a block."; return; }
        // All chosen shapes get one fresh id; a shape already in another block leaves that block,
        // because its old group id is overwritten.
        var group = Guid.NewGuid();
        BeginChange();
        SelectedPlan.Entities = SelectedPlan.Entities.Select(e =>
        {
            if (!ids.Contains(e.Id)) return e;
            // Clones are changed instead of the originals, so the previous entity list keeps its
            // values.
            var c = e.Clone();
            c.Group = group;
            return c;
        }).ToList();
        EndChange();
        StatusText = $"Made a block of {ids.Count} shapes. Clicking any part picks it all. " +
                     "To keep it for other jobs: \"Save selection as a block\" (left).";
    }

    [RelayCommand]
    private void ExplodeBlock()
    {
        if (SelectedPlan is null || Canvas is null) return;
        if (IsDetailSheet) { StatusText = "Details on detail sheets can't be exploded (they'd stop being a detail)."; return; }
        // Collects the blocks touched by the selection rather than the selected shapes themselves.
        var ids = SelectedShapes.Where(s => s.Group is not null).Select(s => s.Group!.Value).ToHashSet();
        if (ids.Count == 0) { StatusText = "Nothing selected is a block."; return; }
        BeginChange();
        SelectedPlan.Entities = SelectedPlan.Entities.Select(e =>
        {
            // Every member of a touched block is freed, including members that were not selected.
            if (e.Group is not Guid g || !ids.Contains(g)) return e;
            var c = e.Clone();
            c.Group = null;
            return c;
        }).ToList();
        EndChange();
        StatusText = "Exploded: the shapes are separate again.";
    }

    // ---- blocks & symbols: reusable shape bundles, right on the canvas ----

    /// <summary>Drop a saved block at the cursor as one moving piece. Each use gets its own group id.</summary>
    private void PlaceBlock(DetailTemplate t)
    {
        if (SelectedPlan is null || Canvas is null) return;
        // A new group id per placement keeps two placements of one template moving separately.
        var group = Guid.NewGuid();
        var copy = t.Entities.Select(e =>
        {
            var c = e.Clone();
            c.Group = group;
            return c;
        }).ToList();
        PlaceShapes(copy, Canvas.CursorWorld, true, t.IsProductDrawing ? 1.0 / 12 : null);
        StatusText = t.IsProductDrawing
            ? $"Put \"{t.Name}\" on the plan at its real size, as a block. Drag or Move it into place; Scale changes its size."
            : $"Put \"{t.Name}\" on the plan as a block. Drag or Move it into place.";
    }


    /// <summary>Hatch pattern choices for the look panel; None clears it.</summary>
    public static IReadOnlyList<string> HatchChoices { get; } = Enum.GetNames<HatchPattern>();

    public string LookHatch
    {
        // Shows the hatch of the first look target.
        get => LookTargets[0].Hatch.ToString();
        set
        {
            // Names that are not HatchPattern values are ignored.
            if (!Enum.TryParse(value, out HatchPattern h)) return;
            // with a selection, only closed shapes take a hatch
            SetLook(e => { if (e.IsClosedShape || !HasShapeSelection) e.Hatch = h; }, nameof(LookHatch));
        }
    }

    public decimal? LookHatchSpacing
    {
        // Rounded to three decimals for display.
        get => (decimal)Math.Round(LookTargets[0].HatchSpacing, 3);
        // Null, zero and negative spacings are ignored.
        set { if (value is > 0) SetLook(e => e.HatchSpacing = (double)value.Value, nameof(LookHatchSpacing)); }
    }

    public bool HasHatch => LookTargets[0].Hatch != HatchPattern.None;

    private void HatchSelection()
    {
        // Counts only the closed shapes for the message; the LookHatch setter does the actual
        // filtering.
        var targets = SelectedShapes.Where(s => s.IsClosedShape).ToList();
        if (targets.Count == 0) { StatusText = "Select a rectangle, circle or closed polyline to hatch."; return; }
        // Goes through the LookHatch setter, so only closed shapes in the selection receive the
        // Diagonal pattern.
        LookHatch = HatchPattern.Diagonal.ToString();
        RefreshLook();
        StatusText = $"Hatched {targets.Count} shape(s). Change the pattern under the look settings (left).";
    }

    /// <summary>
    /// Matches exact strings, so a word must already be in capitals to be recognised.
    /// </summary>
    private PlanTool? CadToolFor(string word) => word switch
    {
        "MOVE" or "M" => PlanTool.MoveTool,
        "COPY" or "CO" or "CP" => PlanTool.CopyTool,
        "RO" or "ROTATE" => PlanTool.RotateTool,
        "SC" or "SCALE" => PlanTool.ScaleTool,
        "MI" or "MIRROR" => PlanTool.MirrorTool,
        "OFFSET" or "O" => PlanTool.OffsetTool,
        "TRIM" or "TR" => PlanTool.TrimTool,
        "EX" or "EXTEND" => PlanTool.ExtendTool,
        "AP" or "POLAR" or "ARRAYPOLAR" => PlanTool.PolarArrayTool,
        "DIM" or "DLI" or "DIMLINEAR" => PlanTool.DimLinear,
        "DIMALIGNED" or "DAL" => PlanTool.DimAligned,
        _ => null,
    };

    /// <summary>The rest of the CAD shorthand. True if handled.</summary>
    private bool RunCadWord(string word)
    {
        switch (word)
        {
            // The array command is not awaited, so true is returned while its dialog is still
            // open.
            case "AR" or "ARRAY" or "ARRAYRECT": RectangularArrayAsync(); return true;
            case "GROUP" or "BLOCK" or "B" or "G": MakeBlock(); return true;
            case "EXPLODE" or "UNGROUP" or "X": ExplodeBlock(); return true;
            case "BH" or "HATCH" or "H": HatchSelection(); return true;
        }
        // Words not listed here are reported as unhandled.
        return false;
    }
}
