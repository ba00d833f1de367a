/*
 * Builds a task row in code. Every control binds by property path with no explicit source, so
 * values come from whatever data context the returned grid inherits. The factory itself keeps no
 * state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace Headend.Desktop.Views;

public partial class TasksView : UserControl
{
    /// <summary>Builds one editable task row: done toggle, title, assignee,
    /// work days and the computed schedule text.</summary>
    private static Control BuildTaskRow()
    {
        // Columns 2, 4 and 6 are fixed 8-pixel gaps. The title takes the remaining width, and the
        // other fields have fixed widths.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,8,200,8,80,8,170"),
            Margin = new Thickness(0, 2, 0, 2),
        };
        // Disabling the grid also disables every child control, so one IsEditable flag locks the
        // whole row.
        grid.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));

        // The checkbox is given no column, so it sits in column 0, the Auto-sized one.
        var done = new CheckBox();
        grid.Children.Add(done);
        done.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDone"));

        var title = new TextBox();
        grid.Children.Add(title);
        Grid.SetColumn(title, 1);
        title.Bind(TextBox.TextProperty, new Binding("Title"));

        var assignee = new TextBox();
        grid.Children.Add(assignee);
        Grid.SetColumn(assignee, 3);
        assignee.Bind(TextBox.TextProperty, new Binding("Assignee"));
        assignee.Watermark = "Who";

        var workDays = new NumericUpDown();
        grid.Children.Add(workDays);
        Grid.SetColumn(workDays, 5);
        workDays.Bind(NumericUpDown.ValueProperty, new Binding("WorkDays"));
        // Typed values are limited to the range 1 to 200. The "0" format shows them with no
        // decimals.
        workDays.Minimum = 1;
        workDays.Maximum = 200;
        workDays.FormatString = "0";
        ToolTip.SetTip(workDays, "Work days");

        // ScheduleText is only displayed and cannot be edited here.
        var schedule = new TextBlock();
        grid.Children.Add(schedule);
        Grid.SetColumn(schedule, 7);
        schedule.Classes.Add("muted");
        schedule.Bind(TextBlock.TextProperty, new Binding("ScheduleText"));
        schedule.VerticalAlignment = VerticalAlignment.Center;

        return grid;
    }
}
