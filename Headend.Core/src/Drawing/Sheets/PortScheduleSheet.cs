/*
 * For each closet with boards or PoE switches, builds one row per port, assigned or spare, then
 * pages those rows as side-by-side table columns across as many sheets as they need. Cable runs
 * are indexed by target once, before the closet loop, and looked up per device for the cable
 * length. Switches are listed only by their PoE ports; boards by each of the board port types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// Every head-end board port and what's listed on it, one sheet per closet. The cable and
/// length come from the run that lands on the device — the same run the riser diagram uses,
/// so the schedule and the diagram cannot disagree.
/// </summary>
public static class PortScheduleSheet
{
    public static IEnumerable<Sheet> Build(SheetContext ctx)
    {
        var job = ctx.Job;
        // When several runs share a target, only the first one is kept for the lookup.
        var byTarget = CableRuns.All(job, ctx.Parts).GroupBy(r => r.TargetId).ToDictionary(g => g.Key, g => g.First());

        foreach (var closet in job.Closets)
        {
            var devs = job.Equipment(closet.Id)
                          .Where(e => PortNeeds.IsBoard(e, ctx.Parts) || PoeDesigner.IsSwitch(e, ctx.Parts))
                          .ToList();
            if (devs.Count == 0) continue;

            string LengthOf(Device d)
            {
                // Falls back to the run that lands on the device's door when no run targets the
                // device itself.
                var r = byTarget.GetValueOrDefault(d.Id) ?? (d.DoorId is { } did ? byTarget.GetValueOrDefault(did) : null);
                // Length prints as whole units with a trailing mark, so 42.6 becomes "43'". A
                // device with no run gets an empty cell.
                return r?.Length is { } len ? $"{len:0}'" : "";
            }

            var rows = new List<IReadOnlyList<string>>();
            foreach (var dev in devs)
            {
                var isSwitch = PoeDesigner.IsSwitch(dev, ctx.Parts);
                var cap = isSwitch
                    ? new Dictionary<string, int> { [PortTypes.Poe.Key] = PoeDesigner.PortCount(dev, ctx.Parts) }
                    : PortNeeds.Capacity(dev, ctx.Parts);

                foreach (var type in isSwitch ? new[] { PortTypes.Poe.Key } : PortNeeds.BoardPortTypes)
                {
                    // The row count is the larger of the rated capacity and the highest assigned
                    // port number, so out-of-range assignments still appear. For example, capacity
                    // 8 with port 10 assigned gives rows 1–10. DefaultIfEmpty(0) keeps Max from
                    // throwing when nothing is assigned.
                    var n = Math.Max(cap.GetValueOrDefault(type), job.AssignmentsOn(dev).Where(a => a.PortTypeKey == type)
                                                                       .Select(a => a.PortNumber).DefaultIfEmpty(0).Max());
                    for (var i = 1; i <= n; i++)
                    {
                        var a = job.AssignmentsOn(dev).FirstOrDefault(x => x.PortTypeKey == type && x.PortNumber == i);
                        // An assignment whose device id matches no device shows as spare.
                        var device = a == null ? null : job.Devices.FirstOrDefault(d => d.Id == a.DeviceId);
                        rows.Add(new[]
                        {
                            dev.Tag, dev.BusAddress?.ToString() ?? "",
                            $"{PortTypes.Get(type).Short} {i}",
                            device == null ? "spare" : DesignCheck.Name(job, device),
                            device == null ? "" : ctx.PartText(device),
                            device == null ? "" : isSwitch ? job.Job.Settings.NetworkCable : job.Job.Settings.DoorCable,
                            device == null ? "" : LengthOf(device),
                        });
                    }
                }
            }

            var cols = new[]
            {
                new SheetTable.Column("BOARD", 0.8),  new SheetTable.Column("ADDR", 0.5, HAlign.Center),
                new SheetTable.Column("PORT", 0.9),   new SheetTable.Column("DEVICE", 2.3),
                new SheetTable.Column("PART", 2.9),   new SheetTable.Column("CABLE", 0.6, HAlign.Center),
                new SheetTable.Column("LENGTH", 0.6, HAlign.Center),
            };

            var shown = 0;
            // Pages are numbered from 1, and only pages after the first get a "(n)" suffix in the
            // title.
            for (var page = 1; shown < rows.Count; page++)
            {
                var s = ctx.NewSheet($"ports:{closet.Id}:{page}", closet.Label + " Port Schedule" + (page > 1 ? $" ({page})" : ""), SheetKind.PortSchedule);
                s.SourceIds.Add(closet.Id);
                foreach (var d in devs) s.SourceIds.Add(d.Id);

                var (x, y, w, h) = s.Content;
                var tw = cols.Sum(c => c.Width);
                var xx = x;
                var drew = false;
                // As many table columns as fit across the width are drawn, with a 0.3 gap and a
                // 0.01 tolerance. For example, tables 8.6 wide fit twice in a 17.5 width (8.6 +
                // 0.3 + 8.6).
                while (shown < rows.Count && xx + tw <= x + w + 0.01)
                {
                    var (used, next) = SheetTable.Draw(s, xx, y + h, cols, rows, shown, y, 0.085);
                    // A column that takes no rows ends this page's column loop.
                    if (used == 0) break;
                    shown += used;
                    xx += tw + 0.3;
                    drew = true;
                }
                yield return s;
                // If not one row fit on a page, the empty sheet is still yielded and paging stops,
                // rather than producing endless empty pages.
                if (!drew) break;
            }
        }
    }
}
