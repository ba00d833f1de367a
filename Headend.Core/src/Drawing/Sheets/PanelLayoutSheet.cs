using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// The top view of what a cabinet holds: one box per board position, in mounting
/// order, two columns — and a module that takes two positions in the same row
/// draws across both. A backplate's split is marked with a dashed line.
/// </summary>
public static class PanelLayoutSheet
{
    public static IEnumerable<Sheet> Build(SheetContext ctx)
    {
        JobDesign job = ctx.Job;
        foreach (Location closet in job.Closets)
        {
            List<Device> eq = [.. job.Equipment(closet.Id)];
            List<Device> cabs = [.. eq.Where(e => e.TypeKey == ComponentTypes.Enclosure.Key)];
            foreach (Device enc in cabs)
            {
                List<Device> inside = [.. eq.Where(e => e.EnclosureId == enc.Id)];
                // The sheet key is built from the enclosure id, so each cabinet gets its own
                // sheet.
                var s = ctx.NewSheet($"panel:{enc.Id}", closet.Label + " " + enc.Tag + " Panel Layout", SheetKind.PanelLayout);
                s.SourceIds.Add(enc.Id);
                foreach (Device d in inside)
                {
                    s.SourceIds.Add(d.Id);
                }
                Draw(ctx, s, enc, inside);
                yield return s;
            }
        }
    }

    private static void Draw(SheetContext ctx, Sheet s, Device enc, List<Device> inside)
    {
        (double x, double y, double w, double h) = s.Content;
        EnclosureUse use = EnclosureFill.For(ctx.Job, ctx.Parts, enc);
        bool showNet = ctx.Job.Job.Settings.ShowNetworkOnDrawings;

        // The enclosure outline takes the left part of the sheet; the kitting
        // list sits to its right.
        double ew = Math.Min(8.0, w * 0.6);
        double eh = h - 0.7;
        double ex = x + 0.3;
        double ey = y + 0.3;
        s.Rect(ex, ey, ew, eh, "E-SEC-EQPM", 0.03);
        s.Text(ex + ew / 2, ey + eh + 0.12, TitleBlock.Fit(enc.Tag + " — " + ctx.PartName(enc.PartId), ew, 0.12, true),
            0.12, "E-SEC-TEXT", HAlign.Center, bold: true);

        // Sizing to whichever is larger, capacity or use, leaves room for modules past capacity,
        // so they are still drawn. With capacity 8 and 9 used, there are 9 positions and 5 rows.
        // Rows never drop below 1, even when both are zero.
        int spaces = Math.Max(use.Capacity, use.Used);
        int rows = Math.Max(1, (int)Math.Ceiling(Math.Max(1, spaces) / 2.0));

        // Loose items that take no board position (batteries and other cards)
        // sit along the bottom; a backplate is not one of them.
        List<Device> under = [.. use.Loose.Where(d => !EnclosureFill.IsBackplate(d, use, ctx.Parts))];
        bool anyBatt = under.Any(d => d.TypeKey == "battery");
        bool anyOther = under.Any(d => d.TypeKey != "battery");
        // Each strip's height is its box plus its step: batteries are 0.6 high and advance 0.8,
        // cards are 0.75 high and take 0.95. A 0.2 margin is always added, even when nothing is
        // loose.
        double loosePart = (anyBatt ? 0.8 : 0) + (anyOther ? 0.95 : 0) + 0.2;

        double areaTop = ey + eh - 0.3;
        double areaH = eh - 0.3 - loosePart;
        // Box height is capped at 1.7. For example, with areaH 6 and 4 rows, the height is (6 − 3
        // × 0.18) / 4 = 1.365.
        double bh = Math.Min(1.7, (areaH - (rows - 1) * 0.18) / rows);
        double bw = (ew - 0.5 - 0.18) / 2;
        (double, double) At(int i) => (ex + 0.25 + i % 2 * (bw + 0.18), areaTop - (i / 2 + 1) * bh - i / 2 * 0.18);

        // Backplate: a dashed line where the backplate's positions begin,
        // labelled with the part that holds them.
        if (use.BackplateAfter is int after && after > 0 && after < spaces
            && use.BackplatePart.Length > 0)
        {
            // This puts the line 0.09 below the last position before the backplate, in the middle
            // of the 0.18 gap between rows. The range check keeps it between two drawn rows.
            double ly = At(after - 1).Item2 - 0.09;
            s.Shapes.Add(new LineShape(ex + 0.1, ly, ex + ew - 0.1, ly, "E-SEC-EQPM", 0.015) { Dash = [0.15, 0.08] });
            string backplateLabel = "BELOW: ON BACKPLATE (" + use.BackplatePart.ToUpperInvariant() + ")";
            double tw = Sheet.TextWidth(backplateLabel, 0.07) + 0.1;
            // A white pad under it, so the dashed line doesn't show through
            // the words.
            s.Shapes.Add(new RectShape(ex + ew - 0.2 - tw, ly - 0.06, tw, 0.12, "E-SEC-EQPM", 0, true) { Color = "#FFFFFF", FillColor = "#FFFFFF" });
            s.Text(ex + ew - 0.25, ly, backplateLabel, 0.07, "E-SEC-TEXT", HAlign.Right, VAlign.Middle);
        }

        int b = 0;
        foreach (EnclosureSpot sp in use.Spots)
        {
            (double px, double py) = At(b);
            (double endX, double endY) = At(b + sp.Spaces - 1);
            double rx, ry, rw, rh;
            // A module that starts and ends in the same row spans both columns. One that starts in
            // the right column and wraps to the next row is drawn in its first box only.
            if (Math.Abs(py - endY) < 1e-6)
            {
                rx = px; ry = py; rw = endX + bw - px; rh = bh;
            }
            else
            {
                rx = px; ry = py; rw = bw; rh = bh;
            }
            b += sp.Spaces;
            // This is checked after b has moved past the module, so a module is marked once its
            // last position goes beyond capacity. A capacity of 0 never marks anything.
            bool over = use.Capacity > 0 && b > use.Capacity;
            s.Rect(rx, ry, rw, rh, over ? "E-SEC-MARK" : "E-SEC-DEVC", over ? 0.025 : 0.015);
            BoardText(ctx, s, sp, rx, ry, rw, rh, showNet, over);
        }

        // Empty positions are drawn dashed as spares.
        for (int b2 = b; b2 < spaces; b2++)
        {
            (double px, double py) = At(b2);
            s.Shapes.Add(new RectShape(px, py, bw, bh, "E-SEC-DEVC", 0.008) { Dash = [0.08, 0.06] });
            s.Text(px + bw / 2, py + bh / 2, "SPARE", 0.08, "E-SEC-TEXT", HAlign.Center, VAlign.Middle);
        }

        List<Device> cards = [.. under.Where(d => d.TypeKey != "battery")];
        List<Device> batts = [.. under.Where(d => d.TypeKey == "battery")];
        // This strip fills from the bottom edge upward, so batteries sit lowest and cards sit on
        // top of them.
        double yy = ey + 0.2;
        if (batts.Count > 0)
        {
            double sw = Math.Min(1.4, (ew - 0.5 - (batts.Count - 1) * 0.12) / batts.Count);
            for (int i = 0; i < batts.Count; i++)
            {
                double bx = ex + 0.25 + i * (sw + 0.12);
                s.Rect(bx, yy, sw, 0.6, "E-SEC-DEVC", 0.015);
                s.Text(bx + sw / 2, yy + 0.38, TitleBlock.Fit(batts[i].Tag, sw - 0.08, 0.09, true), 0.09, "E-SEC-TEXT", HAlign.Center, VAlign.Middle, true);
                PartEngineering? eng = ctx.Parts.Get(batts[i].PartId)?.Engineering;
                if (eng?.BatteryAh is double ah)
                {
                    s.Text(bx + sw / 2, yy + 0.18, TitleBlock.Fit($"{eng.Voltage ?? 12:0}V {ah:0.#}AH", sw - 0.08, 0.07), 0.07, "E-SEC-TEXT", HAlign.Center, VAlign.Middle);
                }
            }
            yy += 0.8;
        }
        if (cards.Count > 0)
        {
            double sw = Math.Min(2.2, (ew - 0.5 - (cards.Count - 1) * 0.15) / cards.Count);
            for (int i = 0; i < cards.Count; i++)
            {
                double cx = ex + 0.25 + i * (sw + 0.15);
                s.Rect(cx, yy, sw, 0.75, "E-SEC-DEVC", 0.015);
                s.Text(cx + sw / 2, yy + 0.5, TitleBlock.Fit(cards[i].Tag, sw - 0.08, 0.1, true), 0.1, "E-SEC-TEXT", HAlign.Center, VAlign.Middle, true);
                s.Text(cx + sw / 2, yy + 0.25, TitleBlock.Fit(ctx.PartName(cards[i].PartId), sw - 0.08, 0.075), 0.075, "E-SEC-TEXT", HAlign.Center, VAlign.Middle);
            }
        }

        // Kitting list on the right.
        double tx = ex + ew + 0.5;
        // The enclosure is added so the cabinet itself is in the list. Devices with the same type
        // and part share a row, and each counts as at least 1 even if its quantity is 0 or less.
        List<IReadOnlyList<string>> rows2 = [.. inside.Prepend(enc)
            .GroupBy(e => (e.TypeKey, e.PartId))
            .Select(g => (IReadOnlyList<string>)[g.Sum(e => Math.Max(1, e.Quantity)).ToString(),
                ctx.PartName(g.Key.PartId), ComponentTypes.Get(g.Key.TypeKey).Label])];
        // The part column takes half the space right of the outline, but never less than 1.6 or
        // more than 2.6.
        double lw = Math.Max(1.6, Math.Min(2.6, (x + w - tx) * 0.5));
        double ty = y;
        if (use.Capacity > 0)
        {
            string cap = $"{use.Used} of {use.Capacity} board positions used" + (use.IsOver ? " — OVER" : "")
                + (use.NeedsBackplate ? " · backplate " + use.BackplatePart : "");
            s.Text(tx, y + 0.05, TitleBlock.Fit(cap, x + w - tx, 0.085, use.IsOver), 0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, use.IsOver);
            // The table starts lower to make room for the capacity line.
            ty = y + 0.3;
        }
        SheetTable.Draw(s, tx, y + h, [new SheetTable.Column("QTY", 0.5, HAlign.Center), new SheetTable.Column("PART", lw, HAlign.Left), new SheetTable.Column("ITEM", Math.Max(1, x + w - tx - 0.5 - lw), HAlign.Left)], rows2, 0, ty, 0.09, "Kitting list");
    }

    /// <summary>
    /// The words on a board: its tag, what it is, its bus address, and its
    /// network settings when those are shown. A strip at the bottom names what
    /// is mounted under it.<br/>
    /// A module past the enclosure's capacity is still drawn and marked NO ROOM.
    /// </summary>
    private static void BoardText(SheetContext ctx, Sheet s, EnclosureSpot spot, double x, double y,
        double w, double h, bool showNet, bool over)
    {
        Device d = spot.Item;
        double contentWidth = w - 0.14;
        List<Device> piggy = spot.MountedUnder;
        // What is mounted under the board gets a strip at the bottom of the box,
        // and the rest of the text is laid out above it.
        double under = piggy.Count == 0 ? 0 : Math.Min(0.45, h * 0.3);
        if (under > 0)
        {
            s.Rect(x + 0.06, y + 0.06, w - 0.12, under - 0.06, "E-SEC-DEVC", 0.01);
            string note = string.Join(", ", piggy.Select(u => u.Tag + " " + ctx.PartName(u.PartId)));
            s.Text(x + w / 2, y + 0.03 + under / 2, TitleBlock.Fit("MOUNTED UNDER: " + note, contentWidth - 0.1, 0.065), 0.065, "E-SEC-TEXT", HAlign.Center, VAlign.Middle);
        }
        var lines = new List<(string Text, double H, bool B)>();
        // The tag height follows the box height but stays between 0.08 and 0.14.
        double th = Math.Min(0.14, Math.Max(0.08, h * 0.1));
        lines.Add((d.Tag + (over ? " (NO ROOM)" : ""), th, true));
        double bh = Math.Min(0.09, th * 0.7);
        foreach (string line in TitleBlock.Wrap(ctx.PartName(d.PartId), contentWidth, bh).Take(2))
        {
            lines.Add((line, bh, false));
        }
        if (d.Description.Length > 0)
        {
            lines.Add((d.Description, bh, false));
        }
        double small = Math.Min(0.075, bh);
        if (d.BusAddress is int a)
        {
            lines.Add(($"Address {a}", small, false));
        }
        if (showNet)
        {
            if (d.Hostname.Length > 0)
            {
                lines.Add(("HOST " + d.Hostname, small, false));
            }
            if (d.IpAddress.Length > 0)
            {
                lines.Add(("IP   " + d.IpAddress, small, false));
            }
            if (d.Subnet.Length > 0)
            {
                lines.Add(("SUB  " + d.Subnet, small, false));
            }
            if (d.Gateway.Length > 0)
            {
                lines.Add(("GATE " + d.Gateway, small, false));
            }
            if (d.MacAddress.Length > 0)
            {
                lines.Add(("MAC  " + d.MacAddress, small, false));
            }
        }
        // Centre the block in the box, shrinking it and then dropping the last
        // lines when it won't fit.
        double avail = h - under - 0.12;
        double Stack() => lines.Sum(l => l.H * 1.45);
        // The text shrinks to no less than 0.6 of its size. After that, lines are dropped from the
        // end, but the tag line is always kept.
        double scale = Stack() > avail ? Math.Max(0.6, avail / Stack()) : 1;
        while (lines.Count > 1 && Stack() * scale > avail)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        double total = Stack() * scale;
        // cy starts at the top of the block, centred in the part of the box above the strip. Each
        // line then steps down by 1.45 times its height.
        double cy = y + under + (h - under) / 2 + total / 2;
        foreach ((string text, double rawH, bool bold) in lines)
        {
            double lh = rawH * scale;
            cy -= lh * 1.45;
            s.Text(x + w / 2, cy + lh * 0.3, TitleBlock.Fit(text, contentWidth, lh, bold), lh, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom, bold);
        }
    }
}
