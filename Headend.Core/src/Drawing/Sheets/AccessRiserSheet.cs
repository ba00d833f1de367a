/*
 * Draws the access-control riser sheets, one or more per closet that has doors with devices. Build
 * picks each closet's doors in sort order and computes each door's text lines once with DoorLines.
 * It then calls DrawPage repeatedly; each call takes the next start index and returns where the
 * following page must begin. A page has the switch and main controller box on the left, door boxes
 * in columns fed by a shared trunk, and the wire legend in the bottom-right corner.
 * EquipmentLines, CableName and WireLegend are public helpers; VideoRiserSheet uses WireLegend
 * too.
 */
using Headend.Core.Jobs;

namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// The T-02.0 risers: which controller reads which door, over which cable (a letter keyed to the
/// wire-legend table), and how each door is wired up on the field side.
///
/// Both this sheet and the door schedule take their per-door device lines from
/// <see cref="DoorLines"/> — one source, so the two can't drift apart.
/// </summary>
public static class AccessRiserSheet
{
    private const double BoxW = 3.1, LineH = 0.14, HeadH = 0.20, Gap = 0.18, TextH = 0.09;

    public static IEnumerable<Sheet> Build(SheetContext ctx)
    {
        var job = ctx.Job;
        foreach (var closet in job.Closets)
        {
            // Doors with no devices are dropped, so a closet whose doors have none produces no
            // sheet at all.
            var doors = job.Doors.Where(d => d.ClosetId == closet.Id && job.DevicesOn(d).Any())
                                 .OrderBy(d => d.SortOrder).ToList();
            if (doors.Count == 0) continue;

            // Each door's lines are built once here, and DrawPage uses that same list both to size
            // the box and to print its text.
            var boxes = doors.Select(d => (d, lines: DoorLines(ctx, d))).ToList();
            var page = 0;
            // The loop advances only through DrawPage's return value. DrawPage always places at
            // least one door per page, so the loop ends.
            for (var start = 0; start < boxes.Count;)
            {
                var title = closet.Label + " Access Control Riser"
                    + (boxes.Count > 0 && ++page > 1 ? $" ({page})" : "");
                // The page number in the key keeps each continuation page's key distinct from the
                // others for the same closet.
                var s = ctx.NewSheet($"riser-ac:{closet.Id}:{page}", title, SheetKind.AccessRiser);
                s.SourceIds.Add(closet.Id);
                start = DrawPage(ctx, s, closet, boxes, start);
                yield return s;
            }
        }
    }

    /// <summary>Draws one page and returns the index of the first door that didn't fit.</summary>
    private static int DrawPage(SheetContext ctx, Sheet s, Location closet,
        List<(Door door, List<string> lines)> boxes, int start)
    {
        var (left, bottom, width, height) = s.Content;
        var top = bottom + height;

        // ---- Main controller (A) with the closet's equipment ----
        var equipment = EquipmentLines(ctx, closet);
        const double eqW = 2.9;
        // The box grows with the equipment count; with 4 lines it is 0.20 + 0.10 + 0.56 + 0.15 =
        // 1.01 tall.
        var eqH = HeadH + 0.10 + equipment.Count * LineH + 0.15;
        var eqX = left + 0.10;
        // The box's top sits 1.60 below the content top, under the switch box (top-0.75 to
        // top-0.35) that is drawn next.
        var eqY = top - 1.60 - eqH;
        s.Rect(eqX, eqY, eqW, eqH, "E-SEC-EQPM", 0.015);
        s.Text(eqX + eqW / 2, eqY + eqH - HeadH, closet.Label, 0.11, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom, bold: true);
        for (var l = 0; l < equipment.Count; l++)
            s.Text(eqX + 0.08, eqY + eqH - HeadH - 0.12 - (l + 1) * LineH, TitleBlock.Fit(equipment[l], eqW - 0.16, 0.081),
                0.081, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);

        // Network switch (B)
        var switchY = top - 0.75;
        s.Rect(eqX, switchY, eqW, 0.4, "E-SEC-EQPM", 0.015);
        s.Text(eqX + eqW / 2, switchY + HeadH, "Network Switch", 0.10, "E-SEC-TEXT", HAlign.Center, VAlign.Middle, bold: true);
        // The vertical link runs from the switch's bottom edge down to the controller box's top
        // edge.
        s.Line(eqX + eqW / 2, switchY, eqX + eqW / 2, eqY + eqH, "E-SEC-WIRE", 0.01);
        s.Text(eqX + eqW / 2 + 0.05, (switchY + eqY + eqH) / 2, ctx.Job.Job.Settings.NetworkCable + " – " + CableName(ctx, ctx.Job.Job.Settings.NetworkCable),
            0.07, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);

        // ---- Door boxes, in columns, across the whole content ----
        const double colW = BoxW + 0.45;
        const double legendW = 2.6;
        var colLeft = eqX + eqW + 0.9;
        var colRoom = (left + width) - colLeft;
        // Despite its name, this is the number of columns that fit. For example, 10.0 of room
        // divided by colW 3.55 gives 2.8, which truncates to 2. It is never less than 1, even on a
        // narrow page.
        var perColumn = Math.Max(1, (int)(colRoom / colW));
        var boxTop = top - 0.35;
        var trunkX = eqX + eqW + 0.35;
        var trunkY = top - 0.15;

        var cable = ctx.Job.Job.Settings.DoorCable;
        var feedY = eqY + eqH / 2;
        // The feed leaves the controller's right edge at mid height, runs to trunkX, then climbs
        // to trunkY, where each column's branch starts.
        s.Line(eqX + eqW, feedY, trunkX, feedY, "E-SEC-WIRE", 0.01);
        s.Line(trunkX, feedY, trunkX, trunkY, "E-SEC-WIRE", 0.01);

        var idx = start;
        for (var c = 0; c < perColumn && idx < boxes.Count; c++)
        {
            var x = colLeft + c * colW;
            var y = boxTop;
            // Only the right-most column keeps 1.6 clear above the bottom, leaving room for the
            // wire legend drawn there.
            var legendRoom = c == perColumn - 1 ? 1.6 : 0.10;
            // Each column's vertical cable runs HeadH (0.20) left of its boxes.
            var cableX = x - HeadH;
            double lastCable = 0;
            var placedInColumn = false;

            while (idx < boxes.Count)
            {
                var (door, lines) = boxes[idx];
                var h = HeadH + 0.08 + lines.Count * LineH + 0.08;
                // A column stops when the next box would cross its floor. The first box in a
                // column is placed even if it overflows, which guarantees progress.
                if (y - h < bottom + legendRoom && placedInColumn) break;
                var topOfBox = y;
                var bottomOfBox = y - h;

                s.Rect(x, bottomOfBox, BoxW, h, "E-SEC-DEVC", 0.012);
                s.Text(x + BoxW / 2, topOfBox - HeadH + 0.04, "Door " + door.Tag,
                    0.11, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom, bold: true);
                s.Line(x, topOfBox - HeadH - 0.02, x + BoxW, topOfBox - HeadH - 0.02, "E-SEC-DEVC", 0.005);
                for (var l = 0; l < lines.Count; l++)
                    s.Text(x + 0.06, topOfBox - HeadH - 0.04 - (l + 1) * LineH, TitleBlock.Fit(lines[l], BoxW - 0.12, TextH),
                        TextH, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);

                // cable drop from the main line into this box
                var bestY = topOfBox - 0.10;
                s.Line(cableX, bestY, x, bestY, "E-SEC-WIRE", 0.01);
                s.Text(cableX + 0.02, bestY + 0.03, ctx.CableLabel(cable), 0.075, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);

                lastCable = bestY;
                // The door and all of its devices are recorded as sources of this sheet.
                s.SourceIds.Add(door.Id);
                foreach (var d in ctx.Job.DevicesOn(door)) s.SourceIds.Add(d.Id);
                y = bottomOfBox - Gap;
                idx++;
                placedInColumn = true;
            }

            if (placedInColumn)
            {
                // Each column's branch sits 0.04 lower than the previous one (column 2 at trunkY -
                // 0.08), so the horizontals don't overlap.
                var hy = trunkY - c * 0.04;
                s.Line(trunkX, hy, cableX, hy, "E-SEC-WIRE", 0.01);
                // The column's vertical runs only down to the last drop actually drawn in this
                // column.
                s.Line(cableX, hy, cableX, lastCable, "E-SEC-WIRE", 0.01);
            }
        }

        WireLegend(ctx, s, left + width - legendW, bottom, legendW);
        return idx;
    }

    /// <summary>
    /// One door's device lines as the schedule and riser draw them. Devices come back sorted by
    /// <see cref="ComponentTypes.ForDoors"/> position — independent of where each
    /// device record happens to sit in the job.
    /// </summary>
    public static List<string> DoorLines(SheetContext ctx, Door door)
    {
        var lines = new List<string>();
        var devs = ctx.Job.DevicesOn(door).ToList();
        var order = ComponentTypes.ForDoors.Select(t => t.Key).ToList();
        // Devices are sorted by their type's position in ComponentTypes.ForDoors; types not in
        // that list go last, and ties keep DevicesOn order.
        foreach (var d in devs.OrderBy(d => { var i = order.IndexOf(d.TypeKey); return i < 0 ? int.MaxValue : i; }))
        {
            // A quantity of 1 or less prints no prefix.
            var q = d.Quantity > 1 ? $"Qty({d.Quantity}) " : "";
            lines.Add(d.Type.Label + ": " + q + ctx.PartText(d));
        }
        // A non-empty door detail is printed as a final line after the devices.
        if (door.Detail.Length > 0) lines.Add("Detail: " + door.Detail);
        return lines;
    }

    /// <summary>The closet's equipment list, grouped so each type and model is counted once.</summary>
    public static List<string> EquipmentLines(SheetContext ctx, Location closet)
        => ctx.Job.Equipment(closet.Id)
            .GroupBy(e => (e.TypeKey, e.PartId))
            .OrderBy(g => g.Key.TypeKey switch
            {
                "enclosure" => 0, "controller" => 1, "io-board" => 2, "power-supply" => 3,
                "power-dist" => 4, "battery" => 5, _ => 6
            })
            .Select(g => $"({g.Sum(e => Math.Max(1, e.Quantity))}) {ctx.PartName(g.Key.PartId)} {ComponentTypes.Get(g.Key.TypeKey).Label}")
            .ToList();

    /// <summary>
    /// The letter match ignores case. An unknown letter gives an empty description rather than
    /// null.
    /// </summary>
    public static string CableName(SheetContext ctx, string letter)
        => ctx.CableTypes.FirstOrDefault(c => c.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase))?.Description ?? "";

    /// <summary>
    /// Draws a legend box anchored at its bottom-left corner (x, y) and listing every cable type,
    /// top down. Its height grows with the list; 5 types give 0.30 + 0.70 + 0.10 = 1.10.
    /// </summary>
    public static void WireLegend(SheetContext ctx, Sheet s, double x, double y, double w)
    {
        var types = ctx.CableTypes;
        var h = 0.30 + types.Count * LineH + 0.10;
        s.Rect(x, y, w, h, "E-SEC-TABL", 0.012);
        s.Text(x + w / 2, y + h - HeadH, "Wire Legend", 0.10, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom, bold: true);
        for (var i = 0; i < types.Count; i++)
            s.Text(x + 0.10, y + h - 0.35 - i * LineH, TitleBlock.Fit(types[i].Letter + " = " + types[i].Description, w - HeadH, 0.08),
                0.08, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);
    }
}
