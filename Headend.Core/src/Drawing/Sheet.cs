namespace Headend.Core.Drawing;

/// <summary>
/// One sheet of a drawing set: its key, number and title, its paper size in inches and the
/// shapes drawn on it, in drawing order. The y axis grows upward from the bottom edge.
/// </summary>
public sealed class Sheet
{
    /// <summary>Space kept clear inside the paper edge, and between the content and the title block.</summary>
    private const double Margin = 0.25;
    private const double Gap = 0.25;

    /// <summary>Stable identity of the sheet across builds ("cover", "rack:{closet}:1"...).</summary>
    public string Key { get; set; } = "";
    public string Number { get; set; } = "";
    public string Title { get; set; } = "";
    public SheetKind Kind { get; set; }

    /// <summary>Paper width and height, inches.</summary>
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>The scale shown in the title block; a sheet drawn to no scale keeps the default.</summary>
    public string ScaleText { get; set; } = "NOT TO SCALE";

    /// <summary>Signature of the content before the title block went on; see DrawingSet.Hash.</summary>
    public string ContentHash { get; set; } = "";

    /// <summary>Ids of the records drawn on this sheet, for telling who changed it.</summary>
    public HashSet<Guid> SourceIds { get; } = new();

    public List<Shape> Shapes { get; } = new();

    /// <summary>
    /// The drawing area (x, bottom, width, height): inside the border, left of the right-edge
    /// title block.
    /// </summary>
    public (double X, double Y, double W, double H) Content =>
        (Margin + Gap, Margin + Gap,
         Math.Max(0, Width - 2 * Margin - TitleBlock.Width - 2 * Gap),
         Math.Max(0, Height - 2 * Margin - 2 * Gap));

    /// <summary>
    /// About how wide a line of text prints, in inches, at <paramref name="height"/>: an average
    /// glyph of a sans face is a little over half its height wide, a bold one a little more.
    /// </summary>
    public static double TextWidth(string text, double height, bool bold = false) =>
        (text ?? "").Length * height * (bold ? 0.62 : 0.56);

    public void Line(double x1, double y1, double x2, double y2, string layer = "E-SEC-TABL", double weight = 0.01) =>
        Shapes.Add(new LineShape(x1, y1, x2, y2, layer, weight));

    public void Rect(double x, double y, double w, double h, string layer, double weight, bool fill = false) =>
        Shapes.Add(new RectShape(x, y, w, h, layer, weight, fill));

    public void Polyline(List<(double X, double Y)> points, string layer, double weight, bool closed) =>
        Shapes.Add(new PolylineShape(points, layer, weight, closed));

    public void Text(double x, double y, string text, double height, string layer = "E-SEC-TEXT",
        HAlign h = HAlign.Left, VAlign v = VAlign.Bottom, bool bold = false) =>
        Shapes.Add(new TextShape(x, y, text, height, layer, h, v, bold));

    public void Image(double x, double y, double w, double h, string path, double opacity = 1.0, string layer = "E-SEC-TTLB") =>
        Shapes.Add(new ImageShape(x, y, w, h, path, opacity, layer));
}
