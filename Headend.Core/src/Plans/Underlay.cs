/*
 * Holds the placement and scale of a plan's background, either a raster image or CAD geometry, and
 * derives its extents in feet.
 */
namespace Headend.Core.Plans;

/// <summary>The background image or CAD geometry a plan is drawn over.</summary>
public sealed class Underlay
{
    public const string Cad = "cad";

    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public bool Calibrated { get; set; }

    /// <summary>
    /// The image size in feet is pixels times FeetPerPixel; for example, 2000 px at 0.01 gives 20
    /// feet.
    /// </summary>
    public double WidthFeet => PixelWidth * FeetPerPixel;
    public double HeightFeet => PixelHeight * FeetPerPixel;
    /// <summary>
    /// This is an exact, case-sensitive match on "cad". Any other Kind, including the empty
    /// default, is treated as an image.
    /// </summary>
    public bool IsCad => Kind == Cad;

    // Extents of CAD geometry, in underlay units.
    public double CadX0 { get; set; }
    public double CadY0 { get; set; }
    public double CadX1 { get; set; }
    public double CadY1 { get; set; }

    /// <summary>
    /// For CAD, each extent is scaled by FeetPerPixel and then shifted by the offset; for example,
    /// CadX0 10 at 0.5 with OffsetX 2 gives X 7.
    /// </summary>
    public Pt Min => IsCad
        ? new Pt((CadX0 * FeetPerPixel) + OffsetX, (CadY0 * FeetPerPixel) + OffsetY)
        : new Pt(OffsetX, OffsetY);

    public Pt Max => IsCad
        ? new Pt((CadX1 * FeetPerPixel) + OffsetX, (CadY1 * FeetPerPixel) + OffsetY)
        : new Pt(OffsetX + WidthFeet, OffsetY + HeightFeet);

    public string FileKey { get; set; } = "";
    public string SourceFileName { get; set; } = "";
    public int PageNumber { get; set; } = 1;
    public double FeetPerPixel { get; set; } = 1;
    public double Opacity { get; set; } = 0.55;
    public bool Visible { get; set; } = true;
    public string Kind { get; set; } = "";
}
