/*
 * Holds one part's engineering record as editable fields and turns the edits back into a new
 * record. The constructor builds the template and used-for lists, takes the notes from the part,
 * then calls Load, which is also what ApplyTemplate calls. Load turns doubles into decimals and
 * lists into comma-joined text. Build reverses this, splitting the text and converting the numbers
 * back. Build compares the Verified box with the stored Part.Engineering to decide whether to keep
 * the old verification stamp or write a new one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Library;
using static Headend.Core.Library.StarterTemplates;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Engineering data for one part, edited together with the part's core record.
/// </summary>
public sealed partial class PartEngineeringViewModel : ObservableObject
{
    /// <summary>
    /// Used only when Build stamps a new verification.
    /// </summary>
    private readonly string _user;

    public PartEngineeringViewModel(Part part, string user)
    {
        Part      = part;
        _user     = user;

        Templates       = StarterTemplates.For(part, null);
        // Must be filled before Load, which sets IsChecked on each option.
        UsedForOptions  = ComponentTypes.All.Select(t => new UsedForOption(t)).ToList();

        // Load does not touch Notes, and Build does not write it into the record, so the notes are
        // kept apart from the engineering data.
        Notes = part.EngineeringNotes;
        Load(part.Engineering);
    }

    public static IReadOnlyList<PartKind> Kinds { get; } = Enum.GetValues<PartKind>();

    public static IReadOnlyList<PortType> PortTypeOptions { get; } = PortTypes.All;
    public static IReadOnlyList<PortDirection> Directions { get; } = Enum.GetValues<PortDirection>();

    public  Part                      Part            { get; }
    /// <summary>
    /// Trim drops the stray space when one part is empty: an empty manufacturer with part number
    /// "X100" gives "X100".
    /// </summary>
    public  string                    Title           => $"{Part.Manufacturer} {Part.PartNumber}".Trim();
    public  string                    Subtitle        => Part.Description;

    public  IReadOnlyList<Template>   Templates       { get; }
    public  bool                      HasTemplates    => Templates.Count > 0;

    public  ObservableCollection<PortRow>  Ports { get; } = [];

    public  List<UsedForOption>       UsedForOptions  { get; }

    // Which capability detail sections are relevant to the chosen kind.
    public bool ShowsPowerProvided => Kind is PartKind.PowerSupply or PartKind.PowerDistribution
                                          or PartKind.Controller or PartKind.NetworkSwitch;
    /// <summary>
    /// These flags are re-raised whenever Kind changes, through NotifyPropertyChangedFor on Kind.
    /// </summary>
    public bool ShowsEnclosure     => Kind == PartKind.Enclosure;
    public bool ShowsRack          => Kind is PartKind.NetworkSwitch or PartKind.MediaConverter
                                          or PartKind.ServerRecorder or PartKind.Other;
    public bool ShowsBoardSpace    => Kind is PartKind.InterfaceBoard or PartKind.PowerSupply
                                          or PartKind.PowerDistribution or PartKind.Controller
                                          or PartKind.MediaConverter or PartKind.Other;

    /// <summary>
    /// Copied from the loaded record and written back unchanged by Build. Nothing here lets the
    /// user edit it, though ApplyTemplate replaces it with the template's source.
    /// </summary>
    private string _source = "Manual";

    // --- Fields ------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsPowerProvided), nameof(ShowsEnclosure),
                                                  nameof(ShowsRack),          nameof(ShowsBoardSpace))]
    public partial PartKind Kind { get; set; }

    /// <summary>
    /// Numbers are held as decimal? for editing. Build turns them into double or int, and an empty
    /// box stays null.
    /// </summary>
    [ObservableProperty] public partial decimal? Voltage { get; set; }
    [ObservableProperty] public partial decimal? StandbyMa { get; set; }
    [ObservableProperty] public partial decimal? AlarmMa { get; set; }
    /// <summary>
    /// The record stores this as an int, so Build truncates it: 2.7 becomes 2.
    /// </summary>
    [ObservableProperty] public partial decimal? PoeClass { get; set; }
    [ObservableProperty] public partial decimal? PoeWatts { get; set; }
    [ObservableProperty] public partial decimal? OutputVoltage { get; set; }
    [ObservableProperty] public partial decimal? OutputAmps { get; set; }
    [ObservableProperty] public partial decimal? OutputCount { get; set; }
    [ObservableProperty] public partial decimal? PoeBudgetWatts { get; set; }
    [ObservableProperty] public partial decimal? BatteryAh { get; set; }
    [ObservableProperty] public partial decimal? WidthIn { get; set; }
    [ObservableProperty] public partial decimal? HeightIn { get; set; }
    [ObservableProperty] public partial decimal? DepthIn { get; set; }
    [ObservableProperty] public partial decimal? RackUnits { get; set; }
    [ObservableProperty] public partial decimal? BoardSpaces { get; set; }

    /// <summary>
    /// Comma-separated text that Build splits back into a list.
    /// </summary>
    [ObservableProperty] public partial string MountsUnder { get; set; } = "";
    [ObservableProperty] public partial decimal? SpacesBeforeBackplate { get; set; }
    [ObservableProperty] public partial string BackplatePart { get; set; } = "";

    [ObservableProperty] public partial decimal? EnclosureSlots { get; set; }
    [ObservableProperty] public partial decimal? BatterySlots { get; set; }
    [ObservableProperty] public partial decimal? MaxBatteryAh { get; set; }

    [ObservableProperty] public partial decimal? MaxBusDevices { get; set; }

    [ObservableProperty] public partial string Mounting { get; set; } = "";
    [ObservableProperty] public partial PlansViewModel.IconChoice PlanIcon { get; set; }

    [ObservableProperty] public partial string Platforms { get; set; } = "";
    [ObservableProperty] public partial string Certifications { get; set; } = "";
    [ObservableProperty] public partial string Notes { get; set; } = "";

    [ObservableProperty] public partial bool Verified { get; set; }

    [ObservableProperty] public partial string SourceText { get; set; } = "";

    // --- Load / build ------------------------------------------------------

    private void Load(PartEngineering e)
    {
        Kind = e.Kind;
        // Picks the icon whose key matches the stored key, treating a missing icon as "". If
        // nothing matches, it falls back to the first choice.
        PlanIcon = PlansViewModel.IconChoices
                                 .FirstOrDefault(c => (c.Icon?.Key ?? "") == e.PlanIcon)
                   ?? PlansViewModel.IconChoices[0];

        // Clearing first means a template replaces the port rows instead of adding to them.
        Ports.Clear();
        foreach (var p in e.Ports) Ports.Add(new PortRow(p));

        Voltage          = D(e.Voltage);
        StandbyMa        = D(e.StandbyMa);
        AlarmMa          = D(e.AlarmMa);
        // Integer fields such as this one widen to decimal directly and do not go through D.
        PoeClass         = e.PoeClass;
        PoeWatts         = D(e.PoeWatts);
        OutputVoltage    = D(e.OutputVoltage);
        OutputAmps       = D(e.OutputAmps);
        OutputCount      = e.OutputCount;
        PoeBudgetWatts   = D(e.PoeBudgetWatts);
        BatteryAh        = D(e.BatteryAh);
        WidthIn          = D(e.WidthIn);
        HeightIn         = D(e.HeightIn);
        DepthIn          = D(e.DepthIn);
        RackUnits        = e.RackUnits;
        BoardSpaces      = e.BoardSpaces;

        // Joined with ", " so that Split in Build turns the text back into the same items.
        MountsUnder          = string.Join(", ", e.MountsUnder);
        SpacesBeforeBackplate= e.SpacesBeforeBackplate;
        BackplatePart        = e.BackplatePart;

        EnclosureSlots   = e.EnclosureSlots;
        BatterySlots     = e.BatterySlots;
        MaxBatteryAh     = D(e.MaxBatteryAh);

        MaxBusDevices    = e.MaxBusDevices;

        Mounting         = e.Mounting;

        Platforms        = string.Join(", ", e.Platforms);
        Certifications   = string.Join(", ", e.Certifications);

        // An option is checked when the record's UsedFor contains its key, and unchecked
        // otherwise.
        foreach (var o in UsedForOptions)
            o.IsChecked = e.UsedFor.Contains(o.Type.Key);

        Verified = e.Verified;
        _source  = e.Source;
        // If VerifiedAt is null, the date part comes out empty while the rest of the sentence
        // stays.
        SourceText = e.Verified
            ? $"Checked by {e.VerifiedBy} on {e.VerifiedAt?.LocalDateTime:MMM d, yyyy}"
            : $"Source: {e.Source}. Not yet checked against the data sheet.";
    }

    public PartEngineering Build()
    {
        // If the box is checked now but the stored record was not verified, Build stamps the
        // current user and the current UTC time. If the record was already verified, the earlier
        // name and time are kept. If the box is unchecked, both are cleared. Port rows with a
        // Count of 0 are left out of the result.
        var before = Part.Engineering;
        bool wasVerified = Verified && !before.Verified;

        return new PartEngineering
        {
            Kind        = Kind,
            PlanIcon    = PlanIcon?.Icon?.Key ?? "",
            Ports       = [.. Ports.Where(p => p.Count > 0).Select(p => p.ToSpec())],
            Voltage         = Dbl(Voltage),
            StandbyMa       = Dbl(StandbyMa),
            AlarmMa         = Dbl(AlarmMa),
            PoeClass        = Int(PoeClass),
            PoeWatts        = Dbl(PoeWatts),
            OutputVoltage   = Dbl(OutputVoltage),
            OutputAmps      = Dbl(OutputAmps),
            OutputCount     = Int(OutputCount),
            PoeBudgetWatts  = Dbl(PoeBudgetWatts),
            BatteryAh       = Dbl(BatteryAh),
            WidthIn         = Dbl(WidthIn),
            HeightIn        = Dbl(HeightIn),
            DepthIn         = Dbl(DepthIn),
            RackUnits       = Int(RackUnits),
            BoardSpaces     = Int(BoardSpaces),
            MountsUnder          = Split(MountsUnder),
            SpacesBeforeBackplate= Int(SpacesBeforeBackplate),
            BackplatePart        = BackplatePart.Trim(),
            EnclosureSlots  = Int(EnclosureSlots),
            BatterySlots    = Int(BatterySlots),
            MaxBatteryAh    = Dbl(MaxBatteryAh),
            MaxBusDevices   = Int(MaxBusDevices),
            Mounting        = Mounting.Trim(),
            Platforms       = Split(Platforms),
            Certifications  = Split(Certifications),
            UsedFor         = [.. UsedForOptions.Where(o => o.IsChecked).Select(o => o.Type.Key)],

            Verified       = Verified,
            VerifiedBy     = Verified ? (wasVerified ? _user : before.VerifiedBy) : "",
            VerifiedAt     = Verified ? (wasVerified ? DateTimeOffset.UtcNow : before.VerifiedAt) : null,
            Source         = _source,
        };
    }

    // --- Commands ----------------------------------------------------------

    /// <summary>
    /// Fills the editor from a preset, keeping the notes already typed.
    /// </summary>
    [RelayCommand]
    private void ApplyTemplate(Template? t)
    {
        // A null template does nothing.
        if (t is null) return;
        var notes = Notes;
        // Replaces every field Load sets, including Kind, the ports, the used-for checks, Verified
        // and the source, with the template's values.
        Load(t.Build());
        Notes = notes;
    }

    [RelayCommand]
    private void AddPort() => Ports.Add(new PortRow(new PortSpec()));

    [RelayCommand]
    private void RemovePort(PortRow? row)
    {
        // A null row is ignored.
        if (row is not null) Ports.Remove(row);
    }

    // --- Conversion --------------------------------------------------------

    private static decimal? D(double? v) => v is { } x ? (decimal)x : null;
    private static double? Dbl(decimal? v) => v is { } x ? (double)x : null;
    /// <summary>
    /// Truncates toward zero, so 3.9 gives 3 and -1.5 gives -1. A value outside the int range
    /// throws OverflowException.
    /// </summary>
    private static int? Int(decimal? v) => v is { } x ? (int)x : null;

    /// <summary>
    /// Splits on commas or semicolons, trims each item, drops empty items and removes exact
    /// duplicates, which are matched case by case. For example, "UL, CE;UL ,," gives ["UL", "CE"].
    /// </summary>
    private static List<string> Split(string s) =>
        [.. s.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
             .Distinct()];
}
