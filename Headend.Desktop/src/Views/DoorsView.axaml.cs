using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Headend.Core.Jobs;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

// The Doors grid: combo columns for the rooms and closets, tick columns for the door components, and
// a filter row built into the column headers.
public partial class DoorsView : UserControl
{
    // Off reads as "pickable" (hand cursor + a gray outline); on reads as committed (blue fill, white ✓).
    private static readonly IBrush TickOff = new SolidColorBrush(Color.Parse("#8A94A0"));
    private static readonly IBrush TickOn = new SolidColorBrush(Color.Parse("#1F5FA8"));

    private static readonly FuncValueConverter<bool, IBrush> TickFill =
        new(b => b ? TickOn : Brushes.Transparent);
    private static readonly FuncValueConverter<bool, string> TickMark =
        new(b => b ? "✓" : "");

    private static readonly Cursor Hand = new(StandardCursorType.Hand);
    private static readonly FuncValueConverter<object?, string> AsText = new(o => o?.ToString() ?? "");

    // The view model whose FiltersCleared is hooked to ResetHeaders. While _resetting is set, the
    // filter boxes being cleared don't report their change back to the model.
    private DoorsViewModel? _hooked;
    private bool _resetting;
    // Puts every filter box and tick toggle back to its blank state when the model clears its filters.
    private readonly List<Action> _resets = new();

    public DoorsView()
    {
        InitializeComponent();
        BuildColumns();
    }

    private DoorsViewModel? Vm => DataContext as DoorsViewModel;

    // The grid's columns: tag, description, type, the room and closet picks, what the door is,
    // one tick column per door item, and the pick status; each header carries its filter.
    private void BuildColumns()
    {
        var grid = this.FindControl<DataGrid>("Grid")!;
        DataGridColumn Text(string label, string column, string property, double width) => Named(new DataGridTextColumn
        {
            Header = FilterHeader(label, column),
            Binding = new Binding(property),
            Width = new DataGridLength(width),
        }, label);

        grid.Columns.Add(Text("Tag", "tag", nameof(DoorRow.Tag), 90));
        grid.Columns.Add(Text("Description", "description", nameof(DoorRow.Description), 200));
        grid.Columns.Add(Named(new DataGridTemplateColumn
        {
            Header = FilterHeader("Type", "type"),
            Width = new DataGridLength(110),
            CellTemplate = new FuncDataTemplate<DoorRow>((_, _) => new ComboBox
            {
                ItemsSource = DoorsViewModel.DoorTypes,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                [!SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(DoorRow.DoorType)) { Mode = BindingMode.TwoWay },
            }),
        }, "Type"));
        grid.Columns.Add(Named(ComboColumn(FilterHeader("Room", "room"), 170, nameof(DoorRow.Room), RoomItems), "Room"));
        grid.Columns.Add(Named(ComboColumn(FilterHeader("Closet", "closet"), 130, nameof(DoorRow.Closet), ClosetItems), "Closet"));
        grid.Columns.Add(Text("What it is", "detail", nameof(DoorRow.Detail), 150));
        foreach (var type in DoorsViewModel.ItemTypes)
        {
            var key = type.Key;
            grid.Columns.Add(Named(new DataGridTemplateColumn
            {
                Header = TickHeader(type),
                Width = new DataGridLength(58),
                CellTemplate = new FuncDataTemplate<DoorRow>((_, _) => TickCell(key)),
            }, type.Label));
        }
        grid.Columns.Add(Named(new DataGridTextColumn
        {
            Header = FilterHeader("Parts", "parts"),
            Binding = new Binding(nameof(DoorRow.PartsStatus)),
            IsReadOnly = true,
            Width = new DataGridLength(90),
        }, "Parts"));
        grid.CellPointerPressed += OnCellPressed;
        DataContextChanged += OnDataContextChanged;
    }

    private void ResetHeaders()
    {
        // Clearing a filter box raises TextChanged; the flag stops each box from sending
        // SetColumnFilter back while the model is already clearing its own filters.
        _resetting = true;
        // The finally clears the flag even if a reset throws, so later typing still reaches the
        // model.
        try { foreach (var r in _resets) r(); }
        finally { _resetting = false; }
    }

    // Labels a column for the ColumnPicker.
    private static DataGridColumn Named(DataGridColumn c, string label)
    {
        ColumnPicker.SetLabel(c, label);
        return c;
    }

    // A column header with a filter box under its label; typing filters the column in the model.
    private Control FilterHeader(string label, string column)
    {
        var box = new TextBox
        {
            Watermark = "filter",
            FontSize = 11,
            MinHeight = 22,
            Height = 22,
            MinWidth = 30,
            Padding = new Thickness(4, 1),
            Margin = new Thickness(0, 2, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Typing only reports to the model when a view model is present; the reset path is skipped
        // through _resetting.
        box.TextChanged += (_, _) => { if (!_resetting) Vm?.SetColumnFilter(column, box.Text); };
        // Registered once per header, so ResetHeaders clears every filter box built in
        // BuildColumns.
        _resets.Add(() => box.Text = "");
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = label, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
        });
        panel.Children.Add(box);
        return panel;
    }

    // Component tick filter: click once for doors that have the component, again for doors that
    // don't, again for any.
    private Control TickHeader(ComponentType type)
    {
        bool? state = null; // null = any, true = has it, false = doesn't
        var text = new TextBlock { Text = "any", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        var pick = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = TickOff,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2, 1),
            Margin = new Thickness(0, 2, 0, 4),
            Height = 22,
            Cursor = Hand,
            Child = text,
            [ToolTip.TipProperty] = $"Filter by {type.Label}: click for doors that have it (✓), again for doors that don't (✗), again for any.",
        };
        pick.PointerPressed += (_, _) =>
        {
            // Cycles any → has it → doesn't → any, matching the tooltip text.
            state = state switch { null => true, true => false, _ => null };
            pick.BorderBrush = state == null ? TickOff : TickOn;
            pick.Background = state == true ? TickOn : Brushes.Transparent;
            text.Text = state switch { null => "any", true => "✓", _ => "✗" };
            text.Foreground = state == true ? Brushes.White : Brushes.Black;
            pick[ToolTip.TipProperty] = state == null ? $"Filter by {type.Label}: click for doors that have it (✓), again for doors that don't (✗), again for any." : $"{(state==true?"doors that have it (✓); click for doors that don't (✗)":"doors that don't (✗); click for any")}.";
            // A null type clears the component filter; otherwise the bool chooses between doors
            // that have the component and doors that don't.
            Vm?.SetTickFilter(type.Key, state);
        };
        // Resets the local state along with the visuals, so the next click starts again from "has
        // it".
        _resets.Add(() =>
        {
            state = null;
            pick.BorderBrush = TickOff;
            pick.Background = Brushes.Transparent;
            text.Text = "any";
            text.Foreground = Brushes.Black;
            pick[ToolTip.TipProperty] = $"Filter by {type.Label}: click for doors that have it (✓), again for doors that don't (✗), again for any.";
        });
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = type.ShortLabel,
            [ToolTip.TipProperty] = type.Label, // the short name in the header, the full one in the hover
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(pick);
        return panel;
    }

    // A door's component tick as a badge; clicking it toggles the value, unless the workspace is
    // read-only.
    private Border TickCell(string key)
    {
        var mark = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // The indexer binding reads the row's value for this component key; true shows the check
        // mark and false shows nothing.
        mark.Bind(TextBlock.TextProperty, new Binding($"[{key}]") { Converter = TickMark });
        var badge = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1.5),
            BorderBrush = TickOff, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = mark
        };
        // Fill is blue only when the component is ticked; the gray outline stays the same either
        // way.
        badge.Bind(Border.BackgroundProperty, new Binding($"[{key}]") { Converter = TickFill });
        // the click lands on the whole cell, not just the badge, with the hand cursor so it reads as a control
        var cell = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Hand,
            Child = badge
        };
        cell.PointerPressed += (_, e) =>
        {
            // Only a left press toggles; rows that aren't DoorRow are ignored, and when the
            // workspace is read-only the press is neither handled nor a toggle.
            if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed
                || cell.DataContext is not DoorRow r || Vm?.Workspace.IsReadOnly is true) return;
            // Writes through the row's indexer with the same key the bindings read, so the badge
            // updates from the row.
            r[key] = !r[key];
            // Marked handled so the grid doesn't process the same press as an ordinary cell click.
            e.Handled = true;
            // a bare click also makes the toggled door the single selected row
            if (e.KeyModifiers == KeyModifiers.None && cell.FindAncestorOfType<DataGrid>() is { } g
                && (g.SelectedItems.Count != 1 || !ReferenceEquals(g.SelectedItem, r)))
                g.SelectedItem = r;
        };
        return cell;
    }

    // The From/To room and Open/Close closet columns: text in the cell, a combo over the given items
    // in the editor.
    private static DataGridTemplateColumn ComboColumn(
        object header, double width, string property, Func<System.Collections.IEnumerable> items)
    {
        return new DataGridTemplateColumn
        {
            Header = header,
            Width = new DataGridLength(width),
            // marks the combo columns for OnCellPressed
            Tag = "pick",
            CellTemplate = new FuncDataTemplate<DoorRow>((_, _) =>
            {
                var text = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 4, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // AsText shows an empty cell for a null room or closet instead of failing.
                text.Bind(TextBlock.TextProperty, new Binding(property) { Converter = AsText });
                return text;
            }),
            CellEditingTemplate = new FuncDataTemplate<DoorRow>((_, _) =>
            {
                var combo = new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    ItemsSource = items(),
                };
                // Two-way, so picking an entry writes the room or closet back to the row property.
                combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(property) { Mode = BindingMode.TwoWay });
                // Posted rather than run inline, so focus and the open dropdown are applied after
                // the editor has been attached and laid out.
                combo.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    combo.Focus();
                    combo.IsDropDownOpen = true; // opening the editor opens the dropdown right away
                });
                // the edit is committed when the dropdown closes, posted so the popup is done with the click
                combo.DropDownClosed += (_, _) => Dispatcher.UIThread.Post(() =>
                    combo.FindAncestorOfType<DataGrid>()?.CommitEdit());
                return combo;
            }),
        };
    }

    // A bare left press on a combo cell of the row that is already the only selected one opens the
    // cell's editor.
    private void OnCellPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // Only the "pick" combo columns open this way, and a press with any modifier is left to
        // the grid's own selection handling.
        if (e.Column.Tag as string != "pick"
            || e.PointerPressedEventArgs.KeyModifiers != KeyModifiers.None
            || !e.PointerPressedEventArgs.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        var grid = (DataGrid)sender!;
        // a press on any other row only selects it
        if (grid.SelectedItems.Count != 1 || !ReferenceEquals(grid.SelectedItem, e.Row.DataContext)) return;
        // Posted so the grid has first moved its current cell to the pressed column; the check
        // skips the edit if the press ended up elsewhere, such as a header or another cell.
        Dispatcher.UIThread.Post(
            () => { if (ReferenceEquals(grid.CurrentColumn, e.Column)) grid.BeginEdit(); });
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Vm is null) return;

        var grid = this.FindControl<DataGrid>("Grid");
        // Installs a reader that looks at the grid when it is called, so the model can get the
        // selection at that moment rather than the snapshot below.
        Vm.ReadSelection = () => grid.SelectedItems.OfType<DoorRow>().ToList(); // reads grid.SelectedItems at the moment of the call
        // Snapshot of the selection as it is right after this change; the ToList copy keeps it
        // from following later changes to SelectedItems.
        Vm.SelectedRows = grid.SelectedItems.OfType<DoorRow>().ToList();
    }

    // Item sources for the room and closet combos.
    private System.Collections.IEnumerable RoomItems() => Vm?.RoomOptions;

    private System.Collections.IEnumerable ClosetItems() => Vm?.ClosetOptions;

    // Moves the FiltersCleared hook over to the current view model.
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Binding the same model again would add a second FiltersCleared handler, so nothing
        // happens when the model hasn't changed.
        if (ReferenceEquals(_hooked, Vm)) return;
        // Unhooks from the old model first so it stops resetting this view's headers.
        if (_hooked is not null) _hooked.FiltersCleared -= ResetHeaders;
        _hooked = Vm;
        if (_hooked is not null) _hooked.FiltersCleared += ResetHeaders;
    }
}
