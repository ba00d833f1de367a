using System.Drawing;
using System.Drawing.Printing;
using Headend.Core.Drawing;
using Headend.Output;

namespace Headend.Desktop.Services;

/// <summary>
/// Windows-spooled printers through GDI. Paper sizes are the driver's
/// ("Letter", "A4 Extra"), not unit conversions. Each sheet is rendered to PNG
/// at the printer's own resolution and drawn to fill the page.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsPrinting
{
    /// <summary>
    /// Installed printer names in sorted order, so callers get a stable list; an empty list means
    /// none could be read.
    /// </summary>
    public static List<string> Printers()
    {
        // PrinterSettings can throw on machines with no spooler — treat that as "none".
        try { return [.. PrinterSettings.InstalledPrinters.Cast<string>().Order()]; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        { return []; }
    }

    /// <summary>
    /// Returns each paper size in inches, keeping the first entry per name; PaperSize reports
    /// hundredths of an inch, so 850 x 1100 becomes 8.5 x 11.
    /// </summary>
    public static List<(string Name, double W, double H)> PaperSizes(string printer)
    {
        try
        {
            PrinterSettings s = new() { PrinterName = printer };
            // Custom sizes come through as 0x0 or as duplicates.
            return [.. s.PaperSizes.Cast<PaperSize>()
                .Where(p => p.Width > 0 && p.Height > 0)
                .Select(p => (p.PaperName, W: p.Width / 100.0, H: p.Height / 100.0))
                .GroupBy(p => p.PaperName).Select(g => g.First())];
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception
                                   or InvalidPrinterException)
        { return []; }
    }

    /// <summary>
    /// Prints one page per sheet, in list order, on the named driver paper. A paper name the driver
    /// lacks leaves its default size in place.
    /// </summary>
    public static void Print(string printer, string paperName, IReadOnlyList<Sheet> sheets, PlotOptions o, int copies, string documentName)
    {
        using PrintDocument doc = new() { DocumentName = documentName };
        doc.PrinterSettings.PrinterName = printer;
        if (!doc.PrinterSettings.IsValid) throw new InvalidOperationException($"Printer \"{printer}\" isn't available.");
        // PrinterSettings.Copies is a short; the clamp keeps the cast in range and asks for at
        // least one copy.
        doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 99);

        if (Enumerable.FirstOrDefault(doc.PrinterSettings.PaperSizes.Cast<PaperSize>(), p => p.PaperName == paperName) is { } ps)
            doc.DefaultPageSettings.PaperSize = ps;
        // GDI's origin is the printable area, not the sheet. Zeroing the driver's own
        // margins here and drawing at (-hardMarginX, -hardMarginY) below is what puts
        // content at the printer's physical corner.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // One page per sheet, each with its own orientation.
        doc.DefaultPageSettings.Color = !o.BlackOnly;

        int pageIdx = 0;
        // pageIdx is shared with PrintPage, which advances it after each page, so this picks the
        // orientation of the page about to print. Square sheets print landscape.
        doc.QueryPageSettings += (_, e) => e.PageSettings.Landscape = sheets[pageIdx].Width >= sheets[pageIdx].Height;
        doc.PrintPage += (_, e) =>
        {
            Sheet s = sheets[pageIdx];
            Graphics g = e.Graphics!;
            // Display units are 1/100", the same as PageBounds and the hard margins,
            // so no mixing of units here.
            g.PageUnit = GraphicsUnit.Display;
            double pw = e.PageBounds.Width / 100.0, ph = e.PageBounds.Height / 100.0;
            // The margin is never smaller than the larger hard margin plus 0.05", so nothing is
            // drawn into the area the printer cannot reach. With hard margins of 25 and 18 and a
            // 0.25" option, m is 0.30".
            double m = Math.Max(o.Margin, Math.Max(e.PageSettings.HardMarginX, e.PageSettings.HardMarginY) / 100.0 + 0.05);
            // Margin is derived from the same hard margins the draw origin offset uses.
            PlotOptions po = o with { PaperWidth = pw, PaperHeight = ph, Margin = m };
            
            // The printer's reported resolution, or 300 when it reports none,
            // kept between 150 and 300 dpi.
            int dpi = Math.Clamp(e.PageSettings.PrinterResolution.X is > 0 ? e.PageSettings.PrinterResolution.X : 300, 150, 300);
            using MemoryStream ms = new(Plotter.RenderPng(s, po, dpi));
            using System.Drawing.Bitmap bmp = new(ms);
            // The image spans the whole page, shifted back by the hard margins so its corner lands
            // on the sheet's physical corner.
            g.DrawImage(bmp, new RectangleF(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY,
                                             (float)(pw * 100), (float)(ph * 100)));

            pageIdx++;
            // Stops once every sheet has been printed; an empty sheet list would fail on the first
            // page.
            e.HasMorePages = pageIdx < sheets.Count;
        };
        doc.Print();
    }
}
