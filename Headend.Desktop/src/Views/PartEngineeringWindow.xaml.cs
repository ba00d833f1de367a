/*
 * Builds the item templates for the part engineering window in code: preset buttons in wrap
 * panels, word text through a converter, option checkboxes and an editable port row. Each template
 * binds its controls to the item it shows. Buttons reach commands on the window's data context
 * through WindowCommand and pass their own item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Headend.Desktop.ViewModels;
namespace Headend.Desktop.Views;

public partial class PartEngineeringWindow : Window
{
    /// <summary>
    /// The wrap panel lets preset buttons flow onto new lines when a row fills, and each button's
    /// right and bottom margins make the gaps.
    /// </summary>
    private static readonly FuncTemplate<Panel?> PresetItemsPanel = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> PresetButtonTemplate = new((_, _) =>
    {
        var button = new Button { Margin = new Thickness(0, 0, 8, 8) };
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        button.Bind(Button.CommandProperty, WindowCommand("ApplyPresetCommand"));
        // An empty binding passes the preset item itself, so ApplyPresetCommand learns which
        // preset was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    });

    private static readonly FuncDataTemplate<object> WordsTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        // With no path, the converter receives the whole item and produces the displayed text.
        text.Bind(TextBlock.TextProperty, new Binding { Converter = Labels.WordsText });
        return text;
    });

    private static readonly FuncTemplate<Panel?> OptionItemsPanel = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> OptionCheckTemplate = new((_, _) =>
    {
        var check = new CheckBox { Margin = new Thickness(0, 0, 12, 0) };
        // The nested path means each option item wraps an Option alongside its own IsSelected
        // flag.
        check.Bind(ContentControl.ContentProperty, new Binding("Option.Name"));
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        return check;
    });

    public static readonly FuncDataTemplate<object> PortRowTemplate = new((_, _) =>
    {
        // Direction, count, type, note and remove sit in columns 0, 2, 4, 6 and 8. The 8-pixel
        // columns are gaps, the note takes the leftover width, and the button column fits its
        // content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,8,80,8,220,8,*,8,Auto"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var direction = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = PartEngineeringViewModel.Directions
        };
        direction.Bind(ComboBox.SelectedItemProperty, new Binding("Direction"));
        grid.Children.Add(direction);

        var count = new NumericUpDown();
        Grid.SetColumn(count, 2);
        count.Bind(NumericUpDown.ValueProperty, new Binding("CountValue"));
        // Count stays between 0 and 999, and the "0" format shows it without decimals.
        count.Minimum = 0m;
        count.Maximum = 999m;
        count.FormatString = "0";
        grid.Children.Add(count);

        var portType = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = PartEngineeringViewModel.PortTypeOptions
        };
        Grid.SetColumn(portType, 4);
        portType.Bind(ComboBox.SelectedItemProperty, new Binding("Type"));
        // Shows each port type by its Label while the bound value stays the whole object.
        portType.DisplayMemberBinding = new Binding("Label");
        grid.Children.Add(portType);

        var note = new TextBox { Watermark = "Note (optional)" };
        Grid.SetColumn(note, 6);
        note.Bind(TextBox.TextProperty, new Binding("Note"));
        grid.Children.Add(note);

        var remove = new Button { Content = "✕" };
        Grid.SetColumn(remove, 8);
        remove.Bind(Button.CommandProperty, WindowCommand("RemovePortCommand"));
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        return grid;
    });

    /// <summary>
    /// Template controls have their item as DataContext, so this climbs to the nearest Window and
    /// reads the named command from that window's DataContext.
    /// </summary>
    private static Binding WindowCommand(string name) => new($"DataContext.{name}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };
}
