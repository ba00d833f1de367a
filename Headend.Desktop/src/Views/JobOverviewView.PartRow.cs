/*
 * Builds in code the row template that the job overview uses to edit one part entry. Each row is a
 * grid of controls bound by property name to the row's data context: a searchable part picker, a
 * quantity box, a "per" choice, an every-N count and a remove button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Headend.Desktop.ViewModels;
namespace Headend.Desktop.Views
{
    /// <summary>
    /// Table-style editor over a job's parts: one <see cref="SetupPartRow"/>
    /// per selected part.
    /// </summary>
    public partial class JobOverviewView : UserControl
    {
        /// <summary>
        /// The lambda ignores both the row and the scope, so each call builds a new control tree
        /// whose bindings resolve against the data context Avalonia gives the built control.
        /// </summary>
        internal static readonly FuncDataTemplate<SetupPartRow> PartRowTemplate =
            new FuncDataTemplate<SetupPartRow>((row, scope) => BuildPartRow());

        private static Control BuildPartRow()
        {
            // The part picker takes the remaining width, 8-pixel gaps sit between columns, and the
            // button column fits its content, so controls go in columns 0, 2, 4, 6 and 8.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,8,70,8,210,8,70,8,Auto"),
                Margin = new Thickness(0, 0, 0, 6),
            };

            // Custom filter mode leaves matching to PickerFilters.Part, and the drop-down opens
            // only after two typed characters.
            var partBox = new AutoCompleteBox
            {
                FilterMode = AutoCompleteFilterMode.Custom,
                ItemFilter = PickerFilters.Part,
                MinimumPrefixLength = 2,
                MaxDropDownHeight = 300,
                Watermark = "Search part…",
            };
            partBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("PartOptions"));
            partBox.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("Part"));
            grid.Children.Add(partBox);

            // A quantity of zero is allowed, whole numbers are shown, and values are typed because
            // the spinner is hidden.
            var quantityBox = new NumericUpDown
            {
                Minimum = 0m,
                FormatString = "0",
                ShowButtonSpinner = false,
            };
            Grid.SetColumn(quantityBox, 2);
            quantityBox.Bind(NumericUpDown.ValueProperty, new Binding("Quantity"));
            ToolTip.SetTip(quantityBox, "How many");
            grid.Children.Add(quantityBox);

            var perBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemsSource = SetupPartRow.PerChoices,
            };
            Grid.SetColumn(perBox, 4);
            perBox.Bind(ComboBox.SelectedItemProperty, new Binding("Per"));
            grid.Children.Add(perBox);

            // Minimum 1 keeps the every-N count from being set to zero.
            var perCountBox = new NumericUpDown
            {
                Minimum = 1m,
                FormatString = "0",
                ShowButtonSpinner = false,
            };
            Grid.SetColumn(perCountBox, 6);
            perCountBox.Bind(NumericUpDown.ValueProperty, new Binding("Every"));
            // The N box is shown only while ShowEvery is true.
            perCountBox.Bind(Visual.IsVisibleProperty, new Binding("ShowEvery"));
            ToolTip.SetTip(perCountBox, "N, e.g. 8 for one ACM8 per 8 locks");
            grid.Children.Add(perCountBox);

            var removeButton = new Button
            {
                Content = "×",
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(removeButton, 8);
            ToolTip.SetTip(removeButton, "Remove");
            // Clicking the button runs the row's RemoveCommand.
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            grid.Children.Add(removeButton);

            return grid;
        }
    }
}
