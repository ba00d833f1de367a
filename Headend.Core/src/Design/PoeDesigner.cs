using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Design;

/// <summary>
/// Assigns switch ports to PoE-powered devices (cams, intercom stations, network
/// gear) on the switches in each closet, within each switch's PoE port count and
/// power budget.
///
/// What a switch supplies comes from the part's engineering data on the library
/// page: a *PoE* port type with the *provides* role and the port count, and the
/// switch's PoE budget.
/// </summary>
public static class PoeDesigner
{
    /// <summary>The watts a device with no known class is assumed to draw.</summary>
    public const double UnknownWatts = 15.4;

    /// <summary>The minimum watts delivered for each 802.3 class.</summary>
    public static double ClassWatts(int poeClass) => poeClass switch
    {
        0 => UnknownWatts,
        1 => 4,
        2 => 7,
        3 => UnknownWatts,
        4 => 30,
        5 => 45,
        6 => 60,
        7 => 75,
        8 => 90,
        _ => UnknownWatts,
    };

    /// <summary>Whether a placed piece of gear is a network switch.</summary>
    public static bool IsSwitch(Device d, PartIndex parts)
        => d.TypeKey == ComponentTypes.Switch.Key || parts.Get(d.PartId)?.Engineering.Kind == PartKind.NetworkSwitch;

    /// <summary>Whether a device needs power over ethernet.</summary>
    public static bool NeedsPoe(Device d, PartIndex parts)
    {
        // Head-end gear is powered in the closet, never over PoE.
        if (d.Type.Scope == ComponentScope.HeadEnd) return false;
        var eng = parts.Get(d.PartId)?.Engineering;
        // With no engineering data the device type alone decides.
        if (eng is null || !eng.HasAnyData)
            // A thing that is PoE by its nature: a camera, an intercom station, a
            // piece of network gear.
            return d.TypeKey is "camera" or "intercom-station" or "intercom" or "network";
        return (eng.PoeClass.HasValue || eng.PoeWatts.HasValue)
            || eng.Uses(PortTypes.Poe.Key) > 0;
    }

    /// <summary>The switch ports a device takes: its PoE ports × Qty.</summary>
    public static int PortsFor(Device d, PartIndex parts)
        => Math.Max(1, parts.Get(d.PartId)?.Engineering.Uses(PortTypes.Poe.Key) ?? 0) * Math.Max(1, d.Quantity);

    /// <summary>The watts a device draws: its own figure, its class, or a guess.</summary>
    public static (double Watts, bool Guessed) Watts(Device d, PartIndex parts)
    {
        var eng = parts.Get(d.PartId)?.Engineering;
        // A quantity of zero or less counts as one.
        int q = Math.Max(1, d.Quantity);
        // The part's own wattage wins over its class, and both win over the guess.
        if (eng?.PoeWatts is { } w) return (w * q, false);
        if (eng?.PoeClass is { } c) return (ClassWatts(c) * q, false);
        return (UnknownWatts * q, true);
    }

    /// <summary>How many PoE ports a switch offers.</summary>
    public static int PortCount(Device sw, PartIndex parts)
        => (parts.Get(sw.PartId)?.Engineering.Provides(PortTypes.Poe.Key) ?? 0) * Math.Max(1, sw.Quantity);

    /// <summary>One switch's PoE budget, or null if it has none.</summary>
    public static double? Budget(Device sw, PartIndex parts)
        => parts.Get(sw.PartId)?.Engineering.PoeBudgetWatts is { } b ? b * Math.Max(1, sw.Quantity) : null;

    /// <summary>The PoE devices in a closet, by tag.</summary>
    public static List<Device> PoeDevicesIn(JobDesign job, PartIndex parts, Guid closetId)
        => job.FieldDevicesIn(closetId).Where(d => NeedsPoe(d, parts))
            .OrderBy(d => d.Tag, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.SortOrder).ToList();

    public sealed record SwitchLoad(Device Device, int Ports, int Used, double? Budget, double Watts, int Guessed)
    {
        /// <summary>
        /// A port count of 0 means the part gives none and is shown as "?" rather than as zero
        /// ports.
        /// </summary>
        public string Text => $"{Used} of {(Ports > 0 ? Ports.ToString() : "?")} PoE ports · {Watts:0.#} W of {(Budget is { } b ? $"{b:0.#} W" : "? W")}"
            + (Guessed > 0 ? $" ({Guessed} device{(Guessed == 1 ? "" : "s")} guessed at {UnknownWatts} W)" : "");

        /// <summary>More drawn than the switch can supply.</summary>
        public bool Over => (Ports > 0 && Used > Ports) || (Budget is { } b && Watts > b + 1e-9);
    }

    public sealed class Report
    {
        public int PoeDevices { get; set; }
        public List<SwitchLoad> Switches { get; } = [];
        public List<Device> NotOnSwitch { get; } = [];

        public string Summary => PoeDevices == 0 ? ""
            : $"{PoeDevices - NotOnSwitch.Count} of {PoeDevices} PoE devices on a switch"
              + (Switches.Count > 0 ? " · " + string.Join(" · ", Switches.Select(s => $"{s.Device.Tag} {s.Watts:0}/{(s.Budget is { } b ? $"{b:0}" : "?")} W")) : "");
    }

    public sealed class Result
    {
        public List<string> Messages { get; } = [];
        public int Assigned { get; set; }
        public int SwitchesAdded { get; set; }
        public List<string> Unplaced { get; } = [];
    }

    /// <summary>Assign every PoE device in a closet to a switch port, keeping
    /// locked assignments, adding a switch where the ports or budget run out.</summary>
    public static Result Assign(JobDesign job, PartIndex parts, Guid closetId, bool addSwitches)
    {
        var result = new Result();
        var devices = PoeDevicesIn(job, parts, closetId);
        var switches = job.Equipment(closetId).Where(e => IsSwitch(e, parts)).ToList();
        // With no PoE devices nothing is dropped or assigned, and no messages are added.
        if (devices.Count == 0) return result;

        // Drop what was put here, but keep anything locked.
        foreach (var a in job.Assignments.Where(a => a.PortTypeKey == PortTypes.Poe.Key && !a.Locked
                     && devices.Any(d => d.Id == a.DeviceId)).ToList())
            job.Unassign(a);

        // The budget drawn by what stays.
        var loads = switches.Select(s => new SwitchLoading(s, PortCount(s, parts), Budget(s, parts))).ToList();
        var byDevice = devices.ToDictionary(d => d.Id);
        foreach (var a in job.Assignments.Where(a => a.PortTypeKey == PortTypes.Poe.Key && a.Locked))
        {
            var s = loads.FirstOrDefault(s => s.Device.Id == a.BoardId);
            // Locks that point at a board outside this closet's switches are skipped and use no
            // port or budget here.
            if (s is null) continue;
            s.Used.Add(a.PortNumber);
            if (byDevice.TryGetValue(a.DeviceId, out var d))
                s.Watts += Watts(d, parts).Watts / PortsFor(d, parts);
        }

        var settings = job.Job.Settings.ForCloset(closetId);

        foreach (var d in devices)
        {
            // Locked ports the device still holds count against what it needs, so a fully locked
            // device is passed over.
            int need = PortsFor(d, parts) - job.AssignmentsOf(d).Count(a => a.PortTypeKey == PortTypes.Poe.Key);
            if (need <= 0) continue;
            // Only the share of the draw for the ports still needed is counted: a 30 W device with
            // 2 ports, 1 already held, adds 15 W here.
            double watts = Watts(d, parts).Watts * need / PortsFor(d, parts);

            var s = loads.FirstOrDefault(s => s.Fits(need, watts));
            if (s is null && addSwitches && settings.SwitchPartId is { } swPart)
            {
                var added = job.AddEquipment(ComponentTypes.Switch.Key, swPart, closetId, AutoDesigner.NextTag(job, closetId, "SW"));
                result.SwitchesAdded++;
                var fresh = new SwitchLoading(added, PortCount(added, parts), Budget(added, parts));
                loads.Add(fresh);
                // A switch part with no PoE port count can never fit a device, so adding more
                // would repeat forever; the loop stops and the rest of the devices are not placed.
                if (fresh.Ports == 0)
                {
                    result.Messages.Add($"The chosen switch part has no PoE port count entered: enter it in the part's engineering data.");
                    result.Unplaced.Add($"{DesignCheck.Name(job, d)}: PoE port");
                    break;
                }
                // A fresh switch that still cannot take the device, for example one whose budget
                // is below the device's draw, stays added but leaves the device unplaced.
                if (fresh.Fits(need, watts)) s = fresh;
            }
            if (s is null) { result.Unplaced.Add($"{DesignCheck.Name(job, d)}: PoE port"); continue; }

            for (int k = 0; k < need; k++)
                job.Assign(d, s.Device, PortTypes.Poe.Key, s.Take());
            s.Watts += watts;
            result.Assigned++;
        }

        // What ended up on each switch, and what is still unpowered.
        var report = ForCloset(job, parts, closetId);
        result.Messages.Add($"PoE: {result.Assigned} device(s) put on switch ports"
                            + (result.SwitchesAdded > 0 ? $", {result.SwitchesAdded} switch(es) added." : ".")
                            + (report.Switches.Count > 0 ? " " + string.Join("; ", report.Switches.Select(s => s.Device.Tag + ": " + s.Text)) + "." : ""));
        // The closet hint only appears when there was no switch at all, including none added.
        if (result.Unplaced.Count > 0 && loads.Count == 0)
            result.Messages.Add(settings.SwitchPartId is not null
                ? "No PoE switch in this closet: run Auto-design to add the chosen switch."
                : "No PoE switch in this closet: add one, or pick a switch part in Design Settings so auto-design adds them.");
        return result;
    }

    public static Report ForCloset(JobDesign job, PartIndex parts, Guid closetId)
    {
        var report = new Report();
        var devices = PoeDevicesIn(job, parts, closetId);
        report.PoeDevices = devices.Count;

        var byDevice = job.Devices.ToDictionary(d => d.Id);
        foreach (var s in job.Equipment(closetId).Where(e => IsSwitch(e, parts)))
        {
            var assigned = job.AssignmentsOn(s).Where(a => a.PortTypeKey == PortTypes.Poe.Key).ToList();
            double watts = 0;
            int guessed = 0;
            // Each device is counted once by grouping its ports, so its full wattage is added no
            // matter how many ports it holds.
            foreach (var g in assigned.GroupBy(a => a.DeviceId))
                if (byDevice.TryGetValue(g.Key, out var d))
                {
                    var (w, guess) = Watts(d, parts);
                    watts += w;
                    if (guess) guessed++;
                }
            report.Switches.Add(new SwitchLoad(s, PortCount(s, parts), assigned.Count, Budget(s, parts), watts, guessed));
        }

        var withSwitch = report.Switches.Select(s => s.Device.Id).ToHashSet();
        // A device is unpowered unless one of its PoE assignments is on a switch in this closet.
        foreach (var d in devices)
            if (!job.AssignmentsOf(d).Any(a => a.PortTypeKey == PortTypes.Poe.Key && withSwitch.Contains(a.BoardId)))
                report.NotOnSwitch.Add(d);
        return report;
    }

    /// <summary>A switch's PoE ports and power budget as it is being loaded.</summary>
    private sealed class SwitchLoading(Device device, int ports, double? budget)
    {
        public Device Device { get; } = device;
        public int Ports { get; } = ports;
        public double? Budget { get; } = budget;
        public SortedSet<int> Used { get; } = [];
        public double Watts { get; set; }
        public bool Fits(int ports, double watts)
            => Ports - Used.Count >= ports && Watts + watts <= (Budget ?? double.MaxValue) + 1e-9;
        /// <summary>
        /// Hands out the lowest free port number from 1 up, skipping ports held by locked
        /// assignments, so new ports fill gaps before going past them.
        /// </summary>
        public int Take() { int n = 1; while (Used.Contains(n)) n++; Used.Add(n); return n; }
    }
}
