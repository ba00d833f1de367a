namespace Headend.Core.Library;

/// <summary>What a Q360 export could tell us about a part. All of it optional.</summary>
public sealed class Q360PartInfo
{
    public string ItemCode { get; set; } = "";

    /// <summary>
    /// Q360's own classification — "Accessories", "Specifications", "Equipment", "Services".
    /// </summary>
    public string ItemType { get; set; } = "";

    /// <summary>The Q360 SKU or legacy/old part number.</summary>
    public string RawPartNumber { get; set; } = "";

    public string Description { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Category { get; set; } = "";
    public string SubCategory { get; set; } = "";
    public string Comment { get; set; } = "";

    /// <summary>The item's Notes field.</summary>
    public string Notes { get; set; } = "";

    public bool IsInactive { get; set; }

    /// <summary>
    /// Set separately from IsInactive; the two flags are not derived from each other here.
    /// </summary>
    public bool IsDiscontinued { get; set; }

    public DateTimeOffset LastSeenAt { get; set; }
    public bool MissingFromLastSync { get; set; }

    /// <summary>
    /// Shallow copy is enough because every member is a string, bool or DateTimeOffset.
    /// </summary>
    public Q360PartInfo Clone() => (Q360PartInfo)MemberwiseClone();
}
