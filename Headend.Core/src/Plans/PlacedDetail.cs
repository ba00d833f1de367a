/*
 * Records which detail template sits on a sheet, by id and revision, along with its name and
 * covers text.
 */
namespace Headend.Core.Plans;

/// <summary>A detail template placed on a sheet.</summary>
public sealed class PlacedDetail
{
    public Guid? TemplateId { get; set; }
    public int TemplateRevision { get; set; }
    public bool ShowCovers { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Covers { get; set; } = "";
}
