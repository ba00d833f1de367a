/*
 * Builds a cell in code that shows a row's data sheet text next to an "Add…" button, which appears
 * only for rows flagged missing and hands the row to the view's add command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Headend.Desktop.Views;

public partial class SubmittalsView : UserControl
{
    private static Control BuildDataSheetCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 4, 0)
        };

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        // Relative path, so it reads DataSheet from the cell's own DataContext, the row item.
        status.Bind(TextBlock.TextProperty, new Binding("DataSheet"));
        panel.Children.Add(status);

        var addButton = new Button
        {
            Content = "Add…",
            Padding = new Thickness(6, 0, 6, 0),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(addButton, "Pick the data sheet PDF for this part. It's saved to the part in the Parts Library.");
        // The button shows only while the row's IsMissing is true.
        addButton.Bind(Visual.IsVisibleProperty, new Binding("IsMissing"));
        // The row's DataContext lacks the command, so the binding climbs to the nearest ancestor
        // UserControl and reads AddDataSheetCommand from its DataContext.
        addButton.Bind(Button.CommandProperty, new Binding("DataContext.AddDataSheetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A pathless binding yields the DataContext itself, so the command receives the whole row
        // object.
        addButton.Bind(Button.CommandParameterProperty, new Binding());
        panel.Children.Add(addButton);

        return panel;
    }
}
