/*
 * Builds, in code, the control for one entry in the plans list: a stretched, left-aligned button
 * that shows a bold name above a description line. The text bindings read from the item that
 * becomes the button's DataContext, and the click command comes from the enclosing view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Headend.Desktop.ViewModels;
using Headend.Desktop;
using Headend.Desktop.Services;
using Headend.Data;
using Headend.Data.Services;

namespace Headend.Desktop.Views;

public partial class PlansView : UserControl
{
    private static Control BuildPlanItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(8, 4, 8, 4),
        };
        // Looks up the DataContext of the nearest UserControl ancestor, because the button's own
        // DataContext is the list item.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(PlansViewModel.SelectPlanCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty binding passes the whole bound item, so the command receives the clicked plan.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var panel = new StackPanel();
        button.Content = panel;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Description"));
        label.Classes.Add("label");
        // Hides the description line whenever HasDescription is false.
        label.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        panel.Children.Add(label);

        return button;
    }
}
