using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

/// <summary>Closets: the one you're working in, its equipment, a port map, and its cable runs.
/// Splits across partials: ClosetsViewModel.Ports.cs, ClosetsViewModel.Equipment.cs,
/// ClosetsViewModel.Cables.cs.</summary>
public sealed partial class ClosetsViewModel : ObservableObject
{
    private readonly JobWorkspaceViewModel _ws;
    /// <summary>The design — same object the workspace and every other tab edit.</summary>
    private JobDesign Design => _ws.Design;
    private PartIndex Parts => _ws.Services.PartIndex;
    internal PartIndex PartsIndex => _ws.Services.PartIndex;

    public ClosetsViewModel(JobWorkspaceViewModel ws)
    {
        // Kept for the life of the view model, because the constructor subscribes to workspace and
        // service events that call back into it.
        _ws = ws;
        ws.LocationsChanged += RefreshClosets;
        ws.Services.PartsChanged += SetEquipmentParts;
        ws.PartChoicesChanged += SetEquipmentParts;
        // Parts are set before closets, so the equipment rows built by the first closet load can
        // already show their part names.
        SetEquipmentParts();
        RefreshClosets();
    }

    /// <summary>The kinds you can add to a closet.</summary>
    public static IReadOnlyList<ComponentType> EquipmentTypes => ComponentTypes.HeadEnd.ToList();

    [ObservableProperty, NotifyPropertyChangedFor("HasCloset")]
    private LocationOption? selectedCloset;
    public bool HasCloset => SelectedCloset is not null;

    /// <summary>
    /// Loading the closet can change the selected equipment, which in turn reloads the port map, so
    /// the setup choices are refreshed last.
    /// </summary>
    partial void OnSelectedClosetChanged(LocationOption? value)
    {
        LoadCloset();
        RefreshSetups();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEquipment), nameof(IsBoardSelected))]
    private EquipmentRow? selectedEquipment;

    /// <summary>
    /// IsSwitchSelected has no attribute tying it to the selection, so it is raised here by hand.
    /// </summary>
    partial void OnSelectedEquipmentChanged(EquipmentRow? value)
    {
        LoadPortMap();
        OnPropertyChanged(nameof(IsSwitchSelected));
    }

    /// <summary>True when there's an equipment row selected — the tab toolbar's
    /// remove button has nothing to act on without it.</summary>
    public bool HasEquipment => SelectedEquipment != null;

    /// <summary>True when the selection is a reader/IO board or a switch — that is
    /// the one type the port map applies to.</summary>
    public bool IsBoardSelected => SelectedEquipment != null
        && (PortNeeds.IsBoard(SelectedEquipment.Device, Parts)
            || PoeDesigner.IsSwitch(SelectedEquipment.Device, Parts));

    /// <summary>True when the selection is a switch — the PoE budget line is only
    /// about switches.</summary>
    public bool IsSwitchSelected => SelectedEquipment != null && PoeDesigner.IsSwitch(SelectedEquipment.Device, Parts);

    [ObservableProperty]
    private string switchText = "";

    [ObservableProperty]
    private string cableTotals = "";

    [ObservableProperty]
    private List<PartOption> equipmentParts = [];

    private void SetEquipmentParts()
    {
        var options = BuildEquipmentParts();
        // Compared by part id and display text, so a rebuild that gives the same list leaves the
        // combo boxes and their selections untouched.
        if (options.Select(p => (p.Part.Id, p.Display))
            .SequenceEqual(EquipmentParts.Select(p => (p.Part.Id, p.Display))))
            return;    // only reload the combo boxes when the list really changed

        // SyncingLists tells the rows that a combo-box selection change during the swap is an echo
        // and not a user edit.
        SyncingLists = true;
        try { EquipmentParts = options; }
        finally { SyncingLists = false; }

        // Rows show their part by name — refresh them so the change shows right away.
        foreach (var row in Equipment)
            row.Refresh();
    }

    [ObservableProperty] private List<EquipmentOption> controllers = [];
    [ObservableProperty] private List<EquipmentOption> enclosures = [];
    [ObservableProperty] private string summary = "";

    /// <summary>The plain-language result of the most recent auto-design run — so someone who
    /// just ran it knows whether anything was wrong.</summary>
    [ObservableProperty] private string lastRun = "";

    /// <summary>
    /// OrderByDescending puts everything other than controllers, I/O boards, reader boards and
    /// power supplies first, since true sorts before false; the order is otherwise stable.
    /// </summary>
    private List<PartOption> BuildEquipmentParts() =>
        _ws.PickableParts()
            .OrderByDescending(p => p.Engineering.Kind is not (PartKind.Controller or PartKind.InterfaceBoard
                                    or PartKind.PowerSupply))
            .Select(p => new PartOption(p))
            .ToList();

    /// <summary>True when the job has alternate head-end setups to pick from for a closet.</summary>
    public bool HasSetups => _ws.Job.Settings.Setups.Count > 0;

    /// <summary>Set while the setup choices are being rebuilt, so the selection echo is ignored.</summary>
    private bool _syncingSetup;
    private SetupChoice? _echo;

    public List<SetupChoice> SetupChoices { get => field.Count > 0 ? field : field = Choices(); private set; } = []; // filled on first read, as the combo reads it first

    public SetupChoice? ClosetSetup
    {
        get
        {
            // With no closet selected there is no setup to show, so the combo box is blank.
            if (SelectedCloset?.Id is not { } closetId) return null;
            if (_syncingSetup) return _echo; // see JobOverviewViewModel.SelectedSetup
            var setup = _ws.Job.Settings.SetupFor(closetId) as HeadendSetup;
            // Built lazily on first read, because the binding can ask for this before
            // RefreshSetups has run.
            if (SetupChoices.Count == 0) SetupChoices = Choices();
            // The main setup has a null id, so a closet with no setup of its own matches the first
            // choice.
            return SetupChoices.FirstOrDefault(c => c.Id == setup?.Id);
        }
        set
        {
            // Ignores the null and echo writes the combo box sends while its list is being
            // replaced, so rebuilding the choices never changes the job.
            if (_syncingSetup) { _echo = value; return; }
            if (value is null || SelectedCloset?.Id is not { } closetId) return;
            if (Equals(value, ClosetSetup)) return;
            // The settings are cloned and then assigned back whole, so the job sees one complete
            // replacement and not an edit in place.
            var settings = _ws.Job.Settings.Clone();
            // Picking the main setup removes the closet's entry and does not store a null.
            if (value.Id is { } setupId) settings.ClosetSetups[closetId] = setupId;
            else settings.ClosetSetups.Remove(closetId);
            _ws.Job.Settings = settings;
            _ws.Changed();
            OnPropertyChanged(nameof(ClosetSetup));
            _ws.Overview.RefreshSetup(true);     // the other places that show/offer this
        }
    }

    public void RefreshSetups()
    {
        // Set for the whole rebuild so that the ClosetSetup setter ignores anything the combo box
        // pushes back.
        _syncingSetup = true;
        try
        {
            var fresh = Choices();
            if (!fresh.Select(c => (c.Id, c.Name)).SequenceEqual(SetupChoices.Select(c => (c.Id, c.Name))))
            {
                SetupChoices = fresh;
                OnPropertyChanged(nameof(SetupChoices));
            }
            OnPropertyChanged(nameof(HasSetups));
            OnPropertyChanged(nameof(ClosetSetup));
        }
        finally { _syncingSetup = false; }
        OnPropertyChanged(nameof(ClosetSetup)); // the real pick, now the combo's echo is through
    }

    /// <summary>The main setup first, then the job's other setups.</summary>
    private List<SetupChoice> Choices()
    {
        List<SetupChoice> result = [new(null, _ws.Job.Settings.MainSetupName)];
        result.AddRange(_ws.Job.Settings.Setups.Select(x => new SetupChoice(x.Id, x.Name)));
        return result;
    }
}
