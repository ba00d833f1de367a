/*
 * Wraps one library Part for display in the catalogue table. Most properties read straight through
 * to the Part, so they follow the Part as it is at the moment of reading. Only SearchText is built
 * once in the constructor, so later edits to the Part do not reach it. The remaining members turn
 * sync state, lifecycle, data sheet and engineering data into short display strings.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

/// <summary>One component model row in the catalogue table.</summary>
public sealed class PartRow
{
    public PartRow(Part part)
    {
        Part = part;
        // The searchable fields, plus every alias code, are joined with spaces and lowercased.
        // string.Join writes a missing Q360 value as an empty string, so a part without Q360 data
        // still gets a search string.
        SearchText = string.Join(
            ' ',
            part.Manufacturer,
            part.PartNumber,
            part.Description,
            part.Category,
            part.SubCategory,
            part.Q360?.ItemCode,
            part.Q360?.RawPartNumber,
            string.Join(' ', part.Aliases.Select(a => a.Code))).ToLowerInvariant();
    }

    public Part Part { get; }
    public string Manufacturer => Part.Manufacturer;
    public string PartNumber => Part.PartNumber;
    public string Description => Part.Description;
    public string Category => Part.Category;
    public string SubCategory => Part.SubCategory;
    public string ItemCode => Part.Q360?.ItemCode ?? "";

    /// <summary>
    /// A part flagged as missing from the last Q360 sync shows that message whatever its lifecycle.
    /// Any lifecycle value not listed below shows as "Active".
    /// </summary>
    public string Status => Part.Q360?.MissingFromLastSync == true
        ? "Not in last Q360 list"
        : Part.Lifecycle switch
        {
            PartLifecycle.Active => "Active",
            PartLifecycle.Inactive => "Inactive",
            PartLifecycle.Discontinued => "Discontinued",
            _ => "Active"
        };

    public string DataSheet => Part.HasDataSheet ? "Yes" : "Missing";

    /// <summary>
    /// "—" means no engineering data at all, which is kept apart from data that exists but has not
    /// been verified.
    /// </summary>
    public string EngineeringState => Part.Engineering.HasAnyData
        ? (Part.Engineering.Verified ? "Checked" : "Unchecked")
        : "—";

    public string EngineeringSummary
    {
        get
        {
            PartEngineering e = Part.Engineering;
            if (!e.HasAnyData)
            {
                return "No engineering data yet.";
            }
            // The summary starts with the kind, then adds the port lists, then the power and
            // battery figures, joined by " · ". With the "0.#" format, a standby current of 12.34
            // and a voltage of 24 read "12.3 mA @ 24 V".
            var bits = new List<string> { Labels.Words(e.Kind) };
            // Provides ports are counted as inputs and Uses ports as outputs. Each entry is the
            // port count followed by the port type's short name.
            List<string> inputs = [.. e.Ports
                .Where(p => p.Direction == PortDirection.Provides)
                .Select(p => $"{p.Count} {PortTypes.Get(p.TypeKey).Short}")];
            List<string> outputs = [.. e.Ports
                .Where(p => p.Direction == PortDirection.Uses)
                .Select(p => $"{p.Count} {PortTypes.Get(p.TypeKey).Short}")];
            if (inputs.Count > 0)
            {
                bits.Add("provides " + string.Join(", ", inputs));
            }
            if (outputs.Count > 0)
            {
                bits.Add("uses " + string.Join(", ", outputs));
            }
            if (e.StandbyMa is { } ma)
            {
                // The voltage is shown only together with a standby current and is dropped when no
                // current is set.
                bits.Add($"{ma:0.#} mA" + (e.Voltage is { } v ? $" @ {v:0.#} V" : ""));
            }
            if (e.PoeClass is { } cls)
            {
                bits.Add($"PoE class {cls}");
            }
            if (e.OutputAmps is { } amps)
            {
                bits.Add($"{amps:0.#} A out");
            }
            if (e.BatteryAh is { } ah)
            {
                bits.Add($"{ah:0.#} Ah");
            }
            return string.Join(" · ", bits);
        }
    }

    public string SearchText { get; }
}
