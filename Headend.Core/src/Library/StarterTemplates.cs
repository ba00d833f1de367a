namespace Headend.Core.Library;

using System.Text.RegularExpressions;
using Headend.Core.Jobs;

/// <summary>
/// The starting point for filling in a part. Picking a template builds the port list and the
/// engineering characteristics the type needs, because those differ between brands, and typing
/// them in from zero is what turns an engineer off. Every value it produces still has to be
/// checked against the data sheet before it goes anywhere near the controller loading.
/// </summary>
public static class StarterTemplates
{
    public const string AutoSource = "Starter template (automatic, check the data sheet)";

    /// <summary>A named way to build a part's engineering.</summary>
    public sealed record Template(string Name, Func<PartEngineering> Build);

    /// <summary>
    /// The template for an item type from the schedule. Keyed by type key rather than the
    /// builder's enum, because the builder's Type dropdown is a separate dictionary that can add
    /// a type the engineering editor does not know yet. Returns null when there is nothing useful
    /// to prefill, which leaves the blank editor a line item already opens with.
    /// </summary>
    public static Template? ForItemType(string typeKey)
    {
        // The label is only used in names of types that share one template, so each still shows
        // its own type.
        var label = ComponentTypes.Get(typeKey).Label;
        static PortSpec Uses(PortType t, int n = 1) =>
            new() { TypeKey = t.Key, Direction = PortDirection.Uses, Count = n };

        // Each call builds a new list and engineering object, so a template can be built again
        // without sharing state between parts.
        PartEngineering Dev(params PortSpec[] ports) => new()
        {
            Kind = PartKind.FieldDevice,
            Ports = ports.ToList(),
            UsedFor = [typeKey],
            Source = "Starter template",
        };

        // Keys not listed here and not custom types return null, leaving the editor blank.
        return typeKey switch
        {
            "reader" => new Template("Card reader (uses 1 reader port)", () => Dev(Uses(PortTypes.Reader))),
            "keypad" => new Template("Keypad (uses 1 reader port)", () => Dev(Uses(PortTypes.Reader))),
            "dc" => new Template("Door contact (uses 1 input)", () => Dev(Uses(PortTypes.Input))),
            "motion" or "rex" or "ada" or "mushroom" or "panic" or "glassbreak" =>
                new Template($"{label} (uses 1 input)", () => Dev(Uses(PortTypes.Input))),
            "lock" => new Template("Lock / strike (uses 1 relay output)", () => Dev(Uses(PortTypes.Output))),
            "exit" => new Template("Exit device (uses 1 relay output)", () => Dev(Uses(PortTypes.Output))),
            "operator" => new Template("Auto door operator (uses 1 relay output)", () => Dev(Uses(PortTypes.Output))),
            "sounder" => new Template("Local sounder (uses 1 relay output)", () => Dev(Uses(PortTypes.Output))),
            "camera" or "intercom-station" => new Template($"{label} (uses 1 PoE port)", () => Dev(Uses(PortTypes.Poe))),
            "intercom" => new Template("Door intercom (uses 1 PoE port)", () => Dev(Uses(PortTypes.Poe))),

            // Anything without its own starter falls back to what the type simply is.
            _ when ComponentTypes.Custom(typeKey)?.Wiring is { } wiring => wiring switch
            {
                CustomWiring.Input => new Template($"{label} (uses 1 input)", () => Dev(Uses(PortTypes.Input))),
                CustomWiring.Output => new Template($"{label} (uses 1 relay output)", () => Dev(Uses(PortTypes.Output))),
                CustomWiring.ReaderPort => new Template($"{label} (uses 1 reader port)", () => Dev(Uses(PortTypes.Reader))),
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// Ports a board offers to others, as opposed to Uses in ForItemType, which marks a port a field
    /// device takes up.
    /// </summary>
    static PortSpec Has(PortType t, int n, string note = "") =>
        new() { TypeKey = t.Key, Direction = PortDirection.Provides, Count = n, Note = note };

    static PartEngineering Board(PartKind kind, params PortSpec[] ports) => new()
    {
        Kind = kind,
        Ports = ports.ToList(),
        Platforms = ["Lenel OnGuard"],
        Source = "Starter template",
    };

    /// <summary>
    /// The template an engineer can reach for from one part at a time. Q360 lines carry an
    /// exact model number, so there's no need for the whole library to be scanned to find one
    /// that fits. Null when nothing matches and the engineer just fills it in by hand.
    /// </summary>
    public static Template? SureFit(Part part)
    {
        // Part numbers and prefixes both pass through Normalize, so "LNL-M2220-CLX" and "lnl
        // m2220" both become "LNLM2220..." and match the "LNL-M2220" prefix.
        var pn = Normalize(part.PartNumber);
        var by = Known.Where(k => pn.StartsWith(Normalize(k.Prefix), StringComparison.Ordinal))
                      .Select(k => k.Template)
                      .ToList();
        // More than one prefix match is treated as no sure fit, so an ambiguous number returns
        // null rather than picking one.
        if (by.Count == 1) return by[0];

        // Sealed batteries name their specs in the description rather than the number.
        if (by.Count == 0 && part.Description.Contains("batter", StringComparison.OrdinalIgnoreCase)
            && TryBatteryFromText(part.Description) is { } bat)
        {
            // Only reached when no prefix matched at all; a description saying "batter" also
            // covers "batteries".
            return new Template($"Battery {bat.Volts} V {bat.Ah} Ah",
                                () => new PartEngineering
                                {
                                    Kind = PartKind.Battery,
                                    Voltage = bat.Volts,
                                    BatteryAh = bat.Ah,
                                    Source = "Starter template",
                                });
        }
        return null;
    }

    /// <summary>
    /// Every template that fits a part, in the order an engineer should reach for them.
    /// A sealed battery gets its volts and amp hours from the description.
    /// </summary>
    public static IReadOnlyList<Template> For(Part part, IEnumerable<string>? likelyItemTypes = null)
    {
        // Order matters: model-number matches first, then the battery guess, then item-type
        // templates, which is the order they are offered.
        var found = new List<Template>();

        var pn = Normalize(part.PartNumber);
        found.AddRange(Known.Where(k => pn.StartsWith(Normalize(k.Prefix), StringComparison.Ordinal))
                            .Select(k => k.Template));

        // Battery voltage and amp hours rarely survive as schedule columns, but they are
        // written into the description almost every time.
        if (part.Description.Contains("battery", StringComparison.OrdinalIgnoreCase)
            && TryBatteryFromText(part.Description) is { } bat)
        {
            // Unlike SureFit, this needs the full word "battery" and is added even when a prefix
            // also matched.
            found.Add(new Template($"Battery {bat.Volts} V {bat.Ah} Ah",
                                   () => new PartEngineering
                                   {
                                       Kind = PartKind.Battery,
                                       Voltage = bat.Volts,
                                       BatteryAh = bat.Ah,
                                       Source = "Starter template",
                                   }));
        }

        // Field devices: scheduled parts often come with no engineering at all, and a sensor
        // is worth prefilling from what it is, a reader takes a reader port, a contact an
        // input. The exact model is the engineer's to confirm.
        if (found.Count == 0 || likelyItemTypes is not null)
        {
            // Item-type templates are only guessed when nothing else fit; passing likelyItemTypes
            // adds them even after a model match. Templates whose name is already in the list are
            // skipped, so a part that reads as both "reader" and "keypad" still gets two distinct
            // entries.
            foreach (var type in likelyItemTypes ?? GuessItemTypes(part))
            {
                if (ForItemType(type) is { } t && found.All(x => x.Name != t.Name)) found.Add(t);
            }
        }
        return found;
    }

    /// <summary>
    /// Which builder item types a part plausibly is, from its category, subcategory and
    /// description. A guess is enough: the engineer filling the card is confirming it rather
    /// than typing from scratch.
    /// </summary>
    public static IEnumerable<string> GuessItemTypes(Part part)
    {
        // Plain substring checks, so short words like "rex", "pir" and "dps" also fire inside
        // longer words, and one part can yield several types.
        var text = $"{part.Category} {part.SubCategory} {part.Description}".ToLowerInvariant();
        if (text.Contains("reader")) yield return "reader";
        if (text.Contains("keypad")) yield return "keypad";
        if (text.Contains("contact") || text.Contains("position switch") || text.Contains("dps")) yield return "dc";
        if (text.Contains("request to exit") || text.Contains("rex")) yield return "rex";
        if (text.Contains("strike") || text.Contains("maglock") || text.Contains("mag lock") || text.Contains("lockset")) yield return "lock";
        if (text.Contains("camera")) yield return "camera";
        if (text.Contains("intercom")) yield return "intercom-station";
        if (text.Contains("motion") || text.Contains("pir")) yield return "motion";
        if (text.Contains("push button") || text.Contains("actuator")) yield return "ada";
    }

    // Prefix matching is deliberate, Lenel board numbers gain -CLX, -PH, -NM and refresh
    // letters.
    static readonly (string Prefix, Template Template)[] Known =
    [
        ("LNL-M2220", new Template("Lenel LNL-M2220 controller (2 readers, 8 in, 4 out)", () => Board(
            PartKind.Controller,
            Has(PortTypes.Reader, 2), Has(PortTypes.Input, 8), Has(PortTypes.Output, 4),
            Has(PortTypes.Rs485, 1, "Downstream modules"), Has(PortTypes.Ethernet, 1)))),
        ("LNL-1320", new Template("Lenel LNL-1320 dual reader interface (2 readers, 8 in, 4 out)", () => Board(
            PartKind.InterfaceBoard,
            Has(PortTypes.Reader, 2), Has(PortTypes.Input, 8), Has(PortTypes.Output, 4)))),
        ("LNL-1300", new Template("Lenel LNL-1300 single reader interface (1 reader, 2 in, 2 out)", () => Board(
            PartKind.InterfaceBoard,
            Has(PortTypes.Reader, 1), Has(PortTypes.Input, 2), Has(PortTypes.Output, 2)))),
        ("LNL-1100", new Template("Lenel LNL-1100 input control module (16 in, 2 out)", () => Board(
            PartKind.InterfaceBoard,
            Has(PortTypes.Input, 16), Has(PortTypes.Output, 2)))),
        ("LNL-1200", new Template("Lenel LNL-1200 output control module (16 out, 2 in)", () => Board(
            PartKind.InterfaceBoard,
            Has(PortTypes.Output, 16), Has(PortTypes.Input, 2)))),
        ("AL400ULX", new Template("Altronix AL400ULX power supply (12/24 VDC, 4 A)", () => new PartEngineering
        {
            Kind = PartKind.PowerSupply,
            OutputVoltage = 12, OutputAmps = 4,
            Source = "Starter template",
        })),
        ("EFLOW6NB", new Template("Altronix eFlow6NB power supply (12/24 VDC, 6 A)", () => new PartEngineering
        {
            Kind = PartKind.PowerSupply,
            OutputVoltage = 12, OutputAmps = 6,
            Source = "Starter template",
        })),
        ("PD16WCB", new Template("Altronix PD16WCB power distribution (16 outputs)", () => new PartEngineering
        {
            Kind = PartKind.PowerDistribution,
            OutputCount = 16,
            Ports = [Has(PortTypes.PowerOut, 16)],
            Source = "Starter template",
        })),
    ];

    /// <summary>
    /// Drops everything but letters and digits and uppercases them, so spacing, dashes and case
    /// never affect a prefix match.
    /// </summary>
    static string Normalize(string s) =>
        new(s.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>"12V 7Ah", "12vDC 40Ah".</summary>
    static (double Volts, double Ah)? TryBatteryFromText(string text)
    {
        // Volts and amp hours are not always right next to each other ("12VDC, 7Ah"). Any
        // comma between them is fine, "VDC," included.
        var m = Regex.Match(text, @"(\d{1,2})\s*v.*?(\d{1,3}(?:\.\d)?)\s*a\s*h", RegexOptions.IgnoreCase);
        // Fallback for text with no "Ah", such as "12V 7A" or "12VDC 7amp"; volts and amps must
        // sit close together here. Volts are one or two digits and amp hours take at most one
        // decimal, so "12V 7.5Ah" gives (12, 7.5).
        if (!m.Success) m = Regex.Match(text, @"(\d{1,2})\s*v(?:dc)?\s*(\d{1,3}(?:\.\d)?)\s*a(?:mp)?", RegexOptions.IgnoreCase);
        return m.Success
            && double.TryParse(m.Groups[1].Value, out var v)
            && double.TryParse(m.Groups[2].Value, out var ah)
            ? (v, ah) : null;
    }
}
