using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Headend.Core.Plans;
using static Headend.Core.Plans.CadEdit;
using ACadSharp;          // CadDocument lives in ACadSharp
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Extensions;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;             // XYZ (CSMath is part of ACadSharp)

namespace Headend.Integrations.Drawings;

  /// <summary>
  /// Reads a DXF/DWG into shapes the Drawing tool can recolor and swap out.
  ///
  /// Every keeper is one Headend.Core.Plans.CadEntity carrying the drawing's own
  /// layer name as its label (prefixed with <see cref="LayerPrefix"/>) and its OWN
  /// vertices: block-made geometry is pushed through its INSERT's full transform
  /// (scale, rotation, mirroring, arrays) and tagged with the innermost named layer,
  /// so "the walls" are one layer in the tool while each insert still behaves.
  /// Bulges, splines and ellipses are tessellated.
  ///
  /// Anything else (raster images, hatches and the like) is counted as skipped.
  ///
  /// DXF and DWG both go through ACadSharp. The newest DWG versions can fail to
  /// open — that's ACadSharp's ceiling, not this code's, and we say so.
  /// </summary>
  public static class CadFileReader
  {
    /// <summary>Layer labels come back as "BG|&lt;architect's layer name&gt;".</summary>
    public const string LayerPrefix = "BG|";

    /// <summary>The color background geometry is drawn in.</summary>
    public const string LayerColor = "#8C8C8C";

    public const int MaxShapes = 300_000;          // headroom: realistic drawings are 20-50k
    public const int HardLimit = 2_000_000;        // system-failure guard inside the walk

    /// <summary>True for the two formats Headend reads in-process: the DXF and the DWG.</summary>
    public static bool IsCadFile(string path) =>
        path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);

    public static Result Read(string path)
    {
      CadDocument doc;
      try
      {
        doc = path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
          ? DwgReader.Read(path)
          : DxfReader.Read(path);
      }
      catch (Exception ex)
      {
        // The original exception is kept as the inner exception, and its message is appended for
        // the user.
        throw new InvalidDataException(
          "Headend couldn't read that drawing. If it's a newer AutoCAD file, ask for it saved as a DXF (2013 or older) " +
          "and try that.\n\n(" + ex.Message + ")", ex);
      }
      return Read(doc);
    }

    // -----------------------------------------------------------------
    /// <summary>
    /// Reads an already-opened document.
    /// </summary>
    public static Result Read(CadDocument doc)
    {
      // Units are fixed for the whole file from the header, so a wrong header scales everything.
      var (toFeet, units, guessed) = UnitsOf(doc.Header.InsUnits);
      var w = new Walker();

      // The unit factor is folded into the root transform, so every nested transform inherits it.
      var start = new Xform(toFeet, 0, 0, toFeet, 0, 0);
      foreach (var e in doc.ModelSpace.Entities)
      {
        if (w.HitLimit) break;
        w.Add(e, start, null, 0);
      }

      // An XREF that didn't load still leaves a block record with no entities;
      // that's the one case worth naming.
      var missingXrefs = doc.BlockRecords
        .Where(b => b.Flags.HasFlag(BlockTypeFlags.XRef) && b.Entities.Count == 0)
        .Select(b => b.Name).Distinct().ToList();

      if (w.Shapes.Count == 0)
        throw new InvalidDataException(missingXrefs.Count > 0
          ? "That drawing's floor plan is attached by reference (" + string.Join(", ", missingXrefs) +
            ") and isn't inside the file. Ask the architect to \"bind\" the xrefs (or eTransmit) and send it again."
          : "That drawing has no lines Headend can use in model space.");

      var (shapes, leftOut) = Trim(w.Shapes, MaxShapes);
      // Layers are listed after trimming, so dropped layers never show up here.
      var layers = shapes.Select(s => s.Layer).Distinct().OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToList();
      return new Result(shapes, layers, units, guessed, w.Skipped, missingXrefs, leftOut);
    }

    /// <summary>
    /// Keeps shapes whole while the total stays under <paramref name="max"/>, dropping
    /// entire LAYERS (largest first) when it doesn't. Never picks individual shapes.
    /// Returns what was left out so the caller can say so.
    /// </summary>
    public static (List<CadEntity> Shapes, List<string> LeftOut) Trim(List<CadEntity> shapes, int max)
    {
      if (shapes.Count <= max) return (shapes, new List<string>());

      // When two layers have equal counts, their original order decides which is dropped first.
      var counts = shapes.GroupBy(s => s.Layer)
        .Select(g => (Layer: g.Key, Count: g.Count()))
        .OrderByDescending(x => x.Count).ToList();

      // For example, with max 300k, layers of 250k, 100k and 10k, and 360k shapes in total, only
      // the 250k layer goes and 110k remain.
      int remaining = shapes.Count;
      var dropped = new List<string>();
      foreach (var (layer, count) in counts)
      {
        if (remaining <= max) break;
        // This stops one short of dropping every layer, so the result may still exceed max when a
        // single layer alone is over it.
        if (dropped.Count == counts.Count - 1) break;   // always keep at least one layer
        dropped.Add(layer);
        remaining -= count;
      }

      var drop = dropped.ToHashSet();
      return (shapes.Where(s => !drop.Contains(s.Layer)).ToList(), dropped);
    }

    // -----------------------------------------------------------------
    // The drawing's declared length unit. Every coordinate in the file is
    // multiplied by this to become feet.
    //
    // An unknown code falls back to inches and is reported as guessed.
    // -----------------------------------------------------------------
    public static (double ToFeet, string Name, bool Guessed) UnitsOf(UnitsType u) => u switch
    {
      UnitsType.Inches       => (1.0 / 12, "inches", false),
      UnitsType.Feet         => (1.0, "feet", false),
      UnitsType.Millimeters  => (1.0 / 304.8, "millimeters", false),
      UnitsType.Centimeters  => (1.0 / 30.48, "centimeters", false),
      UnitsType.Meters       => (1.0 / 0.3048, "meters", false),
      UnitsType.Yards        => (3.0, "yards", false),
      UnitsType.USSurveyFeet => (1.000002000004, "survey feet", false),
      // Unitless or unknown. Reported as guessed.
      _ => (1.0 / 12, "inches", true),
    };

    /// <summary>Applies <paramref name="inner"/> first, then <paramref name="outer"/>.</summary>
    private static Xform Then(Xform outer, Xform inner) =>
      new Xform(
        outer.A * inner.A + outer.B * inner.C,
        outer.A * inner.B + outer.B * inner.D,
        outer.C * inner.A + outer.D * inner.C,
        outer.C * inner.B + outer.D * inner.D,
        outer.A * inner.Tx + outer.B * inner.Ty + outer.Tx,
        outer.C * inner.Tx + outer.D * inner.Ty + outer.Ty);

    /// <summary>An INSERT's placement: shift by the block's base point (plus the array
    /// offset), scale, rotate, then move to the insertion point.</summary>
    private static Xform Placement(XYZ at, double rotation, double xs, double ys, XYZ basePoint,
                                   double dx = 0, double dy = 0)
    {
      double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
      // The base point is scaled before rotation, and the array offset is added in the scaled
      // frame. With base point (10,0), scale 2 and no rotation, a point at (10,0) lands exactly on
      // the insertion point.
      double tx = -xs * basePoint.X + dx;
      double ty = -ys * basePoint.Y + dy;
      return new Xform(cos * xs, -sin * ys, sin * xs, cos * ys,
                       at.X + cos * tx - sin * ty, at.Y + sin * tx + cos * ty);
    }

    // -----------------------------------------------------------------

    private sealed class Walker
    {
      public int Skipped;
      public bool HitLimit;
      public readonly List<CadEntity> Shapes = new();

      /// <summary>
      /// Off if the layer is switched off or frozen. Flags are bit-packed, which
      /// is why this isn't "Flags == Frozen".
      /// </summary>
      private static bool Shows(Layer? l) =>
        l == null || (l.IsOn && !l.Flags.HasFlag(LayerFlags.Frozen));

      private static Pt P(Xform m, XYZ v) => m.Apply(new Pt(v.X, v.Y));
      private static List<Pt> P(Xform m, IEnumerable<XYZ> v) => v.Select(x => P(m, x)).ToList();

      /// <summary>
      /// An entity whose normal points down (Z &lt; 0) lives in a mirrored plane:
      /// its local X is flipped before the outer transform applies.
      /// </summary>
      private static Xform Plane(Xform m, XYZ normal) =>
        normal.Z < 0 ? Then(m, new Xform(-1, 0, 0, 1, 0, 0)) : m;

      /// <summary>
      /// A circle stays a circle only under a similarity — rotation plus one
      /// uniform scale.
      /// </summary>
      private static bool Uniform(Xform m) =>
        Math.Abs(m.A * m.A + m.C * m.C - (m.B * m.B + m.D * m.D)) < 1e-9 * (m.A * m.A + m.C * m.C + 1e-30) &&
        Math.Abs(m.A * m.B + m.C * m.D) < 1e-9 * (m.A * m.A + m.C * m.C + 1e-30);

	      public void Add(Entity e, Xform m, string? parentLayer, int depth)
	      {
	        // Depth over 12 ends recursion, which also guards against a block that contains
	        // itself.
	        if (HitLimit || depth > 12) return;
	        // Once HitLimit is set, every later Add returns at once. Read's loop also checks it,
	        // so the whole walk stops.
	        if (Shapes.Count >= HardLimit) { HitLimit = true; return; }

	        if (!Shows(e.Layer) || e.IsInvisible) return;

	        // Geometry on layer "0" inside a block takes the layer of whoever
	        // instanced it; named layers always win over the container's. A
	        // layerless DRAWING has nothing to fall back on and keeps "0".
	        var own = e.Layer?.Name;
	        // An empty or "0" own layer inherits the instancing layer. At top level there is no
	        // parent, so such geometry stays on "0".
	        var layer = own is { Length: > 0 } && own != "0" ? own : parentLayer ?? "0";
	        var label = LayerPrefix + layer;

	        switch (e)
	        {
	          case Line l:
	            Poly(label, new() { P(m, l.StartPoint), P(m, l.EndPoint) }, false);
	            break;

	          case Arc a:
	          {
	            Poly(label, ArcPoints(Plane(m, a.Normal), a.Center, a.Radius, a.StartAngle, a.EndAngle), false);
	            break;
	          }
		          case Circle c:
		          {
		            var mo = Plane(m, c.Normal);
            // Under non-uniform scale or skew a circle becomes an ellipse, so it falls back to a
            // closed tessellated outline.
            if (Uniform(mo))
            {
              // The ellipse is stored as its center and one rim point, so the radius is the
              // distance between them after the transform.
              Shapes.Add(new CadEntity { Kind = CadKind.Circle, Layer = label, Points = new() {
                P(mo, c.Center), P(mo, c.Center + new XYZ(c.Radius, 0, 0)) } });
              break;
            }
            Poly(label, ArcPoints(mo, c.Center, c.Radius, 0, 2 * Math.PI), true);
            break;
          }
          case Ellipse el:
            Poly(label, P(m, el.PolygonalVertexes(64)), false); break;

          case Spline sp:
            if (sp.TryPolygonalVertexes(64, out var sv))
            { Poly(label, P(m, sv), false); }
            else
            {
              // A spline that can't be tessellated is counted as skipped and not dropped silently.
              Skipped++;
            }
            break;

          case LwPolyline lw:
            Poly(label, P(Plane(m, lw.Normal), lw.GetPoints<XYZ>(8)), lw.IsClosed);
            break;

          case Polyline2D p2:
            Poly(label, P(Plane(m, p2.Normal), p2.GetPoints<XYZ>(8)), p2.IsClosed);
            break;

          case Polyline3D p3:
            Poly(label, P(m, p3.GetPoints<XYZ>(8)), p3.IsClosed);
            break;

	          case MText mt:
	            MultiText(m, label, mt);
	            break;

	          case AttributeDefinition _:
	            break;   // a block's template text tag — the form under it says it once

	          case TextEntity te:
	            Text(m, label, te.Value, te.InsertPoint, te.Height, te.Rotation);
	            break;

          case Insert ins:
            // A block referenced by an INSERT but left out of the block table has no
            // entities to walk into. Count it and move on — never terminate the walk.
            if (ins.Block is not { } blk) { Skipped++; break; }
            var basePt = blk.BlockEntity?.BasePoint ?? XYZ.Zero;
            // A row or column count of zero still produces a single placement.
            int rows = Math.Max(1, (int)ins.RowCount), cols = Math.Max(1, (int)ins.ColumnCount);
            for (int ri = 0; ri < rows; ri++)
              for (int ci = 0; ci < cols; ci++)
              {
                var local = Placement(ins.InsertPoint, ins.Rotation,
                  ins.XScale, ins.YScale, basePt,
                  dx: ci * ins.ColumnSpacing, dy: ri * ins.RowSpacing);
                // The insert's own placement applies first, inside the accumulated outer transform
                // m.
                var im = Then(m, local);
                foreach (var inner in blk.Entities)
                  Add(inner, im, layer, depth + 1);     // blocks nest: honest containment
              }
            // The insert's own attribute values, unless hidden — a room tag is a
            // block whose only ink is an attribute.
            foreach (var att in ins.Attributes)
              if (!att.Flags.HasFlag(AttributeFlags.Hidden))
                Add(att, m, layer, depth + 1);
	            break;

	          case Dimension d:
	          {
	            var block = d.Block;
	            if (block == null)
	            {
	              Skipped++;
	              break;
	            }
	            foreach (var inner in block.Entities)
	              Add(inner, m, layer, depth + 1);
	            break;
	          }
          case Solid so:
            // The third and fourth corners are swapped so the outline runs around the quad instead
            // of crossing it.
            Poly(label, new() { P(m, so.FirstCorner), P(m, so.SecondCorner),
                                P(m, so.FourthCorner), P(m, so.ThirdCorner) }, true);
            break;

          default:
            Skipped++;
            break;
        }
      }

      // -----------------------------------------------------------------

      /// <summary>Tessellates an arc at one segment per 7.5 degrees, between 2 and 96 segments.</summary>
      private static List<Pt> ArcPoints(Xform m, XYZ center, double radius, double start, double end)
      {
        var sweep = end - start;
        while (sweep <= 0) sweep += 2 * Math.PI;
        // This caps the sweep at one turn so no arc draws over itself.
        if (sweep > 2 * Math.PI) sweep = 2 * Math.PI;
        // A 7.5 degree step is PI/24. A quarter arc gives 12 segments (13 points), a full circle
        // 48, and a sliver still gets 2 so it stays curved.
        var steps = Math.Clamp((int)Math.Ceiling(sweep / (Math.PI / 24)), 2, 96);
        var pts = new List<Pt>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
          var a = start + sweep * i / steps;
          pts.Add(m.Apply(new Pt(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a))));
        }
        return pts;
      }

      /// <summary>Drops non-finite and repeated points (and a closed shape's repeated
      /// closing point), then keeps what's left as a line or a polyline.</summary>
      private void Poly(string layer, List<Pt> pts, bool closed)
      {
        var clean = new List<Pt>(pts.Count);
        foreach (var p in pts)
          if (double.IsFinite(p.X) && double.IsFinite(p.Y))
            if (clean.Count == 0 || Pt.Distance(clean[^1], p) > 1e-6)
              clean.Add(p);

        // Only a true duplicate closing point is removed. An already-open ring is left as it is.
        if (closed && clean.Count > 2 && Pt.Distance(clean[0], clean[^1]) <= 1e-6)
          clean.RemoveAt(clean.Count - 1);

        // Everything that reaches this line has at least two distinct points, so degenerate shapes
        // vanish rather than being counted as skipped.
        if (clean.Count < 2) return;
        CadEntity shape;
        if (clean.Count == 2 && !closed)
        {
          shape = new CadEntity { Kind = CadKind.Line, Layer = layer, Points = clean };
        }
        else
        {
          shape = new CadEntity { Kind = CadKind.Polyline, Layer = layer, Points = clean,
                                 Closed = closed && clean.Count > 2 };
        }
        Shapes.Add(shape);
      }

      /// <summary>One line of text at its insertion point, with its height and angle
      /// carried through the transform.</summary>
      private void Text(Xform m, string layer, string? value, XYZ at, double height, double rotation)
      {
        var text = (value ?? "").Trim();
        if (text.Length == 0 || height <= 0) return;

        var local = new Pt(at.X, at.Y);
        var origin = m.Apply(local);
        // Both unit vectors are pushed through the transform, so mirroring and scale show up in
        // the angle and the height.
        var along = m.Apply(local + new Pt(Math.Cos(rotation), Math.Sin(rotation))) - origin;
        var up = m.Apply(local + new Pt(-Math.Sin(rotation), Math.Cos(rotation))) - origin;

        Shapes.Add(new CadEntity
        {
          Kind = CadKind.Text,
          Layer = layer,
          Points = new() { origin },
          Text = text,
          TextHeight = height * up.Length,
          Rotation = Math.Round(Math.Atan2(along.Y, along.X) * 180 / Math.PI, 9),
        });
      }

    /// <summary>Multi-line text is written out one line at a time, each line 1.6
    /// heights below the one before.</summary>
    private void MultiText(Xform m, string layer, MText mt)
    {
      string[] lines;
      try { lines = mt.GetPlainTextLines().Where(l => l.Trim().Length > 0).ToArray(); }
      catch { lines = new[] { mt.Value ?? "" }; }
      if (lines.Length == 0 || mt.Height <= 0) return;

      double rot = mt.Rotation;
      var toward = new XYZ(Math.Sin(rot), -Math.Cos(rot), 0);   // next line DOWN on the page
      for (int i = 0; i < lines.Length; i++)
        Text(m, layer, lines[i], mt.InsertPoint + toward * (mt.Height * (1 + i * 1.6)), mt.Height, rot);
    }
  }

  // MissingXrefs names the drawings the file references but doesn't contain.
  public sealed record Result(List<CadEntity> Shapes, List<string> Layers, string? Units,
                              bool UnitsGuessed, int Skipped, List<string> MissingXrefs,
                              List<string> LeftOut);
  }
