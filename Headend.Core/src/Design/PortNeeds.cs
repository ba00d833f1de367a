using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Design;

/// <summary>
/// What a design needs in access-board terminations, set against what those boards
/// provide — counted from the design, not entered by hand.
/// </summary>
public static class PortNeeds
{
    /// <summary>The port types that build up an access board, as distinct from the
    /// relay contacts, notification circuits and power terminations.</summary>
    public static readonly IReadOnlyList<string> BoardPortTypes =
    [
        PortTypes.Reader.Key,
        PortTypes.Input.Key,
        PortTypes.Output.Key
    ];

    /// <summary>
    /// What a device on the drawing uses. A controller carries the panel's own
    /// terminations; a component uses whatever it brings with it. An item off the
    /// library contributes nothing, so counting never throws.
    /// </summary>
    public static Dictionary<string, int> For(Device device, PartIndex parts)
    {
        // A part with no engineering data falls through as null and leaves the list empty, so the
        // template below is tried.
        PartEngineering eng = parts.Get(device.PartId)?.Engineering;
        List<PortSpec> uses =
            eng?.Ports
                .Where(p => p.Direction == PortDirection.Uses)
                .ToList() ?? [];

        // A panel on the drawing before its part is chosen carries none of them yet;
        // the template it was placed from is what it will bring.
        if (uses.Count == 0)
        {
            // Used only when the chosen part lists no used ports; if neither the part nor the
            // template has any, the result is an empty dictionary.
            uses = StarterTemplates.ForItemType(device.TypeKey)?.Build()
                .Ports.Where(p => p.Direction == PortDirection.Uses).ToList() ?? [];
        }

        // A wiring box holds one termination per unit installed, so what it brings is
        // carried once per box — an enclosure is counted one to a closet.
        int factor = ComponentTypes.PortsPerUnit(device.TypeKey) ? Math.Max(1, device.Quantity) : 1;

        // Keeps only reader, input and output ports, summing counts per type; for example, two
        // entries of 2 readers at quantity 3 give 12.
        return uses
            .Where(p => BoardPortTypes.Contains(p.TypeKey))
            .GroupBy(p => p.TypeKey)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Count) * factor);
    }

    /// <summary>What one access board provides, by port type.</summary>
    public static Dictionary<string, int> Capacity(Device board, PartIndex parts)
    {
        // Every board port type gets a key, with zero when the part is unknown, so lookups against
        // the needs never miss.
        PartEngineering eng = parts.Get(board.PartId)?.Engineering;
        return BoardPortTypes.ToDictionary(t => t, t => eng?.Provides(t) ?? 0);
    }

    /// <summary>Whether a device supplies access terminations rather than using them:
    /// the controller itself or an I/O module carrying its own set.</summary>
    public static bool IsBoard(Device d, PartIndex parts)
    {
        // The type key alone is enough, so a board counts as one before its part is chosen.
        return d.TypeKey is "controller" or "io-board"
               || parts.Get(d.PartId)?.Engineering.Kind is PartKind.Controller or PartKind.InterfaceBoard;
    }
}
