/*
 * Commands that change the selected closet's head-end equipment: auto-design, renumbering, port
 * reassignment, adding and removing devices. Each command that edits the shared design reports the
 * edit through _ws.Changed() and then calls LoadCloset(), which rebuilds the equipment rows, port
 * map, summary and cable list from the design. A command with nothing selected returns before
 * changing anything.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

public sealed partial class ClosetsViewModel
{
    public ObservableCollection<EquipmentRow> Equipment { get; } = [];

    [RelayCommand]
    private async Task AutoDesignAsync()
    {
        if (SelectedCloset?.Id is not Guid closetId) return;

        var settings = _ws.Job.Settings.ForCloset(closetId);
        // Auto-design is refused only when neither a reader board nor a controller part is set for
        // this closet, and only when a dialog service exists to say so; without one it runs
        // anyway.
        if (settings.ReaderBoardPartId == null && settings.ControllerPartId == null && _ws.Dialogs != null)
        {
            await _ws.Dialogs.ShowMessageAsync("Choose your standard parts first",
                "Open the Overview tab and pick the controller, reader board, power supply, battery and enclosure in Design Settings. " +
                "Auto-design adds those parts as needed.");
            return;
        }

        // The same call as ReassignPorts, except that the last argument is true.
        var result = AutoDesigner.Run(Design, Parts, closetId, true);
        // At most six unplaced items are listed, then an ellipsis; with nine unplaced, the first
        // six show followed by "…".
        LastRun = string.Join(" ", result.Messages) +
            (result.Unplaced.Count > 0 ? "\nNot placed: " + string.Join("; ", result.Unplaced.Take(6)) + (result.Unplaced.Count > 6 ? "…" : "") : "");
        _ws.Changed();
        LoadCloset();
        _ws.Overview.RefreshCounts();
    }

    [RelayCommand]
    private async Task RenumberAsync()
    {
        if (SelectedCloset?.Id is not Guid closetId || _ws.Dialogs is not { } dialogs) return;

        // An empty plan means every tag and type already matches, so nothing is confirmed or
        // applied.
        var changes = EquipmentTags.Plan(Design, Parts, closetId);
        if (changes.Count == 0)
        {
            await dialogs.ShowMessageAsync("Already in order", "Every name in this closet is already in order.");
            return;
        }

        // Say exactly what will happen, by name — this renames things.
        string preview = string.Join("\n", changes.Take(25).Select(c =>
            c.OldTag == c.NewTag
                ? $"{c.OldTag}: now {ComponentTypes.Get(c.NewType).Label}"
                : $"{c.OldTag} → {c.NewTag}" + (c.NewType != null ? " (" + ComponentTypes.Get(c.NewType).Label + ")" : "")));
        // With 30 changes, the first 25 are listed and the text adds "…and 5 more".
        string message = preview + (changes.Count > 25 ? $"\n…and {changes.Count - 25} more" : "") +
                         "\n\nNames you typed yourself (not like PS-1) are kept. Drawings pick up the new names.";
        if (!await dialogs.ConfirmAsync("Renumber equipment", message, "Renumber", false))
            return;

        EquipmentTags.Apply(changes);
        _ws.Changed();
        LoadCloset();
    }

    [RelayCommand]
    private void ReassignPorts()
    {
        if (SelectedCloset?.Id is not Guid closetId) return;
        // Runs without the standard-parts check or any confirmation, and its unplaced list has no
        // ellipsis.
        var result = AutoDesigner.Run(Design, Parts, closetId, false);
        LastRun = string.Join(" ", result.Messages) +
                  (result.Unplaced.Count > 0 ? "\nNot placed: " + string.Join("; ", result.Unplaced.Take(6)) : "");
        _ws.Changed();
        LoadCloset();
    }

    /// <summary>Add one of a kind to the closet you're working in, with the next free name,
    /// and select it.</summary>
    [RelayCommand]
    private void AddEquipment(ComponentType type)
    {
        if (type == null || SelectedCloset?.Id is not Guid closetId) return;
        string prefix = AutoDesigner.TagPrefix(type.Key);
        var dev = Design.AddEquipment(type.Key, closetId: closetId,
            tag: AutoDesigner.NextTag(Design, closetId, prefix));

        // If a rack is selected, put the new device in it.
        if (type.Key != ComponentTypes.Rack.Key
            && SelectedEquipment?.Device.TypeKey == ComponentTypes.Rack.Key)
        {
            var rack = SelectedEquipment.Device;
            dev.EnclosureId = rack.Id;
            dev.RackUnit = Design.NextFreeRackUnit(rack, JobDesign.RackHeightOf(dev, Parts), Parts, null);
        }

        _ws.Changed();
        LoadCloset();
        // LoadCloset replaced the rows, so the new row is found again by its device.
        SelectedEquipment = Equipment.FirstOrDefault(e => e.Device == dev);
    }

    [RelayCommand]
    private async Task RemoveEquipmentAsync()
    {
        if (SelectedEquipment is not { } row || _ws.Dialogs == null) return;
        // Counted before confirming so the prompt can warn how many connections will go.
        int connected = Design.AssignmentsOn(SelectedEquipment.Device).Count();
        string message = $"Remove {SelectedEquipment.Tag}?" +
                         (connected > 0 ? $" Its {connected} connections will be cleared." : "");
        if (!await _ws.Dialogs.ConfirmAsync("Remove equipment", message, "Remove", true)) return;
        Design.RemoveDevice(row.Device);
        // Cleared before LoadCloset so the reload falls back to the first board instead of looking
        // for the removed device.
        SelectedEquipment = null;
        _ws.Changed();
        LoadCloset();
    }
}
