/*
 * Defines the kinds of job components, grouped into door, standalone and head-end scopes, plus a
 * static registry that resolves stored keys to those kinds. The built-in types are fixed at type
 * initialization. UseCustom replaces a shared, process-wide set of job-defined door types, which
 * every later call to All, ForDoors, Custom and Get reads. Get always returns a type, creating a
 * placeholder for keys it doesn't know. CustomItemType.NewKey builds the "x-" keys used by custom
 * types, and those cannot collide with any built-in key.
 */
namespace Headend.Core.Jobs;

/// <summary>Where a component lives in the take-off model.</summary>
public enum ComponentScope
{
    /// <summary>Belongs to a door (reader, lock, DC, REX...).</summary>
    Door,

    /// <summary>A standalone device of its own (camera, intercom unit, motion...).</summary>
    Standalone,

    /// <summary>Head-end equipment (controller, PSU, UPS, rack...).</summary>
    HeadEnd,

    /// <summary>Other names: equipment lives in a closet; a standalone device sits at a point in a room.</summary>
    Closet = HeadEnd,
    /// <summary>
    /// These aliases share the underlying value of Standalone (and Closet shares HeadEnd's), so
    /// ComponentScope.Room == ComponentScope.Standalone is true and nothing at runtime can tell the
    /// alias names apart.
    /// </summary>
    Point = Standalone,
    Room = Standalone,
}

/// <summary>
/// A type of job component: the physical kind of device, with the scope it
/// belongs to and an optional catalog category hint.
/// </summary>
public sealed record ComponentType(
    string Key,
    string Label,
    string ShortLabel,
    ComponentScope Scope,
    string? CategoryHint = null);

/// <summary>The built-in component types plus the job's custom door item types.</summary>
public static class ComponentTypes
{
    // ---- Door components ------------------------------------------------

    public static readonly ComponentType Reader = new(
        "reader", "Card Reader", "Reader", ComponentScope.Door, "Access Control");

    public static readonly ComponentType Lock = new(
        "lock", "Lock / Strike", "Lock", ComponentScope.Door, "Door Hardware");

    public static readonly ComponentType DoorContact = new(
        "dc", "Door Contact", "DC", ComponentScope.Door, "Sensors & Detectors");

    public static readonly ComponentType Rex = new(
        "rex", "Request to Exit (REX)", "REX", ComponentScope.Door, "Sensors & Detectors");

    public static readonly ComponentType ExitDevice = new(
        "exit", "Exit Device (Panic Bar)", "Exit Dev", ComponentScope.Door, "Door Hardware");

    public static readonly ComponentType AdaButton = new(
        "ada", "ADA Push Button", "ADA", ComponentScope.Door, "Power Doors");

    public static readonly ComponentType MushroomButton = new(
        "mushroom", "Mushroom / Emergency Button", "Mushroom", ComponentScope.Door);

    public static readonly ComponentType Keypad = new(
        "keypad", "Keypad", "Keypad", ComponentScope.Door, "Access Control");

    public static readonly ComponentType Intercom = new(
        "intercom", "Intercom", "Intercom", ComponentScope.Door, "Intercoms");

    public static readonly ComponentType AutoOperator = new(
        "operator", "Auto Door Operator", "Operator", ComponentScope.Door, "Power Doors");

    public static readonly ComponentType PowerTransfer = new(
        "transfer", "Power Transfer / Hinge", "Transfer", ComponentScope.Door, "Door Hardware");

    public static readonly ComponentType LocalSounder = new(
        "sounder", "Local Sounder", "Sounder", ComponentScope.Door);

    public static readonly ComponentType DoorOther = new(
        "door-other", "Other (door)", "Other", ComponentScope.Door);

    // ---- Standalone components -----------------------------------------

    public static readonly ComponentType Camera = new(
        "camera", "Camera", "Camera", ComponentScope.Standalone, "Camera");

    /// <summary>
    /// Short labels are not unique: this shares "Intercom" with the door Intercom, and "Other" is
    /// used three times, so keys, not short labels, must identify a type.
    /// </summary>
    public static readonly ComponentType IntercomStation = new(
        "intercom-station", "Intercom Station", "Intercom", ComponentScope.Standalone, "Intercoms");

    public static readonly ComponentType Motion = new(
        "motion", "Motion Detector", "Motion", ComponentScope.Standalone, "Sensors & Detectors");

    public static readonly ComponentType GlassBreak = new(
        "glassbreak", "Glass Break", "Glass Break", ComponentScope.Standalone, "Sensors & Detectors");

    public static readonly ComponentType Panic = new(
        "panic", "Panic / Duress Button", "Panic", ComponentScope.Standalone);

    public static readonly ComponentType IntrusionKeypad = new(
        "ids-keypad", "Intrusion Keypad", "IDS Keypad", ComponentScope.Standalone, "Intrusion Detection");

    public static readonly ComponentType Speaker = new(
        "speaker", "Speaker / Paging", "Speaker", ComponentScope.Standalone, "Audio Systems");

    public static readonly ComponentType NetworkDevice = new(
        "network", "Network Device", "Network", ComponentScope.Standalone, "Network Equipment");

    public static readonly ComponentType Other = new(
        "other", "Other Device", "Other", ComponentScope.Standalone);

    // ---- Head-end equipment --------------------------------------------

    public static readonly ComponentType Controller = new(
        "controller", "Controller", "Controller", ComponentScope.HeadEnd, "Access Control");

    public static readonly ComponentType IoBoard = new(
        "io-board", "Interface Board", "Board", ComponentScope.HeadEnd, "Access Control");

    public static readonly ComponentType PowerSupply = new(
        "power-supply", "Power Supply", "PSU", ComponentScope.HeadEnd, "Electrical Component");

    public static readonly ComponentType PowerDistribution = new(
        "power-dist", "Power Distribution", "Pwr Dist", ComponentScope.HeadEnd, "Electrical Component");

    public static readonly ComponentType Battery = new(
        "battery", "Battery", "Battery", ComponentScope.HeadEnd, "Electrical Component");

    public static readonly ComponentType Enclosure = new(
        "enclosure", "Enclosure", "Enclosure", ComponentScope.HeadEnd);

    public static readonly ComponentType Switch = new(
        "switch", "Network Switch", "Switch", ComponentScope.HeadEnd, "Network Equipment");

    public static readonly ComponentType MediaConverter = new(
        "media-converter", "Media Converter", "Media Conv", ComponentScope.HeadEnd, "Network Equipment");

    public static readonly ComponentType Server = new(
        "server", "Server / Recorder", "Server", ComponentScope.HeadEnd, "Servers & WKS & ACCS");

    public static readonly ComponentType Rack = new(
        "rack", "Equipment Rack", "Rack", ComponentScope.HeadEnd, "Rack");

    public static readonly ComponentType Ups = new(
        "ups", "UPS", "UPS", ComponentScope.HeadEnd);

    public static readonly ComponentType Amplifier = new(
        "amplifier", "Amplifier", "Amp", ComponentScope.HeadEnd, "Audio Systems");

    public static readonly ComponentType PatchPanel = new(
        "patch-panel", "Patch Panel", "Patch", ComponentScope.HeadEnd, "Network Equipment");

    /// <summary>
    /// ForKind falls back to this for any part kind without its own mapping.
    /// </summary>
    public static readonly ComponentType HeadEndOther = new(
        "headend-other", "Other Equipment", "Other", ComponentScope.HeadEnd);

    /// <summary>
    /// This order drives the order of All, Standalone and HeadEnd, and for head-end types it
    /// differs from the declaration order above.
    /// </summary>
    private static readonly IReadOnlyList<ComponentType> BuiltIn = [
        Reader, Lock, DoorContact, Rex, ExitDevice, AdaButton, MushroomButton,
        Keypad, Intercom, AutoOperator, PowerTransfer, LocalSounder, DoorOther,
        Camera, IntercomStation, Motion, GlassBreak, Panic, IntrusionKeypad,
        Speaker, NetworkDevice, Other,
        Controller, IoBoard, PowerSupply, PowerDistribution, Battery, Enclosure,
        Rack, Switch, PatchPanel, Server, Ups, Amplifier, MediaConverter,
        HeadEndOther,
    ];

    /// <summary>Job-defined custom door item types.</summary>
    private static IReadOnlyList<ComponentType> _custom = [];

    /// <summary>
    /// Keyed case-insensitively, unlike ByKey, so Custom("X-Horn") finds an item stored as
    /// "x-horn".
    /// </summary>
    private static Dictionary<string, CustomItemType> _customByKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Replaces the job's custom item types.</summary>
    public static void UseCustom(IEnumerable<CustomItemType> items)
    {
        // A null argument clears the custom types. Entries with an empty Key or Name are dropped,
        // as are keys that exactly match a built-in key. For duplicates that differ only in case,
        // such as "x-horn" and "X-Horn", only the first is kept.
        var list = (items ?? Array.Empty<CustomItemType>())
            .Where(i => i.Key.Length > 0 && i.Name.Length > 0 && !ByKey.ContainsKey(i.Key))
            .GroupBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        // ToDictionary cannot throw on a duplicate here because the grouping above already removed
        // case-insensitive duplicates.
        _customByKey = list.ToDictionary(i => i.Key, StringComparer.OrdinalIgnoreCase);
        // Every custom type gets Door scope and no category hint. An empty ShortName falls back to
        // Name, so "Alarm Horn" with no short name shows "Alarm Horn" in both places.
        _custom = list.Select(i => new ComponentType(
            i.Key, i.Name, i.ShortName.Length > 0 ? i.ShortName : i.Name,
            ComponentScope.Door, null)).ToList();
    }

    /// <summary>
    /// Returns null for unknown keys and for built-in keys, because only custom items are stored
    /// here.
    /// </summary>
    public static CustomItemType? Custom(string key) => _customByKey.GetValueOrDefault(key);

    /// <summary>
    /// Builds a new list on each read, with built-ins first and then the current custom types.
    /// </summary>
    public static IReadOnlyList<ComponentType> All => [.. BuiltIn, .. _custom];
    /// <summary>
    /// DoorOther is removed from its built-in position and appended, so the custom door types come
    /// before it and it always comes last.
    /// </summary>
    public static IEnumerable<ComponentType> ForDoors =>
        BuiltIn.Where(t => t.Scope == ComponentScope.Door && t != DoorOther).Concat(_custom).Append(DoorOther);
    /// <summary>
    /// Custom types are always Door scope, so this and HeadEnd only ever yield built-in types.
    /// </summary>
    public static IEnumerable<ComponentType> Standalone => All.Where(t => t.Scope == ComponentScope.Standalone);
    public static IEnumerable<ComponentType> HeadEnd => All.Where(t => t.Scope == ComponentScope.HeadEnd);

    /// <summary>Component types whose ports are counted per unit.</summary>
    public static bool PortsPerUnit(string key) => key is
        "reader" or "keypad" or "intercom" or "camera" or "intercom-station" or "speaker";

    /// <summary>Maps a catalog part kind to its matching head-end component type.</summary>
    public static ComponentType ForKind(Library.PartKind kind) => kind switch
    {
        Library.PartKind.Controller => Controller,
        Library.PartKind.InterfaceBoard => IoBoard,
        Library.PartKind.PowerSupply => PowerSupply,
        Library.PartKind.PowerDistribution => PowerDistribution,
        Library.PartKind.Battery => Battery,
        Library.PartKind.Enclosure => Enclosure,
        Library.PartKind.NetworkSwitch => Switch,
        Library.PartKind.MediaConverter => MediaConverter,
        Library.PartKind.ServerRecorder => Server,
        _ => HeadEndOther,
    };

    /// <summary>
    /// Static initializers run in textual order, so BuiltIn is already set when this runs. Moving
    /// this field above BuiltIn would make ToDictionary receive null and fail the type initializer.
    /// Adding a duplicate built-in key would also fail it. Lookups here use the default
    /// case-sensitive comparer.
    /// </summary>
    private static readonly Dictionary<string, ComponentType> ByKey =
        BuiltIn.ToDictionary(t => t.Key);

    /// <summary>
    /// Resolves a stored key. Unknown keys come back as a placeholder type
    /// (door scope for "x-" keys, standalone otherwise) so a stored row still resolves.
    /// </summary>
    public static ComponentType Get(string key)
    {
        // Built-in keys must match exactly in case. "Reader" misses here and goes on to the custom
        // search.
        if (ByKey.TryGetValue(key, out var hit)) return hit;
        // A linear, case-insensitive scan of the current custom types.
        var custom = _custom.FirstOrDefault(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        // The placeholder uses the key as both labels and has no category. "x-horn" gets Door
        // scope, but "X-horn" gets Standalone because the ordinal prefix check is case-sensitive.
        // Each call creates a new instance, but record equality still makes two placeholders for
        // the same key compare equal.
        return custom ?? new ComponentType(key, key, key,
            key.StartsWith("x-", StringComparison.Ordinal) ? ComponentScope.Door : ComponentScope.Standalone);
    }
}

/// <summary>
/// A job-defined custom door item type (e.g. "Alarm Horn"), listed for doors
/// after the built-in types.
/// </summary>
public sealed record CustomItemType
{
    /// <summary>
    /// UseCustom ignores items whose Key or Name is left at the empty default.
    /// </summary>
    public string Key { get; init; } = "";

    public string Name { get; init; } = "";

    public string ShortName { get; init; } = "";

    public CustomWiring Wiring { get; init; }

    /// <summary>Builds a stable "x-" key for a new type from its label.</summary>
    public static string NewKey(string name, IEnumerable<string> taken)
    {
        // Lowercases the name and turns every non-letter or non-digit into '-'. Only the outer
        // dashes are trimmed, so inner runs stay: "Alarm  Horn!" becomes "alarm--horn".
        var s = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // A name made only of symbols or spaces, or an empty one, becomes "item".
        if (s.Length == 0) s = "item";
        // Taken keys are compared ignoring case, matching how custom keys are looked up.
        var all = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var key = "x-" + s;
        // Suffixes start at 2. If "x-item" and "x-item-2" are taken, the result is "x-item-3".
        for (var n = 2; all.Contains(key); n++) key = $"x-{s}-{n}";
        return key;
    }
}
