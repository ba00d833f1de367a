/*
 * Builds the submittal screen's whole control tree in code and binds every part of it by path to
 * the view's DataContext. InitializeComponent makes a TabControl whose selected tab follows
 * Section and fills it from two builders. The first tab builds a submittal. It stacks a
 * resubmittal banner, a settings row, and then two pairs of controls that share grid rows and swap
 * on Previewing: a bar and an outline list for preview, and a pick bar and a parts grid otherwise.
 * The second tab lists the submittals sent beside a review card whose DataContext is narrowed to
 * Review. The small helpers at the end make the repeated checkboxes and read-only text columns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

/// <summary>
/// The submittal screen: building a submittal from the picked parts, and the
/// submittals sent with their review comments and status.
/// </summary>
public partial class SubmittalsView : UserControl
{
    /// <summary>
    /// The only control kept in a field. It stays null until BuildSubmittalTab assigns it, and it
    /// is then registered under the same name so name lookups on this view can find it.
    /// </summary>
    private ListBox OutlineList = null!;

    /// <summary>
    /// The order matters here. Register runs after BuildSubmittalTab has assigned OutlineList, and
    /// Complete runs last, after every registration, once the scope is attached to this view.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        var tabs = new TabControl
        {
            Padding = new Thickness(0, 6, 0, 0),
            [!TabControl.SelectedIndexProperty] = new Binding("Section"),
        };
        tabs.Items.Add(BuildSubmittalTab());
        tabs.Items.Add(BuildSentTab());
        Content = tabs;

        names.Register("OutlineList", OutlineList);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>The first tab: title, what goes in, grouping, preview and the parts.</summary>
    private TabItem BuildSubmittalTab()
    {
        // The banner's message comes from ResubmitText. Its colour is not set once. It follows the
        // HeBrand resource through an observable, so it updates if the resource changes and
        // resolves once the control sits in a tree that defines it.
        var resubmittalText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("ResubmitText"),
        };
        // The observable is taken from the text block itself, so the lookup starts at its own
        // place in the tree.
        resubmittalText.Bind(TextBlock.ForegroundProperty, resubmittalText.GetResourceObservable("HeBrand"));

        // With no Grid.Row set, the banner sits in row 0 and shows only while IsResubmittal is
        // true. The star column holds the wrapping message and the Auto column holds the button
        // that undoes the resubmittal mark.
        var resubmittal = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 0, 0, 6),
            [!IsVisibleProperty] = new Binding("IsResubmittal"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    resubmittalText,
                    new Button
                    {
                        Content = "Not a resubmittal",
                        Padding = new Thickness(10, 2),
                        [Grid.ColumnProperty] = 1,
                        [!Button.CommandProperty] = new Binding("CancelResubmitCommand"),
                    },
                },
            },
        };
        // The background follows the HeInfoBg resource in the same way the text follows HeBrand.
        resubmittal.Bind(Border.BackgroundProperty, resubmittal.GetResourceObservable("HeInfoBg"));

        // Columns are: label, an 8-pixel gap, a 260-pixel title box, a 16-pixel gap, a star column
        // where the option checkboxes wrap, and an Auto column for ordering and the action
        // buttons. Preview hides while Previewing, both buttons grey out while Busy, and Build
        // shows only when CanEdit.
        var settings = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,260,16,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
            [Grid.RowProperty] = 1,
            Children =
            {
                new TextBlock { Text = "Title", VerticalAlignment = VerticalAlignment.Center },
                new TextBox
                {
                    Watermark = "e.g. Access Control Product Data",
                    [Grid.ColumnProperty] = 2,
                    [!TextBox.TextProperty] = new Binding("Title"),
                },
                new WrapPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 4,
                    Children =
                    {
                        Option("Include the drawing set", "IncludeDrawings"),
                        Option("Include product drawings", "IncludeProductDrawings",
                            "Manufacturer drawings from the library, linked to the parts, after each part's data sheets"),
                        Option("Include install manuals", "IncludeInstallManuals"),
                        Option("Show parts by others", "IncludeByOthers"),
                        new CheckBox
                        {
                            Content = "Add parts sold but not in the design",
                            [!CheckBox.IsCheckedProperty] = new Binding("IncludeSoldOnly"),
                            [!IsVisibleProperty] = new Binding("HasSold"),
                        },
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 5,
                    Children =
                    {
                        new TextBlock { Text = "Order by", VerticalAlignment = VerticalAlignment.Center },
                        new ComboBox
                        {
                            ItemsSource = SubmittalsViewModel.OrderChoices,
                            MinWidth = 130,
                            [!ComboBox.SelectedIndexProperty] = new Binding("OrderIndex"),
                            [ToolTip.TipProperty] = "How products are grouped in the package. Device type uses each part's category in the Parts Library; parts without one go last.",
                        },
                        new Button
                        {
                            Content = "Preview…",
                            [!Button.CommandProperty] = new Binding("PreviewCommand"),
                            [!IsEnabledProperty] = new Binding("!Busy"),
                            [!IsVisibleProperty] = new Binding("!Previewing"),
                            [ToolTip.TipProperty] = "See what goes in and in what order, and change the order, before building.",
                        },
                        new Button
                        {
                            Classes = { "primary" },
                            Content = "Build submittal PDF…",
                            [!Button.CommandProperty] = new Binding("BuildCommand"),
                            [!IsEnabledProperty] = new Binding("!Busy"),
                            [!IsVisibleProperty] = new Binding("CanEdit"),
                        },
                    },
                },
            },
        };

        // Shares grid row 2 with pickBar. Previewing and its negation make exactly one of the
        // two visible at a time.
        var previewBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
            [Grid.RowProperty] = 2,
            [!IsVisibleProperty] = new Binding("Previewing"),
            Children =
            {
                new TextBlock
                {
                    // The summary sits in the star column and wraps, so a long PreviewSummary does
                    // not push the buttons in the Auto column off screen.
                    Classes = { "muted" },
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding("PreviewSummary"),
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    [Grid.ColumnProperty] = 1,
                    Children =
                    {
                        new Button
                        {
                            // Alt+Up and Alt+Down give keyboard gestures for the two move
                            // commands, so the order can be changed without the mouse.
                            Content = "Move up",
                            HotKey = KeyGesture.Parse("Alt+Up"),
                            [!Button.CommandProperty] = new Binding("MoveUpCommand"),
                        },
                        new Button
                        {
                            Content = "Move down",
                            HotKey = KeyGesture.Parse("Alt+Down"),
                            [!Button.CommandProperty] = new Binding("MoveDownCommand"),
                        },
                        new Button
                        {
                            Content = "Reset order",
                            [!Button.CommandProperty] = new Binding("ResetOrderCommand"),
                            [ToolTip.TipProperty] = "Undo the moves: back to the plain grouping.",
                        },
                        new Button
                        {
                            Content = "Back to products",
                            [!Button.CommandProperty] = new Binding("BackToPickingCommand"),
                        },
                    },
                },
            },
        };

        // This is the counterpart of previewBar in row 2, showing while not Previewing. The pick
        // buttons sit in their own panel, hidden when IsEmpty, so with no parts only the Summary
        // text remains.
        var pickBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
            [Grid.RowProperty] = 2,
            [!IsVisibleProperty] = new Binding("!Previewing"),
            Children =
            {
                new TextBlock
                {
                    // Shows the Summary text in the star column; it wraps so the pick buttons stay
                    // in view.
                    Classes = { "muted" },
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding("Summary"),
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    [Grid.ColumnProperty] = 1,
                    [!IsVisibleProperty] = new Binding("!IsEmpty"),
                    Children =
                    {
                        new TextBlock
                        {
                            // A plain label in front of the three pick buttons. It hides with them
                            // because it shares their panel.
                            Classes = { "muted" },
                            Text = "Pick:",
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new Button
                        {
                            Content = "All",
                            [!Button.CommandProperty] = new Binding("PickAllCommand"),
                        },
                        new Button
                        {
                            Content = "None",
                            [!Button.CommandProperty] = new Binding("PickNoneCommand"),
                        },
                        new Button
                        {
                            Content = "Only with data sheets",
                            [!Button.CommandProperty] = new Binding("PickWithSheetsCommand"),
                        },
                    },
                },
            },
        };

        // This list shares row 3 with the parts panel and shows only while Previewing.
        // FuncDataTemplate ignores its arguments and builds a fresh row control for each
        // OutlineRowVm item. The row then reads its item through the DataContext the list gives
        // it.
        OutlineList = new ListBox
        {
            Name = "OutlineList",
            [Grid.RowProperty] = 3,
            [!IsVisibleProperty] = new Binding("Previewing"),
            [!ListBox.ItemsSourceProperty] = new Binding("Outline"),
            [!ListBox.SelectedItemProperty] = new Binding("SelectedOutline"),
            ItemTemplate = new FuncDataTemplate<OutlineRowVm>((_, _) => BuildSubmittalRow()),
        };

        // Bound to Rows and hidden when IsEmpty, so the empty-state message in the same panel
        // takes its place.
        var lines = new DataGrid
        {
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            [!DataGrid.ItemsSourceProperty] = new Binding("Rows"),
            [!IsVisibleProperty] = new Binding("!IsEmpty"),
        };
        // The grid is tagged for ColumnPicker under the key "submittal-lines".
        ColumnPicker.SetKey(lines, "submittal-lines");
        // The Include checkbox is the only editable column here, because every column made by
        // TextColumn is read-only.
        lines.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Include",
            Binding = new Binding("Include"),
            Width = new DataGridLength(70),
        });
        // Each TextColumn call passes header, binding path and width. For example, "Part No."
        // binds PartNumber and is fixed at 170 pixels.
        lines.Columns.Add(TextColumn("Section", "Section", new DataGridLength(140)));
        lines.Columns.Add(TextColumn("Manufacturer", "Manufacturer", new DataGridLength(130)));
        lines.Columns.Add(TextColumn("Part No.", "PartNumber", new DataGridLength(170)));
        // With one star unit, Description takes whatever width the fixed columns leave over.
        lines.Columns.Add(TextColumn("Description", "Description", new DataGridLength(1, DataGridLengthUnitType.Star)));
        // Quantity gets a narrow fixed column of 60 pixels.
        lines.Columns.Add(TextColumn("Qty", "Quantity", new DataGridLength(60)));
        // The data sheet cell is built per row by BuildDataSheetCell instead of a plain binding,
        // so a template column is used.
        var dataSheet = new DataGridTemplateColumn
        {
            Header = "Data sheet",
            Width = new DataGridLength(110),
            CellTemplate = new FuncDataTemplate<SubmittalRowVm>((_, _) => BuildDataSheetCell()),
        };
        // Gives ColumnPicker a label for this template column, in addition to its Header.
        ColumnPicker.SetLabel(dataSheet, "Data sheet");
        // The data sheet column is added after Qty, so it appears between Qty and Note.
        lines.Columns.Add(dataSheet);
        // Note closes the row as a read-only 140-pixel column.
        lines.Columns.Add(TextColumn("Note", "Note", new DataGridLength(140)));

        // A Panel layers its children in the same space. The message, visible on IsEmpty, and the
        // grid, visible on !IsEmpty, occupy row 3 one at a time, and the whole panel yields to
        // OutlineList while Previewing.
        var parts = new Panel
        {
            [Grid.RowProperty] = 3,
            [!IsVisibleProperty] = new Binding("!Previewing"),
            Children =
            {
                new TextBlock
                {
                    // MaxWidth 480 with centred, wrapped text keeps the empty message as a compact
                    // block in the middle of the area.
                    Classes = { "muted" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 480,
                    TextAlignment = TextAlignment.Center,
                    Text = "No parts yet. Pick parts on the doors, devices and closets, and they show up here to submit.",
                    [!IsVisibleProperty] = new Binding("IsEmpty"),
                },
                lines,
            },
        };

        // Rows are "Auto,Auto,Auto,*": banner, settings, the bar pair, and then the list or parts,
        // which take all remaining height. The children are placed by their own Grid.Row values,
        // not by their order in this list.
        return new TabItem
        {
            Header = "Build a submittal",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                Children = { resubmittal, settings, previewBar, pickBar, OutlineList, parts },
            },
        };
    }

    /// <summary>The second tab: the submittals sent, and the review of the one picked.</summary>
    private TabItem BuildSentTab()
    {
        // The tab header is a panel, not a string, so the OpenCommentsText count can sit in
        // smaller muted text beside the title.
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Sent & review comments" },
                new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding("OpenCommentsText"),
                },
            },
        };

        // Selecting an entry writes SelectedSent. Each SubmittalHistoryVm item gets its own
        // control from BuildHistoryEntry.
        var history = new ListBox
        {
            [!ListBox.ItemsSourceProperty] = new Binding("History"),
            [!ListBox.SelectedItemProperty] = new Binding("SelectedSent"),
            ItemTemplate = new FuncDataTemplate<SubmittalHistoryVm>((_, _) => BuildHistoryEntry()),
        };

        // Inside the detail card the DataContext is Review. Bindings that need the view's own
        // DataContext climb from the button to the nearest UserControl, which is this view, and
        // read its DataContext from there.
        var fromView = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) };

        // The Heading and most buttons bind against Review. "Open what we sent" is the exception:
        // it calls the outer OpenCommand with the outer SelectedSent as its parameter, through
        // fromView.
        var title = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new TextBlock
                {
                    // The h2 class styles the Heading, which is bound from Review.
                    Classes = { "h2" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding("Heading"),
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    [Grid.ColumnProperty] = 1,
                    Children =
                    {
                        new Button
                        {
                            // Both the command and its parameter go through fromView, so they
                            // resolve against the view's DataContext rather than Review.
                            Content = "Open what we sent",
                            [!Button.CommandProperty] = new Binding("DataContext.OpenCommand") { RelativeSource = fromView },
                            [!Button.CommandParameterProperty] = new Binding("DataContext.SelectedSent") { RelativeSource = fromView },
                        },
                        new Button
                        {
                            Content = "Response letter (PDF)…",
                            [!Button.CommandProperty] = new Binding("ResponseLetterCommand"),
                        },
                        new Button
                        {
                            Classes = { "primary" },
                            Content = "Resubmit…",
                            [!Button.CommandProperty] = new Binding("ResubmitCommand"),
                            [!IsVisibleProperty] = new Binding("CanResubmit"),
                            [ToolTip.TipProperty] = "Start a new submittal with the same products, marked as the resubmittal of this one.",
                        },
                    },
                },
            },
        };

        // Columns are: label, 8-pixel gap, 220-pixel reviewer box, 16-pixel gap, label, 8-pixel
        // gap, 150-pixel date picker, 16-pixel gap, and a star column whose buttons align right.
        // The reviewer box and date picker are disabled when CanEdit is false.
        var review = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,220,16,Auto,8,150,16,*"),
            Margin = new Thickness(0, 8, 0, 6),
            [Grid.RowProperty] = 1,
            Children =
            {
                new TextBlock { Text = "Reviewed by", VerticalAlignment = VerticalAlignment.Center },
                new TextBox
                {
                    Watermark = "e.g. Northgate Design Studio",
                    [Grid.ColumnProperty] = 2,
                    [!TextBox.TextProperty] = new Binding("Reviewer"),
                    [!IsEnabledProperty] = new Binding("CanEdit"),
                },
                new TextBlock
                {
                    Text = "Returned on",
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 4,
                },
                new CalendarDatePicker
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    [Grid.ColumnProperty] = 6,
                    [!CalendarDatePicker.SelectedDateProperty] = new Binding("ReturnedOn"),
                    [!IsEnabledProperty] = new Binding("CanEdit"),
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [Grid.ColumnProperty] = 8,
                    Children =
                    {
                        new Button
                        {
                            // Shown only when HasReviewFile is true. Its tooltip is bound, not
                            // fixed, so hovering shows the current ReviewFileName.
                            Content = "Open marked-up PDF",
                            [!Button.CommandProperty] = new Binding("OpenReviewCommand"),
                            [!IsVisibleProperty] = new Binding("HasReviewFile"),
                            [!ToolTip.TipProperty] = new Binding("ReviewFileName"),
                        },
                        new Button
                        {
                            Content = "Attach marked-up PDF…",
                            [!Button.CommandProperty] = new Binding("AttachReviewCommand"),
                            [!IsVisibleProperty] = new Binding("CanEdit"),
                        },
                    },
                },
            },
        };

        // Row 2 of the detail card holds fixed guidance text; it wraps with the card width.
        var hint = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
            Text = "Enter each reviewer comment with their item number and action, then our response. Set the status as you work it. The response letter lists every comment and its answer.",
            [Grid.RowProperty] = 2,
        };

        // Row 3 holds the Counts text on the left. The add and remove buttons sit on the right and
        // show only when CanEdit.
        var commentBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 4),
            [Grid.RowProperty] = 3,
            Children =
            {
                new TextBlock
                {
                    // Counts is muted text in the star column, left of the buttons.
                    Classes = { "muted" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding("Counts"),
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    [Grid.ColumnProperty] = 1,
                    [!IsVisibleProperty] = new Binding("CanEdit"),
                    Children =
                    {
                        new Button
                        {
                            // Both buttons bind commands on Review, because the whole card's
                            // DataContext is Review.
                            Content = "+ Comment",
                            [!Button.CommandProperty] = new Binding("AddCommentCommand"),
                        },
                        new Button
                        {
                            Content = "Remove",
                            [!Button.CommandProperty] = new Binding("RemoveCommentCommand"),
                        },
                    },
                },
            },
        };

        // The grid sits in row 4, the card's star row, so it takes the spare height. Sorting is
        // off, so rows keep the order of the Comments collection. IsReadOnly is bound to !CanEdit,
        // so the whole grid locks when editing is not allowed. The selected row is written back to
        // Selected.
        var comments = new DataGrid
        {
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            CanUserSortColumns = false,
            [Grid.RowProperty] = 4,
            [!DataGrid.ItemsSourceProperty] = new Binding("Comments"),
            [!DataGrid.SelectedItemProperty] = new Binding("Selected"),
            [!DataGrid.IsReadOnlyProperty] = new Binding("!CanEdit"),
        };
        // These plain text columns are not marked read-only, unlike the parts columns, so they can
        // be edited whenever the grid itself allows it.
        comments.Columns.Add(new DataGridTextColumn
        {
            Header = "Item", Binding = new Binding("Item"), Width = new DataGridLength(60),
        });
        // Where is a free-text column for locating a comment by page, sheet or product.
        comments.Columns.Add(new DataGridTextColumn
        {
            Header = "Where (page / sheet / product)", Binding = new Binding("Where"), Width = new DataGridLength(140),
        });
        // Separate display and editing templates are used, and the DataGrid swaps to
        // BuildNotesEditor when a cell enters edit mode. The reviewer comment and our response
        // each take 2 star units, so they split the leftover width equally.
        comments.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Reviewer comment",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<CommentRowVm>((_, _) => BuildNotesCell()),
            CellEditingTemplate = new FuncDataTemplate<CommentRowVm>((_, _) => BuildNotesEditor()),
        });
        // Action is an editable text column of 100 pixels.
        comments.Columns.Add(new DataGridTextColumn
        {
            Header = "Action", Binding = new Binding("Action"), Width = new DataGridLength(100),
        });
        // Same display/edit split as the reviewer comment, with both templates taken from
        // CommentRowTemplates.
        comments.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Our response",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<CommentRowVm>((_, _) => CommentRowTemplates.BuildResponseCell()),
            CellEditingTemplate = new FuncDataTemplate<CommentRowVm>((_, _) => CommentRowTemplates.BuildResponseEditor()),
        });
        // Only a CellTemplate is given, so the status picker built by CommentRowTemplates is what
        // the cell shows outside edit mode.
        comments.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Status",
            Width = new DataGridLength(150),
            CellTemplate = new FuncDataTemplate<CommentRowVm>((_, _) => CommentRowTemplates.BuildStatusPicker()),
        });
        // RFI # binds RfiNumber as a 70-pixel editable text column.
        comments.Columns.Add(new DataGridTextColumn
        {
            Header = "RFI #", Binding = new Binding("RfiNumber"), Width = new DataGridLength(70),
        });

        // The card sits in column 2 and shows only while Review is not null. Its inner grid
        // rebinds DataContext to Review, which is why title, review, hint, commentBar and comments
        // all bind plain Review paths.
        var detail = new Border
        {
            Classes = { "card" },
            [Grid.ColumnProperty] = 2,
            [!IsVisibleProperty] = new Binding("Review") { Converter = ObjectConverters.IsNotNull },
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
                [!DataContextProperty] = new Binding("Review"),
                Children = { title, review, hint, commentBar, comments },
            },
        };

        // With no history, only the centred message shows. Otherwise a grid shows: a 380-pixel
        // history list, a 16-pixel gap and the star-width detail card.
        return new TabItem
        {
            Header = header,
            Content = new Panel
            {
                Children =
                {
                    new TextBlock
                    {
                        // Visible on !HasHistory, the exact negation of the grid below, so one of
                        // the two is always shown.
                        Classes = { "muted" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = "No submittals sent yet. Build one on the first tab.",
                        [!IsVisibleProperty] = new Binding("!HasHistory"),
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("380,16,*"),
                        [!IsVisibleProperty] = new Binding("HasHistory"),
                        Children = { history, detail },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Makes one settings checkbox bound two-way by path to a bool-like property.
    /// </summary>
    private static CheckBox Option(string text, string path, string? tip = null)
    {
        // The 14-pixel right margin spaces the options apart as they wrap in the WrapPanel.
        var box = new CheckBox
        {
            Content = text,
            Margin = new Thickness(0, 0, 14, 0),
            [!CheckBox.IsCheckedProperty] = new Binding(path),
        };
        // A tooltip is set only when tip is given; a null tip leaves the checkbox without one.
        if (tip != null) ToolTip.SetTip(box, tip);
        // Returns the box ready to add to a panel.
        return box;
    }

    /// <summary>
    /// Every column made here is read-only, so only the parts grid's checkbox and template columns
    /// take user input.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width)
        => new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = width,
            IsReadOnly = true,
        };
}
