/*
 * Places reusable drawing details on plan sheets and measures, moves and scales their shapes.
 * Place clones a template's shapes with fresh ids and tags each with the placed detail's id in
 * Group, and ShapesOf, Remove and MoveToSheet find a detail's shapes only by that tag. Bounds
 * measures shape extents for Normalize, MoveToSheet, FreeSpot and Scale. Sheet lists are swapped
 * for new lists, while Move and Scale edit points in place.
 */
namespace Headend.Core.Plans;

public static class DetailOps
{
    public const double Gap = 0.5;          // 1/2" between details
    public const double TitleRoom = 0.35;   // keep off the title block

    // ---- shapes ------------------------------------------------------

    public static (List<CadEntity> Shapes, double W, double H) Normalize(IEnumerable<CadEntity> shapes)
    {
        // Clearing Group detaches the copies from any detail. Shapes spanning (2,3) to (5,7) end
        // up starting at the origin, with W=3 and H=4.
        var list = shapes.Select(s => { var c = s.Clone(); c.Id = Guid.NewGuid(); c.Group = null; return c; }).ToList();
        if (list.Count == 0) return (list, 0, 0);
        var (minX, minY, maxX, maxY) = Bounds(list);
        Move(list, new Pt(-minX, -minY));
        return (list, maxX - minX, maxY - minY);
    }

    public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(IEnumerable<CadEntity> shapes)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        void Add(Pt p) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }

        foreach (var s in shapes)
        {
            // A circle's first point is its centre and its second lies on the rim, and a symbol's
            // Size acts as its half-width around its first point.
            if (s.Kind == CadKind.Circle && s.Points.Count >= 2) { var r = Pt.Distance(s.Points[0], s.Points[1]); Add(s.Points[0] + new Pt(-r, -r)); Add(s.Points[0] + new Pt(r, r)); continue; }
            if (s.Kind == CadKind.Text && s.Points.Count >= 1) { foreach (var p in TextCorners(s)) Add(p); continue; }
            if (s.Kind == CadKind.Symbol && s.Points.Count >= 1) { Add(s.Points[0] + new Pt(-s.Size, -s.Size)); Add(s.Points[0] + new Pt(s.Size, s.Size)); continue; }
            foreach (var p in s.Points) Add(p);
        }
        // Empty input leaves minX at MaxValue, so all zeros are returned instead of inverted
        // extremes.
        return minX == double.MaxValue ? (0, 0, 0, 0) : (minX, minY, maxX, maxY);
    }

    // Real corners of a text label at its rotation, so bounds cover what the label covers.
    public static Pt[] TextCorners(CadEntity e)
    {
        // Width is estimated per character, and empty text counts as one character. Ten plain
        // characters at height 0.1 give 10 * 0.1 * 0.68 = 0.68.
        double w = Math.Max(1, e.Text.Length) * e.TextHeight * (e.Bold ? 0.74 : 0.68);
        double h = e.TextHeight;
        // The box rises from the baseline by one text height, and any anchor other than these two
        // keeps the left edge on the insertion point.
        double dx = e.Anchor == TextAnchor.BottomCenter ? -w / 2 : e.Anchor == TextAnchor.BottomRight ? -w : 0;
        double dy = 0;
        double a = e.Rotation * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        // Rotates each local offset about the insertion point, with Rotation taken in degrees.
        Pt p(double x, double y) => e.Points[0] + new Pt(x * cos - y * sin, x * sin + y * cos);
        return [p(dx, dy), p(dx + w, dy), p(dx + w, dy + h), p(dx, dy + h)];
    }

    public static void Move(IEnumerable<CadEntity> shapes, Pt delta)
    {
        foreach (var s in shapes)
            for (int i = 0; i < s.Points.Count; i++) s.Points[i] = s.Points[i] + delta;
    }

    // ---- placing -----------------------------------------------------

    public static PlacedDetail Place(Plan sheet, DetailTemplate t, Pt at, string covers = "")
    {
        var placed = new PlacedDetail
        {
            TemplateId = t.Id,
            Name = t.Name,
            TemplateRevision = t.Revision,
            Covers = covers,
        };
        // The Group tag is how ShapesOf and Remove find these shapes later, and at is added as an
        // offset, so template coordinates are relative to it.
        var shapes = t.Entities.Select(e => { var c = e.Clone(); c.Id = Guid.NewGuid(); c.Group = placed.Id; return c; }).ToList();
        Move(shapes, at);
        sheet.Details = [.. sheet.Details, placed];
        sheet.Entities = [.. sheet.Entities, .. shapes];
        return placed;
    }

    public static List<CadEntity> ShapesOf(Plan sheet, Guid detailId) =>
        sheet.Entities.Where(e => e.Group == detailId).ToList();

    public static void Remove(Plan sheet, Guid detailId)
    {
        sheet.Entities = sheet.Entities.Where(e => e.Group != detailId).ToList();
        sheet.Details = sheet.Details.Where(d => d.Id != detailId).ToList();
    }

    public static void MoveToSheet(Plan from, Plan to, Guid detailId, Pt at)
    {
        var placed = from.Details.FirstOrDefault(d => d.Id == detailId)
            ?? throw new KeyNotFoundException("That detail isn't on this sheet.");
        // The shapes are captured before Remove drops them, and these same objects, with their
        // ids, are moved and re-added.
        var shapes = ShapesOf(from, detailId);
        var (minX, minY, _, _) = Bounds(shapes);
        Remove(from, detailId);
        // Unlike Place, this puts the lower-left corner of the detail's bounds exactly on at.
        Move(shapes, at - new Pt(minX, minY));
        to.Details = [.. to.Details, placed];
        to.Entities = [.. to.Entities, .. shapes];
    }

    // Find a place on the sheet that doesn't bump into anything already there.
    public static Pt? FreeSpot(Plan sheet, double w, double h, double areaW, double areaH)
    {
        // Each existing detail's bounds are padded by 0.25 on every side, and the bottom is also
        // extended by TitleRoom.
        var others = sheet.Details.Select(d => ShapesOf(sheet, d.Id)).Where(s => s.Count > 0)
            .Select(s => { var (x0, y0, x1, y1) = Bounds(s); return (x0 - 0.25, y0 - 0.25 - TitleRoom, x1 + 0.25, y1 + 0.25); })
            .ToList();
        // An empty sheet gets the top-left spot, which is never lower than TitleRoom.
        if (others.Count == 0) return new Pt(0.25, Math.Max(TitleRoom, areaH - h - 0.25));
        // Scan the sheet on a coarse grid, top-left first.
        for (double y = areaH - h - 0.25; y >= TitleRoom; y -= 0.25)
            for (double x = 0.25; x + w <= areaW; x += 0.25)
            {
                // Check the box plus its Gap, and never bleed past the edge.
                double x0 = x - Gap / 2, x1 = x + w + Gap / 2, y0 = y - Gap / 2 - TitleRoom, y1 = y + h + Gap / 2;
                // A spot is accepted when its gap-padded box is apart from every padded box on at
                // least one axis, and touching edges count as apart.
                if (others.All(t => x1 <= t.Item1 || x0 >= t.Item3 || y1 <= t.Item2 || y0 >= t.Item4)) return new Pt(x, y);
            }
        return null;
    }

    public static void Scale(IEnumerable<CadEntity> shapes, double k)
    {
        var list = shapes.ToList();
        // Scaling works about the lower-left corner of the bounds, so that corner stays put. With
        // k=2 and that corner at (0,0), the point (1,1) goes to (2,2).
        var (minX, minY, _, _) = Bounds(list);
        var origin = new Pt(minX, minY);
        foreach (var s in list)
        {
            for (int i = 0; i < s.Points.Count; i++) s.Points[i] = origin + (s.Points[i] - origin) * k;
            s.TextHeight *= k;
            s.Size *= k;
            // Weights of zero or less are left unchanged, and positive weights never shrink below
            // 0.003.
            if (s.LineWeight > 0) s.LineWeight = Math.Max(0.003, s.LineWeight * k);
        }
    }
}
