using Headend.Core.Common;

namespace Headend.Core.Library;

/// <summary>
/// Derived from Q360 data by Part.Lifecycle; Active is also the result when there is no such data.
/// Archived is another name for Inactive, Legacy for Discontinued.
/// </summary>
public enum PartLifecycle { Active, Inactive, Discontinued, Archived = Inactive, Legacy = Discontinued }

/// <summary>
/// A catalog part — one record for every part, manual or imported. Fields a part
/// doesn't need stay empty.
/// </summary>
public sealed class Part : Entity
{
    /// <summary>
    /// Manual or imported; both kinds share this one record shape.
    /// </summary>
    public PartSource Source { get; set; }

    public string Manufacturer { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string SubCategory { get; set; } = "";

    /// <summary>
    /// Lists start empty rather than null, so callers such as HasDataSheet can enumerate without a
    /// null check.
    /// </summary>
    public List<PartAlias> Aliases { get; set; } = new();
    public List<PartDocument> Documents { get; set; } = new();
    public PartEngineering Engineering { get; set; } = new();
    public string EngineeringNotes { get; set; } = "";

    /// <summary>Q360 catalogue data, when the part has any.</summary>
    public Q360PartInfo? Q360 { get; set; }

    /// <summary>
    /// True if any attached document is a datasheet; false when there are no documents.
    /// </summary>
    public bool HasDataSheet => Documents.Any(d => d.Kind == PartDocumentKind.DataSheet);

    /// <summary>The part's lifecycle status — active when there is no Q360 data.</summary>
    public PartLifecycle Lifecycle => Q360 is not { } q ? PartLifecycle.Active
        : q.IsInactive ? PartLifecycle.Inactive
        : q.IsDiscontinued ? PartLifecycle.Discontinued
        : PartLifecycle.Active;
}
