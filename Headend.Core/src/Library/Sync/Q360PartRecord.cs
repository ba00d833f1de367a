namespace Headend.Core.Library.Sync;

/// <summary>
/// One row of the Q360 part export: a single catalog part as read from the
/// export file.
///
/// Pricing and the <c>Active</c> flag are not part of this record.
/// </summary>
public sealed record Q360PartRecord
{
    /// <summary>Q360 catalog code.</summary>
    public required string ItemCode { get; init; }

    /// <summary>Q360 item type, e.g. "Part Only".</summary>
    public string ItemType { get; init; } = "";

    /// <summary>Q360 PartNumber field, exactly as manufactured.</summary>
    public string RawPartNumber { get; init; } = "";

    /// <summary>
    /// Left untrimmed here; trimming happens only when projecting through ToInfo.
    /// </summary>
    public string Description { get; init; } = "";

    public string Manufacturer { get; init; } = "";

    /// <summary>Raw Q360 category string, e.g. "Door Hardware\Emergency Devices".</summary>
    public string Category { get; init; } = "";

    public string SubCategory { get; init; } = "";

    /// <summary>Whether Q360 marks the part inactive.</summary>
    public bool IsInactive { get; init; }

    /// <summary>
    /// Checked for discontinued wording along with RawPartNumber when building the info.
    /// </summary>
    public string Comment { get; init; } = "";

    public string Notes { get; init; } = "";

    /// <summary>Line number in the source file, kept for diagnostics.</summary>
    public int SourceLine { get; init; }

    /// <summary>
    /// Projects this record into the library's read-only Q360 identity cache.
    /// Pricing is deliberately absent.
    /// </summary>
    public Q360PartInfo ToInfo(DateTimeOffset seenAt) => new()
    {
        ItemCode = ItemCode.Trim(),
        ItemType = ItemType.Trim(),
        RawPartNumber = RawPartNumber.Trim(),
        Description = Description.Trim(),
        Manufacturer = Manufacturer.Trim(),
        Category = Category.Trim(),
        SubCategory = SubCategory.Trim(),
        IsInactive = IsInactive,
        IsDiscontinued = PartNumberCleaner.IsDiscontinuedText(RawPartNumber)
                      || PartNumberCleaner.IsDiscontinuedText(Comment),
        Comment = Comment.Trim(),
        Notes = Notes.Trim(),
        LastSeenAt = seenAt,
        MissingFromLastSync = false,
    };
}
