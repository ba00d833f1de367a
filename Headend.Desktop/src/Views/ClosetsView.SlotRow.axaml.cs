/*
 * Builds, in code rather than markup, a three-column row template: a fixed-width label, a
 * stretching picker and a lock checkbox. Each control binds by property name to the row's
 * inherited data context, so any item exposing PortLabel, Options, Device and Locked can be shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Headend.Core;
using Headend.Data;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class ClosetsView : UserControl
{
    /// <summary>
    /// Both lambda arguments are discarded, and each call builds a fresh row.
    /// </summary>
    public static readonly FuncDataTemplate<object> SlotRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSlotRow());

    private static Control BuildSlotRow()
    {
        // 80 pixels hold the label, the star column takes the remaining width, and the auto column
        // fits the checkbox.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 2, 0, 2)
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        label.Bind(TextBlock.TextProperty, new Binding("PortLabel"));
        grid.Children.Add(label);

        var choice = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(choice, 1);
        // Options is bound before Device so the list is already there when the selection
        // is matched against it.
        choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        // SelectedItem binds two-way by default, so picking an entry writes it back to Device.
        choice.Bind(ComboBox.SelectedItemProperty, new Binding("Device"));
        grid.Children.Add(choice);

        var lockBox = new CheckBox
        {
            Margin = new Thickness(8, 0, 0, 0),
            Content = "Lock"
        };
        Grid.SetColumn(lockBox, 2);
        // IsChecked is also two-way by default, so toggling updates Locked.
        lockBox.Bind(CheckBox.IsCheckedProperty, new Binding("Locked"));
        grid.Children.Add(lockBox);

        return grid;
    }
}
