using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Design;

/// <summary>
/// Power for a closet: how much the supplies put out, how much the equipment draws, and
/// how long battery carries the load — as a report rather than a humming icon.
///
/// What the part says is used; what it doesn't say stays blank and is reported as
/// missing rather than guessed at.
/// </summary>
public static class PowerCalculator
{
    /// <summary>Things that need nothing of a power supply — contacts, buttons, bars, sensors.</summary>
    private static readonly HashSet<string> Passive = ["dc", "ada", "mushroom", "panic", "glassbreak"];

    public sealed record Line(string Item, string Part, int Quantity, double? StandbyMaEach, double? AlarmMaEach)
    {
        public double StandbyAmps => Quantity * (StandbyMaEach ?? 0) / 1000d;
        /// <summary>
        /// Alarm falls back to the standby draw when no alarm figure is given; for example, 4 × 250
        /// mA gives 1.0 A.
        /// </summary>
        public double AlarmAmps => Quantity * (AlarmMaEach ?? StandbyMaEach ?? 0) / 1000d;
        /// <summary>
        /// Only a missing standby figure counts as missing; an absent alarm figure is covered by
        /// the fallback.
        /// </summary>
        public bool MissingData => StandbyMaEach is null;
    }

    public sealed class Report
    {
        public string ClosetName { get; init; } = "";
        public List<Line> Lines { get; } = [];
        public double StandbyAmps => Lines.Sum(l => l.StandbyAmps);
        public double AlarmAmps => Lines.Sum(l => l.AlarmAmps);
        public double SupplyAmps { get; set; }
        /// <summary>The closet's DC bus voltage — what the calculation works against.</summary>
        public double SystemVolts { get; set; } = 12.0;
        public double StandbyHours { get; init; }
        public double AlarmMinutes { get; init; }
        public double SpareFactor { get; init; }
        /// <summary>The published load the hours were sized against, when one is on the job.</summary>
        public string SpecReference { get; init; } = "";
        /// <summary>
        /// Standby hours plus alarm minutes converted to hours, times the spare factor; for
        /// example, (1 A × 24 h + 2 A × 5/60 h) × 1.25 gives about 30.2 Ah.
        /// </summary>
        public double RequiredAh => (StandbyAmps * StandbyHours + AlarmAmps * AlarmMinutes / 60.0) * SpareFactor;
        public double ProvidedAh { get; set; }
        public int BatteryCount { get; set; }
        public string BatteryText { get; set; } = "";
        /// <summary>Hours the standby load could run on the battery provided — at system voltage.</summary>
        public double? EstimatedHours => StandbyAmps > 0 ? ProvidedAh / StandbyAmps : null;
        /// <summary>
        /// The small tolerance stops floating-point rounding from failing an exact match.
        /// </summary>
        public bool MeetsBattery => ProvidedAh >= RequiredAh - 1e-9;
        /// <summary>
        /// The supply must cover the larger of the standby and alarm loads.
        /// </summary>
        public bool SupplyOk => SupplyAmps >= Math.Max(StandbyAmps, AlarmAmps) - 1e-9;
        public int MissingDataCount => Lines.Where(l => l.MissingData).Sum(l => l.Quantity);
    }

    public static Report ForCloset(JobDesign job, PartIndex parts, Guid closetId)
    {
        DesignSettings s = job.Job.Settings;
        Report report = new()
        {
            ClosetName = job.FindLocation(closetId)?.Label ?? "",
            StandbyHours = s.StandbyHours,
            AlarmMinutes = s.AlarmMinutes,
            SpareFactor = s.SpareFactor <= 0 ? 1.0 : s.SpareFactor,
            SpecReference = s.SpecReference
        };

        List<Device> here = job.Equipment(closetId).ToList();

        List<Device> supplies =
        [
            ..here.Where(e => e.TypeKey == ComponentTypes.PowerSupply.Key)
        ];

        // A quantity of zero or less counts as one unit here and in the battery sums below.
        report.SupplyAmps = supplies.Sum(e => (parts.Get(e.PartId)?.Engineering.OutputAmps ?? 0) * Math.Max(1, e.Quantity));
        // Takes the first supply with a positive voltage; with none, the bus is taken as 12 V.
        report.SystemVolts = supplies.Select(e => parts.Get(e.PartId)?.Engineering.OutputVoltage)
                                         .FirstOrDefault(v => v is > 0) ?? 12.0;

        List<Device> batteries = [..here.Where(e => e.TypeKey == ComponentTypes.Battery.Key)];
        report.BatteryCount = batteries.Sum(b => Math.Max(1, b.Quantity));
        double ah = batteries.Sum(b => (parts.Get(b.PartId)?.Engineering.BatteryAh ?? 0) * Math.Max(1, b.Quantity));
        // 12 V blocks when the catalogue said nothing — the common case for access control.
        double nominal = batteries.Select(b => parts.Get(b.PartId)?.Engineering.Voltage)
                                  .FirstOrDefault(v => v is > 0) ?? 12.0;
        // Batteries in series add voltage but not capacity, so Ah is divided by the number of
        // blocks per string; for example, 24 V over 12 V blocks gives 2, and two 7 Ah blocks give
        // 7 Ah.
        double packs = Math.Max(1, Math.Round(report.SystemVolts / nominal));
        report.ProvidedAh = ah / packs;
        report.BatteryText = batteries.Count == 0 ? "None"
            : string.Join(", ", batteries.GroupBy(b => b.PartId).Select(g =>
                $"{g.Sum(b => Math.Max(1, b.Quantity))} × {PartText(parts, g.Key)}"));

        // One line per distinct item, summing what is installed in the closet and the
        // field devices it feeds that aren't powered over the network.
        foreach (var group in here
            .Where(e => e.TypeKey is not ("power-supply" or "battery" or "enclosure" or "power-dist" or "switch" or "server"))
            .Concat(job.FieldDevicesIn(closetId).Where(d => d.Responsibility == default && !PoeDesigner.NeedsPoe(d, parts)))
            .GroupBy(d => (d.TypeKey, d.PartId)))
        {
            // Items off the catalogue still get a line, with a blank draw that counts as missing
            // data.
            PartEngineering eng = parts.Get(group.Key.PartId)?.Engineering;
            // A passive item with nothing typed draws nothing; anything else off the
            // catalogue is still a load to carry.
            if (eng?.StandbyMa is null && Passive.Contains(group.Key.TypeKey)) continue;
            int qty = group.Sum(d => Math.Max(1, d.Quantity));

            report.Lines.Add(new Line(
                ComponentTypes.Get(group.Key.TypeKey).Label,
                PartText(parts, group.Key.PartId),
                qty,
                eng?.StandbyMa,
                eng?.AlarmMa));
        }

        // The largest standby loads are listed first.
        report.Lines.Sort((a, b) => b.StandbyAmps.CompareTo(a.StandbyAmps));
        return report;
    }

    /// <summary>How a part reads in the report: maker and part number, or a note that none was chosen.</summary>
    private static string PartText(PartIndex parts, Guid? id)
    {
        Part p = parts.Get(id);
        return p is null ? "(no part chosen)" : $"{p.Manufacturer} {p.PartNumber}".Trim();
    }
}
