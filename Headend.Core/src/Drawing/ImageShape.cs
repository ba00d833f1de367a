namespace Headend.Core.Drawing;

/// <summary>A raster image (logo) placed into the drawing, referenced by file path.</summary>
/// <param name="X">Left edge of the box, drawing feet.</param>
/// <param name="Y">Bottom edge of the box, drawing feet.</param>
/// <param name="W">Box width, drawing feet.</param>
/// <param name="H">Box height, drawing feet.</param>
/// <param name="Path">Absolute path to the image file (e.g. a PNG).</param>
/// <param name="Opacity">Value in [0,1]; 1 fully opaque. Backends that cannot express opacity ignore it.</param>
/// <param name="Layer">Layer name (e.g. <c>Layers.Text</c>).</param>
public sealed record ImageShape(
    double X, double Y, double W, double H, string Path,
    double Opacity, string Layer) : Shape(Layer);
