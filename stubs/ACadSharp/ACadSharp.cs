// Stand-in for the ACadSharp package (not served by any registry here): only the types and members that
// Headend.Integrations (Drawings/CadFileReader.cs) calls, written from those callers. DxfReader parses ASCII DXF;
// DwgReader cannot read DWG here and says so.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace CSMath
{
  public interface IVector<T> where T : IVector<T>
  {
    static abstract T Create(double x, double y, double z);
  }

  public readonly record struct XYZ(double X, double Y, double Z) : IVector<XYZ>
  {
    public static readonly XYZ Zero = new(0, 0, 0);
    public static XYZ Create(double x, double y, double z) => new(x, y, z);
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
  }
}

namespace ACadSharp.Types.Units
{
  /// <summary>The $INSUNITS codes.</summary>
  public enum UnitsType : short
  {
    Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
    Microinches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
    Decameters = 15, Hectometers = 16, Gigameters = 17, AstronomicalUnits = 18, LightYears = 19, Parsecs = 20,
    USSurveyFeet = 21,
  }
}

namespace ACadSharp
{
  public sealed class CadHeader
  {
    public UnitsType InsUnits { get; set; }
  }

  public sealed class CadDocument
  {
    public CadHeader Header { get; } = new();
    public List<Layer> Layers { get; } = new();
    public List<BlockRecord> BlockRecords { get; } = new();
    public BlockRecord ModelSpace { get; } = new() { Name = "*Model_Space" };
    public BlockRecord PaperSpace { get; } = new() { Name = "*Paper_Space" };

    internal Layer LayerNamed(string name)
    {
      var l = Layers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
      if (l == null) Layers.Add(l = new Layer { Name = name });
      return l;
    }
  }
}

namespace ACadSharp.Tables
{
  [Flags] public enum LayerFlags { None = 0, Frozen = 1, FrozenNewViewports = 2, Locked = 4 }

  public sealed class Layer
  {
    public string Name { get; set; } = "0";
    public LayerFlags Flags { get; set; }
    /// <summary>A negative color number in the LAYER table means the layer is switched off.</summary>
    public bool IsOn { get; set; } = true;
  }

  public sealed class BlockRecord
  {
    public string Name { get; set; } = "";
    public BlockTypeFlags Flags { get; set; }
    public Block? BlockEntity { get; set; }
    public List<Entity> Entities { get; } = new();
  }
}

namespace ACadSharp.Blocks
{
  [Flags]
  public enum BlockTypeFlags
  {
    None = 0, Anonymous = 1, NonConstantAttributeDefinitions = 2, XRef = 4, XRefOverlay = 8,
    XRefDependent = 16, XRefResolved = 32, Referenced = 64,
  }

  /// <summary>The BLOCK record that opens a block definition: its base point.</summary>
  public sealed class Block
  {
    public XYZ BasePoint { get; set; }
  }
}

namespace ACadSharp.Entities
{
  public abstract class Entity
  {
    public Layer? Layer { get; set; }
    public bool IsInvisible { get; set; }
  }

  public sealed class Line : Entity
  {
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
  }

  public class Circle : Entity
  {
    public XYZ Center { get; set; }
    public double Radius { get; set; }
    public XYZ Normal { get; set; } = new(0, 0, 1);
  }

  /// <summary>Angles in radians, counter-clockwise from start to end.</summary>
  public sealed class Arc : Circle
  {
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
  }

  public sealed class Ellipse : Entity
  {
    public XYZ Center { get; set; }
    /// <summary>End of the major axis, relative to the center.</summary>
    public XYZ MajorAxisEndPoint { get; set; }
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;

    public List<XYZ> PolygonalVertexes(int precision)
    {
      var sweep = EndParameter - StartParameter;
      while (sweep <= 0) sweep += 2 * Math.PI;
      var major = MajorAxisEndPoint;
      var minor = new XYZ(-major.Y * RadiusRatio, major.X * RadiusRatio, 0);
      var pts = new List<XYZ>(precision + 1);
      for (int i = 0; i <= precision; i++)
      {
        var t = StartParameter + sweep * i / precision;
        pts.Add(Center + major * Math.Cos(t) + minor * Math.Sin(t));
      }
      return pts;
    }
  }

  public sealed class Spline : Entity
  {
    public int Degree { get; set; } = 3;
    public List<double> Knots { get; } = new();
    public List<XYZ> ControlPoints { get; } = new();
    public List<double> Weights { get; } = new();

    /// <summary>Evaluates the NURBS curve at <paramref name="precision"/>+1 even parameter steps; false when the
    /// degree, knots and control points don't make a curve.</summary>
    public bool TryPolygonalVertexes(int precision, out List<XYZ> points)
    {
      points = new List<XYZ>();
      int p = Degree, n = ControlPoints.Count;
      if (p < 1 || n < p + 1 || Knots.Count != n + p + 1) return false;
      double t0 = Knots[p], t1 = Knots[n];
      if (!(t1 > t0)) return false;
      for (int i = 0; i <= precision; i++)
      {
        var t = i == precision ? t1 : t0 + (t1 - t0) * i / precision;
        int k = p;
        while (k < n - 1 && t >= Knots[k + 1]) k++;
        // de Boor on homogeneous points
        var d = new (double X, double Y, double Z, double W)[p + 1];
        for (int j = 0; j <= p; j++)
        {
          var c = ControlPoints[k - p + j];
          var w = Weights.Count == n ? Weights[k - p + j] : 1.0;
          d[j] = (c.X * w, c.Y * w, c.Z * w, w);
        }
        for (int r = 1; r <= p; r++)
          for (int j = p; j >= r; j--)
          {
            var den = Knots[j + 1 + k - r] - Knots[j + k - p];
            var a = den == 0 ? 0 : (t - Knots[j + k - p]) / den;
            d[j] = ((1 - a) * d[j - 1].X + a * d[j].X, (1 - a) * d[j - 1].Y + a * d[j].Y,
                    (1 - a) * d[j - 1].Z + a * d[j].Z, (1 - a) * d[j - 1].W + a * d[j].W);
          }
        var h = d[p];
        if (h.W == 0) return false;
        points.Add(new XYZ(h.X / h.W, h.Y / h.W, h.Z / h.W));
      }
      return true;
    }
  }

  public interface IPolyline
  {
    bool IsClosed { get; }
    IEnumerable<(XYZ Location, double Bulge)> BulgedVertices { get; }
  }

  public sealed class LwPolyline : Entity, IPolyline
  {
    public bool IsClosed { get; set; }
    public XYZ Normal { get; set; } = new(0, 0, 1);
    public List<(XYZ Location, double Bulge)> Vertices { get; } = new();
    IEnumerable<(XYZ Location, double Bulge)> IPolyline.BulgedVertices => Vertices;
  }

  public sealed class Vertex
  {
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
  }

  public abstract class Polyline : Entity, IPolyline
  {
    public bool IsClosed { get; set; }
    public XYZ Normal { get; set; } = new(0, 0, 1);
    public List<Vertex> Vertices { get; } = new();
    IEnumerable<(XYZ Location, double Bulge)> IPolyline.BulgedVertices => Vertices.Select(v => (v.Location, v.Bulge));
  }

  public sealed class Polyline2D : Polyline { }
  public sealed class Polyline3D : Polyline { }

  public class TextEntity : Entity
  {
    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    public double Height { get; set; }
    /// <summary>Radians.</summary>
    public double Rotation { get; set; }
  }

  [Flags] public enum AttributeFlags { None = 0, Hidden = 1, Constant = 2, Verify = 4, Preset = 8 }

  public sealed class AttributeEntity : TextEntity
  {
    public AttributeFlags Flags { get; set; }
  }

  public sealed class AttributeDefinition : TextEntity { }

  public sealed class MText : Entity
  {
    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    public double Height { get; set; }
    /// <summary>Radians.</summary>
    public double Rotation { get; set; }

    /// <summary>The text without its inline formatting, split at paragraph breaks (\P).</summary>
    public string[] GetPlainTextLines()
    {
      var s = Regex.Replace(Value, @"\\[ACFHQTWfp][^;]*;", "");             // font, height, color... codes
      s = Regex.Replace(s, @"\\S([^;]*);", m => m.Groups[1].Value.Replace('^', '/').Replace('#', '/'));
      s = Regex.Replace(s, @"\\[LlOoKk]", "").Replace("\\~", " ");
      s = Regex.Replace(s, @"(?<!\\)[{}]", "").Replace("\\{", "{").Replace("\\}", "}");
      s = s.Replace("\\N", "\\P").Replace("\\X", "\\P");
      return s.Split("\\P").Select(l => l.Replace("\\\\", "\\")).ToArray();
    }
  }

  public sealed class Insert : Entity
  {
    public string BlockName { get; set; } = "";
    public BlockRecord? Block { get; set; }
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    /// <summary>Radians.</summary>
    public double Rotation { get; set; }
    public ushort RowCount { get; set; } = 1;
    public ushort ColumnCount { get; set; } = 1;
    public double RowSpacing { get; set; }
    public double ColumnSpacing { get; set; }
    public List<AttributeEntity> Attributes { get; } = new();
  }

  public sealed class Dimension : Entity
  {
    public string BlockName { get; set; } = "";
    public BlockRecord? Block { get; set; }
  }

  public sealed class Solid : Entity
  {
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
  }

  /// <summary>An entity type this stand-in doesn't model (hatch, image, ...): kept so callers can count it.</summary>
  public sealed class UnknownEntity : Entity { }
}

namespace ACadSharp.Extensions
{
  public static class PolylineExtensions
  {
    /// <summary>The polyline's vertices with every bulged segment tessellated into
    /// <paramref name="precision"/> chords.</summary>
    public static List<T> GetPoints<T>(this IPolyline pl, int precision) where T : IVector<T>
    {
      var v = pl.BulgedVertices.ToList();
      var pts = new List<T>();
      for (int i = 0; i < v.Count; i++)
      {
        var (a, bulge) = v[i];
        pts.Add(T.Create(a.X, a.Y, a.Z));
        if (bulge == 0 || (i == v.Count - 1 && !pl.IsClosed)) continue;
        var b = v[(i + 1) % v.Count].Location;
        double dx = b.X - a.X, dy = b.Y - a.Y, chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord == 0) continue;
        // Included angle 4·atan(bulge); positive bulge turns counter-clockwise.
        double theta = 4 * Math.Atan(bulge), r = chord / (2 * Math.Sin(theta / 2));
        double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2, h = r * Math.Cos(theta / 2);
        double cx = mx - h * dy / chord, cy = my + h * dx / chord;
        double start = Math.Atan2(a.Y - cy, a.X - cx), rr = Math.Abs(r);
        for (int k = 1; k < precision; k++)
        {
          var ang = start + theta * k / precision;
          pts.Add(T.Create(cx + rr * Math.Cos(ang), cy + rr * Math.Sin(ang), a.Z));
        }
      }
      return pts;
    }
  }
}

namespace ACadSharp.IO
{
  public static class DwgReader
  {
    /// <summary>
    /// In this stub, every call throws NotSupportedException and no file is opened. ACadSharp's
    /// DwgReader parses the DWG file into a CadDocument.
    /// </summary>
    public static CadDocument Read(string path) =>
      throw new NotSupportedException(Path.GetFileName(path) + ": DWG files can't be read here; save the drawing as a DXF and open that.");
  }

  /// <summary>Reads an ASCII DXF: the $INSUNITS header value, the LAYER table, the BLOCKS and the ENTITIES.</summary>
  public static class DxfReader
  {
    public static CadDocument Read(string path)
    {
      var text = File.ReadAllText(path, Encoding.UTF8);
      // This stub rejects binary DXF with NotSupportedException and parses only ASCII DXF.
      // ACadSharp's DxfReader reads binary DXF as well as ASCII.
      if (text.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
        throw new NotSupportedException("Binary DXF files can't be read here; save the drawing as an ASCII DXF.");
      var lines = text.Split('\n');
      var pairs = new List<(int Code, string Value)>(lines.Length / 2);
      for (int i = 0; i + 1 < lines.Length; i += 2)
      {
        var c = lines[i].Trim();
        if (!int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
          throw new InvalidDataException($"Not a DXF file: line {i + 1} should be a group code but reads \"{c}\".");
        pairs.Add((code, lines[i + 1].TrimEnd('\r')));
      }

      // Records: each starts at a group code 0.
      var records = new List<Rec>();
      foreach (var (code, value) in pairs)
      {
        if (code == 0) records.Add(new Rec(value.Trim()));
        else if (records.Count > 0) records[^1].Pairs.Add((code, value));
      }

      var doc = new CadDocument();
      var blocks = new Dictionary<string, BlockRecord>(StringComparer.OrdinalIgnoreCase);
      string section = "";
      string table = "";
      BlockRecord? block = null;         // the block being read in BLOCKS
      Entity? owner = null;              // POLYLINE or INSERT waiting for its SEQEND
      for (int i = 0; i < records.Count; i++)
      {
        var r = records[i];
        switch (r.Type)
        {
          case "SECTION":
            section = r.Str(2).ToUpperInvariant();
            // The header is this one record's 9/value pairs.
            for (int k = 0; section == "HEADER" && k < r.Pairs.Count - 1; k++)
              if (r.Pairs[k].Code == 9 && r.Pairs[k].Value.Trim() == "$INSUNITS")
                doc.Header.InsUnits = (UnitsType)short.Parse(r.Pairs[k + 1].Value.Trim(), CultureInfo.InvariantCulture);
            continue;
          case "ENDSEC": section = ""; continue;
          case "EOF": i = records.Count; continue;
        }
        if (section == "TABLES")
        {
          if (r.Type == "TABLE") table = r.Str(2).ToUpperInvariant();
          else if (r.Type == "ENDTAB") table = "";
          else if (table == "LAYER" && r.Type == "LAYER")
          {
            var l = doc.LayerNamed(r.Str(2));
            l.Flags = (LayerFlags)r.Int(70);
            l.IsOn = r.Int(62) >= 0;
          }
        }
        else if (section == "BLOCKS")
        {
          if (r.Type == "BLOCK")
          {
            var name = r.Str(2);
            block = name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase) ? doc.ModelSpace
              : name.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase) ? doc.PaperSpace
              : new BlockRecord { Name = name };
            block.Flags = (BlockTypeFlags)r.Int(70);
            block.BlockEntity = new Block { BasePoint = r.Xyz(10) };
            if (!blocks.ContainsKey(name)) { blocks[name] = block; doc.BlockRecords.Add(block); }
          }
          else if (r.Type == "ENDBLK") block = null;
          else if (block != null) Take(doc, r, block, ref owner);
        }
        else if (section == "ENTITIES")
        {
          Take(doc, r, r.Int(67) == 1 ? doc.PaperSpace : doc.ModelSpace, ref owner);
        }
      }

      foreach (var e in doc.BlockRecords.SelectMany(b => b.Entities).Concat(doc.ModelSpace.Entities).Concat(doc.PaperSpace.Entities))
      {
        if (e is Insert ins) ins.Block = blocks.GetValueOrDefault(ins.BlockName);
        else if (e is Dimension d) d.Block = blocks.GetValueOrDefault(d.BlockName);
      }
      return doc;
    }

    /// <summary>Adds one entity record to <paramref name="into"/>, or a VERTEX/ATTRIB to the open owner.</summary>
    private static void Take(CadDocument doc, Rec r, BlockRecord into, ref Entity? owner)
    {
      const double Deg = Math.PI / 180;
      switch (r.Type)
      {
        case "VERTEX":
          if (owner is Polyline pl && (r.Int(70) & 16) == 0)     // 16: a mesh's spline frame point
            pl.Vertices.Add(new Vertex { Location = r.Xyz(10), Bulge = r.Dbl(42) });
          return;
        case "ATTRIB":
          if (owner is Insert ins)
          {
            var a = Fill(doc, r, new AttributeEntity { Flags = (AttributeFlags)r.Int(70) });
            Text(r, a);
            ins.Attributes.Add(a);
          }
          return;
        case "SEQEND":
          owner = null;
          return;
      }

      Entity e;
      switch (r.Type)
      {
        case "LINE": e = new Line { StartPoint = r.Xyz(10), EndPoint = r.Xyz(11) }; break;
        case "CIRCLE": e = new Circle { Center = r.Xyz(10), Radius = r.Dbl(40), Normal = r.Normal() }; break;
        case "ARC":
          e = new Arc { Center = r.Xyz(10), Radius = r.Dbl(40), Normal = r.Normal(),
                        StartAngle = r.Dbl(50) * Deg, EndAngle = r.Dbl(51) * Deg };
          break;
        case "ELLIPSE":
          e = new Ellipse { Center = r.Xyz(10), MajorAxisEndPoint = r.Xyz(11), RadiusRatio = r.Dbl(40, 1),
                            StartParameter = r.Dbl(41), EndParameter = r.Dbl(42, 2 * Math.PI) };
          break;
        case "SPLINE":
        {
          var s = new Spline { Degree = r.Int(71, 3) };
          s.Knots.AddRange(r.All(40).Select(Num));
          s.Weights.AddRange(r.All(41).Select(Num));
          s.ControlPoints.AddRange(r.Points(10));
          e = s;
          break;
        }
        case "LWPOLYLINE":
        {
          var lw = new LwPolyline { IsClosed = (r.Int(70) & 1) != 0, Normal = r.Normal() };
          double z = r.Dbl(38);
          foreach (var (code, value) in r.Pairs)
          {
            if (code == 10) lw.Vertices.Add((new XYZ(Num(value), 0, z), 0));
            else if (code == 20 && lw.Vertices.Count > 0)
              lw.Vertices[^1] = (lw.Vertices[^1].Location with { Y = Num(value) }, 0);
            else if (code == 42 && lw.Vertices.Count > 0)
              lw.Vertices[^1] = (lw.Vertices[^1].Location, Num(value));
          }
          e = lw;
          break;
        }
        case "POLYLINE":
        {
          int flags = r.Int(70);
          if ((flags & (16 | 64)) != 0) { e = new UnknownEntity(); break; }   // meshes
          Polyline p = (flags & 8) != 0 ? new Polyline3D() : new Polyline2D { Normal = r.Normal() };
          p.IsClosed = (flags & 1) != 0;
          e = p;
          break;
        }
        case "TEXT":
        case "ATTDEF":
        {
          var t = r.Type == "TEXT" ? new TextEntity() : new AttributeDefinition();
          Text(r, t);
          e = t;
          break;
        }
        case "MTEXT":
        {
          var m = new MText { InsertPoint = r.Xyz(10), Height = r.Dbl(40),
                              Value = string.Concat(r.All(3)) + r.Str(1), Rotation = r.Dbl(50) * Deg };
          if (r.Has(11)) m.Rotation = Math.Atan2(r.Dbl(21), r.Dbl(11));     // X-axis direction wins over 50
          e = m;
          break;
        }
        case "INSERT":
          e = new Insert { BlockName = r.Str(2), InsertPoint = r.Xyz(10), XScale = r.Dbl(41, 1),
                           YScale = r.Dbl(42, 1), Rotation = r.Dbl(50) * Deg,
                           ColumnCount = (ushort)r.Int(70, 1), RowCount = (ushort)r.Int(71, 1),
                           ColumnSpacing = r.Dbl(44), RowSpacing = r.Dbl(45) };
          break;
        case "DIMENSION": e = new Dimension { BlockName = r.Str(2) }; break;
        case "SOLID":
          e = new Solid { FirstCorner = r.Xyz(10), SecondCorner = r.Xyz(11), ThirdCorner = r.Xyz(12),
                          FourthCorner = r.Has(13) ? r.Xyz(13) : r.Xyz(12) };
          break;
        // In this stub, any record type not handled above, such as HATCH, becomes an UnknownEntity
        // that keeps only its layer and visibility. ACadSharp builds typed entities for many of
        // these, such as Hatch.
        default: e = new UnknownEntity(); break;
      }
      into.Entities.Add(Fill(doc, r, e));
      owner = e is Polyline || (e is Insert && r.Int(66) == 1) ? e : null;
    }

    private static T Fill<T>(CadDocument doc, Rec r, T e) where T : Entity
    {
      e.Layer = doc.LayerNamed(r.Has(8) ? r.Str(8) : "0");
      e.IsInvisible = r.Int(60) == 1;
      return e;
    }

    private static void Text(Rec r, TextEntity t)
    {
      t.Value = r.Str(1);
      t.InsertPoint = r.Xyz(10);
      t.Height = r.Dbl(40);
      t.Rotation = r.Dbl(50) * Math.PI / 180;
    }

    private static double Num(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    private sealed class Rec(string type)
    {
      public readonly string Type = type;
      public readonly List<(int Code, string Value)> Pairs = new();

      public bool Has(int code) => Pairs.Any(p => p.Code == code);
      public IEnumerable<string> All(int code) => Pairs.Where(p => p.Code == code).Select(p => p.Value);
      public string Str(int code) => Pairs.FirstOrDefault(p => p.Code == code).Value?.Trim() ?? "";
      public double Dbl(int code, double dflt = 0) => Has(code) ? Num(Str(code)) : dflt;
      public int Int(int code, int dflt = 0) => Has(code) ? (int)Num(Str(code)) : dflt;
      public XYZ Xyz(int code) => new(Dbl(code), Dbl(code + 10), Dbl(code + 20));
      public XYZ Normal() => Has(230) ? new XYZ(Dbl(210), Dbl(220), Dbl(230)) : new XYZ(0, 0, 1);

      /// <summary>Every point given as repeated code/code+10/code+20 triples, in order.</summary>
      public List<XYZ> Points(int code)
      {
        var pts = new List<XYZ>();
        foreach (var (c, v) in Pairs)
        {
          if (c == code) pts.Add(new XYZ(Num(v), 0, 0));
          else if (c == code + 10 && pts.Count > 0) pts[^1] = pts[^1] with { Y = Num(v) };
          else if (c == code + 20 && pts.Count > 0) pts[^1] = pts[^1] with { Z = Num(v) };
        }
        return pts;
      }
    }
  }
}
