/*
 * Builds the template control for one row of the submittals outline, whose text blocks bind to
 * properties of the row's inherited DataContext. The boolean flags IsHeading, IsFixed, IsProduct
 * and IsMissing switch individual blocks on or off, so one control layout serves headings, notes
 * and product entries. Brush colours come from the HeBrand and HeWarn resources, resolved through
 * the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Headend.Desktop.Views;

public partial class SubmittalsView : UserControl
{
    /// <summary>
    /// Returns a new, unshared Grid on each call; its bindings resolve only once a DataContext
    /// reaches the row.
    /// </summary>
    private static Control BuildSubmittalRow()
    {
        // The text column takes the remaining width, and the status column sizes to its content at
        // the right edge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var textColumn = new StackPanel();
        row.Children.Add(textColumn);

        // Each flag drives visibility on its own, so a row shows every block whose flag is true.
        var groupHeader = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 0)
        };
        groupHeader.Bind(TextBlock.TextProperty, new Binding("Text"));
        groupHeader.Bind(Visual.IsVisibleProperty, new Binding("IsHeading"));
        // The brush follows the HeBrand resource found from the block's place in the tree, and it
        // updates when that resource changes.
        groupHeader.Bind(TextBlock.ForegroundProperty, groupHeader.GetResourceObservable("HeBrand"));
        textColumn.Children.Add(groupHeader);

        var emptyNote = new TextBlock
        {
            FontStyle = FontStyle.Italic
        };
        emptyNote.Bind(TextBlock.TextProperty, new Binding("Text"));
        emptyNote.Classes.Add("muted");
        emptyNote.Bind(Visual.IsVisibleProperty, new Binding("IsFixed"));
        textColumn.Children.Add(emptyNote);

        var itemTitle = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        itemTitle.Bind(TextBlock.TextProperty, new Binding("Text"));
        itemTitle.Bind(Visual.IsVisibleProperty, new Binding("IsProduct"));
        textColumn.Children.Add(itemTitle);

        // The 34 indent places the detail under the title, which is indented 16.
        var itemDetail = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(34, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        itemDetail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        itemDetail.Classes.Add("muted");
        itemDetail.Bind(Visual.IsVisibleProperty, new Binding("IsProduct"));
        textColumn.Children.Add(itemDetail);

        var statusColumn = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 6, 0)
        };
        Grid.SetColumn(statusColumn, 1);
        row.Children.Add(statusColumn);

        var groupDetail = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        groupDetail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        groupDetail.Classes.Add("muted");
        // Shows the detail here for any non-product row; product rows show the same Detail in the
        // left column instead.
        groupDetail.Bind(Visual.IsVisibleProperty, new Binding("!IsProduct"));
        statusColumn.Children.Add(groupDetail);

        var missingDataSheet = new TextBlock
        {
            Text = "No data sheet",
            FontSize = 11
        };
        missingDataSheet.Bind(TextBlock.ForegroundProperty, missingDataSheet.GetResourceObservable("HeWarn"));
        missingDataSheet.Bind(Visual.IsVisibleProperty, new Binding("IsMissing"));
        statusColumn.Children.Add(missingDataSheet);

        // Always visible, with MinWidth 44 and right alignment, so page counts line up from row to
        // row.
        var count = new TextBlock
        {
            FontSize = 11,
            MinWidth = 44,
            TextAlignment = TextAlignment.Right
        };
        count.Bind(TextBlock.TextProperty, new Binding("PageText"));
        count.Classes.Add("muted");
        statusColumn.Children.Add(count);

        return row;
    }
}
