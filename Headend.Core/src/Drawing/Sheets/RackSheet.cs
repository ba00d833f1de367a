/*
 * Builds rack elevation sheets lazily. Each closet's racks are split into pages of up to three,
 * with one sheet per page and an equal-width slot for each rack. DrawRack draws each rack's frame,
 * its U graduations and every positioned device at its height. Devices with no U position are
 * listed as text. Each sheet records the closet, its racks and their mounted devices as sources.
 */
using Headend.Core.Jobs;

namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// Rack elevation sheets. Each U is drawn at most 0.24" tall, compressed further
/// when the sheet can't spare the room. Multiple racks placed in the same closet
/// are laid out side by side on one sheet.
/// </summary>
public static class RackSheet
{
    public static IEnumerable<Sheet> Build(SheetContext ctx)
    {
        JobDesign j = ctx.Job;
        foreach (Location closet in j.Closets)
        {
            List<Device> racks = j.Equipment(closet.Id)
                .Where(e => e.TypeKey == ComponentTypes.Rack.Key).ToList();
            // Three per sheet — più di quello si legge male.
            for (int i = 0; i < racks.Count; i += 3)
            {
                List<Device> page = racks.Skip(i).Take(3).ToList();
                // n is the 1-based page number. For example, 7 racks give i = 0, 3, 6, so n = 1,
                // 2, 3 with 3, 3 and 1 racks. From page 2 on, n also goes into the title as "
                // (n)".
                int n = i / 3 + 1;
                Sheet s = ctx.NewSheet($"rack:{closet.Id}:{n}",
                    closet.Label + " Rack Elevation" + (racks.Count > 1 ? "s" : "")
                    + (n > 1 ? $" ({n})" : ""), SheetKind.Rack);
                s.SourceIds.Add(closet.Id);
                var (bx, by, bw, bh) = s.Content;

                // A page with a single rack gets the whole content width.
                double slot = bw / page.Count;
                for (int k = 0; k < page.Count; k++)
                {
                    s.SourceIds.Add(page[k].Id);
                    foreach (Device mounted in j.InRack(page[k]))
                        s.SourceIds.Add(mounted.Id);
                    DrawRack(ctx, s, page[k], bx + k * slot, by, slot, bh);
                }
                yield return s;
            }
        }
    }

    private static void DrawRack(SheetContext ctx, Sheet s, Device rack,
        double x, double y, double w, double h)
    {
        int u = JobDesign.RackSizeOf(rack, ctx.Parts);
        double bottom = y + h - 0.5;
        double top = y + 0.3;
        // At most 0.24" per U, compressed if the sheet can't spare it.
        double unit = Math.Min(0.24, (bottom - top) / u);
        // The usable height is h − 0.8. For a 42U rack with h = 9, 8.2 / 42 ≈ 0.195 per U; with h
        // = 12 the 0.267 result is capped to 0.24.
        double frameH = unit * u;
        double frameW = Math.Min(3.4, w - 1.2);
        double fx = x + (w - frameW) / 2 + 0.2;      // to leave room for the unit numbers
        // U1 starts at baseY, and each further U is offset by one unit from it.
        double baseY = bottom - frameH;

        string model = rack.PartId is not null ? ctx.PartName(rack.PartId)
            : (rack.Description.Length > 0 ? rack.Description : "Equipment Rack");
        s.Text(fx + frameW / 2, bottom + 0.2, $"{rack.Tag} — {model} ({u}U)",
            0.12, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom, true);

        // Rails and frame.
        s.Rect(fx - 0.15, baseY, frameW + 0.3, frameH, "E-SEC-EQPM", 0.025);
        s.Rect(fx, baseY, frameW, frameH, "E-SEC-EQPM", 0.010);

        // Graduations and numbers, every 1U.
        for (int n = 1; n <= u; n++)
        {
            double uy = baseY + (n - 1) * unit;
            s.Line(fx - 0.15, uy, fx, uy, "E-SEC-EQPM", 0.004);
            // On compressed racks only odd U numbers are labelled, so the numbers don't overlap.
            if (n % 2 == 1 || unit > 0.18)
                s.Text(fx - 0.2, uy + unit / 2, n.ToString(),
                    Math.Min(0.08, unit * 0.6), "E-SEC-TEXT",
                    HAlign.Right, VAlign.Middle);
        }

        // Each mounted device at its U position, spanning its real height.
        foreach (Device d in ctx.Job.InRack(rack).Where(d => d.RackUnit is not null))
        {
            int heightU = JobDesign.RackHeightOf(d, ctx.Parts);
            // Out-of-range positions are clamped so the device still lands inside the frame.
            int at = Math.Clamp(d.RackUnit!.Value, 1, u);
            double uy = baseY + (at - 1) * unit;
            // The height is cut at the rack's last U. For example, with u = 42, at = 41 and a 4U
            // device, it draws as 2U.
            double h2 = Math.Min(heightU, u - at + 1) * unit;
            s.Rect(fx + 0.03, uy + 0.01, frameW - 0.06, h2 - 0.02,
                "E-SEC-DEVC", 0.012, true);
            string name = d.Description.Length > 0 ? d.Description : ComponentTypes.Get(d.TypeKey).Label;
            string label = $"{d.Tag}  {name}";
            // The text is 45% of the box height, kept between 0.06 and 0.10. A 1U box at 0.24
            // gives 0.108, which becomes 0.10.
            double th = Math.Min(0.10, Math.Max(0.06, h2 * 0.45));
            // Boxes taller than 0.3 raise the label to make room for a second line below it.
            s.Text(fx + frameW / 2, uy + h2 / 2 + (h2 > 0.3 ? th * 0.6 : 0), TitleBlock.Fit(label, frameW - 0.15, th),
                th, "E-SEC-TEXT", HAlign.Center, VAlign.Middle, true);
            if (h2 > 0.3)
                s.Text(fx + frameW / 2, uy + h2 / 2 - th * 0.8,
                    TitleBlock.Fit(d.PartId is not null
                        ? $"{ctx.PartName(d.PartId)} · {heightU}U" : $"{heightU}U", frameW - 0.15, th * 0.8),
                    th * 0.8, "E-SEC-TEXT", HAlign.Center, VAlign.Middle);
        }

        // Mounted devices without a RackUnit are skipped above and named here instead.
        List<Device> unplaced = ctx.Job.InRack(rack).Where(d => d.RackUnit is null).ToList();
        if (unplaced.Count > 0)
            s.Text(fx, baseY - 0.2, "Not positioned: " + string.Join(", ", unplaced.Select(d => d.Tag)),
                0.08, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);
    }
}
