namespace Headend.Core.Plans;

/// <summary>One drawing sheet of a job: an underlay, layers, drawn entities and placed details.</summary>
public sealed class Plan : Headend.Core.Common.Entity
{
    public Guid JobId { get; set; }
    public Guid? LocationId { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Null when the sheet has no background.
    /// </summary>
    public Underlay? Underlay { get; set; }
    public PlanKind Kind { get; set; }
    public bool IsDetailSheet => Kind == PlanKind.Details;
    public string Name { get; set; } = "";
    /// <summary>
    /// Each new plan gets its own fresh default layer list.
    /// </summary>
    public List<PlanLayer> Layers { get; set; } = PlanLayer.Defaults();
    public List<CadEntity> Entities { get; set; } = new();
    /// <summary>
    /// Default of 96.
    /// </summary>
    public double PrintScale { get; set; } = 96;
    public List<PlacedDetail> Details { get; set; } = new();
}
