/*
 * Feeds small hand-built files to the drawing readers and checks what comes back. The DXF test
 * writes header units, a layer table, a block and entities that use it. It then checks layers,
 * shape kinds and coordinates converted from inches to feet. The DWG test checks that the reader
 * refuses the file with advice. The Visio test builds a minimal .vsdx zip of XML parts and reads
 * both its page list and one page's shapes.
 */
using System.IO.Compression;
using Headend.Core.Plans;
using Headend.Integrations.Drawings;
using Xunit;

namespace Headend.Tests.Integrations;

public sealed class DrawingImportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, deleted with its contents in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("headend-draw-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// DXF text alternates a group-code line and a value line, so the pairs are joined one per line
    /// with a final newline.
    /// </summary>
    private static string Dxf(params string[] body) => string.Join("\n", body) + "\n";

    [Fact]
    public void Dxf_layers_polyline_bulge_and_rotated_scaled_insert_come_through_in_feet()
    {
        var path = Path.Combine(_dir, "plan.dxf");
        // $INSUNITS 70 = 1 marks inches. Layer HIDDEN has a negative color, which DXF uses for a
        // switched-off layer. Block DOOR has base point (12,0) and one layer-0 line from (12,0) to
        // (24,0). The entities are a 120-inch wall line, a line on HIDDEN, a two-vertex polyline
        // whose first vertex has bulge 1, and an insert of DOOR at (60,60) with scale 2 and a 90°
        // rotation.
        File.WriteAllText(path, Dxf(
            "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "1", "0", "ENDSEC",
            "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER",
            "0", "LAYER", "2", "WALLS", "70", "0", "62", "7",
            "0", "LAYER", "2", "HIDDEN", "70", "0", "62", "-7",
            "0", "ENDTAB", "0", "ENDSEC",
            "0", "SECTION", "2", "BLOCKS",
            "0", "BLOCK", "8", "0", "2", "DOOR", "70", "0", "10", "12", "20", "0", "30", "0",
            "0", "LINE", "8", "0", "10", "12", "20", "0", "30", "0", "11", "24", "21", "0", "31", "0",
            "0", "ENDBLK", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "WALLS", "10", "0", "20", "0", "30", "0", "11", "120", "21", "0", "31", "0",
            "0", "LINE", "8", "HIDDEN", "10", "0", "20", "0", "11", "12", "21", "12",
            "0", "LWPOLYLINE", "8", "WALLS", "90", "2", "70", "0", "10", "0", "20", "0", "42", "1", "10", "24", "20", "0",
            "0", "INSERT", "8", "DOORS", "2", "DOOR", "10", "60", "20", "60", "30", "0", "41", "2", "42", "2", "50", "90",
            "0", "ENDSEC", "0", "EOF"));

        var r = CadFileReader.Read(path);

        // Units come from the header variable, so they are read, not guessed.
        Assert.Equal("inches", r.Units);
        Assert.False(r.UnitsGuessed);
        // The switched-off layer leaves nothing; the block's layer-0 line takes the insert's layer.
        Assert.Equal(new[] { "BG|DOORS", "BG|WALLS" }, r.Layers);
        // The three shapes are the wall line, the bulged polyline and the door's line; the line on
        // the HIDDEN layer yields nothing.
        Assert.Equal(3, r.Shapes.Count);

        var wall = r.Shapes[0];
        Assert.Equal(CadKind.Line, wall.Kind);
        // The 120-inch wall end becomes 120 / 12 = 10 feet.
        Assert.Equal(10, wall.Points[1].X, 9);

        // Bulge 1 is a half circle below the chord (counter-clockwise from (0,0) to (2,0) feet).
        var arc = r.Shapes[1];
        Assert.Equal(CadKind.Polyline, arc.Kind);
        // The half circle is sampled into 9 points. All of them lie 1 foot from the chord midpoint
        // (1,0), the lowest being (1,-1).
        Assert.Equal(9, arc.Points.Count);
        Assert.Contains(arc.Points, p => Math.Abs(p.X - 1) < 1e-9 && Math.Abs(p.Y + 1) < 1e-9);
        Assert.All(arc.Points, p => Assert.Equal(1, Pt.Distance(p, new Pt(1, 0)), 9));

        // The block's base point lands on the insertion point; scale 2 and 90° turn (12,0)-(24,0) into a run up.
        var door = r.Shapes[2];
        Assert.Equal("BG|DOORS", door.Layer);
        // Tracing the door line: subtracting the base point gives (0,0)-(12,0). Scale 2 gives
        // (0,0)-(24,0), and turning 90° gives (0,0)-(0,24). Moving to (60,60) gives
        // (60,60)-(60,84) inches, which is (5,5)-(5,7) feet.
        Assert.Equal(5, door.Points[0].X, 9);
        Assert.Equal(5, door.Points[0].Y, 9);
        Assert.Equal(5, door.Points[1].X, 9);
        Assert.Equal(7, door.Points[1].Y, 9);
    }

    [Fact]
    public void Dwg_is_refused_with_advice_to_send_a_dxf()
    {
        var path = Path.Combine(_dir, "plan.dwg");
        // A few header bytes under a .dwg name are enough for the reader to refuse the file with
        // InvalidDataException.
        File.WriteAllBytes(path, [0x41, 0x43, 0x31, 0x30, 0x33, 0x32]);
        var ex = Assert.Throws<InvalidDataException>(() => CadFileReader.Read(path));
        Assert.Contains("saved as a DXF", ex.Message);
        Assert.Contains("DWG files can't be read here", ex.Message);
    }

    [Fact]
    public void Vsdx_page_shape_and_its_text_are_read()
    {
        // Namespaces of the Visio main schema and of package relationships, used in the XML parts
        // below.
        const string v = "http://schemas.microsoft.com/office/visio/2012/main";
        const string r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var path = Path.Combine(_dir, "riser.vsdx");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Writes one zip entry; disposing the writer flushes and closes the entry before the
            // next one is created.
            void Put(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(xml);
            }
            Put("visio/document.xml", $"<VisioDocument xmlns='{v}'/>");
            // The page list names one page, "Riser", 11 by 8.5, whose r:id leads through
            // pages.xml.rels to page1.xml.
            Put("visio/pages/pages.xml",
                $"<Pages xmlns='{v}' xmlns:r='{r}'><Page ID='0' NameU='Riser'><PageSheet>" +
                "<Cell N='PageWidth' V='11'/><Cell N='PageHeight' V='8.5'/></PageSheet><Rel r:id='rId1'/></Page></Pages>");
            Put("visio/pages/_rels/pages.xml.rels",
                "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>" +
                "<Relationship Id='rId1' Type='http://schemas.microsoft.com/visio/2010/relationships/page' Target='page1.xml'/></Relationships>");
            // One shape with pin (3,2) and size 2 × 1. Its geometry moves to (0,0) and draws back
            // around to (0,0), and the shape carries the text MDF.
            Put("visio/pages/page1.xml",
                $"<PageContents xmlns='{v}'><Shapes><Shape ID='1' Type='Shape'>" +
                "<Cell N='PinX' V='3'/><Cell N='PinY' V='2'/><Cell N='Width' V='2'/><Cell N='Height' V='1'/>" +
                "<Section N='Geometry' IX='0'>" +
                "<Row T='MoveTo' IX='1'><Cell N='X' V='0'/><Cell N='Y' V='0'/></Row>" +
                "<Row T='LineTo' IX='2'><Cell N='X' V='2'/><Cell N='Y' V='0'/></Row>" +
                "<Row T='LineTo' IX='3'><Cell N='X' V='2'/><Cell N='Y' V='1'/></Row>" +
                "<Row T='LineTo' IX='4'><Cell N='X' V='0'/><Cell N='Y' V='1'/></Row>" +
                "<Row T='LineTo' IX='5'><Cell N='X' V='0'/><Cell N='Y' V='0'/></Row></Section>" +
                "<Text>MDF</Text></Shape></Shapes></PageContents>");
        }

        Assert.Equal("Riser", Assert.Single(VisioReader.Pages(path)).Name);
        var result = VisioReader.Read(path);

        var box = Assert.Single(result.Shapes, s => s.Kind == CadKind.Polyline);
        Assert.True(box.Closed);
        // The last geometry row returns to the start, so the polyline is marked closed with four
        // distinct points. Only its extents are checked, not where it is placed.
        Assert.Equal(4, box.Points.Count);
        Assert.Equal(2, box.Points.Max(p => p.X) - box.Points.Min(p => p.X), 9);
        Assert.Equal(1, box.Points.Max(p => p.Y) - box.Points.Min(p => p.Y), 9);
        // The shape's text comes back as a separate Text shape.
        Assert.Equal("MDF", Assert.Single(result.Shapes, s => s.Kind == CadKind.Text).Text);
    }
}
