/*
 * Builds battery-calculation cards for closets that hold equipment or field devices. Refresh asks
 * PowerCalculator for each closet's report and wraps it in a PowerCardVm. The card formats the
 * report's amps, hours and amp-hours into display strings and a verdict. Each report line becomes
 * a numbered PowerLineVm.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Design;
using Headend.Core.Jobs;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Battery calculations — a card per closet that holds equipment or field
/// devices.
/// </summary>
public sealed partial class PowerViewModel : ObservableObject
{
    JobWorkspaceViewModel _ws;

    [ObservableProperty] public partial List<PowerCardVm> Cards { get; set; }

    public PowerViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
        Cards = new List<PowerCardVm>();
    }

    public bool IsEmpty => Cards.Count == 0;

    [RelayCommand]
    public void Refresh()
    {
        // Closets with neither equipment nor field devices get no card. The whole list is
        // replaced, not edited in place.
        Cards = _ws.Design.Closets
            .Where(c => _ws.Design.Equipment(c.Id).Any()
                     || _ws.Design.FieldDevicesIn(c.Id).Any())
            .Select(c => new PowerCardVm(
                PowerCalculator.ForCloset(_ws.Design, _ws.Services.PartIndex, c.Id)))
            .ToList();
        // IsEmpty is computed from Cards, so it is raised by hand after the list changes.
        OnPropertyChanged(nameof(IsEmpty));
    }
}

/// <summary>One battery calculation, ready to print next to the drawing.</summary>
public sealed class PowerCardVm
{
    readonly PowerCalculator.Report _r;

    public PowerCardVm(PowerCalculator.Report r)
    {
        _r = r;
        // Line numbers start at 1.
        Lines = r.Lines.Select((l, i) => new PowerLineVm(i + 1, l)).ToList();
    }

    public PowerCalculator.Report Report => _r;

    public List<PowerLineVm> Lines { get; }

    public string Title => "Battery calculation — " + _r.ClosetName;

    public string TotalStandby => $"{_r.StandbyAmps:0.000} A";
    public string TotalAlarm => $"{_r.AlarmAmps:0.000} A";
    public string Hours => $"{_r.StandbyHours:0.#} h" +
                           (_r.AlarmMinutes > 0 ? $" + {_r.AlarmMinutes:0.#} min alarm" : "");
    public string Spare => $"{_r.SpareFactor:0.00}" +
                           (_r.SpecReference.Length > 0 ? "  (per " + _r.SpecReference + ")" : "");
    public string Required => $"{_r.RequiredAh:0.00} Ah";
    public string Provided => $"{_r.ProvidedAh:0.00} Ah  ({_r.BatteryText})";
    /// <summary>
    /// A report with no estimate shows a dash.
    /// </summary>
    public string Estimated => _r.EstimatedHours is { } h ? $"{h:0.0} h" : "—";
    public string Supply => $"{_r.SupplyAmps:0.00} A at {_r.SystemVolts:0} V";
    /// <summary>
    /// Zero load is tested first, so an empty closet is not reported as short of battery; this text
    /// judges battery capacity only.
    /// </summary>
    public string Verdict =>
        _r.StandbyAmps <= 0 ? "No load entered yet" :
        !_r.MeetsBattery    ? $"NOT ENOUGH BATTERY for {_r.StandbyHours:0.#} hours" :
                              $"Battery capacity meets the {_r.StandbyHours:0.#} hour standby requirement";
    /// <summary>
    /// Unlike Verdict, Ok and Bad also depend on the power supply; both are false when the standby
    /// load is zero or less.
    /// </summary>
    public bool Ok => _r.StandbyAmps > 0 && _r.MeetsBattery && _r.SupplyOk;
    public bool Bad => _r.StandbyAmps > 0 && (!_r.MeetsBattery || !_r.SupplyOk);

    public string SupplyNote => _r.SupplyOk ? ""
        : $"Load is more than the power supplies can deliver ({_r.SupplyAmps:0.00} A).";

    public string MissingNote => _r.MissingDataCount <= 0 ? ""
        : $"{_r.MissingDataCount} item(s) have no current draw entered — " +
          $"add it in the Parts Library (Engineering) for a complete calc.";

    public string Note =>
        "Estimated time is capacity ÷ standby load. " +
        "Check the battery maker's discharge table for the final number.";
}

public sealed class PowerLineVm
{
    PowerCalculator.Line _l;

    public PowerLineVm(int n, PowerCalculator.Line l)
    {
        _l = l;
        Number = n;
    }

    public int Number { get; }
    public string Item => _l.Item;
    public string Part => _l.Part;
    public int Quantity => _l.Quantity;
    /// <summary>
    /// Converts milliamps to amps, so 250 mA shows "0.250"; a missing draw shows a dash here and
    /// "missing" in Total.
    /// </summary>
    public string Each => _l.StandbyMaEach is { } ma ? $"{ma / 1000.0:0.000}" : "—";
    public string Total => _l.StandbyMaEach is null ? "missing" : $"{_l.StandbyAmps:0.000}";
}
