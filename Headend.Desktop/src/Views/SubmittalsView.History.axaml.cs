/*
 * Builds in code the controls used to show a submittal's history: one entry layout, read-only
 * cells for notes and comments, and an editor for notes. Each builder is static and creates fresh
 * controls with no data of their own. Every displayed value comes from a binding to a property
 * name on whatever DataContext the control receives, so each control can be reused for any item
 * that exposes those names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Headend.Client;
using Headend.Data;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class SubmittalsView : UserControl
{
    /// <summary>
    /// Lays out one entry on a four-row grid: the revision number sits in a fixed 34-pixel left
    /// column, and the title, metadata line, status picker and comments note stack in the
    /// stretching right column.
    /// </summary>
    private static Control BuildHistoryEntry()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(34, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
            },
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            Margin = new Thickness(0, 2, 0, 2),
        };

        var revision = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
        };
        // The revision has no column set, so it stays in column 0 and spans the title and metadata
        // rows.
        Grid.SetRowSpan(revision, 2);
        revision.Bind(TextBlock.TextProperty, new Binding("Number"));
        grid.Children.Add(revision);

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var dateRun = new Run();
        dateRun.Bind(Run.TextProperty, new Binding("Date"));
        var authorRun = new Run();
        authorRun.Bind(Run.TextProperty, new Binding("By"));
        // Date and author are separate bound runs inside one wrapping TextBlock, joined by a
        // literal separator run.
        var meta = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Inlines = new InlineCollection { dateRun, new Run(" · "), authorRun },
        };
        meta.Classes.Add("muted");
        Grid.SetColumn(meta, 1);
        Grid.SetRow(meta, 1);
        grid.Children.Add(meta);

        // The choices come from a static list, so the bound Status value only shows as selected if
        // it matches one of its entries.
        var status = new ComboBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = SubmittalHistoryVm.StatusChoices,
        };
        Grid.SetColumn(status, 1);
        Grid.SetRow(status, 2);
        status.Bind(ComboBox.SelectedItemProperty, new Binding("Status"));
        // CanEdit is read from the DataContext of the nearest ancestor UserControl, not from the
        // entry's own item.
        status.Bind(ComboBox.IsEnabledProperty, new Binding("DataContext.CanEdit")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        grid.Children.Add(status);

        // Two notes share row 3 and show the same CommentsText. The HasOpen and !HasOpen bindings
        // make them mutually exclusive, so open comments use the warning colour and the rest use
        // the muted style.
        var warnNote = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 3, 0, 0),
        };
        Grid.SetColumn(warnNote, 1);
        Grid.SetRow(warnNote, 3);
        warnNote.Bind(TextBlock.TextProperty, new Binding("CommentsText"));
        // The colour comes from the HeWarn resource observable, so it updates if that resource
        // changes.
        warnNote.Bind(TextBlock.ForegroundProperty, warnNote.GetResourceObservable("HeWarn"));
        warnNote.Bind(TextBlock.IsVisibleProperty, new Binding("HasOpen"));
        grid.Children.Add(warnNote);

        var mutedNote = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 3, 0, 0),
        };
        mutedNote.Classes.Add("muted");
        Grid.SetColumn(mutedNote, 1);
        Grid.SetRow(mutedNote, 3);
        mutedNote.Bind(TextBlock.TextProperty, new Binding("CommentsText"));
        mutedNote.Bind(TextBlock.IsVisibleProperty, new Binding("!HasOpen"));
        grid.Children.Add(mutedNote);

        return grid;
    }

    private static Control BuildNotesCell()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 4, 6, 4),
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    }

    /// <summary>
    /// The editor accepts line breaks and wraps, and its 60-pixel minimum height keeps several
    /// lines visible while editing Text.
    /// </summary>
    private static Control BuildNotesEditor()
    {
        var editor = new TextBox
        {
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MinHeight = 60,
        };
        editor.Bind(TextBox.TextProperty, new Binding("Text"));
        return editor;
    }

    /// <summary>
    /// This cell matches the notes cell in layout but binds to Comments instead of Text.
    /// </summary>
    private static Control BuildCommentsCell()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 4, 6, 4),
        };
        text.Bind(TextBlock.TextProperty, new Binding("Comments"));
        return text;
    }
}
