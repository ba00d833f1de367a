using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Headend.Desktop.ViewModels;

/// One equipment row: the model device and the editable fields (read-through to
/// the device, write-through with a refresh notify).
public sealed class EquipmentRow : ObservableObject
{
    private ClosetsViewModel _owner;
    public EquipmentRow(Device device, ClosetsViewModel owner) { _owner = owner; Device = device; }

    public Device Device { get; }
    public string TypeLabel => Device.Type.Label;

    /// User-assigned identifier; read-through write-through.
    public string Tag
    {
        get => Device.Tag;
        set { Device.Tag = value?.Trim() ?? ""; OnPropertyChanged(nameof(Tag)); _owner.EquipmentEdited(); }
    }

    /// The model, as the Part combo box's selection (read-through to PartId).
    public PartOption? Part
    {
        get => _owner.EquipmentParts.FirstOrDefault(p => p.Part.Id == Device.PartId);
        set
        {
            // Rejects writes made while the owner rebuilds its lists, null selections and re-picks
            // of the current part, so none of them counts as an edit or reloads the closet.
            if (_owner.SyncingLists || value is null || value.Part.Id == Device.PartId) return;
            Device.PartId = value.Part.Id;
            OnPropertyChanged(nameof(Part));
            OnPropertyChanged(nameof(PartText));
            _owner.EquipmentEdited();
            // Reload comes last, after the part id is stored, so values that depend on the part
            // are rebuilt from the new one.
            _owner.LoadCloset();   // part-derived fields re-seed (rack resize, etc.)
        }
    }

    /// Read-only model line under the picker, for the editable list.
    public string PartText => Device.PartId is { } partId && _owner.PartsIndex.Get(partId) is { } part
        ? $"{part.Manufacturer} {part.PartNumber}" : "Not chosen";

    public decimal? QuantityValue
    {
        get => Device.Quantity;
        // A cleared box becomes 1 and any value is kept within 1 to 999; the cast truncates, so
        // 2.7 stores 2.
        set { Device.Quantity = System.Math.Clamp((int)(value ?? 1), 1, 999); OnPropertyChanged(nameof(QuantityValue)); _owner.EquipmentEdited(); }
    }

    public decimal? BusAddress
    {
        get => Device.BusAddress;
        set
        {
            // Fractions are truncated, 12.9 storing 12; a cleared box stores no address.
            Device.BusAddress = value is { } v ? (int)v : null;
            OnPropertyChanged(nameof(BusAddress));
            OnPropertyChanged(nameof(BusText));
            _owner.EquipmentEdited();
        }
    }

    /// Read-only twin of the bus address.
    public string BusText => Device.BusAddress is { } bus ? bus.ToString() : "";

    /// The device's controller option — what its <see cref="Device.ParentId"/>
    /// points at (id-matched form, so a device whose parent was removed maps
    /// to the first option or the "—" placeholder instead of throwing).
    public EquipmentOption Controller
    {
        // Falls back to the first controller, then to a "—" placeholder with a null id, so a
        // dangling ParentId never yields null.
        get => _owner.Controllers.FirstOrDefault(c => c.Id == Device.ParentId)
            ?? _owner.Controllers.FirstOrDefault()
            ?? new EquipmentOption(null, "—");
        set
        {
            if (_owner.SyncingLists || value is null || value.Id == Device.ParentId) return;
            Device.ParentId = value.Id;
            OnPropertyChanged(nameof(Controller));
            _owner.EquipmentEdited();
        }
    }

    /// The device's enclosure option — see <see cref="Controller"/>.
    public EquipmentOption Enclosure
    {
        get => _owner.Enclosures.FirstOrDefault(c => c.Id == Device.EnclosureId)
            ?? _owner.Enclosures.FirstOrDefault()
            ?? new EquipmentOption(null, "—");
        set
        {
            if (_owner.SyncingLists || value is null || value.Id == Device.EnclosureId) return;
            Device.EnclosureId = value.Id;
            // A new enclosure that is a rack gets the next free unit that fits this device's
            // height; any other enclosure unmounts the device.
            if (Rack is { } rack)
                Device.RackUnit = _owner.DesignFor.NextFreeRackUnit(
                    rack, JobDesign.RackHeightOf(Device, _owner.PartsFor), _owner.PartsFor, Device);
            else
                Device.RackUnit = null;
            OnPropertyChanged(nameof(Enclosure)); OnPropertyChanged(nameof(IsInRack));
            OnPropertyChanged(nameof(RackUnit));
            _owner.EquipmentEdited();
        }
    }

    /// The rack this device is mounted in, if any — its enclosure, when that
    /// enclosure is a rack.
    private Device? Rack => _owner.DesignFor.Devices.FirstOrDefault(d => d.Id == Device.EnclosureId && d.TypeKey == ComponentTypes.Rack.Key);
    public bool IsInRack => Rack is not null;

    /// Whether this row is a rack — its rack size is edited directly (the editable
    /// height) rather than read off a parent rack.
    public bool IsRack => Device.TypeKey == ComponentTypes.Rack.Key;
    public bool ShowsHeight => IsInRack || IsRack;

    public string Description
    {
        get => Device.Description;
        set { Device.Description = value ?? ""; OnPropertyChanged(nameof(Description)); _owner.EquipmentEdited(); }
    }

    // Network identity settings (shown for managed network devices).
    public bool ShowsNetwork => Device.TypeKey is "controller" or "io-board" or "switch" or "server" or "media-converter" or "ups";
    public string IpAddress
    {
        get => Device.IpAddress;
        set { Device.IpAddress = value?.Trim() ?? ""; OnPropertyChanged(nameof(IpAddress)); _owner.EquipmentEdited(); }
    }
    public string Subnet
    {
        get => Device.Subnet;
        set { Device.Subnet = value?.Trim() ?? ""; OnPropertyChanged(nameof(Subnet)); _owner.EquipmentEdited(); }
    }
    public string Gateway
    {
        get => Device.Gateway;
        set { Device.Gateway = value?.Trim() ?? ""; OnPropertyChanged(nameof(Gateway)); _owner.EquipmentEdited(); }
    }
    public string MacAddress
    {
        get => Device.MacAddress;
        // MAC addresses are stored upper-cased, so "aa:bb" is kept as "AA:BB".
        set { Device.MacAddress = value?.Trim().ToUpperInvariant() ?? ""; OnPropertyChanged(nameof(MacAddress)); _owner.EquipmentEdited(); }
    }
    public string Hostname
    {
        get => Device.Hostname;
        set { Device.Hostname = value?.Trim() ?? ""; OnPropertyChanged(nameof(Hostname)); _owner.EquipmentEdited(); }
    }

    /// The rack unit this device sits at (null = not mounted).
    public decimal? RackUnit
    {
        get => Device.RackUnit;
        set { Device.RackUnit = value is { } v ? (int)v : null; OnPropertyChanged(nameof(RackUnit)); _owner.EquipmentEdited(); }
    }

    /// Editable height for the rack/enclosure rows: a rack's size, or a non-rack's
    /// mounted height.
    public decimal? RackHeight
    {
        // Racks report their own size while other devices report their mounted height, but both
        // write to the same RackHeight field.
        get => IsRack ? JobDesign.RackSizeOf(Device, _owner.PartsFor) : JobDesign.RackHeightOf(Device, _owner.PartsFor);
        set { Device.RackHeight = value is { } v ? (int)v : null; OnPropertyChanged(nameof(RackHeight)); _owner.EquipmentEdited(); }
    }
    /// How many ports of this device carry a wire — "" when none are wired.
    public string Connections { get { int n = _owner.DesignFor.AssignmentsOn(Device).Count(); return n > 0 ? $"{n} wired" : ""; } }
    /// <summary>
    /// The empty property name tells bindings that every property may have changed.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}

/// <summary>
/// One of a board's ports in the port-assignment grid: the port's own label,
/// the device it carries, and whether it's locked.
/// </summary>
public sealed class PortRowVm : ObservableObject
{
    private readonly ClosetsViewModel _owner;
    private readonly Device _board;
    private bool _syncing;
    public PortRowVm(ClosetsViewModel owner, Device board, string type, int number, List<DeviceOption> options)
    {
        _owner = owner; _board = board; Type = type; Number = number; Options = options;
        var a = owner.DesignFor.AssignmentsOn(board).FirstOrDefault(x => x.PortTypeKey == type && x.PortNumber == number);
        // An assignment whose device isn't among the options still shows, as "(other device)",
        // keeping its id so the port doesn't read as empty.
        _device = a is { } ? options.FirstOrDefault(o => o.Id == a.DeviceId) ?? new DeviceOption(a.DeviceId, "(other device)") : DeviceOption.None;
        _locked = a?.Locked ?? false;
    }
    public string Type { get; }
    public int Number { get; }
    public string PortLabel => $"{PortTypes.Get(Type).Short} {Number}";
    public List<DeviceOption> Options { get; private set; }
    /// <summary>
    /// Matches by board reference, port type and number, letting a rebuilt row be paired with the
    /// one already shown.
    /// </summary>
    internal bool SamePort(PortRowVm o) => o._board == _board && o.Type == Type && o.Number == Number;

    /// Same port, fresh state from a rebuilt list: options and assignment.
    /// The options and the lock only notify when they actually changed.
    internal void TakeFrom(PortRowVm fresh)
    {
        // While syncing, the Device setter ignores whatever the combo box writes back as its items
        // or selection change, so a rebuild never reaches the model through SetPort.
        _syncing = true;
        try
        {
            if (!Options.SequenceEqual(fresh.Options)) { Options = fresh.Options; OnPropertyChanged(nameof(Options)); }
            // Re-picks the fresh selection from the kept Options by id, so the combo box sees an
            // instance from its own item list; an id missing from the list falls back to the fresh
            // row's option.
            _device = Options.FirstOrDefault(o => o.Id == fresh._device.Id) ?? fresh._device;
            OnPropertyChanged(nameof(Device));
            if (fresh._locked != _locked) { _locked = fresh._locked; OnPropertyChanged(nameof(Locked)); }
        }
        finally { _syncing = false; }
    }
    private DeviceOption _device;
    public DeviceOption Device
    {
        get => _device;
        set
        {
            // Device only stores the choice and forwards it to the owner, raising no change notice
            // itself; the port's displayed state is expected to come back through TakeFrom.
            if (_syncing || value is null || value.Id == _device.Id) return;
            _device = value;
            _owner.SetPort(_board, Type, Number, value.Id);
        }
    }
    private bool _locked;
    public bool Locked
    {
        get => _locked;
        set
        {
            // Unchanged values return early, so a binding echo never calls SetLocked twice.
            if (value == _locked) return;
            _locked = value;
            OnPropertyChanged(nameof(Locked));
            _owner.SetLocked(_board, Type, Number, value);
        }
    }
}

public sealed record EquipmentOption(System.Guid? Id, string Label)
{
    /// <summary>
    /// Combo boxes show the label through ToString.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// A null Id means no device; None is the shared empty choice.
/// </summary>
public sealed record DeviceOption(System.Guid? Id, string Label)
{
    public static readonly DeviceOption None = new(null, "— empty —");
    public override string ToString() => Label;
}
