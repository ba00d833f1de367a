namespace Headend.Core.Drawing;

/// <summary>Circle defined by center and radius.</summary>
public sealed record CircleShape(
    double X, double Y,
    double R,
    string Layer,
    double Weight) : Shape(Layer);
