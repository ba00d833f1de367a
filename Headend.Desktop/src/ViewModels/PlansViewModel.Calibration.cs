/*
 * Handles the plan canvas's calls back into the page, for scale calibration and for editing text,
 * plus the command that saves selected shapes as a detail. Calibrate and EditText return at once
 * and start async workers. Each worker asks the user through _ws.Dialogs and quits quietly when
 * there is no plan or no dialog service. Each mutation of the plan sits between BeginChange and
 * EndChange.
 */
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Plans;
using Headend.Data;
using Headend.UI.Controls;

namespace Headend.Desktop.ViewModels;

/// <summary>The Plans page — blueprint underlays with door markers.</summary>
public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    /// <summary>
    /// The canvas call returns before the dialog opens, because the async void worker carries on
    /// after its first await.
    /// </summary>
    public void Calibrate(Pt a, Pt b) => CalibrateAsync(a, b);

    public void EditText(Guid shapeId) => EditEntityTextAsync(shapeId);

    private async void CalibrateAsync(Pt pointA, Pt pointB)
    {
        if (SelectedPlan is null || _ws.Dialogs is null)
        {
            return;
        }
        // The prompt shows the distance between the two points at the current scale, as a
        // reference for the user.
        var reply = await _ws.Dialogs.AskTextAsync("Calibrate scale",
            $"Those two points are {PlanOps.FeetInches(Pt.Distance(pointA, pointB))} apart at the current scale.\nWhat is the real distance? (e.g. 30' or 29'-6\")");
        if (reply is null)
        {
            // Cancelling leaves the calibration tool. A reply that can't be parsed, handled below,
            // leaves the current tool unchanged so the user can try again.
            CurrentTool = PlanTool.Select;
            return;
        }
        var feet = PlanOps.ParseFeet(reply);
        // Zero and negative distances are refused, since only a positive length can set a scale.
        if (feet is null || feet <= 0)
        {
            await _ws.Dialogs.ShowMessageAsync("Distance not understood", "Type a distance like 30' or 29'-6\" or 354\".");
            return;
        }
        BeginChange();
        // Placements are passed in with the plan, and both change inside the same
        // BeginChange/EndChange pair.
        PlanOps.Calibrate(SelectedPlan, _ws.Design.Placements, pointA, pointB, feet.Value);
        EndChange();
        Canvas?.ResetView();
        CurrentTool = PlanTool.Select;
        // Raster underlays report FeetPerPixel times 150, which treats 150 pixels as one inch. For
        // example, 0.02 ft per pixel reads as 3 ft.
        StatusText = SelectedPlan.Underlay is { IsCad: true }
            ? "Calibrated."
            : $"Calibrated. 1 inch on the background = {SelectedPlan.Underlay?.FeetPerPixel * 150:0.##} ft.";
    }

    private async void EditEntityTextAsync(Guid shapeId)
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }
        // Matching on Group as well as Id lets a click on any shape of a group find its text. The
        // first match supplies the prefilled text.
        var entity = plan.Entities.FirstOrDefault(s => s.Kind == CadKind.Text && (s.Id == shapeId || s.Group == shapeId));
        if (entity is null || _ws.Dialogs is null)
        {
            return;
        }
        var text = await _ws.Dialogs.AskTextAsync("Edit text", "Text:", entity.Text);
        if (text is null || text == entity.Text)
        {
            return;
        }
        BeginChange();
        // Every text entity matching the Id or Group gets the new text. Each is cloned and the
        // list is rebuilt, so the old entities are never mutated.
        SelectedPlan.Entities = SelectedPlan.Entities.Select(s => s.Kind == CadKind.Text && (s.Id == shapeId || s.Group == shapeId) ? WithText(s, text) : s).ToList();
        EndChange();
        RefreshLook();

        static CadEntity WithText(CadEntity s, string text)
        {
            var copy = s.Clone();
            copy.Text = text;
            return copy;
        }
    }

    // ---- Saved details, engineers only --------

    [RelayCommand]
    private async Task AddSavedDetailAsync()
    {
        if (_ws.Dialogs is null)
        {
            return;
        }
        if (!CanEditLibrary)
        {
            await _ws.Dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins add saved details.");
            return;
        }
        if (SelectedShapes.Count == 0)
        {
            await _ws.Dialogs.ShowMessageAsync("Select the detail first", "Select the shapes of the detail (drag a box around it), then click this again.");
            return;
        }
        // If the selection is one placed detail (one group), pre-fill its title.
        var groups = SelectedShapes.Select(s => s.Group).Distinct().ToList();
        // The title is prefilled only when all selected shapes share exactly one group and that
        // group is a saved detail on this plan. Otherwise the name starts empty and no existing
        // detail is passed.
        var existing = groups is [{ } g] ? SelectedPlan?.Details.FirstOrDefault(d => d.Id == g) : null;
        await SaveAsNewDetailAsync(SelectedShapes, existing?.Name ?? "", existing);
    }
}
