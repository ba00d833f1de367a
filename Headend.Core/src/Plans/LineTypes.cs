namespace Headend.Core.Plans;

/// <summary>Dash patterns and the fixed weight list.</summary>
public static class LineTypes
{
    /// <summary>Segment lengths this line type dashes with, or null for a solid run.</summary>
    public static double[]? Pattern(LineType t) => t switch
    {
        LineType.Dashed => [0.125, 0.0625],
        LineType.Hidden => [0.0625, 0.03125],
        LineType.Center => [0.25, 0.0625, 0.0625, 0.0625],
        LineType.Dotted => [0.01, 0.04],
        LineType.Phantom => [0.25, 0.0625, 0.0625, 0.0625, 0.0625, 0.0625],
        _ => null,
    };

    /// <summary>Weights for the entity strip. 0 means the owning layer's weight.</summary>
    public static readonly (double Feet, string Label)[] Weights =
    [
        (0, "By layer"), (0.005, "Fine"), (0.01, "Thin"), (0.016, "Medium"),
        (0.025, "Thick"), (0.035, "Heavy"), (0.05, "Extra heavy"),
    ];
}
