using Headend.Core.Common;

namespace Headend.Core.Plans;

/// <summary>
/// A reusable drawing detail (wood reinforcement, mounting block, door bottom…).
/// A detail keeps its own shapes with their width/height. PartIds let the
/// device assistant suggest it when the job uses one of those parts; DoorItems
/// (e.g. [closer, hold-open]) suggest it when some door carries every one of
/// those items. Clone() makes an independent copy.
/// </summary>
public sealed class DetailTemplate : Entity
{
    public const string ProductDrawings = "Product drawings";

    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<Guid> PartIds { get; set; } = [];
    public List<string> DoorItems { get; set; } = [];
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// Words matched against a lock on a door before it counts as that door's
    /// lock — "glass,storefront" so one lock device type could still pick
    /// the right lock detail. Empty for generic locks.
    /// </summary>
    public string LockWords { get; set; } = "";
    public List<CadEntity> Entities { get; set; } = [];
    public string Source { get; set; } = "";
    public string Category { get; set; } = "";
    public string ShapesFile { get; set; } = "";

    /// <summary>
    /// The comparison is exact and case-sensitive, so only this category string marks a product
    /// drawing.
    /// </summary>
    public bool IsProductDrawing => Category == ProductDrawings;
    public string KindText => IsProductDrawing ? "Product drawing" : "Wiring detail";

    /// <summary>
    /// MemberwiseClone shares the lists, so each list and every entity is copied again. Edits to
    /// the clone then leave this template untouched.
    /// </summary>
    public DetailTemplate Clone()
    {
        var t = (DetailTemplate)MemberwiseClone();
        t.PartIds = [.. PartIds];
        t.DoorItems = [.. DoorItems];
        t.Entities = [.. Entities.Select(e => e.Clone())];
        return t;
    }

    /// <summary>
    /// Width and Height are taken from the normalized shapes. Placement scaling relies on them, so
    /// set shapes through this method to keep them in step.
    /// </summary>
    public void SetShapes(IEnumerable<CadEntity> shapes)
    {
        var (list, w, h) = DetailOps.Normalize(shapes);
        Entities = list;
        Width = w;
        Height = h;
    }
}
