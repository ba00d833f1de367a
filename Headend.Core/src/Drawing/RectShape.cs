namespace Headend.Core.Drawing;

/// <summary>Axis-aligned rectangle.</summary>
public sealed record RectShape(
    double X, double Y,
    double W, double H,
    string Layer,
    double Weight,
    bool Fill = false) : Shape(Layer);
