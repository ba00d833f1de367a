namespace Headend.Core.Library;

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
