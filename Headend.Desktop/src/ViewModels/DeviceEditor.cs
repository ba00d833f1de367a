using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The inspector's view of one part-item: its part, quantity, and lifecycle fields. The part
/// serves the part picker; the rest are edited in place. With a cross-selection,
/// every applicable change (a part included) is set on the same item elsewhere too, so the
/// fields stay in step; a selection whose items chose different parts binds Part to null
/// (the picker's warned "Varies" state).
/// </summary>
public sealed partial class DeviceEditor : ObservableObject
{
    private readonly JobWorkspaceViewModel ws;
    private readonly Action? changed;
    private readonly Func<Device, IEnumerable<Device>>? sameItemElsewhere;
    private readonly Action? othersChanged;

    public DeviceEditor(Device device, JobWorkspaceViewModel ws, Action? changed = null,
        Func<Device, IEnumerable<Device>>? sameItemElsewhere = null, Action? othersChanged = null)
    {
        this.ws = ws;
        this.changed = changed;
        this.sameItemElsewhere = sameItemElsewhere;
        this.othersChanged = othersChanged;
        Device = device;
    }

    /// <summary>Apply a change to the same item in every other selected surface.</summary>
    private void Also(Action<Device> apply)
    {
        if (sameItemElsewhere is null)
        {
            return;
        }

        var touched = false;
        // The sequence is enumerated once here; othersChanged fires only if it yielded at least
        // one item, so an empty selection raises no extra notification.
        foreach (var d in sameItemElsewhere(Device))
        {
            apply(d);
            touched = true;
        }

        if (touched)
        {
            othersChanged?.Invoke();
        }
    }

    public Device Device { get; }

    /// <summary>
    /// The label comes from the item's type, not from its chosen part.
    /// </summary>
    public string TypeLabel => Device.Type.Label;

    public static IReadOnlyList<Responsibility> Responsibilities { get; } =
        Enum.GetValues<Responsibility>();

    public static IReadOnlyList<DeviceStatus> Statuses { get; } =
        Enum.GetValues<DeviceStatus>();

    /// <summary>The other selected items for Also — parts included, so the part picker
    /// syncs a cross-selection like every other control.</summary>
    private List<Device> Others => sameItemElsewhere?.Invoke(Device).ToList() ?? [];

    /// <summary>True when the selected items chose different parts — each of them still has
    /// its own, but the combined picker cannot show one, so it warns instead.</summary>
    public bool PartVaries => Others.Any(d => d.PartId != Device.PartId);

    /// <summary>The picker's prompt: the wording, plus the variation being resolved.</summary>
    public string PartPlaceholder => PartVaries ? "Varies — pick one to set all" : "Search part…";

    /// <summary>Whether this item or another selected item has a part the clear action
    /// can remove.</summary>
    public bool HasPart => Device.PartId is not null || Others.Any(d => d.PartId is not null);

    /// <summary>The picked part, for the searchable dropdown (null when a multi-selection
    /// disagrees — the picker warns "Varies" instead of guessing a part).</summary>
    public PartOption? Part
    {
        get
        {
            // When the selection disagrees the picker is bound to null and shows the "Varies"
            // prompt rather than this item's own part.
            if (PartVaries)
            {
                return null;
            }

            var part = ws.Services.PartIndex.Get(Device.PartId);
            return part is null ? null : new PartOption(part);
        }
        set
        {
            // Skipped only when the part already matches and the selection agrees —
            // re-choosing the same part still lifts the "Varies" warning.
            if (value is null
                || value.Part.Id == Device.PartId && !PartVaries)
            {
                // A null from the picker is ignored instead of clearing the part; clearing goes
                // only through ClearPart.
                return;
            }

            // This item is written first and Also second; PartChanged then re-reads PartVaries,
            // which the writes to the other items have just brought into agreement.
            Device.PartId = value.Part.Id;
            Also(d => d.PartId = value.Part.Id);
            PartChanged();
        }
    }

    [RelayCommand]
    private void ClearPart()
    {
        // Also true when only another selected item has a part, so the clear still runs and
        // reaches those items even though this one has none.
        if (!HasPart)
        {
            return;
        }

        Device.PartId = null;
        Also(d => d.PartId = null);
        PartChanged();
    }

    private void PartChanged()
    {
        // PartVaries, PartPlaceholder, HasPart, PartText and HasDataSheet are all computed from
        // PartId, so each of them needs its own notification after a part change.
        Edited(nameof(Part));
        OnPropertyChanged(nameof(PartText));
        OnPropertyChanged(nameof(HasDataSheet));
        OnPropertyChanged(nameof(PartVaries));
        OnPropertyChanged(nameof(PartPlaceholder));
        OnPropertyChanged(nameof(HasPart));
    }

    /// <summary>The part's manufacturer and part number, from the shared index.</summary>
    public string PartText
    {
        get
        {
            var part = ws.Services.PartIndex.Get(Device.PartId);
            return part is null ? "Not chosen" : $"{part.Manufacturer} {part.PartNumber}";
        }
    }

    /// <summary>Whether the part's data sheet is on file — gates the data-sheet action.</summary>
    public bool HasDataSheet => ws.Services.PartIndex.Get(Device.PartId)?.HasDataSheet == true;

    /// <summary>Decimal view of the quantity, for the NumericUpDown.</summary>
    public decimal? QuantityValue
    {
        get => Quantity;
        // A cleared box (null) becomes 1, and the cast drops any fraction toward zero, so 2.7
        // becomes 2 before the range clamp in Quantity.
        set => Quantity = (int)(value ?? 1);
    }

    public int Quantity
    {
        get => Device.Quantity;
        set
        {
            // Clamped before the equality test, so out-of-range input is compared as its clamped
            // value: 0 and -5 become 1, 1500 becomes 999, and typing 1500 while already at 999
            // with an agreeing selection changes nothing.
            var v = Math.Clamp(value, 1, 999);
            // Returns early only when this item and every other selected item already hold the
            // value; if any of them differ, the same value is written again so the whole selection
            // ends up in step.
            if (v == Device.Quantity && Others.All(d => d.Quantity == v))
            {
                return;
            }

            Device.Quantity = v;
            Also(d => d.Quantity = v);
            Edited();
        }
    }

    public Responsibility Responsibility
    {
        get => Device.Responsibility;
        set
        {
            if (value == Device.Responsibility && Others.All(d => d.Responsibility == value))
            {
                return;
            }

            Device.Responsibility = value;
            Also(d => d.Responsibility = value);
            Edited();
        }
    }

    public DeviceStatus Status
    {
        get => Device.Status;
        set
        {
            // Status is set on this item only, outside the apply-to-all loop.
            if (value == Device.Status)
            {
                return;
            }

            Device.Status = value;
            Edited();
        }
    }

    public string? Tag
    {
        get => Device.Tag;
        set
        {
            // Null becomes an empty string, and every text setter here calls Edited even when the
            // value is unchanged.
            Device.Tag = value?.Trim() ?? "";
            Edited();
        }
    }

    public string? Description
    {
        get => Device.Description;
        set
        {
            Device.Description = value ?? "";
            Edited();
        }
    }

    public string? Notes
    {
        get => Device.Notes;
        set
        {
            Device.Notes = value ?? "";
            Edited();
        }
    }

    public string? SerialNumber
    {
        get => Device.SerialNumber;
        set
        {
            Device.SerialNumber = value?.Trim() ?? "";
            Edited();
        }
    }

    public string? MacAddress
    {
        get => Device.MacAddress;
        set
        {
            Device.MacAddress = value?.Trim() ?? "";
            Edited();
        }
    }

    public string? IpAddress
    {
        get => Device.IpAddress;
        set
        {
            Device.IpAddress = value?.Trim() ?? "";
            Edited();
        }
    }

    public string? Subnet
    {
        get => Device.Subnet;
        set
        {
            Device.Subnet = value?.Trim() ?? "";
            Edited();
        }
    }

    public string? Gateway
    {
        get => Device.Gateway;
        set
        {
            Device.Gateway = value?.Trim() ?? "";
            Edited();
        }
    }

    public string? Hostname
    {
        get => Device.Hostname;
        set
        {
            Device.Hostname = value?.Trim() ?? "";
            Edited();
        }
    }

    /// <summary>
    /// A changed field notifies its binding, tells the workspace it changed,
    /// and marks the inspector dirty.
    /// </summary>
    private void Edited([CallerMemberName] string? name = null)
    {
        // With no argument, CallerMemberName supplies the setter's property name, so a property
        // must pass its own name only when another property is the one to announce, as PartChanged
        // does with Part.
        OnPropertyChanged(name);
        ws.Changed();
        changed?.Invoke();
    }
}
