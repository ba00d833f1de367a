using System.Collections.ObjectModel;
using Headend.Core.Common;
using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

public sealed partial class ClosetsViewModel
{
    public ObservableCollection<PortRowVm> PortMap { get; } = [];

    private void LoadPortMap()
    {
        var rows = BuildPortRows();
        // Compared port by port, so when the board and its port layout are unchanged the rows are
        // updated and their bound controls keep their state.
        if (rows.Count == PortMap.Count && rows.Zip(PortMap).All(x => x.First.SamePort(x.Second)))
        {
            // Same ports as last time — update in place.
            for (int i = 0; i < rows.Count; i++) PortMap[i].TakeFrom(rows[i]);
            return;
        }
        PortMap.Clear();
        foreach (var r in rows) PortMap.Add(r);
    }

    private List<PortRowVm> BuildPortRows()
    {
        var rows = new List<PortRowVm>();
        if (SelectedEquipment == null || SelectedCloset?.Id is not Guid closetId || !IsBoardSelected)
            return rows;

        var board = SelectedEquipment.Device;
        // Cleared for every board, so a reader board never shows a switch's PoE text from an
        // earlier selection.
        SwitchText = "";

        if (PoeDesigner.IsSwitch(board, Parts))
        {
            // How many PoE ports the switch has — its part's count, or the highest port
            // number already used, whichever is more.
            string poe = PortTypes.Poe.Key;
            // A port number above the part's count still gets a row, so a connection on it stays
            // visible and can be cleared.
            int ports = Math.Max(PoeDesigner.PortCount(board, Parts),
                                 Design.AssignmentsOn(board).Where(a => a.PortTypeKey == poe).Select(a => a.PortNumber).DefaultIfEmpty(0).Max());

            var choices = PoeDesigner.PoeDevicesIn(Design, Parts, closetId)
                .Select(d => new DeviceOption(d.Id, DesignCheck.Name(Design, d))).OrderBy(o => o.Label).ToList();
            // The None entry at index 0 is what clears a port.
            choices.Insert(0, DeviceOption.None);

            for (int i = 1; i <= ports; i++)
                rows.Add(new PortRowVm(this, board, poe, i, choices));

            var load = PoeDesigner.ForCloset(Design, Parts, closetId).Switches.FirstOrDefault(s => s.Device.Id == board.Id);
            SwitchText = load == null ? "" : load.Text + (load.Over ? "  · OVER" : "") +
                (ports == 0 ? "\nEnter the switch's PoE ports and budget in its part's engineering data." : "");
            return rows;
        }

        var capacity = PortNeeds.Capacity(board, Parts);
        var devices = Design.FieldDevicesIn(closetId).ToList();

        // Port numbers start at 1 for each type, and a type with no capacity and no assignments
        // adds no rows.
        foreach (string type in PortNeeds.BoardPortTypes)
        {
            // Show every port that has something plugged in, plus up to the board's capacity.
            int shown = Math.Max(capacity.GetValueOrDefault(type, 0),
                                 Design.AssignmentsOn(board).Where(a => a.PortTypeKey == type).Select(a => a.PortNumber).DefaultIfEmpty(0).Max());

            var choices = devices
                .Where(d => PortNeeds.For(d, Parts).ContainsKey(type))
                .Select(d => new DeviceOption(d.Id, DesignCheck.Name(Design, d)))
                .OrderBy(o => o.Label)
                .ToList();
            choices.Insert(0, DeviceOption.None);

            for (int port = 1; port <= shown; port++)
                rows.Add(new PortRowVm(this, board, type, port, choices));
        }
        return rows;
    }

    // Called by PortRowVm / EquipmentRow.
    internal JobDesign DesignFor => Design;
    internal PartIndex PartsFor => Parts;

    internal void SetPort(Device board, string type, int number, Guid? deviceId)
    {
        // One device per port: clear whatever is on this port first.
        foreach (var old in Design.AssignmentsOn(board).Where(a => a.PortTypeKey == type && a.PortNumber == number).ToList())
            Design.Unassign(old);

        if (deviceId is Guid id)
        {
            if (Design.Devices.FirstOrDefault(d => d.Id == id) is { } newDevice)
            {
                // If the device already uses all the connections of this type it needs, free
                // unlocked ones elsewhere to make room for this one.
                int needed = PortNeeds.For(newDevice, Parts).GetValueOrDefault(type, 1);
                var existing = Design.AssignmentsOf(newDevice).Where(a => a.PortTypeKey == type).ToList();
                // Frees just enough unlocked assignments to leave room for this one; for example,
                // needing 1 with 1 already assigned frees 1. Locked assignments are never freed,
                // so the count can go over the need.
                if (existing.Count >= needed)
                    foreach (var old in existing.Where(a => !a.Locked).Take(existing.Count - needed + 1))
                        Design.Unassign(old);
                // The assignment made by hand is passed true, so the same freeing rule protects it
                // from later reassignment.
                Design.Assign(newDevice, board, type, number, true);
            }
        }

        _ws.Changed();
        LoadCloset();     // refresh the tag columns and the door map
    }

    internal void SetLocked(Device board, string type, int number, bool locked)
    {
        // Only marks the assignments and calls Changed without reloading, since locking does not
        // change which ports or rows are shown.
        foreach (var assignment in Design.AssignmentsOn(board).Where(a => a.PortTypeKey == type && a.PortNumber == number))
            assignment.Locked = locked;
        _ws.Changed();
    }

    internal void EquipmentEdited() => _ws.Changed();
}
