/*
 * Draws the CCTV riser sheets for each closet that has standalone camera, intercom-station or
 * network devices. Each page shows a switch and patch panel on the left, feeding a trunk that
 * branches into columns of device boxes. Each box gives the device's model, IP, subnet, gateway
 * and room path. Devices fill each column up to a row limit that depends on page height, then the
 * next column; leftovers go onto further pages, and each page ends with the shared wire legend.
 */
using Headend.Core.Jobs;

namespace Headend.Core.Drawing.Sheets;

/// <summary>
/// T-03.0 — Video / network riser: the camera network and switch tree, address per device.
/// </summary>
public static class VideoRiserSheet
{
    private const double BoxW = 2.9, BoxH = 1.05;

    public static IEnumerable<Sheet> Build(SheetContext ctx)
    {
        var job = ctx.Job;
        foreach (var closet in job.Closets)
        {
            // The `or` pattern applies only to TypeKey, so a device must be in this closet and be
            // one of the three types.
            var devices = job.StandaloneDevices.Where(d => d.ClosetId == closet.Id
                && d.TypeKey is "camera" or "intercom-station" or "network")
                .OrderBy(d => d.SortOrder).ToList();
            if (devices.Count == 0) continue;

            var page = 0;
            for (var i = 0; i < devices.Count;)
            {
                // page increments on every pass; only pages after the first get a "(n)" suffix.
                var title = closet.Label + " CCTV Riser" + (++page > 1 ? $" ({page})" : "");
                var s = ctx.NewSheet($"riser-cctv:{closet.Id}:{page}", title, SheetKind.VideoRiser);
                s.SourceIds.Add(closet.Id);

                var (left, bottom, width, height) = s.Content;
                var top = bottom + height;

                // Switch + patch panel column
                var switchX = left + 0.10;
                s.Rect(switchX, top - 0.8, 2.4, 0.45, "E-SEC-EQPM", 0.015);
                s.Text(switchX + 1.2, top - 0.575, closet.Label + " Network Switch", 0.095, "E-SEC-TEXT", HAlign.Center, VAlign.Middle, bold: true);
                s.Rect(switchX, top - 1.6, 2.4, 0.45, "E-SEC-EQPM", 0.015);
                s.Text(switchX + 1.2, top - 1.375, "Patch Panel", 0.095, "E-SEC-TEXT", HAlign.Center, VAlign.Middle);
                s.Line(switchX + 1.2, top - 1.15, switchX + 1.2, top - 0.8, "E-SEC-WIRE", 0.01);
                s.Text(switchX + 1.25, top - 1.00, "Patch Cable", 0.07, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);

                // Camera columns
                const double colW = BoxW + 0.25;
                var cameraLeft = switchX + 3.2;
                var colRoom = (left + width) - cameraLeft;
                // This is a column count, computed from the room right of the switch. For example,
                // 9.0 / 3.15 truncates to 2 columns.
                var perColumn = Math.Max(1, (int)(colRoom / colW));
                // The row limit keeps 2.0 of height in reserve with a 1.20 row pitch. A height of
                // 8.0 gives (8.0 - 2.0) / 1.20 = 5 rows.
                var maxPerColumn = Math.Max(1, (int)((height - 2.0) / (BoxH + 0.15)));
                var trunkY = top - 0.2;
                var cable = job.Job.Settings.NetworkCable;

                // The patch panel's right edge at mid height feeds a vertical riser at switchX +
                // 2.75 up to the trunk line.
                s.Line(switchX + 2.4, top - 1.375, switchX + 2.75, top - 1.375, "E-SEC-WIRE", 0.01);
                s.Line(switchX + 2.75, top - 1.375, switchX + 2.75, trunkY, "E-SEC-WIRE", 0.01);
                s.Text(switchX + 2.8, top - 1.30, ctx.CableLabel(cable), 0.08, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);

                var placed = 0;
                for (var c = 0; c < perColumn && i < devices.Count; c++)
                {
                    var cx = cameraLeft + c * colW;
                    var trunkX = cx - 0.12;
                    // Branches step down 0.04 per column, so each column's horizontal stays
                    // distinct.
                    s.Line(switchX + 2.75, trunkY - c * 0.04, trunkX, trunkY - c * 0.04, "E-SEC-WIRE", 0.01);
                    var colY = trunkY;
                    for (var r = 0; r < maxPerColumn && i < devices.Count; r++)
                    {
                        var d = devices[i];
                        // Rows step down from top-0.4 by BoxH + 0.15 (1.20), independent of the
                        // trunk.
                        var cy = top - 0.4 - r * (BoxH + 0.15);

                        s.Rect(cx, cy - BoxH, BoxW, BoxH, "E-SEC-DEVC", 0.012);
                        // With a description the heading is "type – description"; without one it
                        // is the type label followed by the tag.
                        var label = d.Description.Length > 0 ? d.Type.Label + " – " + d.Description : d.Type.Label + " " + d.Tag;
                        s.Text(cx + BoxW / 2, cy - 0.16, TitleBlock.Fit(label, BoxW - 0.10, 0.09),
                            0.09, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom, bold: true);
                        s.Text(cx + 0.06, cy - 0.32, TitleBlock.Fit("Model - " + ctx.PartText(d), BoxW - 0.12, 0.085), 0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);
                        s.Text(cx + 0.06, cy - 0.46, "IP   " + d.IpAddress, 0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);
                        s.Text(cx + 0.06, cy - 0.60, "SUB  " + d.Subnet, 0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);
                        s.Text(cx + 0.06, cy - 0.74, "GATE " + d.Gateway, 0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);
                        // The footer shows the room path, or the tag when the path is empty.
                        s.Text(cx + BoxW / 2, cy - BoxH + 0.08, TitleBlock.Fit(job.PathOf(d.RoomId) is { Length: > 0 } p ? p : d.Tag, BoxW - 0.10, 0.075), 0.075, "E-SEC-TEXT", HAlign.Center, VAlign.Bottom);

                        var drop = cy - 0.16;
                        s.Line(trunkX, drop, cx, drop, "E-SEC-WIRE", 0.01);
                        // colY tracks the last drop, so the column's vertical cable ends there.
                        colY = drop;
                        s.SourceIds.Add(d.Id);
                        i++; placed++;
                    }
                    s.Line(trunkX, trunkY - c * 0.04, trunkX, colY, "E-SEC-WIRE", 0.01);
                }

                // The legend width of 2.6 matches the access riser's legendW, so both sheets
                // reserve the same corner.
                AccessRiserSheet.WireLegend(ctx, s, left + width - 2.6, bottom, 2.6);
                yield return s;
                if (placed == 0) break;   // column layout can't fit one device — don't loop forever
            }
        }
    }
}
