/*
 * Lays out one closet's access-control head end: each door's devices, or one standalone device,
 * are turned into per-port-type needs and placed together on the first board with room for all of
 * them. When equipment may be added, a board part is added if no board fits. A group that still
 * doesn't fit is split port by port. After placement, the same mode adds bus addresses, power
 * supplies, batteries, power distribution, enclosures, setup parts and backplates in a fixed
 * order, since each step counts what the earlier ones added. Every step changes the shared
 * JobDesign in place and adds its counts and messages to one Result, and PoE switch assignment
 * runs last in both modes.
 */
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Design;

/// <summary>
/// Places a job's devices on as few boards as will hold them, adding missing equipment
/// (a controller, reader boards) from the part library when asked to.
/// </summary>
public static class AutoDesigner
{
    /// <summary>
    /// Totals for one run; a one-line summary is put first in Messages just before Run returns.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Incremented once per job.Assign call, in AssignAll and in the port-by-port fallback.
        /// </summary>
        public int Assigned { get; set; }
        /// <summary>
        /// Also includes the switches added by the PoE step.
        /// </summary>
        public int EquipmentAdded { get; set; }
        public List<string> Messages { get; } = new();
        /// <summary>
        /// One line per port that no board could take, plus anything the PoE step could not place.
        /// </summary>
        public List<string> Unplaced { get; } = new();
    }

    /// <summary>A board with its remaining capacity per port type and the ports already used.</summary>
    private sealed class Board
    {
        public Board(Device device, Dictionary<string, int> capacity)
        {
            Device = device;
            Capacity = capacity;
            // Used has an entry only for the types in PortNeeds.BoardPortTypes; Free and Take
            // index it directly, so they expect one of those types.
            Used = PortNeeds.BoardPortTypes.ToDictionary(t => t, _ => new SortedSet<int>());
        }
        public Device Device { get; }
        public Dictionary<string, int> Capacity { get; }
        public Dictionary<string, SortedSet<int>> Used { get; }
        /// <summary>
        /// A type missing from Capacity counts as 0; e.g. capacity 8 readers with 3 used gives 5
        /// free.
        /// </summary>
        public int Free(string type) => Capacity.GetValueOrDefault(type) - Used[type].Count;
        /// <summary>
        /// Hands out the lowest port number not yet used, starting at 1, so gaps left by locked
        /// ports are filled first; e.g. used {1, 2, 4} gives 3.
        /// </summary>
        public int Take(string type)
        {
            var n = 1;
            while (Used[type].Contains(n)) n++;
            Used[type].Add(n);
            return n;
        }
        /// <summary>
        /// True only when every needed type has enough free ports; an empty needs dictionary always
        /// fits.
        /// </summary>
        public bool Fits(Dictionary<string, int> needs) =>
            needs.All(kv => Free(kv.Key) >= kv.Value);
    }

    /// <summary>
    /// The devices that should share one board: all devices on a door with port needs, or a single
    /// standalone device.
    /// </summary>
    private sealed record Group(string Name, List<(Device Device, Dictionary<string, int> Needs)> Items)
    {
        /// <summary>
        /// Recomputed on each access; e.g. two devices needing 1 input each and one needing 1
        /// reader gives {input: 2, reader: 1}.
        /// </summary>
        public Dictionary<string, int> Total => Items.SelectMany(i => i.Needs)
            .GroupBy(kv => kv.Key).ToDictionary(g => g.Key, g => g.Sum(kv => kv.Value));
    }

    /// <param name="addEquipment">When false, only connections are made and nothing new is added.</param>
    public static Result Run(JobDesign job, PartIndex parts, Guid closetId, bool addEquipment)
    {
        var r = new Result();
        var s = job.Job.Settings.ForCloset(closetId);
        var label = job.FindLocation(closetId)?.Label ?? "closet";

        // Earlier automatic placements are dropped first so their ports are free again; only
        // locked assignments survive and are counted below.
        job.ClearUnlockedAssignments(closetId);
        // Retyping comes before the controller check, board loading and bus wiring, which all go
        // by the corrected TypeKey.
        if (addEquipment) FixTypes(job, parts, closetId, r);

        // What each device needs
        var groups = new List<Group>();
        // Doors are taken in SortOrder, so port numbers are handed out in door order.
        foreach (var door in job.Doors.Where(d => d.ClosetId == closetId).OrderBy(d => d.SortOrder))
        {
            // Devices that need no ports are dropped, and a door left with none makes no group.
            var devs = job.DevicesOn(door).Select(d => (d, PortNeeds.For(d, parts))).Where(x => x.Item2.Count > 0).ToList();
            if (devs.Count > 0) groups.Add(new Group($"Door {door.Tag}", devs));
        }
        foreach (var d in job.StandaloneDevices.Where(d => d.ClosetId == closetId))
        {
            var need = PortNeeds.For(d, parts);
            // Trim covers an empty label or tag.
            if (need.Count > 0) groups.Add(new Group((d.Type.Label + " " + d.Tag).Trim(), new() { (d, need) }));
        }

        // Free ports already taken stay taken
        var locked = job.Assignments.Where(a => a.Locked).ToList();
        // Each locked assignment lowers its device's need for that port type by one, floored at 0;
        // e.g. a device needing 2 inputs with 1 locked input now needs 1. The needs dictionaries
        // are changed in place.
        foreach (var g in groups)
            foreach (var (dev, needs) in g.Items)
                foreach (var a in locked.Where(a => a.DeviceId == dev.Id))
                    if (needs.TryGetValue(a.PortTypeKey, out var left)) needs[a.PortTypeKey] = Math.Max(0, left - 1);

        // Readers are the boards that actually cost, so they go first
        groups = groups.OrderByDescending(g => g.Total.GetValueOrDefault(PortTypes.Reader.Key) > 0).ToList();

        // A controller is only added when there is something to place.
        if (addEquipment && groups.Count > 0)
        {
            // A controller goes in first.
            if (s.ControllerPartId is { } ctlPart && !job.Equipment(closetId).Any(e => e.TypeKey == ComponentTypes.Controller.Key))
            {
                job.AddEquipment(ComponentTypes.Controller.Key, ctlPart, closetId, NextTag(job, closetId, "CTL"));
                r.EquipmentAdded++;
                r.Messages.Add($"Added a controller ({PartName(parts, ctlPart)}).");
            }
        }

        // Loaded after the controller is added so its ports count. LoadBoards puts the controller
        // first, so it fills before other boards.
        var boards = LoadBoards(job, parts, closetId, locked);

        foreach (var g in groups)
        {
            // Zero counts, e.g. needs fully covered by locked ports, are dropped so Fits and
            // PickBoardPart see only real needs; a group with nothing left is skipped.
            var total = g.Total.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
            if (total.Count == 0) continue;

            // At most 20 passes per group, each able to add one board.
            for (var safety = 0; safety++ < 20;)
            {
                // The whole group goes on one board; the first board that fits wins.
                var fits = boards.FirstOrDefault(b => b.Fits(total));
                if (fits != null)
                {
                    foreach (var (dev, needs) in g.Items)
                        AssignAll(job, fits, dev, needs, r);
                    break;
                }

                if (addEquipment)
                {
                    var part = PickBoardPart(s, total);
                    // A board is only added when a part is chosen, found in the library and
                    // provides at least one port; otherwise the loop falls through to spreading.
                    if (part != null && parts.Get(part)?.Engineering.Ports.Any(x => x.Direction == PortDirection.Provides) == true)
                    {
                        // A controller-kind part is tagged CTL even though it is added with the
                        // I/O board type.
                        var prefix = parts.Get(part)!.Engineering.Kind == PartKind.Controller ? "CTL" : BoardPrefix(total);
                        var d = job.AddEquipment(ComponentTypes.IoBoard.Key, part, closetId, NextTag(job, closetId, prefix));
                        boards.Add(new Board(d, PortNeeds.Capacity(d, parts)));
                        r.EquipmentAdded++;
                        // When the new board fits, the next pass finds it as the first fit. When
                        // one board can't hold the group, e.g. more readers than its reader ports,
                        // the group is spread below.
                        if (boards[^1].Fits(total)) continue;
                    }
                }

                // Fallback: each port goes to the first board with a free port of its type, so a
                // group may split across boards. A port with no room anywhere gets an Unplaced
                // line and the loop moves on.
                foreach (var (dev, needs) in g.Items)
                foreach (var (type, count) in needs)
                    for (var i = 0; i < count; i++)
                    {
                        var board = boards.FirstOrDefault(b => b.Free(type) > 0);
                        if (board == null) { r.Unplaced.Add($"{g.Name}: {dev.Type.ShortLabel} needs a {PortTypes.Get(type).Short.ToLowerInvariant()} port"); continue; }
                        job.Assign(dev, board.Device, type, board.Take(type));
                        r.Assigned++;
                    }
                break;
            }
        }

        // Order matters: supplies come before distribution, which wants at least one board per
        // supply. Enclosures follow power so supplies, batteries and distribution boards are
        // counted for space. Setup parts follow enclosures for per-enclosure lines. Backplates
        // come last because they depend on final fill.
        if (addEquipment)
        {
            WireBus(job, parts, closetId, s);
            AddPower(job, parts, closetId, s, r);
            AddPowerDistribution(job, parts, closetId, s, r);
            AddEnclosures(job, parts, closetId, s, r);
            AddSetupParts(job, parts, closetId, s, r);
            PutInEnclosures(job, parts, closetId);
            AddBackplates(job, parts, closetId, r);
        }

        // Runs in both modes; with addEquipment false it is told not to add switches.
        var poe = PoeDesigner.Assign(job, parts, closetId, addEquipment);
        r.EquipmentAdded += poe.SwitchesAdded;
        r.Messages.AddRange(poe.Messages);
        r.Unplaced.AddRange(poe.Unplaced);

        // Goes first so the count leads the messages.
        r.Messages.Insert(0, $"{label}: {r.Assigned} connections made" +
            (r.EquipmentAdded > 0 ? $", {r.EquipmentAdded} pieces of equipment added." : "."));
        if (r.Unplaced.Count > 0)
            r.Messages.Add(addEquipment
                ? "Some items could not be placed. Choose board parts in Design Settings, and make sure those parts have engineering data (ports)."
                : "Some items could not be placed. Add boards, or run Auto-design with \"add equipment\".");
        return r;
    }

    /// <summary>The boards already in the closet (and the controller), including ports fixed by hand.</summary>
    private static List<Board> LoadBoards(JobDesign job, PartIndex parts, Guid closetId, List<PortAssignment> locked)
    {
        // The controller sorts first, then boards by SortOrder.
        var boards = job.Equipment(closetId).Where(d => PortNeeds.IsBoard(d, parts))
            .OrderByDescending(d => d.TypeKey == ComponentTypes.Controller.Key).ThenBy(d => d.SortOrder)
            .Select(d => new Board(d, PortNeeds.Capacity(d, parts))).ToList();
        // Locked ports are marked used so Take skips them; an assignment to a board not in the
        // list or to an untracked port type is ignored.
        foreach (var a in locked)
        {
            var b = boards.FirstOrDefault(b => b.Device.Id == a.BoardId);
            if (b != null && b.Used.TryGetValue(a.PortTypeKey, out var used)) used.Add(a.PortNumber);
        }
        return boards;
    }

    /// <summary>
    /// Called only after Fits succeeded, so every Take here finds a free port on this board.
    /// </summary>
    private static void AssignAll(JobDesign job, Board board, Device dev, Dictionary<string, int> needs, Result r)
    {
        foreach (var (type, count) in needs)
            for (var i = 0; i < count; i++) { job.Assign(dev, board.Device, type, board.Take(type)); r.Assigned++; }
    }

    /// <summary>
    /// Any reader need picks the reader board part. Otherwise more outputs than inputs picks the
    /// output board part, and ties go to the input board part. An unset output or input part falls
    /// back to the reader part; e.g. inputs 2, outputs 3 gives OutputBoardPartId.
    /// </summary>
    private static Guid? PickBoardPart(DesignSettings s, Dictionary<string, int> needs) =>
        needs.GetValueOrDefault(PortTypes.Reader.Key) > 0 ? s.ReaderBoardPartId
        : needs.GetValueOrDefault(PortTypes.Output.Key) > needs.GetValueOrDefault(PortTypes.Input.Key)
            ? s.OutputBoardPartId ?? s.ReaderBoardPartId
            : s.InputBoardPartId ?? s.ReaderBoardPartId;

    /// <summary>
    /// The same rule as PickBoardPart, used for the new board's tag prefix.
    /// </summary>
    private static string BoardPrefix(Dictionary<string, int> needs) =>
        needs.GetValueOrDefault(PortTypes.Reader.Key) > 0 ? "RIM"
        : needs.GetValueOrDefault(PortTypes.Output.Key) > needs.GetValueOrDefault(PortTypes.Input.Key) ? "OM" : "IM";

    /// <summary>Hangs every board that has no parent or bus address on the controller, at the next free address.</summary>
    private static void WireBus(JobDesign job, PartIndex parts, Guid closetId, DesignSettings s)
    {
        // Without a controller, boards keep whatever parent and address they have.
        var controller = job.Equipment(closetId).FirstOrDefault(e => e.TypeKey == ComponentTypes.Controller.Key);
        if (controller == null) return;
        var boards = job.Equipment(closetId).Where(e => e.TypeKey == ComponentTypes.IoBoard.Key).ToList();
        // Only addresses of boards already on this controller count as taken.
        var taken = boards.Where(b => b.ParentId == controller.Id && b.BusAddress != null).Select(b => b.BusAddress!.Value).ToHashSet();
        // A board missing either a parent or an address gets both, even one whose parent was
        // another device.
        foreach (var b in boards.Where(b => b.ParentId == null || b.BusAddress == null))
        {
            b.ParentId = controller.Id;
            // Lowest free address at or above FirstBusAddress; e.g. first 1 with {1, 2} taken
            // gives 3, which is then marked taken for the next board.
            var n = s.FirstBusAddress;
            while (taken.Contains(n)) n++;
            b.BusAddress = n;
            taken.Add(n);
        }
    }

    private static void AddPower(JobDesign job, PartIndex parts, Guid closetId, DesignSettings s, Result r)
    {
        // No power equipment is added when the closet has no boards.
        if (!job.Equipment(closetId).Any(e => PortNeeds.IsBoard(e, parts))) return;

        // Supplies are only added when the chosen part has a positive output rating.
        if (s.PowerSupplyPartId is { } psId && parts.Get(psId)?.Engineering.OutputAmps is > 0)
        {
            // Adds up to 10 supplies, recalculating after each one. It stops once one exists and
            // supply amps cover both standby and alarm draw.
            for (var i = 0; i++ < 10;)
            {
                var report = PowerCalculator.ForCloset(job, parts, closetId);
                var supplied = job.Equipment(closetId).Any(e => e.TypeKey == ComponentTypes.PowerSupply.Key);
                if (supplied && report.SupplyAmps >= report.StandbyAmps && report.SupplyAmps >= report.AlarmAmps) break;
                job.AddEquipment(ComponentTypes.PowerSupply.Key, psId, closetId, NextTag(job, closetId, "PS"));
                r.EquipmentAdded++;
            }
        }

        var batteryAh = s.BatteryPartId is { } b ? parts.Get(b)?.Engineering.BatteryAh ?? 0 : 0;
        if (s.BatteryPartId is { } batteryPart && batteryAh > 0)
        {
            var report = PowerCalculator.ForCloset(job, parts, closetId);
            if (report.RequiredAh > report.ProvidedAh)
            {
                // Batteries cover the missing capacity, rounded up; e.g. 30 Ah required, 10
                // provided, 7 Ah per battery gives ceil(20 / 7) = 3.
                var count = (int)Math.Ceiling((report.RequiredAh - report.ProvidedAh) / batteryAh);
                // A battery part without a voltage is taken as 12 V.
                var volts = parts.Get(batteryPart)!.Engineering.Voltage ?? 12;
                // Multiplied for series strings; e.g. a 24 V system with 12 V batteries doubles 3
                // to 6.
                if (report.SystemVolts > volts && volts > 0) count *= (int)Math.Round(report.SystemVolts / volts);
                // At most 40 batteries are added in one call.
                for (var i = 0; i < count && i < 40; i++)
                    job.AddEquipment(ComponentTypes.Battery.Key, batteryPart, closetId, NextTag(job, closetId, "BAT"));
                r.EquipmentAdded += count;
                r.Messages.Add($"Added {count} batter{(count == 1 ? "y" : "ies")} for {s.StandbyHours:0.#} h standby.");
            }
        }
    }

    private static void AddPowerDistribution(JobDesign job, PartIndex parts, Guid closetId, DesignSettings s, Result r)
    {
        if (s.PowerDistributionPartId is not { } pdId) return;
        // Outputs per distribution board; without a count no board size can be worked out, so the
        // user is told instead.
        var perBoard = parts.Get(pdId)?.Engineering.OutputCount ?? 0;
        if (perBoard <= 0)
        {
            r.Messages.Add($"No power distribution added: enter how many outputs the {PartName(parts, pdId)} has (Parts Library → Edit…).");
            return;
        }

        var powered = PoweredItems(job, parts, closetId);
        if (powered == 0) return;
        var supplies = job.Equipment(closetId).Count(e => e.TypeKey == ComponentTypes.PowerSupply.Key);
        // Enough boards for the powered outputs, and at least one per supply; e.g. 10 outputs, 8
        // per board, 1 supply gives max(2, 1) = 2.
        var want = Math.Max((int)Math.Ceiling(powered / (double)perBoard), supplies);
        var have = job.Equipment(closetId).Count(e => e.TypeKey == ComponentTypes.PowerDistribution.Key);
        // Only the shortfall over existing distribution boards is added, capped at 40 in total.
        for (var i = have; i < want && i < 40; i++)
        {
            job.AddEquipment(ComponentTypes.PowerDistribution.Key, pdId, closetId, NextTag(job, closetId, "PD"));
            r.EquipmentAdded++;
        }
        if (want > have)
            r.Messages.Add($"Added {want - have} power distribution board{(want - have == 1 ? "" : "s")} for {powered} powered item{(powered == 1 ? "" : "s")}.");
    }

    private static void AddEnclosures(JobDesign job, PartIndex parts, Guid closetId, DesignSettings s, Result r)
    {
        if (s.EnclosurePartId is not { } id) return;
        var slots = parts.Get(id)?.Engineering.EnclosureSlots ?? 0;
        if (slots <= 0)
        {
            r.Messages.Add($"No enclosures added: enter how many boards the {PartName(parts, id)} holds (Parts Library → Edit…).");
            return;
        }
        if (!job.Equipment(closetId).Any(e => PortNeeds.IsBoard(e, parts))) return;

        var boxes = job.Equipment(closetId).Where(e => e.TypeKey == ComponentTypes.Enclosure.Key).ToList();
        // Room already free in existing enclosures, compared with what the loose equipment needs.
        var capacity = boxes.Sum(e => FreeSpaces(job, parts, e));
        var need = EnclosureFill.SpacesFor(Unplaced(job, parts, closetId), parts);
        // Each new enclosure adds its full slot count; at most 30 enclosures in the closet.
        while (capacity < need && boxes.Count < 30)
        {
            boxes.Add(job.AddEquipment(ComponentTypes.Enclosure.Key, id, closetId, NextTag(job, closetId, "ENC")));
            capacity += slots;
            r.EquipmentAdded++;
        }
        PutInEnclosures(job, parts, closetId);
    }

    /// <summary>Equipment that belongs in an enclosure but is not in one yet.</summary>
    private static List<Device> Unplaced(JobDesign job, PartIndex parts, Guid closetId) =>
        job.Equipment(closetId)
            .Where(e => e.EnclosureId == null
                     && e.TypeKey is not ("enclosure" or "rack" or "switch" or "server" or "patch-panel" or "ups")
                     && (PortNeeds.IsBoard(e, parts) || e.TypeKey is "power-supply" or "power-dist" or "battery"
                      || EnclosureFill.SpacesOf(e, parts) > 0 || EnclosureFill.CanMountUnder(e, parts)))
            .OrderBy(e => e.SortOrder).ToList();

    /// <summary>How many more boards this enclosure can hold.</summary>
    private static int FreeSpaces(JobDesign job, PartIndex parts, Device enc)
    {
        // Clamped at 0 so an overfilled enclosure doesn't lower the total.
        var u = EnclosureFill.For(job, parts, enc);
        return Math.Max(0, u.Capacity - u.Used);
    }

    /// <summary>Puts any loose equipment into the closet's enclosures.</summary>
    private static void PutInEnclosures(JobDesign job, PartIndex parts, Guid closetId)
    {
        var boxes = job.Equipment(closetId).Where(e => e.TypeKey == ComponentTypes.Enclosure.Key).ToList();
        // With no enclosures, loose equipment stays loose.
        if (boxes.Count == 0) return;
        var loose = Unplaced(job, parts, closetId);
        var round = 0;

        // False sorts first, so ordinary items are placed before items that mount under a host.
        // Hosts placed this way already sit in an enclosure when their spots are searched.
        foreach (var d in loose.OrderBy(d => EnclosureFill.CanMountUnder(d, parts)))
        {
            // Anything that mounts on a host goes under it.
            if (EnclosureFill.CanMountUnder(d, parts))
            {
                // Picks the first enclosure with a spot holding a host this item mounts on, and
                // nothing yet under it.
                var host = boxes.FirstOrDefault(e => EnclosureFill.For(job, parts, e).Spots
                                                         .Any(x => x.MountedUnder.Count == 0 && EnclosureFill.MountsOn(d, x.Item, parts)));
                if (host != null) { d.EnclosureId = host.Id; continue; }
            }

            var spaces = EnclosureFill.SpacesFor(new[] { d }, parts);
            if (spaces > 0)
            {
                // The first enclosure with enough free spaces takes the item.
                var box = boxes.FirstOrDefault(e => FreeSpaces(job, parts, e) >= spaces);
                if (box != null) { d.EnclosureId = box.Id; continue; }
                // A board that fits nowhere stays loose instead of going round-robin.
                if (PortNeeds.IsBoard(d, parts)) continue;        // needs a bigger enclosure; left for now
            }

            // Everything else is spread round-robin; e.g. with 2 enclosures, items go to the
            // first, second, first, and so on.
            d.EnclosureId = boxes[round++ % boxes.Count].Id;
        }
    }

    /// <summary>A backplate for every enclosure that needs one.</summary>
    private static void AddBackplates(JobDesign job, PartIndex parts, Guid closetId, Result r)
    {
        // Copied to a list because backplates are added while looping.
        foreach (var box in job.Equipment(closetId).Where(e => e.TypeKey == ComponentTypes.Enclosure.Key).ToList())
        {
            var use = EnclosureFill.For(job, parts, box);
            if (!use.NeedsBackplate) continue;
            // Skipped when a backplate is already among the enclosure's loose items.
            if (use.Loose.Any(d => EnclosureFill.IsBackplate(d, use, parts))) continue;   // one is already fitted

            // Looked up by the part number the fill result names.
            var part = parts.FindBest(use.BackplatePart);
            if (part == null)
            {
                r.Messages.Add($"{box.Tag} needs a backplate, but part {use.BackplatePart} isn't in the Parts Library.");
                continue;
            }
            // The backplate goes straight into the enclosure that needs it.
            var backplate = job.AddEquipment(TypeFor(part), part.Id, closetId, NextTag(job, closetId, "BP"));
            backplate.EnclosureId = box.Id;
            r.EquipmentAdded++;
            r.Messages.Add($"Added a backplate ({part.PartNumber}) to {box.Tag}: "
                           + $"{use.Used} positions used, {use.BackplateAfter} fit without one.");
        }
    }

    /// <summary>Equipment typed as "head end (other)" whose part names a known kind is corrected.</summary>
    private static void FixTypes(JobDesign job, PartIndex parts, Guid closetId, Result r)
    {
        // Copied to a list because TypeKey and Tag are changed inside the loop.
        foreach (var d in job.Equipment(closetId).Where(e => e.TypeKey == ComponentTypes.HeadEndOther.Key).ToList())
        {
            var part = parts.Get(d.PartId);
            if (part == null) continue;
            var type = TypeFor(part);
            // Parts whose kind maps to no known type stay as they are.
            if (type == ComponentTypes.HeadEndOther.Key) continue;
            var was = d.Tag;
            d.TypeKey = type;
            // Only tags starting with "EQ-" are renumbered with the new type's prefix; other tags
            // are kept.
            if (was.StartsWith("EQ-", StringComparison.OrdinalIgnoreCase)) d.Tag = NextTag(job, closetId, TagPrefix(type));
            r.Messages.Add($"{was} is a {ComponentTypes.Get(type).Label.ToLowerInvariant()} ({part.PartNumber}), now {d.Tag}.");
        }
    }

    /// <summary>The output ports needed by the closet's door and standalone devices.</summary>
    private static int PoweredItems(JobDesign job, PartIndex parts, Guid closetId) =>
        job.Doors.Where(d => d.ClosetId == closetId).SelectMany(job.DevicesOn)
            .Concat(job.StandaloneDevices.Where(d => d.ClosetId == closetId))
            .Sum(d => PortNeeds.For(d, parts).GetValueOrDefault(PortTypes.Output.Key));

    /// <summary>Extra setup lines, scaled to the power supplies, enclosures, powered items or doors.</summary>
    private static void AddSetupParts(JobDesign job, PartIndex parts, Guid closetId, DesignSettings s, Result r)
    {
        // Nothing is added without extra lines or without boards in the closet.
        if (s.ExtraParts.Count == 0 || !job.Equipment(closetId).Any(e => PortNeeds.IsBoard(e, parts))) return;
        var eq = job.Equipment(closetId).ToList();
        // Counts the equipment snapshot from before the loop, so parts added by earlier lines
        // don't change these counts.
        int Count(string type) => eq.Count(e => e.TypeKey == type);

        foreach (var line in s.ExtraParts)
        {
            var part = parts.Get(line.PartId);
            if (part == null) continue;
            // Every below 1 is treated as 1, which also keeps the divisions below from dividing by
            // zero.
            var step = Math.Max(1, line.Every);
            // Supply and enclosure counts ignore Every. Powered items and doors are divided by it
            // and rounded up; e.g. 9 doors every 4 gives 3.
            var basis = line.Per switch
            {
                SetupPer.PowerSupply => Count(ComponentTypes.PowerSupply.Key),
                SetupPer.Enclosure   => Count(ComponentTypes.Enclosure.Key),
                SetupPer.PoweredItems => (int)Math.Ceiling(PoweredItems(job, parts, closetId) / (double)step),
                SetupPer.Doors        => (int)Math.Ceiling(job.Doors.Count(d => d.ClosetId == closetId) / (double)step),
                _ => 1,
            };
            // A negative quantity counts as 0, and at most 60 are wanted.
            var want = Math.Min(basis * Math.Max(0, line.Quantity), 60);
            // Counts existing equipment with the same part, so a rerun only adds the shortfall.
            var have = job.Equipment(closetId).Count(e => e.PartId == line.PartId);
            if (want <= have) continue;
            var type = TypeFor(part);
            for (var i = have; i < want; i++)
                job.AddEquipment(type, line.PartId, closetId, NextTag(job, closetId, TagPrefix(type)));
            r.EquipmentAdded += want - have;
            r.Messages.Add($"Added {want - have} × {PartName(parts, line.PartId)}.");
        }
        // Places the new parts in enclosures when they need space or mount under a host.
        PutInEnclosures(job, parts, closetId);
    }

    /// <summary>The job's equipment type for a part with this kind of engineering data.</summary>
    public static string TypeFor(Part part) => part.Engineering.Kind switch
    {
        PartKind.Controller => ComponentTypes.Controller.Key,
        PartKind.InterfaceBoard => ComponentTypes.IoBoard.Key,
        PartKind.PowerSupply => ComponentTypes.PowerSupply.Key,
        PartKind.PowerDistribution => ComponentTypes.PowerDistribution.Key,
        PartKind.Battery => ComponentTypes.Battery.Key,
        PartKind.Enclosure => ComponentTypes.Enclosure.Key,
        PartKind.NetworkSwitch => ComponentTypes.Switch.Key,
        PartKind.MediaConverter => ComponentTypes.MediaConverter.Key,
        PartKind.ServerRecorder => ComponentTypes.Server.Key,
        _ => ComponentTypes.HeadEndOther.Key,
    };

    /// <summary>
    /// Every I/O board type key gets RIM here, whatever its ports.
    /// </summary>
    public static string TagPrefix(string typeKey) => typeKey switch
    {
        "controller" => "CTL",
        "io-board" => "RIM",
        "power-supply" => "PS",
        "power-dist" => "PD",
        "battery" => "BAT",
        "enclosure" => "ENC",
        "switch" => "SW",
        "media-converter" => "MC",
        "server" => "SRV",
        "rack" => "RACK",
        "ups" => "UPS",
        "amplifier" => "AMP",
        "patch-panel" => "PP",
        _ => "EQ",
    };

    /// <summary>
    /// Lowest free number for the prefix, compared ignoring case; e.g. PS-1 and PS-3 existing gives
    /// PS-2. The tags are read fresh on each call, so back-to-back adds get different tags.
    /// </summary>
    public static string NextTag(JobDesign job, Guid closetId, string prefix)
    {
        var tags = job.Equipment(closetId).Select(e => e.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var n = 1;
        while (tags.Contains($"{prefix}-{n}")) n++;
        return $"{prefix}-{n}";
    }

    /// <summary>
    /// Parts missing from the library show as "part".
    /// </summary>
    private static string PartName(PartIndex parts, Guid id) =>
        parts.Get(id) is { } p ? $"{p.Manufacturer} {p.PartNumber}".Trim() : "part";
}
