/*
 * Builds item rows for a tasks list in code instead of XAML, one static factory per row kind. Each
 * factory binds its controls by property name to whatever data context the row receives, so the
 * item type needs matching properties such as FileName, Detail, OpenCommand, Options or
 * IsSelected. The factories share no state and can be called in any order. Sp gives file-dialog
 * access only once the view sits inside a window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using Headend.Desktop.Services;
using Avalonia;

namespace Headend.Desktop.Views;

public partial class TasksView : UserControl
{
    /// <summary>
    /// Yields null while the view is not in a window yet, so every caller must handle a missing
    /// storage provider.
    /// </summary>
    private IStorageProvider? Sp => TopLevel.GetTopLevel(this)?.StorageProvider;

    /// <summary>
    /// Lays out a file row as a grid: the label fills column 0, column 1 is a fixed 6-unit gap, and
    /// the Open button sizes to its content in column 2.
    /// </summary>
    private static Control BuildFileRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The tooltip carries the full file name because character trimming can cut it off in the
        // label.
        label.Bind(ToolTip.TipProperty, new Binding("FileName"));

        var nameRun = new Run();
        nameRun.Bind(Run.TextProperty, new Binding("FileName"));
        var detailRun = new Run();
        detailRun.Bind(Run.TextProperty, new Binding("Detail"));
        // The detail colour follows the HeMuted resource as an observable, so it updates when that
        // resource changes, for example on a theme switch.
        detailRun.Bind(TextElement.ForegroundProperty, detailRun.GetResourceObservable("HeMuted"));
        // A literal two-space run separates the name from the detail inside one trimmed line.
        label.Inlines = new InlineCollection { nameRun, new Run { Text = "  " }, detailRun };
        grid.Children.Add(label);

        var openButton = new Button
        {
            Content = "Open",
            Padding = new Thickness(8, 2, 8, 2)
        };
        Grid.SetColumn(openButton, 2);
        openButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        grid.Children.Add(openButton);

        return grid;
    }

    private static Control BuildOptionPicker()
    {
        var comboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        comboBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption"));
        // When HasOptions is false the picker is hidden and takes up no layout space.
        comboBox.Bind(Visual.IsVisibleProperty, new Binding("HasOptions"));
        return comboBox;
    }

    private static Control BuildCheckableEntry()
    {
        // The checkbox column is sized to its content, and the text column takes the remaining
        // width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var checkBox = new CheckBox();
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        grid.Children.Add(checkBox);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 11 };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        texts.Children.Add(subtitle);

        grid.Children.Add(texts);
        return grid;
    }

    private static Control BuildLabelledCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        return checkBox;
    }

    private static Control BuildFlagCheckBox()
    {
        var checkBox = new CheckBox();
        // Unlike BuildLabelledCheckBox, this checkbox uses the item's IsEnabled and Label
        // properties instead of IsSelected and Name.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsEnabled"));
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        return checkBox;
    }
}
