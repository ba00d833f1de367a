using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.UI.Controls;

namespace Headend.Desktop.ViewModels;

public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    // ---------------- board styling ----------------

    /// <summary>The scale labels the dropdown offers, matching <see cref="ScaleRatios"/> by index.</summary>
    public static IReadOnlyList<string> ScaleChoices { get; } =
        ["1/4\" = 1'-0\"", "3/16\" = 1'-0\"", "1/8\" = 1'-0\"", "3/32\" = 1'-0\"", "1/16\" = 1'-0\"", "1/32\" = 1'-0\"", "1/64\" = 1'-0\""];

    /// <summary>Each choice as the plan's PrintScale: building inches per paper inch (1/8" = 1'-0" is 96).</summary>
    private static readonly double[] ScaleRatios = [48, 64, 96, 128, 192, 384, 768];

    /// <summary>The scale choice, e.g. "1/32". A ratio that matches no preset shows the third choice.</summary>
    public string PlanScale
    {
        get
        {
            var i = Array.FindIndex(ScaleRatios, r => Math.Abs(r - (SelectedPlan?.PrintScale ?? 96)) < 0.01);
            // A print scale matching no preset ratio within 0.01 falls back to the third label,
            // and with no plan selected the ratio defaults to 96.
            return ScaleChoices[i < 0 ? 2 : i];
        }
        set
        {
            var i = ScaleChoices.ToList().IndexOf(value);
            // Returning early when the ratio already matches keeps an unchanged pick from opening
            // an empty undo step.
            if (i < 0 || SelectedPlan == null || Math.Abs(SelectedPlan.PrintScale - ScaleRatios[i]) < 0.01) return;
            // The change is bracketed by BeginChange and EndChange, so the scale edit can be
            // undone as one step.
            BeginChange();
            SelectedPlan.PrintScale = ScaleRatios[i];
            EndChange();
            OnPropertyChanged();
            // Shape sizes are shown in paper inches derived from the scale, so the look properties
            // are raised again.
            RefreshLook();
        }
    }

    // ---------------- layers ----------------

    [RelayCommand]
    private void MoveToLayer()
    {
        // The layer is captured before SetLook, so the status message names the same layer the
        // shapes were given.
        var layer = ActiveLayer;
        SetLook(e => e.Layer = layer, nameof(LookTitle));
        StatusText = $"Moved to layer {layer}.";
    }

    private void RefreshLook()
    {
        // Every look-bound property is raised here; one left out of this list keeps showing the
        // previous selection.
        foreach (var p in new[] { nameof(LookColor), nameof(LookWeight), nameof(LookLineType), nameof(LookFilled),
            nameof(LookFillColor), nameof(HasShapeSelection), nameof(LookTitle), nameof(IsTextOrSymbol),
            nameof(IsSymbolSelected), nameof(ShapeText), nameof(ShapePaperSize), nameof(LookHatch), nameof(LookHatchSpacing),
            nameof(HasHatch) })
            OnPropertyChanged(p);
    }

    /// <summary>A drawn shape takes the look the toolbar is set to.</summary>
    private void ApplyNewLook(CadEntity e)
    {
        // Symbols keep their own look, and every other kind takes the toolbar look.
        if (e.Kind != CadKind.Symbol)
            e.CopyLook(_newLook);
    }

    /// <summary>The one selected shape, or null when none or several are selected.</summary>
    private CadEntity? Single => SelectedShapes is { Count: 1 } shapes ? shapes[0] : null;

    public bool IsTextOrSymbol => Single?.Kind is CadKind.Text or CadKind.Symbol;

    public bool IsSymbolSelected => Single?.Kind is CadKind.Symbol;

    /// <summary>The selected shape's text.</summary>
    public string ShapeText
    {
        get => Single?.Text ?? "";
        set
        {
            if (Single != null && value != Single.Text)
                SetLook(e => e.Text = value ?? "", nameof(ShapeText));
        }
    }

    /// <summary>The selected symbol's size or text's height, in paper inches at the board's scale.</summary>
    public decimal? ShapePaperSize
    {
        // Example: at scale 96 one paper inch is 8 feet, so a symbol 2 feet across reads 0.25.
        get => Single is { } s
            ? (decimal)Math.Round((s.Kind == CadKind.Symbol ? s.Size : s.TextHeight) / FeetPerPaperInch, 3)
            : null;
        set
        {
            // Empty, zero or negative sizes are ignored rather than collapsing the shape.
            if (Single == null || value is not { } v || v <= 0) return;
            var feet = (double)v * FeetPerPaperInch;
            SetLook(e =>
            {
                if (e.Kind == CadKind.Symbol)
                    e.Size = feet;
                else
                    e.TextHeight = feet;
            }, nameof(ShapePaperSize));
        }
    }

    /// <summary>Rotate the selected text or symbol by degrees, wrapping into 0-360. With no text or symbol selected, turns the symbol about to be placed.</summary>
    [RelayCommand]
    private void RotateShape(string? degrees)
    {
        // Text that does not parse as a number makes the command do nothing.
        if (!double.TryParse(degrees, out var d)) return;
        if (SelectedShapes.Any(s => s.Kind is CadKind.Text or CadKind.Symbol))
            SetLook(e =>
            {
                // Symbols and text are the only shapes in a mixed selection that turn.
                if (e.Kind is CadKind.Text or CadKind.Symbol)
                    e.Rotation = (e.Rotation + d + 360) % 360;
            }, nameof(ShapeText));
        else if (Canvas != null)
            Canvas.SymbolRotation = (Canvas.SymbolRotation + d + 360) % 360;

        // The canvas is redrawn even when only the pending symbol's rotation changed.
        Canvas?.InvalidateVisual();
    }

    // ---------------- symbols / text ----------------

    /// <summary>The symbols the picker offers.</summary>
    public static IReadOnlyList<SymbolDef> SymbolChoices => Symbols.All;

    /// <summary>Paper inches to feet, at the board's scale.</summary>
    private double FeetPerPaperInch => (SelectedPlan?.PrintScale ?? 96) / 12;

    /// <summary>Choose a symbol and switch to its tool.</summary>
    [RelayCommand]
    private void PickSymbol(SymbolDef? def)
    {
        if (def == null || Canvas == null) return;
        Canvas.SymbolKey = def.Key;
        // New symbols start a quarter paper inch across: 2 feet at scale 96.
        Canvas.SymbolSize = 0.25 * FeetPerPaperInch;
        SetTool(PlanTool.Symbol);
        StatusText = $"{def.Name}: click to place. Rotate with the ⟲ buttons or type R.";
    }

    // ---------------- property change hooks ----------------

    partial void OnSelectedPlanChanged(Plan? value)
    {
        // Undo and redo history belongs to the previous plan, so it is cleared before the new plan
        // loads.
        _undo.Clear();
        _redo.Clear();
        LoadUnderlay();
        RefreshPalette();
        // Shapes selected on the old plan are dropped before the view resets.
        Canvas?.Selected.Clear();
        SelectionChanged();
        Canvas?.ResetView();
        OnPropertyChanged(nameof(UnderlayOpacity));
        OnPropertyChanged(nameof(UnderlayVisible));
        OnPropertyChanged(nameof(PlanLocation));
        OnPropertyChanged(nameof(PlanScale));
        RefreshSheetDetails();
        if (value?.IsDetailSheet == true && value.Entities.Count == 0)
            StatusText = "Empty detail sheet: copy a detail in Visio, click here and press Ctrl+V — or tick saved details on the left.";
        // This message comes second, so for a detail sheet that is empty and has an uncalibrated
        // background it replaces the empty-sheet hint.
        if (value?.Underlay is { } underlay && !underlay.Calibrated)
            StatusText = "Background not calibrated yet: use Calibrate and click two points a known distance apart.";
    }

    partial void OnActiveLayerChanged(string value)
    {
        if (Canvas != null)
            Canvas.ActiveLayer = value;
    }

    partial void OnCurrentToolChanged(PlanTool value)
    {
        // The canvas is only set when the tool differs, which keeps the two from notifying each
        // other in a loop.
        if (Canvas != null && Canvas.Tool != value)
            Canvas.Tool = value;
    }

    partial void OnCurrentToolChanged(PlanTool oldValue, PlanTool newValue)
    {
        NotifyTools();
    }

    partial void OnLibraryChanged(List<DetailTemplate> value)
    {
        OnPropertyChanged(nameof(ShownLibrary));
    }

    partial void OnSelectedLibraryItemChanged(DetailTemplate? value)
    {
        EditName = value?.Name ?? "";
        EditParts = value == null
            ? ""
            : string.Join(", ", value.PartIds.Select(id => _ws.Services.PartIndex.Get(id)?.PartNumber).OfType<string>());
        EditLockWords = value?.LockWords ?? "";
        EditDoorItems = ComponentTypes.ForDoors
            .Select(t => new DoorItemCheck(t.Key, t.Label) { On = value?.DoorItems.Contains(t.Key) ?? false })
            .ToList();
        LinkedPartsText = value == null ? "" : PartsText(value.PartIds);
    }

    partial void OnEditPartsChanged(string value)
    {
        // The linked-parts text is rebuilt as the part list is edited.
        LinkedPartsText = PartsText(ResolveParts(value));
    }

    partial void OnLibraryGroupChanged(string value)
    {
        OnPropertyChanged(nameof(ShownLibrary));
    }

    partial void OnLibrarySearchChanged(string value)
    {
        OnPropertyChanged(nameof(ShownLibrary));
    }
}
