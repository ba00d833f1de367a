using System;

namespace Headend.Core.Drawing;

/// <summary>Single-line text with placement and font.</summary>
public sealed record TextShape(
    double X, double Y,
    string Text,
    double Height,
    string Layer,
    HAlign H,
    VAlign V,
    bool Bold) : Shape(Layer)
{
    /// <summary>Rotation angle.</summary>
    public double Rotation { get; init; }
}
