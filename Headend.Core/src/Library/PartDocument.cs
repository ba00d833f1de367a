namespace Headend.Core.Library;

/// <summary>
/// A document, such as a datasheet, attached to a part. <see cref="StorageKey"/> names
/// where the file is stored.
/// </summary>
public sealed class PartDocument
{
    /// <summary>
    /// A fresh identifier is generated per instance unless one is assigned, for example when
    /// loading a stored record.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PartId { get; set; }
    public PartDocumentKind Kind { get; set; }
    public string FileName { get; set; } = "";
    public string StorageKey { get; set; } = "";
    /// <summary>
    /// Defaults to the moment the object is constructed, in UTC.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;
    public string AddedBy { get; set; } = "";
}
