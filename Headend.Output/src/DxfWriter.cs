/*
 * Serialises one Sheet to ASCII DXF as group-code/value pairs, collected in a StringBuilder and
 * written to disk once at the end. The sections come in a fixed order: HEADER with the version and
 * extents taken from the sheet size, then TABLES with one continuous linetype, the layers and one
 * text style, then ENTITIES. The local helpers C, N, Aci and Polyline all append to the same
 * builder. Shapes of any other kind, and empty text, produce no output.
 */
using System.Globalization;
using System.Text;
using Headend.Core.Drawing;

namespace Headend.Output;

/// <summary>Writes the R12 ASCII DXF format directly. It covers what a sheet contains (lines,
/// rectangles, polylines, circles, text) with layers and a TrueType text style.</summary>
public static class DxfWriter
{
    public static void Write(Sheet s, string path)
    {
        var sb = new StringBuilder();
        // Each pair is the code on one line and the value on the next, both ending in CRLF.
        void C(int code, string value) => sb.Append(code).Append("\r\n").Append(value).Append("\r\n");
        // Uses up to six decimals with trailing zeros dropped and the invariant culture, so 8.5
        // prints as "8.5" in any locale.
        void N(int code, double v) => C(code, v.ToString("0.######", CultureInfo.InvariantCulture));

        C(0, "SECTION"); C(2, "HEADER");
        C(9, "$ACADVER"); C(1, "AC1009");
        // Sets $INSUNITS to 1, which marks drawing units as inches.
        C(9, "$INSUNITS"); C(70, "1");
        C(9, "$EXTMIN"); N(10, 0); N(20, 0); N(30, 0);
        C(9, "$EXTMAX"); N(10, s.Width); N(20, s.Height); N(30, 0);
        C(0, "ENDSEC");

        // Layer "0" is appended and then deduplicated again, so it is listed exactly once even if
        // shapes already use it.
        var layers = s.Shapes.Select(x => x.Layer).Distinct().Append("0").Distinct().ToList();
        C(0, "SECTION"); C(2, "TABLES");
        C(0, "TABLE"); C(2, "LTYPE"); C(70, "1");
        C(0, "LTYPE"); C(2, "CONTINUOUS"); C(70, "0"); C(3, "Solid line"); C(72, "65"); C(73, "0"); N(40, 0);
        C(0, "ENDTAB");
        C(0, "TABLE"); C(2, "LAYER"); C(70, layers.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var name in layers)
        {
            C(0, "LAYER"); C(2, name); C(70, "0");
            // A layer missing from Layers.Colors gets colour index 7.
            C(62, (Layers.Colors.TryGetValue(name, out var c) ? c : 7).ToString(CultureInfo.InvariantCulture));
            C(6, "CONTINUOUS");
        }
        C(0, "ENDTAB");
        C(0, "TABLE"); C(2, "STYLE"); C(70, "1");
        C(0, "STYLE"); C(2, "STANDARD"); C(70, "0"); N(40, 0); N(41, 0.85); N(50, 0); C(71, "0"); N(42, 0.1); C(3, "arial.ttf"); C(4, "");
        C(0, "ENDTAB");
        C(0, "ENDSEC");

        C(0, "SECTION"); C(2, "ENTITIES");
        foreach (var shape in s.Shapes)
        {
            switch (shape)
            {
                case LineShape l:
                    C(0, "LINE"); C(8, l.Layer); Aci(l);
                    N(10, l.X1); N(20, l.Y1); N(30, 0); N(11, l.X2); N(21, l.Y2); N(31, 0);
                    break;
                case RectShape r:
                    // A rectangle becomes a closed four-vertex polyline. No shape is passed, so it
                    // writes no colour of its own and takes its layer's colour.
                    Polyline(r.Layer, new List<(double, double)>
                    {
                        (r.X, r.Y), (r.X + r.W, r.Y), (r.X + r.W, r.Y + r.H), (r.X, r.Y + r.H),
                    }, closed: true, null);
                    break;
                case PolylineShape p:
                    Polyline(p.Layer, p.Points, p.Closed, p);
                    break;
                case CircleShape ci:
                    C(0, "CIRCLE"); C(8, ci.Layer); N(10, ci.X); N(20, ci.Y); N(30, 0); N(40, ci.R);
                    break;
                case TextShape t when t.Text.Length > 0:
                {
                    C(0, "TEXT"); C(8, t.Layer); Aci(t);
                    N(10, t.X); N(20, t.Y); N(30, 0); N(40, t.Height);
                    C(1, Clean(t.Text));
                    if (t.Rotation != 0) N(50, t.Rotation);
                    C(7, "STANDARD");
                    // DXF horizontal codes are 0 left, 1 centre, 2 right; vertical codes are 0
                    // baseline, 2 middle, 3 top. Bottom therefore maps to the baseline.
                    int h = t.H switch { HAlign.Center => 1, HAlign.Right => 2, _ => 0 };
                    int v = t.V switch { VAlign.Middle => 2, VAlign.Top => 3, _ => 0 };
                    // Non-default justification needs the second alignment point (11/21), which is
                    // set to the same insertion point.
                    if (h != 0 || v != 0)
                    {
                        C(72, h.ToString(CultureInfo.InvariantCulture));
                        N(11, t.X); N(21, t.Y); N(31, 0);
                        C(73, v.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                }
            }
        }

        // Shape colours are "#RRGGBB". DXF wants a colour index; pick the nearest of nine basic ones.
        void Aci(Shape shape)
        {
            // Writes a colour code only for a seven-character "#RRGGBB" value; otherwise the
            // entity keeps its layer colour.
            if (shape.Color is not { Length: 7 } hex) return;
            int r = Convert.ToInt32(hex[1..3], 16), g = Convert.ToInt32(hex[3..5], 16), b = Convert.ToInt32(hex[5..7], 16);
            var palette = new (int Aci, int R, int G, int B)[]
            {
                (1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255),
                (5, 0, 0, 255), (6, 255, 0, 255), (7, 0, 0, 0), (8, 128, 128, 128), (30, 255, 127, 0),
            };
            // Picks the palette entry with the smallest squared RGB distance, and ties keep
            // palette order. For example, #FF8000 is at distance 1 from index 30 but 128² from
            // index 1.
            var best = palette.OrderBy(c => (c.R - r) * (c.R - r) + (c.G - g) * (c.G - g) + (c.B - b) * (c.B - b)).First();
            C(62, best.Aci.ToString(CultureInfo.InvariantCulture));
        }

        void Polyline(string layer, IReadOnlyList<(double x, double y)> pts, bool closed, Shape? shape)
        {
            C(0, "POLYLINE"); C(8, layer);
            if (shape is not null) Aci(shape);
            // Code 66 = 1 says vertex records follow; the 10/20/30 point is the required
            // placeholder origin.
            C(66, "1"); N(10, 0); N(20, 0); N(30, 0);
            C(70, closed ? "1" : "0");
            foreach (var (x, y) in pts)
            {
                C(0, "VERTEX"); C(8, layer); N(10, x); N(20, y); N(30, 0);
            }
            // SEQEND closes the vertex list that follows the POLYLINE record.
            C(0, "SEQEND"); C(8, layer);
        }

        C(0, "ENDSEC"); C(0, "EOF");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
    }

    static string Clean(string text)
    {
        // DXF text is ASCII; transliterate the few non-ASCII characters Headend puts in notes.
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(c switch { '–' or '—' => '-', '…' => '.', '·' => '-', '×' => 'x', '÷' => '/', '›' => '>', _ => c < ' ' ? ' ' : c > '~' ? '?' : c });
        return sb.ToString();
    }
}
