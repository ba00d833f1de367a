using System;
using System.Linq;
using Headend.Core.Jobs;
using Headend.Core.Library;
namespace Headend.Core.Plans;

/// <summary>
/// Standard vector device symbols for the floor plan. Each icon is a list of
/// stroked polylines in a unit box (x,y ∈ [-1,1], +y = up/north), and the
/// renderer maps them through the same world transform the room polygons use —
/// so a pin scales/rotates with its grid, and a PDF, the plan canvas and the
/// on-site capture map all draw byte-identical symbols. There are no image
/// assets: that keeps a plan fully round-trippable through one JSON document
/// (the API-first rule) and keeps camera-count guides a sibling vector overlay
/// (`render.modes.cameraCounts` is a flag, not a baked image).
///
/// Keys match `configuration/device-types.json` `planIcon.icon` — an icon's key
/// deliberately IS that vocabulary (camera-fixed/-bullet/-dome/-ptz/-multi/
/// -360/-lpr, intercom, door, speaker, motion, network, reader) so a library
/// entry can reference it without a translation table. The generic shapes
/// (circle, square, triangle, diamond, hexagon, circle-filled) belong to the
/// classic non-camera pin glyph set, which used the same unit-box stroke model;
/// they are fully covered here rather than re-routed through DrawSymbol.
/// </summary>
public static class DeviceIcons
{
    /// <summary>
    /// Door, Circle and CameraFixed are declared before All because static initialisers run in text
    /// order. If All came first, it would capture null for them.
    /// </summary>
    public static readonly DeviceIcon Door = new("door", "Door (box)", "Doors",
        [ Shut(P(-1, -1, 1, -1, 1, 1, -1, 1)), Open(P(-1, -0.2, 1, -0.2)) ]);

    /// <summary>The fallback glyph + the classic "circle" symbol.</summary>
    public static readonly DeviceIcon Circle = new("circle", "Circle", "General",
        [ Shut(Ring(0, 0, 0.8, 24)) ]);

    /// <summary>
    /// A 26° half-angle gives a 52° total field of view.
    /// </summary>
    public static readonly DeviceIcon CameraFixed = new("camera-fixed", "Camera, fixed", "Cameras",
        [ Shut(Ring(0, 0, 0.8, 24)) ], ConeHalfAngle: 26);

    public static readonly System.Collections.Generic.IReadOnlyList<DeviceIcon> All =
    [
        CameraFixed,
        // Camera, bullet — an elongated barrel (the real bullet-camera silhouette, collinear with the nose).
        new("camera-bullet", "Camera, bullet", "Cameras",
            [ Shut(P(-0.9, -0.45, 0.5, -0.45, 0.5, 0.45, -0.9, 0.45)),
              Shut(P(0.5, -0.3, 0.85, -0.3, 0.85, 0.3, 0.5, 0.3)) ],
            ConeHalfAngle: 24),
        // Camera, dome — a ring around a filled lens disc (no bogus centre mark: the lens sits on the
        // dome's centre `at` point, so any glyph there would read as a second, offset pin).
        new("camera-dome", "Camera, dome", "Cameras",
            [ Shut(Ring(0, 0, 0.8, 24)), Shut(Ring(0, 0, 0.35, 16), fill: true) ],
            ConeHalfAngle: 30),
        // Camera, PTZ — dome body plus four directional heads: the up/left heads and the right/down heads
        // are two mirrored arrow *pairs* (shaft + a head to each side), so the two tilt arrows never
        // collide into an X and the two pan arrows read as a left/right pair.
        new("camera-ptz", "Camera, PTZ", "Cameras",
            [ Shut(Ring(0, 0, 0.8, 24)),
              Shut(Ring(0, 0, 0.3, 16), fill: true),
              Open(P(0, 0.85, 0, 1.25)),
              Open(P(-0.15, 1.1, 0, 1.25, 0.15, 1.1)),      // up (shaft + head, mirrored)
              Open(P(0, -0.85, 0, -1.25)),
              Open(P(-0.15, -1.1, 0, -1.25, 0.15, -1.1)),   // down
              Open(P(0.85, 0, 1.25, 0)),
              Open(P(1.1, -0.15, 1.25, 0, 1.1, 0.15)),      // right
              Open(P(-0.85, 0, -1.25, 0)),
              Open(P(-1.1, -0.15, -1.25, 0, -1.1, 0.15)) ]), // left
        // Camera, multi-sensor — a housing below a 180° lens arc, with the two field lines opening 80° each side.
        new("camera-multi", "Camera, multi-sensor 180°", "Cameras",
            [ Shut(P(-0.8, 0, 0.8, 0, 0.8, -0.35, -0.8, -0.35)),
              Open(Arc(0.8, 0, 180)) ],
            ConeHalfAngle: 80),
        // Camera, 360° / fisheye — round housing with concentric fisheye rings.
        new("camera-360", "Camera, 360° / fisheye", "Cameras",
            [ Shut(Ring(0, 0, 0.8, 24)), Shut(Ring(0, 0, 0.5, 20)),
              Shut(Ring(0, 0, 0.2, 12), fill: true) ]),
        // Camera, LPR — bullet housing with a plate glyph.
        new("camera-lpr", "Camera, LPR", "Cameras",
            [ Shut(P(-0.9, -0.45, 0.5, -0.45, 0.5, 0.45, -0.9, 0.45)),
              Open(P(-0.6, -0.2, -0.6, 0.2)),
              Open(P(-0.6, 0, -0.2, 0)),
              Open(P(-0.2, -0.2, -0.2, 0.2)) ],
            ConeHalfAngle: 10),
        // Generic symbols for the door-pin glyph options (no engineering verbiage attached).
        Circle,
        new("circle-filled", "Circle, filled", "General", [ Shut(Ring(0, 0, 0.8, 24), fill: true) ]),
        new("square", "Square", "General", [ Shut(P(-0.8, -0.8, 0.8, -0.8, 0.8, 0.8, -0.8, 0.8)) ]),
        new("triangle", "Triangle", "General", [ Shut(P(0, 0.9, 0.85, -0.65, -0.85, -0.65)) ]),
        new("diamond", "Diamond", "General", [ Shut(P(0, 0.95, 0.95, 0, 0, -0.95, -0.95, 0)) ]),
        new("hexagon", "Hexagon", "General", [ Shut(Ring(0, 0, 0.9, 6)) ]),
        Door,
        // Speaker — trapezoidal horn.
        new("speaker", "Speaker", "Other devices",
            [ Shut(P(-0.8, -0.35, -0.3, -0.35, 0.5, -0.8, 0.5, 0.8, -0.3, 0.35, -0.8, 0.35)) ]),
        // Intercom — panel with a lens ring and speaker slots (distinct from plain speaker + reader).
        new("intercom", "Intercom", "Other devices",
            [ Shut(P(-0.6, -0.9, 0.6, -0.9, 0.6, 0.9, -0.6, 0.9)),
              Shut(Ring(0, 0.35, 0.25, 12)),
              Open(P(-0.3, -0.3, 0.3, -0.3)),
              Open(P(-0.3, -0.55, 0.3, -0.55)) ]),
        // Motion detector — head + arc fan.
        new("motion", "Motion detector", "Other devices",
            [ Shut([.. Arc(0.9, 200, 340), new Pt(0, 0)]),
              Open(Arc(0.55, 220, 320)) ]),
        // Card reader — body with a card-slot rectangle.
        new("reader", "Card reader", "Other devices",
            [ Shut(P(-0.5, -0.85, 0.5, -0.85, 0.5, 0.85, -0.5, 0.85)),
              Shut(P(-0.3, 0.2, 0.3, 0.2, 0.3, 0.6, -0.3, 0.6)) ]),
        // Network / IP device — box with an Ethernet-port cluster.
        new("network", "Network device", "Other devices",
            [ Shut(P(-0.9, -0.5, 0.9, -0.5, 0.9, 0.5, -0.9, 0.5)),
              Open(P(-0.5, -0.5, -0.5, -0.2)),
              Open(P(0, -0.5, 0, -0.2)),
              Open(P(0.5, -0.5, 0.5, -0.2)) ])
    ];

    /// <summary>
    /// ToDictionary throws on a repeated key, so two entries in All with the same Key stop the type
    /// from initialising. Door, Circle and CameraFixed are each listed once, so they resolve by key
    /// to these same instances.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, DeviceIcon> ByKey =
        All.ToDictionary(i => i.Key);

    // ---- geometry helpers (in the unit box) ----

    private static System.Collections.Generic.List<Pt> P(params double[] xy)
    {
        var list = new System.Collections.Generic.List<Pt>();
        // The coordinates are read in x,y pairs. A trailing odd value is dropped silently, and an
        // empty array gives an empty list.
        for (var i = 0; i + 1 < xy.Length; i += 2) list.Add(new Pt(xy[i], xy[i + 1]));
        return list;
    }

    /// <summary>
    /// The ring has n points with the first point not repeated. Shut closes the loop, so n=6 gives
    /// a hexagon with a vertex on +x.
    /// </summary>
    private static System.Collections.Generic.List<Pt> Ring(double cx, double cy, double r, int n = 24) =>
        [.. Enumerable.Range(0, n).Select(i => new Pt(cx + r * Math.Cos(2 * Math.PI * i / n),
                                                      cy + r * Math.Sin(2 * Math.PI * i / n)))];

    /// <summary>Arc of radius r from angle fromDeg to toDeg (degrees; 0 = +x, 90 = +y).</summary>
    private static System.Collections.Generic.List<Pt> Arc(double r, double fromDeg, double toDeg, int n = 12) =>
        [.. Enumerable.Range(0, n + 1).Select(i => fromDeg + (toDeg - fromDeg) * i / n)
                                      .Select(a => new Pt(r * Math.Cos(a * Math.PI / 180), r * Math.Sin(a * Math.PI / 180)))];

    /// <summary>
    /// An open stroke is never filled. Only Shut can set Fill.
    /// </summary>
    private static (System.Collections.Generic.List<Pt> Points, bool Closed, bool Fill) Open(
        System.Collections.Generic.List<Pt> p) => (p, false, false);

    private static (System.Collections.Generic.List<Pt> Points, bool Closed, bool Fill) Shut(
        System.Collections.Generic.List<Pt> p, bool fill = false) => (p, true, fill);

    /// <summary>
    /// Null, empty and unknown keys all return null rather than throwing. Lookup is case-sensitive
    /// under the default string comparer.
    /// </summary>
    public static DeviceIcon? Get(string? key) => key is { Length: > 0 } && ByKey.TryGetValue(key, out var i) ? i : null;

    /// <summary>
    /// The icon a pin actually draws with: its explicit choice, else its own door
    /// glyph, else the standard device symbol resolved through the device type's
    /// `planIcon.icon`, else the plain circle. This single rule is the
    /// "devices always show with icons in the library, respondable on the job,
    /// editable in the library" contract: every renderer (plan canvas, PDF,
    /// on-site capture map) calls this one resolver, so a placed camera is a
    /// camera consistently wherever the plan is seen.
    /// </summary>
    public static DeviceIcon For(PlanPlacement pin, JobDesign job, PartIndex parts)
    {
        // An unknown or empty Icon key counts as no choice, so the lookup falls through to the
        // next rule instead of failing.
        var chosen = Get(pin.Icon);
        if (chosen is not null) return chosen;
        // A pin bound to a door shows the door glyph even when it also carries a DeviceId. Only an
        // explicit Icon can override this.
        if (pin.DoorId is not null) return Door;
        // A DeviceId that matches no job device resolves to null. StandardFor then returns the
        // circle, so a dangling reference still draws a pin.
        var dev = pin.DeviceId is { } devId ? job.Devices.FirstOrDefault(d => d.Id == devId) : null;
        return StandardFor(dev, parts);
    }

    /// <summary>
    /// The "devices always show with icons" fallback: a placed device's icon
    /// comes from its BOM part's `planIcon.icon`, else its device type's, else
    /// the plain circle. Part override wins because it is the user's explicit
    /// library edit for that exact SKU; type-level is the shared vocabulary.
    /// </summary>
    public static DeviceIcon StandardFor(Device? dev, PartIndex parts)
    {
        if (dev is null) return Circle;
        // The part's PlanIcon key wins whenever it names a known icon. If the part is missing or
        // its key is unknown, the type mapping takes over.
        var pk = Get(parts.Get(dev.PartId)?.Engineering.PlanIcon);
        if (pk is not null) return pk;
        // A part-level planIcon wins over this built-in type mapping. A Get miss here, or an
        // unlisted type, falls through to the plain circle through the ?? below.
        return dev.TypeKey switch
        {
            "camera" => CameraFixed,
            "speaker" => Get("speaker"),
            "intercom-station" => Get("intercom"),
            "motion" => Get("motion"),
            "network" => Get("network"),
            _ => Circle
        } ?? Circle;
    }

    /// <summary>Strokes transformed into world: scaled by <paramref name="radius"/> (metres), rotated by degrees clockwise, translated by <paramref name="at"/>.</summary>
    public static System.Collections.Generic.IEnumerable<(System.Collections.Generic.List<Pt> Points, bool Closed, bool Fill)>
        Strokes(DeviceIcon icon, Pt at, double radius, double rotationDeg)
    {
        // Positive rotationDeg turns a stroke counter-clockwise in the +y-up unit box, because
        // (x·cos − y·sin, x·sin + y·cos) is the standard CCW rotation. With rotationDeg 90, the
        // unit point (1,0) maps to at + (0, radius).
        var ang = rotationDeg * Math.PI / 180;
        var cos = Math.Cos(ang); var sin = Math.Sin(ang);
        foreach (var s in icon.Strokes)
            yield return (s.Points.Select(p => at + new Pt(
                (p.X * cos - p.Y * sin) * radius,
                (p.X * sin + p.Y * cos) * radius)).ToList(), s.Closed, s.Fill);
    }

    /// <summary>Two field-of-view radial lines world-space, for the icon's coneHalfAngle (empty when 0).</summary>
    public static System.Collections.Generic.IEnumerable<(Pt From, Pt To)>
        Cone(DeviceIcon icon, Pt at, double radius, double rotationDeg)
    {
        // A cone half-angle of zero or less yields no lines, so icons with no cone never draw a
        // field of view. The PTZ, 360° and generic icons are all like this.
        if (icon.ConeHalfAngle <= 0) yield break;
        // The length scales with the pin, so the field lines grow with the symbol. With radius 0.5
        // m each line is 1.1 m long.
        var len = radius * 2.2; // lines run 2.2r into the room
        foreach (var sign in new[] { -1.0, 1.0 })
        {
            // The angle is measured from +x, counter-clockwise, the same way the stroke rotation
            // is. An icon at rotation 0 therefore looks along +x. For camera-fixed at 45°, the two
            // lines sit at 19° and 71°.
            var ang = (rotationDeg + sign * icon.ConeHalfAngle) * Math.PI / 180;
            yield return (at, at + new Pt(Math.Cos(ang) * len, Math.Sin(ang) * len));
        }
    }
}
