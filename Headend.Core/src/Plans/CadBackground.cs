using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;

namespace Headend.Core.Plans;

/// <summary>
/// The building's own drawings: the walls and doors and rooms the architect drew, kept in the shapes the
/// import reads them as, in the feet they were drawn in. The app puts the set down on the drawing at its
/// alignment, behind the plan.
/// </summary>
public sealed class CadBackground
{
    /// <summary>The file it is kept as: the shapes gzipped.</summary>
    public const string Extension = ".hecad";
    /// <summary>
    /// Written first and checked first on load, so a file that is not a background fails before any
    /// count is read.
    /// </summary>
    private const string Magic = "HECAD";
    /// <summary>
    /// Raise this when the layout changes; Load turns away any file with a higher number.
    /// </summary>
    private const int Version = 1;

    /// <summary>
    /// Keyed by path with case ignored, and paired with the file's write time so an edited file is
    /// read again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime at, CadBackground background)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public CadBackground(IReadOnlyList<CadEntity> shapes)
    {
        Shapes = shapes;
        Extents = Bounds(shapes);
    }

    ///<summary>The shapes as the drawing's own feet; never moved, so a model can always be fitted to them.</summary>
    public IReadOnlyList<CadEntity> Shapes { get; }
    /// <summary>The box every shape covers, in the drawing's own feet.</summary>
    public PlanOps.Box Extents { get; }

    // === The box the lines cover, for working out where the drawing goes.
    /// <summary>The box every line covers, for working out where the drawing goes.</summary>
    public static PlanOps.Box Bounds(IEnumerable<CadEntity> shapes)
    {
        var xa = double.MaxValue; var ya = double.MaxValue; var xb = double.MinValue; var yb = double.MinValue;
        foreach (var s in shapes)
        {
            var b = PlanOps.Reach(s);
            xa = Math.Min(xa, b.X0); ya = Math.Min(ya, b.Y0); xb = Math.Max(xb, b.X1); yb = Math.Max(yb, b.Y1);
        }
        // With no shapes the minimum stays above the maximum, so an empty drawing gets a zero box
        // rather than one that runs backwards.
        return xa > xb ? new PlanOps.Box(0, 0, 0, 0) : new PlanOps.Box(xa, ya, xb, yb);
    }

    // === The drawing as its shapes in feet, gzipped, a layer name kept once however many use it.
    /// <summary>The drawing as its shapes in feet: gzipped, a layer name kept once however many use it.</summary>
    public static byte[] Save(IReadOnlyList<CadEntity> shapes)
    {
        using var file = new MemoryStream();
        // The gzip stream has to be closed before ToArray, so its last block is written out;
        // leaveOpen keeps the memory stream usable after that.
        using (var gz = new GZipStream(file, CompressionLevel.SmallestSize, leaveOpen: true))
        using (var w = new BinaryWriter(gz, Encoding.UTF8))
        {
            // Each shape stores its layer as an index into this list; Load looks the index up in
            // the same order.
            var layers = shapes.Select(s => s.Layer).Distinct().ToList();
            var index = layers.Select((l, i) => (l, i)).ToDictionary(x => x.l, x => x.i);
            w.Write(Magic);
            w.Write(Version);
            w.Write(layers.Count);
            foreach (var l in layers) w.Write(l);
            w.Write(shapes.Count);
            foreach (var s in shapes)
            {
                w.Write((byte)s.Kind);
                w.Write(index[s.Layer]);
                w.Write(s.Closed);
                w.Write(s.Points.Count);
                foreach (var p in s.Points) { w.Write(p.X); w.Write(p.Y); }
                // Only text shapes carry text, height and rotation, and Load reads them only for
                // that kind, so the two must change together.
                if (s.Kind == CadKind.Text) { w.Write(s.Text); w.Write(s.TextHeight); w.Write(s.Rotation); }
            }
        }
        return file.ToArray();
    }

    /// <summary>
    /// Read a background back, checking the format it was saved in so a file from a newer release says what
    /// it is rather than reading as a stream of corrupt shapes.
    /// </summary>
    public static CadBackground Load(Stream stream)
    {
        using var gz = new GZipStream(stream, CompressionMode.Decompress);
        using var r = new BinaryReader(gz, Encoding.UTF8);
        if (r.ReadString() != Magic) throw new InvalidDataException("That isn't a Headend drawing background.");
        // Older versions are still accepted; only a higher number is refused.
        if (r.ReadInt32() > Version) throw new InvalidDataException("This background was made by a newer Headend. Update to see it.");
        var layers = new string[r.ReadInt32()];
        for (var i = 0; i < layers.Length; i++) layers[i] = r.ReadString();
        var count = r.ReadInt32();
        var shapes = new List<CadEntity>(count);
        for (var i = 0; i < count; i++)
        {
            // Kind, layer index and closed flag are read in the same order Save wrote them.
            var s = new CadEntity { Kind = (CadKind)r.ReadByte(), Layer = layers[r.ReadInt32()], Closed = r.ReadBoolean() };
            var n = r.ReadInt32();
            var pts = new List<Pt>(n);
            for (var j = 0; j < n; j++) pts.Add(new Pt(r.ReadDouble(), r.ReadDouble()));
            s.Points = pts;
            if (s.Kind == CadKind.Text)
            {
                s.Text = r.ReadString();
                s.TextHeight = r.ReadDouble();
                s.Rotation = r.ReadDouble();
            }
            shapes.Add(s);
        }
        return new CadBackground(shapes);
    }

    // === Read and cache the drawing beside a job.
    /// <summary>
    /// Read a background beside a job, cached against the file's own last-write time so the picture does not
    /// reparse the drawing every frame it is on screen. A file that cannot be read or is not a background
    /// reads as no drawing.
    /// </summary>
    public static CadBackground? LoadFile(string? path)
    {
        if (path is null || !File.Exists(path)) return null;
        var at = File.GetLastWriteTimeUtc(path);
        if (Cache.TryGetValue(path, out var hit) && hit.at == at) return hit.background;
        try
        {
            using var file = File.OpenRead(path);
            var background = Load(file);
            // A cache of more than six files is emptied outright rather than trimmed one entry at
            // a time.
            if (Cache.Count > 6) Cache.Clear();
            Cache[path] = (at, background);
            return background;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { return null; }
    }

    // === The linework for the picture at the size the view is.
    /// <summary>The last placement of the linework, kept until the placement changes.</summary>
    private Placed? _placed;

    /// <summary>
    /// The linework for the picture at the size the view is: the drawing's own shapes when the placement
    /// leaves them where they are, and otherwise a copy placed once each time the placement changes. The same
    /// linework is returned until the placement changes again.
    /// </summary>
    public Placed On(Underlay u)
    {
        var k = u.FeetPerPixel; var dx = u.OffsetX; var dy = u.OffsetY;
        // Exact equality on the placement values, so the same underlay settings give back the same
        // object with no new copies.
        if (_placed is { } last && last.K == k && last.Dx == dx && last.Dy == dy) return last;
        var basis = Shapes;
        // At a scale of 1 with no offset the original shapes are used as they are; otherwise each
        // one is copied, so Shapes is never moved.
        if (k != 1 || dx != 0 || dy != 0)
            basis = Shapes.Select(s =>
            {
                var c = s.Clone();
                // Scales about the origin and then shifts: at 0.5 feet per pixel with an offset of
                // (10, 0), the point (4, 2) lands at (12, 1).
                c.Points = s.Points.Select(q => new Pt(q.X * k + dx, q.Y * k + dy)).ToList();
                c.TextHeight = s.TextHeight * k;
                return c;
            }).ToList();
        // Boxes line up with the shapes one for one; Near pairs them by index.
        var boxes = basis.Select(PlanOps.Reach).ToArray();
        return _placed = new Placed(k, dx, dy, basis, boxes, Bounds(basis));
    }

    ///<summary>The drawing's linework placed on the plan at one scale and offset, with each shape's box, so the picture can skip what is out of view.</summary>
    public sealed record Placed(double K, double Dx, double Dy, IReadOnlyList<CadEntity> Shapes, PlanOps.Box[] Boxes, PlanOps.Box Extents)
    {
        // === The lines the picture draws this time.
        ///<summary>The shapes whose box overlaps the area, leaving out those on hidden layers.</summary>
        public IEnumerable<CadEntity> Near(PlanOps.Box area, ISet<string> hiddenLayers)
        {
            for (var i = 0; i < Shapes.Count; i++)
                if (Boxes[i].Overlaps(area) && !hiddenLayers.Contains(Shapes[i].Layer))
                    yield return Shapes[i];
        }
    }
}
