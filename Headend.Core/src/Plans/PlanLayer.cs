/*
 * Describes one drawing layer by name, color, visibility and lock state. The constants are the
 * layer names that entities refer to.
 */
namespace Headend.Core.Plans;

/// <summary>A named drawing layer with its default color.</summary>
public sealed class PlanLayer
{
    public const string Devices = "E-SEC-DEVC";
    public const string Notes = "E-SEC-ANNO";
    public const string Pathways = "E-SEC-PATH";
    public const string Markup = "E-SEC-MARK";
    public const string Background = "X-BKGD";

    public bool Locked { get; set; }

    /// <summary>The standard layer set every new plan starts with.</summary>
    public static List<PlanLayer> Defaults() =>
    [
        new PlanLayer { Name = Devices, Color = "#1F5FA8" },
        new PlanLayer { Name = Pathways, Color = "#B42318" },
        new PlanLayer { Name = Notes, Color = "#000000" },
        new PlanLayer { Name = Markup, Color = "#D4380D" },
        new PlanLayer { Name = Background, Color = "#7A7A7A" },
    ];

    public string Name { get; set; } = "";
    public string Color { get; set; } = "#000000";
    public bool Visible { get; set; } = true;
}
