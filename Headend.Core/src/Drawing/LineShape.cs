namespace Headend.Core.Drawing;

/// <summary>Straight line segment.</summary>
public sealed record LineShape(
    double X1, double Y1,
    double X2, double Y2,
    string Layer,
    double Weight) : Shape(Layer);
