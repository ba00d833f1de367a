using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Headend.Core.Plans;
using static Headend.Core.Plans.CadEdit;

namespace Headend.Integrations.Drawings;

/// Visio files whose drawing part is XML. A .vsdx is a zip of little XML parts; each page's
/// shapes, together with their masters and styles, are in Visio's own coordinate space (inches,
/// up as positive). This walks a page's shapes into CAD entities on the grid: outlines, fills,
/// arrowheads and text, with embedded bitmaps and metafiles brought along as the pictures that
/// were on the page.
public static class VisioReader
{
    private static readonly XNamespace V = "http://schemas.microsoft.com/office/visio/2012/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// What we can read.
    public static bool IsVisioFile(string path) =>
        path.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".vssx", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".vsdm", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".vstx", StringComparison.OrdinalIgnoreCase);

    /// The old binary formats, which this reader can't open.
    public static bool IsOldVisioFile(string path) =>
        path.EndsWith(".vsd", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".vss", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".vst", StringComparison.OrdinalIgnoreCase);

    /// The pages in a .vsdx, in the order the designer put them in.
    public static List<Page> Pages(string path)
    {
        using var package = new Package(path);
        return package.PageList().Select(p => p.Info).ToList();
    }

    /// One page as something the target can import: the drawing's own pictures for its
    /// embedded images, background pages underneath the foreground ones, and vectors that
    /// keep their Visio line weights, patterns, fills and arrows.
    public static EmfReader.Result Read(string path, int pageIndex = 0)
    {
        using var package = new Package(path);
        var pages = package.PageList();
        if (pages.Count == 0) throw new InvalidDataException("That Visio file has no pages.");
        if (pageIndex < 0 || pageIndex >= pages.Count) throw new ArgumentOutOfRangeException(nameof(pageIndex), "There's no such page.");

        var page = pages[pageIndex];
        var walker = new Walker(package, page.Scale);
        if (page.BackgroundPart is { } bg)
        {
            walker.Part = pages.FirstOrDefault(p => p.Id == page.BackPageId) is { } back ? package.PartFor[back] : null;
            foreach (var s in bg) walker.Shape(s, Xform.Move(new Pt(0, 0)), 0, 0);
        }
        walker.Part = package.PartFor[page];
        foreach (var s in page.Shapes) walker.Shape(s, Xform.Move(new Pt(0, 0)), 0, 0);

        if (walker.Shapes.Count == 0)
            throw new InvalidDataException(walker.Pictures.Count == 0 && walker.Skipped > 0
                ? "That page only has things Headend can't draw (embedded objects)."
                : "That page is empty.");

        // Paper has pins and every cad feet coordinates; putting the jumble on the origin keeps
        // the selection boxes and the grid down near zero the same way it does for pasted EMF.
        var (bx, by, ex, ey) = DetailOps.Bounds(walker.Shapes);
        // The entities are moved so their bounding box starts at the origin; the width and height
        // returned are that box's size.
        DetailOps.Move(walker.Shapes, new Pt(-bx, -by));
        return new EmfReader.Result(walker.Shapes, ex - bx, ey - by, walker.Pictures, walker.Skipped);
    }

    /// One page as the file describes it. <c>Index</c> is this importer's own numbering of
    /// the drawable pages, background pages after the foreground ones (the order the tab
    /// bar shows them and the order <see cref="Read"/> numbers them by), so an exhibit style
    /// pointed at page 1 still reads the foreground page once a background page has been
    /// dropped in front of it. Background means the page is sheet-wide: its shapes draw
    /// first, under every page that names it.
    public sealed record Page(int Index, string Name, double Width, double Height, bool IsBackground);

    /// <summary>
    /// Anything that isn't a finite number in the invariant culture gives null, so callers fall
    /// back to their own default instead of drawing NaN or infinity; "1,5" is rejected rather than
    /// read as 1.5.
    /// </summary>
    private static double? Num(string? v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Composes two affine transforms so the result applies inner first, then outer: the linear
    /// parts multiply as outer×inner and inner's translation is carried through outer before
    /// outer's own is added.
    /// </summary>
    private static Xform Then(Xform outer, Xform inner) => new(outer.A * inner.A + outer.B * inner.C, outer.A * inner.B + outer.B * inner.D, outer.C * inner.A + outer.D * inner.C, outer.C * inner.B + outer.D * inner.D, outer.A * inner.Tx + outer.B * inner.Ty + outer.Tx, outer.C * inner.Tx + outer.D * inner.Ty + outer.Ty);

    #region The file

    /// One page as the drawing has it: its own shape tree, and the background page hanging under it.
    private sealed class PageData
    {
        public required Page Info { get; init; }
        public required List<XElement> Shapes { get; init; }
        public List<XElement>? BackgroundPart { get; set; }
        public string? BackPageId { get; init; }
        public string Id { get; init; } = "";
        public double Scale { get; init; } = 1;
    }

    /// A .vsdx is a zip of XML parts, and the page tree refers to its shapes and its pictures
    /// through relationship ids — nothing in the page draws itself, it's all there by reference.
    private sealed class Package : IDisposable
    {
        private readonly ZipArchive _zip;
        public readonly Dictionary<string, XElement> Masters = new();
        public readonly Dictionary<string, XElement> Styles = new();
        public readonly Dictionary<string, string> MasterNames = new();
        private readonly Dictionary<string, Dictionary<string, string>> _rels = new();
        public readonly Dictionary<PageData, string> PartFor = new();

        public Package(string path)
        {
            // ZipFile throws InvalidDataException when the file isn't a zip, which includes the
            // old binary .vsd files; that error is replaced with a message the user can act on.
            try { _zip = ZipFile.OpenRead(path); }
            catch (InvalidDataException) { throw new InvalidDataException("That isn't a Visio file Headend can read. Open it in Visio and save it as a .vsdx drawing."); }
            // The archive is disposed here because a constructor that throws never reaches
            // Dispose.
            if (_zip.GetEntry("visio/document.xml") is null) { _zip.Dispose(); throw new InvalidDataException("That isn't a Visio drawing (.vsdx)."); }

            var doc = Xml("visio/document.xml")!;
            // Stylesheets are stored by ID; a later sheet with the same ID replaces an earlier
            // one.
            foreach (var s in doc.Descendants(V + "StyleSheet")) Styles[(string?)s.Attribute("ID") ?? ""] = s;
            var masters = Xml("visio/masters/masters.xml");
            if (masters is { })
            {
                var masterRels = Rels("visio/masters/masters.xml");
                foreach (var m in masters.Elements(V + "Master"))
                {
                    var id = (string?)m.Attribute("ID") ?? "";
                    MasterNames[id] = (string?)m.Attribute("NameU") ?? (string?)m.Attribute("Name") ?? "Master " + id;
                    var rel = (string?)m.Element(V + "Rel")?.Attribute(R + "id");
                    if (rel is not null && masterRels.TryGetValue(rel, out var target))
                        if (Xml(Combine("visio/masters", target)) is { } part)
                            if (part.Element(V + "Shapes") is { } shapes) Masters[id] = shapes;
                }
            }
        }

        public void Dispose() => _zip.Dispose();

        public XElement? Xml(string name)
        {
            var e = _zip.GetEntry(name);
            if (e is null) return null;
            using var stream = e.Open();
            return XDocument.Load(stream).Root;
        }

        public byte[]? Bytes(string name)
        {
            var e = _zip.GetEntry(name);
            if (e is null) return null;
            using var stream = e.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        public Dictionary<string, string> Rels(string part)
        {
            // Relationship maps are cached per part, so repeated picture lookups don't parse the
            // same .rels file again.
            if (_rels.TryGetValue(part, out var cached)) return cached;
            // Relationship files sit in a _rels folder next to their part, named after the part
            // with .rels added.
            var dir = Path.GetDirectoryName(part)!.Replace('\\', '/');
            var file = Path.GetFileName(part);
            var map = new Dictionary<string, string>();
            var rels = Xml(dir + "/_rels/" + file + ".rels");
            if (rels is { })
                foreach (var r in rels.Elements(PR + "Relationship"))
                    map[(string?)r.Attribute("Id") ?? ""] = (string?)r.Attribute("Target") ?? "";
            return _rels[part] = map;
        }

        public static string Combine(string dir, string target)
        {
            var parts = new List<string>(dir.Split('/'));
            foreach (var p in target.Split('/'))
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (p != ".") parts.Add(p);
            // A target starting with "/" leaves an empty first segment, which the TrimStart
            // removes.
            return string.Join('/', parts).TrimStart('/');
        }

        public List<PageData> PageList()
        {
            // Pages are numbered in file order while they are read, then numbered again below once
            // background pages have been moved to the end.
            var list = new List<PageData>();
            var pages = Xml("visio/pages/pages.xml");
            if (pages is { })
            {
                var pageRels = Rels("visio/pages/pages.xml");
                var byId = new Dictionary<string, PageData>();
                foreach (var p in pages.Elements(V + "Page"))
                {
                    var rel = (string?)p.Element(V + "Rel")?.Attribute(R + "id");
                    if (rel is null || !pageRels.TryGetValue(rel, out var target)) continue;
                    var part = Combine("visio/pages", target);
                    var body = Xml(part);
                    // Each page carries its own drawing scale and page size; unit-scaling every shape
                    // against the drawing scale puts each page in the same units the target works in.
                    var sheet = p.Element(V + "PageSheet");
                    double Cell(string n, double d) { var c = sheet?.Elements(V + "Cell").FirstOrDefault(id => (string?)id.Attribute("N") == n); return c is null || Num((string?)c.Attribute("V")) is not { } v ? d : v; }
                    var pageScale = Cell("PageScale", 1); var drawingScale = Cell("DrawingScale", 1);
                    var data = new PageData
                    {
                        Id = (string?)p.Attribute("ID") ?? "",
                        Info = new Page(list.Count, (string?)p.Attribute("NameU") ?? (string?)p.Attribute("Name") ?? $"Page {list.Count + 1}", Cell("PageWidth", 8.5) * pageScale / drawingScale, Cell("PageHeight", 11) * pageScale / drawingScale, (string?)p.Attribute("Background") == "1"),
                        Shapes = body?.Element(V + "Shapes")?.Elements(V + "Shape").ToList() ?? new List<XElement>(),
                        Scale = drawingScale > 0 ? pageScale / drawingScale : 1,
                        BackPageId = (string?)p.Attribute("BackPage")
                    };
                    PartFor[data] = part;
                    byId[data.Id] = data;
                    list.Add(data);
                }
                // Each page names the page its artwork sits on; the background page's shapes
                // are painted underneath the page's own every time.
                foreach (var d in list) if (d.BackPageId is { } backId && byId.TryGetValue(backId, out var back)) d.BackgroundPart = back.Shapes;
                // Background pages go after the foreground ones, so a style's "page 1" still
                // means the foreground page once a background page is there.
                var ordered = new List<PageData>();
                ordered.AddRange(list.Where(d => !d.Info.IsBackground));
                ordered.AddRange(list.Where(d => d.Info.IsBackground));
                list = ordered;
                // Each page is copied with its new index, because Info is init-only; the copy
                // takes over the old page's PartFor entry.
                for (var i = 0; i < list.Count; i++) list[i] = Renumber(list[i], i);
            }
            // When no page could be read, each master becomes a page of size 0 by 0, numbered in
            // the order of the Masters dictionary.
            if (list.Count == 0)
            {
                // No pages part (a stencil, or a drawing that got stripped), so the masters
                // stand in as pages in their own right — there's still something to place.
                int i = 0;
                foreach (var (id, shapes) in Masters)
                {
                    var data = new PageData
                    {
                        Id = "m" + id,
                        Info = new Page(i++, MasterNames.GetValueOrDefault(id, id), 0, 0, false),
                        Shapes = shapes.Elements(V + "Shape").ToList()
                    };
                    PartFor[data] = "visio/masters/" + id;
                    list.Add(data);
                }
            }
            return list;
        }

        private PageData Renumber(PageData d, int i)
        {
            var r = new PageData { Id = d.Id, Info = d.Info with { Index = i }, Shapes = d.Shapes, Scale = d.Scale, BackPageId = d.BackPageId, BackgroundPart = d.BackgroundPart };
            PartFor[r] = PartFor[d];
            return r;
        }
    }

    /// One shape (its own shape tree or a master's), with the things a Visio shape inherits
    /// either written on it or left to the master or to the styles it points at.
    private sealed class Sheet
    {
        private readonly Package _pkg;
        public Sheet(Package pkg, XElement own, XElement? master) { _pkg = pkg; Own = own; Master = master; }
        public XElement Own { get; }
        public XElement? Master { get; }

        public string? Raw(string name)
        {
            // A cell is looked up on the shape first, then on its master, then along the line,
            // fill and text style chains in that order.
            if (CellIn(Own, name) is { } own) return own;
            if (Master is { } m && CellIn(m, name) is { } fromMaster) return fromMaster;
            // Whatever wasn't written down is still there on the style that the shape names.
            foreach (var attr in new[] { "LineStyle", "FillStyle", "TextStyle" })
            {
                var id = (string?)Own.Attribute(attr) ?? (string?)Master?.Attribute(attr);
                // Follows the style's own parent of the same kind, at most 10 steps, so a loop of
                // styles that name each other still stops.
                for (var hop = 0; id is not null && hop < 10 && _pkg.Styles.TryGetValue(id, out var style); hop++)
                {
                    if (CellIn(style, name) is { } cell) return cell;
                    id = (string?)style.Attribute(attr);
                }
            }
            return null;
        }

        private List<XElement> StyleSections(string name)
        {
            // Text sections are looked up only through the text style.
            var attrs = name is "Character" or "Paragraph" or "Tabs" ? new[] { "TextStyle" } : new[] { "LineStyle", "FillStyle", "TextStyle" };
            foreach (var attr in attrs)
            {
                var id = (string?)Own.Attribute(attr) ?? (string?)Master?.Attribute(attr);
                for (var hop = 0; id is not null && hop < 10 && _pkg.Styles.TryGetValue(id, out var style); hop++)
                {
                    var found = style.Elements(V + "Section").Where(s => (string?)s.Attribute("N") == name).ToList();
                    if (found.Count > 0) return found;
                    id = (string?)style.Attribute(attr);
                }
            }
            return new List<XElement>();
        }

        private static string? CellIn(XElement e, string name) =>
            (string?)e.Elements(V + "Cell").FirstOrDefault(c => (string?)c.Attribute("N") == name)?.Attribute("V");

        public double Num(string name, double fallback = 0) => VisioReader.Num(Raw(name)) ?? fallback;

        /// One list of rows at a time: this shape's copy of a section wins over its master's copy.
        public List<(string Key, XElement? Own, XElement? Master)> Sections(string name)
        {
            var own = Own.Elements(V + "Section").Where(s => (string?)s.Attribute("N") == name).ToList();
            var master = Master?.Elements(V + "Section").Where(s => (string?)s.Attribute("N") == name).ToList() ?? new List<XElement>();
            // Style sections are used only when the master has none of that section; the shape's
            // own sections are always merged on top.
            if (master.Count == 0) master = StyleSections(name);
            var keys = own.Concat(master).Select(s => (string?)s.Attribute("IX") ?? "0").Distinct()
                .OrderBy(k => int.TryParse(k, out var n) ? n : 0).ToList();
            var list = new List<(string, XElement?, XElement?)>();
            foreach (var k in keys)
            {
                var ownRow = own.FirstOrDefault(s => ((string?)s.Attribute("IX") ?? "0") == k);
                // Rows the shape marks Del="1" are removed, even when the master still has them.
                if ((string?)ownRow?.Attribute("Del") == "1") continue;
                list.Add((k, ownRow, master.FirstOrDefault(s => ((string?)s.Attribute("IX") ?? "0") == k)));
            }
            return list;
        }

        public static string? SectionCell(XElement? own, XElement? master, string name)
        {
            var cell = own?.Elements(V + "Cell").FirstOrDefault(c => (string?)c.Attribute("N") == name);
            if (cell?.Attribute("V") is { } v) return (string)v;
            var m = master?.Elements(V + "Cell").FirstOrDefault(c => (string?)c.Attribute("N") == name);
            return m?.Attribute("V") is { } v2 ? (string)v2 : null;
        }

        public static List<Row> Rows(XElement? own, XElement? master)
        {
            var ownRows = own?.Elements(V + "Row").ToList() ?? new List<XElement>();
            var masterRows = master?.Elements(V + "Row").ToList() ?? new List<XElement>();
            var keys = ownRows.Concat(masterRows).Select(RowKey).Distinct()
                .OrderBy(k => int.TryParse(k, out var n) ? n : int.MaxValue).ToList();
            var rows = new List<Row>();
            foreach (var k in keys)
            {
                var ownRow = ownRows.FirstOrDefault(r => RowKey(r) == k);
                if ((string?)ownRow?.Attribute("Del") == "1") continue;
                var masterRow = masterRows.FirstOrDefault(r => RowKey(r) == k);
                var type = (string?)ownRow?.Attribute("T") ?? (string?)masterRow?.Attribute("T") ?? "";
                rows.Add(new Row(type, ownRow, masterRow));
            }
            return rows;
        }

        internal static string RowKey(XElement r) => (string?)r.Attribute("IX") ?? (string?)r.Attribute("N") ?? "";
    }

    private sealed record Row(string Type, XElement? Own, XElement? Master)
    {
        public string? Raw(string name) => Sheet.SectionCell(Own, Master, name);
        public double Num(string name, double fallback = 0) => VisioReader.Num(Raw(name)) ?? fallback;
    }

    #endregion

    #region Shapes

    private sealed class Walker
    {
        public readonly List<CadEntity> Shapes = new();
        public readonly Dictionary<string, byte[]> Pictures = new();

        /// The page's drawing scale, applied to the shapes at the top of the page.
        private double _pageScale;

        public Walker(Package pkg, double pageScale)
        {
            _pkg = pkg;
            _pageScale = pageScale;
        }
        public int Skipped;
        /// The part whose shapes are being walked, whose relationships the pictures name first.
        public string? Part;
        private readonly Package _pkg;

        /// m maps Visio coordinates (inches, up) to the grid: the composition of every
        /// group's and every shape's placement, with the flips and the parent's angle
        /// applied where the designer put them.
        public void Shape(XElement own, Xform m, int depth, double parentAngle, XElement? masterShape = null)
        {
            // Nesting deeper than 20 levels is cut off here so that a file whose groups refer back
            // to themselves can't recurse without end.
            if (depth > 20) return;
            var masterElement = masterShape;
            if (masterElement is null && (string?)own.Attribute("Master") is { } id && _pkg.Masters.TryGetValue(id, out var masterShapes))
            {
                var all = masterShapes.Elements(V + "Shape").ToList();
                masterElement = (string?)own.Attribute("MasterShape") is { } msid
                    ? masterShapes.Descendants(V + "Shape").FirstOrDefault(s => (string?)s.Attribute("ID") == msid)
                    : all.Count == 1 ? all[0] : all.FirstOrDefault();
            }
            var sheet = new Sheet(_pkg, own, masterElement);
            var type = (string?)own.Attribute("Type") ?? (string?)masterElement?.Attribute("Type") ?? "Shape";
            var width = sheet.Num("Width");
            var height = sheet.Num("Height");
            // Under a mirrored parent (one whose transform has a negative determinant) the shape's
            // own angle turns the other way on the page, so it is subtracted instead of added.
            var localAngle = parentAngle + (m.A * m.D - m.B * m.C < 0 ? -1 : 1) * sheet.Num("Angle");

            var place = Placement(sheet, width, height);
            var mine = Then(m, place);
            var world = Then(Xform.Scale(new Pt(0, 0), _pageScale), mine);
            // A top-level shape is placed by its own placement with the page scale applied. The m
            // passed in is the identity for every call at depth 0, so nothing is lost by leaving
            // it out.
            if (depth == 0) world = Then(Xform.Scale(new Pt(0, 0), _pageScale), place);
            // Children receive this transform, which already includes the page scale, so the scale
            // is applied once at the top of the tree and never again below it.
            var world0 = depth == 0 ? world : mine;

            if (type == "Foreign") Picture(sheet, own, world0, width, height);
            else Geometry(sheet, world0, width, height);

            if (type == "Group")
            {
                var children = own.Element(V + "Shapes")?.Elements(V + "Shape").ToList() ?? new List<XElement>();
                var kids = masterElement?.Element(V + "Shapes")?.Elements(V + "Shape").ToList() ?? new List<XElement>();
                // Master shapes that the group's own children already override by MasterShape id;
                // the loop below draws only the master's remaining children, so none is drawn
                // twice.
                var covered = children.Select(s => (string?)s.Attribute("MasterShape")).OfType<string>().ToHashSet();
                foreach (var c in children)
                    Shape(c, world0, depth + 1, localAngle,
                        (string?)c.Attribute("MasterShape") is { } msid ? kids.FirstOrDefault(s => (string?)s.Attribute("ID") == msid) ?? masterElement?.Descendants(V + "Shape").FirstOrDefault(s => (string?)s.Attribute("ID") == msid) : null);
                // What the master draws that the file doesn't paint over is the group's own art.
                foreach (var k in kids.Where(s => !covered.Contains((string?)s.Attribute("ID") ?? ""))) Shape(k, world0, depth + 1, localAngle, null);
            }

            Text(sheet, world0, width, height, localAngle);
        }

        /// Pin and angle: a shape is turned and flipped about its own local pin, which is
        /// then put on its pin in the space it lives in.
        private static Xform Placement(Sheet sh, double width, double height)
        {
            var pin = new Pt(sh.Num("PinX"), sh.Num("PinY"));
            // When the local pin isn't set, it defaults to the centre of the shape.
            var pivot = new Pt(sh.Num("LocPinX", width / 2), sh.Num("LocPinY", height / 2));
            var angle = sh.Num("Angle");
            var fx = sh.Num("FlipX") != 0 ? -1 : 1;
            var fy = sh.Num("FlipY") != 0 ? -1 : 1;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            var a = cos * fx;
            var b = -sin * fy;
            var c = sin * fx;
            var d = cos * fy;
            // The translation is chosen so that the local pin lands exactly on the pin once the
            // shape is rotated and flipped. With no rotation or flip, a pin at (5,5) and a local
            // pin at (1,1) give a move of (4,4).
            return new Xform(a, b, c, d, pin.X - (a * pivot.X + b * pivot.Y), pin.Y - (c * pivot.X + d * pivot.Y));
        }

        /// The shape's own geometry: every section of it, in the order the document lists
        /// them, hidden ones out, and NoFill and NoLine switching off their half.
        private void Geometry(Sheet sh, Xform m, double width, double height)
        {
            // The stroke: pattern 0 is no line, and anything else is a line in the shape's
            // colour with its weight.
            var pattern = (int)sh.Num("LinePattern", 1);
            var stroke = Color(sh.Raw("LineColor")) ?? "#000000";
            // The line weight is multiplied and then divided by the same factor, so it stays in
            // page units and doesn't grow with the scale of the shape; the 1e-9 keeps a zero
            // factor from dividing by zero.
            var weight = sh.Num("LineWeight", 0.01) * Math.Abs(m.Factor) / Math.Max(1e-9, Math.Abs(m.Factor));
            var brush = (int)sh.Num("FillPattern", 1);
            var fill = Color(sh.Raw("FillForegnd")) ?? "#FFFFFF";
            // A line or a fill at full transparency is left out: the page shows through it.
            var lineVisible = sh.Num("LineColorTrans") < 0.99;
            var fillVisible = sh.Num("FillForegndTrans") < 0.99;

            foreach (var (key, rowOwn, rowMaster) in sh.Sections("Geometry"))
            {
                if (Sheet.SectionCell(rowOwn, rowMaster, "NoShow") == "1") continue;
                var noFill = Sheet.SectionCell(rowOwn, rowMaster, "NoFill") == "1";
                var noLine = Sheet.SectionCell(rowOwn, rowMaster, "NoLine") == "1";
                foreach (var fig in Figures(Sheet.Rows(rowOwn, rowMaster), width, height))
                {
                    var pts = Clean(fig.Points.Select(m.Apply).ToList());
                    if (pts.Count < 2) continue;
                    // A figure also counts as closed when its first and last points meet, even if
                    // it wasn't explicitly closed; the duplicate last point is then removed so the
                    // ring doesn't repeat its start.
                    var closedOk = fig.Closed || (pts.Count > 2 && Pt.Distance(pts[0], pts[^1]) < 1e-6);
                    if (closedOk && pts.Count > 2 && Pt.Distance(pts[0], pts[^1]) < 1e-6) pts.RemoveAt(pts.Count - 1);

                    // A line unless it's switched off; a fill only on a closed figure with a
                    // brush that isn't plain white.
                    var drawLine = !noLine && pattern != 0 && lineVisible;
                    // Plain white isn't filled, so the default white fill never hides shapes lying
                    // underneath.
                    var drawFill = closedOk && pts.Count > 2 && !noFill && brush != 0 && fillVisible && fill != "#FFFFFF";
                    if (!drawLine && !drawFill) continue;
                    Shapes.Add(new CadEntity
                    {
                        Kind = pts.Count == 2 && !closedOk ? CadKind.Line : CadKind.Polyline,
                        Layer = "E-SEC-ANNO",
                        Points = pts,
                        Closed = closedOk && pts.Count > 2,
                        Color = drawLine ? (stroke == "#000000" ? "" : stroke) : fill,
                        LineWeight = drawLine ? Math.Max(0.005, Math.Round(weight, 4)) : 0.003,
                        LineType = drawLine ? Dash(pattern) : LineType.Continuous,
                        Filled = drawFill,
                        FillColor = drawFill ? fill : ""
                    });
                }
            }
            // Runs after the figures have been added, because the arrowheads attach to the last
            // open line in Shapes. With no line of its own, a shape can pick up a line drawn
            // earlier by another shape.
            Arrows(sh, m, pattern, stroke, weight);
        }

        /// The arrowheads, from the shape's line: a wedge at either end of the last open line drawn.
        private void Arrows(Sheet sh, Xform m, int linePattern, string color, double weight)
        {
            if (linePattern == 0) return;
            var begin = (int)sh.Num("BeginArrow");
            var end = (int)sh.Num("EndArrow");
            if (begin == 0 && end == 0) return;
            // Only the ends of the most recent unfilled entity get arrowheads; that entity may be
            // a ring.
            var last = Shapes.LastOrDefault(s => !s.Filled && s.Points.Count >= 2);
            if (last is null) return;
            void Head(Pt tip, Pt from, double size)
            {
                var dir = tip - from; var len = dir.Length; if (len < 1e-9) return;
                var u = dir * (1 / len); var n = new Pt(-u.Y, u.X);
                // The head is a filled triangle with its tip on the line's end; the base sits one
                // size back and is 0.7 of the size wide.
                Shapes.Add(new CadEntity { Kind = CadKind.Polyline, Layer = "E-SEC-ANNO", Closed = true, Filled = true, Points = new List<Pt> { tip, tip - u * size + n * (size * 0.35), tip - u * size - n * (size * 0.35) }, Color = color == "#000000" ? "" : color, FillColor = color, LineWeight = Math.Max(0.005, weight) });
            }
            // The default size of 2 gives a head 0.06 + 0.05 = 0.11 long.
            double Size(string cell) => 0.06 + 0.025 * sh.Num(cell, 2);
            // The direction comes from the point next to the end, so the head lies along the last
            // segment.
            if (end != 0) Head(last.Points[^1], last.Points[^2], Size("EndArrowSize"));
            if (begin != 0) Head(last.Points[0], last.Points[1], Size("BeginArrowSize"));
        }

        private static LineType Dash(int pattern) => pattern switch
        {
            1 => LineType.Continuous,
            3 or 10 or 16 => LineType.Dotted,
            4 or 5 or 6 or 11 or 12 => LineType.Center,
            7 or 8 => LineType.Dashed,
            _ => LineType.Dashed
        };

        /// The runs a geometry section's rows describe, with a MoveTo starting a new one.
        private sealed record Figure(List<Pt> Points, bool Closed);
        private static List<Figure> Figures(List<Row> rows, double w, double h)
        {
            var figs = new List<Figure>();
            List<Pt>? cur = null;
            var at = new Pt(0, 0);
            void Push(Pt p)
            {
                // Starting a new figure keeps the previous run only if it has at least two points;
                // a lone MoveTo draws nothing.
                if (cur is not null && cur.Count > 1) figs.Add(new Figure(cur, false));
                cur = new List<Pt> { p };
                at = p;
            }
            // A line with no figure open yet starts one from the current position.
            void Line(Pt p) { cur ??= new List<Pt> { at }; cur.Add(p); at = p; }
            void Lines(IEnumerable<Pt> ps) { foreach (var p in ps) Line(p); }

            foreach (var r in rows)
                switch (r.Type)
                {
                    case "MoveTo":
                        Push(new Pt(r.Num("X"), r.Num("Y"))); break;
                    case "RelMoveTo":
                        Push(new Pt(r.Num("X") * w, r.Num("Y") * h)); break;
                    case "LineTo":
                        Line(new Pt(r.Num("X"), r.Num("Y"))); break;
                    case "RelLineTo":
                        Line(new Pt(r.Num("X") * w, r.Num("Y") * h)); break;
                    case "ArcTo":
                        // A bow measured at the arc's midpoint: positive swings to one side of
                        // the chord, and zero is a straight line.
                        Lines(Bow(at, new Pt(r.Num("X"), r.Num("Y")), r.Num("A"))); break;
                    case "EllipticalArcTo":
                        Lines(EllipticalArc(at, new Pt(r.Num("X"), r.Num("Y")), new Pt(r.Num("A"), r.Num("B")), r.Num("C"), r.Num("D", 1))); break;
                    case "RelEllipticalArcTo":
                        Lines(EllipticalArc(at, new Pt(r.Num("X") * w, r.Num("Y") * h), new Pt(r.Num("A") * w, r.Num("B") * h), r.Num("C"), r.Num("D", 1))); break;
                    case "RelCubBezTo":
                        Lines(Bezier(at, new Pt(r.Num("A") * w, r.Num("B") * h), new Pt(r.Num("C") * w, r.Num("D") * h), new Pt(r.Num("X") * w, r.Num("Y") * h))); break;
                    case "RelQuadBezTo":
                        { var c = new Pt(r.Num("A") * w, r.Num("B") * h); var to = new Pt(r.Num("X") * w, r.Num("Y") * h); Lines(Bezier(at, at + (c - at) * (2.0 / 3), to + (c - to) * (2.0 / 3), to)); break; }
                    case "Ellipse":
                        {
                            var c = new Pt(r.Num("X"), r.Num("Y"));
                            var a = new Pt(r.Num("A"), r.Num("B")) - c; var b = new Pt(r.Num("C"), r.Num("D")) - c;
                            // The ellipse is drawn as 64 points around its centre, one every π/32.
                            // It closes the open run and becomes a closed figure of its own, so
                            // the next row starts a new run.
                            var ring = Enumerable.Range(0, 64).Select(i => { var t = i * Math.PI / 32; return c + a * Math.Cos(t) + b * Math.Sin(t); }).ToList();
                            if (cur is not null && cur.Count > 1) figs.Add(new Figure(cur, false));
                            figs.Add(new Figure(ring, true)); cur = null;
                            break;
                        }
                    case "PolylineTo":
                        // The intermediate points come from the formula, and the row's own X and Y
                        // are added as the last point.
                        Lines(PolylinePoints(r.Raw("A"), w, h)); Line(new Pt(r.Num("X"), r.Num("Y"))); break;
                    case "NURBSTo":
                        Lines(Nurbs(at, new Pt(r.Num("X"), r.Num("Y")), r.Num("A"), r.Num("B", 1), r.Num("C"), r.Num("D", 1), r.Raw("E"), w, h)); break;
                    case "SplineStart":
                        // Spline rows are drawn as straight lines through their points; no curve
                        // is fitted.
                        Line(new Pt(r.Num("X"), r.Num("Y"))); break;
                    case "SplineKnot":
                        Line(new Pt(r.Num("X"), r.Num("Y"))); break;
                }
            if (cur is not null && cur.Count > 1) figs.Add(new Figure(cur, false));
            return figs;
        }

        // An arc's bow is the signed distance of its midpoint from the chord.
        private static IEnumerable<Pt> Bow(Pt a, Pt b, double bow)
        {
            if (Math.Abs(bow) < 1e-9 || Pt.Distance(a, b) < 1e-9) return new[] { b };
            var mid = (a + b) * 0.5;
            // The chord's normal: rotate its direction a quarter turn.
            var len = (b - a).Length;
            var dir = b - a;
            // The chord direction turned a quarter turn clockwise and made unit length; a positive
            // bow puts the midpoint on that side. For a chord from (0,0) to (2,0) with bow 0.5,
            // the arc passes through (1,−0.5).
            var n = new Pt(dir.Y / len, -dir.X / len);
            var through = mid + n * bow;
            return ThroughThree(a, through, b);
        }

        // The circle through three points, walked from the first to the last: an arc either
        // way, and whichever way goes through the middle one is the one that was meant.
        private static IEnumerable<Pt> ThroughThree(Pt a, Pt m, Pt b)
        {
            static double Sq(Pt p) => p.X * p.X + p.Y * p.Y;
            var c = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
            // Three points in a line have no circle through them, so the arc becomes a straight
            // run to the end point.
            if (Math.Abs(c) < 1e-12) return new[] { b };
            var o = new Pt((Sq(a) * (m.Y - b.Y) + Sq(m) * (b.Y - a.Y) + Sq(b) * (a.Y - m.Y)) / c, (Sq(a) * (b.X - m.X) + Sq(m) * (a.X - b.X) + Sq(b) * (m.X - a.X)) / c);
            var r = Pt.Distance(a, o);
            double Norm(double t) { while (t < 0) t += 2 * Math.PI; while (t >= 2 * Math.PI) t -= 2 * Math.PI; return t; }
            var start = Math.Atan2(a.Y - o.Y, a.X - o.X);
            var mid = Math.Atan2(m.Y - o.Y, m.X - o.X);
            var end = Math.Atan2(b.Y - o.Y, b.X - o.X);
            var ccw = Norm(end - start);
            // Of the two ways round the circle from start to end, this keeps the one whose sweep
            // passes the middle point: if the middle point's angle is inside the counter-clockwise
            // sweep, that sweep is used, and otherwise the clockwise one (ccw − 2π).
            var sweep = Norm(mid - start) <= ccw ? ccw : ccw - 2 * Math.PI;
            // One step per 5° of sweep, clamped to between 2 and 144 steps; a half circle (π)
            // gives 36 steps.
            var n = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)), 2, 144);
            var list = new List<Pt>(n);
            // The start point is left out because the caller's running figure already ends on it;
            // the end point is added exactly afterwards, so rounding in cos and sin can't leave a
            // gap at the join.
            for (int i = 1; i < n; i++) { var t = start + sweep * i / n; list.Add(new Pt(o.X + r * Math.Cos(t), o.Y + r * Math.Sin(t))); }
            list.Add(b);
            return list;
        }

        // An elliptical arc from its points and angle: turn the major axis flat and squash it
        // by the ratio into a circle, walk that through the middle point, and carry the
        // points back.
        private static IEnumerable<Pt> EllipticalArc(Pt a, Pt b, Pt c, double angle, double ratio)
        {
            // A zero or negative ratio would divide by zero in U, so it is treated as a circle.
            if (ratio <= 0.000000001) ratio = 1;
            var cos = Math.Cos(-angle); var sin = Math.Sin(-angle);
            // Turns the ellipse so its major axis lies flat, then divides x by the ratio, which
            // makes the ellipse a circle; back() undoes both steps in reverse order.
            Pt U(Pt p) { var x = p.X * cos - p.Y * sin; var y = p.X * sin + p.Y * cos; return new Pt(x / ratio, y); }
            var circle = ThroughThree(U(a), U(c), U(b));
            var bs = Math.Sin(angle); var bc = Math.Cos(angle);
            Pt back(Pt p) { var x = p.X * ratio; var y = p.Y; return new Pt(x * bc - y * bs, x * bs + y * bc); }
            var pts = circle?.Select(back).ToList();
            // The last walked point is swapped for b itself, so the end is exact after the round
            // trip through the transform.
            return pts is { Count: > 0 } ? pts.Take(pts.Count - 1).Append(b) : new[] { b };
        }

        private static IEnumerable<Pt> Bezier(Pt p0, Pt p1, Pt p2, Pt p3)
        {
            const int steps = 16;
            for (int i = 1; i <= steps; i++)
            {
                var t = i / (double)steps; var u = 1 - t;
                yield return p0 * (u * u * u) + p1 * (3 * u * u * t) + p2 * (3 * u * t * t) + p3 * (t * t * t);
            }
        }

        /// A row's polyline from its POLYLINE formula: the first two arguments pick the
        /// coordinate space (0 for shape-relative) and the rest come in pairs.
        private static IEnumerable<Pt> PolylinePoints(string? formula, double w, double h)
        {
            var args = Args(formula, "POLYLINE");
            if (args.Count < 2) yield break;
            // An argument of 0 means shape-relative, so that coordinate is multiplied by the
            // shape's width (for x) or height (for y); any other value means the number is used as
            // it stands.
            var xRel = args[0] == 0;
            var yRel = args[1] == 0;
            for (int i = 2; i + 1 < args.Count; i += 2)
                yield return new Pt(xRel ? args[i] * w : args[i], yRel ? args[i + 1] * h : args[i + 1]);
        }

        // NURBS(last knot, degree, x space, y space, then x, y, knot, weight per control point);
        // the row's A and B are the end's knot and weight, C and D the start's.
        private static IEnumerable<Pt> Nurbs(Pt start, Pt end, double lastKnot, double lastWeight, double firstKnot, double firstWeight, string? formula, double w, double h)
        {
            var args = Args(formula, "NURBS");
            if (args.Count < 4) return new[] { end };
            var degree = Math.Max(1, (int)args[1]);
            var xRel = args[2] == 0;
            var yRel = args[3] == 0;
            var ctrl = new List<Pt> { start };
            var kv = new List<double> { firstKnot };
            var wts = new List<double> { firstWeight };
            for (int i = 4; i + 3 < args.Count; i += 4)
            {
                ctrl.Add(new Pt(xRel ? args[i] * w : args[i], yRel ? args[i + 1] * h : args[i + 1]));
                kv.Add(args[i + 2]); wts.Add(args[i + 3]);
            }
            ctrl.Add(end); kv.Add(lastKnot); wts.Add(lastWeight);
            kv.Add(args[0]); // the shape's own last knot, where the last segment stops
            // A clamped knot vector, with one knot to spare the way these files write theirs.
            var knots = Enumerable.Repeat(kv[0], degree).Concat(kv).ToList();
            while (knots.Count < ctrl.Count + degree + 1) knots.Add(knots[^1]);
            var n = ctrl.Count;
            // A curve with no more control points than its degree has nothing to blend, so the
            // control polygon is drawn instead. The start point is skipped because the figure
            // already ends on it.
            if (degree >= n) return ctrl.Skip(1);
            var t0 = knots[degree]; var t1 = knots[n];
            // An empty or reversed parameter range can't be walked, so the control polygon is
            // drawn instead.
            if (!(t1 > t0)) return ctrl.Skip(1);
            // Eight samples per control point, clamped to between 16 and 200.
            var steps = Math.Clamp(n * 8, 16, 200);
            var list = new List<Pt>(steps);
            for (int i = 1; i <= steps; i++)
            {
                var t = t0 + (t1 - t0) * i / steps;
                // The last sample is pinned to the row's end point so the next row starts where
                // this one stops.
                list.Add(i == steps ? end : DeBoor(degree, knots, ctrl, wts, t));
            }
            return list;
        }

        /// A NURBS point by de Boor's algorithm: the knot span t falls in, then p blends.
        private static Pt DeBoor(int p, List<double> kv, List<Pt> ctrl, List<double> wts, double t)
        {
            var n = ctrl.Count;
            var k = p;
            while (k < n - 1 && t >= kv[k + 1]) k++;
            var px = new double[p + 1]; var py = new double[p + 1]; var pw = new double[p + 1];
            for (int j = 0; j <= p; j++)
            {
                // Indices are clamped so that short or uneven knot and control lists can't run out
                // of range. A weight of zero or less is treated as 1.
                var idx = Math.Clamp(j + k - p, 0, n - 1);
                var wt = wts[idx] <= 0 ? 1 : wts[idx];
                px[j] = ctrl[idx].X * wt; py[j] = ctrl[idx].Y * wt; pw[j] = wt;
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    var i = j + k - p;
                    // Knot indices are clamped as well; a zero-length span gives a blend of 0
                    // instead of dividing by zero.
                    var den = kv[Math.Min(i + p - r + 1, kv.Count - 1)] - kv[Math.Clamp(i, 0, kv.Count - 1)];
                    var a = den == 0 ? 0 : (t - kv[Math.Clamp(i, 0, kv.Count - 1)]) / den;
                    px[j] = (1 - a) * px[j - 1] + a * px[j]; py[j] = (1 - a) * py[j - 1] + a * py[j]; pw[j] = (1 - a) * pw[j - 1] + a * pw[j];
                }
            // The blended point is divided back by its blended weight, which is what makes the
            // curve rational.
            return pw[p] != 0 ? new Pt(px[p] / pw[p], py[p] / pw[p]) : new Pt(px[p], py[p]);
        }

        /// A formula's numeric arguments; anything that isn't a number counts as 0.
        private static List<double> Args(string? formula, string name)
        {
            var list = new List<double>();
            if (formula is null) return list;
            // Formulas may write the name in any case.
            var at = formula.IndexOf(name + "(", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return list;
            // Everything after the opening bracket is split on commas, with trailing brackets and
            // spaces removed first. A nested call or a comma inside an argument would move the
            // later arguments out of place.
            foreach (var part in formula[(at + name.Length + 1)..].TrimEnd(')', ' ').Split(','))
                list.Add(VisioReader.Num(part.Trim()) ?? 0);
            return list;
        }

        private static List<Pt> Clean(List<Pt> pts)
        {
            var list = new List<Pt>(pts.Count);
            foreach (var p in pts)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) continue;
                if (list.Count == 0 || Pt.Distance(list[^1], p) > 1e-5) list.Add(p);
            }
            return list;
        }

        #endregion

        #region Pictures

        /// An image the page paints as one of its own drawings, on its own rectangle (the
        /// drawing, read here, can be bigger than that rectangle — the rectangle wins).
        private void Picture(Sheet sh, XElement own, Xform m, double width, double height)
        {
            var rel = (string?)own.Element(V + "ForeignData")?.Element(V + "Rel")?.Attribute(R + "id")
                ?? (string?)sh.Master?.Element(V + "ForeignData")?.Element(V + "Rel")?.Attribute(R + "id");
            var type = (string?)own.Element(V + "ForeignData")?.Attribute("ForeignType") ?? "";
            byte[]? bytes = null;
            if (rel is not null && Part is not null && _pkg.Rels(Part).TryGetValue(rel, out var pageTarget)
                && _pkg.Bytes(Package.Combine(Path.GetDirectoryName(Part)!.Replace('\\', '/'), pageTarget)) is { } pageBytes)
                bytes = pageBytes;
            if (rel is not null && bytes is null)
                foreach (var dir in new[] { "visio/pages", "visio/masters" })
                {
                    foreach (var part in PartsIn(dir))
                        if (_pkg.Rels(part).TryGetValue(rel, out var target) && _pkg.Bytes(Package.Combine(dir, target)) is { } found) { bytes = found; break; }
                    if (bytes is not null) break;
                }
            // Only bitmaps and metafiles are brought in; any other foreign object, or one whose
            // bytes can't be found, is counted as skipped.
            if (bytes is null || (type != "Bitmap" && type != "EnhMetaFile" && type != "MetaFile")) { Skipped++; return; }
            if (type == "EnhMetaFile")
                try
                {
                    var emf = EmfReader.Read(bytes);
                    // The metafile is stretched to the shape's rectangle on each axis separately;
                    // an extent of zero is left at scale 1.
                    var scaleX = emf.Width > 0 ? width / emf.Width : 1;
                    var scaleY = emf.Height > 0 ? height / emf.Height : 1;
                    Xform fit = new(scaleX, 0, 0, scaleY, 0, 0);
                    var all = Then(m, fit);
                    foreach (var s in emf.Shapes)
                    {
                        s.Points = s.Points.Select(all.Apply).ToList();
                        // Text height is scaled by the square root of the area factor, which is
                        // the average scale for a transform that isn't uniform.
                        s.TextHeight *= Math.Sqrt(Math.Abs(all.A * all.D - all.B * all.C));
                        // A picture inside the drawing keeps its place among the shapes, keyed
                        // the same way as the rest of the page's pictures.
                        if (s.Kind == CadKind.Image && emf.Pictures.TryGetValue(s.Text, out var b)) { var key = "vsdx-" + Pictures.Count; Pictures[key] = b; s.Text = key; }
                        Shapes.Add(s);
                    }
                }
                catch (InvalidDataException) { Skipped++; }
            else
            {
                // Keys count up from the number of pictures already stored, so every key is unique
                // within this import.
                var key = "vsdx-" + Pictures.Count;
                Pictures[key] = bytes;
                Shapes.Add(new CadEntity { Kind = CadKind.Image, Layer = "E-SEC-ANNO", Points = new List<Pt> { m.Apply(new Pt(0, 0)), m.Apply(new Pt(width, height)) }, Text = key });
            }
        }

        /// The page or master parts of a package, by their numbered file names.
        private IEnumerable<string> PartsIn(string dir)
        {
            for (int i = 1; i < 500; i++)
            {
                var part = dir.EndsWith("pages") ? $"{dir}/page{i}.xml" : $"{dir}/master{i}.xml";
                // Numbers 1 to 3 are always tried, then the walk stops at the first missing
                // number. Each part is opened twice, and the 500 limit bounds the search.
                if (_pkg.Xml(part) is null && i > 3) yield break;
                if (_pkg.Xml(part) is not null) yield return part;
            }
        }

        #endregion

        #region Text

        private void Text(Sheet sh, Xform m, double width, double height, double shapeAngle)
        {
            var text = sh.Own.Element(V + "Text") ?? sh.Master?.Element(V + "Text");
            if (text is null || sh.Num("HideText") != 0) return;
            var str = PlainText(sh, text);
            if (str.Trim().Length == 0) return;

            // The text block has its own size and pins on the shape: its local pin sits on
            // the text pin.
            var txtW = sh.Num("TxtWidth", width);
            var txtH = sh.Num("TxtHeight", height);
            var location = new Pt(sh.Num("TxtPinX", width / 2), sh.Num("TxtPinY", height / 2));
            var pivot = new Pt(sh.Num("TxtLocPinX", txtW / 2), sh.Num("TxtLocPinY", txtH / 2));
            var angle = sh.Num("TxtAngle");
            // And the text block turns about that pin by its own angle.
            var ca = Math.Cos(angle); var sa = Math.Sin(angle);
            // Turns a point in text-block space about the text local pin by TxtAngle, then puts it
            // on the text pin in shape space.
            Pt Local(Pt p) => new(location.X + ca * (p.X - pivot.X) - sa * (p.Y - pivot.Y), location.Y + sa * (p.X - pivot.X) + ca * (p.Y - pivot.Y));
            // All lines are measured from the centre of the text block.
            var anchor = Local(new Pt(txtW / 2, txtH / 2));
            var cenCp = m.Apply(anchor);
            var isMirror = m.A * m.D - m.B * m.C < 0;
            var rot = shapeAngle + (isMirror ? -1 : 1) * angle;
            var factor = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));

            var block = sh.Sections("Character").FirstOrDefault();
            var rows = Sheet.Rows(block.Own, block.Master);
            var firstCp = (string?)text.Elements().FirstOrDefault(e => e.Name.LocalName == "cp")?.Attribute("IX") ?? "0";
            // Formatting comes from the Character row that the first cp marker names, falling back
            // to the first row; only that one run's size, style and colour are applied to the
            // whole text.
            var run = rows.FirstOrDefault(r => ((string?)r.Own?.Attribute("IX") ?? (string?)r.Master?.Attribute("IX")) == firstCp) ?? rows.FirstOrDefault();
            // With no size given, 0.1667 is used, which is one sixth of an inch.
            var size = run?.Num("Size") is > 0 and var s ? s : 0.1667;
            var style = (int)(run?.Num("Style") ?? 0);
            var ink = Color(run?.Raw("Color")) ?? "#000000";

            var para = sh.Sections("Paragraph").FirstOrDefault();
            var horz = (int)(Sheet.Rows(para.Own, para.Master).FirstOrDefault()?.Num("HorzAlign", 1) ?? 1);
            var vert = (int)sh.Num("VerticalAlign", 1);
            var left = sh.Num("LeftMargin", 0.0556);
            var right = sh.Num("RightMargin", 0.0556);
            var top = sh.Num("TopMargin", 0.0556);
            var bottom = sh.Num("BottomMargin", 0.0556);

            var lines = Wrap(str, size, txtW - left - right);
            var lineGap = size * 1.2;
            var blockH = lines.Count * lineGap;
            // Where the top of the first line sits relative to the block centre: 0 aligns to the
            // top margin, 2 to the bottom margin, and anything else centres the block.
            var firstY = vert switch { 0 => txtH / 2 - top, 2 => -txtH / 2 + bottom + blockH, _ => blockH / 2 };
            var originX = horz switch { 0 => -txtW / 2 + left, 2 => txtW / 2 - right, _ => 0 };
            var anchorType = horz switch { 0 => TextAnchor.BottomLeft, 2 => TextAnchor.BottomRight, _ => TextAnchor.BottomCenter };

            // The rotation in degrees, normalised into 0–360 and rounded to two places; −90°
            // becomes 270.
            var deg = Math.Round((rot * 180 / Math.PI % 360 + 360) % 360, 2);
            // Each line's baseline sits 0.8 of the text size below the line's top; its offset
            // from the block's centre is turned by the text's angle and scaled with the shape.
            var cr = Math.Cos(rot); var sr = Math.Sin(rot);
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                // Each line is placed 1.2 sizes below the one before it.
                var ly = firstY - lineGap * i - size * 0.8;
                var wrldPin = cenCp + new Pt(cr * originX - sr * ly, sr * originX + cr * ly) * factor;
                Shapes.Add(new CadEntity
                {
                    Kind = CadKind.Text, Layer = "E-SEC-ANNO",
                    Points = new List<Pt> { wrldPin },
                    Text = lines[i].TrimEnd(), TextHeight = Math.Round(size * factor / 1.38, 4),
                    Rotation = deg, Anchor = anchorType,
                    Bold = (style & 1) != 0,
                    Color = ink == "#000000" ? "" : ink
                });
            }
        }

        /// Fields and the plain runs between them, in order — the only other inline things a
        /// text element holds that aren't just the words.
        private static string PlainText(Sheet sh, XElement textEl)
        {
            var sb = new System.Text.StringBuilder();
            var field = sh.Sections("Field").FirstOrDefault();
            var fieldRows = Sheet.Rows(field.Own, field.Master);
            foreach (var node in textEl.Nodes())
                if (node is XText t) sb.Append(t.Value);
                else if (node is XElement e && e.Name.LocalName == "fld")
                {
                    var ix = (string?)e.Attribute("IX") ?? "0";
                    var row = fieldRows.FirstOrDefault(r => ((string?)r.Own?.Attribute("IX") ?? (string?)r.Master?.Attribute("IX")) == ix);
                    // A field shows the Value cell of its row, or the element's own text when
                    // there is no such row.
                    sb.Append(row?.Raw("Value") ?? e.Value);
                }
            // All kinds of line break become "\n", so Wrap splits paragraphs the same way whatever
            // the source used.
            return sb.ToString().Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2028', '\n').Replace('\u2029', '\n');
        }

        /// The author's words exactly, wrapped to the column when one is given.
        private static List<string> Wrap(string text, double size, double width)
        {
            var lines = new List<string>();
            // An average character is taken as 0.47 of the text size wide.
            var max = width > 0 ? Math.Max(4, (int)(width / (size * 0.47))) : int.MaxValue;
            // Trailing blank lines are dropped. Inside a paragraph, a single word longer than the
            // column is still kept on one line.
            foreach (var paragraph in text.TrimEnd('\n').Split('\n'))
            {
                if (paragraph.Length <= max) { lines.Add(paragraph); continue; }
                var current = new System.Text.StringBuilder();
                foreach (var word in paragraph.Split(' '))
                    if (current.Length > 0 && current.Length + 1 + word.Length > max) { lines.Add(current.ToString()); current.Clear(); current.Append(word); }
                    else { if (current.Length > 0) current.Append(' '); current.Append(word); }
                if (current.Length > 0) lines.Add(current.ToString());
            }
            return lines;
        }

        #endregion

        #region Colours

        private static readonly string[] Palette =
        {
            "#000000", "#FFFFFF", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FF00FF", "#00FFFF",
            "#800000", "#008000", "#000080", "#808000", "#800080", "#008080", "#C0C0C0", "#E6E6E6",
            "#CDCDCD", "#B3B3B3", "#9A9A9A", "#808080", "#666666", "#4D4D4D", "#333333", "#1A1A1A"
        };

        /// A colour cell is either a hex value or a palette index by number.
        private static string? Color(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim();
            // Only the full #RRGGBB form is accepted as hex. Short hex, formulas and numbers
            // outside the palette give null, so the caller's default applies.
            if (v.StartsWith('#') && v.Length == 7) return v.ToUpperInvariant();
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i >= 0 && i < Palette.Length ? Palette[i] : null;
        }

        #endregion
    }
}
