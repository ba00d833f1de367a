/*
 * Builds a job's completeness report by running a series of independent checks over a job design
 * and the part library. Each check appends DesignProblem entries to a shared list that Run creates
 * and then sorts. Every problem carries a severity, an area label, a readable message, and the id
 * and kind of thing to jump to. The checks only read the job and parts and call helper calculators
 * for power, enclosure fill, PoE, cable runs and sold quantities, so they can run in any order.
 * Name is shared with callers so messages identify items the same way everywhere.
 */
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Design;

/// <summary>
/// The "is this job complete?" report for a job design.
/// </summary>
public static class DesignCheck
{
    /// <summary>Everything that's wrong with a job, most important first.</summary>
    public static List<DesignProblem> Run(JobDesign job, PartIndex parts)
    {
        // One list is passed through every check; none of them clear or reorder it, they only
        // append.
        var list = new List<DesignProblem>();
        // The call order only decides how ties are listed. LINQ OrderBy is stable, so problems
        // with equal severity and area stay in the order their checks added them.
        Completeness(job, parts, list);
        Capacity(job, parts, list);
        Bus(job, parts, list);
        Power(job, parts, list);
        Parts(job, parts, list);
        Network(job, list);
        Poe(job, parts, list);
        Wiring(job, parts, list);
        Cables(job, parts, list);
        Sold(job, parts, list);
        // Sorts by the Severity enum's order and then by area text, so all "Battery" problems of a
        // severity sit together before "Boards".
        return list.OrderBy(p => p.Severity).ThenBy(p => p.Area).ToList();
    }

    // --- required things with no door, no closet, or nothing plugged in -----------

    private static void Completeness(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        foreach (var door in job.Doors)
        {
            // The closet check sits in the else, so a door with no devices gets only the "nothing
            // checked" warning, never both.
            if (!job.DevicesOn(door).Any())
                list.Add(new(Severity.Warning, "Doors", $"Door {door.Tag} has nothing checked.", door.Id, ProblemTarget.Door));
            else if (door.ClosetId == null)
                list.Add(new(Severity.Warning, "Doors", $"Door {door.Tag} doesn't home to a closet.", door.Id, ProblemTarget.Door));
        }
        // Head-end equipment is skipped here; boards and supplies are checked by Capacity and
        // Power instead.
        foreach (var d in job.Devices.Where(d => d.Type.Scope != ComponentScope.HeadEnd))
        {
            // Compares the port counts each device needs, by port type, with how many assignments
            // it has of each type.
            var need = PortNeeds.For(d, parts);
            var have = job.AssignmentsOf(d).GroupBy(a => a.PortTypeKey)
                          .ToDictionary(g => g.Key, g => g.Count());
            // A type with no assignment counts as 0. Example: a device needing 2 of one port type
            // with 1 assignment gives 1 < 2, so that type's short name is listed once in the
            // message.
            var missing = need.Where(kv => have.GetValueOrDefault(kv.Key) < kv.Value)
                              .Select(kv => PortTypes.Get(kv.Key).Short.ToLowerInvariant()).ToList();
            if (missing.Count > 0)
                list.Add(new(Severity.Error, "Boards",
                    $"{Name(job, d)} isn't on a board ({string.Join(", ", missing)} port).", d.Id, ProblemTarget.Device));
            // Only devices we provide are asked to have a part chosen.
            if (d.PartId == null && d.Responsibility == Responsibility.Us)
                list.Add(new(Severity.Warning, "Parts", $"{Name(job, d)} has no part chosen.", d.Id, ProblemTarget.Device));
        }
        // Standalone devices are only checked for a closet; their board and part checks happen in
        // the loop above if they are also in Devices.
        foreach (var d in job.StandaloneDevices.Where(d => d.ClosetId == null))
            list.Add(new(Severity.Warning, "Devices", $"{Name(job, d)} doesn't home to a closet.", d.Id, ProblemTarget.Device));
    }

    // --- over-capacity boards and double-assigned ports -----------------------------

    private static void Capacity(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        // Every board is checked, whether or not it sits in a closet.
        foreach (var ctl in job.Equipment().Where(e => PortNeeds.IsBoard(e, parts)))
        {
            var cap = PortNeeds.Capacity(ctl, parts);
            // All is true on an empty map too, so a board whose part gives no capacity at all gets
            // this one warning and skips the per-port checks below, which would otherwise flag
            // every connection.
            if (cap.Values.All(v => v == 0)) { list.Add(new(Severity.Warning, "Boards",
                $"{ctl.Tag}: its part has no ports entered (engineering data).", ctl.Id, ProblemTarget.Device)); continue; }
            foreach (var grp in job.AssignmentsOn(ctl).GroupBy(a => a.PortTypeKey))
            {
                // A port type the part doesn't list gives a max of 0, so every assignment of that
                // type fails both the count check and the port-number check.
                var max = cap.GetValueOrDefault(grp.Key);
                if (grp.Count() > max) list.Add(new(Severity.Error, "Boards",
                    $"{ctl.Tag} has {grp.Count()} {PortTypes.Get(grp.Key).Short.ToLowerInvariant()} connections but only {max} ports.", ctl.Id, ProblemTarget.Device));
                // The three checks are separate, so one assignment can be reported as over count,
                // duplicated and out of range at once.
                foreach (var dup in grp.GroupBy(a => a.PortNumber).Where(x => x.Count() > 1))
                    list.Add(new(Severity.Error, "Boards", $"{ctl.Tag} {PortTypes.Get(grp.Key).Short} {dup.Key} is used twice.", ctl.Id, ProblemTarget.Device));
                // Example: a board with 4 ports of a type and an assignment on port 5 gives 5 > 4,
                // so "has no ... 5" is reported.
                foreach (var bad in grp.Where(a => a.PortNumber > max))
                    list.Add(new(Severity.Error, "Boards", $"{ctl.Tag} has no {PortTypes.Get(grp.Key).Short} {bad.PortNumber}.", ctl.Id, ProblemTarget.Device));
            }
        }
    }

    // --- RS-485 bus: duplicate addresses and too many boards ------------------------

    private static void Bus(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        foreach (var closet in job.Closets)
        {
            var here = job.Equipment(closet.Id).ToList();
            // Only controllers inside this closet are checked for duplicate addresses here; the
            // board count below covers every controller.
            var controllers = here.Where(e => e.TypeKey == ComponentTypes.Controller.Key).ToList();
            // Two boards on one controller with the same bus address is the #1 install
            // failure — they don't get reconnected. (Independent of the count below.)
            foreach (var ctl in controllers)
                foreach (var g in job.Devices.Where(d => d.ParentId == ctl.Id).ToList()
                                              .Where(d => d.BusAddress != null)
                                              .GroupBy(d => d.BusAddress).Where(g => g.Count() > 1))
                    list.Add(new(Severity.Error, "Bus",
                        $"{ctl.Tag}: address {g.Key} is used by {string.Join(", ", g.Select(d => d.Tag))}.", ctl.Id, ProblemTarget.Device));
            // An I/O board hangs off a controller over the bus (not a port), so it has to
            // land on one.
            if (controllers.Count > 0)
                foreach (var io in here
                                      .Where(e => e.TypeKey == ComponentTypes.IoBoard.Key && e.ParentId == null))
                    list.Add(new(Severity.Warning, "Bus",
                        $"{io.Tag} in {closet.Label} isn't connected to a controller.", io.Id, ProblemTarget.Device));
        }
        // Bus board count is per controller, over all equipment rather than per closet,
        // so controllers under no closet are checked too.
        foreach (var ctl in job.Equipment().Where(e => e.TypeKey == ComponentTypes.Controller.Key))
        {
            // Counts every device parented to the controller, not only those with a bus address.
            var count = job.Devices.Count(d => d.ParentId == ctl.Id);
            // A missing part or a part with no MaxBusDevices gives null, and the count check is
            // skipped.
            var max = parts.Get(ctl.PartId)?.Engineering.MaxBusDevices;
            if (max is { } limit && count > limit)
                list.Add(new(Severity.Error, "Bus",
                    $"{ctl.Tag} has {count} boards on its bus; the limit is {limit}.", ctl.Id, ProblemTarget.Device));
        }
    }

    // --- power, per closet ----------------------------------------------------------

    private static void Power(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        foreach (var closet in job.Closets)
        {
            // The reclassification check below runs before the board test, so it is reported even
            // in closets without boards.
            var here = job.Equipment(closet.Id).ToList();
            // A part that's really a board/supply/battery but was listed under "Other
            // equipment".
            foreach (var oth in here.Where(e => e.TypeKey == ComponentTypes.HeadEndOther.Key
                && parts.Get(e.PartId) is { } p0 && AutoDesigner.TypeFor(p0) != ComponentTypes.HeadEndOther.Key))
                list.Add(new(Severity.Info, "Equipment",
                    $"{closet.Label} {oth.Tag} is listed as other equipment, but its part is a {ComponentTypes.Get(AutoDesigner.TypeFor(parts.Get(oth.PartId))).Label.ToLowerInvariant()}. Auto-design or Renumber fixes it.",
                    oth.Id, ProblemTarget.Device));
            // Closets without boards get no supply, battery, enclosure or battery-fit checks.
            if (!here.Any(e => PortNeeds.IsBoard(e, parts))) continue;
            var rpt = PowerCalculator.ForCloset(job, parts, closet.Id);
            // When there is no supply the load check is skipped; otherwise the larger of standby
            // and alarm current is shown against the supplies' total.
            if (!here.Any(e => e.TypeKey == ComponentTypes.PowerSupply.Key))
                list.Add(new(Severity.Warning, "Power", $"{closet.Label} has boards but no power supply.", closet.Id, ProblemTarget.Closet));
            else if (!rpt.SupplyOk)
                list.Add(new(Severity.Error, "Power",
                    $"{closet.Label}: load {Math.Max(rpt.StandbyAmps, rpt.AlarmAmps):0.00} A is more than the power supplies' {rpt.SupplyAmps:0.00} A.",
                    closet.Id, ProblemTarget.Closet));
            // With no standby load the battery check is skipped, so an empty or unmeasured closet
            // isn't flagged.
            if (rpt.StandbyAmps > 0 && !rpt.MeetsBattery)
                list.Add(new(Severity.Error, "Battery",
                    $"{closet.Label}: batteries give {rpt.ProvidedAh:0.0} Ah, {rpt.RequiredAh:0.0} Ah needed for {rpt.StandbyHours:0.#} h.",
                    closet.Id, ProblemTarget.Closet));
            // Reported alongside any battery result, since a pass may only mean some draws were
            // left out.
            if (rpt.MissingDataCount > 0)
                list.Add(new(Severity.Info, "Power", $"{closet.Label}: {rpt.MissingDataCount} item(s) have no current draw entered, so the battery calc is incomplete.",
                    closet.Id, ProblemTarget.Closet));

            // Enclosure fill: boards that won't fit, and a missing backplate.
            var encs = here.Where(e => e.TypeKey == ComponentTypes.Enclosure.Key).ToList();
            // Each enclosure is checked on its own fill; capacity is not pooled across enclosures.
            foreach (var enc in encs)
            {
                var use = EnclosureFill.For(job, parts, enc);
                if (use.IsOver)
                    list.Add(new(Severity.Warning, "Enclosure",
                        $"{closet.Label} {enc.Tag}: {use.Used} board positions used, it has {use.Capacity}.", enc.Id, ProblemTarget.Device));
                // The backplate warning is raised only when the fill needs one and none of the
                // loose items counts as a backplate for this enclosure.
                if (use.NeedsBackplate && !use.Loose.Any(d => EnclosureFill.IsBackplate(d, use, parts)))
                    list.Add(new(Severity.Warning, "Enclosure",
                        $"{closet.Label} {enc.Tag}: {use.Used} positions used, more than {use.BackplateAfter} needs a {use.BackplatePart} backplate. Auto-design adds it.",
                        enc.Id, ProblemTarget.Device));

            }

            // Batteries: how many the enclosures hold, and the largest size they take.
            var batts = here.Where(e => e.TypeKey == ComponentTypes.Battery.Key).ToList();
            // Both checks need enclosures and batteries; with either missing nothing is compared.
            if (encs.Count > 0 && batts.Count > 0)
            {
                // An enclosure with no part or no slot count adds 0, so slot totals can be too low
                // when data is missing.
                var slots = encs.Sum(e => parts.Get(e.PartId)?.Engineering.BatterySlots ?? 0);
                // A quantity below 1 counts as one battery. Example: lines with quantities 0 and 3
                // give 1 + 3 = 4.
                var nBatts = batts.Sum(b => Math.Max(1, b.Quantity));
                // A slot total of 0 is read as unknown, not as "holds none".
                if (slots > 0 && nBatts > slots)
                    list.Add(new(Severity.Warning, "Battery", $"{closet.Label}: {nBatts} batteries but the enclosures hold {slots}.", closet.Id, ProblemTarget.Closet));
                // Only limits above 0 are kept; LINQ Max over an empty nullable sequence gives
                // null, which skips the size check.
                var maxAh = encs.Select(e => parts.Get(e.PartId)?.Engineering.MaxBatteryAh).Where(v => v is > 0).Max();
                // batts is known to be non-empty here, so this Max can't throw; a battery with no
                // Ah data counts as 0.
                var largestBatteryAh = batts.Max(b => parts.Get(b.PartId)?.Engineering.BatteryAh ?? 0);
                if (maxAh is { } cap && largestBatteryAh > cap)
                    list.Add(new(Severity.Warning, "Battery", $"{closet.Label}: {largestBatteryAh:0.#} Ah batteries don't fit (enclosure takes up to {cap:0.#} Ah).", closet.Id, ProblemTarget.Closet));
            }
        }
    }

    // --- parts: gone, discontinued, or no engineering data --------------------------

    private static void Parts(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        // Grouping by part id reports each part once, with how many items use it.
        foreach (var g in job.Devices.Where(d => d.PartId != null).GroupBy(d => d.PartId))
        {
            var part = parts.Get(g.Key);
            // The continue skips the remaining part checks, which need a library entry.
            if (part == null) { list.Add(new(Severity.Warning, "Parts",
                $"{g.Count()} item(s) use a part that's no longer in the library.", g.Key, ProblemTarget.Part)); continue; }
            // Trim keeps the label tidy when the manufacturer is empty.
            var label = (part.Manufacturer + " " + part.PartNumber).Trim();
            // Inactive and discontinued are alternatives, so at most one lifecycle warning per
            // part.
            if (part.Lifecycle == PartLifecycle.Inactive) list.Add(new(Severity.Warning, "Parts",
                $"{label} is inactive in Q360 (used {g.Count()}×).", part.Id, ProblemTarget.Part));
            else if (part.Lifecycle == PartLifecycle.Discontinued) list.Add(new(Severity.Warning, "Parts",
                $"{label} is marked discontinued (used {g.Count()}×).", part.Id, ProblemTarget.Part));
            if (part.Q360 == null) list.Add(new(Severity.Info, "Q360",
                $"{label} isn't in the Q360 parts list.", part.Id, ProblemTarget.Part));
            // A part with no engineering data isn't also flagged as unverified.
            if (!part.Engineering.HasAnyData) list.Add(new(Severity.Info, "Parts",
                $"{label} has no engineering data yet.", part.Id, ProblemTarget.Part));
            else if (!part.Engineering.Verified) list.Add(new(Severity.Info, "Parts",
                $"{label}: engineering data not checked against the data sheet.", part.Id, ProblemTarget.Part));
            // Checked independently, so one part can collect several info lines.
            if (!part.HasDataSheet) list.Add(new(Severity.Info, "Parts",
                $"{label} has no data sheet attached.", part.Id, ProblemTarget.Part));
        }
    }

    // --- the network: every device needs its own IP, once ---------------------------

    private static void Network(JobDesign job, List<DesignProblem> list)
    {
        // Devices with an empty IP are skipped. Grouping is on the exact string, so addresses that
        // differ only in formatting are not seen as equal. The problem points at the first device
        // in the group.
        foreach (var dup in job.Devices.Where(d => d.IpAddress.Length > 0)
                               .GroupBy(d => d.IpAddress).Where(g => g.Count() > 1))
            list.Add(new(Severity.Error, "Network",
                $"IP {dup.Key} is used by {string.Join(", ", dup.Select(d => Name(job, d)))}.", dup.First().Id, ProblemTarget.Device));
    }

    // --- PoE: enough ports, within the watts ----------------------------------------

    private static void Poe(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        foreach (var closet in job.Closets)
        {
            // PoE load is worked out per closet, so each switch is judged on the devices that
            // report places on it.
            var rpt = PoeDesigner.ForCloset(job, parts, closet.Id);
            foreach (var sw in rpt.Switches)
            {
                // A switch with no port count gets a data warning instead of an over-count error.
                if (sw.Ports == 0)
                    list.Add(new(Severity.Warning, "PoE", $"{sw.Device.Tag}: its part has no PoE port count entered (engineering data).", sw.Device.Id, ProblemTarget.Device));
                else if (sw.Used > sw.Ports)
                    list.Add(new(Severity.Error, "PoE", $"{sw.Device.Tag} has {sw.Used} PoE devices but only {sw.Ports} PoE ports.", sw.Device.Id, ProblemTarget.Device));
                // The 1e-9 margin keeps a floating-point sum that equals the budget from being
                // reported as over it.
                if (sw.Budget is { } budget && sw.Watts > budget + 1e-9)
                    list.Add(new(Severity.Error, "PoE", $"{sw.Device.Tag}: PoE load {sw.Watts:0.#} W is more than its {budget:0.#} W budget.", sw.Device.Id, ProblemTarget.Device));
                else if (sw.Budget is null && sw.Used > 0)
                    list.Add(new(Severity.Warning, "PoE", $"{sw.Device.Tag}: its part has no PoE budget (watts) entered, so the load can't be checked.", sw.Device.Id, ProblemTarget.Device));
            }
            // Each device that needs PoE but has no switch port is reported once here.
            foreach (var d in rpt.NotOnSwitch)
                list.Add(new(Severity.Warning, "PoE", $"{Name(job, d)} isn't on a PoE switch port.", d.Id, ProblemTarget.Device));
        }
    }

    // --- a hardware item wired as the WRONG kind ------------------------------------

    private static void Wiring(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        // Compares each item's set type with the types its part looks like.
        foreach (var d in job.Devices.Where(d => d.PartId != null))
        {
            // Items whose part is gone are skipped; Parts already reports them.
            if (parts.Get(d.PartId) is not { } part) continue;
            var guessed = StarterTemplates.GuessItemTypes(part).Distinct().ToList();
            // No guess, or the set type being among the guesses, means nothing to report.
            if (guessed.Count == 0 || guessed.Contains(d.TypeKey)) continue;
            var kind = PrimaryPortKind(d.TypeKey);
            var realKind = PrimaryPortKind(guessed[0]);
            // Only the first guess is compared. A different type that uses the same primary port,
            // or a type with no known port, is not flagged, since it would be wired the same way.
            if (kind == null || realKind == null || kind == realKind) continue;
            // When the item is on a door the problem points at the door, otherwise at the item.
            list.Add(new(Severity.Warning, "Wiring",
                $"{Name(job, d)}: {part.PartNumber} ({part.Description}) looks like a {ComponentTypes.Get(guessed[0]).Label}, which uses {DescribePort(realKind)}, " +
                $"but it's set as {d.Type.Label}, which uses {DescribePort(kind)}. Change the item type so it's wired and labeled right.",
                d.DoorId ?? d.Id, d.DoorId == null ? ProblemTarget.Device : ProblemTarget.Door));
        }
    }

    /// <summary>
    /// Returns the port type of the first port a type's starter template "uses"; null when there is
    /// no template for the type or it has no such port.
    /// </summary>
    internal static string? PrimaryPortKind(string typeKey)
    {
        var t = StarterTemplates.ForItemType(typeKey);
        return t?.Build().Ports.FirstOrDefault(p => p.Direction == PortDirection.Uses)?.TypeKey;
    }

    /// <summary>
    /// Port keys not listed here get the generic wording, so the message still reads.
    /// </summary>
    internal static string DescribePort(string port) => port switch
    {
        "input" => "an input", "output" => "a relay output", "reader" => "a reader port", "poe" => "a PoE port", _ => "a different port"
    };

    // --- cable runs against the recommended maximums --------------------------------

    private static void Cables(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        // Both limits come from the job's settings.
        var settings = job.Job.Settings;
        // Only runs with a measured length are considered. The length is then compared against the
        // limit for their kind.
        foreach (var run in CableRuns.All(job, parts).Where(r => r.Length is not null))
        {
            // Network runs use the network limit and all others the door limit.
            var limit = run.Network ? settings.MaxNetworkRunFeet : settings.MaxDoorRunFeet;
            // A limit of 0 or less turns the check off. Example: limit 300 and a 320 ft run gives
            // a warning; lengths are shown rounded to whole feet.
            if (limit > 0 && run.Length > limit)
                list.Add(new(Severity.Warning, "Cable",
                    $"{run.Name}: run to {run.Closet} is about {run.Length:0}' (limit {limit:0}'){(run.Network ? " for network cable" : "")}.",
                    run.TargetId, run.IsDoor ? ProblemTarget.Door : ProblemTarget.Device));
        }
    }

    // --- sold vs designed (Q360 import) --- what the application says was sold ----

    private static void Sold(JobDesign job, PartIndex parts, List<DesignProblem> list)
    {
        if (job.SoldItems.Count == 0) return;   // no sold-line export imported — nothing to compare
        // Only parts designed in larger numbers than sold are reported; selling more than the
        // design uses is not flagged.
        foreach (var row in SoldCheck.Compare(job, parts).Where(r => r.Designed > r.Sold))
            list.Add(row.Sold == 0m
                ? new(Severity.Warning, "Sold", $"{row.PartNumber} is in the design ({row.Designed}) but wasn't sold in Q360.", row.PartId, ProblemTarget.Part)
                : new(Severity.Warning, "Sold", $"Design uses {row.Designed} × {row.PartNumber} but only {row.Sold:0.##} sold in Q360.", row.PartId, ProblemTarget.Part));
    }

    // ------------------------------------------------------------------------------

    /// <summary>A name people recognize: the door ("Door T study panel") or the item itself.</summary>
    public static string Name(JobDesign job, Device d)
    {
        // A door id that matches no door falls back to the item's type label and tag.
        var door = d.DoorId is { } id ? job.Doors.FirstOrDefault(x => x.Id == id) : null;
        // Trim removes the space left when the label or tag is empty.
        return door == null ? (d.Type.Label + " " + d.Tag).Trim() : $"Door {door.Tag} {d.Type.ShortLabel}";
    }
}
