namespace Headend.Core.Library;

/// <summary>A port a part provides or uses: its type, direction and count.</summary>
public sealed record PortSpec
{
    /// <summary>
    /// Defaults to the input type key, so a spec built without a TypeKey counts as a supervised
    /// input.
    /// </summary>
    public string TypeKey { get; init; } = PortTypes.Input.Key;
    public PortDirection Direction { get; init; }
    /// <summary>
    /// Count defaults to 1; Provides and Uses add it up as given, with no check against zero or
    /// negative values.
    /// </summary>
    public int Count { get; init; } = 1;
    public string Note { get; init; } = "";
}

/// <summary>
/// What flows through a port. A small open set, not an enum, so a new medium is a
/// config line and not a release.
/// </summary>
public sealed record PortType(string Key, string Label, string Short);

public static class PortTypes
{
    public static readonly PortType Reader = new("reader", "Reader port (Wiegand/OSDP)", "Reader");
    public static readonly PortType Input = new("input", "Supervised input", "Input");
    public static readonly PortType Output = new("output", "Relay output", "Output");
    public static readonly PortType Rs485 = new("rs485", "RS-485 / OSDP bus", "RS-485");
    public static readonly PortType Ethernet = new("ethernet", "Ethernet", "Ethernet");
    public static readonly PortType Poe = new("poe", "PoE Ethernet", "PoE");
    public static readonly PortType Sfp = new("sfp", "SFP / fiber", "SFP");
    public static readonly PortType PowerOut = new("power-out", "Power output", "Pwr out");
    public static readonly PortType Audio = new("audio", "Audio / speaker", "Audio");
    public static readonly PortType Serial = new("serial", "Serial", "Serial");

    public static readonly IReadOnlyList<PortType> All =
        [Reader, Input, Output, Rs485, Ethernet, Poe, Sfp, PowerOut, Audio, Serial];

    /// <summary>
    /// ToDictionary throws on a duplicate key, so every entry in All must have a distinct Key.
    /// </summary>
    private static readonly Dictionary<string, PortType> ByKey = All.ToDictionary(t => t.Key);
    /// <summary>
    /// An unknown key still yields a usable type whose label and short name are the key itself, so
    /// config-only types display without failing.
    /// </summary>
    public static PortType Get(string key) => ByKey.TryGetValue(key, out PortType? t) ? t : new PortType(key, key, key);
}
