/*
 * Builds the job overview screen entirely in code. A main card of job details and design settings
 * sits on the left and a fixed 320-wide side panel on the right, all inside a ScrollViewer. None
 * of the bindings names a source, so each path resolves against the inherited DataContext, and
 * every path string must match a property or command on the view model. Small static helpers
 * create controls and give them their style classes. At sets a control's grid row and column and
 * hands the same control back, so controls can be built and placed in one expression. Content is
 * assigned only in InitializeComponent, so the view stays empty until that runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class JobOverviewView : UserControl
{
    /// <summary>
    /// Column 0 takes all remaining width, column 1 is a 16-px gutter, and column 2 is the 320-px
    /// side panel. The ScrollViewer lets the tall job card scroll vertically when the window is
    /// short.
    /// </summary>
    private void InitializeComponent()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,320"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        layout.Children.Add(BuildJobCard());
        layout.Children.Add(At(BuildSidePanel(), 0, 2));
        Content = new ScrollViewer { Content = layout };
    }

    /// <summary>
    /// The order of the Add calls is the top-to-bottom order on screen, with job info first and the
    /// design settings sections below the separator.
    /// </summary>
    private Border BuildJobCard()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(Heading("Job info"));
        panel.Children.Add(BuildJobInfoGrid());

        var notes = new StackPanel { Spacing = 4 };
        notes.Children.Add(Label("Notes"));
        var notesBox = BoundTextBox("Notes");
        // AcceptsReturn lets Enter insert a new line, and wrapping with a 90-px minimum height
        // keeps long notes readable.
        notesBox.AcceptsReturn = true;
        notesBox.TextWrapping = TextWrapping.Wrap;
        notesBox.MinHeight = 90;
        notes.Children.Add(notesBox);
        panel.Children.Add(notes);

        panel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });
        panel.Children.Add(Heading("Design settings"));
        panel.Children.Add(Muted("The standard parts auto-design adds for this job, and the spec's battery rules. Parts need engineering data (ports, amps, Ah) in the Parts Library."));
        panel.Children.Add(BuildSetupGrid());
        panel.Children.Add(BuildPartsGrid());
        panel.Children.Add(BuildExtraParts());
        panel.Children.Add(BuildBatteryGrid());
        panel.Children.Add(BuildCableGrid());

        // Top alignment keeps the card at its content height when the side panel makes the shared
        // row taller.
        var card = new Border { VerticalAlignment = VerticalAlignment.Top, Child = panel };
        card.Classes.Add("card");
        return card;
    }

    private static Grid BuildJobInfoGrid()
    {
        // The rows come in Auto label/field pairs at indices 0–1, 3–4, 6–7, 9–10 and 12–13,
        // divided by 10-px spacer rows. Content goes in columns 0, 2 and 4, with 12-px gutters at
        // 1 and 3.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,10,Auto,Auto,10,Auto,Auto,10,Auto,Auto,10,Auto,Auto"),
        };

        grid.Children.Add(At(Label("Job number"), 0, 0));
        grid.Children.Add(At(Label("Job name"), 0, 2));
        grid.Children.Add(At(Label("Status"), 0, 4));
        grid.Children.Add(At(BoundTextBox("JobNumber"), 1, 0));
        grid.Children.Add(At(BoundTextBox("Name"), 1, 2));

        // Items come from the static Statuses list and the selection is bound to Status. A Status
        // value shows as selected only when it equals one of those items.
        var status = At(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = JobOverviewViewModel.Statuses,
        }, 1, 4);
        status.Bind(ComboBox.SelectedItemProperty, new Binding("Status"));
        grid.Children.Add(status);

        grid.Children.Add(At(Label("Customer"), 3, 0));
        grid.Children.Add(At(Label("General contractor"), 3, 2));
        grid.Children.Add(At(Label("Project manager"), 3, 4));
        grid.Children.Add(At(BoundTextBox("Customer"), 4, 0));
        grid.Children.Add(At(BoundTextBox("GeneralContractor"), 4, 2));
        grid.Children.Add(At(BoundTextBox("ProjectManager"), 4, 4));

        // The label spans columns 0–2, and the street box below spans all five columns to take the
        // full width.
        grid.Children.Add(At(Label("Site street address"), 6, 0, 3));
        grid.Children.Add(At(BoundTextBox("SiteStreet"), 7, 0, 5));

        grid.Children.Add(At(Label("City"), 9, 0));
        grid.Children.Add(At(Label("State"), 9, 2));
        grid.Children.Add(At(Label("ZIP"), 9, 4));
        grid.Children.Add(At(BoundTextBox("SiteCity"), 10, 0));
        grid.Children.Add(At(BoundTextBox("SiteState"), 10, 2));
        grid.Children.Add(At(BoundTextBox("SiteZip"), 10, 4));

        grid.Children.Add(At(Label("Access control platform"), 12, 0));
        grid.Children.Add(At(Label("Video platform"), 12, 2));
        // Column 4 of this row stays empty.
        grid.Children.Add(At(PlatformBox(JobOverviewViewModel.AccessPlatforms, "AccessPlatform"), 13, 0));
        grid.Children.Add(At(PlatformBox(JobOverviewViewModel.VideoPlatforms, "VideoPlatform"), 13, 2));

        return grid;
    }

    /// <summary>
    /// Text is bound rather than SelectedItem, so a platform typed by hand that isn't in the list
    /// is still written back. Contains matches the typed text anywhere in an item, and a prefix
    /// length of 0 lets suggestions show before anything is typed.
    /// </summary>
    private static AutoCompleteBox PlatformBox(System.Collections.IEnumerable items, string path)
    {
        var box = new AutoCompleteBox { ItemsSource = items };
        box.Bind(AutoCompleteBox.TextProperty, new Binding(path));
        box.FilterMode = AutoCompleteFilterMode.Contains;
        box.MinimumPrefixLength = 0;
        return box;
    }

    private static Grid BuildSetupGrid()
    {
        // The label is in column 0, the setup picker has a fixed 220-px width in column 2, the
        // name box stretches in column 4, and the buttons sit in column 6. Row 2 holds the usage
        // text under them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,220,12,*,12,Auto"),
            RowDefinitions = new RowDefinitions("Auto,4,Auto"),
        };

        var title = Label("Head-end setup");
        title.VerticalAlignment = VerticalAlignment.Center;
        // With no At call this lands in row 0, column 0.
        grid.Children.Add(title);

        var setups = At(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, 0, 2);
        // Both the list of setups and the current choice come from the view model, so the picker
        // follows changes to SetupChoices and SelectedSetup.
        setups.Bind(ItemsControl.ItemsSourceProperty, new Binding("SetupChoices"));
        setups.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedSetup"));
        grid.Children.Add(setups);

        var setupName = At(BoundTextBox("SetupName"), 0, 4);
        setupName.Watermark = "Setup name, e.g. LNL-2220 IDF";
        ToolTip.SetTip(setupName, "Rename this setup");
        grid.Children.Add(setupName);

        var buttons = At(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }, 0, 6);
        var add = new Button { Content = "+ New setup" };
        add.Bind(Button.CommandProperty, new Binding("NewSetupCommand"));
        ToolTip.SetTip(add, "Adds another setup, starting as a copy of this one. Then pick which closets use it in Closets & Boards.");
        buttons.Children.Add(add);
        var delete = new Button { Content = "Delete setup…" };
        delete.Bind(Button.CommandProperty, new Binding("DeleteSetupCommand"));
        // IsVisible is bound to CanDeleteSetup, which hides the button entirely rather than just
        // disabling it.
        delete.Bind(Visual.IsVisibleProperty, new Binding("CanDeleteSetup"));
        buttons.Children.Add(delete);
        grid.Children.Add(buttons);

        // Spans columns 2–6, so the wrapped text lines up under the picker, name box and buttons.
        var usage = At(new TextBlock { TextWrapping = TextWrapping.Wrap }, 2, 2, 5);
        usage.Classes.Add("muted");
        usage.Bind(TextBlock.TextProperty, new Binding("SetupUsedBy"));
        grid.Children.Add(usage);

        return grid;
    }

    private static Grid BuildPartsGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,8,Auto,Auto,8,Auto,Auto,8,Auto,Auto"),
        };
        // The style reaches every AutoCompleteBox inside this grid, including the ones PartPicker
        // builds. Suggestions use the custom PickerFilters.Part filter and appear after two typed
        // characters, in a list capped at 300 px. A style on a Grid applies only to its
        // descendants, so pickers in other grids, such as the switch picker in BuildCableGrid, do
        // not get these setters.
        grid.Styles.Add(new Style(x => x.OfType<AutoCompleteBox>())
        {
            Setters =
            {
                new Setter(AutoCompleteBox.FilterModeProperty, AutoCompleteFilterMode.Custom),
                new Setter(AutoCompleteBox.ItemFilterProperty, PickerFilters.Part),
                new Setter(AutoCompleteBox.MinimumPrefixLengthProperty, 2),
                new Setter(AutoCompleteBox.MaxDropDownHeightProperty, 300d),
                new Setter(AutoCompleteBox.WatermarkProperty, "Search part…"),
            },
        });

        grid.Children.Add(At(Label("Controller (e.g. LNL-M2220)"), 0, 0));
        grid.Children.Add(At(Label("Reader board (e.g. LNL-1320)"), 0, 2));
        grid.Children.Add(At(PartPicker("ControllerPart", "Controller"), 1, 0));
        grid.Children.Add(At(PartPicker("ReaderBoardPart", "ReaderBoard"), 1, 2));

        grid.Children.Add(At(Label("Input board (e.g. LNL-1100)"), 3, 0));
        grid.Children.Add(At(Label("Output board (e.g. LNL-1200)"), 3, 2));
        grid.Children.Add(At(PartPicker("InputBoardPart", "InputBoard"), 4, 0));
        grid.Children.Add(At(PartPicker("OutputBoardPart", "OutputBoard"), 4, 2));

        grid.Children.Add(At(Label("Power supply"), 6, 0));
        grid.Children.Add(At(Label("Enclosure"), 6, 2));
        grid.Children.Add(At(PartPicker("PowerSupplyPart", "PowerSupply"), 7, 0));
        grid.Children.Add(At(PartPicker("EnclosurePart", "Enclosure"), 7, 2));

        grid.Children.Add(At(Label("Battery"), 9, 0));
        grid.Children.Add(At(Label("Power distribution (e.g. PD16WCB, blank = none)"), 9, 2));
        // These two are added in the opposite order to the labels above. Placement comes only from
        // the row and column At sets, so the Add order has no effect here.
        grid.Children.Add(At(PartPicker("PowerDistributionPart", "PowerDistribution"), 10, 2));
        grid.Children.Add(At(PartPicker("BatteryPart", "Battery"), 10, 0));

        return grid;
    }

    /// <summary>
    /// Returns a two-column grid with the picker stretching in column 0 and a clear button in
    /// column 2. Every picker draws from the shared PartOptions list but binds its selection to its
    /// own property. The slot string is passed as the CommandParameter, so one ClearPartCommand
    /// serves every slot and has to recognise each slot name used here, such as "Controller" or
    /// "Switch".
    /// </summary>
    private static Grid PartPicker(string selectedPath, string slot)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,Auto") };

        var picker = new AutoCompleteBox();
        picker.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("PartOptions"));
        picker.Bind(AutoCompleteBox.SelectedItemProperty, new Binding(selectedPath));
        grid.Children.Add(picker);

        var clear = At(new Button
        {
            Content = "×",
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
        }, 0, 2);
        ToolTip.SetTip(clear, "Clear");
        clear.Bind(Button.CommandProperty, new Binding("ClearPartCommand"));
        clear.CommandParameter = slot;
        grid.Children.Add(clear);

        return grid;
    }

    private StackPanel BuildExtraParts()
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Label("More parts in this setup (e.g. ACM8, VR10): auto-design adds these too"));

        // Each SetupPartRow in ExtraRows gets its own row built by BuildPartRow. The list
        // re-renders as the bound collection changes.
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SetupPartRow>((row, _) => BuildPartRow()),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ExtraRows"));
        panel.Children.Add(rows);

        var add = new Button { Content = "+ Add part" };
        add.Bind(Button.CommandProperty, new Binding("AddExtraPartCommand"));
        // Left alignment keeps the button at its content width instead of stretching across the
        // StackPanel.
        add.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(add);

        return panel;
    }

    private static Grid BuildBatteryGrid()
    {
        // The four numeric fields get equal star widths and the spec reference gets twice that
        // (2*). The grid's own NumberStyle hides the spinners and stretches each box across its
        // column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*,12,*,12,2*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        grid.Styles.Add(NumberStyle());

        grid.Children.Add(At(Label("Standby hours"), 0, 0));
        grid.Children.Add(At(Label("Alarm minutes"), 0, 2));
        grid.Children.Add(At(Label("Spare capacity %"), 0, 4));
        grid.Children.Add(At(Label("First bus address"), 0, 6));
        grid.Children.Add(At(Label("Spec reference (printed on calc)"), 0, 8));

        grid.Children.Add(At(NumberBox("StandbyHours"), 1, 0));
        grid.Children.Add(At(NumberBox("AlarmMinutes"), 1, 2));
        grid.Children.Add(At(NumberBox("SparePercent"), 1, 4));
        var busAddress = At(NumberBox("FirstBusAddress"), 1, 6);
        // Shows the bus address with no decimal places. The other boxes keep the default format.
        busAddress.FormatString = "0";
        grid.Children.Add(busAddress);

        var specReference = At(BoundTextBox("SpecReference"), 1, 8);
        specReference.Watermark = "e.g. 28 10 05, 1.5.1";
        grid.Children.Add(specReference);

        return grid;
    }

    private static Grid BuildCableGrid()
    {
        // The switch picker gets a double-width column next to five numeric fields. The labels
        // pass wrap = true because these columns are narrow enough that long labels would
        // otherwise be clipped.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,12,*,12,*,12,*,12,*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        grid.Styles.Add(NumberStyle());

        grid.Children.Add(At(Label("PoE switch (auto-design adds when cameras don't fit)", true), 0, 0));
        grid.Children.Add(At(Label("Up/down per run (ft)", true), 0, 2));
        grid.Children.Add(At(Label("Slack each end (ft)", true), 0, 4));
        grid.Children.Add(At(Label("Cable waste %", true), 0, 6));
        grid.Children.Add(At(Label("Longest network run (ft)", true), 0, 8));
        grid.Children.Add(At(Label("Longest door run (ft)", true), 0, 10));

        grid.Children.Add(At(PartPicker("SwitchPart", "Switch"), 1, 0));
        grid.Children.Add(At(NumberBox("CableVerticalFeet", "Down the wall at the device and down into the panel or rack"), 1, 2));
        grid.Children.Add(At(NumberBox("CableSlackFeet", "Service loop left at each end"), 1, 4));
        grid.Children.Add(At(NumberBox("CableWastePercent"), 1, 6));
        grid.Children.Add(At(NumberBox("MaxNetworkRunFeet", "Runs longer than this are flagged (295' = 90 m)"), 1, 8));
        grid.Children.Add(At(NumberBox("MaxDoorRunFeet", "Door / reader runs longer than this are flagged"), 1, 10));

        return grid;
    }

    private static StackPanel BuildSidePanel()
    {
        // Two cards are stacked: the read-only counts from the view model, and fixed
        // getting-started text.
        var side = new StackPanel { Spacing = 12 };

        var glancePanel = new StackPanel { Spacing = 10 };
        glancePanel.Children.Add(Heading("At a glance"));
        var glance = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
        };
        glance.Children.Add(At(new TextBlock { Text = "Doors" }, 0, 0));
        glance.Children.Add(At(CountText("DoorCount"), 0, 1));
        glance.Children.Add(At(new TextBlock { Text = "Devices (incl. door hardware)" }, 1, 0));
        glance.Children.Add(At(CountText("DeviceCount"), 1, 1));
        glance.Children.Add(At(new TextBlock { Text = "Closets / IDFs" }, 2, 0));
        glance.Children.Add(At(CountText("ClosetCount"), 2, 1));
        glance.Children.Add(At(new TextBlock { Text = "Items still needing a part" }, 3, 0));
        var unresolved = At(CountText("UnassignedPartCount"), 3, 1);
        // The foreground follows the "HeWarn" resource through an observable. The lookup starts
        // from this control's place in the tree, so the colour resolves once the control is
        // attached and updates if the resource changes.
        unresolved.Bind(TextBlock.ForegroundProperty, unresolved.GetResourceObservable("HeWarn"));
        glance.Children.Add(unresolved);
        glancePanel.Children.Add(glance);

        var glanceCard = new Border { Child = glancePanel };
        glanceCard.Classes.Add("card");
        side.Children.Add(glanceCard);

        var startPanel = new StackPanel { Spacing = 6 };
        startPanel.Children.Add(Heading("Getting started"));
        startPanel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "1. Add buildings, floors and closets under Locations & Closets." });
        startPanel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "2. Build the Door List: check what each door gets, or import it from Excel." });
        startPanel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "3. Add cameras and other devices under Devices." });
        startPanel.Children.Add(Muted("Everything saves automatically."));

        var startCard = new Border { Child = startPanel };
        startCard.Classes.Add("card");
        side.Children.Add(startCard);

        return side;
    }

    /// <summary>
    /// Builds a new Style on each call, so each grid that adds it gets its own instance.
    /// </summary>
    private static Style NumberStyle() => new(x => x.OfType<NumericUpDown>())
    {
        Setters =
        {
            new Setter(NumericUpDown.ShowButtonSpinnerProperty, false),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
        },
    };

    /// <summary>
    /// Returns the same control typed as T, so callers can still set type-specific members
    /// afterwards, as with FormatString or Watermark. A span of 1 or less leaves ColumnSpan at its
    /// default of 1.
    /// </summary>
    private static T At<T>(T control, int row, int column, int columnSpan = 1) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        if (columnSpan > 1)
            Grid.SetColumnSpan(control, columnSpan);
        return control;
    }

    /// <summary>
    /// The "label" class carries the styling. Wrapping is opt-in because most labels sit in columns
    /// wide enough for a single line.
    /// </summary>
    private static TextBlock Label(string text, bool wrap = false)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("label");
        if (wrap)
            label.TextWrapping = TextWrapping.Wrap;
        return label;
    }

    private static TextBlock Heading(string text)
    {
        var heading = new TextBlock { Text = text };
        heading.Classes.Add("h2");
        return heading;
    }

    private static TextBlock Muted(string text)
    {
        var muted = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = text };
        muted.Classes.Add("muted");
        return muted;
    }

    private static TextBlock CountText(string path)
    {
        // Numeric count properties are converted to text by the binding.
        var count = new TextBlock { FontWeight = FontWeight.SemiBold };
        count.Bind(TextBlock.TextProperty, new Binding(path));
        return count;
    }

    private static TextBox BoundTextBox(string path)
    {
        var box = new TextBox();
        // TextBox.Text binds two-way by default in Avalonia, so edits are written straight back to
        // the view model property named by path.
        box.Bind(TextBox.TextProperty, new Binding(path));
        return box;
    }

    private static NumericUpDown NumberBox(string path, string? tip = null)
    {
        var box = new NumericUpDown();
        box.Bind(NumericUpDown.ValueProperty, new Binding(path));
        // Sets a minimum of 0 and no maximum, so negative entries are clamped to zero. The tooltip
        // is attached only when one is supplied.
        box.Minimum = 0;
        if (tip != null)
            ToolTip.SetTip(box, tip);
        return box;
    }
}
