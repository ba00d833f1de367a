namespace Headend.Core.Drawing;

/// <summary>
/// Layer is fixed at construction; styling stays optional and also feeds the sheet hash.
/// </summary>
public abstract record Shape(string Layer)
{
    /// <summary>Stroke color (AutoCAD index as text), null = default.</summary>
    public string? Color { get; init; }

    /// <summary>Dash lengths, null = solid.</summary>
    public double[]? Dash { get; init; }

    /// <summary>Filled interior color (AutoCAD index as text) — block shapes
    /// like the product drawings' cabinet/annotation masses.</summary>
    public string? FillColor { get; init; }
}
