/*
 * For each closet holding at least one board or power supply, fetches the closet's power report
 * from PowerCalculator and lays it out as a sheet. The sheet has an item-by-item current table,
 * then right-aligned label/value load rows, a boxed verdict and numbered notes. One running y
 * coordinate walks down from the top of the content area, so each block lands below the previous
 * one. SheetTable.Draw hands back the y where the table ended, and the local Row helper keeps
 * moving that same variable. Sheets are yielded lazily, one per qualifying closet.
 */
using System.Collections.Generic;
using System.Linq;
using Headend.Core.Design;
using Headend.Core.Jobs;

namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// Battery capacity calculation, one sheet per closet: the list of items drawing current,
/// the standby and alarm loads, the spare-capacity factor, and the battery needed against the
/// standby hours the system must run.
/// </summary>
public static class BatteryCalcSheet
{
    public static IEnumerable<Sheet> Build(SheetContext ctx)
    {
        foreach (var closet in ctx.Job.Closets)
        {
            // Closets whose equipment is neither a board nor a power supply get no battery sheet
            // at all.
            var anything = ctx.Job.Equipment(closet.Id).Any(e => PortNeeds.IsBoard(e, ctx.Parts) || e.TypeKey == "power-supply");
            if (!anything) continue;
            var report = PowerCalculator.ForCloset(ctx.Job, ctx.Parts, closet.Id);

            var s = ctx.NewSheet("battery:" + closet.Id, closet.Label + " Battery Calculations", SheetKind.BatteryCalc);
            s.SourceIds.Add(closet.Id);
            // Every piece of equipment in the closet is recorded as a source, not only the items
            // that show up in the report lines.
            foreach (var d in ctx.Job.Equipment(closet.Id)) s.SourceIds.Add(d.Id);
            // The content width is discarded; everything below is laid out against the table's own
            // width, tw.
            var (x0, bottom, _, h) = s.Content;
            var x = x0 + 0.4;
            var y = bottom + h - 0.2;

            s.Text(x, y - 0.3, "BATTERY CAPACITY CALCULATION — " + closet.Label.ToUpperInvariant(), 0.20,
                   "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);

            var cols = new[]
            {
                new SheetTable.Column("ITEM", 0.6, HAlign.Center), new SheetTable.Column("DEVICE", 3.6, HAlign.Left),
                new SheetTable.Column("QTY", 0.7, HAlign.Center), new SheetTable.Column("CURRENT EA. (A)", 1.6, HAlign.Right),
                new SheetTable.Column("TOTAL (A)", 1.4, HAlign.Right),
            };
            // Item numbers start at 1. The per-item draw is stored in milliamps and divided by
            // 1000, so 250 mA prints as "0.250". Lines with no draw entered show a dash and "not
            // entered" in place of numbers.
            var rows = report.Lines.Select((l, i) => (IReadOnlyList<string>)new[]
            {
                (i + 1).ToString(), $"{l.Item}, {l.Part}", l.Quantity.ToString(),
                l.StandbyMaEach is { } ma ? $"{ma / 1000:0.000}" : "—",
                l.StandbyMaEach is { } _ ? $"{l.StandbyAmps:0.000}" : "not entered",
            }).ToList();
            (_, y) = SheetTable.Draw(s, x, y - 0.6, cols, rows, 0, bottom + 2.6, 0.11);
            // tw right-aligns the load rows and sizes the verdict box to match the table.
            var tw = cols.Sum(c => c.Width);

            // The load rows — connected load, alarm load, standby duration, spare factor and capacities.
            void Row(string label, string value, bool bold = false)
            {
                // Each row steps down 0.26 before drawing, so the first one sits 0.26 below the
                // table's end. Its label is right-aligned 1.5 inside the table's right edge and
                // its value just inside that edge.
                y -= 0.26;
                s.Text(x + tw - 1.5, y, label, 0.11, "E-SEC-TEXT", HAlign.Right, VAlign.Bottom, bold);
                s.Text(x + tw - 0.06, y, value, 0.11, "E-SEC-TEXT", HAlign.Right, VAlign.Bottom, bold);
            }
            Row("TOTAL CONNECTED LOAD", $"{report.StandbyAmps:0.000} A");
            // The alarm row appears only when the report has a positive alarm duration.
            if (report.AlarmMinutes > 0) Row($"LOAD IN ALARM ({report.AlarmMinutes:0.#} MIN)", $"{report.AlarmAmps:0.000} A");
            Row("REQUIRED STANDBY DURATION", $"{report.StandbyHours:0.#} HRS");
            // The spec reference is appended only when the report carries a non-empty one.
            Row("SPARE CAPACITY FACTOR" + (report.SpecReference.Length > 0 ? " (PER SPEC " + report.SpecReference + ")" : ""),
                $"{report.SpareFactor:0.00}");
            Row($"MINIMUM CAPACITY REQUIRED FOR {report.StandbyHours:0.#} HOUR STANDBY", $"{report.RequiredAh:0.00} AH", true);
            Row("BATTERY CAPACITY PROVIDED", $"{report.ProvidedAh:0.00} AH", true);
            Row("ESTIMATED STANDBY DURATION PROVIDED", report.EstimatedHours is { } e ? $"{e:0.0} HRS" : "—", true);

            y -= 0.45;
            // A standby load of zero or less reads "NO LOAD ENTERED" whatever MeetsBattery says.
            var verdict = report.StandbyAmps <= 0
                ? "NO LOAD ENTERED"
                : report.MeetsBattery
                    ? $"BATTERY CAPACITY PROVIDED MEETS THE {report.StandbyHours:0.#} HOUR STANDBY REQUIREMENT"
                    : $"BATTERY CAPACITY PROVIDED DOES NOT MEET THE {report.StandbyHours:0.#} HOUR STANDBY REQUIREMENT";
            // The box runs from y−0.12 to y+0.24, so centring the verdict at y+0.06 puts it at the
            // box's vertical middle.
            s.Rect(x, y - 0.12, tw, 0.36, "E-SEC-TABL", 0.015);
            s.Text(x + tw / 2, y + 0.06, verdict, 0.12, "E-SEC-TEXT", HAlign.Center, VAlign.Middle, true);

            y -= 0.5;
            s.Text(x, y, "NOTES:", 0.10, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
            var notes = new List<string>
            {
                $"Batteries: {report.BatteryText}. Power supplies: {report.SupplyAmps:0.0} A at {report.SystemVolts:0} VDC.",
                "Estimated duration is capacity ÷ standby load; confirm with the battery manufacturer's discharge table.",
            };
            // The missing-data note is added only when some items lack a current draw.
            if (report.MissingDataCount > 0) notes.Add($"{report.MissingDataCount} item(s) have no published current draw entered and are not included.");
            // Notes are numbered from 1 and each sits 0.18 below the previous one, starting 0.18
            // under the heading.
            for (var i = 0; i < notes.Count; i++)
                s.Text(x, y - 0.18 * (i + 1), $"{i + 1}. {notes[i]}", 0.09, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);

            yield return s;
        }
    }
}
