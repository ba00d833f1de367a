/*
 * Builds the settings view and supplies two static row templates that build wiring-term and
 * checklist-template editors entirely in code. Each row binds its inputs to properties of the item
 * it shows. Its remove button gets its command through SettingsCommand from the enclosing
 * UserControl's DataContext and passes the row item itself as the parameter. Both templates ignore
 * their arguments and build a new control tree for every item.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

/// <summary>Code-behind for <see cref="SettingsView"/>. Also hosts the editors composed into
/// settings tab page items (cable types, wiring terms, and checklist templates).</summary>
public partial class SettingsView : UserControl
{
    public SettingsView() => AvaloniaXamlLoader.Load(this);

    /// <summary>Row editor for a wiring term: full name, abbreviation, wiring choice and a remove button.</summary>
    public static IDataTemplate WiringTermTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildWiringTermRow());

    /// <summary>Row editor for a checklist template: name, remove button and one item per line.</summary>
    public static IDataTemplate ChecklistTemplateTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildChecklistTemplateRow());

    /// <summary>
    /// The row's own DataContext is the item, so this binding climbs to the nearest UserControl
    /// ancestor and reads the command from its DataContext; for example, "RemoveTemplateCommand"
    /// becomes the path "DataContext.RemoveTemplateCommand".
    /// </summary>
    private static Binding SettingsCommand(string commandName) => new($"DataContext.{commandName}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static Control BuildWiringTermRow()
    {
        // The 8-pixel columns at 1, 3 and 5 act as spacers, and the star widths split the rest
        // 2:1:1.6 between name, abbreviation and wiring choice.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,8,*,8,1.6*,8,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        // With no column set, the name box stays in column 0.
        var label = new TextBox { Watermark = "e.g. SOD (Supplied By Others)" };
        label.Bind(TextBox.TextProperty, new Binding("Name"));
        grid.Children.Add(label);

        var abbreviation = new TextBox { Watermark = "e.g. SOD" };
        Grid.SetColumn(abbreviation, 2);
        abbreviation.Bind(TextBox.TextProperty, new Binding("ShortName"));
        grid.Children.Add(abbreviation);

        var wiring = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = SettingsViewModel.WiringChoices
        };
        Grid.SetColumn(wiring, 4);
        // The list comes from SettingsViewModel.WiringChoices, so a Wiring value shows as selected
        // only when it matches one of those entries.
        wiring.Bind(ComboBox.SelectedItemProperty, new Binding("Wiring"));
        grid.Children.Add(wiring);

        var remove = new Button { Content = "✕" };
        Grid.SetColumn(remove, 6);
        remove.Bind(Button.CommandProperty, SettingsCommand("RemoveCustomItemCommand"));
        // An empty binding passes the row's own DataContext, the item, so the command knows which
        // entry to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        return grid;
    }

    private static Control BuildChecklistTemplateRow()
    {
        // Row 0 holds the name and remove button, and row 1 holds the items box in column 0
        // beneath the name.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var name = new TextBox
        {
            Watermark = "Template name, e.g. Door trim-out",
            FontWeight = FontWeight.SemiBold
        };
        name.Bind(TextBox.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var remove = new Button { Content = "✕" };
        Grid.SetColumn(remove, 2);
        ToolTip.SetTip(remove, "Delete this template");
        remove.Bind(Button.CommandProperty, SettingsCommand("RemoveTemplateCommand"));
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        var items = new TextBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60,
            Watermark = "One checklist item per line"
        };
        Grid.SetRow(items, 1);
        // Items is edited as one multi-line string, and AcceptsReturn lets the user type each
        // checklist item on its own line.
        items.Bind(TextBox.TextProperty, new Binding("Items"));
        grid.Children.Add(items);

        return grid;
    }
}
