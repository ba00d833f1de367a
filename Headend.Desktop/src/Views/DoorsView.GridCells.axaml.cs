/*
 * Builds the cells of the doors grid. There are two drop-down editors, a tri-state filter tick and
 * a click-to-toggle bool cell. Each drop-down editor focuses and opens itself once it is placed in
 * the tree, then asks the enclosing DataGrid to commit when the list closes. The tick keeps its
 * state in closure variables, so each built cell has its own state, and it pushes every change to
 * the view model. The text column wraps the drop-down pattern in a template column with either
 * star or fixed width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Headend.Core.Jobs;
using Headend.Desktop.ViewModels;
using System;

namespace Headend.Desktop.Views
{
    public partial class DoorsView : UserControl
    {
        // Editor for the Bulk column: a drop-down that opens as soon as it is shown and commits the
        // grid's edit once it closes.
        private Control BulkCell(DoorRow row, INameScope names)
        {
            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, BorderThickness = new Avalonia.Thickness(0), Background = Avalonia.Media.Brushes.Transparent };
            combo.ItemsSource = BulkItem.Choices;
            // The TwoWay name binding resolves against the cell's DataContext, so a pick is
            // written straight back to the row's Bulk.
            combo.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding(nameof(DoorRow.Bulk)) { Mode = BindingMode.TwoWay });
            // Posting defers focus and opening until the attach handler has returned and the
            // editor is part of the visual tree.
            combo.AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                combo.Focus();
                combo.IsDropDownOpen = true;
            });
            // The commit is posted so it runs after the close handling. If the editor is no longer
            // under a DataGrid, the ancestor lookup yields null and no commit happens.
            combo.DropDownClosed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => combo.FindAncestorOfType<DataGrid>()?.CommitEdit());
            return combo;
        }

        // A tri-state tick: "✓ has" / "✗ not" / "any". A left click on the shell cycles
        // any -> has -> not -> any and hands the new state to the view model's filter for this type.
        private Control TickCell(ComponentType type)
        {
            // s is the diamond's side. The outer box is s·√2, about 15.6, so the square turned by
            // 45° fits within its diagonal.
            const double s = 11;
            // null means "any". This is shared by Refresh and the press handler below.
            bool? state = null;
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            var pick = new Border { Width = s * Math.Sqrt(2), Height = s * Math.Sqrt(2), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand), Background = TickOn };
            // The inner square takes this view's own Background.
            pick.Child = new Border
            {
                Width = s, Height = s, Background = Background, BorderBrush = Avalonia.Media.Brushes.Gray, BorderThickness = new Thickness(1),
                RenderTransformOrigin = RelativePoint.Center,
                RenderTransform = new Avalonia.Media.RotateTransform(45),
            };

            void Refresh()
            {
                // Refresh derives text and colours from state alone. Calling it after every change
                // keeps them in step.
                text.Text = state == true ? "✓ has" : state == false ? "✗ not" : "any";
                pick.Background = state is null ? Avalonia.Media.Brushes.Transparent : TickOn;
                text.Foreground = state is null ? null : Avalonia.Media.Brushes.White;
            }
            pick.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(pick).Properties.IsLeftButtonPressed)
                    return;
                // Trace: null becomes true, true becomes false, and false becomes null again.
                state = state is null ? true : state == true ? false : null;
                Refresh();
                // With no view model, the cell still changes its look but no filter is set.
                Vm?.SetTickFilter(type.Key, state);
                e.Handled = true;
            };
            // This first call shows the starting state: "any" with a transparent pick.
            Refresh();

            // A transparent rather than unset background lets the whole panel take pointer input.
            var cell = new DockPanel { Background = Avalonia.Media.Brushes.Transparent };
            // The pick is docked left, and the text, as the last child, fills the remaining width.
            DockPanel.SetDock(pick, Dock.Left);
            cell.Children.Add(pick);
            cell.Children.Add(text);
            return cell;
        }

        // A bool cell that a left press toggles, unless the workspace is read-only.
        private Control ToggleCell(string key)
        {
            var cell = new Border { Background = Avalonia.Media.Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            cell.PointerPressed += (_, e) =>
            {
                // Right or middle presses, non-DoorRow contexts and a read-only workspace all
                // leave the value alone. A missing view model does not block the toggle.
                if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed || cell.DataContext is not DoorRow r || Vm?.Workspace.IsReadOnly == true)
                    return;
                r[key] = !r[key];
                e.Handled = true;
                // Only an unmodified click moves the selection, and only when the row is not
                // already the sole selected item. Ctrl or Shift clicks keep a multi-selection
                // intact.
                if (e.KeyModifiers == KeyModifiers.None && cell.FindAncestorOfType<DataGrid>() is { } grid && !(grid.SelectedItems.Count == 1 && grid.SelectedItem == r))
                    grid.SelectedItem = r;                                                              // a click states its operand
            };
            return cell;
        }

        // A column that shows one property as text and edits it through a drop-down of the given items.
        private static DataGridColumn TextColumn(string header, string property, bool grow, System.Func<System.Collections.IEnumerable?>? items = null, double width = 130)
            => new DataGridTemplateColumn
            {
                Header = header,
                Width = grow ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
                MinWidth = grow ? 130 : width,
                SortMemberPath = property,
                CellTemplate = new FuncDataTemplate<DoorRow>((row, names) => new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(12, 0, 4, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new ReflectionBinding(property) { Converter = AsText },
                }),
                CellEditingTemplate = new FuncDataTemplate<DoorRow>((row, names) =>
                {
                    var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, BorderThickness = new Avalonia.Thickness(0), Background = Avalonia.Media.Brushes.Transparent };
                    // The factory runs each time an editor is built, so the list reflects current
                    // items. With no factory the drop-down is empty.
                    combo.ItemsSource = items?.Invoke();
                    combo.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding(property) { Mode = BindingMode.TwoWay });
                    combo.AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        combo.Focus();
                        combo.IsDropDownOpen = true;
                    });
                    combo.DropDownClosed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => combo.FindAncestorOfType<DataGrid>()?.CommitEdit());
                    return combo;
                }),
            };
    }
}
