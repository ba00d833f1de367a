/*
 * Builds one row of the field-changes list in code: a column picker, a middle cell whose editors
 * are swapped by visibility bindings, a read-only current value and a remove button. Each control
 * binds by path to the row's data context, so the row keeps no state of its own and follows
 * whatever item it is given.
 */
namespace Headend.Desktop.Views;

using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using Headend.Desktop.ViewModels;

public partial class FieldChangesView : UserControl
{
    private static class FieldChangeRowTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // There are seven columns, with fixed 8-pixel gaps at 1, 3 and 5. The star column 2
            // takes what is left, so at 900 pixels wide with a 30-pixel button the editor cell
            // gets 900 − 190 − 8 − 8 − 170 − 8 − 30 = 486 pixels.
            var result = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(190, GridUnitType.Pixel),
                    new ColumnDefinition(8, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(8, GridUnitType.Pixel),
                    new ColumnDefinition(170, GridUnitType.Pixel),
                    new ColumnDefinition(8, GridUnitType.Pixel),
                    new ColumnDefinition(0, GridUnitType.Auto)
                },
                Margin = new Thickness(0, 3, 0, 3)
            };
            // The enabled state of the whole row, the remove button included, follows the Field
            // binding on the data context.
            result.Bind(InputElement.IsEnabledProperty, new Binding("Field"));
            var children = result.Children;

            var columnBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // No column is set, so the picker stays in column 0, the fixed 190-pixel cell.
            children.Add(columnBox);
            columnBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cols"));
            columnBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedCol"));

            // A Panel stacks all its children in one cell, so the editors added below share the
            // same space. Their IsVisible bindings decide which of them show, and any that are
            // visible at once overlap.
            var editorPanel = new Panel();
            children.Add(editorPanel);
            Grid.SetColumn(editorPanel, 2);

            var valueBox = new TextBox();
            editorPanel.Children.Add(valueBox);
            valueBox.Bind(TextBox.TextProperty, new Binding("New"));
            valueBox.Bind(Visual.IsVisibleProperty, new Binding("IsValue"));
            valueBox.Watermark = "New value";

            // Two equal star columns around an 8-pixel gap split the cell in half for the part
            // search and the texture list, so 408 pixels gives each 200.
            var existingGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(8, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star)
                }
            };
            editorPanel.Children.Add(existingGrid);

            var partBox = new AutoCompleteBox();
            existingGrid.Children.Add(partBox);
            partBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("PartChoices"));
            partBox.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("SelectedPart"));
            // The part search and the texture list share one visibility flag, so both show
            // together, side by side in the same cell.
            partBox.Bind(Visual.IsVisibleProperty, new Binding("IsReplaceExisting"));
            partBox.Watermark = "Search part…";
            // Custom mode makes the box match typed text through ItemFilter, here
            // PickerFilters.Part, instead of a built-in rule.
            partBox.FilterMode = AutoCompleteFilterMode.Custom;
            partBox.ItemFilter = PickerFilters.Part;

            var textureBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            existingGrid.Children.Add(textureBox);
            Grid.SetColumn(textureBox, 2);
            textureBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TextureChoices"));
            textureBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedTexture"));
            textureBox.Bind(Visual.IsVisibleProperty, new Binding("IsReplaceExisting"));

            var newPartBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            editorPanel.Children.Add(newPartBox);
            newPartBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("NewPartChoices"));
            newPartBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedNewPart"));
            newPartBox.Bind(Visual.IsVisibleProperty, new Binding("IsReplaceNew"));

            var removeNote = new TextBlock
            {
                Text = "Takes it out of the design (and off the plans and risers).",
                VerticalAlignment = VerticalAlignment.Center
            };
            editorPanel.Children.Add(removeNote);
            removeNote.Bind(Visual.IsVisibleProperty, new Binding("IsReplaceNone"));
            // The resource observable re-reads HeWarn whenever that resource changes, so the
            // note's colour follows it without rebuilding the row.
            removeNote.Bind(TextBlock.ForegroundProperty, removeNote.GetResourceObservable("HeWarn"));

            // The fixed 170-pixel column can be narrower than long values, so the text is cut with
            // an ellipsis rather than spilling into the neighbouring cells.
            var currentValue = new TextBlock
            {
                Classes =
                {
                    "muted"
                },
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            children.Add(currentValue);
            Grid.SetColumn(currentValue, 4);
            currentValue.Bind(TextBlock.TextProperty, new Binding("CurrentValueDisplay"));

            var removeButton = new Button
            {
                Content = "✕"
            };
            children.Add(removeButton);
            // The Auto column sizes itself to this button, and the star column absorbs any change
            // in the button's width.
            Grid.SetColumn(removeButton, 6);
            // Removal is left to the row's RemoveCommand; the template only wires the click to it.
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

            return result;
        }
    }
}
