namespace Headend.Core.Library;

/// <summary>
/// Distinguishes a manufacturer cross-reference from an OEM one; Code holds the text in either
/// case.
/// </summary>
public enum PartAliasKind { ManufacturerCode, OemCode }

/// <summary>
/// A code by which a part is also known — a manufacturer or OEM cross-reference.
/// </summary>
public sealed class PartAlias
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Links the alias to its owning Part by that part's identifier.
    /// </summary>
    public Guid PartId { get; set; }
    public PartAliasKind Kind { get; set; }
    public string Code { get; set; } = "";
}
