using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Headend.Client;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;
using Headend.Data;
using Headend.Integrations.Drawings;
using Headend.UI.Controls;

#pragma warning disable MVVMTK0045
namespace Headend.Desktop.ViewModels;

/// <summary>Hosts the drawing canvas: files, placement, editing. The canvas itself is in Headend.UI.</summary>
public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    // A pin belongs to the design or one view: view pins belong to the selected plan.
    private bool OwnsPin(PlanPlacement p) => p.PlanId == SelectedPlan!.Id;

    // The part behind a pin's device, looked up among the design's devices.
    private Guid? PartOf(PlanPlacement p) =>
        _ws.Design.Devices.FirstOrDefault(d => d.Id == p.DeviceId)?.PartId;

    /// <summary>
    /// Snapshot of one pin for saving or restoring a plan; Target is the placed device or door,
    /// chosen by IsDoor. Icon defaults to empty and IconScale to 1, so a pin without a custom icon
    /// still round-trips.
    /// </summary>
    private sealed record PinState(Guid Target, bool IsDoor, double X, double Y, double Rotation, string Icon = "", double IconScale = 1);
    /// <summary>
    /// Details and Layers default to null, so a state built without them stays valid.
    /// </summary>
    private sealed record PlanState(List<CadEntity> Entities, Underlay? Underlay, List<PinState> Pins,
        List<PlacedDetail>? Details = null, List<PlanLayer>? Layers = null);

    /// <summary>A row of the pin-icon picker, shown by its label.</summary>
    public sealed record IconChoice(DeviceIcon? Icon, string Label)
    {
        /// <summary>
        /// The picker shows each row through ToString, so only the label appears.
        /// </summary>
        public override string ToString() => Label;
    }
}
