/*
 * Builds in code, not XAML, the editor row for each door item and exposes it as a data template
 * that Avalonia creates once per DeviceEditor. Every control in the row binds by property name to
 * that row's DeviceEditor. The one exception is the part list, which is read from the enclosing
 * view's data context and shared by all rows. Responsibility choices render through a converter in
 * BuildResponsibilityItem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Headend.Core.Jobs;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

// One row per door entry: a heading with a data-sheet indicator, a part
// picker that can be cleared, a quantity with its responsibility, and a
// notes box. Edits apply live.
public partial class DoorsView : UserControl
{
    /// <summary>The editor row for each of the door's items (DoorsViewModel.Items).</summary>
    public static IDataTemplate ItemRowTemplate { get; } =
        new FuncDataTemplate<DeviceEditor>((_, _) => BuildDoorRow());

    private static Control BuildDoorRow()
    {
        var heading = new TextBlock { FontWeight = FontWeight.SemiBold };
        heading.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));

        var dataSheet = new TextBlock { Text = "Data sheet ✓" };
        // Column 1 is the Auto column, so the indicator sits at the right edge and takes only its
        // text's width, while the heading fills the star column.
        Avalonia.Controls.Grid.SetColumn(dataSheet, 1);
        dataSheet.Classes.Add("label");
        dataSheet.Bind(Visual.IsVisibleProperty, new Binding("HasDataSheet"));

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headerGrid.Children.Add(heading);
        headerGrid.Children.Add(dataSheet);

        // The dropdown opens only after two typed characters, and the matching of typed text to
        // options is left to PickerFilters.Part.
        var partPicker = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Custom,
            ItemFilter = PickerFilters.Part,
            MinimumPrefixLength = 2,
            MaxDropDownHeight = 300,
        };
        // The row's own DataContext is the DeviceEditor, so the binding climbs to the nearest
        // UserControl ancestor and reads PartOptions from that control's DataContext instead.
        partPicker.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("DataContext.PartOptions")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        partPicker.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("Part"));
        partPicker.Bind(AutoCompleteBox.WatermarkProperty, new Binding("PartPlaceholder"));

        var clearPart = new Button
        {
            Content = "×",
            Padding = new Thickness(8, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 2 is the Auto column, and column 1 is a fixed 4-pixel gap between it and the
        // picker.
        Avalonia.Controls.Grid.SetColumn(clearPart, 2);
        clearPart.Bind(Button.CommandProperty, new Binding("ClearPartCommand"));
        clearPart.Bind(Visual.IsVisibleProperty, new Binding("HasPart"));
        ToolTip.SetTip(clearPart, "Clear the part");

        var partGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,Auto") };
        partGrid.Children.Add(partPicker);
        partGrid.Children.Add(clearPart);

        // Values stay within 1 to 999, and the "0" format shows whole numbers only.
        var quantity = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 999,
            FormatString = "0",
            ShowButtonSpinner = false,
        };
        quantity.Bind(NumericUpDown.ValueProperty, new Binding("QuantityValue"));

        var responsibility = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = DeviceEditor.Responsibilities,
            ItemTemplate = new FuncDataTemplate<Responsibility>((_, _) => BuildResponsibilityItem()),
        };
        Avalonia.Controls.Grid.SetColumn(responsibility, 2);
        responsibility.Bind(ComboBox.SelectedItemProperty, new Binding("Responsibility"));

        // The quantity gets 70 pixels, then an 8-pixel gap, and the responsibility box placed in
        // column 2 takes the remaining width.
        var quantityGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("70,8,*") };
        quantityGrid.Children.Add(quantity);
        quantityGrid.Children.Add(responsibility);

        var notes = new TextBox { Watermark = "Notes" };
        notes.Bind(TextBox.TextProperty, new Binding("Description"));

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(headerGrid);
        stack.Children.Add(partGrid);
        stack.Children.Add(quantityGrid);
        stack.Children.Add(notes);

        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 8),
            Child = stack,
        };
        // Only the bottom edge has thickness, which draws a divider between rows. Its brush
        // follows the "HeBorder" resource as an observable, so the brush resolves once the row
        // joins the visual tree.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("HeBorder"));
        return row;
    }

    private static Control BuildResponsibilityItem()
    {
        var text = new TextBlock();
        // With no path, the binding source is the Responsibility item itself, which
        // Labels.ResponsibilityText turns into display text.
        text.Bind(TextBlock.TextProperty, new Binding { Converter = Labels.ResponsibilityText });
        return text;
    }
}
