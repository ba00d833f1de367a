namespace Headend.Core.Plans;

/// <summary>One drawing object: a line, shape, hatch or text. Positions are in feet.</summary>
public sealed class CadEntity
{
    /// <summary>
    /// The Id is kept by Clone, so copies made with Clone share identity with their source; give a
    /// fresh Guid when a distinct object is wanted.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public CadKind Kind { get; set; }

    /// <summary>Devices, pathways, notes, markup, or background (incl. imported client geometry).</summary>
    public string Layer { get; set; } = PlanLayer.Notes;

    /// <summary>Line start/end, polyline vertices, or rectangle corners.</summary>
    public List<Pt> Points { get; set; } = new();

    /// <summary>Polylines only: join the last vertex back to the first.</summary>
    public bool Closed { get; set; }

    /// <summary>Text body for Note entities. Ignored by everything else.</summary>
    public string Text { get; set; } = "";

    // Stroke look. Empty color means "inherit the layer".
    public string Color { get; set; } = "";
    /// <summary>Outline width multiplier. Same convention as PlacedDetail.StrokeEmphasis.</summary>
    public double LineWeight { get; set; }
    /// <summary>
    /// Solid when LineTypes.Pattern returns null for this value.
    /// </summary>
    public LineType LineType { get; set; }
    /// <summary>Solid-fill the shape instead of hatching (closed shapes only).</summary>
    public bool Filled { get; set; }
    /// <summary>
    /// Closed shapes only, like Filled; hatch and fill are drawn only when IsClosedShape holds.
    /// </summary>
    public string FillColor { get; set; } = "";
    /// <summary>Device entities only: the SymbolCatalog key they draw from.</summary>
    public string SymbolKey { get; set; } = "";

    /// <summary>Clockwise rotation about the entity's start point. 0 when omitted.</summary>
    public double Rotation { get; set; }
    /// <summary>Device entities only: symbol size multiplier. 1 when omitted.</summary>
    public double Size { get; set; } = 1;

    public double TextHeight { get; set; } = 1;
    public bool Bold { get; set; }
    public TextAnchor Anchor { get; set; }

    /// <summary>Shared by a wall text's halo rectangle and its text so move/copy keep them married.</summary>
    public Guid? Group { get; set; }

    /// <summary>
    /// Dimensions.Lay measures along x for Horizontal, along y for Vertical, and along the
    /// first-to-second point direction for any other value.
    /// </summary>
    public DimKind DimKind { get; set; }

    /// <summary>
    /// None makes Hatching.Lines return no segments at all.
    /// </summary>
    public HatchPattern Hatch { get; set; }
    /// <summary>Gap between hatch lines in paper inches. 0.08 by default.</summary>
    public double HatchSpacing { get; set; } = 0.08;

    public Guid? LocationId { get; set; }

    /// <summary>A new object with the same Id, look and geometry.</summary>
    public CadEntity Clone() => new()
    {
        Id = Id, Kind = Kind, Layer = Layer, Points = [.. Points], Closed = Closed,
        Text = Text, TextHeight = TextHeight, Color = Color, LineWeight = LineWeight,
        LineType = LineType, Filled = Filled, FillColor = FillColor, SymbolKey = SymbolKey,
        Rotation = Rotation, Size = Size, Bold = Bold, Anchor = Anchor, Group = Group,
        DimKind = DimKind, Hatch = Hatch, HatchSpacing = HatchSpacing, LocationId = LocationId,
    };

    /// <summary>Apply another object's stroke look in place. Geometry and Kind stay.</summary>
    public void CopyLook(CadEntity from)
    {
        // Only look fields are copied; Text, TextHeight, Bold, Rotation, Size and SymbolKey stay,
        // as do Points, Layer and Group.
        Color = from.Color; LineWeight = from.LineWeight; LineType = from.LineType;
        Filled = from.Filled; FillColor = from.FillColor;
        Hatch = from.Hatch; HatchSpacing = from.HatchSpacing;
    }

    /// <summary>True for shapes that carry an interior: hatch and fill apply only to these.</summary>
    public bool IsClosedShape => Kind is CadKind.Rect or CadKind.Circle
        || (Kind == CadKind.Polyline && Closed);
}
