/*
 * Builds, in code, the small control trees for plan, toggle, detail-field and value rows. Each
 * static method returns a new control tree on every call and keeps no shared state. Every binding
 * is a path on whatever DataContext the returned control inherits, so the object bound to a row
 * must expose the property names used here. Colours come from resource lookups that resolve once
 * the control sits in the visual tree.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;

namespace Headend.Desktop.Views;

/// <summary>Plans + Toggles view: monetization plan catalog and kill-switch toggles, with a detail panel.</summary>
public partial class PlansView : UserControl 
{
    /// <summary>
    /// Returns a horizontal row: a "DETAIL" badge, shown only while IsDetail is true, next to the
    /// bound Text.
    /// </summary>
    private static Control BuildDetailField()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The resource observable keeps the brush in step with the resource, so a changed HeInfoBg
        // resource recolours existing badges.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("HeInfoBg"));
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsDetail"));

        var badgeText = new TextBlock { Text = "DETAIL", FontSize = 10, FontWeight = FontWeight.SemiBold };
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("HeLink"));
        badge.Child = badgeText;
        panel.Children.Add(badge);

        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        panel.Children.Add(text);

        return panel;
    }

    private static Control BuildPlanItem()
    {
        var check = new CheckBox { Margin = new Thickness(0, 1) };
        // IsChecked binds two-way by default, so ticking the box writes IsSelected back to the
        // row's object.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));

        var content = new StackPanel();

        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(name);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("label");
        content.Children.Add(description);

        // The name and description are the checkbox content, so clicking either text toggles the
        // selection too.
        check.Content = content;
        return check;
    }

    private static Control BuildToggleItem()
    {
        var panel = new StackPanel();

        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(name);

        var warning = new TextBlock();
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Classes.Add("label");
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("HeOrange"));
        // The warning line is collapsed unless HasWarning is true, so toggles without a warning
        // show no empty line.
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        panel.Children.Add(warning);

        var check = new CheckBox { FontSize = 11 };
        check.Bind(ContentControl.ContentProperty, new Binding("StateText"));
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsEnabled"));
        // When CanToggle is false the checkbox is hidden, leaving only the name and any warning;
        // its IsChecked binding still writes IsEnabled back when visible.
        check.Bind(Visual.IsVisibleProperty, new Binding("CanToggle"));
        panel.Children.Add(check);

        return panel;
    }

    /// <summary>
    /// Stacks the bound Value above a smaller Caption styled with the label class.
    /// </summary>
    private static Control BuildValueRow()
    {
        var panel = new StackPanel();

        var value = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        panel.Children.Add(value);

        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        caption.Classes.Add("label");
        panel.Children.Add(caption);

        return panel;
    }
}
