using System;

namespace Headend.Core.Drawing;

/// <summary>Single-line text with placement and font.</summary>
public sealed record TextShape(
    double X, double Y,
    string Text,
    double Height,
    string Layer,
    HAlign H = HAlign.Left,
    VAlign V = VAlign.Bottom,
    bool Bold = false) : Shape(Layer)
{
    /// <summary>Rotation angle.</summary>
    public double Rotation { get; init; }
}
