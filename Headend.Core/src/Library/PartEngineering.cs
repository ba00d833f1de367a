using System.Text.Json.Serialization;

namespace Headend.Core.Library;

/// <summary>
/// Typed, structured engineering data for a part. One per <see cref="Part"/>.
/// Kept as filter-ready fields rather than a free-text notes field.
/// </summary>
public sealed class PartEngineering
{
    /// <summary>Inferred or confirmed kind of the part.</summary>
    public PartKind Kind { get; set; }

    /// <summary>The plan's picture for this part; "" = none.</summary>
    public string PlanIcon { get; set; } = "";

    public List<PortSpec> Ports { get; set; } = [];

    // ----- Electrical ------------------------------------------------------

    public double? Voltage { get; set; }
    /// <summary>Quiescent draw, in milliamps.</summary>
    public double? StandbyMa { get; set; }
    /// <summary>Draw in alarm, in milliamps.</summary>
    public double? AlarmMa { get; set; }

    /// <summary>IEEE PoE class.</summary>
    public int? PoeClass { get; set; }
    /// <summary>For a PoE powered device, the wattage it needs.</summary>
    public double? PoeWatts { get; set; }

    /// <summary>Power supply / PoE injector output.</summary>
    public double? OutputVoltage { get; set; }
    /// <summary>
    /// Paired with OutputVoltage; read with OutputCount, e.g. 2 outputs at 1.5 A each.
    /// </summary>
    public double? OutputAmps { get; set; }
    /// <summary>Outputs per unit.</summary>
    public int? OutputCount { get; set; }
    /// <summary>PoE switch total PoE budget.</summary>
    public double? PoeBudgetWatts { get; set; }

    /// <summary>Battery capacity in amp-hours.</summary>
    public double? BatteryAh { get; set; }

    // ----- Physical --------------------------------------------------------

    public double? WidthIn { get; set; }
    public double? HeightIn { get; set; }
    public double? DepthIn { get; set; }

    /// <summary>Rack-mount height. 1U = 1.75in. null for anything that isn't a rack unit.</summary>
    public int? RackUnits { get; set; }

    /// <summary>
    /// Board spaces a controller or expansion board takes up. A different unit from enclosure slots.
    /// </summary>
    public int? BoardSpaces { get; set; }

    /// <summary>
    /// For an enclosure: how many boards / slots it holds.
    /// </summary>
    public int? EnclosureSlots { get; set; }

    /// <summary>
    /// For a chassis: how many expansion boards fit before the rear backplate.
    /// </summary>
    public int? SpacesBeforeBackplate { get; set; }

    // ----- Battery backup --------------------------------------------------

    /// <summary>
    /// For a power panel: how many batteries it carries. Together with <see cref="MaxBatteryAh"/>
    /// this gives the backup capacity.
    /// </summary>
    public int? BatterySlots { get; set; }
    /// <summary>The largest single cell this panel accepts, in amp-hours.</summary>
    public double? MaxBatteryAh { get; set; }
    /// <summary>The most devices the part's bus accepts.</summary>
    public int? MaxBusDevices { get; set; }

    /// <summary>Where the part mounts.</summary>
    public string Mounting { get; set; } = "";
    /// <summary>Part numbers this part has to be mounted under.</summary>
    public List<string> MountsUnder { get; set; } = []; // part numbers

    /// <summary>
    /// The part this one mounts behind or onto — infrastructure it needs that it doesn't carry itself.
    /// </summary>
    public string BackplatePart { get; set; } = "";

    // ----- Lifecycle -------------------------------------------------------

    public List<string> Platforms { get; set; } = [];
    public List<string> Certifications { get; set; } = [];

    /// <summary>What the part is for. Shown in the detail panel.</summary>
    public List<string> UsedFor { get; set; } = [];

    /// <summary>
    /// Verified, VerifiedBy and VerifiedAt are set independently; nothing here keeps them
    /// consistent with each other.
    /// </summary>
    public bool Verified { get; set; }
    public string VerifiedBy { get; set; } = "";
    public DateTimeOffset? VerifiedAt { get; set; }
    /// <summary>Where the data came from.</summary>
    public string Source { get; set; } = "Manual";

    /// <summary>
    /// Sums Count over every matching port that provides this type; 0 when none match, e.g. two
    /// reader entries of 2 and 1 give 3.
    /// </summary>
    public int Provides(string portTypeKey) =>
        Ports.Where(p => p.TypeKey == portTypeKey && p.Direction == PortDirection.Provides).Sum(p => p.Count);

    /// <summary>
    /// Counterpart of Provides for ports the part consumes; the same type may appear on both sides
    /// and is counted separately.
    /// </summary>
    public int Uses(string portTypeKey) =>
        Ports.Where(p => p.TypeKey == portTypeKey && p.Direction == PortDirection.Uses).Sum(p => p.Count);

    /// <summary>
    /// Computed, so it is kept out of JSON; Voltage, dimensions, mounting text and lifecycle lists
    /// alone do not count as data here.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyData => Kind != PartKind.Unknown || Ports.Count > 0 || StandbyMa is not null
                              || OutputAmps is not null || PoeClass is not null || PoeBudgetWatts is not null
                              || BatteryAh is not null || EnclosureSlots is not null || BoardSpaces is not null
                              || MountsUnder.Count > 0;

    public PartEngineering Clone()
    {
        // MemberwiseClone copies only references, so every list below is replaced; without that a
        // copy and the original would share and mutate the same lists.
        PartEngineering copy = (PartEngineering)MemberwiseClone();
        // PortSpec is a record, so "with { }" makes a new instance per port; the copy's ports can
        // be swapped without touching the original.
        copy.Ports = [.. Ports.Select(p => p with { })];
        copy.Platforms = [.. Platforms];
        copy.Certifications = [.. Certifications];
        copy.UsedFor = [.. UsedFor];
        copy.MountsUnder = [.. MountsUnder];
        return copy;
    }
}
