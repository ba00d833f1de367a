/*
 * Builds the whole closet page in code and sets it as this control's content. BuildLayout stacks a
 * toolbar, a summary line and a warning line above a grid with three cards: equipment, cable
 * lengths and an editor. Every control binds by property name to the view's DataContext. The
 * editor fields go through Edit, which points them at whichever equipment is selected and gives
 * each a fallback for when nothing is selected. Small helpers build the repeated pieces: labelled
 * fields, number boxes, network captions and boxes, and grid text columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class ClosetsView : UserControl
{
    /// <summary>Builds the closet page: closet picker and toolbar, the equipment list, cable lengths
    /// and the editor for the selected equipment.</summary>
    private void BuildLayout()
    {
        // This style sits in the view's own Styles, so it applies to every NumericUpDown built
        // below. Those boxes show no spinner buttons and stretch to their column's width.
        Styles.Add(new Style(x => x.OfType<NumericUpDown>())
        {
            Setters =
            {
                new Setter(NumericUpDown.ShowButtonSpinnerProperty, false),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            },
        });

        // Children docked Top stack in the order they are added: toolbar, summary, then warning.
        // The body grid is added last with no dock set, so it fills the remaining space.
        DockPanel root = new() { Margin = new Thickness(0, 4, 0, 0) };
        root.Children.Add(BuildToolbar());
        root.Children.Add(new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "muted" },
            [!TextBlock.TextProperty] = new Binding("Summary"),
            Margin = new Thickness(0, 0, 0, 4),
        });

        // The warning shows LastRun and collapses when that text is null or empty, so it takes no
        // room when there is nothing to report.
        TextBlock warning = new()
        {
            [DockPanel.DockProperty] = Dock.Top,
            [!TextBlock.TextProperty] = new Binding("LastRun"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            [!Visual.IsVisibleProperty] = new Binding("LastRun") { Converter = StringConverters.IsNotNullOrEmpty },
        };
        // The brush comes from the "HeBrand" resource through an observable, so the text picks up
        // the resource's value as it resolves or changes rather than a one-time lookup.
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("HeBrand"));
        root.Children.Add(warning);

        // Three columns (star, 12 px gap, fixed 420) and three rows (star, 12 px gap, fixed 260).
        // The equipment card takes row 0, column 0, and the cables card row 2, column 0. The
        // editor takes column 2 across all rows.
        Grid body = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,420"),
            RowDefinitions = new RowDefinitions("*,12,260"),
        };
        // The order of these adds does not decide placement; each builder sets its own Grid row
        // and column on the card it returns.
        body.Children.Add(BuildCablesCard());
        body.Children.Add(BuildEquipmentCard());
        body.Children.Add(BuildEditorCard());
        root.Children.Add(body);

        Content = root;
    }

    /// <summary>
    /// Six columns: label, 8 px gap, 240 px closet picker, 16 px gap, the star-sized actions panel
    /// and an Auto column for the export button.
    /// </summary>
    private static Grid BuildToolbar()
    {
        Grid bar = new()
        {
            [DockPanel.DockProperty] = Dock.Top,
            ColumnDefinitions = new ColumnDefinitions("Auto,8,240,16,*,Auto"), // the actions wrap; the export stays in view
            Margin = new Thickness(0, 0, 0, 8),
        };
        bar.Children.Add(new TextBlock
        {
            Classes = { "label" },
            Text = "Closet",
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The placeholder shows while SelectedCloset is empty, for example when the Closets list
        // has no entries.
        bar.Children.Add(new ComboBox
        {
            [Grid.ColumnProperty] = 2,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Closets"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedCloset"),
            PlaceholderText = "Add closets under Locations",
        });

        // Binding IsEnabled on the panel disables every action inside it together whenever
        // HasCloset is false.
        WrapPanel actions = new()
        {
            [Grid.ColumnProperty] = 4,
            ItemSpacing = 8,
            LineSpacing = 4,
            [!InputElement.IsEnabledProperty] = new Binding("HasCloset"),
        };
        // The setup picker is hidden entirely when HasSetups is false, so the panel wraps without
        // a gap for it.
        actions.Children.Add(new ComboBox
        {
            MinWidth = 170,
            [!ItemsControl.ItemsSourceProperty] = new Binding("SetupChoices"),
            [!ComboBox.SelectedItemProperty] = new Binding("ClosetSetup"),
            [!Visual.IsVisibleProperty] = new Binding("HasSetups"),
            [ToolTip.TipProperty] = "Which head-end setup this closet uses (setups are on the Overview tab, Design settings)",
        });
        actions.Children.Add(new Button
        {
            Classes = { "primary" },
            Content = "Auto-design this closet",
            [!Button.CommandProperty] = new Binding("AutoDesignCommand"),
            [ToolTip.TipProperty] = "Lands every door and device on board ports, and adds the controller, boards, power, batteries and enclosures needed (using Design Settings on the Overview tab). Locked connections are kept.",
        });
        actions.Children.Add(new Button
        {
            Content = "Re-assign ports only",
            [!Button.CommandProperty] = new Binding("ReassignPortsCommand"),
            [ToolTip.TipProperty] = "Re-lands devices on the boards you already have. Adds nothing.",
        });
        // Menu entries come from the static ClosetsViewModel.EquipmentTypes. Each generated
        // MenuItem gets a theme based on the application's default MenuItem theme, found by its
        // type key, plus three setters. The Header shows the item's Label. The Command is found on
        // the DataContext of the nearest UserControl by walking the logical tree. The empty
        // Binding passes the item itself as the command parameter. If no application or default
        // theme is found, BasedOn is null.
        actions.Children.Add(new DropDownButton
        {
            Content = "+ Equipment",
            Flyout = new MenuFlyout
            {
                ItemsSource = ClosetsViewModel.EquipmentTypes,
                ItemContainerTheme = new ControlTheme(typeof(MenuItem))
                {
                    BasedOn = Application.Current?.FindResource(typeof(MenuItem)) as ControlTheme,
                    Setters =
                    {
                        new Setter(MenuItem.HeaderProperty, new Binding("Label")),
                        new Setter(MenuItem.CommandProperty, new Binding("DataContext.AddEquipmentCommand")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(UserControl),
                                Tree = TreeType.Logical, // the menu sits in a popup, outside the view's visual tree
                            },
                        }),
                        new Setter(MenuItem.CommandParameterProperty, new Binding()),
                    },
                },
            },
        });
        // Remove and Renumber need both HasEquipment here and HasCloset from the enclosing panel
        // to be enabled.
        actions.Children.Add(new Button
        {
            Content = "Remove…",
            [!Button.CommandProperty] = new Binding("RemoveEquipmentCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("HasEquipment"),
        });
        actions.Children.Add(new Button
        {
            Content = "Renumber…",
            [!Button.CommandProperty] = new Binding("RenumberCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("HasEquipment"),
            [ToolTip.TipProperty] = "Puts names back in order with no gaps (ENC-1, ENC-2; PS-1, PS-2…). Shows the changes first. To rename one item, type a new Tag on the right.",
        });
        bar.Children.Add(actions);

        // This button sits in column 5, outside the actions panel, so HasCloset does not disable
        // it. The Auto column keeps it in view while the actions wrap.
        bar.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 5,
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = "Lenel OnGuard export…",
            [!Button.CommandProperty] = new Binding("ExportOnGuardCommand"),
            [ToolTip.TipProperty] = "The whole job's access panels, boards with addresses, readers with their door points, alarm inputs / outputs and cameras, as spreadsheets in the order OnGuard needs them",
        });
        return bar;
    }

    /// <summary>
    /// A header docked on top, a footnote docked at the bottom and the cables grid filling the
    /// space between. The card goes in grid row 2, the fixed 260 px row.
    /// </summary>
    private static Border BuildCablesCard()
    {
        // Title, 12 px gap, star-sized totals and the export button. The totals column takes
        // whatever width the other two leave.
        Grid header = new()
        {
            [DockPanel.DockProperty] = Dock.Top,
            ColumnDefinitions = new ColumnDefinitions("Auto,12,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
        };
        header.Children.Add(new TextBlock
        {
            Classes = { "h2" },
            Text = "Cable lengths",
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "muted" },
            [!TextBlock.TextProperty] = new Binding("CableTotals"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        });
        header.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 3,
            Content = "Export all…",
            [!Button.CommandProperty] = new Binding("ExportCablesCommand"),
            Margin = new Thickness(8, 0, 0, 0),
            [ToolTip.TipProperty] = "Every home run on the job with lengths and totals per cable, for Excel",
        });

        // The grid is read-only: rows come from Cables and nothing is edited in place.
        DataGrid cables = new()
        {
            [!DataGrid.ItemsSourceProperty] = new Binding("Cables"),
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // Tags this grid with the key "cables" for ColumnPicker; the equipment grid uses a
        // different key.
        ColumnPicker.SetKey(cables, "cables");
        // Run and Note share the leftover width in a 1:2 ratio. With 300 px left after the fixed
        // columns, Run gets 100 px and Note gets 200 px.
        cables.Columns.Add(TextColumn("Run", "Name", new DataGridLength(1, DataGridLengthUnitType.Star)));
        cables.Columns.Add(TextColumn("Cable", "Cable", new DataGridLength(60)));
        cables.Columns.Add(TextColumn("Plan", "Plan", new DataGridLength(140)));
        cables.Columns.Add(TextColumn("On plan", "Measured", new DataGridLength(110)));
        cables.Columns.Add(TextColumn("Length", "Length", new DataGridLength(80)));
        cables.Columns.Add(TextColumn("Note", "Note", new DataGridLength(2, DataGridLengthUnitType.Star)));

        // Order matters in the DockPanel: the header and footnote dock first and the cables grid,
        // added last, fills the rest.
        DockPanel panel = new();
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Classes = { "muted" },
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Text = "Measured on the floor plans from each pin to the closet's marker (Plans › Place on this plan › Closet). Draw cable paths on the E-SEC-PATH layer and runs follow them. Allowances are in Overview › Design Settings.",
        });
        panel.Children.Add(cables);

        // Only the row is set; the column stays at the default 0, under the equipment card.
        return new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "card" },
            Padding = new Thickness(8),
            Child = panel,
        };
    }

    /// <summary>
    /// The equipment list fills the top-left star cell. Its SelectedItem binds to
    /// SelectedEquipment, the same property every Edit binding in the editor reads through.
    /// </summary>
    private static Border BuildEquipmentCard()
    {
        DataGrid equipment = new()
        {
            [!DataGrid.ItemsSourceProperty] = new Binding("Equipment"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedEquipment"),
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        ColumnPicker.SetKey(equipment, "closet-equipment");
        // Only Part has a star width, so it absorbs any extra width beyond the fixed columns.
        equipment.Columns.Add(TextColumn("Tag", "Tag", new DataGridLength(80)));
        equipment.Columns.Add(TextColumn("Type", "TypeLabel", new DataGridLength(140)));
        equipment.Columns.Add(TextColumn("Part", "Part", new DataGridLength(1, DataGridLengthUnitType.Star)));
        equipment.Columns.Add(TextColumn("Bus addr", "BusText", new DataGridLength(80)));
        // Dotted paths show a related item's Label. If Controller or Enclosure is null, the cell is
        // left blank.
        equipment.Columns.Add(TextColumn("Controller", "Controller.Label", new DataGridLength(95)));
        equipment.Columns.Add(TextColumn("Mounted in", "Enclosure.Label", new DataGridLength(95)));
        equipment.Columns.Add(TextColumn("Ports", "Connections", new DataGridLength(80)));

        // No padding, so the grid reaches the card's edges.
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            Child = equipment,
        };
    }

    /// <summary>
    /// Unlike the other card builders, this one is an instance method because each port map row is
    /// built by BuildSlotRow. The card goes in column 2 and spans all three rows. Its box overlays
    /// a hint and the editor, and HasEquipment shows exactly one of them.
    /// </summary>
    private Border BuildEditorCard()
    {
        // The fields stack is docked on top inside the editor, leaving the port map below to fill
        // the rest of the height.
        StackPanel fields = new() { [DockPanel.DockProperty] = Dock.Top, Spacing = 8 };

        Grid tagRow = new() { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        tagRow.Children.Add(Field("Tag", new TextBox { [!TextBox.TextProperty] = Edit("Tag", "") }));
        // Quantity allows values from 1 upward; passing null leaves the upper limit at
        // NumericUpDown's own maximum.
        tagRow.Children.Add(Field("Quantity", Number("QuantityValue", 1, null), column: 2));
        fields.Children.Add(tagRow);

        fields.Children.Add(Field("Label (shown on drawings)", new TextBox
        {
            [!TextBox.TextProperty] = Edit("Description", ""),
            Watermark = "e.g. VMS Server, Paging Amplifier",
        }));
        // The dropdown opens only after two characters are typed, and PickerFilters.Part decides
        // which entries of EquipmentParts match the text.
        fields.Children.Add(Field("Part", new AutoCompleteBox
        {
            [!AutoCompleteBox.ItemsSourceProperty] = new Binding("EquipmentParts"),
            [!AutoCompleteBox.SelectedItemProperty] = Edit("Part", null),
            Watermark = "Search part…",
            FilterMode = AutoCompleteFilterMode.Custom,
            ItemFilter = PickerFilters.Part,
            MinimumPrefixLength = 2,
            MaxDropDownHeight = 300,
        }));

        // Three equal columns with 8 px gaps: controller in column 0, bus address in column 2 and
        // enclosure in column 4.
        Grid wiring = new() { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        wiring.Children.Add(Field("Controller", new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Controllers"),
            [!ComboBox.SelectedItemProperty] = Edit("Controller", null),
        }));
        // The bus address box accepts values from 0 to 255.
        wiring.Children.Add(Field("Bus address", Number("BusAddress", 0, 255), column: 2));
        wiring.Children.Add(Field("Mounted in", new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Enclosures"),
            [!ComboBox.SelectedItemProperty] = Edit("Enclosure", null),
        }, column: 4));
        fields.Children.Add(wiring);

        // The rack row shows only when the selected equipment's ShowsHeight is true. The false
        // fallback also hides it when nothing is selected.
        Grid rackUnits = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            [!Visual.IsVisibleProperty] = Edit("ShowsHeight", false),
        };
        // Rack unit has its own visibility, so Height can show alone when the item is not in a
        // rack. Both boxes range from 1 to 60.
        StackPanel position = Field("Rack unit (bottom, 1 = lowest)", Number("RackUnit", 1, 60));
        position[!Visual.IsVisibleProperty] = Edit("IsInRack", false);
        rackUnits.Children.Add(position);
        rackUnits.Children.Add(Field("Height (U)", Number("RackHeight", 1, 60), column: 2));
        fields.Children.Add(rackUnits);

        // Row 0 holds captions, row 1 boxes and row 2 a 6 px gap. Row 3 holds the second set of
        // captions and row 4 their boxes. A span of 3 from column 2 covers columns 2, 3 and 4, so
        // the host name fills the width beside MAC.
        Grid network = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,6,Auto,Auto"),
        };
        network.Children.Add(Caption("IP address", 0, 0));
        network.Children.Add(Caption("Subnet", 0, 2));
        network.Children.Add(Caption("Gateway", 0, 4));
        network.Children.Add(NetworkBox("IpAddress", "10.0.0.20", 1, 0));
        network.Children.Add(NetworkBox("Subnet", "255.255.255.0", 1, 2));
        network.Children.Add(NetworkBox("Gateway", "10.0.0.1", 1, 4));
        network.Children.Add(Caption("MAC", 3, 0));
        network.Children.Add(Caption("Host name", 3, 2, span: 3));
        // Placeholders are only watermarks; a box whose bound value is empty stays empty and
        // stores nothing.
        network.Children.Add(NetworkBox("MacAddress", "00:0B:...", 4, 0));
        network.Children.Add(NetworkBox("Hostname", "e.g. ISC-NCC927-1", 4, 2, span: 3));
        // The whole network section, captions included, hides unless the selected equipment's
        // ShowsNetwork is true.
        StackPanel networkPanel = Field("Network (shown on drawings; turn off on the Drawings tab)", network);
        networkPanel[!Visual.IsVisibleProperty] = Edit("ShowsNetwork", false);
        fields.Children.Add(networkPanel);

        fields.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = Edit("IsRack", false),
            Text = "Tip: with this rack selected, use + Equipment to drop servers, switches, amps and patch panels straight into it.",
        });
        fields.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4) });
        // IsBoardSelected and IsSwitchSelected bind to the view model itself rather than through
        // Edit, so they carry no fallback.
        fields.Children.Add(new TextBlock
        {
            Classes = { "h2" },
            Text = "Port map",
            [!Visual.IsVisibleProperty] = new Binding("IsBoardSelected"),
        });
        fields.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("IsBoardSelected"),
            Text = "Pick what lands on each port. A port you change by hand is locked, so auto-design won't move it.",
        });
        fields.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("SwitchText"),
            [!Visual.IsVisibleProperty] = new Binding("IsSwitchSelected"),
        });

        // The whole editor hides while HasEquipment is false, and the hint text takes its place.
        DockPanel editor = new() { [!Visual.IsVisibleProperty] = new Binding("HasEquipment") };
        editor.Children.Add(fields);
        // Added last, the scroll viewer fills the height left under the fields. A long port map
        // scrolls here instead of pushing the card taller. Each PortMap row is built by
        // BuildSlotRow, and the template ignores the row object it is given.
        editor.Children.Add(new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("IsBoardSelected"),
            Margin = new Thickness(0, 6, 0, 0),
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("PortMap"),
                ItemTemplate = new FuncDataTemplate<PortRowVm>((row, _) => BuildSlotRow()),
            },
        });

        // A plain Panel stacks its children in the same cell, so the hint and the editor overlap.
        // Their opposite HasEquipment bindings keep one of them visible at a time.
        Panel box = new();
        // The leading "!" in the binding path negates HasEquipment, so this hint shows exactly
        // when the editor is hidden.
        box.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Text = "Select equipment to edit it and see its port map.",
            [!Visual.IsVisibleProperty] = new Binding("!HasEquipment"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        box.Children.Add(editor);

        return new Border
        {
            [Grid.ColumnProperty] = 2,
            [Grid.RowSpanProperty] = 3,
            Classes = { "card" },
            Padding = new Thickness(12),
            Child = box,
        };
    }

    /// <summary>
    /// Puts a label above the given editor. Column 0 is already Grid's default, so the column is
    /// set only for higher values.
    /// </summary>
    private static StackPanel Field(string label, Control editor, int column = 0)
    {
        StackPanel field = new() { Spacing = 4 };
        if (column > 0) Grid.SetColumn(field, column);
        field.Children.Add(new TextBlock { Classes = { "label" }, Text = label });
        field.Children.Add(editor);
        return field;
    }

    /// <summary>
    /// The value binds through Edit with a null fallback, so the box is blank when nothing is
    /// selected. The "0" format shows whole numbers. Example: Number("BusAddress", 0, 255) gives a
    /// box limited to 0 through 255, while Number("QuantityValue", 1, null) sets only the lower
    /// limit.
    /// </summary>
    private static NumericUpDown Number(string path, decimal minimum, decimal? maximum)
    {
        NumericUpDown number = new()
        {
            [!NumericUpDown.ValueProperty] = Edit(path, null),
            Minimum = minimum,
            FormatString = "0",
        };
        if (maximum is decimal max) number.Maximum = max;
        return number;
    }

    /// <summary>
    /// Places a small muted caption at a grid cell and spans it when span is above 1, matching the
    /// box beneath it.
    /// </summary>
    private static TextBlock Caption(string text, int row, int column, int span = 1)
    {
        TextBlock caption = new() { Classes = { "muted" }, FontSize = 11, Text = text };
        Grid.SetRow(caption, row);
        Grid.SetColumn(caption, column);
        if (span > 1) Grid.SetColumnSpan(caption, span);
        return caption;
    }

    /// <summary>
    /// The text binds through Edit with an empty-string fallback, and the placeholder shows as a
    /// watermark until a value is typed.
    /// </summary>
    private static TextBox NetworkBox(string path, string placeholder, int row, int column, int span = 1)
    {
        TextBox box = new()
        {
            [!TextBox.TextProperty] = Edit(path, ""),
            Watermark = placeholder,
        };
        Grid.SetRow(box, row);
        Grid.SetColumn(box, column);
        if (span > 1) Grid.SetColumnSpan(box, span);
        return box;
    }

    /// <summary>Binding to a property of the equipment selected in the list.</summary>
    private static Binding Edit(string path, object? fallback) =>
        new("SelectedEquipment." + path) { FallbackValue = fallback };

    /// <summary>
    /// Makes a header-and-binding column whose cell text follows the given path on each row's item.
    /// Width can be fixed pixels or a star share.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width) =>
        new() { Header = header, Binding = new Binding(path), Width = width };
}
