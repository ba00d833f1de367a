using Headend.Core.Drawing;

namespace Headend.Core.Common;

/// <summary>
/// The organisation that owns the data. Standing alone for now — real multi-tenancy is
/// deliberately deferred, so the split is planted before data accumulates.
/// </summary>
public sealed class Company
{
    /// <summary>The well-known id the single default company goes in under.</summary>
    public static readonly Guid DefaultId = new("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// New companies default to the shared id unless they are given their own.
    /// </summary>
    public Guid Id { get; set; } = DefaultId;
    public string Name { get; set; } = "";
    public CompanyStandards Standards { get; set; } = new();
}
