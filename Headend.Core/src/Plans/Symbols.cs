using System;
using System.Collections.Generic;
using System.Linq;

namespace Headend.Core.Plans;

/// <summary>
/// The symbol library: vector shapes in unit coordinates, placed on the canvas by
/// rotation, scale and translation. Strokes are open polylines or closed outlines;
/// only a few shapes (diode, junction, closet) are filled.
/// </summary>
public static class Symbols
{
    /// <summary>
    /// Builds a point list from flat x,y pairs. An odd trailing value is dropped, so P(1, 2, 3)
    /// yields one point; an empty call yields an empty list.
    /// </summary>
    private static List<Pt> P(params double[] xy)
    {
        var list = new List<Pt>();
        for (var i = 0; i + 1 < xy.Length; i += 2)
            list.Add(new Pt(xy[i], xy[i + 1]));
        return list;
    }

    /// <summary>
    /// Shared pin pair at the ends of the horizontal lead, used by every two-terminal symbol.
    /// Symbols holding this list share one instance.
    /// </summary>
    static readonly List<Pt> TwoPins = P(-1, 0, 1, 0);

    // Circle approximations for IEC-style symbols (lamp, relay coil) — n=24 is
    // plenty at symbol scale.
    private static List<Pt> Circle(double cx, double cy, double r, int n = 24) =>
        Enumerable.Range(0, n).Select(i =>
        {
            // Points run counter-clockwise from angle zero, so the first point sits at (cx + r,
            // cy). With n = 24 each step is 15 degrees.
            var a = 2 * Math.PI * i / n;
            return new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }).ToList();

    // Stroke helpers: Open is a polyline, Shut a closed outline that may be filled.
    private static (List<Pt> Pts, bool Closed, bool Fill) Open(List<Pt> p) => (p, false, false);
    /// <summary>
    /// A stroke made with Shut is always closed; fill only matters for closed strokes, since Open
    /// always sets both flags false.
    /// </summary>
    private static (List<Pt> Pts, bool Closed, bool Fill) Shut(List<Pt> p, bool fill = false) => (p, true, fill);

    /// <summary>
    /// Keys must be unique across this list and Closet, because the lookup dictionary below throws
    /// on a duplicate key during type initialisation.
    /// </summary>
    public static readonly IReadOnlyList<SymbolDef> All =
    [
        new("resistor", "Resistor", "Components", "",
            [Open(P(-1, 0, -0.6, 0, -0.5, 0.25, -0.3, -0.25, -0.1, 0.25, 0.1, -0.25, 0.3, 0.25, 0.5, -0.25, 0.6, 0, 1, 0))],
            TwoPins),
        new("eol", "EOL resistor", "Components", "EOL",
            [Open(P(-1, 0, -0.6, 0, -0.5, 0.25, -0.3, -0.25, -0.1, 0.25, 0.1, -0.25, 0.3, 0.25, 0.5, -0.25, 0.6, 0, 1, 0))],
            TwoPins),
        new("diode", "Diode", "Components", "",
            [
                Open(P(-1, 0, -0.3, 0)),
                Shut(P(-0.3, 0.3, -0.3, -0.3, 0.3, 0), fill: true),
                Open(P(0.3, 0.3, 0.3, -0.3)),
                Open(P(0.3, 0, 1, 0)),
            ],
            TwoPins),
        new("capacitor", "Capacitor", "Components", "",
            [
                Open(P(-1, 0, -0.1, 0)),
                Open(P(-0.1, 0.35, -0.1, -0.35)),
                Open(P(0.1, 0.35, 0.1, -0.35)),
                Open(P(0.1, 0, 1, 0)),
            ],
            TwoPins),
        new("fuse", "Fuse", "Power", "",
            [
                Open(P(-1, 0, 1, 0)),
                Shut(P(-0.5, -0.15, 0.5, -0.15, 0.5, 0.15, -0.5, 0.15)),
            ],
            TwoPins),
        new("battery", "Battery", "Power", "",
            [
                Open(P(-1, 0, -0.15, 0)),
                Open(P(-0.15, 0.4, -0.15, -0.4)),
                Open(P(0.15, 0.2, 0.15, -0.2)),
                Open(P(0.15, 0, 1, 0)),
                Open(P(-0.45, 0.45, -0.25, 0.45)),
                Open(P(-0.35, 0.35, -0.35, 0.55)),
            ],
            TwoPins),
        new("ground", "Ground", "Power", "",
            [
                Open(P(0, 0.6, 0, 0)),
                Open(P(-0.4, 0, 0.4, 0)),
                Open(P(-0.25, -0.15, 0.25, -0.15)),
                Open(P(-0.1, -0.3, 0.1, -0.3)),
            ],
            [new Pt(0, 0.6)]),
        new("power-supply", "Power supply", "Power", "PS",
            [
                Shut(P(-0.6, -0.4, 0.6, -0.4, 0.6, 0.4, -0.6, 0.4)),
                Open(P(-1, 0.2, -0.6, 0.2)),
                Open(P(-1, -0.2, -0.6, -0.2)),
                Open(P(0.6, 0.2, 1, 0.2)),
                Open(P(0.6, -0.2, 1, -0.2)),
            ],
            P(-1, 0.2, -1, -0.2, 1, 0.2, 1, -0.2)),
        new("contact-no", "Contact, normally open", "Relays & switches", "NO",
            [
                Open(P(-1, 0, -0.15, 0)),
                Open(P(-0.15, 0.3, -0.15, -0.3)),
                Open(P(0.15, 0.3, 0.15, -0.3)),
                Open(P(0.15, 0, 1, 0)),
            ],
            TwoPins),
        new("contact-nc", "Contact, normally closed", "Relays & switches", "NC",
            [
                Open(P(-1, 0, -0.15, 0)),
                Open(P(-0.15, 0.3, -0.15, -0.3)),
                Open(P(0.15, 0.3, 0.15, -0.3)),
                Open(P(0.15, 0, 1, 0)),
                Open(P(-0.3, -0.35, 0.3, 0.35)), // the diagonal bar marking it normally closed
            ],
            TwoPins),
        // IEC 60617 relay coil — a circle between the pins.
        new("coil", "Relay coil", "Relays & switches", "K",
            [
                Open(P(-1, 0, -0.35, 0)),
                Shut(Circle(0, 0, 0.35)),
                Open(P(0.35, 0, 1, 0)),
            ],
            TwoPins),
        // Switch symbols: a blade between two small open terminal circles.
        new("switch-no", "Switch, normally open", "Relays & switches", "",
            [
                Open(P(-1, 0, -0.4, 0)),
                Shut(Circle(-0.4, 0, 0.06)),
                Open(P(-0.4, 0, 0.35, 0.35)),
                Shut(Circle(0.4, 0, 0.06)),
                Open(P(0.4, 0, 1, 0)),
            ],
            TwoPins),
        new("switch-nc", "Switch, normally closed", "Relays & switches", "",
            [
                Open(P(-1, 0, -0.4, 0)),
                Shut(Circle(-0.4, 0, 0.06)),
                Open(P(-0.4, 0, 0.45, -0.08)),
                Shut(Circle(0.4, 0, 0.06)),
                Open(P(0.4, 0, 1, 0)),
            ],
            TwoPins),
        // Push button (NO) — two terminal circles with a bar and an actuator above.
        new("pushbutton", "Push button (NO)", "Relays & switches", "",
            [
                Open(P(-1, 0, -0.35, 0)),
                Shut(Circle(-0.35, 0, 0.06)),
                Shut(Circle(0.35, 0, 0.06)),
                Open(P(0.35, 0, 1, 0)),
                // actuator mechanism
                Open(P(-0.45, 0.25, 0.45, 0.25)),
                Open(P(0, 0.25, 0, 0.55)),
                Open(P(-0.15, 0.55, 0.15, 0.55)),
            ],
            TwoPins),
        // Lamp / indicator — a circle with a central X.
        new("lamp", "Lamp / indicator", "Components", "",
            [
                Open(P(-1, 0, -0.35, 0)),
                Shut(Circle(0, 0, 0.35)),
                Open(P(-0.25, -0.25, 0.25, 0.25)),
                Open(P(-0.25, 0.25, 0.25, -0.25)),
                Open(P(0.35, 0, 1, 0)),
            ],
            TwoPins),
        new("terminal", "Terminal", "Wiring", "",
            [Shut(Circle(0, 0, 0.12), fill: false)],
            [new Pt(0, 0)]),
        new("junction", "Junction (wires joined)", "Wiring", "",
            [Shut(Circle(0, 0, 0.08, 12), fill: true)],
            [new Pt(0, 0)]),
        // Terminal strip: a box with four positions, pins on both sides.
        new("terminal-strip", "Terminal strip (4)", "Wiring", "TB",
            [
                Shut(P(-0.3, -1, 0.3, -1, 0.3, 1, -0.3, 1), fill: false),
                Open(P(-0.3, -0.5, 0.3, -0.5)),
                Open(P(-0.3, 0, 0.3, 0)),
                Open(P(-0.3, 0.5, 0.3, 0.5)),
            ],
            P(-0.3, 0.75, -0.3, 0.25, -0.3, -0.25, -0.3, -0.75,
              0.3, 0.75, 0.3, 0.25, 0.3, -0.25, 0.3, -0.75)),
    ];

    /// The closet / IDF plan symbol: a square frame with a filled half. Kept out of
    /// <see cref="All"/>, but still found through <see cref="Get"/>.
    public static readonly SymbolDef Closet = new(
        "closet", "Closet / IDF", "Plan", "IDF",
        [
            Shut(P(-0.8, -0.8, 0.8, -0.8, 0.8, 0.8, -0.8, 0.8), fill: false), // frame
            Shut(P(-0.8, -0.8, 0.8, -0.8, 0.8, 0.8), fill: true),             // fill
        ], [new Pt(0, 0)]);

    /// <summary>
    /// Closet is appended here so Get finds it even though callers enumerating All never see it.
    /// </summary>
    private static readonly Dictionary<string, SymbolDef> ByKey =
        All.Append(Closet).ToDictionary(s => s.Key);

    /// <summary>
    /// Returns null for an unknown key instead of throwing; Strokes and Pins rely on that to
    /// produce nothing.
    /// </summary>
    public static SymbolDef? Get(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// One instance: rotate (degrees, counter-clockwise positive), scale, translate to
    /// entity.Points[0].
    /// </summary>
    public static Pt Place(CadEntity e, Pt local)
    {
        // Rotation is in degrees and is converted to radians for Math.Sin and Math.Cos.
        var th = e.Rotation * Math.PI / 180;
        // Scale is applied before rotation, so Size stretches both axes equally about the local
        // origin.
        var lx = local.X * e.Size;
        var ly = local.Y * e.Size;
        // An entity with no points is placed at the canvas origin rather than failing.
        var origin = e.Points.Count > 0 ? e.Points[0] : new Pt(0, 0);
        // Standard counter-clockwise rotation then translation. With Size 2, Rotation 90 and
        // origin (10, 5), local (1, 0) scales to (2, 0), rotates to (0, 2) and lands at (10, 7).
        return new Pt(
            origin.X + lx * Math.Cos(th) - ly * Math.Sin(th),
            origin.Y + lx * Math.Sin(th) + ly * Math.Cos(th));
    }

    /// <summary>
    /// Yields nothing when the symbol key is unknown; each stroke keeps its closed and fill flags
    /// and only its points are transformed.
    /// </summary>
    public static IEnumerable<SymbolStroke> Strokes(CadEntity e)
    {
        var def = Get(e.SymbolKey);
        if (def == null) yield break;
        foreach (var (pts, closed, fill) in def.Strokes)
            yield return new SymbolStroke([.. pts.Select(p => Place(e, p))], closed, fill);
    }

    /// <summary>
    /// Pins go through the same transform as strokes, so wires attach where the drawn leads end. An
    /// unknown key gives an empty sequence.
    /// </summary>
    public static IEnumerable<Pt> Pins(CadEntity e) =>
        Get(e.SymbolKey)?.Pins.Select(p => Place(e, p)) ?? [];

    /// <summary>Where a symbol's label sits — above-left of the symbol's origin,
    /// offset in proportion to its size.</summary>
    public static Pt LabelAt(CadEntity e) =>
        (e.Points.Count > 0 ? e.Points[0] : new Pt(0, 0)) + new Pt(-0.4 * e.Size, 0.55 * e.Size);
}
