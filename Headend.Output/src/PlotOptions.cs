namespace Headend.Output;

/// <summary>
/// Paper sizes and Margin are in inches; orientation of the paper is ignored, Layout chooses it.
/// </summary>
public sealed record PlotOptions(double PaperWidth, double PaperHeight, PlotFit Fit = PlotFit.FitToPaper,
                                 bool BlackOnly = true, bool ReducedNote = true, double Margin = 0.2);

/// <summary>Styles and paper the engineering crowd still hands to a plotter.</summary>
public static class PaperSizes
{
    /// <summary>Name, width, height (inches).</summary>
    public static readonly (string Name, double Width, double Height)[] All =
    [
        ("Letter 8.5 × 11", 11, 8.5),
        ("Tabloid 11 × 17", 17, 11),
        ("ARCH C 18 × 24", 24, 18),
        ("ANSI D 22 × 34", 34, 22),
        ("ARCH D 24 × 36", 36, 24),
        ("ARCH E1 30 × 42", 42, 30),
        ("ARCH E 36 × 48", 48, 36),
    ];
}
