using System.Collections.Generic;

namespace Headend.Core.Drawing;

/// <summary>Polyline through a list of (x, y) points.</summary>
public sealed record PolylineShape(
    List<(double X, double Y)> Points,
    string Layer,
    double Weight,
    bool Closed) : Shape(Layer);
